using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Windows.Foundation.Collections;
using HighResTimer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZenmeTec;
using ZenmeTec.Client;


namespace EvteMex
{
    /// <summary>
    /// Program state shared by the other parts of Program, and members they call: the dongle port,
    /// device connection and status, the session start, the tracking sent to the client,
    /// actuation, IMU calibration, textures, thimble configuration and the log.
    /// </summary>
    partial class Program
    {
        // Dongle and status
        internal static Dongle donglePort = new Dongle();
        static StatusDevices _statusDevices = new StatusDevices();
        /// <summary>
        /// Last status sent to the GUI; non-null so that the first compare in
        /// NotifyMiddlewareStatusToGui works.
        /// </summary>
        static StatusDevices _oldStatus = new StatusDevices();
        static MiddlewareStatusMessage _lastMiddlewareStatus;
        static DevicesStatusMessage _lastDevicesStatus;
        static string errorMessage = "";
        static bool _stopAskingDeviceStatus;
        HashSet<int> infoAckReceived = new HashSet<int>();

        // Tracking settings and state
        static TRACKING_ALGO_MODE _trackingAlgoMode;
        static TRACK_DATA_SELECTION _trackDataSelectionMode;
        internal static TRACKING_CLIENT_VERSION _desiredClient;
        internal static CLIENT_VERSION _clientVersion;
        internal static FINGER_CLOSURE _fingerClosure;
        internal static bool remote_algo_activated;
        bool rawSensorOnMaskActive;
        bool switchSensorOnMaskOccurred;
        internal static bool rawData2Client;
        static bool stopCommunication;
        internal static bool new_data_dx;
        internal static bool new_data_sx;
        internal static bool _enableRawDataLog;
        bool _enableAutoconnection;

        // Calibration
        internal static bool StopReceivingStartCalibration_dx;
        internal static bool StopReceivingStartCalibration_sx;
        internal static bool StopReceivingStopCalibration_dx;
        internal static bool StopReceivingStopCalibration_sx;
        internal static bool lastCalibrationGoneWrong;
        internal static bool firstSession;
        internal static bool calibrationStartedSent;
        internal static byte lastCalibrationStatus_dx;
        internal static byte lastCalibrationStatus_sx;

        // Closures sent to the SDK client
        internal static byte closurePercentageIndex;
        internal static byte closurePercentageThumb;
        internal static byte closurePercentageMiddle;
        internal static byte closurePercentagePalm;
        internal static Vector3 _PERCENTAGE_CLOSURES;
        internal static Vector3 _PERCENTAGE_CLOSURES_SX;
        /// <summary>
        /// 4 closures x 2 hands (QuatelinTracking.InitializeTrackingDATA).
        /// </summary>
        internal static byte[] oldToSDK_DefaultClient = new byte[8];
        /// <summary>
        /// 3 closures x 2 hands.
        /// </summary>
        internal static byte[] oldToSDK_SpecifiedClient = new byte[6];
        static byte[] oldToSDK_DefaultClient_Local = new byte[8];
        /// <summary>
        /// Twelve zero bytes: the six int16 accelerometer and gyroscope values of one 13-byte sensor
        /// block all zero.
        /// </summary>
        internal static byte[] patternToFind_Zeros = new byte[12];

        // Actuation
        /// <summary>
        /// Zero actuation for both bracelets: the Device.Reset() bytes of each actuation point
        /// (THUMB, INDEX, MIDDLE, PALM), first bracelet then second.
        /// </summary>
        static byte[] nullPacket = Enumerable.Range(0, 2)
            .SelectMany(hand => new[] { ACTUATION_POINT.THUMB, ACTUATION_POINT.INDEX, ACTUATION_POINT.MIDDLE, ACTUATION_POINT.PALM })
            .SelectMany(point =>
            {
                Device device = new Device(point);
                device.Reset();
                return device.getBytes();
            })
            .ToArray();
        static byte[] actBytesToSend = nullPacket;
        static LinkedList<byte[]> queue = new LinkedList<byte[]>();
        static DebugInfoUI debugInfoUI = new DebugInfoUI();

        // Errors and counters
        /// <summary>
        /// Consecutive running-sensor errors per device id 0/1.
        /// </summary>
        static int[] consecutiveErrors = new int[2];
        static int toleratedConsecutiveErrors = 5;
        static int imuSampleRateRetries;
        static int _countMessagesFromClient;
        static int _countMessagesToClient;
        /// <summary>
        /// Target IMU sample rate in Hz.
        /// </summary>
        internal static byte _imuSampleRate_Standalone = 100;

        // Textures
        bool _stopUploadTextureProcess;
        internal static string _customTextFileName = "";
        static Dictionary<int, byte[]> TextureMap = new Dictionary<int, byte[]>();

        /// <summary>
        /// The first simulated device.
        /// </summary>
        const string MAC_ADDRESS_DEVICE_1 = "00:00:00:00:00:00";

        // Dongle port: reopening, probing and resetting it

        /// <summary>
        /// Reopens the dongle port with its last port name and type when it was opened before but is
        /// no longer open. Close() clears PortName, so a port closed on purpose stays closed.
        /// </summary>
        static void ResetIfDongleDisconnected(string tag)
        {
            if (donglePort.IsOpen || string.IsNullOrEmpty(donglePort.PortName))
            {
                return;
            }

            Logger.Warning($"{tag} - dongle port {donglePort.PortName} is closed, reopening");
            try
            {
                donglePort.Open(donglePort.PortName, donglePort.Type).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Logger.Error($"{tag} - reopening dongle port failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Probes portName with a separate Dongle, closed again afterwards: true when it opened and
        /// answered the firmware request.
        /// </summary>
        bool RealDongleConnect(string portName)
        {
            Dongle probe = new Dongle();
            try
            {
                probe.Open(portName, DongleType.Unknown).GetAwaiter().GetResult();
                return !string.IsNullOrEmpty(probe.FirmwareVersion);
            }
            catch (Exception ex)
            {
                Logger.Debug($"No dongle on {portName}: {ex.Message}");
                return false;
            }
            finally
            {
                probe.Close();
            }
        }

        /// <summary>
        /// Closes the dongle port and opens it again on the same port name and type.
        /// </summary>
        async void resetDongle()
        {
            string portName = donglePort.PortName;
            DongleType type = donglePort.Type;
            if (string.IsNullOrEmpty(portName))
            {
                Logger.Warning("resetDongle - no dongle port was opened");
                return;
            }

            try
            {
                await setDonglePort(portName, type);
            }
            catch (Exception ex)
            {
                Logger.Error($"resetDongle - reopening {portName} failed: {ex.Message}");
            }
        }

        // Device connection and status

        /// <summary>
        /// Connects the devices the GUI picked from the scan list ("Devices": their MAC
        /// addresses), one after the other as ConnectDevice does, each in the connected status.
        /// </summary>
        async Task BLEConnDev(ValueSet message)
        {
            foreach (string mac in (string[])message["Devices"])
            {
                _statusDevices.status = STATUS.connected;
                await CheckIfNeedToConnectDevice(new MacAddress(mac).Bytes);
            }
        }

        /// <summary>
        /// Connects one device as ConnectDevice does, then puts its bracelet on the hand side
        /// given by name (RIGHT, LEFT); a side that does not parse keeps the bracelet's side.
        /// </summary>
        async Task BLEConnSingleDev(string deviceID, string name, string mac, string side, string asideonsuccess)
        {
            Logger.Debug($"BLEConnSingleDev {deviceID} {name} {mac} {side} {asideonsuccess}");
            MacAddress address = new MacAddress(mac);
            await CheckIfNeedToConnectDevice(address.Bytes);
            Bracelet bracelet = address.Equals(firstBracelet.MacAddress) ? firstBracelet : address.Equals(secondBracelet.MacAddress) ? secondBracelet : null;
            if (bracelet != null && Enum.TryParse(side, out HAND_SIDE handSide))
            {
                bracelet.handSide = handSide;
            }
        }

        /// <summary>
        /// Releases the device of the bracelet slot deviceID ("0" first, "1" second), if it has one.
        /// </summary>
        async Task DisconnectFromSingleHand(string deviceID)
        {
            Bracelet bracelet = int.Parse(deviceID) == firstBracelet.DeviceID ? firstBracelet : secondBracelet;
            if (bracelet.MacAddress != null)
            {
                await ReleaseDevice(bracelet.MacAddress);
            }
        }

        async Task DisconnectFromBoth(ValueSet message)
        {
            await ReleaseAllDevicesBTLEConnected_CloseReq();
        }

        /// <summary>
        /// Asks each connected bracelet for its status (the replies update the bracelets through
        /// handleDeviceStatusResponse) and sends the resulting status.
        /// </summary>
        async Task GetDeviceStatus(IDictionary<string, object> message)
        {
            int nDevices = _statusDevices.GetNumberDeviceConnected();
            foreach (Bracelet bracelet in new[] { firstBracelet, secondBracelet }.Where(b => b.isConnected))
            {
                await GetDeviceStatus(bracelet, nDevices);
            }
            _statusDevices.UpdateStatusDevices(firstBracelet, secondBracelet);
            NotifyStatus();
        }

        /// <summary>
        /// Whether the favourites hold this MAC address, in either case.
        /// </summary>
        internal static async Task<bool> CheckMacAddressAlreadyExists(string macAddress)
        {
            return (await FavoriteDevicesUtils.Load()).Any(d => string.Equals(d.MacAddress, macAddress, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// After a connection: the connection check reads the parameters of each linked device
        /// (firmware integrity, serial number, texture map, IMU sample rate) and sends the status;
        /// then the IMU sample rate of each bracelet that asks for it is checked, and set again
        /// when it is wrong.
        /// </summary>
        async Task RetrieveDeviceParams_AndSendCurrentStatus()
        {
            await CheckConnectionResults();
            int nDevices = _statusDevices.GetNumberDeviceConnected();
            foreach (Bracelet bracelet in new[] { firstBracelet, secondBracelet }.Where(b => b.isConnected && b.AskForImuSampleRate_SensorOnMask))
            {
                await RetrySetImuSampleRate(bracelet, nDevices);
            }
        }

        /// <summary>
        /// A device-status reply (pack id 4) updates the bracelet with its device id, and the status
        /// the start checks read, and counts as that device's acknowledgement; every other message
        /// is left alone.
        /// </summary>
        void handleDeviceStatusResponse(object sender, DongleMessageReceivedEventArgs e)
        {
            if (e.Message.RawPackId != (byte)ProtocolPackIDs.GET_DEVICE_STATUS || e.Message.InternalError)
            {
                return;
            }

            e.Processed();
            DeviceStatusResponse status = new DeviceStatusResponse(e.Message.DataPack);
            Bracelet bracelet = firstBracelet.DeviceID == status.DeviceID ? firstBracelet : secondBracelet.DeviceID == status.DeviceID ? secondBracelet : null;
            if (bracelet != null)
            {
                bracelet.sensorMaster = status.Master;
                bracelet.sensorSlave1 = status.Slave1;
                bracelet.sensorSlave2 = status.Slave2;
                bracelet.ChargeDetected = status.ChargeDetected;
                _statusDevices.UpdateStatusDevices(firstBracelet, secondBracelet);
            }
            infoAckReceived.Add(status.DeviceID);
        }

        /// <summary>
        /// Every connected bracelet has answered the last status request.
        /// </summary>
        bool StatusReceivedForConnectedDevices()
        {
            return new[] { firstBracelet, secondBracelet }.All(b => !b.isConnected || infoAckReceived.Contains(b.DeviceID));
        }

        /// <summary>
        /// A connection confirm (pack id 0) while connecting: a failed one (status 255) ends the
        /// attempt as CheckErrorOnConnectionConfirm says, a good one moves the status to
        /// DEVICE_CONNECTED, which the connection check after the wait acts on.
        /// </summary>
        async void ConnectConfirmMessageParser(object sender, DongleMessageReceivedEventArgs e)
        {
            if (e.Message.RawPackId != 0 || _statusDevices.status != STATUS.CONNECTING)
            {
                return;
            }

            e.Processed();
            Logger.LogResponse("ConnectionConfirm", e.Message.RawPacket);
            if (e.Message.RawPacket[4] == (byte)STATUS_CODE.CONNECTION_KO)
            {
                await CheckErrorOnConnectionConfirm(e.Message);
                return;
            }
            _statusDevices.status = STATUS.DEVICE_CONNECTED;
        }

        async Task TurnOffDevices()
        {
            await ReleaseAllDevicesBTLEConnected_CloseReq();
        }

        /// <summary>
        /// True when the dongle port is open and every connected bracelet answers a ping.
        /// </summary>
        async Task<bool> CheckBTLEconnected()
        {
            ResetIfDongleDisconnected("CheckBTLEconnected");
            if (!donglePort.IsOpen)
            {
                return false;
            }
            foreach (Bracelet bracelet in new[] { firstBracelet, secondBracelet }.Where(b => b.isConnected))
            {
                if (!await donglePort.IsConnectedTo(bracelet.MacAddress, 500))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The wireless write path: the data goes out on the dongle port, then n ms pass.
        /// </summary>
        async Task WriteOnSerialCharacteristicsAsync(RequestType requestType, byte[] data, int n)
        {
            donglePort.Write(requestType.ToString(), data);
            await Task.Delay(n);
        }

        /// <summary>
        /// Sends the middleware and devices status to the SDK clients even when unchanged.
        /// </summary>
        void UpdateClients(int value)
        {
            NotifyMiddlewareStatusToClient(true);
            NotifyDevicesStatusToClient(true);
        }

        // Session start: buffers, client parameters, sensor-on-mask

        /// <summary>
        /// Empties the algorithm output queues (right then left, the order StopDevice locks them
        /// in), forgets the last outputs sent, and sizes the packs sent to the client for the
        /// desired client.
        /// </summary>
        static void InitializeBuffers()
        {
            lock (algo_outputs_dx)
            {
                lock (algo_outputs_sx)
                {
                    algo_outputs_dx.Clear();
                    algo_outputs_sx.Clear();
                    lastTracking_dx = null;
                    lastTracking_sx = null;
                }
            }
            QuatelinTracking.InitializeTrackingDATA(_desiredClient);
            oldToSDK_DefaultClient_Local = new byte[8];
        }

        /// <summary>
        /// The client's track type names the tracking client, by name or number as
        /// ChangeTrackingClient takes it (e.g. "1" or "TYPE1"); any other text leaves it.
        /// </summary>
        void ProcessClientParams(string trackType)
        {
            if (Enum.TryParse(trackType, out TRACKING_CLIENT_VERSION client))
            {
                _desiredClient = client;
            }
        }

        /// <summary>
        /// The activation starts the session on the connected devices.
        /// </summary>
        Task StartPerch()
        {
            InitializeBuffers();
            StartDevice();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads the sensor-on-mask param of the connected devices; handleSensorOnMaskResponse
        /// takes each reply into rawSensorOnMaskActive, which is returned (unchanged when the
        /// dongle is not connected).
        /// </summary>
        async Task<bool> ReadSensorOnMask()
        {
            try
            {
                await donglePort.ReadParam(ConfigParam.SENSOR_ON_MASK, _statusDevices.GetNumberDeviceConnected());
            }
            catch (DongleNotConnected)
            {
            }
            return rawSensorOnMaskActive;
        }

        /// <summary>
        /// A config-param reply (pack id 2) for SENSOR_ON_MASK stores whether sensor-on-mask is
        /// active and flags a change; every other message is left alone.
        /// </summary>
        void handleSensorOnMaskResponse(object sender, DongleMessageReceivedEventArgs e)
        {
            byte[] data = e.Message.DataPack;
            if (e.Message.RawPackId != (byte)ProtocolPackIDs.GET_CONFIG_PARAM || e.Message.InternalError || data.Length < 3 || data[1] != (byte)ConfigParam.SENSOR_ON_MASK)
            {
                return;
            }

            e.Processed();
            bool active = data[2] != 0;
            if (active != rawSensorOnMaskActive)
            {
                switchSensorOnMaskOccurred = true;
            }
            rawSensorOnMaskActive = active;
        }

        // Tracking sent to the client

        /// <summary>
        /// Last algorithm output of each hand that went to the client; null before the first.
        /// </summary>
        static string lastTracking_dx;
        static string lastTracking_sx;

        /// <summary>
        /// The tracking timer's tick: the oldest queued output of each hand (a hand with nothing
        /// new queued gives its last one again) is added field by field to the other hand's, as
        /// each holds zeros in the other hand's fields, and goes to the client as one tracking
        /// message.
        /// </summary>
        void Timer_Elapsed_SendTrackingToClient(object sender, HighResolutionTimerElapsedEventArgs e)
        {
            // Only the remote algorithm queues outputs: with none queued there is nothing to send.
            if (algo_outputs_dx.Count == 0 && algo_outputs_sx.Count == 0)
            {
                return;
            }
            lock (algo_outputs_dx)
            {
                if (algo_outputs_dx.Count > 0)
                    lastTracking_dx = algo_outputs_dx.Dequeue();
            }
            lock (algo_outputs_sx)
            {
                if (algo_outputs_sx.Count > 0)
                    lastTracking_sx = algo_outputs_sx.Dequeue();
            }
            try
            {
                string trackingData = lastTracking_dx == null ? lastTracking_sx
                    : lastTracking_sx == null ? lastTracking_dx
                    : QuatelinTracking.CombineTrackingPack(lastTracking_dx, lastTracking_sx);
                if (CommandServer.Send(ZenmeTecProtocol.ComposeTrackingMessage(trackingData, _trackingAlgoMode, _desiredClient)))
                {
                    _countMessagesToClient++;
                    Logger.Verbose("[SENT_TO_SDK_CLIENT]  - Tracking : " + trackingData);
                }
            }
            catch (Exception exception)
            {
                Logger.Error(" " + exception.Message + "\n" + exception.StackTrace);
            }
        }

        // Actuation of the hands' points

        /// <summary>
        /// Force of the hand's actuation points (fx, fy, fz, each 0..1 of the loop's force range).
        /// </summary>
        static void setForce(string fx, string fy, string fz, string handSide, string extra = "")
        {
            Actuate(handSide, extra, (device, finger) =>
            {
                device.force = new[] { Utils.ParseFloat(fx), Utils.ParseFloat(fy), Utils.ParseFloat(fz) };
                finger.force = new DebugInfoUI.DebugForce(device.force[0], device.force[1], device.force[2]);
            });
        }

        /// <summary>
        /// Temperature of the hand's actuation points: 0..1 of the loop's temperature range, 255 off.
        /// </summary>
        static void setTemperature(string temperature, string handSide, string extra = "")
        {
            Actuate(handSide, extra, (device, finger) =>
            {
                device.temperature = Utils.ParseFloat(temperature);
                finger.temperature = new DebugInfoUI.DebugTemperature(device.temperature);
            });
        }

        /// <summary>
        /// Texture of the hand's actuation points: texture id (255 none), its velocity (0..1 each)
        /// and volume (0..100).
        /// </summary>
        static void setTexture(string textureId, string vx, string vy, string vz, string volume, string handSide, string extra = "")
        {
            Actuate(handSide, extra, (device, finger) =>
            {
                device.textureId = (int)Utils.ParseFloat(textureId);
                device.velocity = new[] { Utils.ParseFloat(vx), Utils.ParseFloat(vy), Utils.ParseFloat(vz) };
                device.volume = Utils.ParseFloat(volume);
                finger.texture = new DebugInfoUI.DebugTexture(device.textureId, device.velocity[0], device.velocity[1], device.velocity[2], (int)device.volume);
            });
        }

        /// <summary>
        /// Applies a change to the devices of the bracelet on the named side (a HAND_SIDE name such
        /// as "right" or "RIGHT") and to their fingers in debugInfoUI, then sends the packet. The
        /// last field of a client message names one actuation point (e.g. "INDEX"); without it
        /// every point of the hand changes.
        /// </summary>
        static void Actuate(string handSide, string point, Action<Device, DebugInfoUI.DebugFinger> change)
        {
            if (!Enum.TryParse(handSide, out HAND_SIDE side) || (side != HAND_SIDE.RIGHT && side != HAND_SIDE.LEFT))
            {
                return;
            }
            Bracelet bracelet = side == HAND_SIDE.RIGHT ? GetRightBracelet() : GetLeftBracelet();
            DebugInfoUI.DebugHand hand = side == HAND_SIDE.RIGHT ? debugInfoUI.rightHand : debugInfoUI.leftHand;
            bool onePoint = Enum.TryParse(point, out ACTUATION_POINT only);
            lock (queue)
            {
                foreach (Device device in bracelet.Devices.Where(d => !onePoint || d.actuationPoint == only))
                {
                    change(device, hand.getFinger(device.actuationPoint));
                }
                SendBytesActToDongle();
            }
        }

        /// <summary>
        /// Takes the packets of both bracelets' devices into actBytesToSend (first bracelet then
        /// second, as nullPacket) and queues them for the actuation timer
        /// (Timer_Elapsed_SendActuationsToDongle), which writes them while a session runs.
        /// </summary>
        static void SendBytesActToDongle()
        {
            lock (queue)
            {
                actBytesToSend = firstBracelet.Devices.Concat(secondBracelet.Devices).SelectMany(device => device.getBytes()).ToArray();
                queue.AddLast(actBytesToSend);
            }
        }

        /// <summary>The bracelet whose side is left (SetDevicesSide may swap the slots' sides).</summary>
        static Bracelet GetLeftBracelet()
        {
            return firstBracelet.handSide == HAND_SIDE.LEFT ? firstBracelet : secondBracelet;
        }

        /// <summary>The bracelet whose side is right.</summary>
        static Bracelet GetRightBracelet()
        {
            return firstBracelet.handSide == HAND_SIDE.RIGHT ? firstBracelet : secondBracelet;
        }

        /// <summary>
        /// The GUI's actuation test: "DebugInfo" holds a DebugInfoUI as JSON, in the form that the
        /// DebugInfo message sends; every finger of both hands is actuated with its values, which
        /// become the debug info.
        /// </summary>
        void CreateActDataPackTestDebug(ValueSet message)
        {
            if (!message.TryGetValue("DebugInfo", out object json))
            {
                return;
            }
            DebugInfoUI test = JsonConvert.DeserializeObject<DebugInfoUI>((string)json);
            lock (queue)
            {
                foreach ((Bracelet bracelet, DebugInfoUI.DebugHand hand) in new[] { (GetRightBracelet(), (DebugInfoUI.DebugHand)test.rightHand), (GetLeftBracelet(), test.leftHand) })
                {
                    foreach (Device device in bracelet.Devices)
                    {
                        DebugInfoUI.DebugFinger values = hand.getFinger(device.actuationPoint);
                        device.force = new[] { values.force.fx, values.force.fy, values.force.fz };
                        device.temperature = values.temperature.value;
                        device.textureId = values.texture.id;
                        device.velocity = new[] { values.texture.vx, values.texture.vy, values.texture.vz };
                        device.volume = values.texture.volume;
                    }
                }
                debugInfoUI = test;
                SendBytesActToDongle();
            }
        }

        // IMU calibration

        /// <summary>
        /// IMU calibration offsets (ConfigParam.ICO) by device id, as GetConfigParam_ICO last read
        /// them.
        /// </summary>
        Dictionary<int, byte[]> deviceOffsets = new Dictionary<int, byte[]>();

        /// <summary>
        /// Asks the GUI for its warning window, shown instead of starting the calibration when
        /// both wireless devices are connected.
        /// </summary>
        void ShowWarningWindow_Program()
        {
            _ = conn.SendMessageAsync(new ValueSet { { "Command", "ShowWarningWindow" } });
        }

        /// <summary>
        /// Reads the IMU calibration offsets of the connected devices; a device that does not
        /// answer has none.
        /// </summary>
        async Task GetConfigParam_ICO()
        {
            deviceOffsets = await donglePort.ReadParam(ConfigParam.ICO, _statusDevices.GetNumberDeviceConnected());
        }

        /// <summary>
        /// True when the bracelet's offsets, as last read, equal the tracking offsets given for
        /// its hand: 24 floats, master then slaves 1-3, each accel X/Y/Z then gyro X/Y/Z (the
        /// DeviceOffsetsJSON order), compared at the 6 decimals ConvertOffsetsFromBytesToFloat
        /// keeps. A bracelet whose offsets were not read is not calibrated.
        /// </summary>
        Task<bool> CheckTrackingValues(Bracelet bracelet, ThimblesTrackingData offsets, int nDevices)
        {
            float[] expected = new[] { offsets.master, offsets.slave1, offsets.slave2, offsets.slave3 }
                .SelectMany(t => new[] { t.accelX, t.accelY, t.accelZ, t.gyroX, t.gyroY, t.gyroZ })
                .ToArray();
            if (!deviceOffsets.TryGetValue(bracelet.DeviceID, out byte[] read) || read.Length < 4 * expected.Length)
            {
                return Task.FromResult(false);
            }
            return Task.FromResult(expected.Select((value, i) =>
                ConvertOffsetsFromBytesToFloat(read[4 * i], read[4 * i + 1], read[4 * i + 2], read[4 * i + 3]) == (float)Math.Round(value, 6))
                .All(equal => equal));
        }

        // Textures: tactile library file, single texture, texture memory

        /// <summary>
        /// Reads one tactile-library file into jsonInfo and textureInfos: a JSON list of
        /// TextureJSON entries, each with its values in "text" (comma-separated, as SendTexture
        /// takes them). The entries must pass TextureUtils.CheckJson, the check of the Assets reader
        /// LoadTextures(), an entry with a "text" counting as its file. Otherwise, or when the file
        /// cannot be read, the GUI gets ErrorReadingFiles as from that reader, and the exception
        /// goes on to the caller.
        /// </summary>
        void ReadTextFromLocalFileFromSingleJson(string path)
        {
            try
            {
                List<JObject> entries = JsonConvert.DeserializeObject<List<JObject>>(File.ReadAllText(path));
                List<TextureJSON> textures = entries.Select(entry => entry.ToObject<TextureJSON>()).ToList();
                string[] fileNames = entries.Where(entry => entry["text"] != null).Select(entry => (string)entry["fileName"]).ToArray();
                if (!TextureUtils.CheckJson(textures, fileNames))
                {
                    throw new InvalidDataException(path + " is not a valid texture list");
                }
                for (int i = 0; i < textures.Count; i++)
                {
                    jsonInfo.Add(textures[i]);
                    textureInfos.Add(textures[i], (string)entries[i]["text"]);
                }
            }
            catch (Exception)
            {
                InformGUI("ErrorReadingFiles");
                throw;
            }
        }

        /// <summary>
        /// The upload after the single-texture memory check: the custom textures that the GUI
        /// named (PropagateFileNameToProgram) are read again, as an upload takes the stored ones
        /// out, and uploaded as OverwritingAccepted does. The check starts it only when nothing
        /// would be overwritten or once the GUI accepted overwriting
        /// (ClearTexturesWarningContinueSingle), so both upload.
        /// </summary>
        async Task StartSingleTextureUploadFlow(bool overwriteAccepted)
        {
            if (!await LoadCustomTextures())
            {
                Logger.Error("[TEXTURE UPLOAD]Error reading files");
                _statusDevices.status = STATUS.initialized;
                NotifyStatus();
                return;
            }
            await LoadTextures(false);
        }

        /// <summary>
        /// The memory check of the CheckSingleTextureMemory request: the custom textures that the
        /// GUI named are read, then the device's texture map. When they would overwrite textures
        /// there the GUI is warned (ShowTextUploadWarningWindow, answered by
        /// ClearTexturesWarningContinueSingle or ClearTexturesWarningCancelSingle); otherwise the
        /// upload starts.
        /// </summary>
        async Task CheckSingleTextureMemory(bool overwriteAccepted)
        {
            if (!await LoadCustomTextures())
            {
                Logger.Error("[TEXTURE UPLOAD]Error reading files");
                _statusDevices.status = STATUS.initialized;
                NotifyStatus();
                return;
            }
            List<byte[]> responses = await donglePort.WritePackAndWaitResponseAsync("GetSingleTextureCleanMem", zenmeTecProtocol.RequestConfigParams(ConfigParam.sync), 1, 1000, Constant.RESPONSE_TIMEOUT);
            ZenmeTecResponse response = zenmeTecProtocol.ProcessResponseDataProtocol(responses[0], Constant.RESPONSE_CONFIG_PARAMS);
            if (response.InternalError)
            {
                Logger.Error("[TEXTURE UPLOAD]Error on GetConfigParamsText Response!");
                _statusDevices.status = STATUS.initialized;
                NotifyStatus();
            }
            else if (CheckIfOverwritingTextures(response))
            {
                ShowTextUploadWarningWindow_Program();
            }
            else
            {
                await StartSingleTextureUploadFlow(overwriteAccepted);
            }
        }

        /// <summary>
        /// ClearTexture: the texture maps of the connected devices are read. While they hold
        /// textures the GUI is warned first (ShowTextUploadWarningWindow, answered by
        /// ClearTexturesWarningContinue, which comes back here with warningAccepted, or
        /// ClearTexturesWarningCancel). Then the whole texture memory is erased and the maps are
        /// read again.
        /// </summary>
        async Task CheckClearTextureMemory(ValueSet message, bool warningAccepted = false)
        {
            int nDevices = _statusDevices.GetNumberDeviceConnected();
            await ReadConfigParamsTexture(nDevices);
            if (!warningAccepted && TextureMap.Values.Any(map => map.Any(b => b != 0)))
            {
                ShowTextUploadWarningWindow_Program();
                return;
            }
            byte[] erasedMap = new byte[HwConfigParams.ConfigParamLength(ConfigParam.sync)];
            await donglePort.WritePackAndWaitResponseAsync("SetConfigParamText", zenmeTecProtocol.RequestSetParam(ConfigParam.sync, erasedMap), nDevices, 1000, Constant.RESPONSE_TIMEOUT);
            await ReadConfigParamsTexture(nDevices);
        }

        // Thimble configuration

        /// <summary>
        /// Writes one value per thimble, master, slave 1 and slave 2 one after the other, as the
        /// bracelet's parameter; true once the bracelet confirms it. Every connected device
        /// answers the request, so the write waits for as many replies.
        /// </summary>
        async Task<bool> WriteThimbleParam(Bracelet bracelet, ConfigParam param, List<byte[]> configParamValue)
        {
            byte[] value = configParamValue.SelectMany(thimbleValue => thimbleValue).ToArray();
            return await donglePort.WriteParam(bracelet.deviceNr, param, value, _statusDevices.GetNumberDeviceConnected());
        }

        /// <summary>
        /// Each crosstalk compensation rate is truncated to UInt16 and sent as 2 bytes in host
        /// byte order, as the servo positions are.
        /// </summary>
        async Task<bool> ConfigureThimbleXtcr(Bracelet bracelet, float[] values)
        {
            var xtcrValues = values.Select(value => BitConverter.GetBytes((UInt16)value)).ToList();
            return await WriteThimbleParam(bracelet: bracelet, param: ConfigParam.XTCR,
                configParamValue: xtcrValues);
        }

        /// <summary>
        /// The parameter's value as the bracelet holds it. A bracelet that is not connected is not
        /// asked; it, and one that does not answer, give zeros of the parameter's length.
        /// </summary>
        async Task<byte[]> ReadThimbleConfigBytes(Bracelet bracelet, StatusDevices.Device device, ConfigParam param)
        {
            byte[] value = device.isConnected ? await donglePort.ReadParam(bracelet.deviceNr, param, _statusDevices.GetNumberDeviceConnected()) : null;
            return value ?? new byte[HwConfigParams.ConfigParamLength(param)];
        }

        // Debug switches and the log

        /// <summary>
        /// The GUI's debug switches, sent with a password-checked request while radioDebug is on.
        /// They are logged; disableEncryption and enableLogger go to the Logger. Nothing in the
        /// program reads the other eight.
        /// </summary>
        void sendDebugSamples(bool radioDebug, bool uiTrackingDebug, bool algoDebug, bool dataProtocolDebug, bool blesDebug, bool calibrationDebug, bool rawSensorDataDebug, bool sensorOnMaskDebug, bool disableEncryption, bool enableLogger)
        {
            Logger.DisableEncryption = disableEncryption;
            Logger.EnableLogger = enableLogger;
            Logger.Debug($"Debug switches: radio {radioDebug}, UI tracking {uiTrackingDebug}, algorithm {algoDebug}, data protocol {dataProtocolDebug}, BLE {blesDebug}, calibration {calibrationDebug}, raw sensor data {rawSensorDataDebug}, sensor-on-mask {sensorOnMaskDebug}, encryption off {disableEncryption}, logger on {enableLogger}");
        }

        /// <summary>
        /// The log lines of each flush, while the GUI's enableLogger switch is on, go to the GUI.
        /// </summary>
        void LogFromLogger(string message)
        {
            conn.SendMessageAsync(new ValueSet { { "Command", "Log" }, { "Description", message } });
        }
    }
}
