using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using ZenmeTec;
using static EvteMex.Tests.ProgramRun;

namespace EvteMex.Tests
{
    /// <summary>
    /// The session jobs, through the program on the simulated dongle with its devices connected:
    /// start and stop, tracking to the client SDK, tracking settings.
    /// </summary>
    public class SessionJobsTests
    {
        const string Both = "\"00:00:00:00:00:00\",\"01:01:01:01:01:01\"";
        const string First = "\"00:00:00:00:00:00\"";

        const string Start = "{\"Command\":\"Start\"}";

        /// <summary>Opens the dongle and connects the devices.</summary>
        internal static ProgramRun Connected(string macs, params string[] environment)
        {
            var run = new ProgramRun(environment);
            run.Reply(OpenDongle);
            Connect(run, macs);
            return run;
        }

        /// <summary>Connects the devices, then reads their status as the GUI polls it.</summary>
        static void Connect(ProgramRun run, string macs)
        {
            run.Send(Gui("BLEConnDev", ",\"Devices\":[" + macs + "]"));
            string last = macs == First ? "first device: connected" : "second device: connected";
            run.WaitFor(l => l.StartsWith("@GUI message {\"Command\":\"Status\",\"Description\":\"IDLE;") && l.Contains(last));
            run.Reply("{\"Command\":\"AskForInfo\"}");
        }

        internal static void Status(ProgramRun run, string status) =>
            run.WaitFor(l => l.StartsWith("@GUI message {\"Command\":\"Status\",\"Description\":\"" + status + ";"));

        static string StartError(string code) => "{\"Command\":\"StartError\",\"Value\":\"" + code + "\"}";

        /// <summary>Waits for a request frame written to the dongle (logged in hex).</summary>
        static void Written(ProgramRun run, string hex) =>
            run.WaitFor(l => l.Contains("[PACK]") && l.Substring(l.IndexOf("[PACK]") + 6).Replace(" ", "").StartsWith(hex));

        [Fact]
        public void GuiStartsAndStopsTheSession()
        {
            using var run = Connected(Both);
            run.Send(Gui("UI_PERCH"));
            Assert.Contains("DisableLoadingScreenErrorActivation", run.Message("TextureError"));

            Assert.Equal(Ok, run.Reply(Start));
            Status(run, "START_CHECKS");
            Status(run, "RUNNING");
            run.Send(Gui("UI_PERCH"));
            Assert.Contains("\"CheckPairedDevicesBoth\"", run.Message("TextureError"));
            run.Send(Gui("stop"));
            Status(run, "STOPPING");
            Status(run, "IDLE");

            Assert.Equal(Ok, run.Reply(Start));
            Status(run, "RUNNING");
            run.Send(Gui("SHUTDOWN_APP_REQUESTED"));
            Status(run, "IDLE");

            // Wired, the activation starts the session; changing the mode stops first.
            run.Send(Gui("ChangeRunningMode", ",\"runningMode\":1"));
            Status(run, "STOPPING");
            Status(run, "IDLE");
            run.Send(Gui("ACTIVATE_ALGO"));
            Status(run, "RUNNING");
            Assert.Equal(Ok, run.Reply("{\"Command\":\"Stop\"}"));
            Status(run, "IDLE");
        }

        [Fact]
        public void StartIsRefusedWhileFlashingOrForLowBatteryOrNoThimble()
        {
            // Battery 5 % on every thimble.
            using (var run = Connected(First, "EVTEMEX_SIM_THIMBLES=050150054050058050"))
            {
                // The GUI turns sensor-on-mask on while the device reads it off: a change between
                // reads, so flashing is active.
                Assert.Equal(Ok, run.Reply("{\"Command\":\"SetTrackPackSelection\",\"TrackPackSelectionMode\":1}"));
                run.Reply(Start);
                Assert.Equal(StartError("FlashingProcessActive"), run.Message("StartError"));
                Status(run, "IDLE");
                run.Reply(Start);
                Assert.Equal(StartError("NotEnoughBattery"), run.Message("StartError"));
            }
            // Battery 80 %, no thimble found (F1 bit 3).
            using (var run = Connected(First, "EVTEMEX_SIM_THIMBLES=500950504850508850"))
            {
                run.Reply(Start);
                Assert.Equal(StartError("NoThimbleConnected"), run.Message("StartError"));
            }
        }

        [Fact]
        public void StartRunsRightAfterTheConnection()
        {
            // The README's flow: the status replies asked for at the connection are enough.
            using var run = new ProgramRun();
            run.Reply(OpenDongle);
            run.Send(Gui("BLEConnDev", ",\"Devices\":[" + Both + "]"));
            run.WaitFor(l => l.StartsWith("@GUI message {\"Command\":\"Status\",\"Description\":\"IDLE;") && l.Contains("second device: connected"));
            Assert.Equal(Ok, run.Reply(Start));
            Status(run, "RUNNING");
        }

        [Fact]
        public void StartRunsOnceTheSensorOnMaskStatesAgree()
        {
            using var run = Connected(First, "EVTEMEX_SIM_SENSOR_ON_MASK=01");
            run.Reply(Start);
            Assert.Equal(StartError("FlashingProcessActive"), run.Message("StartError"));
            Status(run, "IDLE");
            run.Reply(Start);
            Status(run, "RUNNING");
        }

        [Fact]
        public void StartAndStopWithoutADongleLeaveTheProgramRunning()
        {
            using var run = new ProgramRun();
            run.Reply(Start);
            Status(run, "IDLE");
            run.Send(Gui("stop"));
            Status(run, "IDLE");
            Assert.Equal(0, run.End());
        }

        [Fact]
        public void ClientStartsAndStopsTheSession()
        {
            using var run = Connected(First);
            using var client = new SdkClient();

            // The client asks, the GUI starts and stops.
            client.Send("StartFromClient:Unity:1.0:1");
            run.Message("StartFromClient");
            run.Reply(Start);
            client.Receive(m => m.Contains("\"Status\":\"RUNNING\""));
            client.Send("StopFromClient");
            run.Message("StopFromClient");
            run.Send(Gui("stop"));
            client.Receive(m => m.Contains("\"Status\":\"IDLE\""));

            client.Send("StartFromClient");
            run.Message("StartFromClient");
            // With some of its fields only, as without them.
            run.Send("{\"Command\":\"GetError\"}");
            client.Send("StartFromClient:Unity:1.0");
            run.Message("StartFromClient");
        }

        [Fact]
        public void TrackingReachesTheClient()
        {
            using var run = Connected(Both);
            using var client = new SdkClient();
            Assert.Equal(Ok, run.Reply("{\"Command\":\"SetClientVersion\",\"ClientVersion\":1}"));
            run.Send(Gui("ChangeTrackingClient", ",\"desiredClient\":\"TYPE1\""));
            run.Reply(Start);

            // Local algorithm: thumb, index, middle and palm closures of the right hand, then of
            // the left. The simulated closures are a ramp divided by 1 (master, the index), 2
            // (slave 1, the thumb), 3 (slave 2, the middle) and 4 (the palm).
            int[] Closures(string m) => m.Substring("Tracking:".Length).Split(':').Select(int.Parse).ToArray();
            int[] v = Closures(client.Receive(m => m.StartsWith("Tracking:") && Closures(m) is int[] c && c[1] > 8 && c[5] > 8));
            Assert.Equal(new[] { v[1] / 2, v[1], v[1] / 3, v[1] / 4, v[5] / 2, v[5], v[5] / 3, v[5] / 4 }, v);
            run.Send(Gui("stop"));
            Status(run, "IDLE");

            // A serial number "TK…" makes a device a TouchKey, as read when it connects; the
            // remote mode forwards its blocks.
            Assert.Equal(Ok, run.Reply("{\"Command\":\"SetSerialNumber\",\"Value\":\"TK-SIM-0000-0000-0A\"}"));
            Assert.Contains("\"Value\":\"Success\"", run.Message("SetSerialOutcome"));
            Assert.Equal(Ok, run.Reply("{\"Command\":\"ReleaseAllDevices\"}"));
            Connect(run, First);
            Assert.Equal(Ok, run.Reply("{\"Command\":\"SetTrackingAlgoMode\",\"AlgoMode\":1}"));
            run.Reply(Start);
            Assert.Equal("Tracking:TrackTypeTK:LEFT:30:-20:10:2:0:0:0", client.Receive(m => m.Contains("TrackTypeTK")));
        }

        [Fact]
        public void AHandWithoutADeviceGetsZerosInTheNextSession()
        {
            using var run = Connected(First);
            using var client = new SdkClient();
            run.Reply(Start);
            // The device is the left hand, the last four fields.
            client.Receive(m => m.StartsWith("Tracking:0:0:0:0:") && !m.EndsWith(":0:0:0:0"));
            run.Send(Gui("stop"));
            Status(run, "IDLE");
            Assert.Equal(Ok, run.Reply("{\"Command\":\"SetDevicesSide\",\"SideFirstDevice\":1}"));
            run.Reply(Start);
            Assert.EndsWith(":0:0:0:0", client.Receive(m => m.StartsWith("Tracking:") && !m.StartsWith("Tracking:0:0:0:0:")));
        }

        [Fact]
        public void TrackingSettingsReachTheDevice()
        {
            using var run = Connected(First);
            Assert.Equal(Ok, run.Reply("{\"Command\":\"SetTrackingAlgoMode\",\"AlgoMode\":0}"));
            Assert.Equal(Ok, run.Reply("{\"Command\":\"SetTrackDataSelection\",\"TrackDataSelectionMode\":1}"));
            run.Reply(Start);
            // EnableRunning: on, one-hand dongle, selection LEFT, local algorithm, sides LEFT and RIGHT.
            Written(run, "5545BA0600" + "010007000100");
            Status(run, "RUNNING");

            // TrackingAlgo to the right hand's device (id 1): local algorithm, selection LEFT.
            run.Send(Gui("ChangeTrackingAlgo", ",\"curSelection\":\"RIGHT\""));
            Written(run, "554EB10300" + "010007");
            run.Send(Gui("ChangeTrackDataNormalisation", ",\"NormSelection\":\"true\""));
            Written(run, "554EB10300" + "000005");
            // The algo param (7) of every device.
            run.Send(Gui("ChangeAlgoSensitivity", ",\"sensitivity123\":\"3\""));
            Written(run, "5543BC0300" + "FF0703");
            run.Send(Gui("ChangeRemoteActive", ",\"active\":true"));
            run.WaitFor(l => l.EndsWith("Remote Active: True"));
        }

        [Fact]
        public void TheSixthConsecutiveSensorErrorStopsTheSession()
        {
            // Every tracking pack reports a running error of the master thimble.
            using var run = Connected(First, "EVTEMEX_SIM_DIAG=C0");
            run.Reply(Start);
            run.WaitFor(l => l.Contains("consecutive Running Sensor errors"));
            Assert.Equal(6, run.Seen.Count(l => l.EndsWith("Running sensor error - LEFT Hand")));
            Status(run, "IDLE");
        }

        [Fact]
        public void TrackingTextIsPrefixedByModeAndClient()
        {
            string Text(TRACKING_ALGO_MODE mode, TRACKING_CLIENT_VERSION client) =>
                Encoding.ASCII.GetString(ZenmeTecProtocol.ComposeTrackingMessage("1:2", mode, client));
            Assert.Equal("Tracking:1:2~", Text(TRACKING_ALGO_MODE.local_pc_algo, TRACKING_CLIENT_VERSION.TYPE1));
            Assert.Equal("TrackType1:1:2~", Text(TRACKING_ALGO_MODE.remote, TRACKING_CLIENT_VERSION.TYPE1));
            Assert.Equal("TrackType0:1:2~", Text(TRACKING_ALGO_MODE.remote, TRACKING_CLIENT_VERSION.DEFAULT));
        }
    }
}
