/*
 * Event data for a flight phase transition: old and new phase, the snapshot at the change, a
 * reason text and a landing rate in feet per minute. All values are fixed by the constructor
 * through private setters.
 */
using System;

namespace EvneRio
{
    public class FlightPhaseChangedEventArgs : EventArgs
    {
        public FlightPhase OldPhase { get; private set; }
        public FlightPhase NewPhase { get; private set; }

        public TelemetrySnapshot Snapshot { get; private set; }

        public string Reason { get; private set; }

        public double LandingRateFpm { get; private set; }

        public FlightPhaseChangedEventArgs(
            FlightPhase oldPhase,
            FlightPhase newPhase,
            TelemetrySnapshot snapshot,
            string reason,
            double landingRateFpm)
        {
            OldPhase = oldPhase;
            NewPhase = newPhase;
            Snapshot = snapshot;
            Reason = reason;
            LandingRateFpm = landingRateFpm;
        }
    }
}
