using System.Globalization;
using System.Text.Json;
using Xunit;
using static EvteMex.Tests.ProgramRun;

namespace EvteMex.Tests
{
    /// <summary>
    /// The calibration jobs, through the program on the simulated dongle: device A
    /// (00:00:00:00:00:00) is the first, left-hand device, B (01:01:01:01:01:01) the second, right.
    /// </summary>
    public class CalibrationJobsTests
    {
        static string Result(string unit, string value) => "\"APoint\":\"" + unit + "\",\"Value\":\"" + value + "\"";

        /// <summary>
        /// A run with the dongle open and the IMU tracking mode set (the calibration result is
        /// taken only in it).
        /// </summary>
        static ProgramRun Opened()
        {
            var run = new ProgramRun();
            run.Reply(OpenDongle);
            Assert.Equal(Ok, run.Reply("{\"Command\":\"SetTrackingAlgoMode\",\"AlgoMode\":1}"));
            return run;
        }

        /// <summary>Connects device A, or both devices, and waits for the connection check's end.</summary>
        static ProgramRun Connect(ProgramRun run, bool both)
        {
            run.Send(both ? Gui("BLEConnDev", ",\"Devices\":[\"00:00:00:00:00:00\",\"01:01:01:01:01:01\"]") : "{\"Command\":\"ConnectDevice\",\"DeviceToConnect\":[0,0,0,0,0,0]}");
            string last = both ? "second device: connected 01:01:01:01:01:01" : "first device: connected 00:00:00:00:00:00";
            run.WaitFor(l => l.Contains("\"Description\":\"IDLE;") && l.Contains(last));
            return run;
        }

        /// <summary>
        /// One hand's tracking offsets as ChangeOfflineTrackingTOffsets takes them: those the
        /// simulated device holds, (MAC byte + 1) * k / 100 for k = 1..24, the last one raised by
        /// lastDelta.
        /// </summary>
        static string Hand(string hand, int macByte, double lastDelta)
        {
            string[] axes = { "accelX", "accelY", "accelZ", "gyroX", "gyroY", "gyroZ" };
            var units = new[] { "master", "slave1", "slave2", "slave3" }.Select((unit, u) => "\"" + unit + "\":{" + string.Join(",", axes.Select((axis, a) =>
            {
                int k = 6 * u + a + 1;
                double value = (macByte + 1) * k / 100.0 + (k == 24 ? lastDelta : 0);
                return "\"" + axis + "\":" + value.ToString(CultureInfo.InvariantCulture);
            })) + "}");
            return "\"" + hand + "\":{" + string.Join(",", units) + "}";
        }

        [Fact]
        public void ImuCalibrationReportsEachUnitAndRefusesASecondStartWhileItRuns()
        {
            using var run = Connect(Opened(), false);
            run.Send(Gui("StartIMUCalibration"));
            Assert.Contains("\"Value\":\"OK\"", run.Message("calibrationStarted"));

            run.Send(Gui("StartIMUCalibration"));
            run.WaitFor(l => l.Contains("[WARNING] IMU calibration already in progress, skipping"));
            foreach (string unit in new[] { "Master", "Slave1", "Slave2" })
            {
                run.WaitFor(l => l.Contains(Result(unit, "OK") + ",\"Msg\":\"Calibration finished Successfully\""));
            }
            // The offsets are checked after the result; then a new calibration may start.
            run.Message("BraceletFoundInfo");
            run.Send(Gui("StartIMUCalibration"));
            Assert.Contains("\"Value\":\"OK\"", run.Message("calibrationStarted"));
        }

        [Fact]
        public void TwoWirelessDevicesGetTheWarningFirstAndAPingedDeviceReportsItsModulesMoved()
        {
            using var run = Connect(Opened(), true);
            run.Send(Gui("StartIMUCalibration"));
            run.Message("ShowWarningWindow");
            Assert.DoesNotContain(run.Seen, l => l.Contains("calibrationStarted"));

            Assert.Equal(Ok, run.Reply("{\"Command\":\"StartCalibrationProcess\"}"));
            Assert.Contains("\"Value\":\"OK\"", run.Message("calibrationStarted"));
            // A ping makes the second device buzz while it calibrates: master code 3 is
            // ALL_MODULES_MOVED, the slaves report moved as 1.
            Assert.Equal(Ok, run.Reply("{\"Command\":\"PingDeviceLeft\"}"));
            string[] results =
            {
                Result("Master", "OK"), Result("Slave1", "OK"), Result("Slave2", "OK"),
                Result("Master", "KO") + ",\"Msg\":\"Movement of Control Unit and index \\nthimble detected!\"",
                Result("Slave1", "KO") + ",\"Msg\":\"Movement of thumb thimble detected!\"",
                Result("Slave2", "KO") + ",\"Msg\":\"Movement of middle thimble detected!\"",
            };
            foreach (string result in results)
            {
                run.WaitFor(l => l.Contains(result));
            }
        }

        [Fact]
        public void CalibrationPanelChecksTheConnectedDeviceStartsTheCalibrationAndCloses()
        {
            using var run = Opened();
            // With no device: a hint, and the panel status; a second check leaves the panel status.
            Assert.Equal(Ok, run.Reply("{\"Command\":\"CheckCalibrationConditions\"}"));
            Assert.Contains("\"Value\":\"FAIL\",\"Description\":\"No Device Connected!", run.Message("InfoCalibration_NoDevice"));
            Assert.Equal(Ok, run.Reply("{\"Command\":\"CheckCalibrationConditions\"}"));
            run.WaitFor(l => l.Contains("\"Description\":\"IDLE;"));

            Connect(run, false);
            Assert.Equal(Ok, run.Reply("{\"Command\":\"CheckCalibrationConditions\"}"));
            run.WaitFor(l => l.Contains("\"Description\":\"calibration;"));
            Assert.Contains("\"Value\":\"OK\",\"Description\":\"DEVICE Connected!\"", run.Message("InfoCalibration_NoDevice"));
            // No tracking offsets were given: the device's own do not match them.
            Assert.Contains("\"Value\":\"FAIL\"", run.Message("InfoCalibration_OFFSETS"));

            // The panel's calibration reports each unit; closed, a new calibration may start.
            Assert.Equal(Ok, run.Reply("{\"Command\":\"StartCalibrationProcess\"}"));
            Assert.Contains("\"Value\":\"OK\"", run.Message("calibrationStarted"));
            foreach (string unit in new[] { "Master", "Slave1", "Slave2" })
                run.WaitFor(l => l.Contains(Result(unit, "OK")));
            run.Message("BraceletFoundInfo");
            Assert.Equal(Ok, run.Reply("{\"Command\":\"ClosedCalibrationPanel\"}"));
            run.WaitFor(l => l.Contains("\"Description\":\"IDLE;"));
            run.Send(Gui("StartIMUCalibration"));
            Assert.Contains("\"Value\":\"OK\"", run.Message("calibrationStarted"));
        }

        [Fact]
        public void OffsetsReadOnConnectionAreComparedWithTheTrackingOffsetsOfEachHand()
        {
            using var run = new ProgramRun();
            run.Reply(OpenDongle);
            // Left hand (device A): A's own offsets; right hand (device B): B's but the last value.
            run.Send(Gui("ChangeOfflineTrackingTOffsets", ",\"offsets\":" + JsonSerializer.Serialize(Hand("sx", 0, 0) + "," + Hand("dx", 1, 0.001))));
            run.WaitFor(l => l.Contains("New sx T_offsets"));

            run.Send(Gui("BLEConnDev", ",\"Devices\":[\"00:00:00:00:00:00\",\"01:01:01:01:01:01\"]"));
            run.WaitFor(l => l.Contains("\"Command\":\"BraceletFoundInfo\",\"FavDevicesCalibrated1\":\"True\",\"FavDevicesCalibrated2\":\"True\""));
            run.WaitFor(l => l.Contains("\"Command\":\"BraceletFoundInfo\",\"FavDevicesCalibrated1\":\"True\",\"FavDevicesCalibrated2\":\"False\""));
        }
    }
}
