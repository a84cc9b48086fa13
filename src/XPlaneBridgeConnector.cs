/*
 * Receives simulator telemetry as pipe-delimited UTF-8 text datagrams on a fixed UDP port and
 * turns each valid one into a TelemetrySnapshot. Connect binds the socket and starts a background
 * thread running ReceiveLoop. The status stays Connecting until the first packet that parses, then
 * becomes Connected. TryParseTelemetryPacket fills the snapshot from a 17-field base layout plus
 * optional extended, text and airspeed fields, and derives vertical speed from the previous
 * snapshot when the packet carries none. Events are raised on whichever thread runs the code, so
 * telemetry arrives on the listener thread, and DisconnectInternal stops the loop, closes the
 * socket and clears per-session state.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EvneRio
{
    public class XPlaneBridgeConnector : ISimulatorConnector, IDisposable
    {
        /// <summary>
        /// Fixed port that Connect binds on all local interfaces.
        /// </summary>
        private const int ListenPort = 49090;
        /// <summary>
        /// Either prefix is accepted in field 0, compared case-insensitively.
        /// </summary>
        private const string OfficialPacketPrefix = "DOTACARS";
        private const string LegacyPacketPrefix = "EVACARS";

        /// <summary>
        /// Also serves as the 'already started' flag: Connect returns early while it is non-null,
        /// and DisconnectInternal sets it back to null.
        /// </summary>
        private UdpClient udpClient;
        private Thread listenerThread;
        /// <summary>
        /// Marked volatile because DisconnectInternal clears it on the caller's thread while the
        /// listener thread reads it in its loop condition.
        /// </summary>
        private volatile bool listening;
        /// <summary>
        /// Last parsed snapshot, used as the reference when vertical speed must be derived from
        /// altitude change. It is replaced after each successful parse and cleared on disconnect.
        /// </summary>
        private TelemetrySnapshot previousSnapshotForVs;

        public string Name
        {
            get { return "X-Plane Bridge"; }
        }

        public SimulatorConnectionType ConnectionType
        {
            get { return SimulatorConnectionType.XPlaneBridge; }
        }

        /// <summary>
        /// Written both on the caller's thread and on the listener thread, through SetStatus and
        /// DisconnectInternal.
        /// </summary>
        public SimulatorConnectionStatus Status { get; private set; }

        public bool IsConnected
        {
            get { return Status == SimulatorConnectionStatus.Connected; }
        }

        public event EventHandler<SimulatorTelemetryEventArgs> TelemetryReceived;
        public event EventHandler<SimulatorStatusChangedEventArgs> StatusChanged;
        public event EventHandler<string> LogMessage;

        public XPlaneBridgeConnector()
        {
            Status = SimulatorConnectionStatus.Disconnected;
        }

        public void Connect(IntPtr windowHandle)
        {
            // A second Connect while a socket exists is ignored instead of binding the port twice.
            if (udpClient != null)
            {
                return;
            }

            try
            {
                // Status becomes Connecting before binding. Connected is set later by the listener
                // thread, once a valid packet arrives.
                SetStatus(SimulatorConnectionStatus.Connecting, "X-Plane Bridge: waiting for UDP packet on port " + ListenPort + "...");

                udpClient = new UdpClient();
                // The reuse option must be set before Bind to take effect, which is why the client
                // is created unbound and then bound explicitly.
                udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, ListenPort));

                listening = true;
                listenerThread = new Thread(ReceiveLoop);
                // A background thread does not keep the process alive if the connector is never
                // disconnected.
                listenerThread.IsBackground = true;
                listenerThread.Name = "dotACARS X-Plane Bridge Listener";
                listenerThread.Start();

                RaiseLog("X-Plane Bridge started. Open X-Plane with the dotACARSBridge plugin enabled.");
            }
            catch (Exception ex)
            {
                // Cleanup runs without its own status event. One Disconnected event carrying the
                // error text follows, and the exception is then rethrown to the caller.
                DisconnectInternal(false);
                SetStatus(SimulatorConnectionStatus.Disconnected, "X-Plane Bridge startup error: " + ex.Message);
                throw;
            }
        }

        public void Disconnect()
        {
            DisconnectInternal(true);
        }

        /// <summary>
        /// Does nothing, because this connector gets its data over UDP and needs no window
        /// messages.
        /// </summary>
        public void ProcessWindowMessage(ref System.Windows.Forms.Message message)
        {
        }

        public void Dispose()
        {
            // Tears down like Disconnect but raises no StatusChanged event.
            DisconnectInternal(false);
        }

        private void ReceiveLoop()
        {
            // Placeholder endpoint that Receive needs by reference.
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);

            while (listening)
            {
                try
                {
                    // Blocks until a datagram arrives. Closing the socket in DisconnectInternal is
                    // what unblocks it, and that surfaces as one of the exceptions below.
                    byte[] data = udpClient.Receive(ref remote);
                    string packet = Encoding.UTF8.GetString(data);

                    TelemetrySnapshot snapshot;
                    if (!TryParseTelemetryPacket(packet, out snapshot))
                    {
                        // Datagrams with the wrong prefix or too few fields are dropped silently
                        // and do not change the status.
                        continue;
                    }

                    // The status event fires only on the first good packet after Connecting, not
                    // on every packet.
                    if (Status != SimulatorConnectionStatus.Connected)
                    {
                        SetStatus(SimulatorConnectionStatus.Connected, "Simulator connected via X-Plane Bridge.");
                    }

                    // Raised on the listener thread, so handlers that update Windows Forms
                    // controls must marshal to the UI thread themselves.
                    RaiseTelemetry(snapshot);
                }
                catch (ObjectDisposedException)
                {
                    // The socket has been closed, so the loop ends.
                    break;
                }
                catch (SocketException)
                {
                    // listening is already false during a deliberate disconnect, so only an
                    // unexpected socket error reports Disconnected. Either way the thread ends.
                    if (listening)
                    {
                        SetStatus(SimulatorConnectionStatus.Disconnected, "X-Plane Bridge disconnected.");
                    }
                    break;
                }
                catch (Exception ex)
                {
                    // Any other error, including one thrown by an event handler, is logged and the
                    // loop keeps receiving.
                    RaiseLog("X-Plane Bridge read error: " + ex.Message);
                }
            }
        }

        private bool TryParseTelemetryPacket(string packet, out TelemetrySnapshot snapshot)
        {
            snapshot = null;

            if (string.IsNullOrWhiteSpace(packet))
            {
                return false;
            }

            packet = packet.Trim();

            // Official format
            // -----------------------------------------------------------------
            // Base packet, 17 fields (0 through 16):
            // DOTACARS|VERSION|SEQ|LAT|LON|ALT_MSL|ALT_AGL|IAS|VS|HDG|FUEL|GROUND|BRAKE|E1|E2|E3|E4
            //
            // Extended packet, 33 fields (0 through 32):
            // Adds FLAPS_PCT, FLAPS_HANDLE, GEAR_PCT, PITCH, BANK,
            // SPOILERS_PCT, BEACON, NAV, STROBE, TAXI, LANDING, LOGO, WING,
            // AUTOPILOT, PAUSED, SLEW
            //
            // Extended packet, 35 fields (0 through 34):
            // Adds aircraft title and livery encoded as URL strings.
            // -----------------------------------------------------------------
            string[] parts = packet.Split('|');

            // Fewer than 17 fields cannot fill the base layout, so the packet is rejected.
            if (parts.Length < 17)
            {
                return false;
            }

            if (!IsSupportedPacketPrefix(parts[0]))
            {
                return false;
            }

            // ParseDouble turns a missing or malformed number into 0 instead of rejecting the
            // packet, so one bad field does not drop the whole snapshot.
            double latitude = ParseDouble(parts[3]);
            double longitude = ParseDouble(parts[4]);
            double altitudeMsl = ParseDouble(parts[5]);
            double altitudeAgl = ParseDouble(parts[6]);
            double ias = ParseDouble(parts[7]);
            double bridgeVerticalSpeed = ParseDouble(parts[8]);
            double headingDegrees = ParseDouble(parts[9]);
            double fuelWeight = ParseDouble(parts[10]);
            // Less than 12 ft above ground counts as on ground whatever the flag says. For
            // example, AGL 8.5 with flag 0 gives true.
            bool onGround = ParseBool(parts[11]) || altitudeAgl < 12.0;
            bool parkingBrakeSet = ParseBool(parts[12]);

            bool engine1 = ParseBool(parts[13]);
            bool engine2 = ParseBool(parts[14]);
            bool engine3 = ParseBool(parts[15]);
            bool engine4 = ParseBool(parts[16]);

            // Negative height above ground is stored as 0 in the snapshot.
            if (altitudeAgl < 0.0)
            {
                altitudeAgl = 0.0;
            }

            // A negative heading is shifted by one full turn and one of 360 or more is reduced
            // modulo 360. For example, -90 becomes 270 and 370 becomes 10.
            if (headingDegrees < 0.0)
            {
                headingDegrees += 360.0;
            }

            if (headingDegrees >= 360.0)
            {
                headingDegrees %= 360.0;
            }

            snapshot = new TelemetrySnapshot();
            snapshot.Latitude = latitude;
            snapshot.Longitude = longitude;
            snapshot.AltitudeFeet = altitudeMsl;
            snapshot.AltitudeAboveGroundFeet = altitudeAgl;
            snapshot.GroundSpeedKnots = ias;
            snapshot.IndicatedAirspeedKnots = ias;
            snapshot.HeadingDegrees = headingDegrees;
            snapshot.FuelWeightPounds = fuelWeight;
            snapshot.IsOnGround = onGround;
            snapshot.ParkingBrakeSet = parkingBrakeSet;
            snapshot.Engine1Running = engine1;
            snapshot.Engine2Running = engine2;
            snapshot.Engine3Running = engine3;
            snapshot.Engine4Running = engine4;
            // This is the local receive time, not simulator time, and the vertical-speed fallback
            // divides by the gap between two of these.
            snapshot.TimestampUtc = DateTime.UtcNow;

            // With 33 or more fields, every extended group is marked available, and percentages
            // are clamped to 0-100, so a gear value of 104 is stored as 100.
            if (parts.Length >= 33)
            {
                snapshot.ExtendedTelemetryAvailable = true;

                snapshot.FlapsDataAvailable = true;
                snapshot.FlapsPercent = ClampPercent(ParseDouble(parts[17]));
                // The handle position is rounded to a whole index, so 2.6 gives 3.
                snapshot.FlapsHandleIndex = (int)Math.Round(ParseDouble(parts[18]));

                snapshot.GearDataAvailable = true;
                snapshot.GearPercent = ClampPercent(ParseDouble(parts[19]));

                snapshot.AttitudeDataAvailable = true;
                snapshot.PitchDegrees = ParseDouble(parts[20]);
                snapshot.BankDegrees = ParseDouble(parts[21]);

                snapshot.SpoilersDataAvailable = true;
                snapshot.SpoilersPercent = ClampPercent(ParseDouble(parts[22]));

                snapshot.LightsDataAvailable = true;
                snapshot.BeaconLightOn = ParseBool(parts[23]);
                snapshot.NavigationLightOn = ParseBool(parts[24]);
                snapshot.StrobeLightOn = ParseBool(parts[25]);
                snapshot.TaxiLightOn = ParseBool(parts[26]);
                snapshot.LandingLightOn = ParseBool(parts[27]);
                snapshot.LogoLightOn = ParseBool(parts[28]);
                snapshot.WingLightOn = ParseBool(parts[29]);

                snapshot.AutopilotDataAvailable = true;
                snapshot.AutopilotMasterOn = ParseBool(parts[30]);

                snapshot.SimulatorStateDataAvailable = true;
                snapshot.SimulatorPaused = ParseBool(parts[31]);
                snapshot.SlewModeActive = ParseBool(parts[32]);
            }

            // Aircraft title and livery
            if (parts.Length >= 34)
            {
                // A 34-field packet carries a title without a livery. Each text field is unescaped
                // by DecodeTextField.
                snapshot.LoadedAircraftTitle = DecodeTextField(parts[33]);
            }

            if (parts.Length >= 35)
            {
                snapshot.LoadedAircraftLivery = DecodeTextField(parts[34]);
            }

            // Indicated Airspeed (optional, used when within a plausible range)
            if (parts.Length >= 36)
            {
                double iasRaw = ParseDouble(parts[35]);
                // The extra airspeed replaces the base value only when strictly between 1 and 900
                // knots. A value of 0 or 950 leaves the earlier value in place.
                if (iasRaw > 1.0 && iasRaw < 900.0)
                {
                    snapshot.IndicatedAirspeedKnots = iasRaw;
                }
            }

            // Computed after all fields are set, because the fallback needs this snapshot's
            // altitude and timestamp. This snapshot then becomes the reference for the next
            // packet.
            snapshot.VerticalSpeedFeetPerMinute = CalculateVerticalSpeed(snapshot, bridgeVerticalSpeed);
            previousSnapshotForVs = snapshot;

            return true;
        }

        private bool IsSupportedPacketPrefix(string prefix)
        {
            if (string.IsNullOrWhiteSpace(prefix))
            {
                return false;
            }

            // Packets start with DOTACARS; older packets can still start with EVACARS.
            return string.Equals(prefix, OfficialPacketPrefix, StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefix, LegacyPacketPrefix, StringComparison.OrdinalIgnoreCase);
        }

        private string DecodeTextField(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            // Text fields are URL-escaped by the bridge plugin because packets are
            // pipe-delimited. Unescape the common separators and controls here.
            value = value.Replace("%7C", "|");
            value = value.Replace("%7c", "|");
            value = value.Replace("%0D", " ");
            value = value.Replace("%0d", " ");
            value = value.Replace("%0A", " ");
            value = value.Replace("%0a", " ");
            // Null characters also become spaces, and the loop below collapses runs of spaces, so
            // 'A320%0A%0ANeo' becomes 'A320  Neo' and then 'A320 Neo'. Other percent escapes are
            // left as they are.
            value = value.Replace('\0', ' ');

            while (value.Contains("  "))
            {
                value = value.Replace("  ", " ");
            }

            return value.Trim();
        }

        private double CalculateVerticalSpeed(TelemetrySnapshot snapshot, double bridgeVerticalSpeedFpm)
        {
            // Prefer the plugin's own V/S when available. Fall back to the
            // difference between packets when the bridge sends 0.
            if (Math.Abs(bridgeVerticalSpeedFpm) > 1.0)
            {
                return bridgeVerticalSpeedFpm;
            }

            // Any bridge value within ±1 ft/min, not only exact 0, falls through to here. With no
            // previous packet in this session there is nothing to compare against, so the result
            // is 0.
            if (previousSnapshotForVs == null)
            {
                return 0;
            }

            // For example, 1000 ft then 1050 ft half a second apart gives 50 / 0.5 * 60 = 6000
            // ft/min.
            double seconds = (snapshot.TimestampUtc - previousSnapshotForVs.TimestampUtc).TotalSeconds;

            // A zero or negative gap, from two packets with the same or an earlier clock reading,
            // returns 0 instead of dividing by it.
            if (seconds <= 0)
            {
                return 0;
            }

            return ((snapshot.AltitudeFeet - previousSnapshotForVs.AltitudeFeet) / seconds) * 60.0;
        }

        private double ParseDouble(string value)
        {
            double result;

            // Invariant culture keeps '.' as the decimal separator whatever the Windows locale, so
            // '12.5' is never read as 125. Any parse failure yields 0.
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                return result;
            }

            return 0;
        }

        private double ClampPercent(double value)
        {
            if (value < 0)
            {
                return 0;
            }

            if (value > 100)
            {
                return 100;
            }

            return value;
        }

        private bool ParseBool(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            value = value.Trim();

            // Only '1', 'true' or 'yes' count as true, case-insensitively after trimming. Values
            // such as '0', 'on' or an empty field give false.
            return value == "1" ||
                   value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                   value.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }

        private void DisconnectInternal(bool raiseStatus)
        {
            // Clearing the flag first makes the loop exit at its next check, and tells the
            // SocketException handler that this is a deliberate stop.
            listening = false;

            if (udpClient != null)
            {
                try
                {
                    // Closing the socket unblocks a pending Receive on the listener thread.
                    udpClient.Close();
                }
                catch
                {
                }

                udpClient = null;
            }

            if (listenerThread != null)
            {
                try
                {
                    if (listenerThread.IsAlive)
                    {
                        // Waits at most 300 ms, so a stuck listener cannot hang the caller. After
                        // that the reference is dropped, which the background thread allows.
                        listenerThread.Join(300);
                    }
                }
                catch
                {
                }

                listenerThread = null;
            }

            // Clearing the reference snapshot stops a later session from deriving vertical speed
            // against an altitude from this one.
            previousSnapshotForVs = null;
            // Set directly here so that Dispose and a failed Connect change the status without
            // raising an event.
            Status = SimulatorConnectionStatus.Disconnected;

            if (raiseStatus)
            {
                SetStatus(SimulatorConnectionStatus.Disconnected, "X-Plane Bridge disconnected.");
            }
        }

        private void SetStatus(SimulatorConnectionStatus status, string message)
        {
            Status = status;

            // Copying the delegate to a local avoids a race where the last subscriber detaches
            // between the null check and the call.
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
            // Same local-copy pattern as SetStatus. All three events are raised synchronously on
            // the calling thread.
            EventHandler<string> handler = LogMessage;
            if (handler != null)
            {
                handler(this, message);
            }
        }
    }
}
