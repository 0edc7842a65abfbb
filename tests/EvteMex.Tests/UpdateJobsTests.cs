using EvteMex.Mock;
using Xunit;
using ZenmeTec;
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
        /// What BLEAppStart runs once the wireless dongle is open (its ClientBlePlugin.Initializez
        /// is [wired]'s): 2.9 is older than the packaged 2.15, though not as text.
        /// </summary>
        [Fact]
        public async Task OnlyAnOlderDongleFirmwareStartsTheUpdate()
        {
            var updater = new BleDongleUpdater();
            var finished = new TaskCompletionSource<bool>();
            updater.UpdateFinished += result => finished.TrySetResult(result);
            try
            {
                await Program.donglePort.Open("COM3", DongleType.USB);
                updater.CheckForDongleUpdates();
                Assert.False(updater.UpdateInProgress());
                Assert.True(Program.donglePort.IsOpen);

                SimulatedDongle.Instance.FirmwareVersion = new byte[] { 2, 9 };
                await Program.donglePort.Open("COM3", DongleType.USB);
                updater.CheckForDongleUpdates();
                Assert.True(updater.UpdateInProgress());
                Assert.False(Program.donglePort.IsOpen);
                Assert.True(await finished.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            }
            finally
            {
                SimulatedDongle.Instance.FirmwareVersion = new byte[] { 2, 15 };
                Program.donglePort.Close();
            }
        }
    }
}
