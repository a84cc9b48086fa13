using System;

namespace EvneRio
{
    /// <summary>
    /// Snapshot of a phase change with position and aircraft state; the constructor sets nothing,
    /// so string fields start null.
    /// </summary>
    public class FlightEvent
    {
        // Zeitpunkt des Ereignisses in UTC
        public DateTime TimestampUtc { get; set; }

        // Phase, in der das Ereignis erkannt wurde
        public FlightPhase Phase { get; set; }

        // Anzeigetext der Phase
        public string PhaseText { get; set; }

        // Grund der Statusänderung
        public string Reason { get; set; }

        // Position beim Ereignis
        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double AltitudeFeet { get; set; }

        public double AltitudeAboveGroundFeet { get; set; }

        // Bewegungsdaten
        public double GroundSpeedKnots { get; set; }

        public double IndicatedAirspeedKnots { get; set; }

        // Flugzeugstatus
        public double FuelWeightPounds { get; set; }

        public bool ParkingBrakeSet { get; set; }

        public bool AnyEngineRunning { get; set; }

        // Bei Landing: Landerate in FPM
        public double LandingRateFpm { get; set; }

        public FlightEvent()
        {
        }
    }
}
