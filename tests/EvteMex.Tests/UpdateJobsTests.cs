using Xunit;
using static EvteMex.Tests.ProgramRun;

namespace EvteMex.Tests
{
    /// <summary>
    /// The dongle firmware update on the simulated dongle, whose bootloader the system lists while
    /// its port is closed, and the nrfutil stand-in in the program's Assets.
    /// </summary>
    public class UpdateJobsTests
    {
        const string Update = "{\"Command\":\"StartDongleUpdate\"}";

        [Fact]
        public void UpdatesTheDongleAndRefusesASecondUpdateMeanwhile()
        {
            using var run = new ProgramRun();
            run.Reply(OpenDongle);
            Assert.Equal(Ok, run.Reply(Update));

            Assert.Equal(Ok, run.Reply(Update));
            Assert.Contains("already running", run.Message("Dongle_Update_Conflict"));

            run.Message("Dongle_Update_Updating");
            Assert.Contains("\"Value\":\"OK\"", run.Message("Dongle_Update_Result"));
            Assert.Contains("\"FirmwareVersion\":\"2.15\"", run.Reply(OpenDongle));
        }

        [Fact]
        public void ADongleThatLeavesItsBootloaderDuringTheTransferEndsInKO()
        {
            using var run = new ProgramRun();
            run.Reply(OpenDongle);
            run.Reply(Update);
            run.Message("Dongle_Update_Updating");

            // Opening its port starts the dongle's application: the bootloader port goes away.
            Assert.Contains("\"Status\":\"OK\"", run.Reply(OpenDongle));
            Assert.Contains("\"Value\":\"KO\"", run.Message("Dongle_Update_Result"));
        }

        /// <summary>
        /// The BLE start updates a dongle whose firmware is older than the packaged 2.15 (2.9 is
        /// older, though not as text) as the GUI's StartDongleUpdate does; a 2.15 one it leaves
        /// (WiredJobsTests).
        /// </summary>
        [Fact]
        public void TheBleStartUpdatesAnOlderDongleFirmware()
        {
            using var run = new ProgramRun("EVTEMEX_SIM_DONGLE_FIRMWARE=0209");
            run.Send(Gui("BLEAppStart"));
            run.Message("Dongle_Update_Updating");
            Assert.Contains("\"Value\":\"OK\"", run.Message("Dongle_Update_Result"));
        }
    }
}
