/*
 * Records one simulated flight from phase-change events and telemetry snapshots, then derives
 * durations, fuel burn, a warning score and a text summary from what was captured. Callers pass
 * each phase change to AddPhaseEvent, log messages to AddOperationalEvent, and the final snapshot
 * to EndFlight, and can query the derived getters at any point. Milestone fields fill in as phases
 * arrive, so a getter whose milestone is missing returns null, an empty string or "-". Getters
 * meant for a server return empty strings and invariant-culture numbers, while BuildSummary uses
 * "-" placeholders. Every text value passes through CleanText.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace EvneRio
{
    /// <summary>
    /// The object is mutable and fills in piece by piece; every property has a private setter, so
    /// only the methods below change its state.
    /// </summary>
    public class FlightSession
    {
        /// <summary>
        /// StartedUtc is set once, by the first accepted phase event, while EndedUtc is overwritten
        /// by each EndFlight call.
        /// </summary>
        public DateTime? StartedUtc { get; private set; }
        public DateTime? BlockOffUtc { get; private set; }
        public DateTime? TakeoffUtc { get; private set; }
        public DateTime? LandingUtc { get; private set; }
        public DateTime? BlockInUtc { get; private set; }
        public DateTime? EndedUtc { get; private set; }

        /// <summary>
        /// FuelStartPounds is paired with StartedUtc and FuelEndPounds with EndedUtc; block-in fuel
        /// can also come from EndFlight when no BlockIn phase was seen.
        /// </summary>
        public double? FuelStartPounds { get; private set; }
        public double? FuelBlockOffPounds { get; private set; }
        public double? FuelBlockInPounds { get; private set; }
        public double? FuelEndPounds { get; private set; }

        /// <summary>
        /// Copied from the Landing event's LandingRateFpm and stays null if no landing was recorded
        /// or the event carried no rate.
        /// </summary>
        public double? TouchdownRateFpm { get; private set; }

        /// <summary>
        /// Stored trimmed and uppercased; the gate labels read these codes when they are captured,
        /// so airports set after block off do not appear in the departure gate text.
        /// </summary>
        public string DepartureIcao { get; private set; }
        public string ArrivalIcao { get; private set; }

        /// <summary>
        /// Derived from heading as a two-digit runway number; only the first capture per flight is
        /// kept.
        /// </summary>
        public string DepartureRunway { get; private set; }
        public string ArrivalRunway { get; private set; }

        /// <summary>
        /// Gate labels are first-write-wins; once non-blank they are never replaced.
        /// </summary>
        public string DepartureGate { get; private set; }
        public string ArrivalGate { get; private set; }

        /// <summary>
        /// Cleaned with CleanServerText, so a "-" flaps reading is stored as an empty string.
        /// </summary>
        public string TakeoffFlapsText { get; private set; }
        public string LandingFlapsText { get; private set; }

        public double? TakeoffHeadingDegrees { get; private set; }
        public double? LandingHeadingDegrees { get; private set; }

        public double? LandingSpeedKnots { get; private set; }
        /// <summary>
        /// Pitch and roll are only written when the landing snapshot reports attitude data;
        /// otherwise they stay null and their text getters return "".
        /// </summary>
        public double? LandingPitchDegrees { get; private set; }
        public double? LandingRollDegrees { get; private set; }

        public double? TakeoffFuelPounds { get; private set; }
        public double? LandingFuelPounds { get; private set; }

        public string SimulatorAircraftTitle { get; private set; }
        public string SimulatorAircraftLivery { get; private set; }

        /// <summary>
        /// Events gets one entry per accepted phase change in call order; OperationalEvents only
        /// gets entries whose message is not blank.
        /// </summary>
        public List<FlightEvent> Events { get; private set; }
        public List<FlightOperationalEvent> OperationalEvents { get; private set; }

        /// <summary>
        /// Text fields start as empty strings rather than null, so the IsNullOrWhiteSpace checks in
        /// the capture methods treat them as not yet set.
        /// </summary>
        public FlightSession()
        {
            Events = new List<FlightEvent>();
            OperationalEvents = new List<FlightOperationalEvent>();

            SimulatorAircraftTitle = "";
            SimulatorAircraftLivery = "";
            DepartureIcao = "";
            ArrivalIcao = "";
            DepartureRunway = "";
            ArrivalRunway = "";
            DepartureGate = "";
            ArrivalGate = "";
            TakeoffFlapsText = "";
            LandingFlapsText = "";
        }

        /// <summary>
        /// Both codes are overwritten unconditionally, so a null or blank argument clears the
        /// stored value to "".
        /// </summary>
        public void SetAirports(string departureIcao, string arrivalIcao)
        {
            DepartureIcao = CleanText(departureIcao).ToUpperInvariant();
            ArrivalIcao = CleanText(arrivalIcao).ToUpperInvariant();
        }

        /// <summary>
        /// A blank title or livery leaves the earlier value in place, so a snapshot missing
        /// aircraft data does not wipe it; any non-blank value replaces it.
        /// </summary>
        public void SetSimulatorAircraft(string title, string livery)
        {
            title = CleanText(title);
            livery = CleanText(livery);

            if (!string.IsNullOrWhiteSpace(title))
            {
                SimulatorAircraftTitle = title;
            }

            if (!string.IsNullOrWhiteSpace(livery))
            {
                SimulatorAircraftLivery = livery;
            }
        }

        public string GetSimulatorAircraftSummary()
        {
            string title = CleanText(SimulatorAircraftTitle);
            string livery = CleanText(SimulatorAircraftLivery);

            if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(livery))
            {
                return "-";
            }

            if (string.IsNullOrWhiteSpace(title))
            {
                return livery;
            }

            if (string.IsNullOrWhiteSpace(livery))
            {
                return title;
            }

            // When the livery already appears inside the title (ignoring case), the title alone is
            // returned to avoid repeating it: title "Jet Alpha House" with livery "house" gives
            // "Jet Alpha House", while livery "Blue" gives "Jet Alpha House | Blue".
            if (title.IndexOf(livery, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return title;
            }

            return title + " | " + livery;
        }

        /// <summary>
        /// Ignores a null event or snapshot. Every accepted event is appended to Events whatever
        /// its phase, but only BlockOff, Takeoff, Landing and BlockIn update milestone fields. A
        /// repeated phase overwrites its timestamp and readings, while runway and gate keep their
        /// first capture.
        /// </summary>
        public void AddPhaseEvent(FlightPhaseChangedEventArgs e, string phaseText)
        {
            if (e == null || e.Snapshot == null)
            {
                return;
            }

            // The loaded aircraft is refreshed on every event, so the latest non-blank title and
            // livery win.
            SetSimulatorAircraft(e.Snapshot.LoadedAircraftTitle, e.Snapshot.LoadedAircraftLivery);

            // Only the first accepted event sets the session start and the starting fuel.
            if (!StartedUtc.HasValue)
            {
                StartedUtc = e.Snapshot.TimestampUtc;
                FuelStartPounds = e.Snapshot.FuelWeightPounds;
            }

            // IndicatedAirspeedKnots is filled from the snapshot's OperationalAirspeedKnots, the
            // same value used for LandingSpeedKnots.
            FlightEvent flightEvent = new FlightEvent
            {
                TimestampUtc = e.Snapshot.TimestampUtc,
                Phase = e.NewPhase,
                PhaseText = phaseText,
                Reason = e.Reason,
                Latitude = e.Snapshot.Latitude,
                Longitude = e.Snapshot.Longitude,
                AltitudeFeet = e.Snapshot.AltitudeFeet,
                AltitudeAboveGroundFeet = e.Snapshot.AltitudeAboveGroundFeet,
                GroundSpeedKnots = e.Snapshot.GroundSpeedKnots,
                IndicatedAirspeedKnots = e.Snapshot.OperationalAirspeedKnots,
                FuelWeightPounds = e.Snapshot.FuelWeightPounds,
                ParkingBrakeSet = e.Snapshot.ParkingBrakeSet,
                AnyEngineRunning = e.Snapshot.AnyEngineRunning,
                LandingRateFpm = e.LandingRateFpm
            };

            Events.Add(flightEvent);

            if (e.NewPhase == FlightPhase.BlockOff)
            {
                BlockOffUtc = e.Snapshot.TimestampUtc;
                FuelBlockOffPounds = e.Snapshot.FuelWeightPounds;
                CaptureDepartureGate(e.Snapshot);
            }

            if (e.NewPhase == FlightPhase.Takeoff)
            {
                TakeoffUtc = e.Snapshot.TimestampUtc;
                TakeoffHeadingDegrees = e.Snapshot.HeadingDegrees;
                TakeoffFuelPounds = e.Snapshot.FuelWeightPounds;
                TakeoffFlapsText = CleanServerText(e.Snapshot.FlapsStatusText);
                CaptureDepartureRunway(e.Snapshot);
            }

            if (e.NewPhase == FlightPhase.Landing)
            {
                LandingUtc = e.Snapshot.TimestampUtc;
                TouchdownRateFpm = e.LandingRateFpm;
                LandingHeadingDegrees = e.Snapshot.HeadingDegrees;
                LandingSpeedKnots = e.Snapshot.OperationalAirspeedKnots;
                LandingFuelPounds = e.Snapshot.FuelWeightPounds;
                LandingFlapsText = CleanServerText(e.Snapshot.FlapsStatusText);

                if (e.Snapshot.AttitudeDataAvailable)
                {
                    LandingPitchDegrees = e.Snapshot.PitchDegrees;
                    LandingRollDegrees = e.Snapshot.BankDegrees;
                }

                CaptureArrivalRunway(e.Snapshot);
            }

            if (e.NewPhase == FlightPhase.BlockIn)
            {
                BlockInUtc = e.Snapshot.TimestampUtc;
                FuelBlockInPounds = e.Snapshot.FuelWeightPounds;
                CaptureArrivalGate(e.Snapshot);
            }
        }

        /// <summary>
        /// Null events and events with a blank message are dropped; duplicates are kept as separate
        /// entries.
        /// </summary>
        public void AddOperationalEvent(FlightOperationalEvent operationalEvent)
        {
            if (operationalEvent == null || string.IsNullOrWhiteSpace(operationalEvent.Message))
            {
                return;
            }

            OperationalEvents.Add(operationalEvent);
        }

        /// <summary>
        /// Can be called more than once; each call overwrites EndedUtc and FuelEndPounds. If no
        /// BlockIn phase was recorded, this snapshot also serves as block in. The arrival gate is
        /// filled here only if it is still empty.
        /// </summary>
        public void EndFlight(TelemetrySnapshot snapshot)
        {
            if (snapshot == null)
            {
                return;
            }

            SetSimulatorAircraft(snapshot.LoadedAircraftTitle, snapshot.LoadedAircraftLivery);

            EndedUtc = snapshot.TimestampUtc;
            FuelEndPounds = snapshot.FuelWeightPounds;

            if (!BlockInUtc.HasValue)
            {
                BlockInUtc = snapshot.TimestampUtc;
                FuelBlockInPounds = snapshot.FuelWeightPounds;
            }

            CaptureArrivalGate(snapshot);
        }

        /// <summary>
        /// Start fuel prefers the block-off reading over the session-start reading, and end fuel
        /// prefers the end-of-flight reading over block-in. For example, block off at 12000 and end
        /// at 8500 gives 3500. If either side is missing or not positive, the result is 0. If the
        /// end reading is larger than the start, the result is negative.
        /// </summary>
        public double GetFuelUsedPounds()
        {
            double start = 0;
            double end = 0;

            if (FuelBlockOffPounds.HasValue)
            {
                start = FuelBlockOffPounds.Value;
            }
            else if (FuelStartPounds.HasValue)
            {
                start = FuelStartPounds.Value;
            }

            if (FuelEndPounds.HasValue)
            {
                end = FuelEndPounds.Value;
            }
            else if (FuelBlockInPounds.HasValue)
            {
                end = FuelBlockInPounds.Value;
            }

            if (start <= 0 || end <= 0)
            {
                return 0;
            }

            return start - end;
        }

        public double GetFuelUsedKilograms()
        {
            // Uses 0.45359237 kg per pound, the international pound definition; 3500 lb gives
            // about 1587.6 kg.
            return GetFuelUsedPounds() * 0.45359237;
        }

        /// <summary>
        /// Returns null until both block off and block in are known.
        /// </summary>
        public TimeSpan? GetBlockTime()
        {
            if (!BlockOffUtc.HasValue || !BlockInUtc.HasValue)
            {
                return null;
            }

            return BlockInUtc.Value - BlockOffUtc.Value;
        }

        public TimeSpan? GetFlightTime()
        {
            if (!TakeoffUtc.HasValue || !LandingUtc.HasValue)
            {
                return null;
            }

            return LandingUtc.Value - TakeoffUtc.Value;
        }

        /// <summary>
        /// Counts only events flagged IsWarning; informational events are ignored.
        /// </summary>
        public int GetWarningCount()
        {
            int count = 0;

            foreach (FlightOperationalEvent operationalEvent in OperationalEvents)
            {
                if (operationalEvent.IsWarning)
                {
                    count++;
                }
            }

            return count;
        }

        public bool HasCriticalWarnings()
        {
            foreach (FlightOperationalEvent operationalEvent in OperationalEvents)
            {
                // Severity is compared case-insensitively, so "critical" and "Critical" both
                // count.
                if (operationalEvent.IsWarning && string.Equals(operationalEvent.Severity, "CRITICAL", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Starts at 100, subtracts 25 for each critical warning and 5 for each other warning, and
        /// skips non-warning events. One critical and three ordinary warnings give 100 - 25 - 15 =
        /// 60. Five criticals would give -25, which is clamped to 0.
        /// </summary>
        public int CalculateScore()
        {
            int score = 100;

            foreach (FlightOperationalEvent operationalEvent in OperationalEvents)
            {
                if (!operationalEvent.IsWarning)
                {
                    continue;
                }

                if (string.Equals(operationalEvent.Severity, "CRITICAL", StringComparison.OrdinalIgnoreCase))
                {
                    score -= 25;
                }
                else
                {
                    score -= 5;
                }
            }

            if (score < 0)
            {
                return 0;
            }

            if (score > 100)
            {
                return 100;
            }

            return score;
        }

        /// <summary>
        /// First-write-wins. A null snapshot still yields an airport label, just without
        /// coordinates.
        /// </summary>
        public void CaptureDepartureGate(TelemetrySnapshot snapshot)
        {
            if (!string.IsNullOrWhiteSpace(DepartureGate))
            {
                return;
            }

            DepartureGate = FormatStandFromPosition(DepartureIcao, snapshot);
        }

        public void CaptureArrivalGate(TelemetrySnapshot snapshot)
        {
            if (!string.IsNullOrWhiteSpace(ArrivalGate))
            {
                return;
            }

            ArrivalGate = FormatStandFromPosition(ArrivalIcao, snapshot);
        }

        /// <summary>
        /// A null snapshot is ignored. Otherwise the runway is taken from the heading only while
        /// DepartureRunway is still blank.
        /// </summary>
        public void CaptureDepartureRunway(TelemetrySnapshot snapshot)
        {
            if (snapshot == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(DepartureRunway))
            {
                DepartureRunway = FormatRunwayFromHeading(snapshot.HeadingDegrees);
            }
        }

        /// <summary>
        /// Same first-capture rule as the departure runway, applied to the landing heading.
        /// </summary>
        public void CaptureArrivalRunway(TelemetrySnapshot snapshot)
        {
            if (snapshot == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(ArrivalRunway))
            {
                ArrivalRunway = FormatRunwayFromHeading(snapshot.HeadingDegrees);
            }
        }

        /// <summary>
        /// Taxi-out is block off to takeoff; it is null until both are known.
        /// </summary>
        public TimeSpan? GetTaxiOutTime()
        {
            if (!BlockOffUtc.HasValue || !TakeoffUtc.HasValue)
            {
                return null;
            }

            return TakeoffUtc.Value - BlockOffUtc.Value;
        }

        /// <summary>
        /// Taxi-in is landing to block in, and that block-in time may be the EndFlight fallback.
        /// </summary>
        public TimeSpan? GetTaxiInTime()
        {
            if (!LandingUtc.HasValue || !BlockInUtc.HasValue)
            {
                return null;
            }

            return BlockInUtc.Value - LandingUtc.Value;
        }

        /// <summary>
        /// Falls back from session start to block off, then to the current clock. The clock value
        /// is not stored, so repeated calls before any event return different times.
        /// </summary>
        public DateTime GetStartedOrNowUtc()
        {
            if (StartedUtc.HasValue)
            {
                return StartedUtc.Value;
            }

            if (BlockOffUtc.HasValue)
            {
                return BlockOffUtc.Value;
            }

            return DateTime.UtcNow;
        }

        /// <summary>
        /// Plain accessors that return the nullable milestone values unchanged.
        /// </summary>
        public DateTime? GetBlockOffUtc()
        {
            return BlockOffUtc;
        }

        public DateTime? GetTakeoffUtc()
        {
            return TakeoffUtc;
        }

        public DateTime? GetLandingUtc()
        {
            return LandingUtc;
        }

        public DateTime? GetBlockInUtc()
        {
            return BlockInUtc;
        }

        public DateTime? GetEndedUtc()
        {
            return EndedUtc;
        }

        public double? GetFuelStartPoundsValue()
        {
            return FuelStartPounds;
        }

        public double? GetFuelEndPoundsValue()
        {
            return FuelEndPounds;
        }

        /// <summary>
        /// Server-facing text getters return "" instead of "-" for absent values.
        /// </summary>
        public string GetDepartureRunway()
        {
            return CleanServerText(DepartureRunway);
        }

        public string GetArrivalRunway()
        {
            return CleanServerText(ArrivalRunway);
        }

        public string GetDepartureGate()
        {
            return CleanServerText(DepartureGate);
        }

        public string GetArrivalGate()
        {
            return CleanServerText(ArrivalGate);
        }

        public string GetTakeoffFlapsText()
        {
            return CleanServerText(TakeoffFlapsText);
        }

        public string GetLandingFlapsText()
        {
            return CleanServerText(LandingFlapsText);
        }

        public string GetTakeoffHeadingText()
        {
            // Formats with the invariant culture and "F0", rounding to a whole number: a heading
            // of 273.6 gives "274", and a null heading gives "".
            return FormatServerNumber(TakeoffHeadingDegrees, "F0");
        }

        public string GetLandingHeadingText()
        {
            return FormatServerNumber(LandingHeadingDegrees, "F0");
        }

        public string GetLandingSpeedText()
        {
            return FormatServerNumber(LandingSpeedKnots, "F0");
        }

        public string GetLandingPitchText()
        {
            // Pitch and roll keep two decimals, so 3.456 becomes "3.46".
            return FormatServerNumber(LandingPitchDegrees, "F2");
        }

        public string GetLandingRollText()
        {
            return FormatServerNumber(LandingRollDegrees, "F2");
        }

        public string GetTakeoffFuelPoundsText()
        {
            return FormatServerNumber(TakeoffFuelPounds, "F0");
        }

        public string GetLandingFuelPoundsText()
        {
            return FormatServerNumber(LandingFuelPounds, "F0");
        }

        public string GetFuelStartPoundsText()
        {
            return FormatServerNumber(FuelStartPounds, "F0");
        }

        public string GetFuelEndPoundsText()
        {
            return FormatServerNumber(FuelEndPounds, "F0");
        }

        public string GetTaxiOutSecondsText()
        {
            // Sends the taxi duration as whole seconds, or "" when it cannot be computed.
            return FormatSecondsForServer(GetTaxiOutTime());
        }

        public string GetTaxiInSecondsText()
        {
            return FormatSecondsForServer(GetTaxiInTime());
        }

        /// <summary>
        /// Sections are written in a fixed order. Warnings appear twice: once in the warnings
        /// section and again in the operational log with a "[WARNING] " prefix. Event times show
        /// only HH:mm:ss, so the date is visible only in the milestone lines.
        /// </summary>
        public string BuildSummary()
        {
            StringBuilder summary = new StringBuilder();

            summary.AppendLine("FLIGHT SUMMARY");
            summary.AppendLine();

            summary.AppendLine("SIMULATOR AIRCRAFT:");
            summary.AppendLine("Loaded Aircraft: " + GetSimulatorAircraftSummary());
            summary.AppendLine("Aircraft Title: " + FormatText(SimulatorAircraftTitle));
            summary.AppendLine("Livery / Variant: " + FormatText(SimulatorAircraftLivery));
            summary.AppendLine();

            summary.AppendLine("Started UTC: " + FormatDate(StartedUtc));
            summary.AppendLine("Block Off UTC: " + FormatDate(BlockOffUtc));
            summary.AppendLine("Takeoff UTC: " + FormatDate(TakeoffUtc));
            summary.AppendLine("Landing UTC: " + FormatDate(LandingUtc));
            summary.AppendLine("Block In UTC: " + FormatDate(BlockInUtc));
            summary.AppendLine("Ended UTC: " + FormatDate(EndedUtc));
            summary.AppendLine();

            summary.AppendLine("Block Time: " + FormatTimeSpan(GetBlockTime()));
            summary.AppendLine("Flight Time: " + FormatTimeSpan(GetFlightTime()));
            summary.AppendLine("Taxi Out Time: " + FormatTimeSpan(GetTaxiOutTime()));
            summary.AppendLine("Taxi In Time: " + FormatTimeSpan(GetTaxiInTime()));
            summary.AppendLine("Departure Runway: " + FormatText(DepartureRunway));
            summary.AppendLine("Arrival Runway: " + FormatText(ArrivalRunway));
            summary.AppendLine("Departure Gate: " + FormatText(DepartureGate));
            summary.AppendLine("Arrival Gate: " + FormatText(ArrivalGate));

            if (TouchdownRateFpm.HasValue)
            {
                // The rate and the fuel totals use the current culture's number formatting, unlike
                // the invariant-culture server getters.
                summary.AppendLine("Touchdown Rate: " + TouchdownRateFpm.Value.ToString("F0") + " fpm");
            }
            else
            {
                summary.AppendLine("Touchdown Rate: -");
            }

            summary.AppendLine("Fuel Used: " + GetFuelUsedPounds().ToString("N0") + " lb / " + GetFuelUsedKilograms().ToString("N0") + " kg");
            summary.AppendLine();

            summary.AppendLine("FLIGHT WARNINGS:");

            int warningCount = 0;

            foreach (FlightOperationalEvent operationalEvent in OperationalEvents)
            {
                if (!operationalEvent.IsWarning)
                {
                    continue;
                }

                warningCount++;

                summary.AppendLine(
                    operationalEvent.TimestampUtc.ToString("HH:mm:ss") +
                    " UTC - " +
                    operationalEvent.Message
                );
            }

            // Any non-warning events do not count here, so a log with only informational entries
            // still prints the no-warnings line.
            if (warningCount == 0)
            {
                summary.AppendLine("- No warnings detected.");
            }

            summary.AppendLine();

            summary.AppendLine("OPERATIONAL LOG:");

            if (OperationalEvents.Count == 0)
            {
                summary.AppendLine("- No operational events recorded.");
            }
            else
            {
                foreach (FlightOperationalEvent operationalEvent in OperationalEvents)
                {
                    string warningText = operationalEvent.IsWarning ? "[WARNING] " : "";

                    summary.AppendLine(
                        operationalEvent.TimestampUtc.ToString("HH:mm:ss") +
                        " UTC - " +
                        warningText +
                        operationalEvent.Message
                    );
                }
            }

            summary.AppendLine();

            summary.AppendLine("PHASE EVENTS:");

            // Phase events are listed in recorded order; an empty list leaves just the header.
            foreach (FlightEvent flightEvent in Events)
            {
                summary.AppendLine(
                    flightEvent.TimestampUtc.ToString("HH:mm:ss") +
                    " UTC - " +
                    flightEvent.PhaseText +
                    " - " +
                    flightEvent.Reason
                );
            }

            return summary.ToString();
        }

        private string FormatDate(DateTime? date)
        {
            if (!date.HasValue)
            {
                return "-";
            }

            return date.Value.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Hours come from TotalHours, so spans of a day or more are not wrapped: 26 h 5 min 3 s
        /// gives "26:05:03".
        /// </summary>
        private string FormatTimeSpan(TimeSpan? time)
        {
            if (!time.HasValue)
            {
                return "-";
            }

            return string.Format("{0:00}:{1:00}:{2:00}", (int)time.Value.TotalHours, time.Value.Minutes, time.Value.Seconds);
        }

        /// <summary>
        /// Cleans the text and turns an empty result into "-" for the summary.
        /// </summary>
        private string FormatText(string value)
        {
            value = CleanText(value);

            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            return "-";
        }

        /// <summary>
        /// Builds a label from the airport code and, when available, the position at five decimals
        /// in invariant culture. For example, airport "abcd" gives "Stand near ABCD (12.34567,
        /// -1.00000)". With no airport code, the label reads "Stand near airport".
        /// </summary>
        private string FormatStandFromPosition(string airportIcao, TelemetrySnapshot snapshot)
        {
            string cleanAirport = CleanText(airportIcao).ToUpperInvariant();
            string stand = string.IsNullOrWhiteSpace(cleanAirport) ? "Stand near airport" : "Stand near " + cleanAirport;

            if (snapshot != null && HasUsablePosition(snapshot))
            {
                stand += " (" +
                         snapshot.Latitude.ToString("F5", CultureInfo.InvariantCulture) +
                         ", " +
                         snapshot.Longitude.ToString("F5", CultureInfo.InvariantCulture) +
                         ")";
            }

            return stand;
        }

        private bool HasUsablePosition(TelemetrySnapshot snapshot)
        {
            if (snapshot == null)
            {
                return false;
            }

            // A position within 0.00001 of zero on both latitude and longitude is treated as not
            // usable.
            return Math.Abs(snapshot.Latitude) > 0.00001 || Math.Abs(snapshot.Longitude) > 0.00001;
        }

        /// <summary>
        /// Normalizes the heading into the range 0 to 360, then rounds to the nearest ten degrees.
        /// 273 gives "27", -90 becomes 270 and gives "27", 357 gives "36", and 4 rounds to 0, which
        /// is shown as "36". Math.Round rounds midpoints to even, so 265 gives "26" and 275 gives
        /// "28".
        /// </summary>
        private string FormatRunwayFromHeading(double headingDegrees)
        {
            double normalized = headingDegrees % 360.0;

            if (normalized < 0)
            {
                normalized += 360.0;
            }

            int runway = (int)Math.Round(normalized / 10.0);

            if (runway <= 0)
            {
                runway = 36;
            }

            if (runway > 36)
            {
                runway = 36;
            }

            return runway.ToString("00", CultureInfo.InvariantCulture);
        }

        private string FormatServerNumber(double? value, string format)
        {
            if (!value.HasValue)
            {
                return "";
            }

            return value.Value.ToString(format, CultureInfo.InvariantCulture);
        }

        private string FormatSecondsForServer(TimeSpan? value)
        {
            if (!value.HasValue)
            {
                return "";
            }

            // Rounds to the nearest second and clamps negative spans to 0.
            int seconds = (int)Math.Max(0.0, Math.Round(value.Value.TotalSeconds));

            return seconds.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Maps a bare "-" placeholder to "" so it does not reach server fields.
        /// </summary>
        private string CleanServerText(string value)
        {
            value = CleanText(value);

            if (value == "-")
            {
                return "";
            }

            return value;
        }

        /// <summary>
        /// Turns null or whitespace into "", replaces NUL, CR and LF with spaces, collapses runs of
        /// spaces and trims. Tabs are left as they are.
        /// </summary>
        private string CleanText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            value = value.Replace('\0', ' ');
            value = value.Replace("\r", " ");
            value = value.Replace("\n", " ");

            // A single Replace only halves a run of spaces, so the loop repeats it: "A\r\n B"
            // becomes "A   B", then "A  B", then "A B".
            while (value.Contains("  "))
            {
                value = value.Replace("  ", " ");
            }

            return value.Trim();
        }
    }
}
