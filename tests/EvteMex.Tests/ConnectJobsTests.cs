/*
 * Drives the running program over its command channel against the simulated dongle, and checks the
 * GUI messages, replies and log lines that scanning, connecting, status, releasing and favourites
 * produce. Every test starts its own ProgramRun, which is disposed at the end, so runs share no
 * state. The helpers Open, Status, ConnectBoth and the MAC constants are shared, and other test
 * classes call them too. Most tests open the dongle first, then connect devices through GUI
 * commands or direct ConnectDevice requests. Before asserting further they wait for the IDLE
 * status line that each connection check ends with, so the order of sends matters more than their
 * timing.
 */
using Xunit;
using static EvteMex.Tests.ProgramRun;

namespace EvteMex.Tests
{
    /// <summary>The connection jobs: scan, connect, status, release and favourites on the simulated dongle.</summary>
    public class ConnectJobsTests
    {
        /// <summary>
        /// The two MACs that the simulated dongle lists in every scan, with A before B.
        /// LogJobsTests also uses A and treats it as the left hand.
        /// </summary>
        internal const string A = "00:00:00:00:00:00", B = "01:01:01:01:01:01";

        /// <summary>
        /// Fails the test unless the dongle opens with an OK status. Connect jobs need this first,
        /// because with the dongle closed ConnectDevice links nothing, as the last test shows.
        /// </summary>
        internal static void Open(ProgramRun run) =>
            Assert.Contains("\"Status\":\"OK\"", run.Reply(OpenDongle));

        /// <summary>Waits for the status that the connection check ends with.</summary>
        internal static string Status(ProgramRun run, string text) =>
            run.WaitFor(l => l.StartsWith("@GUI message {\"Command\":\"Status\"") && l.Contains("\"Description\":\"IDLE;") && l.Contains(text));

        /// <summary>
        /// Connects A and B with one GUI request and blocks until the status names both. A is
        /// expected in the first slot and B in the second, following the order of the Devices
        /// array.
        /// </summary>
        internal static void ConnectBoth(ProgramRun run)
        {
            run.Send(Gui("BLEConnDev", ",\"Devices\":[\"" + A + "\",\"" + B + "\"]"));
            // Contains only checks up to B's MAC, so B's battery is not pinned here. The status
            // test below checks it after scanning is off.
            Status(run, "first device: connected " + A + ", battery 80; second device: connected " + B);
        }

        /// <summary>
        /// The program keeps favourites under LocalState in the run's data folder. Tests compare
        /// the exact JSON text, so field order and casing in that file matter.
        /// </summary>
        string Favourites(ProgramRun run) => File.ReadAllText(Path.Combine(run.DataFolder, "LocalState", "favorites.json"));

        [Fact]
        public void ScanListReachesTheGuiAndAnAutoconnectFavouriteConnectsByItself()
        {
            using var run = new ProgramRun();
            Open(run);
            // Opening the dongle starts a scan by itself: the ScanList message arrives without any
            // BLEScan request.
            Assert.Contains("\"Devices\":[\"" + A + "\",\"" + B + "\"]", run.Message("ScanList"));

            run.Send(Gui("BLEStopScan"));
            // Gives the stop request time to be handled before checking that it left no error.
            Thread.Sleep(500);
            Assert.Equal("{\"Status\":\"OK\",\"Error\":\"\"}", run.Reply("{\"Command\":\"GetError\"}"));
            // With scanning stopped, no BleScanList line may appear for 4.5 seconds; WaitFor
            // throws TimeoutException when its predicate is never met in time.
            Assert.Throws<TimeoutException>(() => run.WaitFor(l => l.Contains("BleScanList"), 4500));

            run.Send(Gui("BLEScan"));
            // Waiting for ScanList makes sure the new scan ran before the favourite is saved.
            run.Message("ScanList");
            // B is saved as an autoconnect favourite and autoconnection is then turned on, so the
            // program connects B without any connect request. B lands in the first slot because
            // nothing else is connected.
            run.Reply("{\"Command\":\"SaveFavoriteDevice\",\"MacAddress\":\"" + B + "\",\"Name\":\"right\",\"AutoConnect\":true,\"HandSide\":0}");
            run.Reply("{\"Command\":\"ActivateAutoconnection\",\"Value\":true}");
            Assert.Contains("\"Value\":\"OK\"", run.Message("OutcomeConnection"));
            Status(run, "first device: connected " + B);
        }

        [Fact]
        public void ConnectsADeviceIntoTheFirstFreeSlotAndFailsForAMacTheDongleDoesNotKnow()
        {
            using var run = new ProgramRun();
            Open(run);
            // B is the second MAC in the scan list, yet it is expected in the first slot because
            // that slot is free.
            run.Send(Gui("BLEConnSingleDev", ",\"deviceID\":\"1\",\"name\":\"n\",\"mac\":\"" + B + "\",\"side\":\"RIGHT\",\"asideonsuccess\":\"false\""));
            // A single-device connect reports firmware integrity before the status line arrives.
            Assert.Contains("\"Value\":\"OK\"", run.Message("FirmwareIntegrity"));
            Status(run, "first device: connected " + B);

            // The second slot takes the next device; the dongle refuses it.
            Assert.Equal("{\"Status\":\"OK\"}", run.Reply("{\"Command\":\"ConnectDevice\",\"DeviceToConnect\":[9,9,9,9,9,9]}"));
            // The request itself answered OK; the refusal for the unknown MAC arrives later as a
            // separate OutcomeConnection message.
            Assert.Contains("\"Value\":\"FAIL\",\"Description\":\"Couldn't connect device\"", run.Message("OutcomeConnection"));
            // After the refusal the right device still answers a ping, so the link to the dongle
            // goes on working.
            Assert.Equal("{\"Status\":\"OK\"}", run.Reply("{\"Command\":\"PingDeviceRight\"}"));
            run.WaitFor(l => l.Contains("[RES]     PingDevice"));

            // The refused MAC gave up the second slot: the next device takes it at once.
            run.Reply("{\"Command\":\"ConnectDevice\",\"DeviceToConnect\":[0,0,0,0,0,0]}");
            // The byte array is A's MAC, so A fills the second slot that the refused MAC gave up.
            Status(run, "second device: connected " + A);
        }

        [Fact]
        public void StatusOfBothDevicesComesFromTheDongle()
        {
            using var run = new ProgramRun();
            Open(run);
            ConnectBoth(run);

            // Status requests are skipped while scanning is on, which the connection check left on.
            run.Reply("{\"Command\":\"TEST_MODE\",\"TestCommand\":\"TestBleScanEnableOff\"}");
            run.Send(Gui("GetDeviceStatus"));
            // With scanning off, the status request is served, and the status line now carries B's
            // battery level too.
            Status(run, "second device: connected " + B + ", battery 80");

            // AskForInfo answers with a StatusInfo command whose payload is JSON embedded as a
            // string, hence the escaped quotes.
            string info = run.Reply("{\"Command\":\"AskForInfo\"}");
            Assert.Contains("\"Command\":\"StatusInfo\"", info);
            Assert.Contains("\\\"macAddress\\\":\\\"" + B + "\\\",\\\"batteryLevel\\\":\\\"80\\\",\\\"isConnected\\\":true", info);
            // All three links are expected up: master, slave1 and slave2.
            Assert.Contains("\\\"isMasterConnected\\\":true,\\\"isSlave1Connected\\\":true,\\\"isSlave2Connected\\\":true", info);

            // These two GUI requests are checked only through the dongle requests they log:
            // CheckAllConnections and CheckResponse.
            run.Send(Gui("CheckAllConnections"));
            run.WaitFor(l => l.Contains("[REQ]     CheckAllConnections"));
            run.Send(Gui("CHECK_CONNECTION_DONGLE"));
            run.WaitFor(l => l.Contains("[REQ]     CheckResponse"));
        }

        /// <summary>
        /// The GUI's OpenDongle opens an ordinary dongle, not the wired gateway: device B alone
        /// connects with its slot's id, its texture map is read, and a session runs with it.
        /// </summary>
        [Fact]
        public void AfterOpenDongleOneDeviceConnectsAndASessionRunsWithIt()
        {
            using var run = new ProgramRun();
            run.Send(Gui("BLEStopScan"));
            // The test goes through the GUI's own open rather than the Open helper. That request
            // gets no reply, so the test waits for a log line instead.
            run.Send(Gui("OpenDongle", ",\"DonglePort\":\"3\",\"VersionNr\":\"1\",\"SdkType\":\"0\",\"TrackType\":\"0\""));
            // Logged once the dongle is open and its start sequence has run.
            run.WaitFor(l => l.EndsWith("Remote Active: False"));
            run.Send(Gui("BLEConnDev", ",\"Devices\":[\"" + B + "\"]"));
            Assert.Contains("\"Value\":\"OK\"", run.Message("OutcomeConnection"));
            // Connecting reads the device's configuration text, the texture map named in the
            // summary, before the status line is sent.
            run.WaitFor(l => l.Contains("[RES]     GetConfigParam_TXT"));
            Status(run, "first device: connected " + B);
            run.Reply("{\"Command\":\"AskForInfo\"}");
            // Start turns the status description from IDLE to RUNNING, with B still in the first
            // slot.
            run.Reply("{\"Command\":\"Start\"}");
            run.WaitFor(l => l.Contains("\"Description\":\"RUNNING; first device: connected " + B));
        }

        [Fact]
        public void ReleasesOneHandThenTheOther()
        {
            using var run = new ProgramRun();
            Open(run);
            ConnectBoth(run);

            // deviceID 0 addresses the first slot, which holds A here; releasing it leaves B in
            // the second slot untouched.
            run.Send(Gui("DisconnectFromSingleHand", ",\"deviceID\":\"0\""));
            run.WaitFor(l => l.Contains("[RES]     ReleaseDevice"));
            Status(run, "first device: not connected; second device: connected " + B);

            run.Send(Gui("DisconnectFromBoth"));
            // DisconnectFromBoth also passes when one slot is already empty.
            Status(run, "first device: not connected; second device: not connected");

            // Released on the dongle too: both devices are in the scan list again.
            run.Send(Gui("BLEScan"));
            Assert.Contains("\"Devices\":[\"" + A + "\",\"" + B + "\"]", run.Message("ScanList"));
        }

        [Fact]
        public void AddsAConnectedDeviceToTheFavouritesOnceAndRemovesIt()
        {
            using var run = new ProgramRun();
            Open(run);
            // Connects A straight from its MAC bytes, with no GUI request.
            run.Reply("{\"Command\":\"ConnectDevice\",\"DeviceToConnect\":[0,0,0,0,0,0]}");
            Status(run, "first device: connected " + A);

            Assert.Equal("{\"Status\":\"OK\"}", run.Reply("{\"Command\":\"AddToFavoritesFirstDevice\"}"));
            // The first add reports the new MAC in NewDevicePaired. Adding the same device a
            // second time is answered with DevicePairingRejected, and no second entry is written.
            Assert.Contains("\"Value\":\"" + A + "\"", run.Message("NewDevicePaired"));
            run.Reply("{\"Command\":\"AddToFavoritesFirstDevice\"}");
            run.Message("DevicePairingRejected");
            // The stored entry gets a default tag, autoconnect off and the left hand side for the
            // first slot.
            Assert.Equal("[{\"Tag\":\"quatelin1\",\"MacAddress\":\"" + A + "\",\"Autoconnect\":false,\"HandSide\":\"left\"}]", Favourites(run));

            run.Reply("{\"Command\":\"RemoveFromFavoritesFirstDevice\"}");
            Assert.Contains("Device removed from favourites list", run.Message("DevicePairingAccepted"));
            // Removing the favourite leaves an empty JSON array in the file, so the file is kept
            // and not deleted.
            Assert.Equal("[]", Favourites(run));
        }

        [Fact]
        public void AddingAnEmptySlotToTheFavouritesAnswersAnErrorAndTheProgramGoesOn()
        {
            using var run = new ProgramRun();
            // Nothing is connected in the second slot, so the reply carries an [ERROR] text.
            // GetError must still come back empty afterwards: the failure does not become the
            // program's error state.
            Assert.Contains("[ERROR]", run.Reply("{\"Command\":\"AddToFavoritesSecondDevice\"}"));
            Assert.Equal("{\"Status\":\"OK\",\"Error\":\"\"}", run.Reply("{\"Command\":\"GetError\"}"));
        }

        [Fact]
        public void AFavouriteMacIsTheSameInEitherCase()
        {
            using var run = new ProgramRun();
            run.Reply("{\"Command\":\"SaveFavoriteDevice\",\"MacAddress\":\"aa:bb:cc:dd:ee:ff\",\"Name\":\"x\",\"AutoConnect\":false,\"HandSide\":1}");
            // Waiting for favorites_updated confirms the first save before the second is sent, so
            // the two saves cannot overlap.
            run.Message("favorites_updated");
            run.Reply("{\"Command\":\"SaveFavoriteDevice\",\"MacAddress\":\"AA:BB:CC:DD:EE:FF\",\"Name\":\"y\",\"AutoConnect\":true,\"HandSide\":1}");
            // The second MAC differs only in letter case, so the program treats it as a duplicate
            // and logs an error.
            run.WaitFor(l => l.Contains("Error saving Favorite Device!"));
            // The first entry keeps its name and its autoconnect setting.
            Assert.Contains("\"Tag\":\"x\",\"MacAddress\":\"aa:bb:cc:dd:ee:ff\",\"Autoconnect\":false", Favourites(run));
        }

        [Fact]
        public void WithTheDongleClosedNothingIsLinkedAndReleasingSucceeds()
        {
            using var run = new ProgramRun();
            // Releasing with no dongle open still answers OK.
            Assert.Equal("{\"Status\":\"OK\"}", run.Reply("{\"Command\":\"ReleaseAllDevices\"}"));
            Assert.Equal("{\"Status\":\"OK\"}", run.Reply("{\"Command\":\"ConnectDevice\",\"DeviceToConnect\":[0,0,0,0,0,0]}"));
            // ConnectDevice also answers OK, but no device selection reaches the dongle and no
            // outcome message arrives within 4 seconds.
            Assert.Throws<TimeoutException>(() => run.WaitFor(l => l.Contains("SelectDeviceToConnect") || l.Contains("OutcomeConnection"), 4000));
        }
    }
}
