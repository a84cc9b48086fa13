/*
 * Carries one live position report that the controller builds from its session, bid, flight
 * progress and latest telemetry, and hands to the server client's SendPosition. Every string
 * property starts as an empty string, so fields left unset are never null. Numbers start at zero,
 * and TrackingStartedUtc and Snapshot start as null.
 */
using System;

namespace EvneRio
{
    public class AcarsPositionRequest
    {
        public string Token { get; set; }
        public string AuthToken { get; set; }

        public string PilotId { get; set; }
        public string FlightNumber { get; set; }
        public string Simulator { get; set; }

        public string DepartureIcao { get; set; }
        public string ArrivalIcao { get; set; }

        public string Aircraft { get; set; }
        public string Registration { get; set; }

        public string ScheduleId { get; set; }
        public string ScheduleDisplay { get; set; }
        public string PirepId { get; set; }

        public string SimulatorAircraft { get; set; }
        public string SimulatorAircraftTitle { get; set; }
        public string SimulatorAircraftLivery { get; set; }

        public string Route { get; set; }

        public double PlannedDistanceNm { get; set; }
        public double DistanceFlownNm { get; set; }

        /// <summary>
        /// Whole seconds since tracking started, as rounded and clamped at zero by the controller.
        /// </summary>
        public int ElapsedSeconds { get; set; }

        public DateTime? TrackingStartedUtc { get; set; }

        public string Phase { get; set; }
        /// <summary>
        /// Zero until a Landing phase has been detected in the current flight.
        /// </summary>
        public double LandingRateFpm { get; set; }

        public TelemetrySnapshot Snapshot { get; set; }

        public AcarsPositionRequest()
        {
            Token = "";
            AuthToken = "";

            PilotId = "";
            FlightNumber = "";
            Simulator = "";

            DepartureIcao = "";
            ArrivalIcao = "";

            Aircraft = "";
            Registration = "";

            ScheduleId = "";
            ScheduleDisplay = "";
            PirepId = "";

            SimulatorAircraft = "";
            SimulatorAircraftTitle = "";
            SimulatorAircraftLivery = "";

            Route = "";
            Phase = "";
        }
    }
}
