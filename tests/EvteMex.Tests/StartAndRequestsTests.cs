/*
 * Drives the program end to end through a ProgramRun and an SdkClient, checking its exit code and
 * log file, the status it reports to an SDK client and to the GUI, and its replies to GUI requests
 * when no device is connected. Each test makes a fresh run in a using declaration, so the run is
 * disposed even when an assertion fails. Status changes are forced with the TEST_MODE mock-run
 * commands rather than a device.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace EvteMex.Tests
{
    /// <summary>The jobs of the start: start and end, client status, GUI requests with no device.</summary>
    public class StartAndRequestsTests
    {
        [Fact]
        public void StartsLogsAndEndsWithCodeZeroWhenInputEnds()
        {
            using var run = new ProgramRun();
            // End is expected to give the exit code, which must be zero when the run is ended
            // without any request.
            Assert.Equal(0, run.End());
            // The log file is written encrypted (Utils.Cypher), so only its presence is checked.
            string log = Directory.GetFiles(Path.Combine(run.DataFolder, "LocalCache"), "worker_*.log").Single();
            // A non-zero length shows the run wrote to its log; the content is not read.
            Assert.NotEqual(0, new FileInfo(log).Length);
        }

        [Fact]
        public void ClientGetsStatusOnRequestAndOnChange()
        {
            using var run = new ProgramRun();
            using var client = new SdkClient();

            // Text that is not JSON goes first, and the next request must still be answered, so a
            // bad message may not break the client's connection.
            client.Send("not a message");
            client.Send("{\"Type\":\"GetMiddlewareStatusMessage\"}");
            var middleware = JObject.Parse(client.Receive(m => m.Contains("MiddlewareStatusMessage")));
            // No mock run has been started yet, so the middleware reports IDLE.
            Assert.Equal("IDLE", (string)middleware["Status"]);

            client.Send("{\"Type\":\"GetDevicesStatusMessage\"}");
            Assert.Contains("\"Type\":\"DevicesStatusMessage\"", client.Receive(m => m.Contains("DevicesStatusMessage")));

            // The client asks for nothing here; the RUNNING status it receives next has to be
            // pushed because the status changed.
            run.Reply("{\"Command\":\"TEST_MODE\",\"TestCommand\":\"TestStartMockRun\"}");
            var pushed = JObject.Parse(client.Receive(m => m.Contains("MiddlewareStatusMessage")));
            Assert.Equal("RUNNING", (string)pushed["Status"]);

            // A second client connects: each message of the first is still read, and the answers
            // go to the newest client.
            run.Send("{\"Command\":\"GetError\"}");
            using var second = new SdkClient();
            // Waiting for this log line makes sure the second connection is registered before the
            // first client sends; otherwise the answers could still go to the first client.
            run.WaitFor(l => l.Contains("Client sdk connected"));
            // Two rounds show that every answer goes to the second client, not just the first one
            // after it connects.
            for (int i = 0; i < 2; i++)
            {
                client.Send("{\"Type\":\"GetDevicesStatusMessage\"}");
                second.Receive(m => m.Contains("DevicesStatusMessage"));
            }
        }

        [Fact]
        public void StatusIsPushedToTheGuiOnlyWhenItChanges()
        {
            using var run = new ProgramRun();
            run.Send("{\"Command\":\"AppVersion\",\"Value\":\"2.0.1\"}");
            run.Message("Status");
            run.Send("{\"Command\":\"AppVersion\",\"Value\":\"2.0.1\"}");
            // Counts the lines seen so far, so that only the lines after the repeated version are
            // searched.
            int before = run.Seen.Count;
            // The answer to GetError comes after the repeated AppVersion has been handled, so a
            // missing GUI message at this point means that no status was pushed.
            run.Reply("{\"Command\":\"GetError\"}");
            Assert.DoesNotContain(run.Seen.Skip(before), l => l.StartsWith("@GUI message"));
            // A different version changes the status, and a new Status message must follow.
            run.Send("{\"Command\":\"AppVersion\",\"Value\":\"2.0.2\"}");
            run.Message("Status");
        }

        [Fact]
        public void GuiRequestsWithoutDeviceAnswerAsTheCodeSays()
        {
            using var run = new ProgramRun();

            // With no device, the error text is empty and the status is OK.
            Assert.Equal("{\"Status\":\"OK\",\"Error\":\"\"}", run.Reply("{\"Command\":\"GetError\"}"));

            run.Send("{\"Command\":\"AppVersion\",\"Value\":\"2.0.1\"}");
            Assert.Contains("IDLE", run.Message("Status"));

            Assert.Equal("{\"Status\":\"OK\"}", run.Reply("{\"Command\":\"TEST_MODE\",\"TestCommand\":\"TestStartMockRun\"}"));
            Assert.Contains("RUNNING", run.Message("Status"));
            Assert.Equal("{\"Status\":\"OK\"}", run.Reply("{\"Command\":\"TEST_MODE\",\"TestCommand\":\"TestStopMockRun\"}"));
            Assert.Contains("IDLE", run.Message("Status"));
            Assert.Equal("{\"Status\":\"OK\"}", run.Reply("{\"Command\":\"TEST_MODE\",\"TestCommand\":\"TestStartMockRun\"}"));
            // ResetStatusToIDLE brings a running mock back to IDLE without a stop command.
            Assert.Equal("{\"Status\":\"OK\"}", run.Reply("{\"Command\":\"ResetStatusToIDLE\"}"));
            Assert.Contains("IDLE", run.Message("Status"));
            Assert.Equal("{\"Status\":\"OK\"}", run.Reply("{\"Command\":\"FinishTextureStatus\"}"));

            // A request without its key, without a command or with a wrong password.
            Assert.Equal("{\"Status\":\"FAIL\"}", run.Reply("{\"Command\":\"SendDebugUpdate\"}"));
            Assert.Equal("{\"Status\":\"OK\"}", run.Reply("{\"Command\":\"TEST_MODE\",\"TestCommand\":\"TestStartMockRun\"}"));
            // Neither a message with no command nor a DISCONNECTED with a wrong password may
            // change the RUNNING status; the GUI lines after before are checked to be absent.
            run.Send("{\"Value\":true}");
            run.Send("{\"password\":\"wrong\",\"command\":\"DISCONNECTED\"}");
            int before = run.Seen.Count;
            Assert.Equal("{\"Status\":\"OK\",\"Error\":\"\"}", run.Reply("{\"Command\":\"GetError\"}"));
            Assert.DoesNotContain(run.Seen.Skip(before), l => l.StartsWith("@GUI message"));
            // With the right password, DISCONNECTED ends the mock run and IDLE is pushed.
            run.Send("{\"password\":\"" + ProgramRun.Password + "\",\"command\":\"DISCONNECTED\"}");
            Assert.Contains("IDLE", run.Message("Status"));

            // The connection check with no dongle gives up after its retries.
            run.Send(ProgramRun.Gui("CheckAllConnections"));
            // GetError is answered only after the check has given up, and its error text stays
            // empty.
            Assert.Equal("{\"Status\":\"OK\",\"Error\":\"\"}", run.Reply("{\"Command\":\"GetError\"}"));
        }
    }
}
