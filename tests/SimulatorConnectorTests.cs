using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using FSUIPC;
using Microsoft.FlightSimulator.SimConnect;
using Xunit;

namespace EvneRio.Tests
{
    public class SimulatorConnectorTests
    {
        /// <summary>
        /// Each test subscribes before calling Connect, so a snapshot raised during connecting is
        /// kept; TryTake and Take then wait on the collection.
        /// </summary>
        private static BlockingCollection<TelemetrySnapshot> Listen(ISimulatorConnector connector)
        {
            BlockingCollection<TelemetrySnapshot> snapshots = new BlockingCollection<TelemetrySnapshot>();
            connector.TelemetryReceived += (sender, e) => snapshots.Add(e.Snapshot);
            return snapshots;
        }

        [Fact]
        public void XPlaneBridgeTurnsPacketsIntoSnapshotsAndIgnoresForeignOnes()
        {
            using (XPlaneBridgeConnector connector = new XPlaneBridgeConnector())
            using (UdpClient bridge = new UdpClient())
            {
                BlockingCollection<TelemetrySnapshot> snapshots = Listen(connector);
                connector.Connect(IntPtr.Zero);
                // Only the second and fourth packets may become snapshots: the first and third
                // carry other headers. The second has 16 fields and must give a basic snapshot
                // without extended telemetry, while the fourth has the full 35 fields. All three
                // short packets hold the same values, so only the order of the two takes shows
                // which packets were dropped.
                string[] packets =
                {
                    "OTHER|1|1|38.5|-9.1|5374|5000|250|1200|95|9000|0|0|1|1|0|0",
                    "EVACARS|1|2|38.5|-9.1|5374|5000|250|1200|95|9000|0|0|1|1|0",
                    "DOTACARS|1|3|38.5|-9.1|5374|5000|250|1200|95|9000|0|0|1|1|0|0",
                    "EVACARS|1|4|38.5|-9.1|900|520|140|-700|31|8000|0|0|1|1|0|0|50|2|100|3.5|-10|0|1|1|0|0|1|0|0|1|0|0|Airbus A320neo %7C CFM|Blue Sky"
                };
                foreach (string packet in packets)
                {
                    byte[] data = Encoding.UTF8.GetBytes(packet);
                    bridge.Send(data, data.Length, "127.0.0.1", 49090);
                }

                TelemetrySnapshot basic;
                // TryTake waits up to 5000 ms; Status must read Connected once a valid packet has
                // been turned into a snapshot.
                Assert.True(snapshots.TryTake(out basic, 5000));
                Assert.Equal(SimulatorConnectionStatus.Connected, connector.Status);
                Assert.Equal(5374, basic.AltitudeFeet);
                Assert.Equal(5000, basic.AltitudeAboveGroundFeet);
                Assert.Equal(250, basic.GroundSpeedKnots);
                Assert.Equal(1200, basic.VerticalSpeedFeetPerMinute);
                Assert.False(basic.IsOnGround);
                Assert.True(basic.Engine2Running);
                Assert.False(basic.ExtendedTelemetryAvailable);

                TelemetrySnapshot extended;
                Assert.True(snapshots.TryTake(out extended, 5000));
                // From the fourth packet the asserts expect flaps 50 with handle 2 to read CONF 2
                // / 50% and gear 100 to read DOWN. The beacon, nav and landing flags set must read
                // BCN NAV LDG, and %7C in the aircraft title must come back as |.
                Assert.Equal("CONF 2 / 50%", extended.FlapsStatusText);
                Assert.Equal("DOWN", extended.GearStatusText);
                Assert.Equal("BCN NAV LDG", extended.LightsStatusText);
                Assert.True(extended.AutopilotMasterOn);
                Assert.Equal(3.5, extended.PitchDegrees);
                Assert.Equal(-10, extended.BankDegrees);
                Assert.Equal("Airbus A320neo | CFM", extended.LoadedAircraftTitle);
                Assert.Equal("Blue Sky", extended.LoadedAircraftLivery);
            }
        }

        [Fact]
        public void SimConnectConvertsTheSimulatorsVariablesAndFailsWithNoSimulator()
        {
            // The asserts expect AIRSPEED INDICATED 0.5 alongside GROUND VELOCITY 140 to give 140
            // knots indicated, and a heading of -10 to read 350 (−10 + 360). Flaps at 0.5 on
            // handle 2 of 5 must read CONF 2 / 50%, and gear at 0.03 with the handle at 1 must
            // read 100 percent.
            SimConnectSimulator.Start(new Dictionary<string, object>
            {
                { "TITLE", "Airbus A320 Neo" },
                { "PLANE ALTITUDE", 1000.0 },
                { "GROUND VELOCITY", 140.0 },
                { "AIRSPEED INDICATED", 0.5 },
                { "PLANE HEADING DEGREES TRUE", -10.0 },
                { "FLAPS HANDLE INDEX", 2.0 },
                { "FLAPS NUM HANDLE POSITIONS", 5.0 },
                { "TRAILING EDGE FLAPS LEFT PERCENT", 0.5 },
                { "TRAILING EDGE FLAPS RIGHT PERCENT", 0.5 },
                { "GEAR TOTAL PCT EXTENDED", 0.03 },
                { "GEAR HANDLE POSITION", 1.0 },
                { "LIGHT BEACON ON", 1.0 }
            });
            SimConnectConnector connector = new SimConnectConnector();
            BlockingCollection<TelemetrySnapshot> snapshots = Listen(connector);
            connector.Connect(IntPtr.Zero);
            // The same window message, Msg 1026, is passed by hand for each read; each call is
            // expected to raise one snapshot that Take then returns.
            Message message = new Message { Msg = 1026 };

            connector.ProcessWindowMessage(ref message);
            TelemetrySnapshot first = snapshots.Take();
            Assert.True(connector.IsConnected);
            Assert.Equal("Airbus A320 Neo", first.LoadedAircraftTitle);
            Assert.Equal(140, first.IndicatedAirspeedKnots);
            Assert.Equal(350, first.HeadingDegrees);
            Assert.Equal("CONF 2 / 50%", first.FlapsStatusText);
            Assert.Equal(100, first.GearPercent);
            Assert.Equal("BCN", first.LightsStatusText);
            // Vertical speed must be 0 on the first snapshot. On the next it must come from the
            // altitude change over the time between the two timestamps: 50 ft over about 0.2 s
            // gives about 15000 ft/min.
            Assert.Equal(0, first.VerticalSpeedFeetPerMinute);

            // The pause keeps the two timestamps apart, so the rate divides by a real interval.
            Thread.Sleep(200);
            SimConnectSimulator.Set("PLANE ALTITUDE", 1050.0);
            connector.ProcessWindowMessage(ref message);
            TelemetrySnapshot second = snapshots.Take();
            Assert.Equal(50.0 / (second.TimestampUtc - first.TimestampUtc).TotalSeconds * 60.0, second.VerticalSpeedFeetPerMinute, 6);

            // After the simulator stops, one more message must leave the connector Disconnected.
            SimConnectSimulator.Stop();
            connector.ProcessWindowMessage(ref message);
            Assert.Equal(SimulatorConnectionStatus.Disconnected, connector.Status);
            SimConnectConnector absent = new SimConnectConnector();
            Assert.Throws<COMException>(() => absent.Connect(IntPtr.Zero));
            Assert.Equal(SimulatorConnectionStatus.Disconnected, absent.Status);
        }

        [Fact]
        public void FsuipcConvertsRawOffsetsAndFailsWithNoSimulator()
        {
            FSUIPCSimulator.Start();
            // Each raw value is built from the reading the asserts expect. Altitude is 304.8 m
            // (1000 ft) times 2^32, and ground elevation is 100 × 256, leaving 1000 − 328.08 ft
            // above ground. Ground speed is 100 knots turned into metres per second × 65536,
            // indicated airspeed is 120 × 128, and 0x40000000, a quarter of 2^32, gives a heading
            // of 90.
            FSUIPCSimulator.Write(0x0560, (long)(38.5 / 90.0 * 10001750.0 * 65536.0 * 65536.0), 8);
            FSUIPCSimulator.Write(0x0570, (long)(304.8 * 4294967296.0), 8);
            FSUIPCSimulator.Write(0x0020, 100 * 256, 4);
            FSUIPCSimulator.Write(0x02B4, (long)(100 / 1.943844492 * 65536.0), 4);
            FSUIPCSimulator.Write(0x02BC, 120 * 128, 4);
            FSUIPCSimulator.Write(0x0580, 0x40000000, 4);
            FSUIPCSimulator.Write(0x0BDC, 8192, 2);
            FSUIPCSimulator.Write(0x0D0C, 7, 2);
            FSUIPCSimulator.Write(0x0894, 1, 2);
            FSUIPCSimulator.Write(0x3D00, "Boeing 737-800", 256);

            using (FSUIPCConnector connector = new FSUIPCConnector())
            {
                BlockingCollection<TelemetrySnapshot> snapshots = Listen(connector);
                connector.Connect(IntPtr.Zero);
                TelemetrySnapshot snapshot = null;
                // Polls up to 250 times, 20 ms apart, about 5 s in all, pumping pending Windows
                // messages with Application.DoEvents each time; snapshot stays null if none comes,
                // and NotNull then fails.
                for (int i = 0; i < 250 && !snapshots.TryTake(out snapshot); i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }

                Assert.NotNull(snapshot);
                Assert.Equal(38.5, snapshot.Latitude, 6);
                Assert.Equal(1000.0, snapshot.AltitudeFeet, 3);
                Assert.Equal(1000.0 - 328.0839895, snapshot.AltitudeAboveGroundFeet, 3);
                Assert.Equal(100.0, snapshot.GroundSpeedKnots, 3);
                Assert.Equal(120.0, snapshot.IndicatedAirspeedKnots, 6);
                Assert.Equal(90.0, snapshot.HeadingDegrees, 6);
                Assert.Equal("CONF 2 / 50%", snapshot.FlapsStatusText);
                Assert.Equal("BCN NAV LDG", snapshot.LightsStatusText);
                Assert.True(snapshot.Engine1Running);
                Assert.False(snapshot.IsOnGround);
                Assert.Equal("Boeing 737-800", snapshot.LoadedAircraftTitle);
            }

            // With the simulator stopped, a new connector's Connect must throw FSUIPCException and
            // leave it Disconnected.
            FSUIPCSimulator.Stop();
            FSUIPCConnector absent = new FSUIPCConnector();
            Assert.Throws<FSUIPCException>(() => absent.Connect(IntPtr.Zero));
            Assert.Equal(SimulatorConnectionStatus.Disconnected, absent.Status);
        }
    }
}
