using Newtonsoft.Json.Linq;
using Xunit;
using ZenmeTec;
using static EvteMex.Tests.SessionJobsTests;

using static EvteMex.Tests.ProgramRun;

namespace EvteMex.Tests
{
    /// <summary>
    /// The remote mode's jobs, through the program on the simulated dongle with a session running:
    /// hand tracking computed on the PC (the native libraries' stand-ins), its calibration, raw and
    /// sensor-on-mask data to the client SDK; and the rules they rest on.
    /// </summary>
    public class AlgoJobsTests
    {
        const string Both = "\"00:00:00:00:00:00\",\"01:01:01:01:01:01\"";
        const string First = "\"00:00:00:00:00:00\"";

        /// <summary>Connects the devices and selects the remote mode.</summary>
        static ProgramRun Remote(string macs, params string[] environment)
        {
            var run = Connected(macs, environment);
            Assert.Equal(Ok, run.Reply("{\"Command\":\"SetTrackingAlgoMode\",\"AlgoMode\":1}"));
            return run;
        }

        static void Start(ProgramRun run)
        {
            Assert.Equal(Ok, run.Reply("{\"Command\":\"Start\"}"));
            Status(run, "RUNNING");
        }

        /// <summary>The fields of a tracking message with that prefix, or null for another message.</summary>
        static float[] Fields(string message, string prefix) =>
            message.StartsWith(prefix) ? message.Substring(prefix.Length).Split(':').Select(float.Parse).ToArray() : null;

        /// <summary>
        /// Waits for a tracking message with that prefix and field count whose fields of both
        /// hands, at the given positions, carry values; the first ten with the prefix may still
        /// hold outputs queued before a change of layout.
        /// </summary>
        static float[] Tracking(SdkClient client, string prefix, int count, int right, int left)
        {
            for (int i = 0; i < 10; i++)
                client.Receive(m => m.StartsWith(prefix));
            return Fields(client.Receive(m => Fields(m, prefix) is float[] f && f.Length == count && f[right] > 0 && f[left] > 0), prefix);
        }

        /// <summary>The messages that follow the next one that matches.</summary>
        static List<string> After(SdkClient client, Func<string, bool> match, int count)
        {
            client.Receive(match);
            return Enumerable.Range(0, count).Select(i => client.Receive(m => true)).ToList();
        }

        /// <summary>Waits for all these messages, in any order.</summary>
        static void Receive(SdkClient client, params string[] messages)
        {
            var expected = new HashSet<string>(messages);
            while (expected.Count > 0)
                expected.Remove(client.Receive(expected.Contains));
        }

        /// <summary>A client message, then a status request whose answer shows it was handled.</summary>
        static void Handled(SdkClient client, string type)
        {
            client.Send("{\"Type\":\"" + type + "\"}");
            client.Send("{\"Type\":\"GetMiddlewareStatusMessage\"}");
            client.Receive(m => m.Contains("\"Type\":\"MiddlewareStatusMessage\""));
        }

        [Fact]
        public void RemoteTrackingReachesTheClientInTheLayoutOfItsVersion()
        {
            using var run = Remote(Both);
            using var client = new SdkClient();
            Start(run);
            client.Send("StartCalibration");

            // No client version set: the layout of the desired client, by default with the
            // abductions and the thumb angles of each hand beside its three closures.
            float[] f = Tracking(client, "TrackType0:", 16, 3, 11);
            Assert.InRange(f[3], 60, 195);
            Assert.InRange(f[11], 60, 195);
            Tracking(client, "TrackType0:", 16, 0, 8);
            // TYPE1: the closures and the thumb's X angle.
            run.Send(Gui("ChangeTrackingClient", ",\"desiredClient\":\"TYPE1\""));
            Tracking(client, "TrackType1:", 8, 2, 6);
            // STANDARD: thumb, index, middle and palm closures of each hand, no angle.
            run.Send(Gui("ChangeTrackingClient", ",\"desiredClient\":\"STANDARD\""));
            f = Tracking(client, "Tracking:", 8, 1, 5);
            Assert.Equal(0, f[3] + f[7]);
            // Client version 1: the four closures, then the abductions and thumb angles, per hand.
            Assert.Equal(Ok, run.Reply("{\"Command\":\"SetClientVersion\",\"ClientVersion\":1}"));
            f = Tracking(client, "Tracking:", 18, 6, 15);
            Assert.InRange(f[6], 60, 195);
        }

        [Fact]
        public void CalibrationStateAndResultReachTheClientAndTheGui()
        {
            using var run = Remote(Both);
            using var client = new SdkClient();
            Start(run);

            client.Send("StartCalibration");
            run.Message("StartCalibration");
            run.Message("CalibrationStarted");
            Receive(client, "CalibrationStatus:RIGHT:1", "CalibrationStatus:LEFT:1");
            client.Send("StopCalibration");
            run.Message("StopCalibration");

            client.Send("StartCalibration");
            Receive(client, "CalibrationStatus:RIGHT:1", "CalibrationStatus:LEFT:1");
            Receive(client, "CalibrationStatus:RIGHT:2", "CalibrationResult:RIGHT:0", "CalibrationStatus:LEFT:2", "CalibrationResult:LEFT:0");
            // Done: the client's stop is no longer taken.
            client.Send("StopCalibration");

            // From the GUI, with both hands moving (pinged, they buzz) while it calibrates.
            run.Send("{\"Command\":\"StartCalibration\"}");
            run.Message("StartCalibration");
            run.Message("HideWrongCalibration");
            Assert.Equal(Ok, run.Reply("{\"Command\":\"TEST_MODE\",\"TestCommand\":\"TestPingDevice1\"}"));
            Assert.Equal(Ok, run.Reply("{\"Command\":\"TEST_MODE\",\"TestCommand\":\"TestPingDevice2\"}"));
            run.Message("CalibrationWrong");
            client.Receive(m => m.StartsWith("CalibrationResult:") && m.EndsWith(":1"));
            run.Send("{\"Command\":\"StopCalibration\"}");
            run.Message("StopCalibration");
            Assert.Equal(2, run.Seen.Count(l => l.StartsWith("@GUI message {\"Command\":\"StopCalibration\"")));
        }

        [Fact]
        public void AHandMovedWhileItCalibratesGivesCalibrationWrongAlsoWhenItFinishesSecond()
        {
            using var run = Remote(Both);
            using var client = new SdkClient();
            Start(run);
            // Device B's packs follow device A's: its hand, the right, is the second to finish.
            run.Send("{\"Command\":\"StartCalibration\"}");
            run.Message("StartCalibration");
            Assert.Equal(Ok, run.Reply("{\"Command\":\"TEST_MODE\",\"TestCommand\":\"TestPingDevice2\"}"));
            run.Message("CalibrationWrong");
            Receive(client, "CalibrationResult:LEFT:0", "CalibrationResult:RIGHT:1");
        }

        [Fact]
        public void SwitchingTheClientVersionWhileTheTrackingRunsKeepsItGoing()
        {
            using var run = Remote(First);
            using var client = new SdkClient();
            Start(run);
            run.Send(Gui("ChangeRemoteActive", ",\"active\":true"));
            client.Receive(m => m.StartsWith("TrackType0:"));
            // Each sample composes into the pack it picked (6 bytes for 0, 8 for 1), whatever
            // the version turns to meanwhile.
            var until = DateTime.UtcNow.AddSeconds(1);
            for (int version = 0; DateTime.UtcNow < until; version = 1 - version)
                Assert.Equal(Ok, run.Reply("{\"Command\":\"SetClientVersion\",\"ClientVersion\":" + version + "}"));
            Assert.Equal(Ok, run.Reply("{\"Command\":\"SetClientVersion\",\"ClientVersion\":1}"));
            client.Receive(m => Fields(m, "TrackType0:")?.Length == 18);
        }

        [Fact]
        public void RawDataOnAndOffSwitchTheRawImuMessages()
        {
            using var run = Remote(First);
            using var client = new SdkClient();
            Start(run);

            client.Send("{\"Type\":\"RawDataOnMessage\"}");
            var raw = JObject.Parse(client.Receive(m => m.Contains("\"Type\":\"RawSensorDataMessage\"")));
            Assert.Equal((int)HAND_SIDE.LEFT, (int)raw["HandSide"]);
            // Little-endian int16 samples: acceleration in units of 0.000122 g, rotation of
            // 0.07 deg/s; the simulated thumb, index, middle and palm units read 30, 31, 32, 33
            // and -20, -21, -22, -23 on X and Y, 8197 on Z, rotate by -Y = X and 2 on Z.
            string[] units = { "Thumb", "Index", "Middle", "Palm" };
            for (int b = 0; b < 4; b++)
            {
                JToken unit = raw[units[b]];
                Assert.Equal(0.000122 * (30 + b), (double)unit["Accelerometer"]["X"], 6);
                Assert.Equal(0.000122 * (-20 - b), (double)unit["Accelerometer"]["Y"], 6);
                Assert.Equal(0.000122 * 8197, (double)unit["Accelerometer"]["Z"], 5);
                Assert.Equal(-(double)unit["Gyroscope"]["X"], (double)unit["Gyroscope"]["Y"], 5);
                Assert.Equal(0.14, (double)unit["Gyroscope"]["Z"], 5);
            }
            Assert.InRange((int)raw["Thumb"]["TimeOfFlight"]["Distance"], 20, 84);

            Handled(client, "RawDataOffMessage");
            Assert.DoesNotContain(After(client, m => m.StartsWith("TrackType0:"), 20), m => m.Contains("RawSensorDataMessage"));
        }

        [Fact]
        public void SensorOnMaskSwitchesTheAnalogSensorMessages()
        {
            // The device measures on its mask; the GUI knows it before the start.
            using var run = Remote(First, "EVTEMEX_SIM_SENSOR_ON_MASK=01");
            using var client = new SdkClient();
            Assert.Equal(Ok, run.Reply("{\"Command\":\"ActivateSensorOnMask\",\"Value\":true}"));
            Start(run);
            run.Send(Gui("ChangeRemoteActive", ",\"active\":true"));

            bool Analog(string m) => m.Contains("\"Type\":\"AnalogSensorsRawDataMessage\"");
            var analog = JObject.Parse(client.Receive(Analog));
            // Temperature raw 2000 of 4095 across the 10 kOhm NTC, force sensing raw 1500.
            foreach (string thimble in new[] { "master", "slave1", "slave2" })
            {
                JToken sensors = analog["Thimbles"][thimble];
                Assert.Equal(2000, (float)sensors["NTCTemperatureRaw"]);
                Assert.Equal(23.97, (float)sensors["NTCTemperatureConverted"], 2);
                Assert.Equal(1500, (float)sensors["ForceSensingRaw"]);
                Assert.Equal(0.9327, (float)sensors["ForceSensingConverted"], 4);
            }

            // Off: the samples go to the tracking instead.
            client.Send("{\"Type\":\"RawSensorOnMaskOffMessage\"}");
            Assert.DoesNotContain(After(client, m => m.StartsWith("TrackType0:"), 10), Analog);
            client.Send("{\"Type\":\"RawSensorOnMaskOnMessage\"}");
            client.Receive(Analog);
            run.Send(Gui("CHECK_SENSOR_ON_MASK_RAW_DATA_REQUEST", ",\"CHECK_SENSOR_ON_MASK_RAW_DATA_REQUEST\":false"));
            Assert.DoesNotContain(After(client, m => m.StartsWith("TrackType0:"), 10), Analog);
            run.Send(Gui("CHECK_SENSOR_ON_MASK_RAW_DATA_REQUEST", ",\"CHECK_SENSOR_ON_MASK_RAW_DATA_REQUEST\":true"));
            client.Receive(Analog);
            Assert.Equal(Ok, run.Reply("{\"Command\":\"ActivateSensorOnMask\",\"Value\":false}"));
            Assert.DoesNotContain(After(client, m => m.StartsWith("TrackType0:"), 10), Analog);
        }

        [Fact]
        public void ZeroSensorDataIsFoundWhereTwelveZeroBytesStart()
        {
            // Device id, sample count, mask and one sample whose second block reads zero on all
            // three axes of its accelerometer and gyroscope.
            byte[] pack = Enumerable.Repeat((byte)7, 3 + 53).ToArray();
            Array.Clear(pack, 17, 12);
            byte[] elevenZeros = Enumerable.Repeat((byte)7, 3 + 53).ToArray();
            Array.Clear(elevenZeros, 17, 11);
            foreach (Func<byte[], byte[], int> find in new Func<byte[], byte[], int>[] { QuatelinTracking.CheckForZeros, AnalogSensorsFlow.CheckForZeros })
            {
                Assert.Equal(17, find(pack, Program.patternToFind_Zeros));
                Assert.Equal(-1, find(elevenZeros, Program.patternToFind_Zeros));
                Assert.Equal(-1, find(new byte[11], Program.patternToFind_Zeros));
            }
        }

        [Fact]
        public void ClosuresAndAnglesTakeTheirPlacesInTheClientLayouts()
        {
            // Closures given as index 1, middle 2, thumb 3, palm 4: the default pack holds thumb,
            // index, middle and palm, the left hand from byte 4; the specified pack index, thumb
            // and middle, the left hand from byte 3.
            Assert.Equal(new byte[] { 3, 1, 2, 4, 0, 0, 0, 0 }, QuatelinTracking.ComposeTrackingPackToSDK_DefaultClient(new byte[8], true, 1, 2, 3, 4));
            Assert.Equal(new byte[] { 0, 0, 0, 0, 3, 1, 2, 4 }, QuatelinTracking.ComposeTrackingPackToSDK_DefaultClient(new byte[8], false, 1, 2, 3, 4));
            Assert.Equal(new byte[] { 0, 0, 0, 1, 3, 2 }, QuatelinTracking.ComposeTrackingPackToSDK_SpecifiedClient(new byte[6], false, 1, 3, 2));

            // The right hand's angles: thumb X, Y, Z and the index and middle abductions.
            var angles = new RotationAngles { _rightAngleX = 130, _rightAngleY = 0, _rightAngleZ = -110.5f };
            var values = new RotationValues { _rightIndexAbductionValue = 5, _rightMiddleAbductionValue = 6 };
            string Manual(TRACKING_CLIENT_VERSION client) =>
                QuatelinTracking.ComposeTrackingStringWithThumbAbduction(new byte[] { 1, 2, 3, 0, 0, 0 }, angles, values, client);
            Assert.Equal("1:5:2:130:0:-110.5:3:6:0:0:0:0:0:0:0:0", Manual(TRACKING_CLIENT_VERSION.DEFAULT));
            Assert.Equal("1:2:130:3:0:0:0:0", Manual(TRACKING_CLIENT_VERSION.TYPE1));
            Assert.Equal("1:2:3:0:0:0", Manual(TRACKING_CLIENT_VERSION.STANDARD));
            Assert.Equal("1:2:3:4:5:6:130:0:-110.5:0:0:0:0:0:0:0:0:0", QuatelinTracking.ComposeTrackingStringWithThumbAbduction_Manual(
                new byte[] { 1, 2, 3, 4, 0, 0, 0, 0 }, angles, values, CLIENT_VERSION.VERSION_1));

            // Each hand's text has zeros in the other hand's fields: the two add up.
            Assert.Equal("40:55:1.5", QuatelinTracking.CombineTrackingPack("40:0:1.5", "0:55:0"));
        }
    }
}
