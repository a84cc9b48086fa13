/*
 * Records one entry produced by FlightEventMonitor.CreateEvent: message, phase text, a warning
 * flag and a severity of INFO, WARNING or CRITICAL. It also keeps position, speeds and attitude
 * copied from the triggering sample. It contains no logic.
 */
using System;

namespace EvneRio
{
    public class FlightOperationalEvent
    {
        public DateTime TimestampUtc { get; set; }

        public string Message { get; set; }

        public string PhaseText { get; set; }

        public bool IsWarning { get; set; }

        public string Severity { get; set; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double AltitudeFeet { get; set; }

        public double AltitudeAboveGroundFeet { get; set; }

        public double GroundSpeedKnots { get; set; }

        public double IndicatedAirspeedKnots { get; set; }

        public double VerticalSpeedFeetPerMinute { get; set; }

        public double PitchDegrees { get; set; }

        public double BankDegrees { get; set; }
    }
}
