/*
 * Polls a flight simulator through the FSUIPC client library and turns raw offset values into
 * TelemetrySnapshot objects. Connect opens the FSUIPC link and starts a Windows Forms timer; every
 * 250 ms its Tick handler calls FSUIPCConnection.Process to refresh the Offset fields, converts
 * them in BuildSnapshotFromOffsets and raises TelemetryReceived. Status is shared state: SetStatus
 * changes it and raises StatusChanged, while DisconnectInternal sets it directly when no event is
 * wanted. An FSUIPC error during a read tears the connection down; any other read error is only
 * reported through LogMessage.
 */
using System;
using System.Windows.Forms;
using FSUIPC;

namespace EvneRio
{
    public class FSUIPCConnector : ISimulatorConnector, IDisposable
    {
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the thread that runs the message loop, and
        /// telemetry and lost-connection events are raised from that thread.
        /// </summary>
        private Timer readTimer;

        public string Name
        {
            get { return "FSUIPC"; }
        }

        public SimulatorConnectionType ConnectionType
        {
            get { return SimulatorConnectionType.FSUIPC; }
        }

        public SimulatorConnectionStatus Status { get; private set; }
        public bool IsConnected { get { return Status == SimulatorConnectionStatus.Connected; } }

        public event EventHandler<SimulatorTelemetryEventArgs> TelemetryReceived;
        public event EventHandler<SimulatorStatusChangedEventArgs> StatusChanged;
        public event EventHandler<string> LogMessage;

        /// <summary>
        /// Position offsets are 64-bit fixed-point values; ConvertLatitude, ConvertLongitude and
        /// ConvertAltitudeFeet scale them to degrees and feet.
        /// </summary>
        private Offset<long> latitudeRaw = new Offset<long>(0x0560);      // 1376
        private Offset<long> longitudeRaw = new Offset<long>(0x0568);     // 1384
        private Offset<long> altitudeRaw = new Offset<long>(0x0570);      // 1392

        private Offset<int> groundAltitudeRaw = new Offset<int>(0x0020);      // 32
        private Offset<int> groundSpeedRaw = new Offset<int>(0x02B4);        // 692
        private Offset<int> indicatedAirspeedRaw = new Offset<int>(0x02BC);  // 700
        private Offset<int> verticalSpeedRaw = new Offset<int>(0x02C8);      // 712
        private Offset<uint> headingRaw = new Offset<uint>(0x0580);          // 1408

        private Offset<int> fuelWeightPoundsRaw = new Offset<int>(0x126C);   // 4716 total fuel weight

        private Offset<short> onGroundRaw = new Offset<short>(0x0366);        // 870
        private Offset<short> parkingBrakeRaw = new Offset<short>(0x0BC8);   // 3016
        private Offset<short> engine1CombustionRaw = new Offset<short>(0x0894); // 2196
        private Offset<short> engine2CombustionRaw = new Offset<short>(0x092C); // 2348
        private Offset<short> engine3CombustionRaw = new Offset<short>(0x09C4); // 2500
        private Offset<short> engine4CombustionRaw = new Offset<short>(0x0A5C); // 2652

        // Execution/control offsets for Cockpit tab
        private Offset<short> flapsHandleRaw = new Offset<short>(0x0BDC);     // 3036
        private Offset<short> gearHandleRaw = new Offset<short>(0x0BE8);       // 3048
        private Offset<short> spoilersHandleRaw = new Offset<short>(0x0BD0);  // 3024

        // Attitude offsets
        private Offset<int> pitchRaw = new Offset<int>(0x0578);               // 1400
        private Offset<int> bankRaw = new Offset<int>(0x057C);                // 1404

        // Lights — Cockpit tab real-time feed.
        private Offset<short> lightsRaw = new Offset<short>(0x0D0C);          // 3340

        // Other extended telemetry.
        private Offset<int> autopilotMasterRaw = new Offset<int>(0x07BC);     // 1980
        private Offset<short> pauseRaw = new Offset<short>(0x0264);           // 612
        private Offset<short> slewModeRaw = new Offset<short>(0x05DC);        // 1500
        /// <summary>
        /// Read as a 256-byte text field; CleanAircraftText strips padding NULs and line breaks
        /// before the title reaches the snapshot.
        /// </summary>
        private Offset<string> aircraftTitleRaw = new Offset<string>(0x3D00, 256); // 15616 aircraft title/model text

        public FSUIPCConnector()
        {
            Status = SimulatorConnectionStatus.Disconnected;
        }

        public void Connect(IntPtr windowHandle)
        {
            // A second Connect while connected does nothing; in any other status, including
            // Connecting, it opens again and StartReadTimer replaces any existing timer.
            if (Status == SimulatorConnectionStatus.Connected)
                return;

            try
            {
                // Connecting is announced before Open, so listeners see the attempt even when Open
                // throws.
                SetStatus(SimulatorConnectionStatus.Connecting, "FSUIPC: connecting...");

                FSUIPCConnection.Open();

                StartReadTimer();
                SetStatus(SimulatorConnectionStatus.Connected, "Simulator connected via FSUIPC.");
            }
            catch (Exception ex)
            {
                // On failure the partial state is torn down without its own status event, then a
                // single Disconnected event carries the reason, and the exception is rethrown so
                // the caller sees it too.
                DisconnectInternal(false);
                SetStatus(SimulatorConnectionStatus.Disconnected, "FSUIPC not detected: " + ex.Message);
                throw;
            }
        }

        public void Disconnect()
        {
            DisconnectInternal(true);
        }

        public void ProcessWindowMessage(ref Message message)
        {
            // FSUIPC: no window messages needed.
        }

        public void Dispose()
        {
            // Disposal tears down silently: Status becomes Disconnected, but unlike Disconnect no
            // StatusChanged event is raised.
            DisconnectInternal(false);
        }

        private void StartReadTimer()
        {
            // Stop and dispose existing timer if any
            if (readTimer != null)
            {
                readTimer.Stop();
                readTimer.Dispose();
                readTimer = null;
            }

            readTimer = new Timer();
            // 250 ms gives four snapshots per second.
            readTimer.Interval = 250;
            readTimer.Tick += ReadTimer_Tick;
            readTimer.Start();
        }

        private void ReadTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Process refreshes the Offset fields declared above in one exchange, and the
                // snapshot reads their Value afterwards, so the order of these two calls matters.
                FSUIPCConnection.Process();

                TelemetrySnapshot snapshot = BuildSnapshotFromOffsets();
                RaiseTelemetry(snapshot);
            }
            catch (FSUIPCException ex)
            {
                // An FSUIPC exception is taken as a lost link: the timer is stopped and removed,
                // and Disconnected is raised with the reason.
                DisconnectInternal(false);
                SetStatus(SimulatorConnectionStatus.Disconnected, "FSUIPC connection lost: " + ex.Message);
            }
            catch (Exception ex)
            {
                // Any other exception is only logged and the timer keeps running, so the next tick
                // tries again.
                RaiseLog("FSUIPC read error: " + ex.Message);
            }
        }

        private TelemetrySnapshot BuildSnapshotFromOffsets()
        {
            double latitude = ConvertLatitude(latitudeRaw.Value);
            double longitude = ConvertLongitude(longitudeRaw.Value);
            double altitudeFeet = ConvertAltitudeFeet(altitudeRaw.Value);
            // Dividing by 256 gives metres, and 3.280839895 converts metres to feet; e.g. raw
            // 25600 gives 100 m, about 328.08 ft.
            double groundAltitudeFeet = groundAltitudeRaw.Value / 256.0 * 3.280839895;
            double aboveGroundFeet = (altitudeFeet - groundAltitudeFeet);
            // Height above ground is clamped at 0, so a negative difference never reaches the
            // snapshot or the on-ground test.
            if (aboveGroundFeet < 0)
                aboveGroundFeet = 0;

            double groundSpeedKnots = groundSpeedRaw.Value / 65536.0 * 1.943844492;               // FSUIPC: m/s*65536 → knots
            // E.g. raw 12800 / 128 = 100 kt.
            double indicatedAirspeedKnots = indicatedAirspeedRaw.Value / 128.0;                  // FSUIPC: knots*128
            // Readings below 0 or above 900 kt are replaced by ground speed; the initializer below
            // also uses ground speed for 1 kt or less.
            if (indicatedAirspeedKnots < 0 || indicatedAirspeedKnots > 900)
                indicatedAirspeedKnots = groundSpeedKnots;
            // E.g. raw 256 is 1 m/s, which gives 60 × 3.2808 ≈ 196.85 ft/min.
            double verticalSpeedFeetPerMinute = verticalSpeedRaw.Value * 60.0 * 3.280839895 / 256.0; // FSUIPC: m/s*256 → ft/min
            // The unsigned 32-bit value spans a full circle: raw 0 gives 0 and raw 1073741824
            // (2^30) gives 90 degrees.
            double headingDegrees = headingRaw.Value * 360.0 / 4294967296.0;
            if (headingDegrees < 0) headingDegrees += 360.0;
            if (headingDegrees >= 360) headingDegrees = headingDegrees % 360.0;

            // Every DataAvailable flag is set to true here. IsOnGround is true when the simulator
            // flag is nonzero or the aircraft is under 12 ft above ground. The parking brake
            // counts as set only above 1000, and fuel weight is passed through unscaled.
            return new TelemetrySnapshot
            {
                Latitude = latitude,
                Longitude = longitude,
                AltitudeFeet = altitudeFeet,
                AltitudeAboveGroundFeet = aboveGroundFeet,
                GroundSpeedKnots = groundSpeedKnots,
                IndicatedAirspeedKnots = indicatedAirspeedKnots > 1.0 ? indicatedAirspeedKnots : groundSpeedKnots,
                VerticalSpeedFeetPerMinute = verticalSpeedFeetPerMinute,
                HeadingDegrees = headingDegrees,
                FuelWeightPounds = fuelWeightPoundsRaw.Value,
                IsOnGround = onGroundRaw.Value != 0 || aboveGroundFeet < 12.0,
                ParkingBrakeSet = parkingBrakeRaw.Value > 1000,
                Engine1Running = engine1CombustionRaw.Value != 0,
                Engine2Running = engine2CombustionRaw.Value != 0,
                Engine3Running = engine3CombustionRaw.Value != 0,
                Engine4Running = engine4CombustionRaw.Value != 0,
                ExtendedTelemetryAvailable = true,
                FlapsDataAvailable = true,
                FlapsPercent = NormalizeControlPercent(flapsHandleRaw.Value),
                FlapsHandleIndex = EstimateFlapsHandleIndex(NormalizeControlPercent(flapsHandleRaw.Value)),
                GearDataAvailable = true,
                GearPercent = NormalizeControlPercent(gearHandleRaw.Value),
                AttitudeDataAvailable = true,
                PitchDegrees = ConvertSignedAngleDegrees(pitchRaw.Value),
                BankDegrees = ConvertSignedAngleDegrees(bankRaw.Value),
                SpoilersDataAvailable = true,
                SpoilersPercent = NormalizeControlPercent(spoilersHandleRaw.Value),
                LightsDataAvailable = true,
                NavigationLightOn = IsLightBitOn(lightsRaw.Value, 0),
                BeaconLightOn = IsLightBitOn(lightsRaw.Value, 1),
                LandingLightOn = IsLightBitOn(lightsRaw.Value, 2),
                TaxiLightOn = IsLightBitOn(lightsRaw.Value, 3),
                StrobeLightOn = IsLightBitOn(lightsRaw.Value, 4),
                WingLightOn = IsLightBitOn(lightsRaw.Value, 7),
                LogoLightOn = IsLightBitOn(lightsRaw.Value, 8),
                AutopilotDataAvailable = true,
                AutopilotMasterOn = autopilotMasterRaw.Value != 0,
                SimulatorStateDataAvailable = true,
                SimulatorPaused = pauseRaw.Value != 0,
                SlewModeActive = slewModeRaw.Value != 0,
                LoadedAircraftTitle = CleanAircraftText(aircraftTitleRaw.Value),
                TimestampUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Null or whitespace gives an empty string; otherwise NULs, CR and LF become spaces, runs
        /// of spaces collapse to one by repeated replacement, and the ends are trimmed, so a
        /// NUL-padded or two-line title comes back as one trimmed line.
        /// </summary>
        private string CleanAircraftText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            value = value.Replace('\0', ' ');
            value = value.Replace("\r", " ");
            value = value.Replace("\n", " ");

            while (value.Contains("  "))
                value = value.Replace("  ", " ");

            return value.Trim();
        }

        /// <summary>
        /// E.g. a raw value of exactly 10001750 × 2^32 returns 90, and the sign carries straight
        /// through.
        /// </summary>
        private double ConvertLatitude(long raw)
        {
            // FSUIPC latitude: 10001750*65536*65536 units per 90 degrees
            return raw * 90.0 / (10001750.0 * 65536.0 * 65536.0);
        }

        /// <summary>
        /// The signed 64-bit range covers 360 degrees, so results fall in [-180, 180).
        /// </summary>
        private double ConvertLongitude(long raw)
        {
            // FSUIPC longitude: 65536*65536*65536*65536 units per 360 degrees
            return raw * 360.0 / (65536.0 * 65536.0 * 65536.0 * 65536.0);
        }

        /// <summary>
        /// Dividing by 2^32 gives metres; e.g. raw 1000 × 2^32 returns about 3280.84 ft.
        /// </summary>
        private double ConvertAltitudeFeet(long raw)
        {
            // FSUIPC altitude: metres*65536*65536, convert raw to feet
            return (raw / 4294967296.0) * 3.280839895;
        }

        /// <summary>
        /// Maps 0..16383 to 0..100 percent and clamps anything outside; e.g. raw 8192 gives about
        /// 50.0, raw 20000 gives 100 and negative raw gives 0.
        /// </summary>
        private double NormalizeControlPercent(int raw)
        {
            double value = (raw / 16383.0) * 100.0;
            if (value < 0) value = 0;
            if (value > 100) value = 100;
            return value;
        }

        /// <summary>
        /// The thresholds sit between the nominal positions; e.g. 40 percent is above 30 and at
        /// most 55, so it returns index 2.
        /// </summary>
        private int EstimateFlapsHandleIndex(double flapsPercent)
        {
            // Positions: 0/1/2/3/4 usually map roughly to 0%, 25%, 50%, 75%, 100%.
            if (flapsPercent <= 2)
                return 0;
            if (flapsPercent <= 30)
                return 1;
            if (flapsPercent <= 55)
                return 2;
            if (flapsPercent <= 80)
                return 3;
            return 4;
        }

        /// <summary>
        /// A signed 32-bit angle spans one circle: raw -536870912 (-2^29) gives -45 degrees. The
        /// loops wrap any result outside [-180, 180].
        /// </summary>
        private double ConvertSignedAngleDegrees(int raw)
        {
            double degrees = (raw * 360.0) / 4294967296.0;

            while (degrees > 180.0)
                degrees -= 360.0;
            while (degrees < -180.0)
                degrees += 360.0;

            return degrees;
        }

        /// <summary>
        /// Tests a single bit of the lights word; e.g. raw 5 has bits 0 and 2 set, so navigation
        /// and landing lights report on.
        /// </summary>
        private bool IsLightBitOn(short raw, int bit)
        {
            int mask = 1 << bit;
            return (raw & mask) != 0;
        }
        /// <summary>
        /// Shared teardown for Disconnect, Dispose and the failure paths. The Tick handler is
        /// detached before disposal so no further reads run. Close errors are swallowed so teardown
        /// finishes even when no link is open. Status is set directly, and only raiseStatus adds a
        /// StatusChanged event.
        /// </summary>
        private void DisconnectInternal(bool raiseStatus)
        {
            if (readTimer != null)
            {
                readTimer.Stop();
                readTimer.Tick -= ReadTimer_Tick;
                readTimer.Dispose();
                readTimer = null;
            }

            try
            {
                FSUIPCConnection.Close();
            }
            catch
            {
            }

            Status = SimulatorConnectionStatus.Disconnected;

            if (raiseStatus)
            {
                SetStatus(SimulatorConnectionStatus.Disconnected, "FSUIPC disconnected.");
            }
        }

        private void SetStatus(SimulatorConnectionStatus status, string message)
        {
            Status = status;

            // Copying the handler to a local means a subscriber removed between the null check and
            // the call cannot cause a null invocation.
            EventHandler<SimulatorStatusChangedEventArgs> handler = StatusChanged;
            if (handler != null)
            {
                handler(this, new SimulatorStatusChangedEventArgs(status, message));
            }
        }

        private void RaiseTelemetry(TelemetrySnapshot snapshot)
        {
            EventHandler<SimulatorTelemetryEventArgs> handler = TelemetryReceived;
            if (handler != null)
            {
                handler(this, new SimulatorTelemetryEventArgs(snapshot));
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
}
