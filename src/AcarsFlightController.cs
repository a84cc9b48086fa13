/*
 * Runs one tracked flight from login through bid import, telemetry processing and ending, up to
 * PIREP submission, and holds all per-flight state between those steps. ProcessTelemetry stores
 * each incoming snapshot. While tracking is active it also adds up great-circle distance and feeds
 * the phase detector and event monitor, whose events are written into FlightSession and the log.
 * The expected order is Login or UseSession, ImportBid, StartFlight, repeated ProcessTelemetry and
 * SendLivePosition, EndFlight, then SendFlight; DiscardFlight and Logout abandon the flight. Most
 * changes end by raising StateChanged, and every log line goes out through LogMessage and into the
 * local backup while one exists.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace EvneRio
{
    public class AcarsFlightController
    {
        /// <summary>
        /// Every server call goes through this client; the constructors replace a null client with
        /// a new one.
        /// </summary>
        private readonly AcarsServerClient serverClient;

        /// <summary>
        /// ResetFlightObjects replaces this together with FlightSession and flightEventMonitor,
        /// moving the PhaseChanged subscription onto the new instance each time.
        /// </summary>
        private FlightPhaseDetector phaseDetector;
        private FlightEventMonitor flightEventMonitor;
        /// <summary>
        /// Created by StartFlight and written to by AddLog. EndFlight saves the final report into
        /// it, and it is dropped after a successful submission or a discard.
        /// </summary>
        private LocalFlightBackup localFlightBackup;

        /// <summary>
        /// Previous sample for distance increments; null means the next snapshot only seeds the
        /// baseline. StartFlight sets it to LastSnapshot, and SetBid and DiscardFlight clear it.
        /// </summary>
        private TelemetrySnapshot distanceTrackingPreviousSnapshot;
        /// <summary>
        /// Holds the last non-blank cleaned title and livery seen, so a packet with blank values
        /// does not erase an earlier one.
        /// </summary>
        private string simulatorAircraftTitle;
        private string simulatorAircraftLivery;

        /// <summary>
        /// Copied from the bid by SetBid and empty when there is no bid; an empty schedule ID makes
        /// StartFlight refuse to start.
        /// </summary>
        private string loadedRoute;
        private string loadedScheduleId;
        private string loadedScheduleDisplay;

        /// <summary>
        /// Start of the elapsed-time clock reported to the server; null until StartFlight, or until
        /// GetElapsedSecondsForServer first runs.
        /// </summary>
        private DateTime? trackingStartedUtc;
        /// <summary>
        /// Set only by a Landing phase event and reset to 0 by StartFlight, so it stays 0 until a
        /// landing is detected in the current flight.
        /// </summary>
        private double lastLandingRateFpm;

        public event EventHandler StateChanged;
        public event EventHandler<string> LogMessage;

        public AuthSession Session { get; private set; }
        public BidInfo ActiveBid { get; private set; }
        public FlightSession FlightSession { get; private set; }
        public TelemetrySnapshot LastSnapshot { get; private set; }

        public bool TrackingActive { get; private set; }
        public bool FlightEnded { get; private set; }
        public bool FlightSubmitted { get; private set; }

        public double PlannedDistanceNm { get; private set; }
        public double DistanceFlownNm { get; private set; }

        public string ServerNativePirepId { get; private set; }
        public string FinalFlightLog { get; private set; }
        public string CurrentSimulatorName { get; private set; }

        public AcarsFlightController()
            : this(new AcarsServerClient())
        {
        }

        /// <summary>
        /// Starts logged out with an empty session, no bid and fresh flight objects, so
        /// CurrentPhase reads from a real detector immediately.
        /// </summary>
        public AcarsFlightController(AcarsServerClient client)
        {
            serverClient = client ?? new AcarsServerClient();

            Session = new AuthSession();
            ActiveBid = null;

            ServerNativePirepId = "";
            FinalFlightLog = "";
            CurrentSimulatorName = "Unknown";

            ResetFlightObjects();
        }

        /// <summary>
        /// Logged in means only that the session holds a non-blank auth token; nothing here checks
        /// whether the server still accepts it.
        /// </summary>
        public bool IsLoggedIn
        {
            get { return Session != null && !string.IsNullOrWhiteSpace(Session.AuthToken); }
        }

        /// <summary>
        /// Adopts a session without contacting the server; null gives a logged-out session.
        /// </summary>
        public void UseSession(AuthSession session)
        {
            Session = session ?? new AuthSession();
            FlightSubmitted = false;

            RaiseStateChanged();
        }

        public FlightPhase CurrentPhase
        {
            get
            {
                if (phaseDetector == null)
                    return FlightPhase.NotStarted;

                return phaseDetector.CurrentPhase;
            }
        }

        public string CurrentPhaseText
        {
            get
            {
                return FlightPhaseText.Format(CurrentPhase);
            }
        }

        /// <summary>
        /// Checks run in precedence order, so a logged-in pilot with an imported bid and active
        /// tracking sees "Tracking active", not "Bid imported".
        /// </summary>
        public string FlightStatusText
        {
            get
            {
                if (!IsLoggedIn)
                    return "Not logged in";

                if (TrackingActive)
                    return "Tracking active";

                if (FlightEnded)
                    return "Flight ended";

                if (ActiveBid != null)
                    return "Bid imported";

                return "Logged in";
            }
        }

        public AcarsLoginResult Login(string pilotId, string password)
        {
            // Only a successful result that carries a session replaces Session, so a failed login
            // keeps the current session; the result is returned either way.
            AcarsLoginResult result = serverClient.Login(pilotId, password);

            if (result.Success && result.Session != null)
            {
                Session = result.Session;
                FlightSubmitted = false;

                AddLog("Login successful: " + Session.PilotId + " - " + Session.PilotName);
                RaiseStateChanged();
            }

            return result;
        }

        public void Logout()
        {
            // Discarding first lets FinishLiveTracking send the current auth token and pilot ID
            // before the session is replaced.
            DiscardFlight();

            Session = new AuthSession();

            AddLog("Pilot logged out.");
            RaiseStateChanged();
        }

        public AcarsBidResult ImportBid()
        {
            // On failure the previously imported bid stays loaded; on success SetBid replaces it
            // and resets distance tracking.
            AcarsBidResult result = serverClient.GetBid(Session);

            if (result.Success && result.Bid != null)
            {
                SetBid(result.Bid);

                AddLog("Bid loaded: " +
                    result.Bid.FlightNumber + " | " +
                    result.Bid.DepartureIcao + " -> " +
                    result.Bid.ArrivalIcao + " | " +
                    result.Bid.Aircraft);
            }

            return result;
        }

        /// <summary>
        /// Validates in a fixed order: simulator connection, login, then a bid with a schedule ID.
        /// It then rebuilds the flight objects and uses the last snapshot received before start, if
        /// any, as departure gate, distance baseline and start time. With no snapshot yet, the
        /// first packet to arrive through ProcessTelemetry begins the tracking.
        /// </summary>
        public AcarsOperationResult StartFlight(string simulatorName, bool simulatorConnected)
        {
            if (!simulatorConnected)
                return AcarsOperationResult.Fail("Simulator is not connected.");

            if (!IsLoggedIn)
                return AcarsOperationResult.Fail("You must be logged in before starting a flight.");

            if (ActiveBid == null || string.IsNullOrWhiteSpace(loadedScheduleId))
                return AcarsOperationResult.Fail("Import an active bid before starting tracking.");

            CurrentSimulatorName = string.IsNullOrWhiteSpace(simulatorName)
                ? "Unknown"
                : simulatorName;

            // Must run before SetAirports and CaptureDepartureGate, because it creates the
            // FlightSession that receives them.
            ResetFlightObjects();

            FlightSession.SetAirports(
                GetDepartureIcao(),
                GetArrivalIcao());

            if (LastSnapshot != null)
                FlightSession.CaptureDepartureGate(LastSnapshot);

            TrackingActive = true;
            FlightEnded = false;
            FlightSubmitted = false;

            FinalFlightLog = "";

            DistanceFlownNm = 0.0;
            PlannedDistanceNm = ActiveBid != null ? ActiveBid.PlannedDistanceNm : 0.0;

            ServerNativePirepId = "";

            // Taking the start time from the snapshot keeps elapsed seconds on the same clock as
            // later snapshot timestamps; wall-clock time is used only when no snapshot exists.
            trackingStartedUtc = LastSnapshot != null ? LastSnapshot.TimestampUtc : DateTime.UtcNow;
            distanceTrackingPreviousSnapshot = LastSnapshot;
            lastLandingRateFpm = 0.0;
            // The backup is created before the start message is logged, so AddLog writes that
            // message and every later one into it.
            localFlightBackup = LocalFlightBackup.CreateNew(
                GetPilotId(),
                GetFlightNumber(),
                GetDepartureIcao(),
                GetArrivalIcao(),
                GetAircraft(),
                CurrentSimulatorName);

            CaptureFlightStartAircraftInfo();

            string startMessage = "Flight tracking started: " +
                GetFlightNumber() + " | " +
                GetDepartureIcao() + " -> " +
                GetArrivalIcao() + " | " +
                GetAircraft();

            AddLog(startMessage);

            if (FlightSession != null && LastSnapshot != null)
            {
                FlightSession.AddOperationalEvent(new FlightOperationalEvent
                {
                    TimestampUtc = LastSnapshot.TimestampUtc,
                    Message = startMessage,
                    PhaseText = CurrentPhaseText,
                    Latitude = LastSnapshot.Latitude,
                    Longitude = LastSnapshot.Longitude,
                    AltitudeFeet = LastSnapshot.AltitudeFeet,
                    AltitudeAboveGroundFeet = LastSnapshot.AltitudeAboveGroundFeet,
                    GroundSpeedKnots = LastSnapshot.GroundSpeedKnots,
                    IndicatedAirspeedKnots = LastSnapshot.OperationalAirspeedKnots,
                    VerticalSpeedFeetPerMinute = LastSnapshot.VerticalSpeedFeetPerMinute,
                    PitchDegrees = LastSnapshot.PitchDegrees,
                    BankDegrees = LastSnapshot.BankDegrees
                });

                // Runs the start snapshot through the detector and monitor and sends a first
                // position at once, so the server sees the flight without waiting for the next
                // packet. This path does not add distance; the seeded baseline covers that.
                phaseDetector.ProcessTelemetry(LastSnapshot);
                ProcessOperationalTelemetry(LastSnapshot);
                SendLivePosition();
            }
            else
            {
                AddLog("Live tracking will start after the first simulator packet is received.");
            }

            RaiseStateChanged();

            return AcarsOperationResult.Ok("Flight tracking started.");
        }

        /// <summary>
        /// Refuses unless tracking is active and a snapshot exists. The aircraft must be on the
        /// ground or below 15 ft AGL, under 5 kt and with the parking brake set; only then are the
        /// engines checked. Example: IsOnGround false, AGL 10 ft, GS 3 kt and brake set passes the
        /// first check, but a running engine still fails.
        /// </summary>
        public AcarsOperationResult EndFlight()
        {
            if (!TrackingActive)
                return AcarsOperationResult.Fail("No flight is currently being tracked.");

            if (LastSnapshot == null)
                return AcarsOperationResult.Fail("No simulator data has been received yet.");

            bool landedOrStoppedOnGround =
    LastSnapshot.IsOnGround ||
    LastSnapshot.AltitudeAboveGroundFeet < 15.0;

            bool ready =
                landedOrStoppedOnGround &&
                LastSnapshot.GroundSpeedKnots < 5.0 &&
                LastSnapshot.ParkingBrakeSet;

            bool engineOff =
                !LastSnapshot.AnyEngineRunning;

            if (!ready)
            {
                return AcarsOperationResult.Fail(
                    "To end the flight, the aircraft must be stopped on the ground with parking brake set. " +
                    "On Ground: " + (LastSnapshot.IsOnGround ? "YES" : "NO") +
                    ", AGL: " + LastSnapshot.AltitudeAboveGroundFeet.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + " ft" +
                    ", GS: " + LastSnapshot.GroundSpeedKnots.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " kt" +
                    ", Parking Brake: " + (LastSnapshot.ParkingBrakeSet ? "SET" : "RELEASED"));
            }

            if (!engineOff)
            {
                return AcarsOperationResult.Fail("Shut down the engines before ending the flight.");
            }

            // Closes the phase and the session before building the summary, so the summary
            // includes the end of the flight.
            phaseDetector.ForceCloseOnGround(LastSnapshot);

            FlightSession.EndFlight(LastSnapshot);

            TrackingActive = false;
            FlightEnded = true;

            // Still accepted after TrackingActive is cleared because SendLivePosition also allows
            // the FlightEnded state, so the server gets a final position.
            SendLivePosition();

            // SendFlight will not submit while this summary is blank.
            FinalFlightLog = FlightSession.BuildSummary();

            if (localFlightBackup != null)
                localFlightBackup.SaveFinalReport(FinalFlightLog);

            AddLog("Flight ended. PIREP is ready to send.");

            RaiseStateChanged();

            return AcarsOperationResult.Ok("Flight ended.");
        }

        /// <summary>
        /// Local checks fail without contacting the server. On success all flight state and the bid
        /// are cleared and FlightSubmitted is set; on failure everything is kept, so the same
        /// flight can be sent again.
        /// </summary>
        public AcarsSubmitResult SendFlight(string pilotNote)
        {
            AcarsSubmitResult result = new AcarsSubmitResult();

            if (!FlightEnded)
            {
                result.ErrorMessage = "End the flight before submitting the PIREP.";
                return result;
            }

            if (string.IsNullOrWhiteSpace(FinalFlightLog))
            {
                result.ErrorMessage = "No flight log has been generated.";
                return result;
            }

            result = serverClient.SubmitPirep(BuildPirepSubmission(pilotNote));

            if (result.Success)
            {
                // Keeps the ID learned from live position reports when the submission response
                // carries none.
                if (!string.IsNullOrWhiteSpace(result.PirepId))
                    ServerNativePirepId = result.PirepId;

                AddLog("PIREP submitted successfully" +
                    (string.IsNullOrWhiteSpace(ServerNativePirepId) ? "." : ": " + ServerNativePirepId));

                if (localFlightBackup != null)
                {
                    // The backup is released after being marked, so later log lines are no longer
                    // written into it.
                    localFlightBackup.MarkSubmitted(result.RawResponse);
                    localFlightBackup = null;
                }

                FlightEnded = false;
                TrackingActive = false;
                FlightSubmitted = true;

                SetBid(null);
                // Cleared only after the success log line above has used it.
                ServerNativePirepId = "";
                FinalFlightLog = "";
            }

            RaiseStateChanged();

            return result;
        }

        /// <summary>
        /// Sends the server a finish request only while tracking is active; a flight already ended
        /// but not submitted gets none. The request reads the schedule ID and PIREP ID, so it must
        /// run before SetBid and the lines below clear them.
        /// </summary>
        public void DiscardFlight()
        {
            if (TrackingActive)
                FinishLiveTracking();

            TrackingActive = false;
            FlightEnded = false;
            FlightSubmitted = false;

            ServerNativePirepId = "";
            FinalFlightLog = "";

            DistanceFlownNm = 0.0;
            PlannedDistanceNm = 0.0;

            trackingStartedUtc = null;
            distanceTrackingPreviousSnapshot = null;
            localFlightBackup = null;

            SetBid(null);

            ResetFlightObjects();

            RaiseStateChanged();
        }

        /// <summary>
        /// Null packets are ignored. LastSnapshot updates even when not tracking, so StartFlight
        /// can use the latest position. Distance is added before the detector runs, and the
        /// detector runs before the monitor, so the monitor receives the phase text already updated
        /// by this snapshot. Every accepted packet raises StateChanged.
        /// </summary>
        public void ProcessTelemetry(TelemetrySnapshot snapshot)
        {
            if (snapshot == null)
                return;

            LastSnapshot = snapshot;

            UpdateSimulatorAircraftInfo(snapshot);

            if (TrackingActive)
            {
                UpdateFlightDistance(snapshot);
                phaseDetector.ProcessTelemetry(snapshot);
                ProcessOperationalTelemetry(snapshot);
            }


            RaiseStateChanged();
        }

        /// <summary>
        /// Allowed while tracking or after EndFlight until submission. A PIREP ID returned by the
        /// server is stored and echoed in later position, finish and submission requests. A refusal
        /// is logged and returned, not thrown.
        /// </summary>
        public AcarsPositionResult SendLivePosition()
        {
            if (!TrackingActive && !FlightEnded)
            {
                return new AcarsPositionResult
                {
                    Success = false,
                    ErrorMessage = "Tracking is not active."
                };
            }

            if (LastSnapshot == null)
            {
                return new AcarsPositionResult
                {
                    Success = false,
                    ErrorMessage = "No simulator snapshot is available."
                };
            }

            AcarsPositionResult result = serverClient.SendPosition(
                BuildPositionRequest(LastSnapshot));

            if (result.Success &&
                !string.IsNullOrWhiteSpace(result.PirepId))
            {
                ServerNativePirepId = result.PirepId;
            }

            if (!result.Success)
            {
                AddLog("Live position refused by server: " + result.ErrorMessage);
            }

            RaiseStateChanged();

            return result;
        }

        /// <summary>
        /// Builds the request from the current session, bid and PIREP ID and changes no flags; a
        /// refusal is logged only when the server gives a message.
        /// </summary>
        public AcarsOperationResult FinishLiveTracking()
        {
            AcarsOperationResult result = serverClient.FinishLivePosition(
                new AcarsLiveFinishRequest
                {
                    Token = AppConstants.ServerToken,
                    AuthToken = Session != null ? Session.AuthToken : "",
                    PilotId = GetPilotId(),
                    FlightNumber = GetFlightNumber(),
                    ScheduleId = loadedScheduleId,
                    PirepId = ServerNativePirepId
                });

            if (result.Success)
            {
                AddLog("Flight removed from live tracking.");
            }
            else if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
            {
                AddLog("Live tracking removal refused: " + result.ErrorMessage);
            }

            return result;
        }

        /// <summary>
        /// Returns 15000 ms with no snapshot, on the ground or below 18000 ft, and 30000 ms when
        /// airborne at or above 18000 ft. Example: 35000 ft gives 30000, 17999 ft gives 15000.
        /// </summary>
        public int GetNextPositionReportIntervalMs()
        {
            TelemetrySnapshot snapshot = LastSnapshot;

            if (snapshot == null)
                return 15000;

            if (snapshot.IsOnGround)
                return 15000;

            if (snapshot.AltitudeFeet < 18000.0)
                return 15000;

            return 30000;
        }

        /// <summary>
        /// Relies on FlightSession never being null, which ResetFlightObjects guarantees. Fuel
        /// figures use the current culture's "N0" format, while landing rate and score use the
        /// invariant culture.
        /// </summary>
        public string BuildPirepPreviewText()
        {
            TimeSpan? blockTime = FlightSession.GetBlockTime();
            TimeSpan? flightTime = FlightSession.GetFlightTime();

            string blockTimeText = FormatTimeSpan(blockTime);
            string flightTimeText = FormatTimeSpan(flightTime);

            StringBuilder sb = new StringBuilder();

            sb.AppendLine(AppConstants.AppName.ToUpperInvariant() + " - PIREP PREVIEW");
            sb.AppendLine("====================================");
            sb.AppendLine();

            sb.AppendLine("Pilot: " + GetPilotId());
            sb.AppendLine("Name: " + (Session != null ? Session.PilotName : ""));
            sb.AppendLine("Flight: " + GetFlightNumber());
            sb.AppendLine("Departure: " + GetDepartureIcao());
            sb.AppendLine("Arrival: " + GetArrivalIcao());
            sb.AppendLine("Scheduled Aircraft: " + GetAircraft());
            sb.AppendLine("Registration: " + NullDash(GetRegistration()));
            sb.AppendLine("Simulator Aircraft: " + GetSimulatorAircraftSummary());
            sb.AppendLine("Schedule: " + GetScheduleDisplayText());
            sb.AppendLine("Schedule ID: " + NullDash(loadedScheduleId));
            sb.AppendLine();

            sb.AppendLine("Block Time: " + blockTimeText);
            sb.AppendLine("Flight Time: " + flightTimeText);
            sb.AppendLine("Fuel Used: " +
                FlightSession.GetFuelUsedPounds().ToString("N0") + " lb / " +
                FlightSession.GetFuelUsedKilograms().ToString("N0") + " kg");
            sb.AppendLine("Landing Rate: " +
                lastLandingRateFpm.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + " fpm");
            sb.AppendLine("Score: " + FlightSession.CalculateScore().ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine();

            sb.AppendLine("OPERATIONAL LOG:");
            sb.AppendLine("----------------");
            sb.AppendLine(FinalFlightLog);

            return sb.ToString();
        }

        /// <summary>
        /// Passing null clears the bid. Any change also zeroes flown distance and drops the
        /// distance baseline, so a new bid never inherits distance from the previous one.
        /// </summary>
        private void SetBid(BidInfo bid)
        {
            ActiveBid = bid;

            loadedRoute = bid != null ? bid.Route : "";
            loadedScheduleId = bid != null ? bid.ScheduleId : "";
            loadedScheduleDisplay = bid != null ? bid.ScheduleDisplay : "";

            PlannedDistanceNm = bid != null ? bid.PlannedDistanceNm : 0.0;
            DistanceFlownNm = 0.0;

            distanceTrackingPreviousSnapshot = null;

            RaiseStateChanged();
        }

        /// <summary>
        /// Unsubscribing the old detector stops its events from reaching the handler after it has
        /// been replaced. The tracking flags are left to the callers.
        /// </summary>
        private void ResetFlightObjects()
        {
            if (phaseDetector != null)
                phaseDetector.PhaseChanged -= PhaseDetector_PhaseChanged;

            phaseDetector = new FlightPhaseDetector();
            phaseDetector.PhaseChanged += PhaseDetector_PhaseChanged;

            FlightSession = new FlightSession();
            flightEventMonitor = new FlightEventMonitor();
        }

        /// <summary>
        /// Logs and records every phase change. The landing rate is captured only on the Landing
        /// phase; for example, a -180 fpm landing event makes the preview and submission show -180.
        /// </summary>
        private void PhaseDetector_PhaseChanged(object sender, FlightPhaseChangedEventArgs e)
        {
            if (FlightSession == null || e == null)
                return;

            string phaseText = FlightPhaseText.Format(e.NewPhase);

            FlightSession.AddPhaseEvent(e, phaseText);

            if (e.NewPhase == FlightPhase.Landing)
                lastLandingRateFpm = e.LandingRateFpm;

            AddLog(phaseText + " detected. " + e.Reason);

            RaiseStateChanged();
        }

        private void ProcessOperationalTelemetry(TelemetrySnapshot snapshot)
        {
            if (flightEventMonitor == null || FlightSession == null || snapshot == null)
                return;

            // The monitor receives the current phase text, and every event it returns for this
            // snapshot is stored in the session and logged.
            List<FlightOperationalEvent> events = flightEventMonitor.ProcessTelemetry(
                snapshot,
                CurrentPhaseText);

            foreach (FlightOperationalEvent evt in events)
            {
                FlightSession.AddOperationalEvent(evt);
                AddLog(evt.Message);
            }
        }

        /// <summary>
        /// A null baseline is seeded and returns without adding distance. A zero or negative time
        /// step, from a repeated or out-of-order timestamp, only moves the baseline. An increment
        /// counts only if it is at most max(2, 6 × max(0.1, GS × seconds / 3600)) nm. Example: 480
        /// kt over 15 s gives an expected 2.0 nm and a 12 nm limit, so a 40 nm jump is dropped. The
        /// baseline still moves, so the jump is never counted later. At 0 kt the limit is 2 nm.
        /// </summary>
        private void UpdateFlightDistance(TelemetrySnapshot snapshot)
        {
            if (snapshot == null)
                return;

            if (distanceTrackingPreviousSnapshot == null)
            {
                distanceTrackingPreviousSnapshot = snapshot;
                return;
            }

            double elapsedSeconds = (snapshot.TimestampUtc - distanceTrackingPreviousSnapshot.TimestampUtc).TotalSeconds;

            if (elapsedSeconds <= 0.0)
            {
                distanceTrackingPreviousSnapshot = snapshot;
                return;
            }

            double incrementNm = CalculateDistanceNm(
                distanceTrackingPreviousSnapshot.Latitude,
                distanceTrackingPreviousSnapshot.Longitude,
                snapshot.Latitude,
                snapshot.Longitude);

            double expectedMaxNm = Math.Max(
                0.1,
                snapshot.GroundSpeedKnots * elapsedSeconds / 3600.0);

            double tolerance = Math.Max(2.0, expectedMaxNm * 6.0);

            // A NaN increment fails both comparisons, so it is discarded too.
            if (incrementNm >= 0.0 && incrementNm <= tolerance)
            {
                DistanceFlownNm += incrementNm;
            }

            distanceTrackingPreviousSnapshot = snapshot;
        }

        /// <summary>
        /// Haversine great-circle distance with the Earth's radius in nautical miles. Example: one
        /// degree of latitude along a meridian gives 3440.065 × π / 180 ≈ 60.04 nm.
        /// </summary>
        private double CalculateDistanceNm(double lat1, double lon1, double lat2, double lon2)
        {
            const double EarthRadiusNm = 3440.065;

            double lat1Rad = DegreesToRadians(lat1);
            double lon1Rad = DegreesToRadians(lon1);
            double lat2Rad = DegreesToRadians(lat2);
            double lon2Rad = DegreesToRadians(lon2);

            double dLat = lat2Rad - lat1Rad;
            double dLon = lon2Rad - lon1Rad;

            double a =
                Math.Sin(dLat / 2.0) * Math.Sin(dLat / 2.0) +
                Math.Cos(lat1Rad) *
                Math.Cos(lat2Rad) *
                Math.Sin(dLon / 2.0) *
                Math.Sin(dLon / 2.0);

            double c = 2.0 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1.0 - a));

            return EarthRadiusNm * c;
        }

        private double DegreesToRadians(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }

        /// <summary>
        /// Only non-blank cleaned values overwrite the stored ones, and the current pair is copied
        /// into FlightSession on every packet.
        /// </summary>
        private void UpdateSimulatorAircraftInfo(TelemetrySnapshot snapshot)
        {
            if (snapshot == null)
                return;

            string title = CleanSimulatorAircraftText(snapshot.LoadedAircraftTitle);
            string livery = CleanSimulatorAircraftText(snapshot.LoadedAircraftLivery);

            if (!string.IsNullOrWhiteSpace(title))
                simulatorAircraftTitle = title;

            if (!string.IsNullOrWhiteSpace(livery))
                simulatorAircraftLivery = livery;

            if (FlightSession != null)
            {
                FlightSession.SetSimulatorAircraft(
                    simulatorAircraftTitle,
                    simulatorAircraftLivery);
            }
        }

        private void CaptureFlightStartAircraftInfo()
        {
            if (LastSnapshot != null)
                UpdateSimulatorAircraftInfo(LastSnapshot);
        }

        /// <summary>
        /// Returns "-" when both parts are blank, otherwise whichever part exists. When both exist,
        /// the livery is dropped if the title already contains it, ignoring case. Example: title
        /// "A320 Blue" with livery "blue" gives "A320 Blue", while livery "Red" gives "A320 Blue |
        /// Red".
        /// </summary>
        private string GetSimulatorAircraftSummary()
        {
            string title = CleanSimulatorAircraftText(simulatorAircraftTitle);
            string livery = CleanSimulatorAircraftText(simulatorAircraftLivery);

            if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(livery))
                return "-";

            if (string.IsNullOrWhiteSpace(title))
                return livery;

            if (string.IsNullOrWhiteSpace(livery))
                return title;

            if (title.IndexOf(livery, StringComparison.OrdinalIgnoreCase) >= 0)
                return title;

            return title + " | " + livery;
        }

        /// <summary>
        /// Copies the controller state at the moment of the report. Computing ElapsedSeconds may
        /// also set trackingStartedUtc if it is still null.
        /// </summary>
        private AcarsPositionRequest BuildPositionRequest(TelemetrySnapshot snapshot)
        {
            return new AcarsPositionRequest
            {
                Token = AppConstants.ServerToken,
                AuthToken = Session != null ? Session.AuthToken : "",

                PilotId = GetPilotId(),
                FlightNumber = GetFlightNumber(),
                Simulator = CurrentSimulatorName,

                DepartureIcao = GetDepartureIcao(),
                ArrivalIcao = GetArrivalIcao(),
                Aircraft = GetAircraft(),
                Registration = GetRegistration(),

                ScheduleId = loadedScheduleId,
                ScheduleDisplay = GetScheduleDisplayText(),

                PirepId = ServerNativePirepId,

                SimulatorAircraft = GetSimulatorAircraftSummary(),
                SimulatorAircraftTitle = NullDash(simulatorAircraftTitle),
                SimulatorAircraftLivery = NullDash(simulatorAircraftLivery),

                Route = loadedRoute,
                PlannedDistanceNm = PlannedDistanceNm,
                DistanceFlownNm = DistanceFlownNm,
                ElapsedSeconds = GetElapsedSecondsForServer(snapshot),
                TrackingStartedUtc = trackingStartedUtc,

                Phase = CurrentPhaseText,
                LandingRateFpm = lastLandingRateFpm,

                Snapshot = snapshot
            };
        }

        /// <summary>
        /// A null pilot note is sent as an empty string. Times, runways, gates, fuel and score come
        /// from FlightSession, and elapsed seconds are measured to LastSnapshot.
        /// </summary>
        private AcarsPirepSubmission BuildPirepSubmission(string pilotNote)
        {
            return new AcarsPirepSubmission
            {
                Token = AppConstants.ServerToken,
                AuthToken = Session != null ? Session.AuthToken : "",

                PilotId = GetPilotId(),
                FlightNumber = GetFlightNumber(),
                Simulator = CurrentSimulatorName,

                Log = FinalFlightLog,
                PilotNote = pilotNote ?? "",

                DepartureIcao = GetDepartureIcao(),
                ArrivalIcao = GetArrivalIcao(),
                Aircraft = GetAircraft(),
                Registration = GetRegistration(),

                SimulatorAircraft = GetSimulatorAircraftSummary(),
                SimulatorAircraftTitle = NullDash(simulatorAircraftTitle),
                SimulatorAircraftLivery = NullDash(simulatorAircraftLivery),

                Route = loadedRoute,

                ScheduleId = loadedScheduleId,
                ScheduleDisplay = GetScheduleDisplayText(),

                PirepId = ServerNativePirepId,

                DepartureRunway = FlightSession.GetDepartureRunway(),
                ArrivalRunway = FlightSession.GetArrivalRunway(),
                DepartureGate = FlightSession.GetDepartureGate(),
                ArrivalGate = FlightSession.GetArrivalGate(),

                TakeoffHeading = FlightSession.GetTakeoffHeadingText(),
                LandingHeading = FlightSession.GetLandingHeadingText(),

                TakeoffFlaps = FlightSession.GetTakeoffFlapsText(),
                LandingFlaps = FlightSession.GetLandingFlapsText(),

                LandingSpeed = FlightSession.GetLandingSpeedText(),
                LandingPitch = FlightSession.GetLandingPitchText(),
                LandingRoll = FlightSession.GetLandingRollText(),

                TakeoffFuel = FlightSession.GetTakeoffFuelPoundsText(),
                LandingFuel = FlightSession.GetLandingFuelPoundsText(),
                FuelStartPounds = FlightSession.GetFuelStartPoundsText(),
                FuelEndPounds = FlightSession.GetFuelEndPoundsText(),

                TaxiOutSeconds = FlightSession.GetTaxiOutSecondsText(),
                TaxiInSeconds = FlightSession.GetTaxiInSecondsText(),
                LandingRateFpm = lastLandingRateFpm,
                FuelUsedPounds = FlightSession.GetFuelUsedPounds(),
                FuelUsedKilograms = FlightSession.GetFuelUsedKilograms(),
                Score = FlightSession.CalculateScore(),

                PlannedDistanceNm = PlannedDistanceNm,
                DistanceFlownNm = DistanceFlownNm,
                TrackingStartedUtc = trackingStartedUtc,
                BlockOffUtc = FlightSession.GetBlockOffUtc(),
                TakeoffUtc = FlightSession.GetTakeoffUtc(),
                LandingUtc = FlightSession.GetLandingUtc(),
                BlockInUtc = FlightSession.GetBlockInUtc(),
                EndedUtc = FlightSession.GetEndedUtc(),

                FlightTime = FlightSession.GetFlightTime(),
                BlockTime = FlightSession.GetBlockTime(),
                ElapsedSeconds = GetElapsedSecondsForServer(LastSnapshot),

                LastSnapshot = LastSnapshot
            };
        }

        /// <summary>
        /// If no start time exists yet, this call fixes it to now, so that report shows 0. A
        /// snapshot older than the start clamps to 0. The result is rounded to whole seconds, for
        /// example 12.4 becomes 12.
        /// </summary>
        private int GetElapsedSecondsForServer(TelemetrySnapshot snapshot)
        {
            DateTime now = snapshot != null ? snapshot.TimestampUtc : DateTime.UtcNow;

            if (!trackingStartedUtc.HasValue)
                trackingStartedUtc = now;

            double seconds = (now - trackingStartedUtc.Value).TotalSeconds;

            if (seconds < 0.0)
                seconds = 0.0;

            return (int)Math.Round(seconds);
        }

        /// <summary>
        /// These getters return an empty string when there is no session or bid, and otherwise the
        /// value trimmed and upper-cased.
        /// </summary>
        private string GetPilotId()
        {
            if (Session == null)
                return "";

            return CleanUpper(Session.PilotId);
        }

        private string GetFlightNumber()
        {
            if (ActiveBid == null)
                return "";

            return CleanUpper(ActiveBid.FlightNumber);
        }

        private string GetDepartureIcao()
        {
            if (ActiveBid == null)
                return "";

            return CleanUpper(ActiveBid.DepartureIcao);
        }

        private string GetArrivalIcao()
        {
            if (ActiveBid == null)
                return "";

            return CleanUpper(ActiveBid.ArrivalIcao);
        }

        private string GetAircraft()
        {
            if (ActiveBid == null)
                return "";

            return CleanUpper(ActiveBid.Aircraft);
        }

        private string GetRegistration()
        {
            if (ActiveBid == null)
                return "";

            return CleanUpper(ActiveBid.Registration);
        }

        /// <summary>
        /// Prefers the schedule display text, falls back to the schedule ID and returns empty when
        /// both are blank.
        /// </summary>
        private string GetScheduleDisplayText()
        {
            if (!string.IsNullOrWhiteSpace(loadedScheduleDisplay))
                return loadedScheduleDisplay.Trim();

            if (!string.IsNullOrWhiteSpace(loadedScheduleId))
                return loadedScheduleId.Trim();

            return "";
        }

        /// <summary>
        /// Blank messages are dropped. The text goes into the backup, when one exists, before the
        /// LogMessage handlers run.
        /// </summary>
        private void AddLog(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;

            if (localFlightBackup != null)
                localFlightBackup.AppendAcarsMessage("INFO", message);

            EventHandler<string> handler = LogMessage;

            if (handler != null)
                handler(this, message);
        }

        private void RaiseStateChanged()
        {
            EventHandler handler = StateChanged;

            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Replaces NUL, CR and LF with spaces, collapses runs of spaces and trims. Example:
        /// "A320\0\0 Neo\r\n" becomes "A320 Neo". Tabs are left as they are.
        /// </summary>
        private static string CleanSimulatorAircraftText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            value = value.Replace('\0', ' ');
            value = value.Replace("\r", " ");
            value = value.Replace("\n", " ");

            while (value.Contains("  "))
                value = value.Replace("  ", " ");

            return value.Trim();
        }

        private static string CleanUpper(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            return value.Trim().ToUpperInvariant();
        }

        private static string NullDash(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "-";

            return value.Trim();
        }

        /// <summary>
        /// Hours come from TotalHours, so spans over a day do not wrap: 26 h 5 min 3 s gives
        /// "26:05:03".
        /// </summary>
        private static string FormatTimeSpan(TimeSpan? time)
        {
            if (!time.HasValue)
                return "-";

            return string.Format("{0:00}:{1:00}:{2:00}",
                (int)time.Value.TotalHours,
                time.Value.Minutes,
                time.Value.Seconds);
        }
    }
}
