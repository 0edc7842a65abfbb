using System;
using System.Collections.Generic;
#if MOCK
using EvteMex.Mock;
#else
using System.IO.Ports;
#endif
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace ZenmeTec
{
    /// <summary>
    /// Wraps the serial link to the dongle. Every request goes through
    /// WritePackAndWaitResponseAsync, which writes one packet and collects the replies whose pack
    /// id matches the request.
    /// </summary>
    public class Dongle
    {
        public string FirmwareVersion { get; private set; } = "";
        public string PortName { get; private set; } = "";

        private SerialPort donglePort;
        public bool IsOpen { get { return donglePort != null && donglePort.IsOpen; } }
        public TaskCompletionSource<object> Finished { get; } = new TaskCompletionSource<object>();

        public delegate void dDongleDataReceived(object sender, DongleDataReceivedEventArgs args);
        public event dDongleDataReceived DataReceived;

        public delegate void dZenmeTecMessageReceived(object sender, DongleMessageReceivedEventArgs args);
        public event dZenmeTecMessageReceived MessageReceived;

        /// <summary>
        /// readSemaphore guards port reads and input discards, and writeSemaphore guards port
        /// writes and output discards. connectionSemaphore keeps connect and release requests from
        /// overlapping, and readAndWriteSemaphore allows one request/response exchange at a time.
        /// </summary>
        private readonly SemaphoreSlim readSemaphore = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim writeSemaphore = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim connectionSemaphore = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim readAndWriteSemaphore = new SemaphoreSlim(1, 1);

        private readonly ZenmeTecProtocol zenmeTecProtocol = new ZenmeTecProtocol();
        readonly object connecting = new object();

        public Dongle()
        {

        }

        /// <summary>
        /// Reopening closes any current port first. The firmware version is requested last, once
        /// the DataReceived handler is attached, because the reply only arrives through that
        /// handler.
        /// </summary>
        async public Task Open(string portName, DongleType type)
        {
            // Close port if already open
            if (donglePort != null && donglePort.IsOpen)
            {
                EvteMex.Logger.Debug($"Dongle port {portName} is open - going to close");
                donglePort.Close();
            }

            // Iniitialize port
            donglePort = new SerialPort(portName);
            donglePort.BaudRate = 115200;
            donglePort.Parity = Parity.None;
            donglePort.StopBits = StopBits.One;
            donglePort.DataBits = 8;
            donglePort.Handshake = Handshake.None;
            donglePort.DtrEnable = true;
            donglePort.RtsEnable = false;
            // A 100 ms timeout keeps a stalled read or write from blocking the event thread or the
            // callers for long.
            donglePort.ReadTimeout = 100;
            donglePort.WriteTimeout = 100;

            // Open and initialize
            donglePort.Open();
            // Drops any bytes left over from before the open, so they cannot be taken for a reply
            // to the firmware request.
            donglePort.DiscardInBuffer();
            donglePort.DiscardOutBuffer();

            // Register events
            donglePort.DataReceived += OnDataReceived;
            donglePort.ErrorReceived += OnError;

            // Save info
            PortName = portName;
            // Type must be set before any EnableRunning call, which uses it to choose the
            // two-hands layout.
            Type = type;

            // Read firmware version
            FirmwareVersion = await this.ReadFirmwareVersion();
        }

        public void Close()
        {
            if (donglePort != null && donglePort.IsOpen)
            {
                donglePort.Close();
                // Reset runs only when a port was actually open. Closing an unopened dongle leaves
                // PortName and FirmwareVersion as they were.
                this.Reset();
            }
        }

        public void Reset()
        {
            FirmwareVersion = "";
            PortName = "";
            Type = DongleType.Unknown;
        }

        /// <summary>
        /// Runs on the serial port's event thread. It drains everything buffered, then offers the
        /// whole chunk as raw data before offering each split message.
        /// </summary>
        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Nothing is raised if the port is closed, has nothing buffered or the read throws.
            byte[] data = new byte[0];
            try
            {
                readSemaphore.Wait();

                if (!donglePort.IsOpen)
                {
                    return;
                }

                if (donglePort.BytesToRead == 0)
                {
                    return;
                }

                int length = donglePort.BytesToRead;
                data = new byte[length];

                donglePort.Read(data, 0, length);

            }
            catch (Exception ex)
            {
                EvteMex.Logger.Error("[EVENTS] Dongle read error: " + ex.Message);
                return;
            }
            finally
            {
                readSemaphore.Release();
            }

            DongleDataReceivedEventArgs args = new DongleDataReceivedEventArgs(data);
            DataReceived?.Invoke(this, args);

            // Only if not already processed i.e. not passed to a command response
            bool isprocessed = args.IsProcessed;

            foreach (byte[] m in zenmeTecProtocol.SplitResponses(data))
            {
                // Multiple responses can be received in a single data chunk
                DongleMessageReceivedEventArgs argsMessage = new DongleMessageReceivedEventArgs(new ZenmeTecResponse(m));
                MessageReceived?.Invoke(this, argsMessage);

                isprocessed = isprocessed || argsMessage.IsProcessed;
            }

            // If not processed - log it
            if (!isprocessed)
            {
                EvteMex.Logger.Debug("[EVENTS]  >>> [Dongle Serial Read] " + Utils.logHexPack(data) + " <<<");
            }
        }

        private void OnError(object sender, SerialErrorReceivedEventArgs args)
        {
            EvteMex.Logger.Error(string.Format("[EVENTS] Dongle error: {0}", args));
        }

        /// <summary>
        /// Sends one request and waits until n replies with a matching pack id arrive or
        /// timeoutResponse ms pass. It returns whatever arrived, which can be fewer than n or none.
        /// The timeout argument is not used.
        /// </summary>
        async public Task<List<byte[]>> WritePackAndWaitResponseAsync(string packTag, byte[] request, int n, int timeout = 1000, long timeoutResponse = EvteMex.Constant.RESPONSE_TIMEOUT)
        {
            List<ZenmeTecResponse> responses = new List<ZenmeTecResponse>();
            CancellationTokenSource source = new CancellationTokenSource();
            // The pack id is the low 5 bits of the second request byte. For example, 0x47 & 0x1F
            // gives 0x07. A request shorter than 2 bytes matches id 0.
            byte expectedPackId = request.Length > 1 ? (byte)(request[1] & ZenmeTecProtocol.PACK_ID_MASK) : (byte)0x00;

            dZenmeTecMessageReceived onMessageReceived = (object sender, DongleMessageReceivedEventArgs e) =>
            {
                // Marking a match as processed keeps it out of the unhandled-data log. Replies
                // with other ids are left for other listeners.
                if (e.Message.RawPackId == expectedPackId)
                {
                    e.Processed();
                    EvteMex.Logger.LogResponse(packTag, e.Message.RawPacket, LOG_TYPE.RAW);
                    lock (responses) responses.Add(e.Message);
                }

                // Cancelling the delay ends the wait early. The resulting
                // OperationCanceledException is the normal success path, which is why it is
                // swallowed below.
                if (responses.Count == n)
                {
                    source.Cancel();
                }
            };

            try
            {
                await readAndWriteSemaphore.WaitAsync();
                // The handler is attached before the write, so a fast reply cannot arrive before
                // anyone is listening.
                MessageReceived += onMessageReceived;

                EvteMex.Logger.LogRawVerbose("\n**** writePackAndWaitResponse\n");
                Write(packTag, request, LOG_TYPE.RAW);

                // Reaching the lines after this delay means the full wait elapsed without n
                // replies. Both branches log that as a timeout.
                await Task.Delay(TimeSpan.FromMilliseconds(timeoutResponse), source.Token);
                if (responses.Count == 0)
                {
                    EvteMex.Logger.Error(packTag + " - Request timed out, no responses received");
                }
                else
                {
                    EvteMex.Logger.Error($"{packTag} - Request timed out, {responses.Count} responses received, expected {n}");
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                MessageReceived -= onMessageReceived;
                readAndWriteSemaphore.Release();
            }

            lock (responses) return responses.Select(resp => resp.RawPacket).ToList();
        }

        /// <summary>
        /// Throws DongleNotConnected only when the port is closed. Write errors after that point
        /// are logged and swallowed, so the caller sees no failure.
        /// </summary>
        public void Write(string action, byte[] requestBytesPack, LOG_TYPE logLevel = LOG_TYPE.RAW)
        {
            if (!this.IsOpen)
            {
                throw new DongleNotConnected();
            }

            try
            {
                writeSemaphore.Wait();

                // Log
                EvteMex.Logger.LogRaw("\n", logLevel);
                EvteMex.Logger.LogRequest(action, requestBytesPack, logLevel);

                donglePort.Write(requestBytesPack, 0, requestBytesPack.Length);
            }
            catch (Exception ex)
            {
                EvteMex.Logger.Error("WritePack: " + ex.ToString());
            }
            finally
            {
                writeSemaphore.Release();
            }
        }

        protected async Task<string> ReadFirmwareVersion()
        {
            if (!donglePort.IsOpen)
            {
                throw new DongleNotConnected();
            }
            byte[] request = this.zenmeTecProtocol.RequestGetFirmwareRev();
            // Indexing [0] throws if no reply arrived. Open then fails with that exception.
            byte[] response = (await this.WritePackAndWaitResponseAsync("FirmwareRev (Dongle)", request, 1))[0];

            // Process response
            ZenmeTecResponse resp = this.zenmeTecProtocol.ProcessResponseDataProtocol(response, (byte)ProtocolTag.FWREV_TAG);

            EvteMex.Logger.Verbose("[SIZE DATA] " + resp.DataPack.Length.ToString());
            if (resp.InternalError)
            {
                EvteMex.Logger.LogErrorResponse("FirmwareRev (Dongle)", resp);
                return "";
            }

            // Extract version from data
            byte[] data = resp.DataPack;
            // The version is the first two data bytes read as major.minor, so 2 and 54 give
            // "2.54".
            int reading1 = Convert.ToInt32(data[0]);
            int reading2 = Convert.ToInt32(data[1]);
            return $"{reading1}.{reading2}";
        }

        /// <summary>
        /// Returns false on a closed port, no reply, an error reply or any exception. It never
        /// throws.
        /// </summary>
        async public Task<bool> EnableScan(bool enable, string deviceName = DEVICE_TYPE.TOUCH_DIVER)
        {
            if (!this.IsOpen)
            {
                return false;
            }
            try
            {
                byte[] request = this.zenmeTecProtocol.RequestBleScanEnable(enable, deviceName);
                var packTag = "BleScanEnable" + ((enable) ? "_ON" : "_OFF");
                List<byte[]> responses = await this.WritePackAndWaitResponseAsync(packTag, request, 1);
                if (responses.Count == 0)
                {
                    return false;
                }

                // Process response
                ZenmeTecResponse resp = this.zenmeTecProtocol.ProcessResponseDataProtocol(responses[0], (byte)ProtocolTag.BleScan);

                if (resp.InternalError)
                {
                    EvteMex.Logger.LogErrorResponse(packTag, resp);
                    return false;
                }

                return !resp.InternalError;
            }
            catch (Exception)
            {
                return false;
            }
        }

        async public Task<List<MacAddress>> ScanDevices()
        {
            try
            {
                byte[] request = this.zenmeTecProtocol.RequestGetBleScanList();
                // When no reply arrives, [0] throws. The catch turns that into an empty list.
                byte[] response = (await this.WritePackAndWaitResponseAsync("BleScanList", request, 1))[0];

                // Process response
                ZenmeTecResponse resp = this.zenmeTecProtocol.ProcessResponseDataProtocol(response, (byte)ProtocolTag.BleScanResults);

                var results = new List<MacAddress>();

                if (resp.InternalError)
                {
                    return results;
                }

                // Extract devices list from data
                byte[] data = resp.DataPack;
                // Addresses are packed as 6-byte groups. A trailing partial group is ignored, so
                // 14 bytes yield 2 addresses.
                for (int i = 0; i + MacAddress.MAC_ADDRESS_LENGTH - 1 < data.Length; i+= MacAddress.MAC_ADDRESS_LENGTH)
                {
                    byte[] bytes = new byte[MacAddress.MAC_ADDRESS_LENGTH];
                    Array.Copy(data, i, bytes, 0, MacAddress.MAC_ADDRESS_LENGTH);
                    results.Add(new MacAddress(bytes));
                }

                return results;
            }
            catch (Exception)
            {
                return new List<MacAddress>();
            }
        }

        /// <summary>
        /// One request carries all addresses back to back, and one reply is awaited per address.
        /// The result can be shorter than the address list when replies go missing or an exception
        /// is swallowed.
        /// </summary>
        async public Task<List<bool>> ConnectDevices(List<MacAddress> addresses)
        {
            var bytes = new List<byte>();
            foreach (var address in addresses)
            {
                bytes.AddRange(address.Bytes);
            }
            byte[] requestPack = this.zenmeTecProtocol.RequestSelectDeviceToConnect(bytes.ToArray());

            var results = new List<bool>();
            try
            {
                await connectionSemaphore.WaitAsync();

                // Results follow the order replies arrived, not the order of the addresses.
                List<ZenmeTecResponse> resp = (await this.WritePackAndWaitResponseAsync("SelectDeviceToConnect", requestPack, addresses.Count)).Select(pack => this.zenmeTecProtocol.ProcessResponseDataProtocol(pack, (byte)ProtocolTag.BleConnect)).ToList();

                // Result
                foreach (var r in resp)
                {
                    results.Add(!r.InternalError);

                    if (r.InternalError)
                    {
                        EvteMex.Logger.LogErrorResponse("SelectDeviceToConnect", r);
                    }
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                connectionSemaphore.Release();
            }

            return results;
        }

        public async Task<bool> ConnectDevice(MacAddress address)
        {
            List<bool> results = await this.ConnectDevices(new List<MacAddress> { address });

            // No reply counts as a failed connection.
            return (results.Count > 0) ? results[0] : false;
        }

        async public Task<List<MacAddress>> GetConnectedDevices()
        {
            if (!this.IsOpen)
            {
                return new List<MacAddress>();
            }

            try
            {
                List<MacAddress> devices = new List<MacAddress>();

                byte[] request = this.zenmeTecProtocol.RequestGetConnectedDevice();
                List<byte[]> responses = await this.WritePackAndWaitResponseAsync("GetConnectedDevices", request, 1);
                if (responses.Count == 0)
                    return devices;

                // Process response
                ZenmeTecResponse resp = this.zenmeTecProtocol.ProcessResponseDataProtocol(responses[0], (byte)ProtocolTag.BleConnectedDevList);

                if (resp.InternalError)
                {
                    EvteMex.Logger.LogErrorResponse("GetConnectedDevices", resp);
                    return devices;
                }

                // Extract devices list from data
                byte[] data = resp.DataPack;
                for (int i = 0; i + MacAddress.MAC_ADDRESS_LENGTH - 1< data.Length; i += MacAddress.MAC_ADDRESS_LENGTH)
                {
                    byte[] bytes = new byte[MacAddress.MAC_ADDRESS_LENGTH];
                    Array.Copy(data, i, bytes, 0, MacAddress.MAC_ADDRESS_LENGTH);
                    devices.Add(new MacAddress(bytes));
                }

                return devices;
            }
            catch (DongleNotConnected)
            {
                return new List<MacAddress>();
            }
        }

        async public Task<bool> ReleaseDevice(MacAddress address)
        {
            try
            {
                await connectionSemaphore.WaitAsync();

                // Mode 0x00 releases the one given address. ReleaseAllDevices below sends 0x01
                // with no address.
                byte[] request = this.zenmeTecProtocol.RequestReleaseDevice(RELEASE_DEVICE.SEL_ADDRESS, address.Bytes);
                var responses = await this.WritePackAndWaitResponseAsync("ReleaseDevice", request, 1);
                if (responses.Count == 0)
                {
                    return false;
                }

                // Process response
                ZenmeTecResponse resp = this.zenmeTecProtocol.ProcessResponseDataProtocol(responses[0], (byte)ProtocolTag.ReleaseBleDevice);

                if (resp.InternalError)
                {
                    EvteMex.Logger.LogErrorResponse("ReleaseDevice", resp);
                }

                return !resp.InternalError;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                connectionSemaphore.Release();
            }
        }

        async public Task<bool> ReleaseAllDevices()
        {
            try
            {
                await connectionSemaphore.WaitAsync();

                byte[] request = this.zenmeTecProtocol.RequestReleaseDevice(RELEASE_DEVICE.ALL, null);
                var responses = await this.WritePackAndWaitResponseAsync("ReleaseDevice", request, 1);
                if (responses.Count == 0)
                {
                    return false;
                }

                // Process response
                ZenmeTecResponse resp = this.zenmeTecProtocol.ProcessResponseDataProtocol(responses[0], (byte)ProtocolTag.ReleaseBleDevice);

                if (resp.InternalError)
                {
                    EvteMex.Logger.LogErrorResponse("ReleaseDevice", resp);
                }

                return !resp.InternalError;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                connectionSemaphore.Release();
            }
        }

        /// <summary>
        /// One status is returned per reply received, so the array can be shorter than nDevices.
        /// </summary>
        async public Task<STATUS_CODE[]> EnableRunning(bool enable, TRACK_DATA_SELECTION trackData, TRACKING_ALGO_MODE algoMode, HAND_SIDE sideFirstDevice, HAND_SIDE sideSecondDevice, int nDevices)
        {
            byte[] request = this.zenmeTecProtocol.RequestEnableRunning(enable, this.Type == DongleType.TwoHandsDongle, trackData, algoMode, sideFirstDevice, sideSecondDevice);
            List<byte[]> responses = await this.WritePackAndWaitResponseAsync("EnableRunning", request, nDevices);

            var resultsResponses = new List<STATUS_CODE>();
            for (int i = 0; i < responses.Count; i++)
            {
                ZenmeTecResponse resp = this.zenmeTecProtocol.ProcessResponseDataProtocol(responses[i], (byte)ProtocolTag.EnableRunning);
                STATUS_CODE status_code = resp.StatusCode;

                if (resp.InternalError)
                {
                    EvteMex.Logger.LogErrorResponse("EnableRunning", resp);
                }

                // An error reply that still carries CONNECTION_OK is reported as CONNECTION_KO, so
                // callers never read it as success.
                if (resp.InternalError && status_code == STATUS_CODE.CONNECTION_OK)
                {
                    status_code = STATUS_CODE.CONNECTION_KO;
                }

                resultsResponses.Add(status_code);
            }

            return resultsResponses.ToArray();
        }

        async public Task PingDevice(MacAddress address)
        {
            byte[] request = this.zenmeTecProtocol.RequestPingDevice(address.Bytes);
            // Throws if no reply arrives, unlike the other requests, which return a failure value.
            byte[] response = (await this.WritePackAndWaitResponseAsync("PingDevice", request, 1))[0];

            // Process response
            ZenmeTecResponse resp = this.zenmeTecProtocol.ProcessResponseDataProtocol(response, (byte)ProtocolTag.PING_TAG);

            if (resp.InternalError)
            {
                EvteMex.Logger.LogErrorResponse("PingDevice", resp);
            }
        }

        public async Task<bool> StartCalibrateIMU(int samplePeriod, int n)
        {
            // Discards stale bytes first, so an old reply is not counted toward the n calibration
            // replies.
            ClearBuffers();

            // Write
            byte[] request = zenmeTecProtocol.RequestCalibrateIMU((byte)samplePeriod);
            List<byte[]> responses = await WritePackAndWaitResponseAsync("Calibrate_IMU", request, n);

            // Check response
            if (responses.Count == 0)
            {
                return false;
            }

            var response_data = responses[0];
            if (response_data.Length < 6)
            {
                return false;
            }

            // Only the first reply is checked. It succeeds when byte 4 equals 0x07, and the length
            // check above keeps that index in range.
            return response_data[4] == 0x07;
        }

        void ClearBuffers()
        {
            ClearInputBuffer();
            ClearOutputBuffer();
        }

        void ClearInputBuffer()
        {
            try
            {
                readSemaphore.Wait();

                donglePort.DiscardInBuffer();
            }
            catch (Exception)
            {

            }
            finally
            {
                readSemaphore.Release();
            }
        }

        void ClearOutputBuffer()
        {
            try
            {
                writeSemaphore.Wait();

                donglePort.DiscardOutBuffer();
            }
            catch (Exception)
            {

            }
            finally
            {
                writeSemaphore.Release();
            }
        }

        /// <summary>
        /// Maps device id to parameter value, taken as the data after the device-id and parameter
        /// bytes. Replies for another parameter are skipped, and a later reply from the same device
        /// overwrites an earlier one.
        /// </summary>
        async public Task<Dictionary<int, byte[]>> ReadParam(ConfigParam param, int nDevices = 1)
        {
            var tag = "GetConfigParam_" + param.GetTag();
            Dictionary<int, byte[]> results = new Dictionary<int, byte[]>();

            byte[] request = this.zenmeTecProtocol.RequestConfigParams(param);
            List<byte[]> responses = await this.WritePackAndWaitResponseAsync(tag, request, nDevices);

            foreach (byte[] response_pack in responses)
            {
                ZenmeTecResponse resp = this.zenmeTecProtocol.ProcessResponseDataProtocol(response_pack, (byte)ProtocolTag.ConfigParams);
                if (resp.InternalError)
                {
                    EvteMex.Logger.LogErrorResponse(tag, resp);
                    continue;
                }

                byte deviceId = resp.DataPack[0];
                byte paramType = resp.DataPack[1];

                if (paramType != (int)param)
                {
                    // The response doesn't refer the request
                    EvteMex.Logger.Verbose($"Expected param {param}, actual {(ConfigParam)paramType}");
                    continue;
                }

                results[deviceId] = resp.DataPack.Skip(2).ToArray();

            }

            return results;
        }

        async public Task<byte[]> ReadParam(int deviceId, ConfigParam param, int nDevices = 1)
        {
            var values = await this.ReadParam(param, nDevices);

            // Null means the device did not answer, or answered with an error or another
            // parameter.
            if (!values.ContainsKey(deviceId))
            {
                return null;
            }

            return values[deviceId];
        }

        /// <summary>
        /// True as soon as one reply from deviceId confirms this parameter. Replies from other
        /// devices are skipped.
        /// </summary>
        async public Task<bool> WriteParam(int deviceId, ConfigParam param, byte[] value, int nDevices = 1)
        {
            var tag = "SetConfigParam_" + param.GetTag();

            byte[] request = this.zenmeTecProtocol.RequestSetParam(param, value);
            List<byte[]> responses = await this.WritePackAndWaitResponseAsync(tag, request, nDevices);

            foreach (byte[] response_pack in responses)
            {
                ZenmeTecResponse resp = this.zenmeTecProtocol.ProcessResponseDataProtocol(response_pack, (byte)ProtocolTag.ConfigParamsSetup);
                if (resp.InternalError)
                {
                    EvteMex.Logger.LogErrorResponse(tag, resp);
                    continue;
                }

                byte rDeviceId = resp.DataPack[0];
                byte paramType = resp.DataPack[1];

                if (rDeviceId != deviceId)
                {
                    continue;
                }

                if (paramType != (int)param)
                {
                    // The response doesn't refer the request
                    EvteMex.Logger.Verbose($"Expected param {param}, actual {(ConfigParam)paramType}");
                    continue;
                }

                return true;
            }

            return false;
        }

        async public Task<string> ReadParamSerialNumber(int expectedDeviceId, int nDevices)
        {
            var serialBytes = await this.ReadParam(expectedDeviceId, ConfigParam.SERIAL_NUMBER, nDevices);

            if (serialBytes == null)
            {
                return "";
            }

            // The serial number is the first 19 bytes as ASCII. Shorter values give "".
            if (serialBytes.Length < 19)
            {
                return "";
            }

            return System.Text.Encoding.ASCII.GetString(serialBytes.Take(19).ToArray());
        }

        async public Task<TDImuSampleRate?> ReadParamImuSampleRate(int expectedDeviceId, int nDevices)
        {
            var sampleRatesBytes = await this.ReadParam(expectedDeviceId, ConfigParam.IMU_SAMPLING_RATE, nDevices);

            if (sampleRatesBytes == null)
            {
                return null;
            }

            if (sampleRatesBytes.Length < 3)
            {
                return null;
            }

            return new TDImuSampleRate
            {
                Master = Convert.ToInt32(sampleRatesBytes[0]),
                Slave1 = Convert.ToInt32(sampleRatesBytes[1]),
                Slave2 = Convert.ToInt32(sampleRatesBytes[2]),
            };
        }

        async public Task<TDFwVersion?> ReadParamFirmwareVersion(int expectedDeviceId, int nDevices)
        {
            var versionBytes = await this.ReadParam(expectedDeviceId, ConfigParam.FIRMWARE_REVISION, nDevices);

            if (versionBytes == null)
            {
                return null;
            }

            // Six bytes hold three major.minor pairs in the order master, slave 1, slave 2.
            if (versionBytes.Length < 6)
            {
                return null;
            }

            return new TDFwVersion
            {
                Master = $"{Convert.ToInt32(versionBytes[0])}.{Convert.ToInt32(versionBytes[1])}",
                Slave1 = $"{Convert.ToInt32(versionBytes[2])}.{Convert.ToInt32(versionBytes[3])}",
                Slave2 = $"{Convert.ToInt32(versionBytes[4])}.{Convert.ToInt32(versionBytes[5])}",
            };
        }

        /// <summary>
        /// Write-only requests. Their replies arrive only through the MessageReceived and
        /// DataReceived events.
        /// </summary>
        public void AskDeviceStatus()
        {
            // Write
            var request = zenmeTecProtocol.RequestGetDeviceStatus();
            Write("GetDeviceStatus", request);
        }

        public void GetSensorOnMask()
        {
            // Write
            byte[] request = zenmeTecProtocol.RequestConfigParams(ConfigParam.SENSOR_ON_MASK);
            Write("GetConfigParam_SOM", request);
        }

        async public Task<DeviceStatusResponse[]> GetDeviceStatus(int nDevices)
        {
            var request = zenmeTecProtocol.RequestGetDeviceStatus();
            // Error replies are dropped, so the array holds one entry per good reply and can be
            // shorter than nDevices.
            return (await WritePackAndWaitResponseAsync("GetDeviceStatus", request, nDevices))
                .Select(responseBytes => new ZenmeTecResponse(responseBytes))
                .Where(response => !response.InternalError)
                .Select(response => new DeviceStatusResponse(response.DataPack))
                .ToArray();
        }

        async public Task<bool[]> DisableSlaveBle(int nDevices)
        {
            var request = zenmeTecProtocol.RequestEnableSlaveBle(false, false);
            var responses = await WritePackAndWaitResponseAsync("DisableSlaveBLE", request, nDevices);
            // Indexed by the device id in each reply. Ids outside 0 to nDevices-1 are ignored, and
            // a device that never answered stays false.
            var results = new bool[nDevices];

            foreach (byte[] response in responses)
            {
                ZenmeTecResponse resp = new ZenmeTecResponse(response);

                if (resp.InternalError || resp.DataPack.Length == 0)
                {
                    continue;
                }

                int deviceId = resp.DataPack[0];
                if (deviceId < 0 || deviceId >= nDevices)
                {
                    continue;
                }

                results[deviceId] = true;
            }

            return results;
        }

        /// <summary>
        /// The scan list of ScanDevices as 6-byte addresses.
        /// </summary>
        async public Task<List<byte[]>> GetScanListDevice()
        {
            return (await this.ScanDevices()).Select(address => address.Bytes).ToList();
        }

        /// <summary>
        /// Writes a packet given as hex text without waiting for a reply.
        /// </summary>
        public Task Send(string protocol)
        {
            Write("Send", Utils.StringToByteArray(protocol));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Pings the device and waits up to timeoutMs: true on an error-free reply. Never throws.
        /// </summary>
        async public Task<bool> IsConnectedTo(MacAddress address, int timeoutMs)
        {
            if (!this.IsOpen)
            {
                return false;
            }
            try
            {
                byte[] request = this.zenmeTecProtocol.RequestPingDevice(address.Bytes);
                List<byte[]> responses = await this.WritePackAndWaitResponseAsync("PingDevice", request, 1, timeoutResponse: timeoutMs);
                if (responses.Count == 0)
                {
                    return false;
                }

                ZenmeTecResponse resp = this.zenmeTecProtocol.ProcessResponseDataProtocol(responses[0], (byte)ProtocolTag.PING_TAG);
                if (resp.InternalError)
                {
                    EvteMex.Logger.LogErrorResponse("PingDevice", resp);
                }

                return !resp.InternalError;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The bracelet (Program.firstBracelet or secondBracelet) that owns the address, with
        /// isConnected set to whether the dongle lists it as connected; null if neither owns it.
        /// </summary>
        async public Task<EvteMex.Bracelet> GetConnectedDeviceByMacAddress(MacAddress address)
        {
            EvteMex.Bracelet bracelet = null;
            if (EvteMex.Program.firstBracelet != null && Utils.isAddressEqual(EvteMex.Program.firstBracelet.MacAddress, address))
            {
                bracelet = EvteMex.Program.firstBracelet;
            }
            else if (EvteMex.Program.secondBracelet != null && Utils.isAddressEqual(EvteMex.Program.secondBracelet.MacAddress, address))
            {
                bracelet = EvteMex.Program.secondBracelet;
            }

            if (bracelet == null)
            {
                return null;
            }

            bracelet.isConnected = (await this.GetConnectedDevices()).Contains(address);
            return bracelet;
        }

        /// <summary>
        /// Connects the device at this address through the gateway.
        /// </summary>
        async public Task AddConnectedDevicesFromGateway(MacAddress address)
        {
            await this.ConnectDevice(address);
        }

        /// <summary>
        /// Turns BLE scanning on or off and returns the resulting scan state: enable when the
        /// dongle accepted the request, otherwise the opposite.
        /// </summary>
        async public Task<bool> BipairingMode(bool enable)
        {
            bool ok = await this.EnableScan(enable);
            return ok ? enable : !enable;
        }

        /// <summary>
        /// Sends the config-param read requests one at a time, waiting for one reply each. Returns
        /// one Dictionary {device id: value} per kept reply (see ConfigParamReplies), so the count
        /// can be lower than the number of requests.
        /// </summary>
        async public Task<List<Dictionary<int, byte[]>>> ReadMultipleConfigParam(List<byte[]> requestPackets, int valueLength)
        {
            var results = new List<Dictionary<int, byte[]>>();
            foreach (byte[] request in requestPackets)
            {
                List<byte[]> responses = await this.WritePackAndWaitResponseAsync("ReadMultipleConfigParam", request, 1);
                results.AddRange(ConfigParamReplies(new List<byte[]> { request }, responses, valueLength));
            }

            return results;
        }

        /// <summary>
        /// As ReadMultipleConfigParam, but all requests are written back to back in one write and
        /// one wait collects a reply per request.
        /// </summary>
        async public Task<List<Dictionary<int, byte[]>>> ReadMultipleConfigParamHighRate(List<byte[]> requestPackets, int valueLength)
        {
            byte[] requests = requestPackets.SelectMany(request => request).ToArray();
            List<byte[]> responses = await this.WritePackAndWaitResponseAsync("ReadMultipleConfigParamHighRate", requests, requestPackets.Count);
            return ConfigParamReplies(requestPackets, responses, valueLength);
        }

        /// <summary>
        /// Keeps the error-free replies for a parameter that one of the requests asked for (request
        /// data [device id, param]) with at least valueLength value bytes.
        /// </summary>
        private List<Dictionary<int, byte[]>> ConfigParamReplies(List<byte[]> requestPackets, List<byte[]> responses, int valueLength)
        {
            var requestedParams = requestPackets.Select(request => new ZenmeTecResponse(request).DataPack[1]).ToList();
            var results = new List<Dictionary<int, byte[]>>();
            foreach (byte[] response_pack in responses)
            {
                ZenmeTecResponse resp = this.zenmeTecProtocol.ProcessResponseDataProtocol(response_pack, (byte)ProtocolTag.ConfigParams);
                if (resp.InternalError)
                {
                    EvteMex.Logger.LogErrorResponse("ReadMultipleConfigParam", resp);
                    continue;
                }

                if (resp.DataPack.Length < 2 + valueLength || !requestedParams.Contains(resp.DataPack[1]))
                {
                    continue;
                }

                results.Add(new Dictionary<int, byte[]> { { resp.DataPack[0], resp.DataPack.Skip(2).ToArray() } });
            }

            return results;
        }

        /// <summary>
        /// Writes each packet without waiting; their replies go to the MessageReceived listeners.
        /// </summary>
        public Task SendMultipleEmptyResponse(List<byte[]> requestPackets, TaskType taskType)
        {
            foreach (byte[] request in requestPackets)
            {
                Write("SendMultipleEmptyResponse_" + taskType, request);
            }

            return Task.CompletedTask;
        }

        public struct TDFwVersion
        {
            public string Master { get; set; }
            public string Slave1 { get; set; }
            public string Slave2 { get; set; }

            public bool Integrity
            {
                get
                {
                    return this.Master == this.Slave1 && this.Master == this.Slave2;
                }
            }

            public bool Ask_ImuSampleRate_SensorOnMask
            {
                get
                {
                    // Requires all three versions to be equal and at least 2.54. Version throws if
                    // Master is not a dotted number such as "2.54".
                    return (this.Master == this.Slave1 && this.Master == this.Slave2) && new Version(Master) >= new Version("2.54");
                }
            }
        }

        public DongleType Type { get; private set; }

        public struct TDImuSampleRate
        {
            public int Master { get; set; }
            public int Slave1 { get; set; }
            public int Slave2 { get; set; }

            public bool Integrity
            {
                get
                {
                    // Also requires the shared rate to match the configured standalone sample
                    // rate.
                    return this.Master == this.Slave1 && this.Master == this.Slave2 && this.Master == Convert.ToInt32(EvteMex.Program._imuSampleRate_Standalone);
                }
            }
        }
    }
}
