using EvteMex.Mock;
using Xunit;
using ZenmeTec;
using static EvteMex.Tests.ProgramRun;

namespace EvteMex.Tests
{
    /// <summary>
    /// The running modes and the BLE start, through the program on the simulated dongle, which
    /// also answers as the wired gateway on port COM_UI.
    /// </summary>
    public class WiredJobsTests
    {
        const string Devices = ",\"Devices\":[\"01:01:01:01:01:01\",\"00:00:00:00:00:00\"]";

        static int Count(string text, string part) => text.Split(part).Length - 1;

        /// <summary>
        /// The wired start reports the devices before it opens the gateway: a first start finds none
        /// linked, a start after the GUI connected them (in either order) finds both and connects
        /// them again.
        /// </summary>
        [Fact]
        public void TheWiredStartOpensTheGatewayAndReportsItsDevices()
        {
            using var run = new ProgramRun();
            // A dongle is open, as the stop of the mode change needs one.
            run.Reply(OpenDongle);
            run.Send(Gui("ChangeRunningMode", ",\"runningMode\":1"));
            run.WaitFor(l => l.Contains("New runningMode: wired"));

            run.Send(Gui("BLEAppStart"));
            string found = run.Message("StatusInfo");
            Assert.Equal(2, Count(found, "\\\"donglePairingMode\\\":true"));
            Assert.Equal(2, Count(found, "\\\"wiredConnected\\\":false"));
            // The gateway's port opens twice, then its two devices are linked.
            int linked = 0;
            run.WaitFor(l => l.Contains("[RES]     SelectDeviceToConnect") && ++linked == 2);
            Assert.Contains("\"Type\":\"UI\",\"PortName\":\"COM_UI\"", run.Reply("{\"Command\":\"SetDonglePort\",\"PortName\":\"COM_UI\",\"Type\":1}"));

            run.Send(Gui("BLEConnDev", Devices));
            ConnectJobsTests.Status(run, "second device: connected 00:00:00:00:00:00");
            run.WaitFor(l => l.Contains("[RES]     BleScanEnable_OFF"));
            run.Send(Gui("UI_CHECK_AGAIN"));
            run.WaitFor(l => l.Contains("[RES]     [GET DEVICE STATUS]"));

            run.Send(Gui("BLEAppStart"));
            Assert.Equal(2, Count(run.Message("StatusInfo"), "\\\"wiredConnected\\\":true"));
            // The reopened port releases them; they end connected again.
            bool released = false;
            run.WaitFor(l => (released |= l.Contains("IDLE; first device: not connected")) && l.Contains("IDLE; first device: connected") && l.Contains("second device: connected"));
        }

        /// <summary>
        /// The BLE start finds the dongle and opens it; its firmware is the packaged one, so no
        /// update starts (an older one does: UpdateJobsTests).
        /// </summary>
        [Fact]
        public void TheWirelessStartOpensTheDongleAndChecksItsFirmware()
        {
            using var run = new ProgramRun();
            run.Send(Gui("BLEAppStart"));
            run.WaitFor(l => l.Contains("Dongle firmware 2.15, packaged firmware 2.15"));
            run.Send(Gui("ChangeRunningMode", ",\"runningMode\":0"));
            run.WaitFor(l => l.Contains("New runningMode: wireless"));
            // Program.GuiRequests.cs's tracked/untracked choice leaves the wireless mode as it is.
            run.Reply("{\"Command\":\"ChangeRunningMode\",\"Value\":1}");
            run.Send(Gui("BLEAppStart"));
            run.WaitFor(l => l.Contains("Dongle firmware 2.15, packaged firmware 2.15"));

            // Opened by the BLE start, as a BLE dongle: the request finds it open.
            Assert.Contains("\"Type\":\"Ble\",\"PortName\":\"COM3\"", run.Reply(OpenDongle));
        }

        /// <summary>
        /// The BLE start opens the dongle as SetDonglePort does: the devices connect with their
        /// status and a session runs.
        /// </summary>
        [Fact]
        public void AfterTheWirelessStartDevicesConnectAndASessionRuns()
        {
            using var run = new ProgramRun();
            run.Send(Gui("BLEAppStart"));
            run.Message("ScanList");
            ConnectJobsTests.ConnectBoth(run);
            Assert.Contains("\"StatusInfo\"", run.Reply("{\"Command\":\"AskForInfo\"}"));
            run.Reply("{\"Command\":\"Start\"}");
            SessionJobsTests.Status(run, "RUNNING");
        }

        /// <summary>
        /// Program.GuiRequests.cs's running mode: an UNTRACKED start turns the PC's tracking algorithm on at
        /// once (its calibration reaches the client), a TRACKED start leaves it off.
        /// </summary>
        [Fact]
        public void AnUntrackedStartRunsThePcTrackingAndATrackedOneDoesNot()
        {
            using var run = SessionJobsTests.Connected("\"00:00:00:00:00:00\"");
            using var client = new SdkClient();
            run.Reply("{\"Command\":\"SetTrackingAlgoMode\",\"AlgoMode\":1}");
            bool Algo(string m) => m.StartsWith("CalibrationStatus:") || m.StartsWith("TrackType");
            void Start(int mode)
            {
                run.Reply("{\"Command\":\"ChangeRunningMode\",\"Value\":" + mode + "}");
                run.Reply("{\"Command\":\"Start\"}");
                SessionJobsTests.Status(run, "RUNNING");
            }

            Start(0);
            Assert.ThrowsAny<IOException>(() => client.Receive(Algo, 1500));
            run.Send(Gui("stop"));
            SessionJobsTests.Status(run, "IDLE");

            Start(1);
            Assert.Equal("CalibrationStatus:LEFT:1", client.Receive(Algo));
        }

        /// <summary>
        /// While the simulated dongle's port is held elsewhere no port answers: the BLE start
        /// fails (BLEAppStart then resets the dongle) and leaves the program's dongle closed.
        /// </summary>
        [Fact]
        public async Task TheWirelessStartFailsWithoutADongle()
        {
            var holder = new Dongle();
            await holder.Open(SimulatedDongle.PortName, DongleType.USB);
            try
            {
                Assert.False(ClientBlePlugin.Initialize(Program.donglePort.Open));
                Assert.False(Program.donglePort.IsOpen);
            }
            finally
            {
                holder.Close();
            }
        }
    }
}
