using Xunit;
using static EvteMex.Tests.ProgramRun;

namespace EvteMex.Tests
{
    /// <summary>
    /// The thimble configuration jobs, through the program on the simulated dongle with device A
    /// connected: serial number, the thimbles' parameters read and written.
    /// </summary>
    public class ThimbleJobsTests
    {
        static void ConnectDeviceA(ProgramRun run)
        {
            run.Reply(OpenDongle);
            run.Reply("{\"Command\":\"ConnectDevice\",\"DeviceToConnect\":[0,0,0,0,0,0]}");
            run.WaitFor(l => l.StartsWith("@GUI message {\"Command\":\"Status\"") && l.Contains("\"Description\":\"IDLE")
                && l.Contains("first device: connected 00:00:00:00:00:00"), 15000);
            // The device's status reply fills in the thimbles of the status the reads look at;
            // the GUI's AskForInfo shows when it has come.
            for (int i = 0; !run.Reply("{\"Command\":\"AskForInfo\"}").Contains("isMasterConnected\\\":true"); i++)
            {
                Assert.True(i < 10, "the thimbles never showed as connected");
                Thread.Sleep(200);
            }
        }

        static string Read(ProgramRun run, string param)
        {
            Assert.Equal(Ok, run.Reply("{\"Command\":\"ReadThimbleConfig\",\"Param\":\"" + param + "\"}"));
            return run.Message("ThimbleConfigRead");
        }

        static string Configure(ProgramRun run, string param, string values)
        {
            Assert.Equal(Ok, run.Reply("{\"Command\":\"ConfigureThimble\",\"Param\":\"" + param + "\",\"Values\":" + values + "}"));
            string result = run.Message("ValveConfigurationResult");
            // Then the value read back (on success), the outcome and, last, the status back to IDLE.
            run.WaitFor(l => l.StartsWith("@GUI message {\"Command\":\"Status\",\"Description\":\"IDLE;"));
            return result;
        }

        [Fact]
        public void WritesTheSerialNumberAndReportsTheOutcome()
        {
            using var run = new ProgramRun();
            run.Reply(OpenDongle);
            // No device answers the write.
            Assert.Equal(Ok, run.Reply("{\"Command\":\"SetSerialNumber\",\"Value\":\"TD-NEW-0000-0000-0C\"}"));
            Assert.Contains("\"Value\":\"Fail\"", run.Message("SetSerialOutcome"));

            ConnectDeviceA(run);
            Assert.Equal(Ok, run.Reply("{\"Command\":\"SetSerialNumber\",\"Value\":\"TK-NEW\"}"));
            Assert.Contains("\"Value\":\"Success\"", run.Message("SetSerialOutcome"));
            // Read back after the write: "TK-NEW" padded with zeros to 19 bytes.
            run.WaitFor(l => l.Contains("[RES]     GetConfigParam_SN"));
            run.WaitFor(l => l.Contains("54  4B  2D  4E  45  57  00  00  00  00  00  00  00  00  00  00  00  00  00"));
        }

        [Fact]
        public void ReadsEachThimbleValueOrNaNWithoutADevice()
        {
            using var run = new ProgramRun();
            Assert.Contains("\"Values\":[\"NaN\",\"NaN\",\"NaN\"]", Read(run, "GYRO_X"));

            ConnectDeviceA(run);
            Assert.Contains("\"Values\":[2000.0,2001.0,2002.0]", Read(run, "GYRO_X"));
            // Raw / 128.
            Assert.Contains("\"Values\":[16.0,17.0,18.0]", Read(run, "ACC_X"));
            Assert.Contains("\"Values\":[30.0,30.0,30.0]", Read(run, "CPU_TEMPERATURE"));
            // SERIAL: one byte per thimble, "TD-" of the serial number.
            Assert.Contains("\"Values\":[84.0,68.0,45.0]", Read(run, "SERIAL"));

            // An unknown name gets its OK and nothing else: the next read answers the next request.
            Assert.Equal(Ok, run.Reply("{\"Command\":\"ReadThimbleConfig\",\"Param\":\"NO_SUCH_PARAM\"}"));
            Assert.Contains("\"Values\":[1.0,1.0,1.0]", Read(run, "HW_REV"));
        }

        /// <summary>
        /// Each parameter goes on the wire as master, slave 1, slave 2 values in its own encoding
        /// (byte, Int16, signed byte, UInt16, little-endian) and is read back the same; each
        /// configuration ends in the IDLE status.
        /// </summary>
        [Fact]
        public void ConfiguresEachParameterPerThimbleAndReadsItBack()
        {
            using var run = new ProgramRun();
            ConnectDeviceA(run);

            var cases = new[]
            {
                ("HW_REV", "[2.0,3.0,4.0]", "FF  09  02  03  04", "[2.0,3.0,4.0]"),
                ("SERVO_POSITION", "[100.0,-2.0,300.0]", "FF  0A  64  00  FE  FF  2C  01", "[100.0,-2.0,300.0]"),
                ("PTP", "[-5.0,0.0,7.0]", "FF  0B  FB  00  07", "[-5.0,0.0,7.0]"),
                ("XTCR", "[1.0,256.0,65535.0]", "FF  0C  01  00  00  01  FF  FF", "[1.0,256.0,65535.0]"),
            };
            foreach (var (param, values, wire, readBack) in cases)
            {
                Assert.Contains("\"Value\":\"OK\"", Configure(run, param, values));
                run.WaitFor(l => l.Contains(wire));
                Assert.Contains("\"Values\":" + readBack, Read(run, param));
            }

            // A fourth value makes the value too long for the device; an unknown name and a
            // parameter that cannot be configured are refused at once.
            Assert.Contains("\"Value\":\"KO\"", Configure(run, "PTP", "[1.0,2.0,3.0,4.0]"));
            Assert.Contains("\"Values\":[-5.0,0.0,7.0]", Read(run, "PTP"));
            Assert.Contains("\"Value\":\"KO\"", Configure(run, "NO_SUCH_PARAM", "[1.0,2.0,3.0]"));
            Assert.Contains("\"Value\":\"KO\"", Configure(run, "GYRO_X", "[1.0,2.0,3.0]"));

            // Back in IDLE, the GUI's requests go on: the second device connects.
            run.Send(Gui("BLEConnDev", ",\"Devices\":[\"01:01:01:01:01:01\"]"));
            run.WaitFor(l => l.Contains("\"Description\":\"IDLE;") && l.Contains("second device: connected 01:01:01:01:01:01"), 15000);
        }
    }
}
