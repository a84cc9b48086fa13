/*
 * Runs the client's crew-center jobs over HTTP against a local CrewCenter, or against a
 * ReplyServer whose Replies dictionary maps a request path to its reply body: reading the VA
 * profile, logging in, importing a bid, starting and discarding a live flight, filing a PIREP and
 * checking for updates. Each test first sets the shared profile in VaProfileManager, through
 * ReloadFromUrl or UseProfile. Only then does it build an AcarsFlightController or call
 * VersionCheckService, so those calls use the profile just set. The controller is driven in order:
 * Login or UseSession, then ImportBid, a telemetry snapshot, StartFlight, EndFlight and
 * SendFlight. The failure cases expect a failed result that carries a message, not an exception.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace EvneRio.Tests
{
    public class CrewCenterJobsTests
    {
        /// <summary>
        /// Builds a snapshot of an aircraft on the ground with the parking brake set, at one fixed
        /// position and heading with 12000 lb of fuel, both engines following enginesRunning; the
        /// flight tests below give it with engines off before StartFlight.
        /// </summary>
        internal static TelemetrySnapshot Parked(bool enginesRunning)
        {
            return new TelemetrySnapshot
            {
                Latitude = 38.7756,
                Longitude = -9.1354,
                AltitudeFeet = 374,
                IsOnGround = true,
                ParkingBrakeSet = true,
                Engine1Running = enginesRunning,
                Engine2Running = enginesRunning,
                FuelWeightPounds = 12000,
                HeadingDegrees = 30,
                TimestampUtc = DateTime.UtcNow
            };
        }

        [Fact]
        public void CheckConnectionReadsTheBootstrapAndFailsWhereNothingListens()
        {
            using (CrewCenter crewCenter = new CrewCenter())
            {
                // The URL is given with a trailing slash, yet GetBidUrl must be Url +
                // "/acars/get_bid.php", so the profile must join its endpoint paths without a
                // doubled slash.
                VaProfile profile = VaProfileManager.ReloadFromUrl(crewCenter.Url + "/");

                Assert.Equal("Blue Sky Virtual", profile.VaName);
                Assert.Equal("BSV", profile.ShortName);
                Assert.Equal(crewCenter.Url + "/acars/get_bid.php", profile.GetBidUrl);
                // TestConnection takes no URL, so its outcome rests on the profile last loaded;
                // the same call after the reload from a free port below must fail.
                Assert.True(new AcarsServerClient().TestConnection().Success);
            }

            // By this point the using block has disposed the CrewCenter. A reload from a port
            // taken from FreePort must not throw. It must leave VaName empty, fill BootstrapError
            // and make the connection test fail.
            VaProfile nowhere = VaProfileManager.ReloadFromUrl("http://127.0.0.1:" + CrewCenter.FreePort());
            Assert.Equal("", nowhere.VaName);
            Assert.False(string.IsNullOrEmpty(nowhere.BootstrapError));
            Assert.False(new AcarsServerClient().TestConnection().Success);
        }

        [Fact]
        public void NativeModuleStatusWinsOverTheBootstrapWithItsOwnEndpoints()
        {
            using (ReplyServer server = new ReplyServer())
            {
                // Both the native status path and the bootstrap path answer here. The asserts
                // require the native status reply to decide the profile: its name, the server type
                // phpVMS7NativeModule, a login URL under /api/mivotor and the getBid path it
                // names, joined to server.Url ("/api/custom/bids" gives server.Url +
                // "/api/custom/bids").
                server.Replies["/api/mivotor/status"] = "{\"mivotor_api\":true,\"native_module\":true,\"name\":\"Native Air\",\"getBid\":\"/api/custom/bids\"}";
                server.Replies["/acars/bootstrap.php"] = "{\"status\":\"ok\",\"name\":\"Bootstrap Air\"}";

                VaProfile profile = VaProfileManager.ReloadFromUrl(server.Url);

                Assert.Equal("Native Air", profile.VaName);
                Assert.Equal("phpVMS7NativeModule", profile.ServerType);
                Assert.Equal(server.Url + "/api/mivotor/auth", profile.LoginUrl);
                Assert.Equal(server.Url + "/api/custom/bids", profile.GetBidUrl);
            }
        }

        [Fact]
        public void LoginCarriesTheServersPilotAndAWrongPasswordLeavesThePilotOut()
        {
            using (new CrewCenter())
            {
                AcarsFlightController controller = new AcarsFlightController();

                // A wrong password must fail with ErrorMessage keeping the ERROR| prefix and the
                // reply text, and must leave the controller logged out.
                AcarsLoginResult wrong = controller.Login("BSV001", "nope");
                Assert.False(wrong.Success);
                Assert.Equal("ERROR|Invalid pilot ID or password.", wrong.ErrorMessage);
                Assert.False(controller.IsLoggedIn);

                // The ID typed as " bsv001 " must still log in and leave Session.PilotId as
                // BSV001, so surrounding spaces and letter case of the entered ID must not matter;
                // PilotName must come from the login reply.
                Assert.True(controller.Login(" bsv001 ", "bluesky").Success);
                Assert.True(controller.IsLoggedIn);
                Assert.Equal("BSV001", controller.Session.PilotId);
                Assert.Equal("Ana Costa", controller.Session.PilotName);
            }
        }

        [Fact]
        public void ImportBidTakesTheServersFieldsAndReportsAMissingBid()
        {
            using (CrewCenter crewCenter = new CrewCenter())
            {
                // ActiveBid must already be set after LoggedInWithBid; every field below,
                // including the schedule display, schedule ID, registration and planned distance
                // of 148.5 nm, is expected from the CrewCenter's bid reply.
                AcarsFlightController controller = crewCenter.LoggedInWithBid();
                BidInfo bid = controller.ActiveBid;

                Assert.Equal("BSV123", bid.FlightNumber);
                Assert.Equal("LPPT", bid.DepartureIcao);
                Assert.Equal("LPPR", bid.ArrivalIcao);
                Assert.Equal("A320", bid.Aircraft);
                Assert.Equal("NAKOS UN872 ESEBA", bid.Route);
                Assert.Equal("BSV123 LPPT-LPPR 08:00", bid.ScheduleDisplay);
                Assert.Equal("5123", bid.ScheduleId);
                Assert.Equal("CS-BSV", bid.Registration);
                Assert.Equal(148.5, bid.PlannedDistanceNm);

                // A second controller logs in as BSV002, who has no bid; ImportBid must fail with
                // the reply text and leave ActiveBid null.
                AcarsFlightController other = new AcarsFlightController();
                other.Login("BSV002", "skyblue");
                AcarsBidResult none = other.ImportBid();
                Assert.False(none.Success);
                Assert.Equal("ERROR|No active bid found for pilot BSV002.", none.ErrorMessage);
                Assert.Null(other.ActiveBid);
            }
        }

        [Fact]
        public void AShortBidReplyStillLoadsWithTheDisplayAsScheduleId()
        {
            using (ReplyServer server = new ReplyServer())
            {
                // The reply is OK followed by six fields, the last of them the display text;
                // ImportBid must still succeed, take that text as ScheduleId and leave
                // PlannedDistanceNm at 0 and Registration empty.
                server.Replies["/acars/get_bid.php"] = "OK|BSV9|LPPT|LPFR|B738|DCT|BSV9 morning";
                // UseProfile and UseSession set the profile and session directly, so the test
                // makes no bootstrap or login request and the ReplyServer only needs to answer
                // get_bid.php.
                VaProfileManager.UseProfile(VaProfile.CreateDefault());
                VaProfileManager.Current.CrewCenterUrl = server.Url;
                AcarsFlightController controller = new AcarsFlightController();
                controller.UseSession(new AuthSession { AuthToken = "token", PilotId = "BSV001" });

                Assert.True(controller.ImportBid().Success);
                Assert.Equal("BSV9 morning", controller.ActiveBid.ScheduleId);
                Assert.Equal(0.0, controller.ActiveBid.PlannedDistanceNm);
                Assert.Equal("", controller.ActiveBid.Registration);
            }
        }

        [Fact]
        public void LivePositionKeepsTheServersPirepIdAndDiscardRemovesTheLiveFlight()
        {
            using (CrewCenter crewCenter = new CrewCenter())
            {
                AcarsFlightController controller = crewCenter.LoggedInWithBid();
                // A parked, engines-off snapshot is processed before StartFlight, so the flight
                // begins from a ground state with the parking brake set.
                controller.ProcessTelemetry(Parked(false));

                // Starting must succeed, list BSV001 among the server's live flights and keep the
                // server's PIREP ID, which is "1" for the first flight on this CrewCenter.
                Assert.True(controller.StartFlight("X-Plane", true).Success);
                Assert.Equal("1", controller.ServerNativePirepId);
                Assert.Contains("BSV001", crewCenter.Server.LiveFlightPilots);

                // DiscardFlight must both remove the pilot's live flight on the server and clear
                // the bid.
                controller.DiscardFlight();
                Assert.DoesNotContain("BSV001", crewCenter.Server.LiveFlightPilots);
                Assert.Null(controller.ActiveBid);
            }
        }

        [Fact]
        public void SendFlightFilesThePirepMarksTheBackupAndClearsTheBid()
        {
            using (CrewCenter crewCenter = new CrewCenter())
            {
                AcarsFlightController controller = crewCenter.LoggedInWithBid();
                controller.ProcessTelemetry(Parked(false));
                controller.StartFlight("X-Plane", true);

                // SendFlight before EndFlight must fail with this message. A local backup for
                // BSV123 must already exist after StartFlight, and the count is kept so the filing
                // below can be checked to mark exactly one backup as submitted.
                AcarsSubmitResult early = controller.SendFlight("");
                Assert.False(early.Success);
                Assert.Equal("End the flight before submitting the PIREP.", early.ErrorMessage);
                int unsubmitted = LocalFlightBackup.FindUnsubmittedBackups().Count(backup => backup.Flight == "BSV123");
                Assert.True(unsubmitted > 0);

                Assert.True(controller.EndFlight().Success);
                // FinalFlightLog is read between EndFlight and SendFlight; only its first line,
                // with any trailing \r removed, is then looked for as the log= entry of the filed
                // PIREP.
                string log = controller.FinalFlightLog;
                AcarsSubmitResult sent = controller.SendFlight("Smooth flight");

                Assert.True(sent.Success, sent.ErrorMessage);
                Assert.Equal("1", sent.PirepId);
                // The filed PIREP is read back from the CrewCenter's DataFolder under the file
                // name the submit result reports, and searched as key=value text.
                string filed = File.ReadAllText(Path.Combine(crewCenter.DataFolder, sent.ServerFileName));
                Assert.Contains("flight_number=BSV123", filed);
                Assert.Contains("route=NAKOS UN872 ESEBA", filed);
                Assert.Contains("log=" + log.Split('\n')[0].TrimEnd('\r'), filed);
                // Filing must mark one BSV123 backup as submitted, clear the bid and every live
                // flight, and leave no bid for a further ImportBid.
                Assert.Equal(unsubmitted - 1, LocalFlightBackup.FindUnsubmittedBackups().Count(backup => backup.Flight == "BSV123"));
                Assert.Null(controller.ActiveBid);
                Assert.Empty(crewCenter.Server.LiveFlightPilots);
                Assert.False(controller.ImportBid().Success);
            }
        }

        [Fact]
        public void UpdateCheckReadsCentralAndLegacyRepliesAndRefusesAnotherProduct()
        {
            using (ReplyServer server = new ReplyServer())
            {
                // Each reply below replaces the previous one at /update.json, and Check(null) is
                // called again each time, so the four cases run in order against one server.
                VaProfileManager.UseProfile(VaProfile.CreateDefault());
                VaProfileManager.Current.MivoTorUpdateUrl = server.Url + "/update.json";

                // JSON reply naming this product. The asserts expect a latest version of 1.2.0 and
                // a minimum of 1.1.0 to give an update that is both available and required.
                server.Replies["/update.json"] = "{\"product\":\"" + AppConstants.ProductName + "\",\"latestVersion\":\"1.2.0\",\"minimumVersion\":\"1.1.0\"}";
                VersionCheckResult central = VersionCheckService.Check(null);
                Assert.True(central.Success);
                Assert.True(central.IsUpdateAvailable);
                Assert.True(central.IsUpdateRequired);

                // A reply holding only latestVersion, equal to the running version, with no
                // product field, must succeed with no update; a missing product is therefore not a
                // mismatch.
                server.Replies["/update.json"] = "{\"latestVersion\":\"" + AppConstants.ProductVersion + "\"}";
                VersionCheckResult current = VersionCheckService.Check(null);
                Assert.True(current.Success);
                Assert.False(current.IsUpdateAvailable);

                // Pipe-separated reply: OK, then 1.0.2, which must become LatestVersion, then
                // further fields; the asserts expect an update available but not required.
                server.Replies["/update.json"] = "OK|1.0.2|1.0.0|0|1|http://127.0.0.1/setup.exe|";
                VersionCheckResult legacy = VersionCheckService.Check(null);
                Assert.True(legacy.Success);
                Assert.True(legacy.IsUpdateAvailable);
                Assert.False(legacy.IsUpdateRequired);
                Assert.Equal("1.0.2", legacy.LatestVersion);

                // A different product name must fail the check with this exact message, whatever
                // version it offers.
                server.Replies["/update.json"] = "{\"product\":\"Other Client\",\"latestVersion\":\"9.0\"}";
                VersionCheckResult other = VersionCheckService.Check(null);
                Assert.False(other.Success);
                Assert.Equal("Version response product mismatch.", other.ErrorMessage);
            }

            // With the server disposed, the update URL points at a port from FreePort. The check
            // must fail with a message and must report no update rather than throw.
            VaProfileManager.Current.MivoTorUpdateUrl = "http://127.0.0.1:" + CrewCenter.FreePort() + "/update.json";
            VersionCheckResult offline = VersionCheckService.Check(null);
            Assert.False(offline.Success);
            Assert.False(string.IsNullOrEmpty(offline.ErrorMessage));
            Assert.False(offline.IsUpdateAvailable);
        }
    }
}
