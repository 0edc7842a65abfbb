/*
 * Runs a console host that connects a GUI client, reached over a Windows App Service connection,
 * to one or two bracelets reached through a dongle serial port. Each incoming App Service message
 * must carry the expected password. Its "command" value is then dispatched to handlers that scan,
 * connect, activate, calibrate, upload textures or change tracking settings, and most of these are
 * gated on the shared _statusDevices.status value. Texture uploads run through
 * ChooseRightTextUploadFlow, LoadTextures, SendTexture and SetSingleBitToZeroCurrentTexture, which
 * exchange config packs with the device through donglePort, with fixed pauses between steps. A
 * high-resolution timer drains a shared actuation queue to the dongle, while tracking packs
 * arriving on the port's MessageReceived event are routed to local or remote tracking handlers.
 * Running-sensor errors are counted per device, and a long enough run of them stops the device.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using HighResTimer;
using Newtonsoft.Json;
using ZenmeTec;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using Thread = System.Threading.Thread;
using System.IO;

namespace EvteMex
{

    partial class Program
    {
        // Running mode properties
        private RUNNING_MODE _runningMode;
        private RUNNING_MODE _trackingMode = RUNNING_MODE.TRACKED;
        /// <summary>
        /// Set by the ChangeDisableActuation command as the inverse of the received
        /// disableActuation flag, so true means actuation is allowed.
        /// </summary>
        private bool _enableActuation = true;

        private float TOF_ResetTime = 1f;
        /// <summary>
        /// The actuation timer is built with _timer_Interval and the tracking timer with
        /// _timer_Interval_Wired. ChangeAlgoTiming writes the received timing into the first in
        /// wireless mode and into the second otherwise.
        /// </summary>
        private float _timer_Interval = 30f;
        private float _timer_Interval_Wired = 10f;

        /// <summary>
        /// Created in the constructor: secondBracelet for the right hand and firstBracelet for the
        /// left. Handlers pick between them by comparing a pack's device id with
        /// firstBracelet.DeviceID.
        /// </summary>
        public static Bracelet secondBracelet;
        public static Bracelet firstBracelet;
        /// <summary>
        /// These three strings are overwritten from the VersionNr, SdkType and TrackType values of
        /// each OpenDongle command.
        /// </summary>
        public string SdkType = "";
        public string VersionNr = "";
        public string TrackType = "";

        /// <summary>
        /// Created in the constructor and shared by every method here to build request packs and
        /// parse dongle responses.
        /// </summary>
        private static ZenmeTecProtocol zenmeTecProtocol;
        
        public static Queue<string> algo_outputs_dx = new Queue<string>();
        public static Queue<string> algo_outputs_sx = new Queue<string> { };
        
        private bool sendDebug = false;
        /// <summary>
        /// Holds a copy of the last actuation packet written to the dongle. Each timer tick
        /// compares against it, and when the queue is empty it is reused as the candidate packet.
        /// </summary>
        private byte[] oldData = null;
        /// <summary>
        /// Set to true once the null packet has been written during calibration, so later
        /// calibration ticks return without writing.
        /// </summary>
        private bool lastPacketSent = false;
        /// <summary>
        /// Maps each tactile-library texture descriptor to its sample text, a comma-separated list
        /// of integers that SendTexture splits and parses. ReadFromLocalFileAsync replaces it with
        /// an empty dictionary before reading.
        /// </summary>
        private Dictionary<TextureJSON, string> textureInfos;
        private List<TextureJSON> jsonInfo;

        /// <summary>
        /// These are the custom-map counterparts of jsonInfo and textureInfos. For custom uploads,
        /// LoadTextures points textureInfos at textureCustomInfos, so successful custom entries are
        /// removed from this dictionary.
        /// </summary>
        private List<TextureJSON> jsonCustomInfo;
        private Dictionary<TextureJSON, string> textureCustomInfos;


        /// <summary>
        /// The actuation timer skips its work while this server is not Running, and local tracking
        /// sends composed packets through it only while a client is connected.
        /// </summary>
        public static CommandServer CommandServer;
        /// <summary>
        /// Created and configured by StartTimerBLE. The BLEScan command starts it in wireless mode,
        /// and BLEStopScan stops it.
        /// </summary>
        public static System.Timers.Timer BleScanTimer;

        public static AppServiceConnection conn;

        /// <summary>
        /// Rebuilt together with the actuation timer whenever ChangeAlgoTiming changes an interval.
        /// The rebuilt timer uses _timer_Interval_Wired.
        /// </summary>
        public static HighResolutionTimer _sendTrackingTimer = null;

        // texture upload information
        public static HighResolutionTimer _sendActuationsTimer = null;
        private const int SEND_MIN_TIME = 0;
        
        /// WRITE STATUS TAG -------------------
        private const string PACK_TAG = "[TEXTURE UPLOAD]";
        private const string PACK_TAG_STATUS = "[GET DEVICE STATUS]";
        private const string START_TAG = "StartTextureUpload";
        private const string DATA_TAG = "TextureDataUpload";
        private const string STOP_TAG = "StopTextureUpload";



        /// <summary>
        /// Set from the bipairing result after a wired BLEConnDev. While it is true, incoming
        /// GetDeviceStatus commands are ignored.
        /// </summary>
        private bool isScanEnabled = false;
        /// <summary>
        /// StartIMUCalibration logs a warning and does nothing while this is true.
        /// </summary>
        private bool isCalibratingImu = false;
        /// <summary>
        /// Carries progress and per-file results of the current texture upload: current name, id
        /// and length, total count, the IsUploading flag and the UploadSuccess table.
        /// ChooseRightTextUploadFlow replaces it with a new instance, so results from an earlier
        /// session do not carry over.
        /// </summary>
        private TextureUploadInfo _textureUploadInfo = new TextureUploadInfo();

        private int countPacks = 0;
        private object __send_lock = 1;

        /// <summary>
        /// Conn_ServiceClosed completes this with a null result when the App Service connection
        /// closes.
        /// </summary>
        private TaskCompletionSource<object> Finished { get; } = new TaskCompletionSource<object>();

        /// <summary>
        /// Both start as default instances. ChangeOfflineTrackingTOffsets replaces each one only
        /// when its "dx" or "sx" member is present in the received offsets.
        /// </summary>
        private ThimblesTrackingData dxTrackingOffsets = new ThimblesTrackingData();
        private ThimblesTrackingData sxTrackingOffsets = new ThimblesTrackingData();

        private Dictionary<string, List<TextureUtils.TextureItem>> textureItemsByMacAddress = new Dictionary<string, List<TextureUtils.TextureItem>>();

        /// <summary>
        /// These fixed MAC addresses identify the two wired devices when they are looked up through
        /// the dongle.
        /// </summary>
        private MacAddress wiredFirstDeviceMac =
            new MacAddress("00:00:00:00:00:00"); // mac adddress of first wired device

        private MacAddress wiredSecondDeviceMac =
            new MacAddress("01:01:01:01:01:01"); // mac adddress of second wired device

        /// <summary>
        /// Initial count 1 and maximum 1. Connection confirmation waits on this semaphore.
        /// </summary>
        private SemaphoreSlim deviceConnectConfirmSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Used when BLEAppStart runs in wireless mode and the BLE plugin initializes successfully.
        /// It checks for dongle updates and is given StartDongleUpdate.
        /// </summary>
        private readonly BleDongleUpdater bleDongleUpdater = new BleDongleUpdater();

        /// <summary>
        /// Starts true. LoadTextureMap sets it to false before starting the custom-map upload flow.
        /// </summary>
        bool _isFromQuatelinTactileLibrary = true;

        /// <summary>
        /// The scan timer is only created here and does not tick until a BLEScan command starts it.
        /// The logger is initialized last, after the bracelets and the protocol exist.
        /// </summary>
        public Program()
        {
            StartTimerBLE();

            // The hand sides are fixed here: the second bracelet is the right hand and the first
            // is the left.
            secondBracelet = new Bracelet(HAND_SIDE.right);
            firstBracelet = new Bracelet(HAND_SIDE.left);
            zenmeTecProtocol = new ZenmeTecProtocol();
            Logger.Initialize();
        }

        /// <summary>
        /// Each call builds a new timer. The handler is async, so Elapsed returns at its first
        /// await, and with AutoReset a new tick comes every 2 s whether or not the previous scan
        /// has finished.
        /// </summary>
        public void StartTimerBLE()
        {
            BleScanTimer = new System.Timers.Timer();

            //Sets the timer interval to 2 seconds
            BleScanTimer.Interval = 2000;

            //Enables the timer to raise the event repeatedly
            BleScanTimer.AutoReset = true;
            BleScanTimer.Elapsed += async (sender, e) =>
            {
                // A scan runs on a tick only while the status is initialized. Ticks in other
                // states do nothing.
                if (_statusDevices.status == STATUS.initialized)
                    await BLEScan(true);
            };
        }

        /// <summary>
        /// The method awaits nothing, so it completes synchronously. It returns false only when an
        /// exception is thrown, and returns true even when no texture file is found.
        /// </summary>
        public async Task<bool> ReadFromLocalFileAsync()
        {
            try
            {
                Logger.Warning("[TEXTURE UPLOAD]Reading tactile library files - overwrite previous loaded texture map");
                // Both collections are replaced before reading, so a failed read leaves them
                // holding whatever was added before the exception, not the earlier contents.
                jsonInfo = new List<TextureJSON>();
                textureInfos = new Dictionary<TextureJSON, string>();
                // Files are looked up in the application's base directory, not in the current
                // working directory.
                string localFolder = System.AppDomain.CurrentDomain.BaseDirectory;
                string jsonPath = Path.Combine(localFolder, "output.json");
                // A single output.json takes precedence. Only when it is absent is every top-level
                // file matching Constant.TACTILE_TEXTURES_FILE_EXT read.
                if (File.Exists(jsonPath))
                {
                    ReadTextFromLocalFileFromSingleJson(jsonPath);
                }
                else
                {
                    string[] textFiles = Directory.GetFiles(localFolder, Constant.TACTILE_TEXTURES_FILE_EXT);
                    foreach (string filename in textFiles)
                    {
                        ReadTextFromLocalFileFromSingleJson(filename);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("[TEXTURE UPLOAD]" + e.Message.ToString());
                return false;
            }
        }
        /// <summary>
        /// Uploads one texture in this order: size check, start command, data, stop command, then a
        /// configuration read-back. A 250 ms pause separates each device exchange.
        /// </summary>
        private async Task<bool> SendTexture(string text, int id,int loopable)
        {
            // values_s is used only to record the element count. For example, "10,20,30" gives a
            // CurrentLength of 3.
            string[] values_s = text.Split(',');
            _textureUploadInfo.CurrentLength = values_s.Length;
            Logger.Debug("Length: " + _textureUploadInfo.CurrentLength + " elements");
            // int.Parse throws FormatException on any non-integer element. The exception
            // propagates to the caller.
            int[] values = Array.ConvertAll(text.Split(','), s => int.Parse(s));
            // More than 32000 samples aborts the upload. All wireless devices are released and the
            // status returns to initialized.
            if (values.Length > 32000)
            {
                await ReleaseAllDevicesBTLEConnected();
                _statusDevices.status = STATUS.initialized;
                NotifyStatus();
                return false;
            }
            // When the start command fails, the method returns at once, and no data or stop
            // command is sent.
            if (!await StartTextureUpload(text, id, loopable))
            {
                return false;
            }
            await Task.Delay(250);
            // The parsed integer samples are sent under the same texture id that was used for the
            // start command.
            bool successDataUpload = await DataUpload(values, id);
            await Task.Delay(250);
            // Cleared before the stop command so the stop is sent even if the data upload failed.
            _textureUploadInfo.IsUploading = false;
            // The stop runs whatever the data result was, so the device always leaves upload mode
            // before a failure is reported.
            if (!await StopTextureUploadIfActive(id, false))
            {
                return false;
            }
            if (!successDataUpload)
            {
                return false;
            }
            // Success also requires at least one connected device, because the configuration
            // read-back needs the device count.
            List<MacAddress> connectedDevices = await donglePort.GetConnectedDevices();
            if (connectedDevices.Count == 0)
            {
                return false;
            }
            await Task.Delay(250);
            // The configuration is read back after a successful upload. LoadTextures then checks
            // this texture's bit in TextureMap.
            await ReadConfigParamsTexture(connectedDevices.Count);
            await Task.Delay(250);
            return true;
        }

        /// <summary>
        /// Tactile-library textures are loaded directly. Custom textures must first pass the ID
        /// integrity check, and the GUI is warned before existing textures would be overwritten.
        /// </summary>
        private async Task ChooseRightTextUploadFlow(bool isFromTactileLibrary)
        {
            // Resetting the upload info here means UploadSuccess and the totals describe only this
            // session.
            _textureUploadInfo = new TextureUploadInfo();
            // LoadTextures checks this status before each texture, so any command that changes it
            // ends the upload loop.
            _statusDevices.status = STATUS.texture_upload_screen;
            NotifyStatus();
            // The tactile-library path skips the ID integrity check and the overwrite warning, and
            // uploads straight after reading the files.
            if (isFromTactileLibrary)
            {
                // tactile library textures
                // populate dictionnaries
                if (!await ReadFromLocalFileAsync())
                {
                    Logger.Error("[TEXTURE UPLOAD]Error reading files");
                    _statusDevices.status = STATUS.initialized;
                    NotifyStatus();
                    return;
                }
                await LoadTextures(true);
            }
            else
            {
                if (!await LoadCustomTextures())
                {
                    Logger.Error("[TEXTURE UPLOAD]Error reading files");
                    _statusDevices.status = STATUS.initialized;
                    NotifyStatus();
                    return;
                }
                // Any texture reported by the integrity check aborts the whole custom upload
                // before anything is written to the device.
                List<TextureJSON> missingIDsTexturesForCompleteMap = await CheckTexturesIntegrity();
                bool hasTexturesIntegrityFailed = missingIDsTexturesForCompleteMap.Count > 0;
                if (hasTexturesIntegrityFailed)
                {
                    Logger.Error("[TEXTURE UPLOAD]Textures ID Integrity ERROR!");
                    InformGUI("TextureIntegrityError");
                    _statusDevices.status = STATUS.initialized;
                    NotifyStatus();
                    return;
                }
                // check if some textures are going to be overwritten
                List<byte[]> responses = new List<byte[]>();
                // Reads the current texture map so the overwrite check can compare it with the
                // textures to be loaded.
                var dataPack = zenmeTecProtocol.RequestConfigParams(ConfigParam.sync);
                // Only responses[0] is examined below, so only the first response decides the
                // overwrite check.
                responses = await donglePort.WritePackAndWaitResponseAsync("GetConfigParamsText", dataPack, 1, 1000, Constant.RESPONSE_TIMEOUT);
                // responses[0] throws if no response came back. The exception reaches the command
                // handler's catch.
                ZenmeTecResponse getResponse = zenmeTecProtocol.ProcessResponseDataProtocol(responses[0], Constant.RESPONSE_CONFIG_PARAMS);
                if (!getResponse.InternalError)
                {
                    // When textures would be overwritten, only the warning window is shown. The
                    // method then returns with the status still texture_upload_screen and nothing
                    // uploaded.
                    if (CheckIfOverwritingTextures(getResponse))
                    {
                        ShowTextUploadWarningWindow_Program();
                    }
                    else
                    {
                        // isFromTactileLibrary is always false on this path, so the custom
                        // dictionary is uploaded.
                        await LoadTextures(isFromTactileLibrary);
                    }
                }
                else
                {
                    Logger.Error("[TEXTURE UPLOAD]Error on GetConfigParamsText Response!");
                    _statusDevices.status = STATUS.initialized;
                    NotifyStatus();
                    return;
                }
            }
        }

        /// <summary>
        /// Erases the target slots on the device, then uploads every texture in up to three passes.
        /// Each pass retries only the textures that have not yet succeeded.
        /// </summary>
        private async Task LoadTextures(bool isFromTactileLibrary)
        {
            // Clearing IsUploading first means a leftover flag from an earlier session does not
            // affect the stop calls below.
            _textureUploadInfo.IsUploading = false;
            // The MAC of the first device is used when it is connected, otherwise the second's. It
            // is used only to record custom textures with WriteTextureItemsOnJson.
            string macAddress = _statusDevices.firstDevice.isConnected
                ? _statusDevices.firstDevice.macAddress
                : _statusDevices.secondDevice.macAddress;
            // Commands that start an upload set this flag to true and wait, so that a running loop
            // exits. Resetting it here lets this new run go ahead.
            _stopUploadTextureProcess = false;
            // keyList is a snapshot taken before any entry is removed. It drives the erase map, so
            // every texture in the set has its slot erased, including those that will fail.
            List<TextureJSON> keyList = isFromTactileLibrary
                ? new List<TextureJSON>(textureInfos.Keys)
                : new List<TextureJSON>(textureCustomInfos.Keys);
            // For custom uploads, textureInfos is pointed at the custom dictionary. Successful
            // entries are removed from that dictionary below.
            textureInfos = isFromTactileLibrary ? textureInfos : textureCustomInfos;
            List<MacAddress> connectedDevices = await donglePort.GetConnectedDevices();
            // With no connected device, nothing is erased or uploaded, and the status is left as
            // the caller set it.
            if (connectedDevices.Count > 0)
            {
                // The device count is passed to every config write and read below.
                int countDev = connectedDevices.Count;
                if (_stopUploadTextureProcess)
                {
                    Logger.Debug("Upload texture session stopped!");
                    _statusDevices.status = STATUS.initialized;
                    NotifyStatus();
                    return;
                }

                // Uses the first bracelet's id when it is connected, otherwise the second's. This
                // id selects the TextureMap entry that is erased and verified.
                int deviceId = firstBracelet.isConnected ? firstBracelet.DeviceID : secondBracelet.DeviceID;
                // erase previous texture
                var packSetParam = zenmeTecProtocol.RequestSetParam(ConfigParam.sync, TextureUtils.GetErasedTextureMap(TextureMap[deviceId], keyList));

                List<byte[]> responses = await donglePort.WritePackAndWaitResponseAsync("SetConfigParamText", packSetParam, countDev, 1000, Constant.RESPONSE_TIMEOUT);
                // Only the first device's response to the erase is parsed. Its InternalError flag
                // is checked after the read-back.
                ZenmeTecResponse response = zenmeTecProtocol.ProcessResponseDataProtocol(responses[0], (byte)ProtocolTag.ConfigParamsSetup);
                await Task.Delay(250);
                if (_stopUploadTextureProcess)
                {
                    Logger.Debug("Upload texture session stopped!");
                    _statusDevices.status = STATUS.initialized;
                    NotifyStatus();
                    return;
                }
                var dataPackGetParam = zenmeTecProtocol.RequestConfigParams(ConfigParam.sync);
                // The map is read back after the erase. The erase result itself is judged from
                // response, taken earlier.
                var responsesState = await donglePort.WritePackAndWaitResponseAsync("GetConfigParamsText", dataPackGetParam, countDev, 1000, Constant.RESPONSE_TIMEOUT);
                var responsePack = responsesState[0];
                await Task.Delay(250);
                zenmeTecProtocol.ProcessResponseDataProtocol(responsePack, Constant.RESPONSE_CONFIG_PARAMS);
                if (response.InternalError)
                {
                    Logger.Error("[TEXTURE UPLOAD] Error cleaning memory");
                    _statusDevices.status = STATUS.initialized;
                    NotifyStatus();
                    return;
                }
                // The total is taken before any pass removes entries.
                _textureUploadInfo.TotalNumberOfTextures = textureInfos.Count;

                // try uploading 3 times
                int count = 0;
                // toRemove collects the textures that succeed during one pass. It is emptied after
                // each pass.
                List<TextureJSON> toRemove = new List<TextureJSON>();
                // The loop stops after three passes, or earlier once every texture has been
                // uploaded.
                while (count < 3 && (textureInfos.Count > 0))
                {
                    foreach (var textureInfo in textureInfos)
                    {
                        // Leaving the upload screen ends the loop without resetting the status
                        // here.
                        if (_statusDevices.status != STATUS.texture_upload_screen)
                            return;
                        // check if devices are connected else return

                        List<MacAddress> connectedDevicesCheck = await donglePort.GetConnectedDevices();
                        await Task.Delay(250);
                        if (connectedDevicesCheck.Count == 0)
                        {
                            Logger.Error("[TEXTURE UPLOAD]Device is disconnected");
                            InformGUI("DEVICE DISCONNECTED");
                            _statusDevices.status = STATUS.initialized;
                            NotifyStatus();
                            return;
                        }

                        if (_stopUploadTextureProcess)
                        {
                            Logger.Debug("Upload texture session stopped!");
                            _statusDevices.status = STATUS.initialized;
                            NotifyStatus();
                            return;
                        }
                        
                        // The previous pass's result is removed first, because Dictionary.Add
                        // throws on a duplicate key.
                        if (_textureUploadInfo.UploadSuccess.ContainsKey(textureInfo.Key.fileName))
                        {
                            _textureUploadInfo.UploadSuccess.Remove(textureInfo.Key.fileName);
                        }
                        // This first holds the character length of the sample text. SendTexture
                        // then overwrites it with the element count, so "10,20,30" shows 8 and
                        // then 3.
                        _textureUploadInfo.CurrentLength = textureInfo.Value.Length;
                        _textureUploadInfo.CurrentName = textureInfo.Key.name;
                        _textureUploadInfo.CurrentId = textureInfo.Key.id;
                        // Any upload still open for this id is stopped before a new one starts.
                        await StopTextureUploadIfActive(Convert.ToByte(textureInfo.Key.id), true);
                        // The device status is refreshed before the charge check below, so the
                        // ChargeDetected flags are read after a fresh status request.
                        await GetDeviceStatus(true);
                        await Task.Delay(250);
                        // The upload waits, polling every 3 s, until at least one bracelet reports
                        // charging. The stop flag is the only way out besides a charge.
                        while (!secondBracelet.ChargeDetected && !firstBracelet.ChargeDetected)
                        {
                            if (_stopUploadTextureProcess)
                            {
                                Logger.Debug("Upload texture session stopped!");
                                _statusDevices.status = STATUS.initialized;
                                NotifyStatus();
                                return;
                            }

                            await GetDeviceStatus(true);
                            await Task.Delay(3000);
                        }


                        // A FormatException or other failure in SendTexture is not caught in this
                        // method. It leaves LoadTextures and ChooseRightTextUploadFlow, ends the
                        // whole upload, and is logged by the command handler's catch.
                        var isTextureSuccUploaded = await SendTexture(textureInfo.Value, textureInfo.Key.id, textureInfo.Key.loopable);
                        // Success needs both the transfer result and the texture's bit being set
                        // in the device map for this id.
                        bool currentTexUploaded = TextureUtils.CheckSuccUpload(TextureMap[deviceId], textureInfo.Key.id);
                        if (isTextureSuccUploaded && currentTexUploaded)
                        {
                            if (!isFromTactileLibrary)
                            {
                                // Only custom textures are recorded against the device MAC
                                // address.
                                await WriteTextureItemsOnJson(macAddress, textureInfo.Key.id, textureInfo.Key.name);
                            }
                            toRemove.Add(textureInfo.Key);
                            // Results are keyed by file name and carry the display name. A texture
                            // that fails and later succeeds ends with a single true entry.
                            _textureUploadInfo.UploadSuccess.Add(textureInfo.Key.fileName,
                                 new TextureSuccess(true, textureInfo.Key.name));
                        }
                        else
                        {

                            // A false entry stays only until the next pass retries the texture,
                            // because that pass removes the key before trying again.
                            _textureUploadInfo.UploadSuccess.Add(textureInfo.Key.fileName,
                                 new TextureSuccess(false, textureInfo.Key.name));
                            // Stopping again with the flag set to true makes sure the device has
                            // left upload mode before its bit is cleared.
                            await StopTextureUploadIfActive(Convert.ToByte(textureInfo.Key.id), true);

                            await Task.Delay(250);
                            // A failed texture has its bit cleared so the device map does not
                            // claim it is loaded.
                            await SetSingleBitToZeroCurrentTexture(countDev, textureInfo.Key.id);

                            if (_stopUploadTextureProcess)
                            {
                                Logger.Debug("Upload texture session stopped!");
                                _statusDevices.status = STATUS.initialized;
                                NotifyStatus();
                                return;
                            }
                        }
                    }

                    // Removal happens after the foreach, because changing a Dictionary while
                    // enumerating it throws InvalidOperationException.
                    foreach (TextureJSON tex in toRemove)
                    {
                        textureInfos.Remove(tex);
                    }
                    toRemove.Clear();
                    // Example: with 5 textures of which 2 keep failing, the passes try 5, then 2,
                    // then 2. The loop ends after the third pass, and those 2 remain with false
                    // results.
                    count++;
                    // The one-second pause separates the passes. It also runs after the last pass.
                    await Task.Delay(1000);
                }

                // The final status is initialized whether or not every texture succeeded. Per-file
                // outcomes remain in UploadSuccess.
                _statusDevices.status = STATUS.initialized;
                NotifyStatus();
            }
        }

        /// <summary>
        /// Clears one texture's bit in the device's texture bitmap by read-modify-write: read the
        /// map, clear the bit, write the map, then read it back. If an error here sets the status
        /// to initialized, LoadTextures sees that status at its next texture and returns.
        /// </summary>
        private async Task SetSingleBitToZeroCurrentTexture(int countDev, int currentID)
        {
            // retrieve and check updated response
            var packGetTextures = zenmeTecProtocol.RequestConfigParams(ConfigParam.sync);
            // Only responses[0] is parsed, so the bitmap comes from the first device that
            // answered.
            var responses = await donglePort.WritePackAndWaitResponseAsync("GetConfigParamsText", packGetTextures, countDev, 1000, Constant.RESPONSE_TIMEOUT);
            var responseGetTextures = responses[0];
            await Task.Delay(250);
            ZenmeTecResponse getResponseGetTextures = zenmeTecProtocol.ProcessResponseDataProtocol(responseGetTextures, Constant.RESPONSE_CONFIG_PARAMS);

            if (getResponseGetTextures.InternalError)
            {
                Logger.Error("[TEXTURE UPLOAD] Error cleaning memory");
                _statusDevices.status = STATUS.initialized;
                NotifyStatus();
                return;
            }

            // The first two bytes of the data pack are skipped, and the rest is read as the
            // texture bitmap.
            int[] loadedTextures = TextureUtils.BuildBitTextureMap(getResponseGetTextures.DataPack.Skip(2).ToArray());
            // The map is written back only when the bit is actually set, which avoids a needless
            // device write.
            if (TextureUtils.IsBitSet(loadedTextures, currentID))
            {
                TextureUtils.ClearBit(loadedTextures, currentID);
                // The updated integer bitmap is converted back to bytes to form the payload of the
                // set-param pack.
                byte[] packSetParam = TextureUtils.BuildByteTextureMaps(loadedTextures);
                var packSetTextures = zenmeTecProtocol.RequestSetParam(ConfigParam.sync, packSetParam);
                var responsesSetTextures = await donglePort.WritePackAndWaitResponseAsync("SetConfigParamText", packSetTextures, countDev, 1000, Constant.RESPONSE_TIMEOUT);
                ZenmeTecResponse response = zenmeTecProtocol.ProcessResponseDataProtocol(responsesSetTextures[0], (byte)ProtocolTag.ConfigParamsSetup);
                await Task.Delay(250);
                // retrieve and check updated response
                var packGetNewTextures = zenmeTecProtocol.RequestConfigParams(ConfigParam.sync);
                var responsesNewTextures = await donglePort.WritePackAndWaitResponseAsync("GetConfigParamsText", packGetNewTextures, countDev, 1000, Constant.RESPONSE_TIMEOUT);
                var responseNewTextures = responsesNewTextures[0];
                await Task.Delay(250);
                // The read-back is judged only by its InternalError flag. The bit value is then
                // logged as cleared.
                ZenmeTecResponse getResponseGetNewTextures = zenmeTecProtocol.ProcessResponseDataProtocol(responseNewTextures, Constant.RESPONSE_CONFIG_PARAMS);

                if (getResponseGetNewTextures.InternalError)
                {
                    Logger.Error("[TEXTURE UPLOAD] Error cleaning memory");
                    _statusDevices.status = STATUS.initialized;
                    NotifyStatus();
                    return;
                }

                Logger.Debug("[TEXTURE UPLOAD] Texture ID: " + currentID + " set again to 0 as the upload was not successful!");
            }
            else
            {
                Logger.Debug("[TEXTURE UPLOAD] Texture ID: " + currentID + " is already set to 0 so no need to reset it after upload failure!");
            }
        }


        /// <summary>
        /// The Program constructor creates the BLE scan timer, both bracelets and the protocol
        /// before Run starts.
        /// </summary>
        static async Task Main(string[] args)
        {
            Program p = new Program();
            await p.Run(args);
        }

        private async Task Run(string[] args)
        {
            // The logger's send event is hooked first, so log output produced during startup
            // already reaches LogFromLogger.
            Logger.SendLog += LogFromLogger;
            // The flag is computed from _trackingAlgoMode's value before the next line assigns it.
            Logger._isOfflineAlgoActive = _trackingAlgoMode == TRACKING_ALGO_MODE.local_pc_algo;
            // From here, valid tracking packs go to handleLocalTrackingTouchDiver until
            // _trackingAlgoMode is assigned again.
            _trackingAlgoMode = TRACKING_ALGO_MODE.local_pc_algo;

            // Run() starts the command server, the log thread and the App Service connection,
            // creates both timers, and returns when Finished completes.
            await Run();
        }

        private void Conn_ServiceClosed(AppServiceConnection sender, AppServiceClosedEventArgs args)
        {
            // Finished is completed first, then the server and logger stop, then the process exits
            // with code 0.
            Finished.SetResult(null);
            CommandServer.Stop();
            Logger.StopLogThread();
            Environment.Exit(0);
        }

        /// <summary>
        /// The handler is async void, so the App Service does not wait for it. Messages can
        /// interleave at each await while sharing _statusDevices. No response is sent back on
        /// args.Request in this method.
        /// </summary>
        private async void Conn_RequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            try
            {
                var receivedMessage = args.Request.Message;
                // Messages are processed only when they carry the expected password. All others
                // are ignored.
                if (receivedMessage.Count > 0 && receivedMessage.ContainsKey("password") && receivedMessage["password"].Equals(QuateLinTypes.PASSWORD))
                {
                    if (receivedMessage.ContainsKey("command"))
                    {
                        string command = receivedMessage["command"].ToString();
                        Dictionary<string, object> dict = null;
                        Logger.Verbose("[RECEIVED_FROM_CLIENT]  - command " + command + " received");
                        // Tracking event
                        if(command != "GetDeviceStatus")
                            Logger.LogRawCommand("Received command " + command);
                        
                        switch (command)
                        {
                            case "StartPerch":
                                break;
                            case "stop":
                                StopDevice();
                                break;
                            // In wireless mode the release call's task is not awaited, so the
                            // handler moves on while the devices are being released. In wired mode
                            // the port is closed and its Finished source is completed.
                            case "closeProject":
                                remote_algo_activated = false;
                                if (_runningMode == RUNNING_MODE.wireless)
                                {
                                    ReleaseAllDevicesBTLEConnected();
                                }
                                else
                                {
                                    if (donglePort.IsOpen)
                                    {
                                        donglePort.Close();
                                        donglePort.Finished.SetResult(null);
                                    }
                                }
                                break;
                            case "ConfirmAllDevices":
                                deviceConnectConfirmSemaphore.Release(2);
                                break;
                            case "ChangeTrackingAlgo":
                                if (receivedMessage.ContainsKey("curSelection"))
                                {
                                    var curSelection = HAND_SIDE.none;
                                    Enum.TryParse((string)receivedMessage["curSelection"], out curSelection);

                                    // Any selection that does not equal the first bracelet's hand
                                    // side selects the second device's id, including a selection
                                    // that failed to parse.
                                    var selectedDeviceId = firstBracelet.handSide == curSelection ? _statusDevices.firstDevice.deviceID : _statusDevices.secondDevice.deviceID;
                                    var dataPack = zenmeTecProtocol.RequestTrackingAlgo(_trackingAlgoMode, _trackDataSelectionMode, selectedDeviceId);
                                    // The pack is built in any status but sent only while
                                    // activated. Wireless mode sends it through the serial
                                    // characteristic, and wired mode writes it to the dongle port
                                    // and waits for a response.
                                    if (_statusDevices.status == STATUS.activated)
                                    {
                                        if (_runningMode == RUNNING_MODE.wireless)
                                        {
                                            await this.WriteOnSerialCharacteristicsAsync(RequestType.UpdatePerch, dataPack, 1);
                                        }
                                        else
                                        {
                                            await donglePort.WritePackAndWaitResponseAsync("TrackingAlgo", dataPack, 0, Constant.SLEEP_TIME, Constant.RESPONSE_TIMEOUT); 
                                        }
                                    }
                                }
                                break;
                            case "ChangeTrackDataNormalisation":
                                if (receivedMessage.ContainsKey("NormSelection"))
                                {
                                    bool newNormSelection = false;
                                    // A missing or unparsable NormSelection leaves
                                    // newNormSelection false, which selects Raw.
                                    bool.TryParse((string)receivedMessage["NormSelection"], out newNormSelection);
                                    TRACK_DATA_SELECTION trackDataMode;
                                    if (newNormSelection)
                                        trackDataMode = TRACK_DATA_SELECTION.Normalised;
                                    else
                                        trackDataMode = TRACK_DATA_SELECTION.Raw;

                                    // This overload is given no device id. The chosen mode is only
                                    // sent in this pack, and _trackDataSelectionMode is not
                                    // changed here.
                                    var dataPack = zenmeTecProtocol.RequestTrackingAlgo(_trackingAlgoMode, trackDataMode);
                                    if (_statusDevices.status == STATUS.activated)
                                    {
                                        if (_runningMode == RUNNING_MODE.wireless)
                                        {
                                            await this.WriteOnSerialCharacteristicsAsync(RequestType.UpdatePerch, dataPack, 1);
                                        }
                                        else
                                        {
                                            await donglePort.WritePackAndWaitResponseAsync("TrackDataNorm", dataPack, 0, Constant.SLEEP_TIME, Constant.RESPONSE_TIMEOUT);
                                        }
                                    }
                                }
                                break;
                            case "ChangeTrackingClient":
                                // If parsing fails, Enum.TryParse sets the enum's zero value,
                                // which need not be DEFAULT. DEFAULT is kept only when the key is
                                // absent.
                                TRACKING_CLIENT_VERSION desiredClient = TRACKING_CLIENT_VERSION.DEFAULT;
                                if (receivedMessage.ContainsKey("desiredClient"))
                                    Enum.TryParse((string)receivedMessage["desiredClient"], out desiredClient);
                                _desiredClient = desiredClient;
                                break;
                            case "ChangeAlgoSensitivity":
                                if (receivedMessage.ContainsKey("sensitivity123")) //DiverSensorsConfig
                                {
                                    // A value that is not a byte, such as "300" or text, falls
                                    // back to DEFAULT_CONFIG_SENSITIVITY_123.
                                    var sensitivity = Constant.DEFAULT_CONFIG_SENSITIVITY_123;
                                    if (!byte.TryParse((string)receivedMessage["sensitivity123"], out sensitivity))
                                        sensitivity = Constant.DEFAULT_CONFIG_SENSITIVITY_123;
                                    var dataPack = zenmeTecProtocol.RequestSetParam(ConfigParam.algo, sensitivity);
                                    if (_statusDevices.status == STATUS.activated)
                                    {
                                        if (_runningMode == RUNNING_MODE.wireless)
                                        {
                                            await this.WriteOnSerialCharacteristicsAsync(RequestType.UpdatePerch, dataPack, 1);
                                        }
                                        else
                                        {
                                            await donglePort.WritePackAndWaitResponseAsync("AlgoSensitivity", dataPack, 0, Constant.SLEEP_TIME, Constant.RESPONSE_TIMEOUT);
                                        }
                                    }
                                }
                                break;

                            case "ChangeOfflineTrackingTOffsets":
                                if(receivedMessage.ContainsKey("offsets"))
                                {
                                    string offsets = ((string)receivedMessage["offsets"]);
                                    // The client sends the offsets without outer braces. They are
                                    // added here to form a JSON object.
                                    dict = (Dictionary<string, object>)JsonConvert.DeserializeObject("{" + offsets + "}", typeof(Dictionary<string, object>));
                                    if (dict != null)
                                    {
                                        if (dict.ContainsKey("dx"))
                                        {
                                            // ToString on the nested token yields its JSON text,
                                            // which is then deserialized into
                                            // ThimblesTrackingData. Each side is replaced only
                                            // when its key is present.
                                            dxTrackingOffsets = JsonConvert.DeserializeObject<ThimblesTrackingData>(dict["dx"].ToString());
                                            Logger.LogRawCommand("New dx T_offsets: " + dxTrackingOffsets.ToString());
                                        }   
                                        if(dict.ContainsKey("sx"))
                                        {
                                            sxTrackingOffsets = JsonConvert.DeserializeObject<ThimblesTrackingData>(dict["sx"].ToString());
                                            Logger.LogRawCommand("New sx T_offsets: " + sxTrackingOffsets.ToString());
                                        }
                                        
                                    }
                                }
                                break;

                            case "ChangeDisableActuation":
                                if (receivedMessage.ContainsKey("disableActuation"))
                                {
                                    // Convert.ToBoolean accepts either a boolean value or the
                                    // strings "True" and "False". Any other text throws, and the
                                    // outer catch logs it.
                                    _enableActuation = !Convert.ToBoolean(receivedMessage["disableActuation"]);
                                    Logger.LogRawCommand("New Disable Actuation: " + !_enableActuation);
                                }
                                break;
                            case "ChangeAlgoTiming":
                                if (receivedMessage.ContainsKey("timing"))
                                {
                                    if(_runningMode == RUNNING_MODE.wireless)
                                    {
                                        _timer_Interval = (float)(Convert.ToDouble(receivedMessage["timing"]));
                                    }
                                    else
                                    {
                                        _timer_Interval_Wired = (float)(Convert.ToDouble(receivedMessage["timing"]));
                                    }
                                    // HighResolutionTimer takes its interval at construction, so
                                    // both timers are disposed and rebuilt to apply a new timing.
                                    _sendActuationsTimer.Stop();
                                    _sendTrackingTimer.Stop();
                                    _sendActuationsTimer.Dispose();
                                    _sendTrackingTimer.Dispose();
                                    _sendActuationsTimer = null;
                                    _sendTrackingTimer = null;

                                    // The actuation timer is always rebuilt with _timer_Interval
                                    // and the tracking timer with _timer_Interval_Wired. In wired
                                    // mode only the tracking timer's interval actually changes.
                                    _sendActuationsTimer = new HighResolutionTimer(_timer_Interval);
                                    _sendActuationsTimer.Elapsed += Timer_Elapsed_SendActuationsToDongle;
                                    _sendActuationsTimer.Start();

                                    _sendTrackingTimer = new HighResolutionTimer(_timer_Interval_Wired);
                                    _sendTrackingTimer.Elapsed += Timer_Elapsed_SendTrackingToClient;
                                    _sendTrackingTimer.Start();
                                    Logger.LogRawCommand("New timing: " + _timer_Interval);
                                }

                                break;
                            case "ChangeRunningMode":
                                // The device is stopped before the mode changes. The received
                                // integer is cast to RUNNING_MODE without a range check.
                                StopDevice();
                                if (receivedMessage.ContainsKey("runningMode"))
                                {
                                    _runningMode= (RUNNING_MODE)Convert.ToInt32(receivedMessage["runningMode"]);

                                    Logger.LogRawCommand("New runningMode: " + _runningMode);
                                }
                                break;
                            case "ChangeRemoteActive":
                                if (receivedMessage.ContainsKey("active"))
                                {
                                    remote_algo_activated = Convert.ToBoolean(receivedMessage["active"]);
                                    Logger.LogRawCommand("Remote Active: " + remote_algo_activated);
                                }
                                break;
                            
                            case CommandStrings.CHECK_SENSOR_ON_MASK_RAW_DATA_REQUEST:
                                if(receivedMessage.ContainsKey(CommandStrings.CHECK_SENSOR_ON_MASK_RAW_DATA_REQUEST))
                                {
                                    // While this is true, remote-mode TouchDiver packs go to the
                                    // sensor-on-mask handler instead of the finger tracking
                                    // algorithm.
                                    rawSensorOnMaskActive = Convert.ToBoolean(receivedMessage[CommandStrings.CHECK_SENSOR_ON_MASK_RAW_DATA_REQUEST]);
                                    Logger.LogRawCommand("SensorOnMask Raw Data Active: " + rawSensorOnMaskActive);
                                }
                                break;

                            case "RefreshClient":
                                break;
                            case "TurnOffDevices":
                                await TurnOffDevices();
                                break;
                            case "RefreayshClient":
                                // "RefreayshClient" is the command that calls UpdateClients(0).
                                // "RefreshClient" above does nothing.
                                UpdateClients(0);
                                break;

                            case "StartIMUCalibration":
                                if (_statusDevices.status == STATUS.initialized)
                                {
                                    // Check if calibration is already in progress
                                    {
                                        if (isCalibratingImu == true)
                                        {
                                            Logger.Warning("IMU calibration already in progress, skipping");
                                            break;
                                        }
                                    }

                                    // A scan runs first, so the device count checked below is
                                    // current.
                                    await BLEScan();

                                    // With two wireless devices connected, a warning window is
                                    // shown instead of starting the calibration right away.
                                    if (_runningMode == RUNNING_MODE.wireless &&
                                        _statusDevices.nrOfDevicesConnected == 2)
                                    {
                                        ShowWarningWindow_Program();
                                    }
                                    else
                                    {
                                        await StartCalibrationProcedure_ICO();
                                    }
                                }
                                else
                                {
                                    Logger.Warning("Connect Device first!");
                                }

                                break;
                            case "CheckAllConnections":
                                bool result = false;
                                int checkLoops = 0;
                                // Repeats until the connection check returns true: up to five
                                // retries after the first check, 500 ms apart.
                                do
                                {
                                    result = await CheckBTLEconnected();
                                    if (!result)
                                        await Task.Delay(500);
                                } while (!result && ++checkLoops <= 5);

                                // When the flags differ, the connected side is reported: the first
                                // alone gives CheckFirstBracelet and the second alone gives
                                // CheckSecondBracelet.
                                var resultCheck = _statusDevices.firstDevice.isConnected
                                    ? "CheckFirstBracelet"
                                    : "CheckSecondBracelet";
                                // Equal flags (both connected or both disconnected) report
                                // CheckAllConnections.
                                if (_statusDevices.firstDevice.isConnected == _statusDevices.secondDevice.isConnected)
                                    resultCheck = "CheckAllConnections";
                                await WriteOnSerialCharacteristicsAsync(RequestType.CheckAllConnections,
                                    Encoding.ASCII.GetBytes(resultCheck), 1);
                                break;
                            case "ReadyToPerch":
                                await WriteOnSerialCharacteristicsAsync(RequestType.PerchReady,
                                    Constant.PERCH_RELEASE_CODE, 1);
                                break;

                            //// TEXTURE MANAGEMENT
                            case "CheckSingleTextureMemory":
                                if (_statusDevices.status == STATUS.initialized)
                                {
                                    // Setting the stop flag and waiting 500 ms lets a running
                                    // upload loop see the flag and exit before a new flow starts.
                                    _stopUploadTextureProcess = true;
                                    await Task.Delay(500);
                                    await GetDeviceStatus(false);
                                    _statusDevices.status = STATUS.texture_upload_screen;
                                    NotifyStatus();
                                    if (_runningMode == RUNNING_MODE.wireless)
                                    {
                                        // Only wireless mode reads the texture map for the
                                        // overwrite check. Wired mode starts the single-texture
                                        // flow directly.
                                        List<byte[]> responses = await donglePort.WritePackAndWaitResponseAsync("GetSingleTextureCleanMem", zenmeTecProtocol.RequestConfigParams(ConfigParam.sync), Constant.SLEEP_TIME, Constant.SLEEP_TIME, Constant.RESPONSE_TIMEOUT);
                                        ZenmeTecResponse getResponse = zenmeTecProtocol.ProcessResponseDataProtocol(responses[0], Constant.RESPONSE_CONFIG_PARAMS);
                                        if (!getResponse.InternalError)
                                        {
                                            if (CheckIfOverwritingTextures(getResponse))
                                            {
                                                ShowTextUploadWarningWindow_Program();
                                            }
                                            else
                                            {
                                                // The same flow is started with true by the
                                                // ClearTexturesWarningContinueSingle command.
                                                await StartSingleTextureUploadFlow(false);
                                            }
                                        }
                                        else
                                        {
                                            Logger.Error("[TEXTURE UPLOAD]Error on GetConfigParamsText Response!");
                                            _statusDevices.status = STATUS.initialized;
                                            NotifyStatus();
                                            // This return leaves the whole handler, so the
                                            // radioDebug block below is skipped for this message.
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        await StartSingleTextureUploadFlow(false);
                                    }

                                }
                                else
                                {
                                    Logger.Warning("Connect Device first!");
                                }

                                break;
                            case "CheckSingleTextureMemoryLeft":
                                if (_statusDevices.status == STATUS.initialized)
                                {
                                    _stopUploadTextureProcess = true;
                                    await Task.Delay(500);
                                    await GetDeviceStatus(false);
                                    
                                    _statusDevices.status = STATUS.texture_upload_screen;
                                    NotifyStatus();
                                    if (_runningMode == RUNNING_MODE.wireless)
                                    {
                                        // The response to this request is discarded.
                                        await donglePort.WritePackAndWaitResponseAsync("GetSingleTextureCleanMem", zenmeTecProtocol.RequestConfigParams(ConfigParam.sync), Constant.SLEEP_TIME, Constant.SLEEP_TIME, Constant.RESPONSE_TIMEOUT);
                                    }
                                    // The task is discarded, so the handler does not wait for it,
                                    // and its exceptions never reach this method's catch.
                                    _ = CheckSingleTextureMemory(false);
                                }
                                else
                                {
                                    Logger.Warning("Connect Device first!");
                                }

                                break;
                            case "ClearTexture":
                                await CheckClearTextureMemory(receivedMessage);

                                break;
                            case "ClearTexturesWarningContinue":
                                await CheckClearTextureMemory(receivedMessage, true);
                                break;
                            case "ClearTexturesWarningCancel":
                                // The status passes through errorConnection before initialized, so
                                // both changes are notified to the GUI.
                                _statusDevices.status = STATUS.errorConnection;
                                NotifyStatus();
                                _statusDevices.status = STATUS.initialized;
                                NotifyStatus();
                                break;
                            case "ClearTexturesWarningContinueSingle":
                                await StartSingleTextureUploadFlow(true);
                                break;
                            case "ClearTexturesWarningCancelSingle":
                                _statusDevices.status = STATUS.errorConnection;
                                NotifyStatus();
                                _statusDevices.status = STATUS.initialized;
                                NotifyStatus();
                                break;
                            case "ReadTexturesFromLocalFile":
                                if (_statusDevices.status == STATUS.initialized)
                                {
                                    await GetDeviceStatus(false);
                                    // This command always takes the tactile-library path of the
                                    // upload flow.
                                    await ChooseRightTextUploadFlow(true);
                                }
                                else
                                {
                                    Logger.Warning("Connect Device first!");
                                }

                                break;
                            case "TryReadTexturesFromLocalFile":
                                // Nothing is read when output.json exists in the working directory
                                // and is not empty.
                                if (File.Exists("output.json") && new FileInfo("output.json").Length != 0)
                                    break;
                                // ReadFromLocalFileAsync fails only on an exception, so the
                                // retries help only when the failure is temporary, such as a file
                                // that cannot be opened yet.
                                bool successTry = await ReadFromLocalFileAsync();
                                int loops = 0;
                                // Up to five retries are made after the first attempt, 500 ms
                                // apart, so six reads in all.
                                while (!successTry && loops < 5)
                                {
                                    successTry = await ReadFromLocalFileAsync();
                                    loops += 1;
                                    await Task.Delay(500);
                                }

                                if (!successTry)
                                {
                                    Logger.Error("[TEXTURE UPLOAD]Error reading files");
                                    _statusDevices.status = STATUS.initialized;
                                    NotifyStatus();
                                    return;
                                }

                                break;
                            case "LoadTextureMap":
                                if (_statusDevices.status == STATUS.initialized)
                                {
                                    // The custom-map path is chosen by passing false below. The
                                    // flag is set first so that the state matches the flow being
                                    // started.
                                    _isFromQuatelinTactileLibrary = false;
                                    _stopUploadTextureProcess = true;
                                    await Task.Delay(500);
                                    await GetDeviceStatus(false);
                                    await Task.Delay(250);
                                    _statusDevices.status = STATUS.texture_upload_screen;
                                    NotifyStatus();
                                    await ChooseRightTextUploadFlow(false);
                                }
                                else
                                {
                                    Logger.Warning("Connect Device first!");
                                }

                                break;

                            //// BLUETOOTH STACK
                            case "BLEAppStart":
                                // check BLE setenv
                                
                                if(_runningMode == RUNNING_MODE.wireless)
                                {
                                    // setDonglePort is passed to the plugin. A failed
                                    // initialization resets the dongle, and a successful one
                                    // checks for dongle updates.
                                    if (!ClientBlePlugin.Initialize(setDonglePort))
                                    {
                                        resetDongle();
                                    }
                                    else
                                    {
                                        bleDongleUpdater.CheckForDongleUpdates(StartDongleUpdate);
                                    }
                                }
                                else
                                {
                                    // A device left running from an earlier session is stopped
                                    // before the wired devices are queried.
                                    if (donglePort.IsOpen)
                                    {   
                                        StopDevice();
                                    }
                                    // Each wired device counts as connected only when a result is
                                    // returned and its isConnected flag is true.
                                    var conFirst = await donglePort.GetConnectedDeviceByMacAddress(wiredFirstDeviceMac);
                                    var conSecond = await donglePort.GetConnectedDeviceByMacAddress(wiredSecondDeviceMac);
                                    _statusDevices.firstDevice.wiredConnected = conFirst != null && conFirst.isConnected;
                                    _statusDevices.secondDevice.wiredConnected = conSecond != null && conSecond.isConnected;

                                    _statusDevices.secondDevice.UpdateDonglePairingMode(true);
                                    _statusDevices.firstDevice.UpdateDonglePairingMode(true);
                                    _statusDevices.NotifyDevicesFound();
                                    NotifyStatus();

                                    // The reopening runs in a background task, so this command
                                    // returns before the port is ready. Exceptions inside the task
                                    // do not reach this method's catch.
                                    _ = Task.Run(async () =>
                                    {
                                        // setDonglePort closes and reopens the port and runs the
                                        // start sequence each time. Here that happens twice, one
                                        // second apart.
                                        await setDonglePort(Constant.UI_COM_PORT, DongleType.UI);
                                        await Task.Delay(1000);
                                        await setDonglePort(Constant.UI_COM_PORT, DongleType.UI);
                                        await donglePort.AddConnectedDevicesFromGateway(wiredFirstDeviceMac);
                                        await donglePort.AddConnectedDevicesFromGateway(wiredSecondDeviceMac);
                                        // The devices found connected above, which the reopen released, are connected again.
                                        var reconnect = new List<string>();
                                        if (_statusDevices.firstDevice.wiredConnected)
                                            reconnect.Add(wiredFirstDeviceMac.ToString());
                                        if (_statusDevices.secondDevice.wiredConnected)
                                            reconnect.Add(wiredSecondDeviceMac.ToString());
                                        // Only the devices recorded as connected are passed in. If
                                        // neither was connected, an empty Devices array is sent.
                                        await BLEConnDev(new ValueSet { { "Devices", reconnect.ToArray() } });
                                    });
                                }

                                break;
                            case "OpenDongle":
                                
                                    int donglePortNumber = 0;
                                    // A missing or non-numeric port leaves donglePortNumber at 0.
                                    int.TryParse((string)receivedMessage["DonglePort"], out donglePortNumber);
                                    // A missing VersionNr, SdkType or TrackType key throws before
                                    // the port is opened, and the outer catch logs it.
                                    VersionNr = (string)receivedMessage["VersionNr"];
                                    SdkType = (string)receivedMessage["SdkType"];
                                    TrackType = (string)receivedMessage["TrackType"];
                                    Logger.Debug("COM to string: " + donglePortNumber);
                                    // The parsed number is appended to Constant.COM_PREFIX. When
                                    // parsing failed, 0 is used.
                                    var port = Constant.COM_PREFIX + donglePortNumber;
                                    if (_statusDevices.status == STATUS.initialized)
                                    {
                                        try
                                        {
                                            // The port is opened only from the initialized status.
                                            // An opening failure is logged and not rethrown, so
                                            // the code below still runs.
                                            await this.setDonglePort(port, DongleType.UI);
                                        }
                                        catch (Exception e)
                                        {
                                            Logger.Error(e.Message);
                                        }
                                    }
                                    // Stop activation when trying to downgrade SDK
                                    if (_statusDevices.status != STATUS.activated &&
                                        _statusDevices.status != STATUS.syncing)
                                    {
                                        remote_algo_activated = false;
                                        Logger.LogRawCommand("Remote Active: " + remote_algo_activated);
                                    }

                                break;
                            case "GetDeviceStatus":
                                // Status requests are ignored while bipairing scan mode is
                                // enabled.
                                if(!isScanEnabled)
                                    await this.GetDeviceStatus(receivedMessage);
                                break;
                            case "BLEScan":
                                if (_statusDevices.status == STATUS.initialized &&
                                    _runningMode == RUNNING_MODE.wireless)
                                {
                                    // The timer runs BLEScan on each tick, but only while the
                                    // status remains initialized.
                                    BleScanTimer.Start();
                                }
                                else if (_statusDevices.status == STATUS.scanning &&
                                         _runningMode == RUNNING_MODE.wired)
                                {
                                    // In wired mode a scanning status is returned to initialized
                                    // without a NotifyStatus call.
                                    _statusDevices.status = STATUS.initialized;

                                }

                                break;
                            case "BLEStopScan":
                                if(_runningMode == RUNNING_MODE.wireless)
                                {
                                    BleScanTimer.Stop();
                                    _statusDevices.status = STATUS.initialized;
                                    NotifyStatus();
                                }
                                else
                                {
                                    // In wired mode, we don't use scanning
                                    _statusDevices.status = STATUS.initialized;
                                    NotifyStatus();
                                }
                                break;
                            case "BLEConnDev":
                                if (_statusDevices.status == STATUS.scanning)
                                {
                                    // The status is set to connected before the connection
                                    // attempt. In wireless mode it returns to initialized after
                                    // the attempt, whatever the result.
                                    _statusDevices.status = STATUS.connected;
                                    await BLEConnDev(receivedMessage);
                                    
                                    if (_runningMode == RUNNING_MODE.wireless)
                                    {
                                        _statusDevices.status = STATUS.initialized;
                                    }
                                    else
                                    {
                                        // The bipairing result decides whether status polling
                                        // stays suspended.
                                        isScanEnabled = await donglePort.BipairingMode(false);
                                    }
                                }
                                break;
                            case "PairWithoutConnect":
                                if (_statusDevices.status == STATUS.scanning)
                                {
                                    _statusDevices.status = STATUS.initialized;
                                    InformGUI("DisableLoadingScreenPairingLost");
                                }
                                break;
                            case "BLEConnSingleDev":
                                if (_statusDevices.status == STATUS.scanning)
                                {
                                    _statusDevices.status = STATUS.connected;
                                    // Every one of these keys must be present. A missing key
                                    // throws before the connect call, and the status stays
                                    // connected.
                                    string deviceID = (string)receivedMessage["deviceID"];
                                    string name = (string)receivedMessage["name"];
                                    string mac = (string)receivedMessage["mac"];
                                    string side = (string)receivedMessage["side"];
                                    string asideonsuccess = (string)receivedMessage["asideonsuccess"];
                                    await BLEConnSingleDev(deviceID, name, mac, side, asideonsuccess);
                                    _statusDevices.status = STATUS.initialized;
                                }

                                break;
                            case "StartDeviceFlow":
                                if (_statusDevices.status == STATUS.initialized)
                                {
                                    // The value is read before the start sequence but parsed only
                                    // after it, so an invalid value throws once the device has
                                    // already been started.
                                    string booleanCalib = (string)receivedMessage["booleanCalib"];
                                    await StartSequenceProtocol();
                                    await Task.Delay(200);
                                    // The status returns to initialized after the start sequence
                                    // and a 200 ms pause, and before any calibration.
                                    _statusDevices.status = STATUS.initialized;
                                    NotifyStatus();
                                    // Boolean.Parse throws on a missing or invalid value. The
                                    // exception is caught by the outer handler.
                                    if (Boolean.Parse(booleanCalib) == true)
                                    {
                                        await StartCalibrationProcedure_ICO();
                                    }

                                    Logger.Verbose(
                                        $"[NamedPipes]<- StatusDevice: {_statusDevices.status.ToString()} ccW");
                                }
                                else
                                {
                                    InformGUI("DisableLoadingScreenErrorActivation");
                                    Logger.Warning("Device is already activated!");
                                }
                                break;
                            case "resetDongle":
                                resetDongle();
                                break;
                            case CommandStrings.UI_PERCH:

                                // Statuses other than initialized, syncing and activated produce
                                // no reply to this command.
                                switch (_statusDevices.status)
                                {
                                    case STATUS.initialized:
                                        InformGUI(MessageStrings.DISABLE_LOADING_SCREEN_ERROR_ACTIVATION);
                                        break;
                                    case STATUS.syncing:
                                    case STATUS.activated:
                                        // The session start time is stamped only on the first
                                        // activation, and a separator is written to the raw debug
                                        // log.
                                        if (!QuatelinTracking.firstTimeActivation)
                                        {
                                            QuatelinTracking.firstTimeActivation = true;
                                            QuatelinTracking.first_time = DateTime.Now;
                                            Logger.LogRawDebug(
                                                "\n****************************************\n"); // new session
                                        }

                                        // The activation status string is appended to
                                        // "CheckPairedDevices" and sent to the GUI as a single
                                        // message.
                                        string checkStatusResult = _statusDevices.GetActivationStatus();

                                        InformGUI("CheckPairedDevices" + checkStatusResult);
                                        break;
                                }

                                break;
                            case CommandStrings.ACTIVATE_ALGO:
                                switch (_runningMode)
                                {
                                    // In wireless syncing mode, a successful connection check is
                                    // reported to the GUI as a dongle error for the connected
                                    // hand.
                                    case RUNNING_MODE.wireless when _statusDevices.status == STATUS.syncing:
                                        bool results = await CheckBTLEconnected();
                                        if (results)
                                        {
                                            Logger.LogRawDebug("\n");
                                            Logger.Warning("Dongle disconnected! RESET DONGLE and RESTART!");
                                            if (_statusDevices.firstDevice.isConnected)
                                            {
                                                InformGUI("ErrorOrAskFirst");
                                            }
                                            else
                                            {
                                                InformGUI("ErrorOrAskSecond");
                                            }
                                        }

                                        break;

                                    // wireless case: in this test state is syncing -> devices are all in final position
                                    case RUNNING_MODE.wireless when _statusDevices.status == STATUS.syncing:
                                        _statusDevices.status = STATUS.activated;
                                        NotifyStatus();
                                        await StartPerch();
                                        Logger.Verbose(
                                            $"[NamedPipes]<- StatusDevice: {_statusDevices.status.ToString()} ccP");
                                        break;
                                    //wired
                                    case RUNNING_MODE.wired:
                                        await StartPerch();
                                        Logger.Verbose(
                                            $"[NamedPipes]<- StatusDevice: {_statusDevices.status.ToString()} ccP");
                                        break;
                                }

                                break;
                            case CommandStrings.UI_CHECK_AGAIN:
                                switch (_runningMode)
                                {
                                    case RUNNING_MODE.wired:
                                        // In wired mode, the list of connected devices is passed
                                        // under the "device" key, as a status request would carry
                                        // it.
                                        dict = new Dictionary<string, object>();
                                        dict.Add("device", await donglePort.GetConnectedDevices());
                                        await GetDeviceStatus(dict);
                                        break;
                                }

                                break;
                            case CommandStrings.DISCONNECTED:
                                _statusDevices.status = STATUS.initialized;
                                NotifyStatus();
                                break;
                            case "DisconnectFromSingleHand":
                                string deviceIDDisconnect = (string)receivedMessage["deviceID"];
                                // In wireless mode the status returns to initialized after the
                                // disconnect. In wired mode it is left as the disconnect set it.
                                await DisconnectFromSingleHand(deviceIDDisconnect);
                                if (_runningMode == RUNNING_MODE.wireless)
                                {
                                    _statusDevices.status = STATUS.initialized;
                                }
                                break;
                            case "DisconnectFromBoth":
                                await DisconnectFromBoth(receivedMessage);
                                if (_runningMode == RUNNING_MODE.wireless)
                                {
                                    _statusDevices.status = STATUS.initialized;
                                }
                                break;
                            case CommandStrings.CHECK_CONNECTION_DONGLE:
                                // The port check is reported first, then the firmware check, each
                                // as its own message with its own delay.
                                bool resultDongle = donglePort.IsOpen;
                                string resultCheckDongle = resultDongle ? "PortOpen" : "PortClosed";
                                await WriteOnSerialCharacteristicsAsync(RequestType.CheckDonglePort,
                                    Encoding.ASCII.GetBytes(resultCheckDongle), Constant.SLEEP_TIME);

                                resultDongle = await CheckBTLEconnected();
                                resultCheckDongle = resultDongle ? "FirmRespond" : "FirmNotRespond";
                                await WriteOnSerialCharacteristicsAsync(RequestType.CheckResponse,
                                    Encoding.ASCII.GetBytes(resultCheckDongle), 1000);
                                Logger.Warning("Check dongle connection");
                                break;
                            case CommandStrings.READY_TO_SYNC:
                                await WriteOnSerialCharacteristicsAsync(RequestType.CheckDonglePort,
                                    Encoding.ASCII.GetBytes("CheckGoSynch"), Constant.SLEEP_TIME);
                                break;

                            case CommandStrings.SHUTDOWN_APP_REQUESTED:
                                StopDevice();
                                break;
                            case CommandStrings.OPEN_SYSTEM_EXPLORER:
                                var target = (string)receivedMessage[PipesParams.TEXTURE_EXPLORER_PATH];
                                // Only an existing directory is opened. The path is quoted so that
                                // spaces stay in a single argument.
                                if (Directory.Exists(target))
                                {
                                    System.Diagnostics.Process.Start("explorer.exe", $"\"{target}\"");
                                }
                                else
                                {
                                    Logger.Warning("Couldn't open load dir");
                                }
                                break;
                            default:
                                break;

                        }
                    }

                    // Every debug flag key must be present whenever radioDebug is true. A missing
                    // key throws, and the outer catch logs it.
                    if (receivedMessage.ContainsKey("radioDebug") && (bool)receivedMessage["radioDebug"])
                    {
                        // radioDebug is read again here even though it is already known to be
                        // true, and it is passed as the first flag.
                        sendDebugSamples(Convert.ToBoolean(receivedMessage["radioDebug"].ToString()),
                                          Convert.ToBoolean(receivedMessage["uiTrackingDebug"].ToString()),
                                          Convert.ToBoolean(receivedMessage["algoDebug"].ToString()),
                                          Convert.ToBoolean(receivedMessage["dataProtocolDebug"].ToString()),
                                          Convert.ToBoolean(receivedMessage["blesDebug"].ToString()),
                                          Convert.ToBoolean(receivedMessage["calibrationDebug"].ToString()),
                                          Convert.ToBoolean(receivedMessage["rawSensorDataDebug"].ToString()),
                                          Convert.ToBoolean(receivedMessage["sensorOnMaskDebug"].ToString()),
                                          Convert.ToBoolean(receivedMessage["disableEncryption"].ToString()),
                                          Convert.ToBoolean(receivedMessage["enableLogger"].ToString()));
                    }
                }

            }
            catch (Exception exceptionStatus)
            {
                Logger.Error("Exception " + exceptionStatus.Message);
                Logger.Error(new System.Diagnostics.StackTrace().GetFrame(0).GetFileLineNumber().ToString() + "  " + exceptionStatus.StackTrace);
            }


        }

        public void ClosedCalibrationPanel()
        {
            // The status returns to initialized and the GUI is notified before the exit is logged.
            _statusDevices.status = STATUS.initialized;
            NotifyStatus();
            Logger.LogRawError("\n\n");
            Logger.Error("CALIBRATION STATUS EXIT!");
        }

        /// <summary>
        /// Every tick of either high-resolution timer runs this body on a new highest-priority
        /// thread and joins it at once. The Elapsed handler therefore blocks until the packet is
        /// written, and the call is in effect synchronous at raised priority.
        /// </summary>
        private void Timer_Elapsed_SendActuationsToDongle(object sender, HighResolutionTimerElapsedEventArgs e)
        {
            // The lambda contains no await, so although it is async it runs to completion before
            // Join returns.
            Thread thr = new Thread(async () =>
            {
                if (!CommandServer.Running)
                {
                    // A stopped server makes each tick sleep for 100 ms. Because the thread is
                    // joined, this also holds up the timer's Elapsed handler.
                    Thread.Sleep(100);
                    return;
                }

                // While calibrating, one null packet is written. lastPacketSent keeps later ticks
                // from writing it again.
                if (_statusDevices.status == STATUS.calibration && !lastPacketSent)
                {
                    WriteActToSerial(nullPacket);
                    lastPacketSent = true;
                    return;
                }

                // Outside the activated status nothing is written. lastPacketSent is not reset
                // here.
                if (_statusDevices.status != STATUS.activated) return;

                // Local mode always sends. Remote mode sends only while Program.stopCommunication
                // is false.
                if((_trackingAlgoMode == TRACKING_ALGO_MODE.remote && !Program.stopCommunication) || _trackingAlgoMode == TRACKING_ALGO_MODE.local_pc_algo)
                {
                    byte[] data = null;
                    // The queue is shared with producers on other threads, so the peek-and-remove
                    // must stay under this lock.
                    lock (queue)
                    {
                        if (queue.Count > 0)
                        {
                            data = queue.First.Value;
                            queue.RemoveFirst();
                        }
                        else
                            data = oldData == null ? nullPacket : oldData;
                    }
                    // A packet is written only when it differs from the previous one, so an
                    // unchanged actuation state is not re-sent every tick.
                    if (oldData == null || !oldData.SequenceEqual(data))
                    { 
                        WriteActToSerial(data);
                        // A copy is stored so that later changes to the queued array cannot alter
                        // what the next tick compares against.
                        oldData = data.Clone() as byte[];
                    }
                }
                
            });
            thr.Priority = ThreadPriority.Highest;
            thr.Start();
            thr.Join();
        }

        //// NATIVE FUNCTIONS FOR STATUS EVENT - PROGRAM LOGIC => GRPC => UI 
        public static bool CheckErrorsSensorDiagMask(bool[] bitDiagMask, int deviceId)
        {
            // Check if running sensor diagnostic error(s) need to be considered based on devices connected
            StatusDevices.Device device = deviceId == 0 ? _statusDevices.firstDevice : _statusDevices.secondDevice ;
            // Any deviceId other than 0 selected the second device's connection flags. Example: a
            // set bit at index 4 with slave 1 connected returns true, and with slave 1
            // disconnected it is ignored.
            bool hasErrors = false;
            // Index 0 is never examined. Bits 2–3 map to slave 2, bits 4–5 to slave 1 and bits 6–7
            // to the master. A set bit counts only when that sensor is reported connected.
            for (int i = 1; i < bitDiagMask.Length; ++i)
            {
                bool isBitSet = bitDiagMask[i];
                switch (i)
                {
                    case 2:
                    case 3:
                        if (device.isSlave2Connected && isBitSet) hasErrors = true;
                        break;

                    case 4:
                    case 5:

                        if (device.isSlave1Connected && isBitSet) hasErrors = true;
                        break;

                    case 6:
                    case 7:

                        if (device.isMasterConnected && isBitSet) hasErrors = true;
                        break;
                    // Only index 1 reaches the default case. It is the first iteration, so
                    // resetting hasErrors here does not hide errors found on later bits.
                    default:
                        hasErrors = false;
                        break;
                }
            }

            return hasErrors;
        }

        /// <summary>
        /// Keeps a per-device run of consecutive error packs. Any good pack resets the run to zero.
        /// The session is stopped only when the count exceeds toleratedConsecutiveErrors. For
        /// example, with a tolerance of 5, the sixth error in a row stops it.
        /// </summary>
        public static void CheckConsecutiveTrackingError(bool errorTrackingPack, int deviceID, bool isRight , byte sensorDiagMask, byte[] dataPack)
        {
            if (errorTrackingPack)
            {
                // keep track of number of errors
                consecutiveErrors[deviceID]++;
                var hand = isRight ? "RIGHT Hand" : "LEFT Hand";
                Logger.Error("Running sensor error - " + hand);
                Logger.LogRawDebug(Utils.GetTimestampLog() + "[PACK]     " + Utils.logHexPack(dataPack) + "\n");
            }
            else
            {
                consecutiveErrors[deviceID] = 0;
            }
            
            // if too many errors in a row stop middleware
            if (consecutiveErrors[deviceID] > toleratedConsecutiveErrors)
            {
                // From here the shutdown runs in order: set the status code, log the mask and
                // pack, disable the remote algorithm, blank all actuators on both hands, log
                // statistics, reset tracking counters, then stop the device.
                Program.SetStatusCode(StatusCode.CONNECTION_ERROR_DONGLE);
                
                
                // The mask and the raw pack are converted to hex text only for the error log.
                string sensorDiag = Utils.hexToString(new byte[] { sensorDiagMask });
                string logdump = Utils.logHexPack(dataPack);
                Logger.Error($"{toleratedConsecutiveErrors} consecutive Running Sensor errors: ({sensorDiag}) ---- {logdump}");
                Logger.Error("GOING TO STOP MIDDLEWARE...");

                remote_algo_activated = false;
                Logger.Error("STOP MIDDLEWARE");
                // erase force and temp and texture anyway

                setForce("0.0", "0.0", "0.0", HAND_SIDE.right.ToString());
                setForce("0.0", "0.0", "0.0", HAND_SIDE.left.ToString());

                setTemperature("255", HAND_SIDE.right.ToString());
                setTemperature("255", HAND_SIDE.left.ToString());

                setTexture("255", "0.5", "0.0", "0.5", "100", HAND_SIDE.right.ToString());
                setTexture("255", "0.5", "0.0", "0.5", "100", HAND_SIDE.left.ToString());

                // Statistics are logged before the BSC baselines and counters below are cleared,
                // because they are computed from those values.
                LogRunningSessionsStats();

                QuatelinTracking.Reset_TOF_Count_Right = 0;
                QuatelinTracking.Reset_TOF_Count_Left = 0;

                QuatelinTracking._checkedFirstBSC_Right = false;
                QuatelinTracking._checkedFirstBSC_Left = false;

                QuatelinTracking._firstBSCRight = 0f;
                QuatelinTracking._firstBSCLeft = 0f;

                _countMessagesFromClient = 0;
                _countMessagesToClient = 0;

                StopDevice();

                // errorMessage names the bracelet side that caused the stop.
                errorMessage = $"Error with {(isRight? "right" : "left")} bracelet";
                // The counter is reset after the stop so that a later session starts counting from
                // zero.
                consecutiveErrors[deviceID] = 0;
            }
        }

        private static void LogRunningSessionsStats()
        {
            // BSC counts are measured from the first value seen in the session. For example, a
            // total of 1200 with a first value of 200 gives 1000.
            float bsc_right = QuatelinTracking.total_bsc_right - QuatelinTracking._firstBSCRight;
            float bsc_left = QuatelinTracking.total_bsc_left - QuatelinTracking._firstBSCLeft;
            // This is the percentage of BSC samples that produced no algorithm step. For example,
            // 1000 BSC and 950 steps gives 5.00%. With zero BSC the float division yields NaN or
            // infinity instead of throwing.
            float perc_new_right = ((bsc_right - (float)QuatelinTracking.algo_steps_right) / bsc_right) * 100.0f;
            float perc_new_left = ((bsc_left - (float)QuatelinTracking.algo_steps_left) / bsc_left) * 100.0f;

            Logger.LogRawDebug("\n****************************************\n\n");
            Logger.LogRawDebug("RUNNING SESSION STATISTICS: \n");

            Logger.LogRawDebug("BSC RIGHT : " + (QuatelinTracking.total_bsc_right - QuatelinTracking._firstBSCRight) + "\n");
            Logger.LogRawDebug("Algo Steps Right: " + QuatelinTracking.algo_steps_right + "\n");
            Logger.LogRawDebug("BSC Right Lost: " + perc_new_right.ToString("0.00") + "%\n");

            Logger.LogRawDebug("BSC LEFT : " + (QuatelinTracking.total_bsc_left - QuatelinTracking._firstBSCLeft) + "\n");
            Logger.LogRawDebug("Algo Steps Left : " + QuatelinTracking.algo_steps_left + "\n");
            Logger.LogRawDebug("BSC Left Lost: " + perc_new_left.ToString("0.00") + "%\n");

            Logger.LogRawVerbose("Messages from Client: " + _countMessagesFromClient + "\n");
            Logger.LogRawVerbose("Messages to Client: " + _countMessagesToClient + "\n");

            Logger.LogRawDebug("\n****************************************\n\n");
        }


        /////////////////////
        // SERIAL PROTOCOL
        /////////////////////

        private void WriteActToSerial(byte[] data)
        {
            // Actuation writes are silently dropped while the dongle port is absent or closed.
            if(donglePort == null || !donglePort.IsOpen)
            {
                return;
            }
            // The actuation bytes are wrapped in an Act&TrackData request and written without
            // waiting for a response.
            byte[] pack = zenmeTecProtocol.RequestActAndTrackData(data);
            donglePort.Write("Act&TrackData", pack, LOG_TYPE.DEBUG);
        }

        private async Task emptyDonglePortBuffers()
        {
            // A timeout config pack with a two-byte value is written, and the method waits for its
            // response.
            await donglePort.WritePackAndWaitResponseAsync("EmptyCommunication", zenmeTecProtocol.RequestSetParam(ConfigParam.timeout,new byte[2]{ 10,0}),1,Constant.SLEEP_TIME, Constant.RESPONSE_TIMEOUT);
            
        }

        private async Task setDonglePort(string portName, DongleType type)
        {
            // The port is closed before reopening, so a second call can switch to another port
            // name.
            if (donglePort.IsOpen)
            {
                Logger.Debug($"Dongle port {portName} is open - going to close");
                
                donglePort.Close();
            }
            // MessageReceived
            donglePort.MessageReceived -= handleTrackingMessage;
            donglePort.MessageReceived += handleTrackingMessage;
            donglePort.MessageReceived -= handleDeviceStatusResponse;
            donglePort.MessageReceived += handleDeviceStatusResponse;
            
            donglePort.MessageReceived -= handleImuCalibrationResult;
            donglePort.MessageReceived += handleImuCalibrationResult;

            donglePort.MessageReceived -= handleSensorOnMaskResponse;
            donglePort.MessageReceived += handleSensorOnMaskResponse;

            // The start sequence runs only after Open has completed.
            await donglePort.Open(portName, type);
            // The start sequence is run on every (re)open, so a freshly opened port is always
            // initialised.
            await this.StartSequenceProtocol();
        }

        private void handleTrackingMessage(System.Object sender, DongleMessageReceivedEventArgs e)
        {
            // it's a tracking pack
            if (_statusDevices.status != STATUS.activated)
            {
                return;
            }

            ZenmeTecResponse message = e.Message;

            // Only packs with raw id 15 are tracking responses. Others are left for the remaining
            // MessageReceived listeners.
            if (message.RawPackId != (byte)ZenmeTecProtocol.ActAndTrackData) // track response
            {
                return ;
            }
            
            // Marks the message as consumed so the other subscribed listeners skip it.
            e.Processed(); // Prevent duplicate processing by other listeners
            
            // check tracking pack integrity
            if (message.InternalError)
            {
                // An invalid tracking pack goes to handleTrackingInvalidResponse and is not logged
                // or tracked below.
                handleTrackingInvalidResponse(message);
                return;
            }
            // Byte 0 of the data pack is the device id. Any id other than the first bracelet's is
            // treated as the second bracelet.
            Bracelet device = (Convert.ToInt32(message.DataPack[0]) == firstBracelet.DeviceID) ? firstBracelet : secondBracelet;

            // Every valid tracking pack is logged before routing, whichever algorithm mode is
            // active.
            logTrackingBlocks(message);

            switch (_trackingAlgoMode)
            {
                case TRACKING_ALGO_MODE.local_pc_algo:
                    handleLocalTrackingTouchDiver(message);
                    break;
                case TRACKING_ALGO_MODE.remote:
                    // In remote mode only TouchDiver and TouchKey devices are handled. Packs from
                    // any other device type are consumed without further handling.
                    switch (device.DeviceType)
                    {
                        case DeviceType.TouchDiver:
                            if (rawSensorOnMaskActive)
                            {
                               handleSensorOnMaskTouchDiver(message);
                            }
                            else
                            {
                                handleRemoteTrackingTouchDiver(message);
                            }
                            break;
                        case DeviceType.TouchKey:
                            handleTrackingTouchKey(message);
                            break;
                    }

                    break;
            }
        }

        private void handleLocalTrackingTouchDiver(ZenmeTecResponse message)
        {
            // in case of local tracking
            byte[] composed = oldToSDK_DefaultClient_Local;
            bool isRight = false;

            byte[] dataPack = message.DataPack;
            int deviceId = Convert.ToInt32(dataPack[0]);
            // Byte 2 carries the sensor diagnostic mask that is checked for running-sensor errors
            // below.
            byte sensorDiagMask = dataPack[2];
            bool[] bitDiagMask = Utils.GetBitArray(sensorDiagMask);


            // Only device ids 0 and 1 are accepted. Any other id is logged as a side error and
            // nothing is sent.
            if (deviceId == 0 || deviceId == 1)
            {

                // isRight is true when the pack comes from the bracelet assigned to the right
                // hand.
                if (deviceId == firstBracelet.DeviceID)
                {
                    isRight = (firstBracelet.handSide == HAND_SIDE.right);
                }
                else if (deviceId == secondBracelet.DeviceID)
                {
                    isRight = (secondBracelet.handSide == HAND_SIDE.right);
                }


                // retrieve the hand closure value from the pack from dongle
                closurePercentageIndex = dataPack[3];
                closurePercentageThumb = dataPack[6];
                closurePercentageMiddle = dataPack[9];
                closurePercentagePalm = dataPack[12];

                // The raw data log is written before the device check, so packs from a bracelet
                // with no devices are still logged.
                if (_enableRawDataLog)
                    Logger.LogLocalRawData(dataPack, isRight, _trackDataSelectionMode);
                // Packs from a bracelet with no devices registered return before error counting
                // and before anything is sent to clients.
                if (!_statusDevices.BraceletHasDevices(isRight))
                    return;
                // The error check uses the parsed diagnostic mask, and the consecutive-error
                // counter logs the full raw packet.
                bool isErrorRunningSensors = CheckErrorsSensorDiagMask(bitDiagMask, deviceId);
                CheckConsecutiveTrackingError(isErrorRunningSensors, deviceId, isRight, sensorDiagMask, message.RawPacket);

                // The closure values are passed in the order index, middle, thumb, palm, which is
                // not the order they are read from the pack.
                composed = QuatelinTracking.ComposeTrackingPackToSDK_DefaultClient(composed, isRight, closurePercentageIndex, closurePercentageMiddle, closurePercentageThumb, closurePercentagePalm);
                if (CommandServer.IsClientConnected)
                {
                    try
                    {
                        String message_str = "";
                        // The composed bytes are joined with colons. For example, {1, 20, 3}
                        // becomes "1:20:3".
                        message_str += string.Join(':'.ToString(), composed);

                        // 3 compose algo remote message
                        byte[] messageSDK = ZenmeTecProtocol.ComposeTrackingMessage(message_str, _trackingAlgoMode, _desiredClient);

                        // Only a successful send is logged. A failed send is neither logged nor
                        // retried.
                        if (CommandServer.Send(messageSDK))
                        {
                            Logger.Verbose("[SENT_TO_SDK_CLIENT]  - Tracking : " + message_str);
                        }
                    }
                    catch (Exception exceptionStatus)
                    {
                        Logger.Error(" " + exceptionStatus.Message + "\n" + exceptionStatus.StackTrace);
                    }
                }
                // The composed packet is kept as the base for the next pack, even when no client
                // is connected.
                oldToSDK_DefaultClient_Local = composed;
            }
            else
            {
                Logger.Error("Act&TrackData: Side error:");
            }
        }

        static private void handleRemoteTrackingTouchDiver(ZenmeTecResponse message)
        {
            object lockObject_algo = new object();
            // The tracking algorithm runs on a highest-priority thread that is joined immediately,
            // so the caller waits for it to finish.
            Thread thr = new Thread(() =>
            {
                lock (lockObject_algo)
                {
                    QuatelinTracking.RunFingerTrackingAlgo(message);
                }
            });
            thr.Priority = ThreadPriority.Highest;
            thr.Start();
            thr.Join();
            
        }

        // SENSOR ON MASK
        static private void handleSensorOnMaskTouchDiver(ZenmeTecResponse message)
        {
            object lockObject_SensorOnMask = new object();
            // The analog sensor flow runs the same way: on a joined highest-priority thread.
            Thread thr = new Thread(() =>
            {
                lock (lockObject_SensorOnMask)
                {
                    AnalogSensorsFlow.ManageAnalogSensorsRawData(message);
                }
            });
            thr.Priority = ThreadPriority.Highest;
            thr.Start();
            thr.Join();
        }
    }
}
