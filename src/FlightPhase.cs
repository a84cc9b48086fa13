/*
 * Ordered stages of a flight, from not started through boarding, taxi, flight and landing to
 * finished.
 */
namespace EvneRio
{
    public enum FlightPhase
    {
        NotStarted,
        Boarding,
        BlockOff,
        TaxiOut,
        Takeoff,
        Climb,
        Cruise,
        Descent,
        Approach,
        Final,
        Landing,
        TaxiIn,
        BlockIn,
        Finished
    }
}
