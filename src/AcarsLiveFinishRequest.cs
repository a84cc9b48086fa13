/*
 * Carries the fields FinishLiveTracking sends to ask the server to remove a flight from live
 * tracking. Every string starts empty, so unset fields are never null.
 */
namespace EvneRio
{
    public class AcarsLiveFinishRequest
    {
        public string Token { get; set; }
        public string AuthToken { get; set; }

        public string PilotId { get; set; }
        public string FlightNumber { get; set; }

        public string ScheduleId { get; set; }
        public string PirepId { get; set; }

        public AcarsLiveFinishRequest()
        {
            Token = "";
            AuthToken = "";

            PilotId = "";
            FlightNumber = "";

            ScheduleId = "";
            PirepId = "";
        }
    }
}
