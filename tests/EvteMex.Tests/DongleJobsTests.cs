/*
 * Exercises the dongle-level commands through a running program: listing ports, finding and
 * opening the dongle, resetting it, emptying its buffers, and the TEST_MODE commands that go
 * straight to the dongle. Each test builds its own ProgramRun. Test wraps a test command name in
 * the TEST_MODE request.
 */
using Xunit;
using static EvteMex.Tests.ProgramRun;

namespace EvteMex.Tests
{
    /// <summary>The dongle jobs, through the program on the simulated dongle (port COM3).</summary>
    public class DongleJobsTests
    {
        static string Test(string command) => "{\"Command\":\"TEST_MODE\",\"TestCommand\":\"" + command + "\"}";

        [Fact]
        public void FindsAndOpensTheDongle()
        {
            using var run = new ProgramRun();
            // COM3 is the only port listed, so it is the one the port search below finds.
            Assert.Equal("{\"PortNames\":[\"COM3\"],\"Status\":\"OK\"}", run.Reply("{\"Command\":\"GetPortNames\"}"));
            // Without PortName and Type the first port that answers as a dongle is opened.
            Assert.Equal("{\"Status\":\"OK\",\"FirmwareVersion\":\"2.15\",\"Type\":\"QUATELIN_START_DONGLE\",\"PortName\":\"COM3\"}",
                run.Reply("{\"Command\":\"SetDonglePort\"}"));

            // This open carries the password and lower-case keys. It gets no reply, so it is
            // confirmed by the connected-devices request it logs.
            run.Send("{\"password\":\"" + ProgramRun.Password + "\",\"command\":\"OpenDongle\",\"DonglePort\":\"3\",\"VersionNr\":\"1\",\"SdkType\":\"sdk\",\"TrackType\":\"t\"}");
            run.WaitFor(l => l.Contains("[RES]     GetConnectedDevices"));
            // Opening again after this open reports Type UI instead of the type found by the plain
            // SetDonglePort.
            Assert.Equal("{\"Status\":\"OK\",\"FirmwareVersion\":\"2.15\",\"Type\":\"UI\",\"PortName\":\"COM3\"}", run.Reply(OpenDongle));

            // A port that does not exist fails with a status text; no exception reaches the test.
            Assert.Equal("{\"Status\":\"Fail: Exception while setting port\"}", run.Reply("{\"Command\":\"SetDonglePort\",\"PortName\":\"COM9\",\"Type\":1}"));
        }

        [Fact]
        public void ResetsTheDongleAndEmptiesItsBuffers()
        {
            using var run = new ProgramRun();
            // With no earlier GUI open, the helper's open reports Type USB.
            Assert.Contains("\"Type\":\"USB\"", run.Reply(OpenDongle));

            // The reset closes the port and opens it again: the firmware version is asked anew.
            run.Send("{\"password\":\"" + ProgramRun.Password + "\",\"command\":\"resetDongle\"}");
            // Seeing the firmware request logged again shows that the port was reopened.
            run.WaitFor(l => l.Contains("[RES]     FirmwareRev"));

            run.Send("{\"Command\":\"emptyDonglePortBuffers\"}");
            run.WaitFor(l => l.Contains("[RES]     EmptyCommunication"));
        }

        [Fact]
        public void TestCommandsReachTheDongleOrSayItIsNotOpen()
        {
            using var run = new ProgramRun();

            // Before the dongle is open, a test command answers with an error status rather than
            // OK.
            Assert.Equal("{\"Status\":\"[ERROR]    Fail: Exception while asking for TestSelectDeviceToConnect\"}", run.Reply(Test("TestPingDevice1")));

            run.Reply(OpenDongle);
            // Each command that reaches the dongle answers with ProgramRun's Ok, and the test
            // waits for the result line it logs where one is expected.
            Assert.Equal(Ok, run.Reply(Test("TestBleScanEnableOn")));
            run.WaitFor(l => l.Contains("[RES]     BleScanEnable"));
            Assert.Equal(Ok, run.Reply(Test("TestBleScanEnableOff")));
            Assert.Equal(Ok, run.Reply(Test("TestSelectDeviceToConnect")));
            Assert.Equal(Ok, run.Reply(Test("TestGetConnectedDevice")));
            Assert.Equal(Ok, run.Reply(Test("TestPingDevice1")));
            run.WaitFor(l => l.Contains("[RES]     PingDevice"));
            Assert.Equal(Ok, run.Reply(Test("TestReleaseAllDevices")));
            run.WaitFor(l => l.Contains("[RES]     GetConnectedDevices"));
            Assert.Equal(Ok, run.Reply(Test("TestStopScanAndReleaseDevice")));
        }
    }
}
