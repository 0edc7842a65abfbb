/*
 * Buffers log lines from any thread in one StringBuilder, filtered by LOG_PRIORITY and echoed to
 * the console. A low-priority thread flushes the buffer to a timestamped file about once a second.
 * Initialize has to run first: it fixes the cache folder, prunes older .log files, builds the log
 * file path and creates the Raw_Tracking and Raw_Analog folders. Raw tracking and analog sensor
 * samples do not use the buffer. They are appended directly to files whose header lines are
 * written by SetRawDataLogPath and SetAnalogSensorsRawDataLogPath. Setting CreateZipFile makes the
 * next flush pack every .log file into one archive.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using ZenmeTec;
using Windows.Storage;
using static ZenmeTec.Utils;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

namespace EvteMex
{
    public class Logger
    {
        /// <summary>
        /// All writers and Flush lock on this buffer, so a line appended between Flush's ToString
        /// and Clear cannot be lost.
        /// </summary>
        private static readonly StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Set by StopLogThread. The log thread tests it once per pass.
        /// </summary>
        private static bool stop = false;
        public static LOG_TYPE LOG_PRIORITY = LOG_TYPE.DEBUG;
        private const string logFileName = "worker";
        private static Thread logThread;
        static StorageFolder storageFolder;

        private static StorageFolder rawDataFolder;
        private static StorageFolder rawSensorOnMaskData;

        /// <summary>
        /// Set only by Initialize, so Initialize must complete before the first non-empty flush.
        /// </summary>
        private static string logFile;
        /// <summary>
        /// Set by callers and read by Flush on the log thread. It is cleared only after ArchiveLogs
        /// has finished.
        /// </summary>
        public static bool CreateZipFile = false;
        /// <summary>
        /// The GUI's debug switches (Program.sendDebugSamples): the log is written in plain text to
        /// its own file beside the encrypted one, and the flushed lines are handed on to SendLog.
        /// </summary>
        public static bool DisableEncryption;
        public static bool EnableLogger;
        public static void StartLogThread()
        {
            stop = false;
            logThread = new Thread(writeLogToDisk);
            logThread.Start();
            // The priority is lowered only after Start, so the thread may briefly run at normal
            // priority.
            logThread.Priority = ThreadPriority.Lowest;
        }
        public static void StopLogThread()
        {
            // Returns at once if the thread was never started. Otherwise it blocks until
            // writeLogToDisk has done its final flush.
            if (logThread == null)
            {
                return;
            }
            stop = true;
            logThread.Join();
        }

        public static async Task Initialize()
        {
            // Removes a folder under the user's Personal folder by calling
            // FileManagement.DeleteDirectory.
            FileManagement.DeleteDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\QUATELIN\");


            storageFolder = ApplicationData.Current.LocalCacheFolder;
            // Keeps the four newest .log files by creation time and deletes the rest: with seven
            // files present, the three oldest are removed. The file created by this run is added
            // later.
            new DirectoryInfo(storageFolder.Path)
                .EnumerateFiles("*.log")
                .OrderByDescending(f => f.CreationTime)
                .Skip(4)
                .ToList()
                .ForEach(f => f.Delete());


            // Each Initialize gets its own file, named with the start time to the second.
            logFile = Path.Combine(storageFolder.Path, $"{logFileName}_{DateTime.Now.ToString("yyyyMMdd_THHmmss")}.log");

            // OpenIfExists reuses these folders from earlier runs instead of failing.
            rawDataFolder = await ApplicationData.Current.LocalCacheFolder.CreateFolderAsync("Raw_Tracking", CreationCollisionOption.OpenIfExists);
            rawSensorOnMaskData = await ApplicationData.Current.LocalCacheFolder.CreateFolderAsync("Raw_Analog", CreationCollisionOption.OpenIfExists);
        }

        public static void SetLogLevel(LOG_TYPE type)
        {
            LOG_PRIORITY = type;
        }

        public static void Verbose(string message)
        {
            LogFormatted(message, LOG_TYPE.VERBOSE);
        }
        public static void Debug(string message)
        {
            LogFormatted(message, LOG_TYPE.DEBUG);
        }

        

        public static void Error(string message)
        {
            LogFormatted(message, LOG_TYPE.ERROR);
        }

        /// <summary>
        /// Logged at MINIMAL, so warnings show at the default DEBUG priority and also when the GUI
        /// selects MINIMAL. LogLevelTag has no tag for MINIMAL, so the tag is part of the message.
        /// </summary>
        public static void Warning(string message)
        {
            LogFormatted("[WARNING] " + message, LOG_TYPE.MINIMAL);
        }

        /// <summary>
        /// Commands received from the GUI, logged at DEBUG.
        /// </summary>
        public static void LogRawCommand(string message)
        {
            LogFormatted(message, LOG_TYPE.DEBUG);
        }

        /// <summary>
        /// Log lines for Program.LogFromLogger.
        /// </summary>
        public static event Action<string> SendLog;

        /// <summary>
        /// True when the tracking algorithm mode is local_pc_algo.
        /// </summary>
        public static bool _isOfflineAlgoActive;

        public static void LogFormatted(string message, LOG_TYPE logType)
        {
            // A message is kept only when its LOG_TYPE value is at or below LOG_PRIORITY in the
            // enum's order.
            if (logType > LOG_PRIORITY)
            {
                return;
            }
            // Timestamp, then level tag, then text. Types without a case in LogLevelTag, such as
            // MINIMAL, get no tag.
            var logMsg = GetTimestampLog() + LogLevelTag(logType) + message;
            Console.WriteLine(logMsg);
            lock (sb)
            {
                sb.AppendLine(logMsg);
            }
        }

        public static void LogRequest(string tag, byte[] request, LOG_TYPE level = LOG_TYPE.DEBUG)
        {
            // Two lines at the same level: the tag, then the bytes rendered by logHexPack.
            LogFormatted("[REQ]     " + tag, level);
            LogFormatted("[PACK]    " + logHexPack(request), level);
        }
        public static void LogResponse(string tag, byte[] response, LOG_TYPE level = LOG_TYPE.DEBUG)
        {
            LogFormatted("[RES]     " + tag, level);
            LogFormatted("[PACK]    " + logHexPack(response), level);
        }

        /// <summary>
        /// Same filter and buffering as LogFormatted, but without a timestamp or tag.
        /// </summary>
        public static void Log(string message, LOG_TYPE logType)
        {
            if (logType > LOG_PRIORITY)
            {
                return;
            }
            Console.WriteLine(message);
            lock (sb)
            {
                sb.AppendLine(message);
            }
        }

        public static void LogErrorResponse(string tag, ZenmeTecResponse message)
        {
            // Each check runs on its own, so one response can produce several error lines.
            if (message.InvalidChecksum)
            {
                Error(tag + " Invalid Checksum!");
            }
            if (message.InvalidPackIdIntegrity)
            {
                Error(tag + " Invalid Pack Id Integrity!");
            }
            if (message.InvalidPayloadSize)
            {
                Error(string.Format("{0} Invalid payload size (expected {1} bytes, actual {2})!", tag, message.ExpectedPayloadSize, message.DataPack.Length));
            }
            if (message.StatusCode != 0)
            {
                // A nonzero StatusCode is logged after the tag, e.g. "TAG - 5".
                Error(string.Format("{0} - {1}", tag, message.StatusCode));
            }
        }

        public static void LogRawVerbose(string message)
        {
            LogRaw(message, LOG_TYPE.VERBOSE);
        }
        public static void LogRawDebug(string message)
        {
            LogRaw(message, LOG_TYPE.DEBUG);
        }
        public static void LogRawError(string message)
        {
            LogRaw(message, LOG_TYPE.ERROR);
        }
        /// <summary>
        /// No newline is appended, so callers supply their own line breaks.
        /// </summary>
        public static void LogRaw(string message, LOG_TYPE logType)
        {
            if (logType > LOG_PRIORITY)
            {
                return;
            }
            Console.Write(message);
            lock (sb)
            {
                sb.Append(message);
            }
        }
        /// <summary>
        /// Two uppercase hex digits per byte, each followed by a space: {0x0A, 0xFF} gives "0A FF
        /// ". An empty array gives "".
        /// </summary>
        public static string FormatHex(byte[] msg)
        {
            var s = new StringBuilder();
            foreach (var b in msg)
            {
                s.Append(b.ToString("X2"));
                s.Append(" ");
            }
            return s.ToString();
        }
        /// <summary>
        /// A tab follows every value, including the last one.
        /// </summary>
        public static string FormatIntList(int[] msg)
        {
            var s = new StringBuilder();
            foreach (var b in msg)
            {
                s.Append(b.ToString() + "\t");
            }
            return s.ToString();
        }

        private static string LogLevelTag(LOG_TYPE type)
        {
            switch (type)
            {
                case LOG_TYPE.DEBUG: return "[DEBUG]   ";
                case LOG_TYPE.VERBOSE: return "[VERBOSE] ";
                case LOG_TYPE.ERROR: return "[ERROR]   ";
                default: return "";

            }
        }

        /////////LOG RAW DATA TRACKING MEASURES////////////
        private static string _pathFileTDLog;
        private static string _pathFileTDLog_AnalogSensors;



        /// <summary>
        /// Each call starts a new file with a fresh header. The selection fixes the per-finger
        /// measure name, and unknown selections fall back to TOFRange(mm).
        /// </summary>
        public static void SetRawDataLogPath(TRACKING_ALGO_MODE trackingAlgoMode, TRACK_DATA_SELECTION trackSelectionType)
        {

            string trackingMeasureName = "";
            switch ((int)trackSelectionType)
            {
                case (int)TRACK_DATA_SELECTION.DATA_IMU_TEMPERATURE: trackingMeasureName = "ImuTemperature"; break;
                case (int)TRACK_DATA_SELECTION.DATA_RANGE: trackingMeasureName = "TOFRange(mm)"; break;
                case (int)TRACK_DATA_SELECTION.DATA_TEMP_RAW: trackingMeasureName = "TemperatureSensorRaw"; break;
                case (int)TRACK_DATA_SELECTION.DATA_FSAR_RAW: trackingMeasureName = "FsarRaw"; break;
                default: trackingMeasureName = "TOFRange(mm)"; break;

            }
            string addLog_name = "";
            if (trackingAlgoMode == TRACKING_ALGO_MODE.GLOVE_BASED)
            {
                addLog_name = "RawDataLocal.log";
            }
            else
            {
                addLog_name = "RawData.log";
            }
            // rawDataFolder is set by Initialize. The file name holds the start time and marks
            // GLOVE_BASED mode with "Local".
            _pathFileTDLog = Path.Combine(rawDataFolder.Path, "Tracking_" + DateTime.Now.ToString("yyyyMMddTHHmmss") + "_" + addLog_name);
            if (trackingAlgoMode == TRACKING_ALGO_MODE.GLOVE_BASED)
            {
                // With DATA_FSAR_RAW the header reads "...:IndexClosure:IndexFsarRaw:...". The
                // wrist column is always ImuTemperature, matching how LogLocalRawData decodes the
                // fourth sensor.
                File.AppendAllText(_pathFileTDLog, "HandSide:Timestamp:IndexClosure:Index" + trackingMeasureName + ":ThumbClosure:Thumb" + trackingMeasureName + ":MiddleClosure:Middle" + trackingMeasureName + ":WristClosure:Wrist" + "ImuTemperature" + "\n");
            }
            else
            {
                File.AppendAllText(_pathFileTDLog, "HandSide:Timestamp:BscNr:IndexAccelX:IndexAccelY:IndexAccelZ:IndexGyroX:IndexGyroY:IndexGyroZ:IndexToFDistance:ThumbAccelX:ThumbAccelY:ThumbAccelZ:ThumbGyroX:ThumbGyroY:ThumbGyroZ:ThumbToFDistance:MiddleAccelX:MiddleAccelY:MiddleAccelZ:MiddleGyroX:MiddleGyroY:MiddleGyroZ:MiddleToFDistance:WristAccelX:WristAccelY:WristAccelZ:WristGyroX:WristGyroY:WristGyroZ:WristToFDistance\n");
            }
        }


        /// <summary>
        /// Starts a new analog sensor file in Raw_Analog, with columns for three fingers.
        /// </summary>
        public static void SetAnalogSensorsRawDataLogPath()
        {



            string addLog_name = "";
            addLog_name = "RawData.log";

            _pathFileTDLog_AnalogSensors = Path.Combine(rawSensorOnMaskData.Path, "AnalogSensors_" + DateTime.Now.ToString("yyyyMMddTHHmmss") + "_" + addLog_name);

            File.AppendAllText(_pathFileTDLog_AnalogSensors,
                        "HandSide:Timestamp:BscNr:IndexNTCTemperatureRaw:IndexNTCTemperatureConverted:IndexForceSensingRaw:IndexForceSensingConverted:ThumbNTCTemperatureRaw:ThumbNTCTemperatureConverted:ThumbForceSensingRaw:ThumbForceSensingConverted:MiddleNTCTemperatureRaw:MiddleNTCTemperatureConverted:MiddleForceSensingRaw:MiddleForceSensingConverted\n");

        }


        /// <summary>
        /// Writes to the file of the last SetRawDataLogPath, which StartDevice and ActivateRawDataLog
        /// (switched on during a session) call before the samples are logged.
        /// </summary>
        public static void LogRawData(TrackingData master, TrackingData slave_1, TrackingData slave_2, TrackingData slave_3, double TimeStamp, int Block, bool isRightHand)
        {
            // One line of hand, timestamp, block and the fields of the four sensors, separated by
            // colons.
            File.AppendAllText(_pathFileTDLog, FormatRawData(master, slave_1, slave_2, slave_3, TimeStamp, Block, isRightHand));
        }


        public static void LogAnalogSensorsData(AnalogicSensorsData master, AnalogicSensorsData slave_1, AnalogicSensorsData slave_2, double TimeStamp, int Block, bool isRightHand)
        {
                      
            // Goes to the file from the last SetAnalogSensorsRawDataLogPath call.
            File.AppendAllText(_pathFileTDLog_AnalogSensors, FormatData(master, slave_1, slave_2, TimeStamp, Block, isRightHand));
        }
        /// <summary>
        /// Each of the four sensors takes three bytes from offset 3: a closure byte at 3+3k and a
        /// 2-byte sensing value at 4+3k. The third sensor (k=2) therefore uses byte 9 and bytes
        /// 10–11. dataPack needs at least 15 bytes.
        /// </summary>
        public static void LogLocalRawData(byte[] dataPack, bool isRightHand, TRACK_DATA_SELECTION trackMeasure)
        {



            // The host clock in Unix milliseconds at logging time, not a value taken from the
            // pack.
            long timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds();


            TrackingDataLocal master = new TrackingDataLocal();
            TrackingDataLocal slave_1 = new TrackingDataLocal();
            TrackingDataLocal slave_2 = new TrackingDataLocal();
            TrackingDataLocal slave_3 = new TrackingDataLocal();

            byte masterClosure = dataPack[3];
            byte slave1Closure = dataPack[6];
            byte slave2Closure = dataPack[9];
            byte slave3Closure = dataPack[12];


            byte[] masterSensing = new byte[2];
            Array.Copy(dataPack, 4, masterSensing, 0, 2);
            byte[] slave1_Sensing = new byte[2];
            Array.Copy(dataPack, 7, slave1_Sensing, 0, 2);
            byte[] slave2_Sensing = new byte[2];
            Array.Copy(dataPack, 10, slave2_Sensing, 0, 2);
            byte[] slave3_Sensing = new byte[2];
            Array.Copy(dataPack, 13, slave3_Sensing, 0, 2);





            master.closure = ConvertLocalClosureValue(masterClosure);
            slave_1.closure = ConvertLocalClosureValue(slave1Closure);
            slave_2.closure = ConvertLocalClosureValue(slave2Closure);
            slave_3.closure = ConvertLocalClosureValue(slave3Closure);

            master.trackDataSelection = ConvertTrackDataSelection(masterSensing, trackMeasure);
            slave_1.trackDataSelection = ConvertTrackDataSelection(slave1_Sensing, trackMeasure);
            slave_2.trackDataSelection = ConvertTrackDataSelection(slave2_Sensing, trackMeasure);
            // The fourth sensor is always decoded as IMU temperature, whatever trackMeasure is.
            slave_3.trackDataSelection = ConvertTrackDataSelection(slave3_Sensing, TRACK_DATA_SELECTION.DATA_IMU_TEMPERATURE);

            // Written without a block number, in the column order of the GLOVE_BASED header.
            File.AppendAllText(_pathFileTDLog, FormatLocalRawData(master, slave_1, slave_2, slave_3, timestamp, isRightHand));

        }

        /// <summary>
        /// hand:timestamp, then the four sensors' fields.
        /// </summary>
        private static string FormatLocalRawData(TrackingDataLocal master, TrackingDataLocal slave_1, TrackingDataLocal slave_2, TrackingDataLocal slave_3, double TimeStamp, bool isRightHand)
        {
            var hand = isRightHand ? "right" : "left";

            var msg = master.getPackLog() + ":" + slave_1.getPackLog() + ":" + slave_2.getPackLog() + ":" + slave_3.getPackLog();
            return $"{hand}:{TimeStamp}:{msg}\n";

        }

        /// <summary>
        /// Produces the line that LogRawData appends, with the block number after the timestamp.
        /// </summary>
        public static string FormatRawData(TrackingData master, TrackingData slave_1, TrackingData slave_2, TrackingData slave_3, double TimeStamp, int Block, bool isRightHand)
        {
            var hand = isRightHand ? "right" : "left";

            var msg = master.getPackLog() + ":" + slave_1.getPackLog() + ":" + slave_2.getPackLog() + ":" + slave_3.getPackLog();
            return $"{hand}:{TimeStamp}:{Block}:{msg}\n";
        }

        /// <summary>
        /// Same layout as FormatRawData, but for the three analog sensors.
        /// </summary>
        public static string FormatData(AnalogicSensorsData master, AnalogicSensorsData slave_1, AnalogicSensorsData slave_2, double TimeStamp, int Block, bool isRightHand)
        {
            var hand = isRightHand ? "right" : "left";

            var msg = master.getPackLog() + ":" + slave_1.getPackLog() + ":" + slave_2.getPackLog();
            return $"{hand}:{TimeStamp}:{Block}:{msg}\n";
        }

        /////////////////////////////////////////////////////////
        ///////////FILE RELATED METHODS//////////////////////////

        private static void writeLogToDisk()
        {
            // Flushes, then sleeps one second, so a stop request is seen within about a second
            // plus the flush time.
            while (!stop)
            {                
                // This dedicated thread blocks on the async Flush instead of awaiting it.
                Flush().GetAwaiter().GetResult();

                Thread.Sleep(1000);
            }
            // What was logged since the last pass is written before StopLogThread's Join returns.
            Flush().GetAwaiter().GetResult();
        }

        private static async Task Flush()
        {
            try
            {
                string msg;
                // The buffer is taken and emptied under the lock, so other threads can keep
                // logging while the file is written outside the lock.
                lock (sb)
                {
                    msg = sb.ToString();
                    sb.Clear();
                }
                // An empty buffer skips both the file write and SendLog, but the archive request
                // is still handled.
                if (msg.Length > 0)
                {
                    // A separate plain file, so neither file mixes encrypted and plain text.
                    if (DisableEncryption)
                        File.AppendAllText(Path.ChangeExtension(logFile, "plain.log"), msg);
                    else
                        Cypher.AppendStringToFile(logFile, msg);
                    if (EnableLogger)
                        SendLog?.Invoke(msg);
                }

                if (CreateZipFile)
                {
                    await ArchiveLogs();
                    // If ArchiveLogs throws, the catch below runs and this flag stays true, so the
                    // next pass tries again.
                    CreateZipFile = false;
                }

            }
            catch (Exception e)
            {
                // Reported only to the console, so a logger failure is not added back into the
                // buffer it was flushing.
                Console.WriteLine("[ERROR]   Logger exception " + e.ToString());
            }
        }
        public static async Task ArchiveLogs()
        {
            // Generate name for logs archive
            string archiveName = $"LogFiles_{DateTime.Now.ToString("yyyyMMdd_THHmmss")}.zip";
            // The archive is placed in the log folder itself. Its .zip extension keeps it out of
            // the "*.log" search below.
            string archivePath = Path.Combine(storageFolder.Path, archiveName);

            // Delete previous archive
            DirectoryInfo logFolder = new DirectoryInfo(storageFolder.Path);
            foreach (var archiveFile in logFolder.GetFiles("*.zip"))
            {
                // Every other archive in the folder is deleted, so only the new one remains.
                if (archiveFile.FullName != archivePath) archiveFile.Delete();
            }

            // Create new archive
            

            using (ZipArchive archive = ZipFile.Open(archivePath, ZipArchiveMode.Create))
            {
                // Every .log file in the top folder, newest first, including the one in current
                // use. Raw_Tracking and Raw_Analog are not searched.
                var logFiles = new DirectoryInfo(storageFolder.Path)
                    .EnumerateFiles("*.log")
                    .OrderByDescending(f => f.CreationTime)
                    .ToList();
             
                foreach (var logFileInfo in logFiles)
                {
                    var logFilePath = logFileInfo.FullName;
                    using (FileStream sourceStream = new FileStream(logFilePath, FileMode.Open))
                    {
                        // Create a new entry in the archive for the current file
                        ZipArchiveEntry entry = archive.CreateEntry(logFileInfo.Name);

                        // Write the contents of the current file to the new entry in the archive
                        using (var entryStream = entry.Open())
                        {
                            await sourceStream.CopyToAsync(entryStream);
                        }
                    }
                }
            }
        }

    }
}
