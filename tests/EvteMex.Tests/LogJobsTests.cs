/*
 * Checks logging both through a running program and through Logger directly. It covers which
 * levels reach the console and the log file, how many old log files survive start-up, zipping the
 * logs, how the debug switches turn encryption off and send lines to the GUI, and the raw-data
 * logs of sessions. Log files live in the run's LocalCache folder and are written about once a
 * second, so file checks go through Eventually, which polls until the content appears. The last
 * test runs the logger inside the test process, with its data folder taken from an environment
 * variable.
 */
using System.IO.Compression;
using System.Text;
using Windows.Storage;
using Xunit;
using ZenmeTec;
using static EvteMex.Tests.ProgramRun;

namespace EvteMex.Tests
{
    /// <summary>The log jobs through the program, and the log rules they rest on.</summary>
    public class LogJobsTests
    {
        /// <summary>
        /// Builds the extra JSON fields of a RefreshClient or StartPerch GUI request. Only
        /// encryption and the logger vary; the other debug switches are fixed.
        /// </summary>
        static string Switches(bool disableEncryption, bool enableLogger) =>
            ",\"radioDebug\":true,\"uiTrackingDebug\":false,\"algoDebug\":true,\"dataProtocolDebug\":false,\"blesDebug\":false," +
            "\"calibrationDebug\":false,\"rawSensorDataDebug\":false,\"sensorOnMaskDebug\":false," +
            "\"disableEncryption\":" + (disableEncryption ? "true" : "false") + ",\"enableLogger\":" + (enableLogger ? "true" : "false");

        /// <summary>
        /// Exactly one plain-text log must exist; Single throws otherwise, and Eventually treats
        /// that as not ready yet.
        /// </summary>
        static string PlainLog(string cache) => File.ReadAllText(Directory.GetFiles(cache, "worker_*.plain.log").Single());

        /// <summary>What get returns once it returns non-null without throwing (the logger writes about once a second).</summary>
        static T Eventually<T>(Func<T> get) where T : class
        {
            // Eventually polls for ten seconds in all. An exception inside that window only means
            // not ready yet.
            var until = DateTime.UtcNow.AddSeconds(10);
            while (true)
            {
                try
                {
                    T value = get();
                    if (value != null) return value;
                }
                catch (Exception) when (DateTime.UtcNow < until) { }
                // A null at or after the deadline ends in TimeoutException.
                if (DateTime.UtcNow >= until) throw new TimeoutException();
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Counts occurrences by splitting: "a-b-c" split on "-" gives three parts, which means two
        /// occurrences.
        /// </summary>
        static int Count(string text, string part) => text.Split(part).Length - 1;

        [Fact]
        public void ChangeLogTypeSetsWhatReachesTheConsoleAndTheLogFile()
        {
            using var run = new ProgramRun();
            // The log file in plain text (a debug switch), so that the test can read it.
            run.Send(Gui("RefreshClient", Switches(true, false)));
            // StartPerch logs one VERBOSE line and one DEBUG line, and the explorer request for a
            // missing path logs a WARNING. Together they cover the three levels.
            const string Verbose = "[VERBOSE] [RECEIVED_FROM_CLIENT]  - command StartPerch received";
            const string Debug = "[DEBUG]   Received command StartPerch";
            const string Warning = "[WARNING] Couldn't open load dir";
            string explorer = Gui("OPEN_SYSTEM_EXPLORER", ",\"TEXTURE_EXPLORER_PATH\":\"/nowhere\"");

            // At level 0 both the VERBOSE line and the DEBUG line appear.
            run.Reply("{\"Command\":\"ChangeLogType\",\"Value\":0}");
            run.Send(Gui("StartPerch"));
            run.WaitFor(l => l.EndsWith(Verbose));
            run.WaitFor(l => l.EndsWith(Debug));

            // MINIMAL: the warning shows, the DEBUG line logged before it does not.
            run.Reply("{\"Command\":\"ChangeLogType\",\"Value\":1}");
            run.Send(explorer);
            run.WaitFor(l => l.EndsWith(Warning));
            Assert.DoesNotContain(run.Seen, l => l.Contains("Received command OPEN_SYSTEM_EXPLORER"));

            // DEBUG: the DEBUG line shows, the VERBOSE line logged before it does not.
            run.Reply("{\"Command\":\"ChangeLogType\",\"Value\":2}");
            run.Send(Gui("StartPerch"));
            run.WaitFor(l => l.EndsWith(Debug));
            // Only the VERBOSE line from the first StartPerch exists; this one added none.
            Assert.Single(run.Seen, l => l.EndsWith(Verbose));

            // Any other value is MINIMAL.
            run.Reply("{\"Command\":\"ChangeLogType\",\"Value\":7}");
            run.Send(explorer);
            run.WaitFor(l => l.EndsWith(Warning));
            Assert.DoesNotContain(run.Seen, l => l.Contains("Received command OPEN_SYSTEM_EXPLORER"));

            string cache = Path.Combine(run.DataFolder, "LocalCache");
            // Waiting for both warnings makes sure everything logged before them has been written.
            // The file must then match the console: one VERBOSE line, two DEBUG lines and nothing
            // from the MINIMAL phases.
            string log = Eventually(() => { string text = PlainLog(cache); return Count(text, Warning) == 2 ? text : null; });
            Assert.Equal(1, Count(log, Verbose));
            Assert.Equal(2, Count(log, Debug));
            Assert.Equal(0, Count(log, "Received command OPEN_SYSTEM_EXPLORER"));

            // What is logged right before the end still reaches the file.
            run.Reply("{\"Command\":\"ChangeLogType\",\"Value\":2}");
            run.Send(Gui("StartPerch"));
            run.WaitFor(l => l.EndsWith(Debug));
            // End stops the program and must return exit code 0. The third DEBUG line, logged just
            // before, must still be in the file, so stopping writes out pending lines.
            Assert.Equal(0, run.End());
            Assert.Equal(3, Count(PlainLog(cache), Debug));
        }

        [Fact]
        public void StartKeepsTheFourNewestLogFiles()
        {
            // The setup runs before the program starts and creates six old logs with rising write
            // times. Start-up keeps the four newest, old2 to old5.
            using var run = new ProgramRun(folder =>
            {
                string cacheFolder = Directory.CreateDirectory(Path.Combine(folder, "LocalCache")).FullName;
                for (int i = 0; i < 6; i++)
                {
                    File.WriteAllText(Path.Combine(cacheFolder, "worker_old" + i + ".log"), "");
                    // Spaces the write times so that their order by time is the order of i.
                    Thread.Sleep(20);
                }
            });
            string cache = Path.Combine(run.DataFolder, "LocalCache");
            Assert.Equal(new[] { "worker_old2.log", "worker_old3.log", "worker_old4.log", "worker_old5.log" },
                Directory.GetFiles(cache, "worker_old*.log").Select(Path.GetFileName).Order());
        }

        [Fact]
        public void ZipFileCreateArchivesTheLogsInTheLocalCacheFolder()
        {
            using var run = new ProgramRun();
            string cache = Path.Combine(run.DataFolder, "LocalCache");
            string old = Path.Combine(cache, "LogFiles_20200101_T000000.zip");
            ZipFile.Open(old, ZipArchiveMode.Create).Dispose();
            // Waits until the program's current log exists; it is the only file the archive may
            // hold.
            string log = Eventually(() => Directory.GetFiles(cache, "worker_*.log").SingleOrDefault());

            Assert.Equal("{\"Status\":\"OK\"}", run.Reply("{\"Command\":\"ZipFileCreate\",\"Value\":true}"));
            // Only the newest archive is kept.
            string[] entries = Eventually(() =>
            {
                // Picks the one new archive. While it is missing or still being written, Single or
                // OpenRead throws and Eventually retries.
                using var zip = ZipFile.OpenRead(Directory.GetFiles(cache, "*.zip").Single(f => f != old));
                return zip.Entries.Select(e => e.Name).ToArray();
            });
            // The archive holds only the current log, stored by file name alone.
            Assert.Equal(new[] { Path.GetFileName(log) }, entries);
            Assert.False(File.Exists(old));
        }

        [Fact]
        public void DebugSwitchesTurnEncryptionOffAndHandTheLogToTheGui()
        {
            using var run = new ProgramRun();
            string cache = Path.Combine(run.DataFolder, "LocalCache");
            const string On = "encryption off True, logger on True";
            const string Off = "encryption off False, logger on False";

            run.Send(Gui("StartPerch", Switches(true, true)));
            // With encryption off and the logger on, the switch state goes to the GUI as a Log
            // message and into the plain log file.
            Assert.Contains(On, run.Message("Log"));
            Eventually(() => PlainLog(cache).Contains(On) ? "" : null);
            // The pattern T??????.log leaves out the .plain.log file, so this is the encrypted
            // log.
            string encrypted = Directory.GetFiles(cache, "worker_*T??????.log").Single();
            long length = new FileInfo(encrypted).Length;

            // Switched back: the encrypted file goes on and the GUI gets no more lines.
            run.Send(Gui("StartPerch", Switches(false, false)));
            // Growth of the encrypted file shows that the second StartPerch was handled and logged
            // there.
            Eventually(() => new FileInfo(encrypted).Length > length ? "" : null);
            // A request that gets a reply lets the switch-off line be handled before the
            // GUI-message check.
            run.Reply("{\"Command\":\"GetError\"}");
            Assert.DoesNotContain(run.Seen, l => l.StartsWith("@GUI message") && l.Contains(Off));
            // Once encryption is back on, the plain file receives no more lines.
            Assert.DoesNotContain(Off, PlainLog(cache));
        }

        [Fact]
        public void RawSamplesAreLoggedDuringASessionOnlyWhileActivated()
        {
            string[] lines;
            string device = "\"" + ConnectJobsTests.A + "\"";
            // Connected and Status come from SessionJobsTests; they start a run with the given
            // device connected and wait for a status text.
            using (var run = SessionJobsTests.Connected(device))
            {
                string folder = Path.Combine(run.DataFolder, "LocalCache", "Raw_Tracking");
                // Runs one short session: start, let samples flow for 300 ms, stop, and wait for
                // IDLE so the session is over before any file is read.
                void Session()
                {
                    run.Reply("{\"Command\":\"Start\"}");
                    SessionJobsTests.Status(run, "RUNNING");
                    Thread.Sleep(300);
                    run.Send(Gui("stop"));
                    SessionJobsTests.Status(run, "IDLE");
                }

                run.Reply("{\"Command\":\"ActivateRawDataLog\",\"Value\":true}");
                Session();
                // Device A is the left hand; local packs carry closures and sensing values.
                lines = File.ReadAllLines(Directory.GetFiles(folder, "Tracking_*_RawDataLocal.log").Single());
                Assert.StartsWith("HandSide:Timestamp:IndexClosure:", lines[0]);
                // The file holds a header and more than one sample line, and every sample is
                // tagged with the left hand.
                Assert.True(lines.Length > 2);
                Assert.All(lines.Skip(1), l => Assert.StartsWith("left:", l));

                run.Reply("{\"Command\":\"ActivateRawDataLog\",\"Value\":false}");
                // Gives the switch-off time to take effect before the next session starts.
                Thread.Sleep(1000);
                Session();
                // No new file appears: the folder still holds only the first session's log.
                Assert.Single(Directory.GetFiles(folder));
            }

            // With sensor-on-mask in the remote mode the analog samples go to their own log.
            using var mask = SessionJobsTests.Connected(device, "EVTEMEX_SIM_SENSOR_ON_MASK=01");
            mask.Reply("{\"Command\":\"SetTrackingAlgoMode\",\"AlgoMode\":1}");
            mask.Reply("{\"Command\":\"ActivateSensorOnMask\",\"Value\":true}");
            mask.Reply("{\"Command\":\"ActivateRawDataLog\",\"Value\":true}");
            mask.Reply("{\"Command\":\"Start\"}");
            SessionJobsTests.Status(mask, "RUNNING");
            string analog = Path.Combine(mask.DataFolder, "LocalCache", "Raw_Analog");
            // Waits for an analog log with a header and at least two samples. Files with fewer
            // lines are ignored, so a file that was just created is not read too early.
            lines = Eventually(() => Directory.GetFiles(analog, "AnalogSensors_*_RawData.log").Select(File.ReadAllLines).SingleOrDefault(l => l.Length > 2));
            Assert.StartsWith("HandSide:Timestamp:BscNr:IndexNTCTemperatureRaw:", lines[0]);
            Assert.StartsWith("left:", lines[1]);
        }

        [Fact]
        public void RawSamplesAreLoggedWhenActivatedDuringASession()
        {
            using var run = SessionJobsTests.Connected("\"" + ConnectJobsTests.A + "\"");
            run.Reply("{\"Command\":\"Start\"}");
            SessionJobsTests.Status(run, "RUNNING");
            // Logging is switched on while the session is RUNNING, and the local raw log appears
            // without a restart.
            run.Reply("{\"Command\":\"ActivateRawDataLog\",\"Value\":true}");
            string folder = Path.Combine(run.DataFolder, "LocalCache", "Raw_Tracking");
            // The same length filter as above keeps a file that was just created from being read
            // too early.
            string[] lines = Eventually(() => Directory.GetFiles(folder, "Tracking_*_RawDataLocal.log").Select(File.ReadAllLines).SingleOrDefault(l => l.Length > 2));
            Assert.StartsWith("HandSide:Timestamp:IndexClosure:", lines[0]);
            Assert.StartsWith("left:", lines[1]);
        }

        /// <summary>Logger's own raw-data log code, which a session reaches; the header and each line have the same columns.</summary>
        [Fact]
        public async Task RawDataLogsGoToTheirFoldersWithTheHeaderAndLineLayout()
        {
            // An existing data-folder setting is kept. Otherwise a temporary folder is created and
            // remembered, so it can be deleted at the end.
            string created = null;
            if (Environment.GetEnvironmentVariable("EVTEMEX_DATA") == null)
                Environment.SetEnvironmentVariable("EVTEMEX_DATA", created = Directory.CreateTempSubdirectory("evtemex-").FullName);
            await Logger.Initialize();
            // The cache path comes from ApplicationData after Initialize has run.
            string cache = ApplicationData.Current.LocalCacheFolder.Path;
            // Each log must be the only file matching its pattern in its folder.
            string[] Lines(string folder, string pattern) => File.ReadAllLines(Directory.GetFiles(Path.Combine(cache, folder), pattern).Single());

            // Local packs: four closure bytes with two sensing bytes each; the wrist sends its IMU temperature.
            Logger.SetRawDataLogPath(TRACKING_ALGO_MODE.GLOVE_BASED, TRACK_DATA_SELECTION.DATA_RANGE);
            Logger.LogLocalRawData(new byte[] { 0, 0, 0, 255, 50, 0, 0, 60, 0, 51, 70, 0, 102, 0, 1 }, true, TRACK_DATA_SELECTION.DATA_RANGE);
            string[] local = Lines("Raw_Tracking", "Tracking_*_RawDataLocal.log");
            string[] header = local[0].Split(':'), line = local[1].Split(':');
            Assert.Equal(2, local.Length);
            Assert.Equal("IndexTOFRange(mm)", header[3]);
            Assert.Equal(header.Length, line.Length);
            // The true argument gives the right hand; the remote call below passes false and gets
            // left.
            Assert.Equal("right", line[0]);
            // These are the columns after the hand side and the timestamp. The header has as many
            // columns, so a column added to one must be added to the other.
            Assert.Equal(new[] { "100", "50", "0", "60", "20", "70", "40", "25.04" }, line.Skip(2));

            Logger.SetRawDataLogPath(TRACKING_ALGO_MODE.remote, TRACK_DATA_SELECTION.DATA_RANGE);
            var sensor = new TrackingData { accelX = 1, accelY = 2, accelZ = 3, gyroX = 4, gyroY = 5, gyroZ = 6, TOF = 7 };
            Logger.LogRawData(sensor, sensor, sensor, sensor, 1250, 3, false);
            string[] remote = Lines("Raw_Tracking", "Tracking_*_RawData.log");
            Assert.Equal(remote[0].Split(':').Length, remote[1].Split(':').Length);
            // The four sensor records are written as four groups of seven values, after the hand
            // side and the two numbers passed in.
            Assert.Equal("left:1250:3:" + string.Join(":", Enumerable.Repeat("1:2:3:4:5:6:7", 4)), remote[1]);

            Logger.SetAnalogSensorsRawDataLogPath();
            var analog = new AnalogicSensorsData { NTCTemperatureRaw = 1, NTCTemperatureConverted = 2, ForceSensingRaw = 3, ForceSensingConverted = 4 };
            Logger.LogAnalogSensorsData(analog, analog, analog, 1250, 0, true);
            string[] sensors = Lines("Raw_Analog", "AnalogSensors_*_RawData.log");
            Assert.Equal(sensors[0].Split(':').Length, sensors[1].Split(':').Length);
            // Each of the three analog records is written as its four values in field order, after
            // the hand side and the two numbers passed in.
            Assert.Equal("right:1250:0:1:2:3:4:1:2:3:4:1:2:3:4", sensors[1]);
            // Deletes the folder only if this test created it.
            if (created != null) Directory.Delete(created, true);
        }
    }
}
