/*
 * Connects to Microsoft Flight Simulator through the managed SimConnect library and turns its
 * per-frame data into TelemetrySnapshot objects that it publishes through events. Connect opens
 * the session, registers two data definitions and starts two periodic requests. The host window
 * must then pass each of its messages to ProcessWindowMessage so that SimConnect can dispatch
 * queued packets to the private handlers. Title packets only update a cached string, while
 * aircraft packets are converted into a snapshot with derived flaps, gear, spoiler and
 * vertical-speed values. Status changes and log text travel to subscribers through separate
 * events, and TelemetrySnapshot adds display helpers built on the raw fields.
 */
using System;

namespace EvneRio
{
    public class SimConnectConnector : ISimulatorConnector, System.IDisposable
    {
        /// <summary>
        /// Raw layout that SimConnect fills for the aircraft request. It must hold one FLOAT64 for
        /// each Add call in RegisterAircraftData, in the same order (32 doubles), because the
        /// marshaller copies the bytes in sequence with no names involved. Adding, removing or
        /// moving a field without matching the Add calls shifts every later value.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
        private struct AircraftData
        {
            public double Latitude;
            public double Longitude;
            public double Altitude;
            public double AltitudeAboveGround;
            public double GroundSpeed;
            public double IndicatedAirspeed;
            public double Heading;
            public double FuelWeight;
            /// <summary>
            /// Booleans arrive as doubles and are converted with a 0.5 threshold when the snapshot
            /// is built.
            /// </summary>
            public double SimOnGround;
            public double ParkingBrake;
            public double Engine1Combustion;
            public double Engine2Combustion;
            public double Engine3Combustion;
            public double Engine4Combustion;
            /// <summary>
            /// The "Percent Over 100" fields arrive as fractions from 0 to 1 and are scaled by 100
            /// before they are clamped.
            /// </summary>
            public double FlapsHandlePercent;
            public double FlapsHandleIndex;
            public double FlapsNumHandlePositions;
            public double TrailingEdgeFlapsLeftPercent;
            public double TrailingEdgeFlapsRightPercent;
            public double LeadingEdgeFlapsLeftPercent;
            public double LeadingEdgeFlapsRightPercent;
            public double GearTotalPctExtended;
            public double GearHandlePosition;
            public double PitchDegrees;
            public double BankDegrees;
            public double SpoilersHandlePosition;
            public double LightBeaconOn;
            public double LightNavOn;
            public double LightStrobeOn;
            public double LightTaxiOn;
            public double LightLandingOn;
            public double AutopilotMaster;
        }
        /// <summary>
        /// Receives the STRING256 TITLE variable. SizeConst 256 matches that fixed-width buffer, so
        /// unused characters may arrive as NUL padding, which CleanAircraftText removes.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
        private struct AircraftTitleData
        {
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 256)] public string AircraftTitle;
        }
        /// <summary>
        /// Numeric definition ids that tie the Add calls to the struct registered for them.
        /// </summary>
        private enum Definitions
        {
            AircraftData = 0,
            AircraftTitle = 1
        }
        /// <summary>
        /// Request ids that SimConnect echoes back in dwRequestID, which lets the data handler tell
        /// title packets from telemetry packets.
        /// </summary>
        private enum Requests
        {
            AircraftData = 0,
            AircraftTitle = 1
        }
        /// <summary>
        /// Message id passed to SimConnect when the session opens. ProcessWindowMessage reacts only
        /// to window messages that carry this same id.
        /// </summary>
        private const int WM_USER_SIMCONNECT = 1026;
        /// <summary>
        /// Null while there is no session. Connect uses it as a guard against opening twice, and
        /// DisconnectInternal clears it.
        /// </summary>
        private Microsoft.FlightSimulator.SimConnect.SimConnect simConnect;
        /// <summary>
        /// Last published snapshot, used as the starting point for the next vertical-speed
        /// calculation. It is reset on disconnect, so the first snapshot after a reconnect reports
        /// zero.
        /// </summary>
        private TelemetrySnapshot previousTelemetryForVs;
        /// <summary>
        /// Whether an aircraft packet has arrived since the last connect. The first such packet
        /// raises a Connected status even if the open event was missed.
        /// </summary>
        private bool telemetryReceived;
        public string Name
        {
            get
            {
                return "MSFS / SimConnect";
            }
        }
        public SimulatorConnectionType ConnectionType
        {
            get
            {
                return SimulatorConnectionType.SimConnect;
            }
        }
        /// <summary>
        /// Changed only through SetStatus or DisconnectInternal. The second of these sets the value
        /// without raising an event unless it is asked to.
        /// </summary>
        public SimulatorConnectionStatus Status
        {
            get;
            private set;
        }
        /// <summary>
        /// False during Connecting: a handle alone is not enough until the open event or the first
        /// data packet has set Connected.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return simConnect != null && Status == SimulatorConnectionStatus.Connected;
            }
        }
        public event System.EventHandler<SimulatorTelemetryEventArgs> TelemetryReceived;
        public event System.EventHandler<SimulatorStatusChangedEventArgs> StatusChanged;
        public event System.EventHandler<string> LogMessage;
        /// <summary>
        /// Updated once per second by title packets. Telemetry that arrives before the first title
        /// packet carries an empty title.
        /// </summary>
        private string latestAircraftTitle = "";
        public SimConnectConnector()
        {
            Status = SimulatorConnectionStatus.Disconnected;
        }
        /// <summary>
        /// Opens a session that delivers its replies as window messages to windowHandle. Calling
        /// this while a session exists does nothing. Connected is set later by the open or data
        /// handlers, not here.
        /// </summary>
        public void Connect(System.IntPtr windowHandle)
        {
            if (simConnect != null)
            {
                return;
            }
            // Any exception while constructing the session or registering data tears down the
            // partial session without a status event. The method then reports Disconnected and
            // rethrows, so the caller still sees the failure.
            try
            {
                this.SetStatus(SimulatorConnectionStatus.Connecting, "SimConnect: connecting...");
                telemetryReceived = false;
                // Session construction typically throws when the simulator is not running, and
                // that exception leads into the catch below.
                simConnect = new Microsoft.FlightSimulator.SimConnect.SimConnect("dotACARS Free", windowHandle, WM_USER_SIMCONNECT, null, 0);
                simConnect.OnRecvOpen += new Microsoft.FlightSimulator.SimConnect.SimConnect.RecvOpenEventHandler(this.SimConnect_OnRecvOpen);
                simConnect.OnRecvQuit += new Microsoft.FlightSimulator.SimConnect.SimConnect.RecvQuitEventHandler(this.SimConnect_OnRecvQuit);
                simConnect.OnRecvException += new Microsoft.FlightSimulator.SimConnect.SimConnect.RecvExceptionEventHandler(this.SimConnect_OnRecvException);
                simConnect.OnRecvSimobjectData += new Microsoft.FlightSimulator.SimConnect.SimConnect.RecvSimobjectDataEventHandler(this.SimConnect_OnRecvSimobjectData);
                // Handlers are attached before any registration is sent, so that replies to these
                // calls cannot arrive without a subscriber.
                this.RegisterAircraftData();
            }
            catch
            {
                this.DisconnectInternal(false);
                this.SetStatus(SimulatorConnectionStatus.Disconnected, "MSFS / SimConnect not detected.");
                throw;
            }
        }
        /// <summary>
        /// Closes the session on request and raises a Disconnected status event, unlike Dispose.
        /// </summary>
        public void Disconnect()
        {
            this.DisconnectInternal(true);
        }
        /// <summary>
        /// Must be called from the host window's message loop. ReceiveMessage dispatches pending
        /// SimConnect packets, so every handler and every event of this class runs on the thread
        /// that calls this method.
        /// </summary>
        public void ProcessWindowMessage(ref System.Windows.Forms.Message message)
        {
            if (message.Msg == WM_USER_SIMCONNECT && simConnect != null)
            {
                simConnect.ReceiveMessage();
            }
        }
        /// <summary>
        /// Tears down silently: Status becomes Disconnected, but subscribers get no status event.
        /// </summary>
        public void Dispose()
        {
            this.DisconnectInternal(false);
        }
        /// <summary>
        /// Adds one variable to a definition as a 64-bit float in the given unit. The call order
        /// sets the byte offset that each value gets in the AircraftData struct.
        /// </summary>
        private void Add(Definitions definition, string variable, string unit)
        {
            simConnect.AddToDataDefinition(
                definition,
                variable,
                unit,
                Microsoft.FlightSimulator.SimConnect.SIMCONNECT_DATATYPE.FLOAT64,
                0,
                Microsoft.FlightSimulator.SimConnect.SimConnect.SIMCONNECT_UNUSED);
        }
        /// <summary>
        /// Adds a string variable to a definition. It passes no unit and uses the fixed
        /// 256-character string type that AircraftTitleData expects.
        /// </summary>
        private void AddString(Definitions definition, string variable)
        {
            simConnect.AddToDataDefinition(
                definition,
                variable,
                null,
                Microsoft.FlightSimulator.SimConnect.SIMCONNECT_DATATYPE.STRING256,
                0,
                Microsoft.FlightSimulator.SimConnect.SimConnect.SIMCONNECT_UNUSED);
        }
        /// <summary>
        /// Builds both data definitions, binds them to their structs and starts the periodic
        /// requests. The Add order below is the wire order of AircraftData and must stay aligned
        /// with that struct's fields.
        /// </summary>
        private void RegisterAircraftData()
        {
            this.AddString(Definitions.AircraftTitle, "TITLE");
            this.Add(Definitions.AircraftData, "PLANE LATITUDE", "degrees");
            this.Add(Definitions.AircraftData, "PLANE LONGITUDE", "degrees");
            this.Add(Definitions.AircraftData, "PLANE ALTITUDE", "feet");
            this.Add(Definitions.AircraftData, "PLANE ALT ABOVE GROUND", "feet");
            this.Add(Definitions.AircraftData, "GROUND VELOCITY", "knots");
            this.Add(Definitions.AircraftData, "AIRSPEED INDICATED", "knots");
            this.Add(Definitions.AircraftData, "PLANE HEADING DEGREES TRUE", "degrees");
            this.Add(Definitions.AircraftData, "FUEL TOTAL QUANTITY WEIGHT", "pounds");
            this.Add(Definitions.AircraftData, "SIM ON GROUND", "Bool");
            this.Add(Definitions.AircraftData, "BRAKE PARKING POSITION", "Bool");
            this.Add(Definitions.AircraftData, "GENERAL ENG COMBUSTION:1", "Bool");
            this.Add(Definitions.AircraftData, "GENERAL ENG COMBUSTION:2", "Bool");
            this.Add(Definitions.AircraftData, "GENERAL ENG COMBUSTION:3", "Bool");
            this.Add(Definitions.AircraftData, "GENERAL ENG COMBUSTION:4", "Bool");
            this.Add(Definitions.AircraftData, "FLAPS HANDLE PERCENT", "Percent Over 100");
            this.Add(Definitions.AircraftData, "FLAPS HANDLE INDEX", "Number");
            this.Add(Definitions.AircraftData, "FLAPS NUM HANDLE POSITIONS", "Number");
            this.Add(Definitions.AircraftData, "TRAILING EDGE FLAPS LEFT PERCENT", "Percent Over 100");
            this.Add(Definitions.AircraftData, "TRAILING EDGE FLAPS RIGHT PERCENT", "Percent Over 100");
            this.Add(Definitions.AircraftData, "LEADING EDGE FLAPS LEFT PERCENT", "Percent Over 100");
            this.Add(Definitions.AircraftData, "LEADING EDGE FLAPS RIGHT PERCENT", "Percent Over 100");
            this.Add(Definitions.AircraftData, "GEAR TOTAL PCT EXTENDED", "Percent Over 100");
            this.Add(Definitions.AircraftData, "GEAR HANDLE POSITION", "Bool");
            this.Add(Definitions.AircraftData, "PLANE PITCH DEGREES", "degrees");
            this.Add(Definitions.AircraftData, "PLANE BANK DEGREES", "degrees");
            this.Add(Definitions.AircraftData, "SPOILERS HANDLE POSITION", "Percent Over 100");
            this.Add(Definitions.AircraftData, "LIGHT BEACON ON", "Bool");
            this.Add(Definitions.AircraftData, "LIGHT NAV ON", "Bool");
            this.Add(Definitions.AircraftData, "LIGHT STROBE ON", "Bool");
            this.Add(Definitions.AircraftData, "LIGHT TAXI ON", "Bool");
            this.Add(Definitions.AircraftData, "LIGHT LANDING ON", "Bool");
            this.Add(Definitions.AircraftData, "AUTOPILOT MASTER", "Bool");
            // Binds each definition id to its struct, so received dwData entries can be cast
            // straight to that type in the data handler.
            simConnect.RegisterDataDefineStruct<AircraftData>(Definitions.AircraftData);
            simConnect.RegisterDataDefineStruct<AircraftTitleData>(Definitions.AircraftTitle);
            // The title changes rarely, so it is requested once per second for the user aircraft.
            simConnect.RequestDataOnSimObject(
                Requests.AircraftTitle,
                Definitions.AircraftTitle,
                Microsoft.FlightSimulator.SimConnect.SimConnect.SIMCONNECT_OBJECT_ID_USER,
                Microsoft.FlightSimulator.SimConnect.SIMCONNECT_PERIOD.SECOND,
                Microsoft.FlightSimulator.SimConnect.SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                0,
                0,
                0);
            // Telemetry is tied to simulation frames. The interval argument of 6 thins this stream
            // so that not every frame sends data.
            simConnect.RequestDataOnSimObject(
                Requests.AircraftData,
                Definitions.AircraftData,
                Microsoft.FlightSimulator.SimConnect.SimConnect.SIMCONNECT_OBJECT_ID_USER,
                Microsoft.FlightSimulator.SimConnect.SIMCONNECT_PERIOD.SIM_FRAME,
                Microsoft.FlightSimulator.SimConnect.SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                0,
                6,
                0);
        }
        /// <summary>
        /// Marks the session as Connected once the simulator confirms the open.
        /// </summary>
        private void SimConnect_OnRecvOpen(
            Microsoft.FlightSimulator.SimConnect.SimConnect sender,
            Microsoft.FlightSimulator.SimConnect.SIMCONNECT_RECV_OPEN data)
        {
            this.SetStatus(SimulatorConnectionStatus.Connected, "MSFS connected via SimConnect.");
        }
        /// <summary>
        /// Simulator shutdown: logs it, then closes the session with a Disconnected status event so
        /// the UI can react.
        /// </summary>
        private void SimConnect_OnRecvQuit(
            Microsoft.FlightSimulator.SimConnect.SimConnect sender,
            Microsoft.FlightSimulator.SimConnect.SIMCONNECT_RECV data)
        {
            this.RaiseLog("MSFS closed.");
            this.DisconnectInternal(true);
        }
        /// <summary>
        /// A SimConnect error ends the session. DisconnectInternal runs silently first, and
        /// SetStatus then publishes Error with the exception code and parameter index, so
        /// subscribers see Error instead of a plain Disconnected.
        /// </summary>
        private void SimConnect_OnRecvException(
            Microsoft.FlightSimulator.SimConnect.SimConnect sender,
            Microsoft.FlightSimulator.SimConnect.SIMCONNECT_RECV_EXCEPTION data)
        {
            string message =
                "SimConnect error: " + data.dwException +
                " (index " + data.dwIndex + ")";
            this.RaiseLog(message);
            this.DisconnectInternal(false);
            this.SetStatus(SimulatorConnectionStatus.Error, message);
        }
        /// <summary>
        /// Routes each data packet by its request id. Title packets only refresh the cached title,
        /// packets with any other unknown id are ignored, and aircraft packets become one snapshot
        /// that is published right away.
        /// </summary>
        private void SimConnect_OnRecvSimobjectData(
            Microsoft.FlightSimulator.SimConnect.SimConnect sender,
            Microsoft.FlightSimulator.SimConnect.SIMCONNECT_RECV_SIMOBJECT_DATA data)
        {
            Requests request = (Requests)data.dwRequestID;
            if (request == Requests.AircraftTitle)
            {
                AircraftTitleData titleData =
                    (AircraftTitleData)data.dwData[0];
                latestAircraftTitle = CleanAircraftText(
                    titleData.AircraftTitle);
                return;
            }
            if (request != Requests.AircraftData)
            {
                return;
            }
            AircraftData aircraft =
                (AircraftData)data.dwData[0];
            // The first telemetry packet after a connect also publishes Connected, in case data
            // arrives without a prior open event.
            if (!telemetryReceived)
            {
                telemetryReceived = true;
                this.SetStatus(
                    SimulatorConnectionStatus.Connected,
                    "MSFS connected via SimConnect."
                );
            }
            double resolvedFlapsPercent =
                ResolveFlapsPercent(aircraft);
            double resolvedGearPercent =
                ResolveGearPercent(aircraft);
            double resolvedSpoilersPercent =
                ClampPercent(
                    aircraft.SpoilersHandlePosition * 100.0
                );
            // Every *Available flag is set to true, because this connector always registers flaps,
            // gear, attitude, spoiler, light and autopilot variables.
            TelemetrySnapshot snapshot =
                new TelemetrySnapshot
            {
                LoadedAircraftTitle =
                    latestAircraftTitle,
                Latitude =
                    aircraft.Latitude,
                Longitude =
                    aircraft.Longitude,
                AltitudeFeet =
                    aircraft.Altitude,
                AltitudeAboveGroundFeet =
                    aircraft.AltitudeAboveGround,
                GroundSpeedKnots =
                    aircraft.GroundSpeed,
                IndicatedAirspeedKnots =
                    aircraft.IndicatedAirspeed > 1.0
                        ? aircraft.IndicatedAirspeed
                        : aircraft.GroundSpeed,
                HeadingDegrees =
                    NormalizeDegrees(
                        aircraft.Heading
                    ),
                FuelWeightPounds =
                    aircraft.FuelWeight,
                IsOnGround =
                    aircraft.SimOnGround >= 0.5,
                ParkingBrakeSet =
                    aircraft.ParkingBrake >= 0.5,
                Engine1Running =
                    aircraft.Engine1Combustion >= 0.5,
                Engine2Running =
                    aircraft.Engine2Combustion >= 0.5,
                Engine3Running =
                    aircraft.Engine3Combustion >= 0.5,
                Engine4Running =
                    aircraft.Engine4Combustion >= 0.5,
                ExtendedTelemetryAvailable =
                    true,
                FlapsDataAvailable =
                    true,
                FlapsPercent =
                    resolvedFlapsPercent,
                FlapsHandleIndex =
                    EstimateFlapsHandleIndex(resolvedFlapsPercent, aircraft.FlapsHandleIndex, aircraft.FlapsNumHandlePositions),
                GearDataAvailable =
                    true,
                GearPercent =
                    resolvedGearPercent,
                AttitudeDataAvailable =
                    true,
                PitchDegrees =
                    aircraft.PitchDegrees,
                BankDegrees =
                    aircraft.BankDegrees,
                SpoilersDataAvailable =
                    true,
                SpoilersPercent =
                    resolvedSpoilersPercent,
                LightsDataAvailable =
                    true,
                BeaconLightOn =
                    aircraft.LightBeaconOn >= 0.5,
                NavigationLightOn =
                    aircraft.LightNavOn >= 0.5,
                StrobeLightOn =
                    aircraft.LightStrobeOn >= 0.5,
                TaxiLightOn =
                    aircraft.LightTaxiOn >= 0.5,
                LandingLightOn =
                    aircraft.LightLandingOn >= 0.5,
                AutopilotDataAvailable =
                    true,
                AutopilotMasterOn =
                    aircraft.AutopilotMaster >= 0.5,
                TimestampUtc =
                    DateTime.UtcNow
            };
            // Vertical speed depends on the previous snapshot's timestamp and altitude, so it is
            // computed before that field is replaced by the current snapshot.
            snapshot.VerticalSpeedFeetPerMinute = CalculateVerticalSpeed(snapshot);
            previousTelemetryForVs = snapshot;
            this.RaiseTelemetry(snapshot);
        }
        /// <summary>
        /// Turns NUL, CR and LF into spaces, collapses runs of spaces and trims the result. Null or
        /// whitespace input becomes "". For example, "A320\0\0" gives "A320", and "Foo\r\nBar"
        /// gives "Foo Bar".
        /// </summary>
        private string CleanAircraftText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }
            value = value.Replace('\0', ' ');
            value = value.Replace("\r", " ");
            value = value.Replace("\n", " ");
            // Repeats until no double space is left, because one Replace pass turns four spaces
            // into two.
            while (value.Contains("  "))
            {
                value = value.Replace("  ", " ");
            }
            return value.Trim();
        }
        /// <summary>
        /// Chooses the flaps percentage in this order: surface deflection, then handle index, then
        /// handle percent. The surface method returns -1 only when a surface value is not finite,
        /// and otherwise returns 0 or more. In practice, the index and handle fallbacks are used
        /// only when surface data is NaN or infinite.
        /// </summary>
        private double ResolveFlapsPercent(AircraftData aircraft)
        {
            double surfacePercent =
                ResolveFlapsPercentFromSurfaces(aircraft);
            if (surfacePercent >= 0.0)
            {
                return surfacePercent;
            }
            double indexPercent =
                ResolveFlapsPercentFromIndex(
                    aircraft.FlapsHandleIndex,
                    aircraft.FlapsNumHandlePositions
                );
            if (indexPercent >= 0.0)
            {
                return indexPercent;
            }
            return ClampPercent(aircraft.FlapsHandlePercent * 100.0);
        }
        /// <summary>
        /// Maps a handle detent to an even share of the full range after rounding both inputs. For
        /// example, index 2 of 5 positions gives 2*100/4 = 50. It returns -1 when an input is not
        /// finite, when there are fewer than 2 positions, or when the index is outside 0 to
        /// count-1.
        /// </summary>
        private double ResolveFlapsPercentFromIndex(
            double simulatorIndex,
            double handlePositionCount)
        {
            if (!IsFinite(simulatorIndex) || !IsFinite(handlePositionCount))
            {
                return -1.0;
            }
            int count = (int)Math.Round(handlePositionCount);
            int index = (int)Math.Round(simulatorIndex);
            if (count < 2)
            {
                return -1.0;
            }
            if (index < 0 || index > count - 1)
            {
                return -1.0;
            }
            return ClampPercent(index * 100.0 / (count - 1));
        }
        /// <summary>
        /// Returns the averaged trailing-edge deflection if it exceeds 1%, otherwise the
        /// leading-edge deflection if that exceeds 1%, and otherwise 0. For example, trailing 0.40
        /// and 0.40 with leading 0.10 gives 40, because trailing edges take priority. It returns -1
        /// only when any of the four inputs is NaN or infinite.
        /// </summary>
        private double ResolveFlapsPercentFromSurfaces(AircraftData aircraft)
        {
            if (!IsFinite(aircraft.TrailingEdgeFlapsLeftPercent) ||
                !IsFinite(aircraft.TrailingEdgeFlapsRightPercent) ||
                !IsFinite(aircraft.LeadingEdgeFlapsLeftPercent) ||
                !IsFinite(aircraft.LeadingEdgeFlapsRightPercent))
            {
                return -1.0;
            }
            double trailingLeft =
                ClampPercent(aircraft.TrailingEdgeFlapsLeftPercent * 100.0);
            double trailingRight =
                ClampPercent(aircraft.TrailingEdgeFlapsRightPercent * 100.0);
            double leadingLeft =
                ClampPercent(aircraft.LeadingEdgeFlapsLeftPercent * 100.0);
            double leadingRight =
                ClampPercent(aircraft.LeadingEdgeFlapsRightPercent * 100.0);
            double trailingPercent =
                AveragePercent(trailingLeft, trailingRight);
            double leadingPercent =
                AveragePercent(leadingLeft, leadingRight);
            if (trailingPercent > 1.0)
            {
                return trailingPercent;
            }
            if (leadingPercent > 1.0)
            {
                return leadingPercent;
            }
            return 0.0;
        }
        /// <summary>
        /// Treats a side at or below 1% as retracted. If both sides are extended it returns their
        /// mean, if one is extended it returns that side, and otherwise 0. For example, left 40 and
        /// right 0.5 gives 40, not 20.25.
        /// </summary>
        private double AveragePercent(double left, double right)
        {
            if (left > 1.0 && right > 1.0)
            {
                return ClampPercent((left + right) / 2.0);
            }
            if (left > 1.0)
            {
                return left;
            }
            if (right > 1.0)
            {
                return right;
            }
            return 0.0;
        }
        /// <summary>
        /// Trusts the simulator's detent index only when the percentage implied by that index is
        /// within 15 points of the resolved flaps percentage. Otherwise it falls back to fixed
        /// bands. For example, resolved 38% with index 2 of 5 (50%) differs by 12 and gives 2.
        /// Index 3 of 5 (75%) differs by 37, so the band rule gives 2.
        /// </summary>
        private int EstimateFlapsHandleIndex(
            double flapsPercent,
            double simulatorIndex,
            double handlePositionCount)
        {
            int fallback =
                EstimateFlapsHandleIndexFromPercent(flapsPercent);
            if (IsFinite(simulatorIndex) && IsFinite(handlePositionCount))
            {
                int count = (int)Math.Round(handlePositionCount);
                int index = (int)Math.Round(simulatorIndex);
                if (count >= 2 && index >= 0 && index <= count - 1)
                {
                    double calculatedPercent =
                        ResolveFlapsPercentFromIndex(
                            simulatorIndex,
                            handlePositionCount
                        );
                    if (calculatedPercent >= 0.0 &&
                        Math.Abs(calculatedPercent - flapsPercent) <= 15.0)
                    {
                        return index;
                    }
                }
            }
            return fallback;
        }
        /// <summary>
        /// Fixed bands: up to 2 gives 0, up to 30 gives 1, up to 55 gives 2, up to 80 gives 3, and
        /// anything higher gives 4. The result therefore never exceeds 4, whatever the handle
        /// count.
        /// </summary>
        private int EstimateFlapsHandleIndexFromPercent(double flapsPercent)
        {
            if (flapsPercent <= 2.0)
            {
                return 0;
            }
            if (flapsPercent <= 30.0)
            {
                return 1;
            }
            if (flapsPercent <= 55.0)
            {
                return 2;
            }
            if (flapsPercent <= 80.0)
            {
                return 3;
            }
            return 4;
        }
        private bool IsFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
        /// <summary>
        /// Reports the gear as fully down when the measured extension is at most 5% but the handle
        /// reads down. For example, 0.02 extended with the handle at 1 gives 100. Otherwise the
        /// clamped measured percentage is returned.
        /// </summary>
        private double ResolveGearPercent(AircraftData aircraft)
        {
            double percent =
                ClampPercent(aircraft.GearTotalPctExtended * 100.0);
            if (percent <= 5.0 && aircraft.GearHandlePosition >= 0.5)
            {
                return 100.0;
            }
            return percent;
        }
        /// <summary>
        /// Wraps a heading into the range 0 up to but not including 360 by whole turns. For
        /// example, -10 gives 350 and 725 gives 5. A NaN input fails both loop tests and is
        /// returned unchanged.
        /// </summary>
        private double NormalizeDegrees(double value)
        {
            while (value < 0.0)
            {
                value += 360.0;
            }
            while (value >= 360.0)
            {
                value -= 360.0;
            }
            return value;
        }
        /// <summary>
        /// Limits a value to the range 0 to 100. NaN fails both comparisons and passes through
        /// unchanged.
        /// </summary>
        private double ClampPercent(double value)
        {
            if (value < 0.0)
            {
                return 0.0;
            }
            if (value > 100.0)
            {
                return 100.0;
            }
            return value;
        }
        /// <summary>
        /// Computes feet per minute from the altitude change against the previous snapshot, divided
        /// by the wall-clock time between their timestamps. For example, climbing 10 ft in 0.2 s
        /// gives 10 / 0.2 * 60 = 3000. It returns 0 for the first snapshot and when the elapsed
        /// time is zero or negative.
        /// </summary>
        private double CalculateVerticalSpeed(TelemetrySnapshot snapshot)
        {
            if (previousTelemetryForVs == null)
            {
                return 0.0;
            }
            double seconds =
                (snapshot.TimestampUtc - previousTelemetryForVs.TimestampUtc)
                .TotalSeconds;
            if (seconds <= 0.0)
            {
                return 0.0;
            }
            return (
                snapshot.AltitudeFeet -
                previousTelemetryForVs.AltitudeFeet
            ) / seconds * 60.0;
        }
        /// <summary>
        /// Unsubscribes the handlers and disposes the session, ignoring any failure so that
        /// teardown always completes. It then resets the cached state, so the next connect starts
        /// fresh. Status is always set to Disconnected, but an event is raised only when
        /// raiseStatus is true. This lets the exception and connect-failure paths publish their own
        /// status instead.
        /// </summary>
        private void DisconnectInternal(bool raiseStatus)
        {
            if (simConnect != null)
            {
                try
                {
                    simConnect.OnRecvOpen -= new Microsoft.FlightSimulator.SimConnect.SimConnect.RecvOpenEventHandler(this.SimConnect_OnRecvOpen);
                    simConnect.OnRecvQuit -= new Microsoft.FlightSimulator.SimConnect.SimConnect.RecvQuitEventHandler(this.SimConnect_OnRecvQuit);
                    simConnect.OnRecvException -= new Microsoft.FlightSimulator.SimConnect.SimConnect.RecvExceptionEventHandler(this.SimConnect_OnRecvException);
                    simConnect.OnRecvSimobjectData -= new Microsoft.FlightSimulator.SimConnect.SimConnect.RecvSimobjectDataEventHandler(this.SimConnect_OnRecvSimobjectData);
                    simConnect.Dispose();
                }
                catch
                {
                }
                // Cleared outside the try, so a failed Dispose still leaves the connector ready
                // for a new Connect.
                simConnect = null;
            }
            previousTelemetryForVs = null;
            telemetryReceived = false;
            latestAircraftTitle = "";
            Status = SimulatorConnectionStatus.Disconnected;
            if (raiseStatus)
            {
                this.RaiseStatusChanged(
                    SimulatorConnectionStatus.Disconnected,
                    "Simulator disconnected."
                );
            }
        }
        /// <summary>
        /// Sets the status and raises StatusChanged for every call, even when the status has not
        /// changed. An open followed by the first data packet therefore reports Connected twice.
        /// </summary>
        private void SetStatus(SimulatorConnectionStatus status, string message)
        {
            Status = status;
            this.RaiseStatusChanged(status, message);
        }
        private void RaiseTelemetry(TelemetrySnapshot snapshot)
        {
            // The handler is copied to a local variable so that an unsubscribe between the null
            // check and the call cannot turn into a null invocation.
            EventHandler<SimulatorTelemetryEventArgs> handler = TelemetryReceived;
            if (handler != null)
            {
                handler(
                    this,
                    new SimulatorTelemetryEventArgs(snapshot)
                );
            }
        }
        private void RaiseStatusChanged(
            SimulatorConnectionStatus status,
            string message)
        {
            EventHandler<SimulatorStatusChangedEventArgs> handler =
                StatusChanged;
            if (handler != null)
            {
                handler(
                    this,
                    new SimulatorStatusChangedEventArgs(
                        status,
                        message
                    )
                );
            }
        }
        private void RaiseLog(string message)
        {
            EventHandler<string> handler = LogMessage;
            if (handler != null)
            {
                handler(this, message);
            }
        }
    }
    /// <summary>
    /// Event payload that carries the new connection status and a human-readable message. Both are
    /// fixed at construction.
    /// </summary>
    public class SimulatorStatusChangedEventArgs : System.EventArgs
    {
        public SimulatorConnectionStatus Status
        {
            get;
            private set;
        }
        public string Message
        {
            get;
            private set;
        }
        public SimulatorStatusChangedEventArgs(
            SimulatorConnectionStatus status,
            string message)
        {
            Status = status;
            Message = message;
        }
    }
    /// <summary>
    /// Event payload that wraps one published snapshot. Subscribers get the same instance that this
    /// connector keeps for its next vertical-speed calculation.
    /// </summary>
    public class SimulatorTelemetryEventArgs : System.EventArgs
    {
        public TelemetrySnapshot Snapshot
        {
            get;
            private set;
        }
        public SimulatorTelemetryEventArgs(
            TelemetrySnapshot snapshot)
        {
            Snapshot = snapshot;
        }
    }
    /// <summary>
    /// Flat, mutable telemetry record filled by a connector, plus computed text helpers for
    /// display. Each *Available flag tells whether the related group of values was supplied. The
    /// status texts return "-" when that flag is false.
    /// </summary>
    public class TelemetrySnapshot
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double AltitudeFeet { get; set; }
        public double AltitudeAboveGroundFeet { get; set; }
        public double GroundSpeedKnots { get; set; }
        public double IndicatedAirspeedKnots { get; set; }
        /// <summary>
        /// Set after construction by the connector, from the altitude change against the previous
        /// snapshot.
        /// </summary>
        public double VerticalSpeedFeetPerMinute { get; set; }
        public double HeadingDegrees { get; set; }
        public double FuelWeightPounds { get; set; }
        public bool IsOnGround { get; set; }
        public bool ParkingBrakeSet { get; set; }
        public bool Engine1Running { get; set; }
        public bool Engine2Running { get; set; }
        public bool Engine3Running { get; set; }
        public bool Engine4Running { get; set; }
        public bool ExtendedTelemetryAvailable
            { get; set; }
        public bool FlapsDataAvailable
            { get; set; }
        public double FlapsPercent
            { get; set; }
        /// <summary>
        /// A detent number from 0 upward. The SimConnect path gives either the simulator's index or
        /// a band estimate from 0 to 4.
        /// </summary>
        public int FlapsHandleIndex
            { get; set; }
        public bool GearDataAvailable
            { get; set; }
        public double GearPercent
            { get; set; }
        public bool AttitudeDataAvailable
            { get; set; }
        public double PitchDegrees
            { get; set; }
        public double BankDegrees
            { get; set; }
        public bool SpoilersDataAvailable
            { get; set; }
        public double SpoilersPercent
            { get; set; }
        public bool LightsDataAvailable
            { get; set; }
        public bool BeaconLightOn
            { get; set; }
        public bool NavigationLightOn
            { get; set; }
        public bool StrobeLightOn
            { get; set; }
        public bool TaxiLightOn
            { get; set; }
        public bool LandingLightOn
            { get; set; }
        public bool LogoLightOn
            { get; set; }
        public bool WingLightOn
            { get; set; }
        public bool AutopilotDataAvailable
            { get; set; }
        public bool AutopilotMasterOn
            { get; set; }
        public bool SimulatorStateDataAvailable
            { get; set; }
        public bool SimulatorPaused
            { get; set; }
        public bool SlewModeActive
            { get; set; }
        public string LoadedAircraftTitle
            { get; set; }
        public string LoadedAircraftLivery
            { get; set; }
        public System.DateTime TimestampUtc { get; set; }
        /// <summary>
        /// Converts using the exact pound-to-kilogram factor. For example, 1000 lb gives about
        /// 453.59 kg.
        /// </summary>
        public double FuelWeightKilograms
        {
            get
            {
                return FuelWeightPounds * 0.45359237;
            }
        }
        /// <summary>
        /// Uses the same 1-knot rule as the connector: indicated airspeed if it is above 1,
        /// otherwise ground speed.
        /// </summary>
        public double OperationalAirspeedKnots
        {
            get
            {
                if (IndicatedAirspeedKnots > 1)
                {
                    return IndicatedAirspeedKnots;
                }
                return GroundSpeedKnots;
            }
        }
        /// <summary>
        /// Combines the cleaned title and livery. It returns "-" when both are empty and the
        /// non-empty one when only one is set. The livery is dropped when the title already
        /// contains it, ignoring case. For example, "A320 Blue" with "blue" gives "A320 Blue",
        /// while "A320" with "Blue" gives "A320 | Blue".
        /// </summary>
        public string LoadedAircraftSummary
        {
            get
            {
                string title =
                    CleanAircraftText(LoadedAircraftTitle);
                string livery =
                    CleanAircraftText(LoadedAircraftLivery);
                if (string.IsNullOrWhiteSpace(title) &&
                    string.IsNullOrWhiteSpace(livery))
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
                if (title.IndexOf(
                        livery,
                        System.StringComparison.OrdinalIgnoreCase
                    ) >= 0)
                {
                    return title;
                }
                return title + " | " + livery;
            }
        }
        public bool AnyEngineRunning
        {
            get
            {
                return Engine1Running ||
                       Engine2Running ||
                       Engine3Running ||
                       Engine4Running;
            }
        }
        /// <summary>
        /// At 95% or more the gear reads "DOWN", at 5% or less it reads "UP", and anything in
        /// between is shown rounded. For example, 42.6 gives "TRANSIT 43%".
        /// </summary>
        public string GearStatusText
        {
            get
            {
                if (!GearDataAvailable)
                {
                    return "-";
                }
                if (GearPercent >= 95.0)
                {
                    return "DOWN";
                }
                if (GearPercent <= 5.0)
                {
                    return "UP";
                }
                return "TRANSIT " + GearPercent.ToString("F0") + "%";
            }
        }
        /// <summary>
        /// Shows the detent only when it is above 0. For example, index 2 at 50% gives "CONF 2 /
        /// 50%", while index 0 at 1.2% gives just "1%".
        /// </summary>
        public string FlapsStatusText
        {
            get
            {
                if (!FlapsDataAvailable)
                {
                    return "-";
                }
                if (FlapsHandleIndex > 0)
                {
                    return "CONF " +
                           FlapsHandleIndex +
                           " / " +
                           FlapsPercent.ToString("F0") +
                           "%";
                }
                return FlapsPercent.ToString("F0") + "%";
            }
        }
        /// <summary>
        /// Lists the active lights in a fixed order, each followed by a space, then trims the
        /// result. For example, beacon and nav give "BCN NAV", and no lights gives "OFF".
        /// </summary>
        public string LightsStatusText
        {
            get
            {
                if (!LightsDataAvailable)
                {
                    return "-";
                }
                string active = "";
                if (BeaconLightOn) active += "BCN ";
                if (NavigationLightOn) active += "NAV ";
                if (StrobeLightOn) active += "STRB ";
                if (TaxiLightOn) active += "TAXI ";
                if (LandingLightOn) active += "LDG ";
                if (LogoLightOn) active += "LOGO ";
                if (WingLightOn) active += "WING ";
                if (!string.IsNullOrWhiteSpace(active))
                {
                    return active.Trim();
                }
                return "OFF";
            }
        }
        /// <summary>
        /// Applies the same cleanup as the connector applies to incoming titles, so text that is
        /// already clean comes back unchanged. Null or whitespace input gives "", which the summary
        /// treats as missing.
        /// </summary>
        private static string CleanAircraftText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }
            value = value.Replace('\0', ' ');
            value = value.Replace("\r", " ");
            value = value.Replace("\n", " ");
            while (value.Contains("  "))
            {
                value = value.Replace("  ", " ");
            }
            return value.Trim();
        }
    }
}
