/*
 * Carries one bid's flight data: flight number, airports, aircraft, registration, route, schedule
 * id, display text and planned distance in nautical miles. The constructor sets every string to
 * empty and the distance to zero, so a new instance reports IsLoaded as false.
 */
namespace EvneRio
{
    public class BidInfo
    {
        public string FlightNumber { get; set; }

        public string DepartureIcao { get; set; }

        public string ArrivalIcao { get; set; }

        public string Aircraft { get; set; }

        public string Registration { get; set; }

        public string Route { get; set; }

        public string ScheduleId { get; set; }

        public string ScheduleDisplay { get; set; }

        public double PlannedDistanceNm { get; set; }

        public BidInfo()
        {
            FlightNumber = "";
            DepartureIcao = "";
            ArrivalIcao = "";
            Aircraft = "";
            Registration = "";
            Route = "";
            ScheduleId = "";
            ScheduleDisplay = "";
            PlannedDistanceNm = 0;
        }

        /// <summary>
        /// True only when flight number, both ICAO codes and schedule id are non-blank; aircraft,
        /// registration, route and distance are not checked.
        /// </summary>
        public bool IsLoaded
        {
            get
            {
                return !string.IsNullOrWhiteSpace(FlightNumber)
                    && !string.IsNullOrWhiteSpace(DepartureIcao)
                    && !string.IsNullOrWhiteSpace(ArrivalIcao)
                    && !string.IsNullOrWhiteSpace(ScheduleId);
            }
        }
    }
}
