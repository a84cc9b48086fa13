/*
 * Sends form-encoded HTTP POST requests to a crew-center server for an ACARS client: a connection
 * test, pilot login, loading the pilot's bid, live position reports, removing a flight from live
 * tracking, and submitting a finished flight report. Each request method on AcarsServerClient
 * starts from CreateBaseValues, adds its own fields as invariant-culture text, sends them through
 * Post, and treats a reply beginning "OK|" as success, splitting the pipe-delimited rest into
 * result fields. The public request methods catch their exceptions and return a result object
 * instead, whose ErrorMessage holds the server reply, the HTTP error body or the exception
 * message. GetBid needs the AuthSession that a successful Login builds, while position, finish and
 * submit requests carry their own token and auth token fields. The client's only state is its
 * readonly identity, but each request also sets the process-wide ServicePointManager protocol.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace EvneRio
{
    /// <summary>
    /// Holds every value SubmitPirep sends for a completed flight; each property maps to one or
    /// more form fields, and numeric, time and snapshot values are turned into text only at send
    /// time.
    /// </summary>
    public class AcarsPirepSubmission
    {
        public string Token { get; set; }
        public string AuthToken { get; set; }
        public string PilotId { get; set; }
        public string FlightNumber { get; set; }
        public string Simulator { get; set; }
        public string Log { get; set; }
        public string PilotNote { get; set; }

        public string DepartureIcao { get; set; }
        public string ArrivalIcao { get; set; }
        public string Aircraft { get; set; }
        public string Registration { get; set; }
        public string SimulatorAircraft { get; set; }
        public string SimulatorAircraftTitle { get; set; }
        public string SimulatorAircraftLivery { get; set; }
        public string Route { get; set; }
        public string ScheduleId { get; set; }
        public string ScheduleDisplay { get; set; }
        public string PirepId { get; set; }

        public string DepartureRunway { get; set; }
        public string ArrivalRunway { get; set; }
        public string DepartureGate { get; set; }
        public string ArrivalGate { get; set; }
        public string TakeoffHeading { get; set; }
        public string LandingHeading { get; set; }
        public string TakeoffFlaps { get; set; }
        public string LandingFlaps { get; set; }
        public string LandingSpeed { get; set; }
        public string LandingPitch { get; set; }
        public string LandingRoll { get; set; }
        public string TakeoffFuel { get; set; }
        public string LandingFuel { get; set; }
        public string FuelStartPounds { get; set; }
        public string FuelEndPounds { get; set; }
        public string TaxiOutSeconds { get; set; }
        public string TaxiInSeconds { get; set; }

        /// <summary>
        /// Numbers are formatted on send: landing rate, fuel and score as whole numbers, distances
        /// to one decimal place, so 12.34 nm is sent as "12.3".
        /// </summary>
        public double LandingRateFpm { get; set; }
        public double FuelUsedPounds { get; set; }
        public double FuelUsedKilograms { get; set; }
        public int Score { get; set; }
        public double PlannedDistanceNm { get; set; }
        public double DistanceFlownNm { get; set; }

        /// <summary>
        /// A null timestamp or duration is sent as an empty string by FormatUtc or FormatSeconds
        /// rather than being left out.
        /// </summary>
        public DateTime? TrackingStartedUtc { get; set; }
        public DateTime? BlockOffUtc { get; set; }
        public DateTime? TakeoffUtc { get; set; }
        public DateTime? LandingUtc { get; set; }
        public DateTime? BlockInUtc { get; set; }
        public DateTime? EndedUtc { get; set; }
        public TimeSpan? FlightTime { get; set; }
        public TimeSpan? BlockTime { get; set; }
        public int ElapsedSeconds { get; set; }

        /// <summary>
        /// When this is null, SubmitPirep sends no time-remaining fields and none of the position,
        /// speed, fuel or elapsed_seconds fields that AddSnapshotValues writes.
        /// </summary>
        public TelemetrySnapshot LastSnapshot { get; set; }

        /// <summary>
        /// Sets every string property to an empty string so that a field the caller never sets is
        /// posted as an empty value instead of null; numeric fields stay 0 and nullable times stay
        /// null.
        /// </summary>
        public AcarsPirepSubmission()
        {
            Token = "";
            AuthToken = "";
            PilotId = "";
            FlightNumber = "";
            Simulator = "";
            Log = "";
            PilotNote = "";
            DepartureIcao = "";
            ArrivalIcao = "";
            Aircraft = "";
            Registration = "";
            SimulatorAircraft = "";
            SimulatorAircraftTitle = "";
            SimulatorAircraftLivery = "";
            Route = "";
            ScheduleId = "";
            ScheduleDisplay = "";
            PirepId = "";
            DepartureRunway = "";
            ArrivalRunway = "";
            DepartureGate = "";
            ArrivalGate = "";
            TakeoffHeading = "";
            LandingHeading = "";
            TakeoffFlaps = "";
            LandingFlaps = "";
            LandingSpeed = "";
            LandingPitch = "";
            LandingRoll = "";
            TakeoffFuel = "";
            LandingFuel = "";
            FuelStartPounds = "";
            FuelEndPounds = "";
            TaxiOutSeconds = "";
            TaxiInSeconds = "";
        }
    }

    /// <summary>
    /// Common outcome of a server call; Success is false by default, so any early return that only
    /// sets ErrorMessage reports failure.
    /// </summary>
    public class AcarsOperationResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string ErrorMessage { get; set; }
        public string RawResponse { get; set; }

        public AcarsOperationResult()
        {
            Message = "";
            ErrorMessage = "";
            RawResponse = "";
        }

        /// <summary>
        /// Builds a success result; a null message becomes an empty string so Message is never
        /// null.
        /// </summary>
        public static AcarsOperationResult Ok(string message)
        {
            return new AcarsOperationResult { Success = true, Message = message ?? "" };
        }

        /// <summary>
        /// Builds a failure result with a null message normalized to an empty string; RawResponse
        /// stays empty.
        /// </summary>
        public static AcarsOperationResult Fail(string message)
        {
            return new AcarsOperationResult { Success = false, ErrorMessage = message ?? "" };
        }
    }

    /// <summary>
    /// Session is only assigned when the login reply parses into at least four fields; on every
    /// failure path it stays null.
    /// </summary>
    public class AcarsLoginResult : AcarsOperationResult
    {
        public AuthSession Session { get; set; }
    }

    /// <summary>
    /// Bid is only set on success, after the reply has at least seven pipe-separated fields.
    /// </summary>
    public class AcarsBidResult : AcarsOperationResult
    {
        public BidInfo Bid { get; set; }
    }

    /// <summary>
    /// PirepId comes from a "pirep_id=" segment of the server reply and stays empty when the reply
    /// has none.
    /// </summary>
    public class AcarsPositionResult : AcarsOperationResult
    {
        public string PirepId { get; set; }

        public AcarsPositionResult()
        {
            PirepId = "";
        }
    }

    /// <summary>
    /// Both extra fields stay empty unless the reply's second field is exactly "pirep_submitted"
    /// and at least four fields are present.
    /// </summary>
    public class AcarsSubmitResult : AcarsOperationResult
    {
        public string PirepId { get; set; }
        public string ServerFileName { get; set; }

        public AcarsSubmitResult()
        {
            PirepId = "";
            ServerFileName = "";
        }
    }

    /// <summary>
    /// Stateless apart from identity; each call builds its own WebClient and form, so one instance
    /// can serve repeated calls in any order, with Login expected before GetBid.
    /// </summary>
    public class AcarsServerClient
    {
        /// <summary>
        /// Supplies the product, client, edition and version values sent with every request and the
        /// User-Agent header.
        /// </summary>
        private readonly AcarsClientIdentity identity;

        public AcarsServerClient()
            : this(AcarsClientIdentity.FromApp())
        {
        }

        /// <summary>
        /// A null identity falls back to AcarsClientIdentity.FromApp(), so identity is never null
        /// after construction.
        /// </summary>
        public AcarsServerClient(AcarsClientIdentity clientIdentity)
        {
            identity = clientIdentity ?? AcarsClientIdentity.FromApp();
        }

        /// <summary>
        /// Tries a light status endpoint first and falls back to the bootstrap page; either
        /// endpoint passing its text check counts as connected.
        /// </summary>
        public AcarsOperationResult TestConnection()
        {
            try
            {
                // Sets the global protocol before any download, as Post does, so TLS 1.2 is in
                // force for this request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // NormalizeUrl trims the base and strips trailing slashes, so a base ending in "/"
                // does not produce a double slash when the path is appended.
                string baseUrl = NormalizeUrl(AppConstants.CrewCenterUrl);
                string ping = baseUrl + "/api/dotacars/status";

                using (WebClient client = CreateWebClient())
                {
                    // First preference: light native module ping.
                    try
                    {
                        // Success needs both quoted keys to appear anywhere in the reply; this is
                        // a substring check, not JSON parsing, and matching ignores case.
                        string pingResponse = client.DownloadString(ping);
                        if (!String.IsNullOrWhiteSpace(pingResponse) &&
                            pingResponse.IndexOf("\"dotacars_api\"", StringComparison.OrdinalIgnoreCase) >= 0 &&
                            pingResponse.IndexOf("\"native_module\"", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return AcarsOperationResult.Ok("Connection OK.");
                        }
                    }
                    catch
                    {
                        // Fall back to bootstrap below.
                    }

                    // Reached when the ping throws or returns text without both markers; an
                    // exception here is not swallowed and ends in the outer catch.
                    string bootstrap = baseUrl + "/acars/bootstrap.php";
                    string response = client.DownloadString(bootstrap);

                    if (!String.IsNullOrWhiteSpace(response) &&
                        response.IndexOf("\"status\"", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return AcarsOperationResult.Ok("Connection OK.");
                    }

                    return AcarsOperationResult.Fail("Invalid bootstrap response.");
                }
            }
            catch (Exception ex)
            {
                // Uses only the exception message, so unlike the POST methods the HTTP error body
                // is not read here.
                return AcarsOperationResult.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Posts the credentials and expects a reply such as "OK|&lt;token&gt;|&lt;pilot
        /// id&gt;|&lt;name&gt;"; any reply not starting with "OK|" is returned whole as the error
        /// text.
        /// </summary>
        public AcarsLoginResult Login(string pilotId, string password)
        {
            AcarsLoginResult result = new AcarsLoginResult();

            try
            {
                NameValueCollection values = CreateBaseValues();
                values["token"] = AppConstants.ServerToken;
                // The pilot id is trimmed and upper-cased, so " p001 " is sent as "P001"; the
                // password is sent as given, with null becoming "".
                values["pilot_id"] = CleanUpper(pilotId);
                values["password"] = password ?? "";
                values["app_version"] = identity.Version;

                string response = Post(AppConstants.ServerLoginUrl, values);
                result.RawResponse = response;

                // The prefix match ignores case, so "ok|" also counts as success.
                if (!response.StartsWith("OK|", StringComparison.OrdinalIgnoreCase))
                {
                    result.ErrorMessage = response;
                    return result;
                }

                // Fields beyond the fourth are ignored; with fewer than four the reply counts as
                // malformed even though it began with "OK|".
                string[] parts = response.Split('|');
                if (parts.Length < 4)
                {
                    result.ErrorMessage = "Invalid login response.";
                    return result;
                }

                result.Success = true;
                result.Message = "Login successful.";
                // The session values are taken exactly as the server sent them; these are what
                // GetBid later reads.
                result.Session = new AuthSession
                {
                    AuthToken = parts[1],
                    PilotId = parts[2],
                    PilotName = parts[3]
                };

                return result;
            }
            catch (WebException webEx)
            {
                // ReadWebException prefers the body of the HTTP error response, so server-side
                // error text reaches the caller.
                result.ErrorMessage = ReadWebException(webEx);
                return result;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Loads the pilot's current bid from a pipe-delimited reply; fields 1 to 6 are required,
        /// while 7 (distance), 8 (schedule id) and 9 (registration) are optional.
        /// </summary>
        public AcarsBidResult GetBid(AuthSession session)
        {
            AcarsBidResult result = new AcarsBidResult();

            try
            {
                // Checked before any network call, so a missing or blank session fails without
                // contacting the server.
                if (session == null || String.IsNullOrWhiteSpace(session.AuthToken))
                {
                    result.ErrorMessage = "Pilot is not authenticated.";
                    return result;
                }

                NameValueCollection values = CreateBaseValues();
                values["token"] = AppConstants.ServerToken;
                values["auth_token"] = session.AuthToken;
                values["pilot_id"] = session.PilotId;

                string response = Post(AppConstants.ServerGetBidUrl, values);
                result.RawResponse = response;

                if (!response.StartsWith("OK|", StringComparison.OrdinalIgnoreCase))
                {
                    result.ErrorMessage = response;
                    return result;
                }

                string[] parts = response.Split('|');

                // Index 6 is the last required field, so seven parts are the minimum;
                // "OK|AB123|SBGL|SBGR|A320|DCT|AB123" is the shortest valid reply.
                if (parts.Length < 7)
                {
                    result.ErrorMessage = "Invalid bid response.";
                    return result;
                }

                // Field 6 serves as both display text and id; a non-blank field 8 then replaces
                // only the id, so with "...|AB123|215.5|9876" the display is "AB123" and the id
                // "9876".
                string scheduleDisplay = parts[6];
                string scheduleId = parts[6];
                if (parts.Length >= 9 && !String.IsNullOrWhiteSpace(parts[8]))
                {
                    scheduleId = parts[8];
                }

                BidInfo bid = new BidInfo
                {
                    FlightNumber = parts[1],
                    DepartureIcao = parts[2],
                    ArrivalIcao = parts[3],
                    Aircraft = parts[4],
                    Route = parts[5],
                    ScheduleId = scheduleId,
                    ScheduleDisplay = scheduleDisplay
                };

                double distance;

                // Invariant culture means "215.5" parses as 215.5 on any system locale; an
                // unparsable or missing value leaves PlannedDistanceNm at its default.
                if (parts.Length >= 8 &&
                    Double.TryParse(parts[7], NumberStyles.Any, CultureInfo.InvariantCulture, out distance))
                {
                    bid.PlannedDistanceNm = distance;
                }
                // Registration is only read when a tenth field exists; shorter replies leave it at
                // BidInfo's default.
                if (parts.Length >= 10)
                {
                    bid.Registration = parts[9];
                }

                result.Success = true;
                result.Message = "Bid loaded.";
                result.Bid = bid;

                return result;
            }
            catch (WebException webEx)
            {
                result.ErrorMessage = ReadWebException(webEx);
                return result;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Sends one live position report built from the request's flight data and its telemetry
        /// snapshot; the server may answer with a "pirep_id=" segment that is returned for use in
        /// later reports.
        /// </summary>
        public AcarsPositionResult SendPosition(AcarsPositionRequest request)
        {
            AcarsPositionResult result = new AcarsPositionResult();

            try
            {
                // The snapshot is required because nearly every later field is read from it.
                if (request == null || request.Snapshot == null)
                {
                    result.ErrorMessage = "No telemetry snapshot is available.";
                    return result;
                }

                TelemetrySnapshot snapshot = request.Snapshot;

                NameValueCollection values = CreateBaseValues();
                // A blank per-request token falls back to the application's server token.
                values["token"] = ValueOr(request.Token, AppConstants.ServerToken);
                values["pilot_id"] = request.PilotId;
                values["flight_number"] = request.FlightNumber;
                values["auth_token"] = request.AuthToken;
                values["simulator"] = request.Simulator;
                values["app_version"] = identity.Version;
                values["network_online"] = "AUTO";

                values["depicao"] = request.DepartureIcao;
                values["arricao"] = request.ArrivalIcao;
                values["aircraft"] = request.Aircraft;
                values["registration"] = request.Registration;
                values["schedule_id"] = request.ScheduleId;
                values["schedule_display"] = request.ScheduleDisplay;
                values["pirep_id"] = request.PirepId;
                // Blank simulator aircraft fields are sent as "-" and others are trimmed, so the
                // server always gets a non-empty value.
                values["sim_aircraft"] = NullDash(request.SimulatorAircraft);
                values["sim_aircraft_title"] = NullDash(request.SimulatorAircraftTitle);
                values["sim_aircraft_livery"] = NullDash(request.SimulatorAircraftLivery);

                // Coordinates use FormatNumber without a format string, keeping full precision
                // with "." as the decimal separator in every locale, while the other readings are
                // rounded to whole numbers with "F0".
                values["lat"] = FormatNumber(snapshot.Latitude);
                values["lon"] = FormatNumber(snapshot.Longitude);
                values["altitude"] = FormatNumber(snapshot.AltitudeFeet, "F0");
                values["altitude_agl"] = FormatNumber(snapshot.AltitudeAboveGroundFeet, "F0");
                values["speed"] = FormatNumber(snapshot.GroundSpeedKnots, "F0");
                values["gs"] = FormatNumber(snapshot.GroundSpeedKnots, "F0");
                values["ias"] = FormatNumber(snapshot.OperationalAirspeedKnots, "F0");
                values["tas"] = FormatNumber(snapshot.GroundSpeedKnots, "F0");
                values["heading"] = FormatNumber(snapshot.HeadingDegrees, "F0");
                values["vertical_speed"] = FormatNumber(snapshot.VerticalSpeedFeetPerMinute, "F0");
                values["fuel_lb"] = FormatNumber(snapshot.FuelWeightPounds, "F0");
                values["fuel_kg"] = FormatNumber(snapshot.FuelWeightKilograms, "F0");
                values["route"] = request.Route;
                values["planned_distance_nm"] = FormatNumber(request.PlannedDistanceNm, "F1");
                values["distance_flown_nm"] = FormatNumber(request.DistanceFlownNm, "F1");
                // Remaining distance is clamped at zero: a flight that has flown 520 nm of a 500
                // nm plan reports 0, not -20, and a plan of 0 also gives 0.
                double distanceRemainingPosition = Math.Max(0.0, request.PlannedDistanceNm - request.DistanceFlownNm);
                // The ground speed passed here is the snapshot's, which
                // EstimateTimeRemainingSeconds may replace with the flight's average speed.
                int timeRemainingPositionSeconds = EstimateTimeRemainingSeconds(distanceRemainingPosition, snapshot.GroundSpeedKnots, request.DistanceFlownNm, request.ElapsedSeconds);
                values["distance_remaining_nm"] = FormatNumber(distanceRemainingPosition, "F1");
                AddTimeRemainingValues(values, timeRemainingPositionSeconds);
                values["elapsed_seconds"] = request.ElapsedSeconds.ToString(CultureInfo.InvariantCulture);
                values["tracking_started_utc"] = FormatUtc(request.TrackingStartedUtc);
                values["phase"] = request.Phase;
                values["status"] = request.Phase;
                values["landing_rate"] = FormatNumber(request.LandingRateFpm, "F0");
                // on_ground and airborne are always opposite values derived from the same flag.
                values["on_ground"] = snapshot.IsOnGround ? "1" : "0";
                values["airborne"] = snapshot.IsOnGround ? "0" : "1";
                values["parking_brake"] = snapshot.ParkingBrakeSet ? "1" : "0";
                values["engines_running"] = snapshot.AnyEngineRunning ? "1" : "0";
                values["last_position_utc"] = FormatUtc(snapshot.TimestampUtc);

                // NameValueCollection's indexer replaces an existing key, so each field name
                // appears once in the posted form.
                string response = Post(AppConstants.ServerPositionUrl, values);
                result.RawResponse = response;

                if (!response.StartsWith("OK|", StringComparison.OrdinalIgnoreCase))
                {
                    result.ErrorMessage = response;
                    return result;
                }

                result.Success = true;
                result.Message = "Position sent.";
                // The id is cut out of whatever segment starts with "pirep_id=", wherever it
                // appears after the "OK|" prefix.
                result.PirepId = ExtractPipeValue(response, "pirep_id");

                return result;
            }
            catch (WebException webEx)
            {
                result.ErrorMessage = ReadWebException(webEx);
                return result;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Posts to the same position endpoint with action=finish to remove the flight from live
        /// tracking; a null request is allowed and sends empty identifiers with the default token.
        /// </summary>
        public AcarsOperationResult FinishLivePosition(AcarsLiveFinishRequest request)
        {
            try
            {
                NameValueCollection values = CreateBaseValues();
                // Each field is guarded against a null request separately, so no null reference is
                // raised before the post.
                values["token"] = request != null ? ValueOr(request.Token, AppConstants.ServerToken) : AppConstants.ServerToken;
                values["auth_token"] = request != null ? request.AuthToken : "";
                values["action"] = "finish";
                values["pilot_id"] = request != null ? request.PilotId : "";
                values["flight_number"] = request != null ? request.FlightNumber : "";
                values["schedule_id"] = request != null ? request.ScheduleId : "";
                values["pirep_id"] = request != null ? request.PirepId : "";

                // Unlike the other POST methods this builds its results directly, so RawResponse
                // is filled on both success and server-side failure.
                string response = Post(AppConstants.ServerPositionUrl, values);

                if (response.StartsWith("OK|", StringComparison.OrdinalIgnoreCase))
                {
                    return new AcarsOperationResult
                    {
                        Success = true,
                        Message = "Flight removed from live tracking.",
                        RawResponse = response
                    };
                }

                return new AcarsOperationResult
                {
                    Success = false,
                    ErrorMessage = response,
                    RawResponse = response
                };
            }
            catch (WebException webEx)
            {
                // Network errors return through Fail, so RawResponse stays empty and ErrorMessage
                // holds the HTTP error body or exception message.
                return AcarsOperationResult.Fail(ReadWebException(webEx));
            }
            catch (Exception ex)
            {
                return AcarsOperationResult.Fail(ex.Message);
            }
        }

        public AcarsSubmitResult SubmitPirep(AcarsPirepSubmission submission)
        {
            AcarsSubmitResult result = new AcarsSubmitResult();

            try
            {
                if (submission == null)
                {
                    result.ErrorMessage = "No PIREP submission was provided.";
                    return result;
                }

                NameValueCollection values = CreateBaseValues();
                // As in SendPosition, a blank submission token falls back to the application's
                // server token; the value itself is not trimmed.
                values["token"] = ValueOr(submission.Token, AppConstants.ServerToken);
                values["pilot_id"] = submission.PilotId;
                values["flight_number"] = submission.FlightNumber;
                values["auth_token"] = submission.AuthToken;
                values["simulator"] = submission.Simulator;
                values["app_version"] = identity.Version;
                values["log"] = submission.Log;
                // The same note is sent under two field names; null becomes an empty string.
                values["pilot_note"] = submission.PilotNote ?? "";
                values["notes"] = submission.PilotNote ?? "";
                // The submit time is taken from the local clock in UTC at the moment the form is
                // built, not from any flight timestamp.
                values["submitted_at_utc"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                values["depicao"] = submission.DepartureIcao;
                values["arricao"] = submission.ArrivalIcao;
                values["aircraft"] = submission.Aircraft;
                values["registration"] = submission.Registration;
                values["sim_aircraft"] = NullDash(submission.SimulatorAircraft);
                values["sim_aircraft_title"] = NullDash(submission.SimulatorAircraftTitle);
                values["sim_aircraft_livery"] = NullDash(submission.SimulatorAircraftLivery);
                values["route"] = submission.Route;
                values["schedule_id"] = submission.ScheduleId;
                values["schedule_display"] = submission.ScheduleDisplay;
                values["pirep_id"] = submission.PirepId;

                values["departure_runway"] = submission.DepartureRunway;
                values["arrival_runway"] = submission.ArrivalRunway;
                values["departure_gate"] = submission.DepartureGate;
                values["arrival_gate"] = submission.ArrivalGate;
                values["takeoff_heading"] = submission.TakeoffHeading;
                values["landing_heading"] = submission.LandingHeading;
                values["takeoff_flaps"] = submission.TakeoffFlaps;
                values["landing_flaps"] = submission.LandingFlaps;
                values["landing_speed"] = submission.LandingSpeed;
                values["landing_pitch"] = submission.LandingPitch;
                values["landing_roll"] = submission.LandingRoll;
                values["takeoff_fuel"] = submission.TakeoffFuel;
                values["landing_fuel"] = submission.LandingFuel;
                values["fuel_start_lb"] = submission.FuelStartPounds;
                values["fuel_end_lb"] = submission.FuelEndPounds;
                values["taxi_out_seconds"] = submission.TaxiOutSeconds;
                values["taxi_in_seconds"] = submission.TaxiInSeconds;

                values["network_presence_check"] = "100";
                values["network_callsign_check"] = "100";

                values["landing_rate"] = FormatNumber(submission.LandingRateFpm, "F0");
                values["fuel_used_lb"] = FormatNumber(submission.FuelUsedPounds, "F0");
                values["fuel_used_kg"] = FormatNumber(submission.FuelUsedKilograms, "F0");
                values["score"] = submission.Score.ToString(CultureInfo.InvariantCulture);
                values["planned_distance_nm"] = FormatNumber(submission.PlannedDistanceNm, "F1");
                values["distance_flown_nm"] = FormatNumber(submission.DistanceFlownNm, "F1");
                // Same clamp as for position reports; with 300 nm planned and 180 flown, 120.0 is
                // sent.
                double distanceRemainingSubmit = Math.Max(0.0, submission.PlannedDistanceNm - submission.DistanceFlownNm);
                values["distance_remaining_nm"] = FormatNumber(distanceRemainingSubmit, "F1");
                // Estimating needs the last ground speed, so without a snapshot the time-remaining
                // fields are left out entirely.
                if (submission.LastSnapshot != null)
                {
                    int timeRemainingSubmitSeconds = EstimateTimeRemainingSeconds(distanceRemainingSubmit, submission.LastSnapshot.GroundSpeedKnots, submission.DistanceFlownNm, submission.ElapsedSeconds);
                    AddTimeRemainingValues(values, timeRemainingSubmitSeconds);
                }
                values["tracking_started_utc"] = FormatUtc(submission.TrackingStartedUtc);
                values["block_off_utc"] = FormatUtc(submission.BlockOffUtc);
                values["takeoff_utc"] = FormatUtc(submission.TakeoffUtc);
                values["landing_utc"] = FormatUtc(submission.LandingUtc);
                values["block_in_utc"] = FormatUtc(submission.BlockInUtc);
                values["ended_utc"] = FormatUtc(submission.EndedUtc);
                values["flight_time_seconds"] = FormatSeconds(submission.FlightTime);
                values["block_time_seconds"] = FormatSeconds(submission.BlockTime);

                if (submission.LastSnapshot != null)
                {
                    // Runs after the other fields and supplies position, speed, fuel,
                    // elapsed_seconds and ground-state fields; elapsed_seconds is therefore only
                    // sent when a snapshot exists.
                    AddSnapshotValues(values, submission.LastSnapshot, submission.ElapsedSeconds);
                }

                string response = Post(AppConstants.ServerSubmitUrl, values);
                result.RawResponse = response;

                if (!response.StartsWith("OK|", StringComparison.OrdinalIgnoreCase))
                {
                    result.ErrorMessage = response;
                    return result;
                }

                result.Success = true;
                result.Message = "PIREP submitted.";

                string[] parts = response.Split('|');
                // The "pirep_submitted" check is case-sensitive, unlike the "OK|" prefix check.
                if (parts.Length >= 4 && parts[1] == "pirep_submitted")
                {
                    result.PirepId = parts[2];
                    result.ServerFileName = parts[3];
                }

                return result;
            }
            catch (WebException webEx)
            {
                result.ErrorMessage = ReadWebException(webEx);
                return result;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Each call returns a new collection holding the four identity fields, so no request
        /// inherits fields from an earlier one.
        /// </summary>
        private NameValueCollection CreateBaseValues()
        {
            return new NameValueCollection
            {
                { "product", identity.Product },
                { "client", identity.Client },
                { "edition", identity.Edition },
                { "version", identity.Version }
            };
        }

        /// <summary>
        /// The User-Agent is the client name and version joined by a space; UTF-8 is set as the
        /// client's encoding.
        /// </summary>
        private WebClient CreateWebClient()
        {
            return new WebClient
            {
                Encoding = Encoding.UTF8,
                Headers =
                {
                    { "User-Agent", identity.Client + " " + identity.Version }
                }
            };
        }

        /// <summary>
        /// UploadValues sends the collection as a form-encoded POST body and throws WebException
        /// for HTTP error statuses, which callers turn into error text through ReadWebException.
        /// </summary>
        private string Post(string url, NameValueCollection values)
        {
            // This setting is global to the process and is applied again on each call, before the
            // WebClient is created.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            using (WebClient client = CreateWebClient())
            {
                // The raw reply bytes are decoded as UTF-8 here explicitly rather than through the
                // client's Encoding property.
                byte[] bytes = client.UploadValues(url, "POST", values);
                return Encoding.UTF8.GetString(bytes);
            }
        }

        /// <summary>
        /// Writes the snapshot fields used by SubmitPirep; it overwrites any existing keys of the
        /// same name and does not send speed, parking brake or engine state, unlike SendPosition.
        /// </summary>
        private void AddSnapshotValues(NameValueCollection values, TelemetrySnapshot snapshot, int elapsedSeconds)
        {
            values["lat"] = FormatNumber(snapshot.Latitude);
            values["lon"] = FormatNumber(snapshot.Longitude);
            values["altitude"] = FormatNumber(snapshot.AltitudeFeet, "F0");
            values["altitude_agl"] = FormatNumber(snapshot.AltitudeAboveGroundFeet, "F0");
            values["gs"] = FormatNumber(snapshot.GroundSpeedKnots, "F0");
            values["ias"] = FormatNumber(snapshot.OperationalAirspeedKnots, "F0");
            values["tas"] = FormatNumber(snapshot.GroundSpeedKnots, "F0");
            values["heading"] = FormatNumber(snapshot.HeadingDegrees, "F0");
            values["vertical_speed"] = FormatNumber(snapshot.VerticalSpeedFeetPerMinute, "F0");
            values["fuel_lb"] = FormatNumber(snapshot.FuelWeightPounds, "F0");
            values["fuel_kg"] = FormatNumber(snapshot.FuelWeightKilograms, "F0");
            values["elapsed_seconds"] = elapsedSeconds.ToString(CultureInfo.InvariantCulture);
            values["on_ground"] = snapshot.IsOnGround ? "1" : "0";
            values["airborne"] = snapshot.IsOnGround ? "0" : "1";
        }

        /// <summary>
        /// Returns the HTTP error response body when there is one, otherwise the exception's own
        /// message; a null exception yields "".
        /// </summary>
        private string ReadWebException(WebException ex)
        {
            if (ex == null)
            {
                return "";
            }

            string response = "";

            try
            {
                if (ex.Response != null)
                {
                    // Reading the body can itself fail; such errors are swallowed so the method
                    // still falls back to ex.Message.
                    using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        response = reader.ReadToEnd();
                    }
                }
            }
            catch
            {
                // ignore
            }

            // A body of only whitespace counts as empty, so the exception message is used instead.
            if (!String.IsNullOrWhiteSpace(response))
            {
                return response;
            }

            return ex.Message;
        }

        /// <summary>
        /// Writes the same remaining time under six keys: seconds, minutes rounded up, and "HH:MM"
        /// text, each under two naming styles.
        /// </summary>
        private static void AddTimeRemainingValues(NameValueCollection values, int seconds)
        {
            if (values == null)
            {
                return;
            }

            // Negative input is treated as zero, so all six fields read 0, 0 and "00:00".
            if (seconds < 0)
            {
                seconds = 0;
            }

            // Minutes round up: 3661 seconds gives 62 minutes while the text reads "01:01",
            // because the text drops the leftover seconds.
            int minutes = (int)Math.Ceiling(seconds / 60.0);
            string hhmm = FormatTimeRemaining(seconds);

            values["time_remaining_seconds"] = seconds.ToString(CultureInfo.InvariantCulture);
            values["time_remaining_minutes"] = minutes.ToString(CultureInfo.InvariantCulture);
            values["time_remaining_text"] = hhmm;

            // Compatibility aliases for different CrewCenter build/parser paths.
            values["timeremaining"] = hhmm;
            // These keys take the same values as the time_remaining_ fields above.
            values["timeremaining_seconds"] = seconds.ToString(CultureInfo.InvariantCulture);
            values["timeremaining_minutes"] = minutes.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns remaining seconds from distance and speed, or 0 when there is almost no distance
        /// left or no speed of at least 30 knots is available.
        /// </summary>
        private static int EstimateTimeRemainingSeconds(double distanceRemainingNm, double groundSpeedKnots, double distanceFlownNm, int elapsedSeconds)
        {
            // Below 0.05 nm the flight counts as arrived and no estimate is made.
            if (distanceRemainingNm <= 0.05)
            {
                return 0;
            }

            double speed = groundSpeedKnots;

            // If no usable ground speed is available, use the app's own
            // average speed instead of showing zero.
            if (speed < 30.0 && elapsedSeconds > 0 && distanceFlownNm > 1.0)
            {
                // Average speed is distance flown over hours elapsed: 60 nm in 1800 s gives 60 /
                // 0.5 = 120 knots, so 120 nm remaining gives 3600 s.
                speed = distanceFlownNm / (elapsedSeconds / 3600.0);
            }

            // The fallback average can itself be under 30 knots, for example after a long taxi, so
            // it is checked again.
            if (speed < 30.0)
            {
                return 0;
            }

            // Rounded up to whole seconds: 100 nm at 450 knots is 800 s, and any fraction adds one
            // second.
            return (int)Math.Ceiling((distanceRemainingNm / speed) * 3600.0);
        }

        /// <summary>
        /// Formats seconds as hours and minutes with seconds dropped; zero or negative input gives
        /// "00:00".
        /// </summary>
        private static string FormatTimeRemaining(int seconds)
        {
            if (seconds <= 0)
            {
                return "00:00";
            }

            TimeSpan t = TimeSpan.FromSeconds(seconds);
            // Whole hours come from TotalHours rather than Hours, so 90000 seconds shows as
            // "25:00" instead of wrapping to "01:00".
            int hours = (int)Math.Floor(t.TotalHours);
            return hours.ToString("00", CultureInfo.InvariantCulture) + ":" + t.Minutes.ToString("00", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Uses the default numeric format with invariant culture, so a value such as 48.8566 keeps
        /// "." as the separator whatever the machine's locale.
        /// </summary>
        private static string FormatNumber(double value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// With a format string such as "F0" or "F1" the value is rounded to that many decimals, so
        /// 1234.6 with "F0" becomes "1235".
        /// </summary>
        private static string FormatNumber(double value, string format)
        {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Formats the DateTime as given with no time-zone conversion, so callers must already hold
        /// UTC values.
        /// </summary>
        private static string FormatUtc(DateTime value)
        {
            return value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A missing value becomes an empty string, so the field is still posted, but blank.
        /// </summary>
        private static string FormatUtc(DateTime? value)
        {
            if (!value.HasValue)
            {
                return "";
            }

            return FormatUtc(value.Value);
        }

        /// <summary>
        /// Converts to whole seconds by truncation, so 90.9 seconds is sent as "90"; null gives an
        /// empty string.
        /// </summary>
        private static string FormatSeconds(TimeSpan? value)
        {
            if (!value.HasValue)
            {
                return "";
            }

            return ((int)value.Value.TotalSeconds).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Finds the first pipe-separated segment starting with "&lt;name&gt;=", ignoring case, and
        /// returns its trimmed value; "OK|pirep_id= 42 |x" gives "42", and no match or blank input
        /// gives "".
        /// </summary>
        private static string ExtractPipeValue(string response, string name)
        {
            if (String.IsNullOrWhiteSpace(response) || String.IsNullOrWhiteSpace(name))
            {
                return "";
            }

            string prefix = name + "=";

            foreach (string part in response.Split('|'))
            {
                if (part != null && part.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return part.Substring(prefix.Length).Trim();
                }
            }

            return "";
        }

        /// <summary>
        /// Blank or null text becomes "-"; other text is trimmed, so "  A320 " is sent as "A320".
        /// </summary>
        private static string NullDash(string value)
        {
            if (!String.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }

            return "-";
        }

        /// <summary>
        /// Returns the value untrimmed when it has any non-space text; otherwise the fallback, or
        /// "" when the fallback is also null.
        /// </summary>
        private static string ValueOr(string value, string fallback)
        {
            if (!String.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            return fallback ?? "";
        }

        /// <summary>
        /// Trims and upper-cases with invariant rules so the result does not depend on the
        /// machine's culture; blank input gives "".
        /// </summary>
        private static string CleanUpper(string value)
        {
            if (!String.IsNullOrWhiteSpace(value))
            {
                return value.Trim().ToUpperInvariant();
            }

            return "";
        }

        /// <summary>
        /// Removes surrounding spaces and any number of trailing slashes; blank input gives "",
        /// which would leave TestConnection with relative paths.
        /// </summary>
        private static string NormalizeUrl(string value)
        {
            if (!String.IsNullOrWhiteSpace(value))
            {
                return value.Trim().TrimEnd('/');
            }

            return "";
        }
    }
}
