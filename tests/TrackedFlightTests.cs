/*
 * Drives the client's flight controller, event monitor and main window with made-up telemetry and
 * checks the phases, times, distance, score, logs and button layout they produce. Fly builds one
 * snapshot per simulated second into a list, keeping position, height above ground, clock and
 * ground track in fields that carry over from call to call. FlyWholeFlight scripts a full taxi,
 * takeoff, climb, cruise, descent, landing and taxi profile and only then feeds the whole list to
 * the controller. xUnit makes a new instance for each test, so these fields start over every time.
 * Tests that log in wrap themselves in CrewCenter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Xunit;

namespace EvneRio.Tests
{
    public class TrackedFlightTests
    {
        /// <summary>
        /// Used both to move the aircraft and as the reported heading; the whole-flight test
        /// expects runway 03 at both ends, which is this heading in tens of degrees.
        /// </summary>
        private const double Heading = 30.0;

        private readonly List<TelemetrySnapshot> flight = new List<TelemetrySnapshot>();
        /// <summary>
        /// The start position; with zero ground speed the boarding snapshots stay here, so the
        /// expected departure gate shows exactly these coordinates.
        /// </summary>
        private double latitude = 38.7742;
        private double longitude = -9.1342;
        /// <summary>
        /// Starts at zero, so the first snapshots are on the ground.
        /// </summary>
        private double altitudeAgl;
        private DateTime time = new DateTime(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Nautical miles the simulated aircraft has moved, the reference for the controller's
        /// DistanceFlownNm.
        /// </summary>
        private double groundTrackNm;

        /// <summary>
        /// Adds one snapshot a second for the given seconds, moving along the heading at the
        /// ground speed and climbing or sinking at the vertical speed.
        /// </summary>
        private void Fly(int seconds, double groundSpeed, double verticalSpeed, bool brake, bool engines, double gear, double flaps, double pitch)
        {
            for (int i = 0; i < seconds; i++)
            {
                // Knots divided by 3600 gives miles per second; at 250 kt that is about 0.0694 nm.
                double step = groundSpeed / 3600.0;
                groundTrackNm += step;
                // One minute of latitude is one nautical mile, so miles divided by 60 give
                // degrees.
                latitude += step / 60.0 * Math.Cos(Heading * Math.PI / 180.0);
                // East-west degrees grow by 1/cos(latitude) because meridians converge; this uses
                // the latitude already moved this second.
                longitude += step / 60.0 * Math.Sin(Heading * Math.PI / 180.0) / Math.Cos(latitude * Math.PI / 180.0);
                // Feet per minute over 60 gives feet per second: -600 fpm sinks 10 ft a second.
                // The clamp holds the aircraft at zero instead of going below ground.
                altitudeAgl = Math.Max(0.0, altitudeAgl + verticalSpeed / 60.0);
                time = time.AddSeconds(1);
                // On the ground the vertical speed is reported as 0. Fuel falls one pound per
                // snapshot already in the list, so it never rises during the flight.
                flight.Add(new TelemetrySnapshot
                {
                    Latitude = latitude,
                    Longitude = longitude,
                    AltitudeFeet = 374 + altitudeAgl,
                    AltitudeAboveGroundFeet = altitudeAgl,
                    GroundSpeedKnots = groundSpeed,
                    VerticalSpeedFeetPerMinute = altitudeAgl > 0 ? verticalSpeed : 0,
                    HeadingDegrees = Heading,
                    FuelWeightPounds = 12000 - flight.Count,
                    IsOnGround = altitudeAgl <= 0,
                    ParkingBrakeSet = brake,
                    Engine1Running = engines,
                    Engine2Running = engines,
                    FlapsDataAvailable = true,
                    FlapsPercent = flaps,
                    GearDataAvailable = true,
                    GearPercent = gear,
                    AttitudeDataAvailable = true,
                    PitchDegrees = pitch,
                    TimestampUtc = time
                });
            }
        }

        private void FlyWholeFlight(AcarsFlightController controller)
        {
            // One minute of taxi at 15 kt with gear down and flaps 25.
            Fly(60, 15, 0, false, true, 100, 25, 0);
            // Fourteen one-second steps from 20 to 150 kt; from 140 kt on, the aircraft pitches to
            // 8 degrees and climbs 2000 fpm, so it leaves the ground in the last two steps.
            for (double speed = 20; speed <= 150; speed += 10)
            {
                Fly(1, speed, speed >= 140 ? 2000 : 0, false, true, 100, 25, speed >= 140 ? 8 : 0);
            }

            // Three minutes at 2000 fpm add 6000 ft with gear and flaps up, ending near 6067 ft
            // above ground.
            Fly(180, 250, 2000, false, true, 0, 0, 6);
            Fly(30, 250, 0, false, true, 0, 0, 2);
            // Two minutes at -1500 fpm lose 3000 ft, then one more minute with gear down and flaps
            // 50 loses 1500 ft, leaving about 1567 ft.
            Fly(120, 250, -1500, false, true, 0, 0, -1);
            Fly(60, 160, -1500, false, true, 100, 50, 0);
            // At 10 ft a second this loop runs about 157 times until the clamp puts the aircraft
            // on the ground.
            while (altitudeAgl > 0)
            {
                Fly(1, 140, -600, false, true, 100, 50, 3);
            }

            // Rollout from 135 kt down by 7 kt per second: 17 steps, the last at 23 kt.
            for (double speed = 135; speed >= 20; speed -= 7)
            {
                Fly(1, speed, 0, false, true, 100, 50, 0);
            }

            Fly(30, 15, 0, false, true, 100, 0, 0);
            // The list still holds any snapshots added before this call, so those are fed again
            // here too.
            foreach (TelemetrySnapshot snapshot in flight)
            {
                controller.ProcessTelemetry(snapshot);
            }
        }

        [Fact]
        public void AWholeFlightGoesThroughItsPhasesAndEndsWithItsReport()
        {
            using (CrewCenter crewCenter = new CrewCenter())
            {
                AcarsFlightController controller = crewCenter.LoggedInWithBid();
                // Five stopped snapshots with the parking brake set and engines running; only the
                // last is handed over, giving the controller a current position before
                // StartFlight.
                Fly(5, 0, 0, true, true, 100, 0, 0);
                controller.ProcessTelemetry(flight[4]);
                // With the second argument false StartFlight refuses with this message; with true
                // it starts tracking.
                Assert.Equal("Simulator is not connected.", controller.StartFlight("X-Plane Bridge", false).ErrorMessage);
                Assert.True(controller.StartFlight("X-Plane Bridge", true).Success);
                // Nothing has moved yet, so this is the distance baseline.
                double trackAtStart = groundTrackNm;

                FlyWholeFlight(controller);
                // The final taxi snapshot still moves at 15 kt, so ending is refused.
                Assert.StartsWith("To end the flight, the aircraft must be stopped", controller.EndFlight().ErrorMessage);
                Fly(12, 0, 0, true, true, 100, 0, 0);
                controller.ProcessTelemetry(flight[flight.Count - 1]);
                Assert.Equal("Shut down the engines before ending the flight.", controller.EndFlight().ErrorMessage);
                Fly(1, 0, 0, true, false, 100, 0, 0);
                controller.ProcessTelemetry(flight[flight.Count - 1]);
                Assert.True(controller.EndFlight().Success);

                FlightSession session = controller.FlightSession;
                // Twelve phases are expected in this exact order.
                Assert.Equal(
                    new[]
                    {
                        FlightPhase.Boarding, FlightPhase.BlockOff, FlightPhase.TaxiOut, FlightPhase.Takeoff, FlightPhase.Climb, FlightPhase.Cruise,
                        FlightPhase.Descent, FlightPhase.Approach, FlightPhase.Final, FlightPhase.Landing, FlightPhase.TaxiIn, FlightPhase.BlockIn
                    },
                    session.Events.Select(e => e.Phase).ToArray());
                Assert.Equal(-600, session.TouchdownRateFpm);
                // The controller's distance must fall within half a percent of the simulated track
                // since start.
                Assert.InRange(controller.DistanceFlownNm, (groundTrackNm - trackAtStart) * 0.995, (groundTrackNm - trackAtStart) * 1.005);
                Assert.Equal(session.BlockInUtc.Value - session.BlockOffUtc.Value, session.GetBlockTime());
                Assert.Equal(session.LandingUtc.Value - session.TakeoffUtc.Value, session.GetFlightTime());
                // The scripted airborne part lasts about 549 seconds, a little over nine minutes.
                Assert.True(session.GetFlightTime().Value.TotalMinutes > 9);
                Assert.Equal("03", session.DepartureRunway);
                Assert.Equal("03", session.ArrivalRunway);
                Assert.Equal("Stand near LPPT (38.77420, -9.13420)", session.DepartureGate);
                Assert.StartsWith("Stand near LPPR (", session.ArrivalGate);
                // No warnings were raised, so nothing is deducted.
                Assert.Equal(100, session.CalculateScore());
                Assert.Contains("Touchdown Rate: -600 fpm", controller.FinalFlightLog);
                Assert.Contains("- No warnings detected.", controller.FinalFlightLog);

                string backup = LocalFlightBackup.FindUnsubmittedBackups()[0].Preview;
                Assert.Contains("INFO  Flight tracking started: BSV123 | LPPT -> LPPR | A320", backup);
                Assert.Contains("INFO  Block In detected.", backup);
                Assert.Contains("FINAL REPORT SNAPSHOT", backup);
                Assert.Contains(controller.FinalFlightLog.Trim(), backup);

                string preview = controller.BuildPirepPreviewText();
                Assert.Contains("Flight: BSV123", preview);
                Assert.Contains("Registration: CS-BSV", preview);
                Assert.Contains("Landing Rate: -600 fpm", preview);
                Assert.Contains("Score: 100", preview);
            }
        }

        /// <summary>
        /// Reads a private instance field of the window by name; if the name is not found GetField
        /// returns null and this call throws.
        /// </summary>
        private static T Field<T>(FreeMainForm form, string name)
        {
            return (T)typeof(FreeMainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        [Fact]
        public void TheWindowLaysOutTheButtonsOfTheFlightsStateWhenTheFlightEndsOrIsDiscarded()
        {
            using (CrewCenter crewCenter = new CrewCenter())
            using (FreeMainForm form = new FreeMainForm())
            {
                form.Show();
                Field<FreeInputField>(form, "urlTextBox").Text = crewCenter.Url;
                Field<FreeInputField>(form, "pilotIdTextBox").Text = "BSV001";
                Field<FreeInputField>(form, "passwordTextBox").Text = "bluesky";
                // Runs the login handler directly with a null sender, as a click would.
                typeof(FreeMainForm).GetMethod("LoginButton_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
                AcarsFlightController controller = Field<AcarsFlightController>(form, "controller");
                controller.ImportBid();
                // One stopped, engines-off snapshot lets the flight start and end at once.
                Fly(1, 0, 0, true, false, 100, 0, 0);
                controller.ProcessTelemetry(flight[0]);
                Assert.True(controller.StartFlight("X-Plane Bridge", true).Success);
                Assert.True(controller.EndFlight().Success);

                FreeRoundedPanel bidCard = Field<FreeRoundedPanel>(form, "bidCard");
                // After the flight ends, the send button sits left-aligned 24 pixels below the bid
                // card.
                Assert.Equal(new Point(bidCard.Left, bidCard.Bottom + 24), Field<FreeButton>(form, "sendFlightButton").Location);
                // The window is resized before discarding, so the check below covers layout after
                // a resize.
                form.Size = new Size(1200, 760);
                controller.DiscardFlight();
                Assert.Equal(new Point(bidCard.Left, bidCard.Bottom + 24), Field<FreeButton>(form, "importBidButton").Location);
                form.Close();
            }
        }

        [Fact]
        public void StartFlightNeedsAnImportedBid()
        {
            // The server is needed only for login; no bid is imported.
            using (new CrewCenter())
            {
                AcarsFlightController controller = new AcarsFlightController();
                controller.Login("BSV002", "skyblue");

                AcarsOperationResult result = controller.StartFlight("X-Plane Bridge", true);
                Assert.Equal("Import an active bid before starting tracking.", result.ErrorMessage);
                Assert.False(controller.TrackingActive);
            }
        }

        [Fact]
        public void GearUpTouchdownAndFuelIncreaseAreCriticalAndAPauseIsAWarning()
        {
            // Monitor and session are used directly, without controller or server, with the phase
            // given as "Final".
            FlightEventMonitor monitor = new FlightEventMonitor();
            FlightSession session = new FlightSession();
            // GearPercent is left at 0, so the gear reads up; the pause starts on the second
            // snapshot and lasts three; the last snapshot jumps fuel from 4980 to 6000 lb.
            TelemetrySnapshot[] snapshots =
            {
                new TelemetrySnapshot { AltitudeAboveGroundFeet = 800, FuelWeightPounds = 5000, GearDataAvailable = true, SimulatorStateDataAvailable = true },
                new TelemetrySnapshot { AltitudeAboveGroundFeet = 300, VerticalSpeedFeetPerMinute = -300, FuelWeightPounds = 4990, GearDataAvailable = true, SimulatorStateDataAvailable = true, SimulatorPaused = true },
                new TelemetrySnapshot { IsOnGround = true, FuelWeightPounds = 4980, GearDataAvailable = true, SimulatorStateDataAvailable = true, SimulatorPaused = true },
                new TelemetrySnapshot { IsOnGround = true, FuelWeightPounds = 6000, GearDataAvailable = true, SimulatorStateDataAvailable = true, SimulatorPaused = true }
            };
            foreach (TelemetrySnapshot snapshot in snapshots)
            {
                foreach (FlightOperationalEvent operationalEvent in monitor.ProcessTelemetry(snapshot, "Final"))
                {
                    session.AddOperationalEvent(operationalEvent);
                }
            }

            // The pause lasts three snapshots but yields one warning; the gear-up touchdown and
            // the fuel rise each yield a critical.
            Assert.Equal(new[] { "WARNING", "CRITICAL", "CRITICAL" }, session.OperationalEvents.Where(e => e.IsWarning).Select(e => e.Severity).ToArray());
            Assert.StartsWith("CRITICAL: Landing detected with gear not fully down", session.OperationalEvents[1].Message);
            Assert.StartsWith("CRITICAL: Fuel increase detected during tracking", session.OperationalEvents[2].Message);
            // A warning costs 5 points and each critical 25.
            Assert.Equal(100 - 5 - 25 - 25, session.CalculateScore());

            // Two more criticals would bring the score to -5, yet 0 is expected.
            session.AddOperationalEvent(new FlightOperationalEvent { Message = "CRITICAL: Slew mode ACTIVE", IsWarning = true, Severity = "CRITICAL" });
            session.AddOperationalEvent(new FlightOperationalEvent { Message = "CRITICAL: Slew mode ACTIVE", IsWarning = true, Severity = "CRITICAL" });
            Assert.Equal(0, session.CalculateScore());
        }
    }
}
