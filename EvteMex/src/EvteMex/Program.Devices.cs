/*
 * Runs the life cycle of the two bracelet slots over the dongle port: scanning and filling the
 * slots, confirming links, reading device settings, pre-start checks, starting and stopping a
 * running session, and handling tracking packets. All of it shares the static firstBracelet,
 * secondBracelet, donglePort and _statusDevices, whose status field gates what each step may do.
 * The usual order is scan, then fill slots, then SelectDeviceToConnect, then CheckDeviceConnected.
 * StartDevice moves the status through START_CHECKS to RUNNING. StopDevice sets STOPPING and later
 * DISCONNECTED from a background thread. Most steps call NotifyStatus after changing that status.
 */
using HighResTimer;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.AppService;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage;
using ZenmeTec;

namespace EvteMex
{
    partial class Program
    {
        /// <summary>
        /// Builds a log line listing the id byte of each tracking block. DataPack[0] is the device
        /// id and DataPack[1] the block count. Blocks are 53 bytes long and start at index 3. For
        /// example, with two blocks the ids are read at indexes 3 and 56 and logged as "id1|id2".
        /// </summary>
        static void logTrackingBlocks(ZenmeTecResponse message)
        {
            int deviceId = Convert.ToInt32(message.DataPack[0]);
            int nBlocks = Convert.ToInt32(message.DataPack[1]);
            string bscs = "";
            int bsc_size = 53;
            for (int j = 0; j < nBlocks; j++)
            {
                // The block id is the first byte of each block; the other 52 bytes are read by
                // handleTrackingTouchKey.
                int idx = 3 + j * bsc_size;
                int bsc_id = message.DataPack[idx];
                string sep = "";
                // Only blocks after the first get a leading "|", so the list has no leading
                // separator.
                if (j != 0) { sep ="|"; }
                bscs += sep + bsc_id.ToString();
            }
            Logger.Verbose("[RES] [DEVICE=" + deviceId.ToString() + "] [BSC=" + bscs + "] " + Utils.logHexPack(message.RawPacket));
        }


        /// <summary>
        /// Turns each 53-byte block of a tracking packet into a colon-separated text line and
        /// pushes it to the SDK client. Blocks use the same layout as logTrackingBlocks. The side
        /// comes from the bracelet whose DeviceID matches DataPack[0]. Any id other than the first
        /// slot's id is treated as the second bracelet.
        /// </summary>
        static void handleTrackingTouchKey(ZenmeTecResponse message)
        {
            int deviceId = Convert.ToInt32(message.DataPack[0]);
            Bracelet bracelet = (firstBracelet.DeviceID == deviceId) ? firstBracelet : secondBracelet;

            int nBlocks = Convert.ToInt32(message.DataPack[1]);
            for (int j = 0; j < nBlocks; j++)
            {
                int idx = j * 53 + 3;

                HAND_SIDE handSide = bracelet.handSide;

                // Each two-byte field is read with BitConverter, so it uses the machine's byte
                // order; the block's id byte at idx is skipped here.
                short ax = BitConverter.ToInt16(new byte[] { message.DataPack[idx + 1], message.DataPack[idx + 2] }, 0); //AX [g/127]
                short ay = BitConverter.ToInt16(new byte[] { message.DataPack[idx + 3], message.DataPack[idx + 4] }, 0); //AY  [g/127]
                // The raw value is in hundredths of a centimetre, so a raw 1234 becomes 12.34.
                float dist = (float)BitConverter.ToInt16(new byte[] { message.DataPack[idx + 5], message.DataPack[idx + 6] }, 0) / 100f;  // Dist [cm/100]
                byte sboBSC = message.DataPack[idx + 26]; // Bit 0 will be 1 if binSumOk is 0; Bit1-7 SBO of the block

                // BitArray puts the least significant bit first. Taking three flags gives bits 0,
                // 1 and 2: a byte of 0x05 becomes "1:0:1".
                BitArray bits = new BitArray(new byte[] { message.DataPack[idx+7] });
                bool[] flags = new bool[8];
                bits.CopyTo(flags, 0);
                string binstatus3 = String.Join(":", flags.Take(3).Select(b => b ? "1" : "0"));

                // Invariant culture keeps the decimal separator a point whatever the machine's
                // locale, so the client always sees the same text format.
                String distStr = dist.ToString(CultureInfo.InvariantCulture);
                // Field order in the line is side, ax, ay, distance, the raw sboBSC byte, then the
                // three status bits.
                String track = String.Format("Tracking:TrackTypeTK:{0}:{1}:{2}:{3}:{4}:{5}", handSide, ax, ay, distStr, sboBSC, binstatus3);

                // If no client is connected the line is dropped, not queued. The log line is
                // written only when Send reports success.
                if (Program.CommandServer.IsClientConnected)
                {
                    if (Program.CommandServer.Send(track))
                    {
                        Logger.Verbose("[SENT_TO_SDK_CLIENT]  - Tracking : " + track);
                    }
                }
            }
        }

        /// <summary>
        /// Logs an error response for an activation or tracking request, tagged with the hand it
        /// came from.
        /// </summary>
        static void handleTrackingInvalidResponse(ZenmeTecResponse message)
        {
            // The hand stays UNKNOWN when the packet has no data or when DataPack[0] matches
            // neither slot's DeviceID.
            string handName = "UNKNOWN";
            if (message.DataPack.Length != 0)
            {
                int deviceId = Convert.ToInt32(message.DataPack[0]);
                if (deviceId == Program.firstBracelet.DeviceID)
                {
                    handName = (Program.firstBracelet.handSide == HAND_SIDE.RIGHT) ? "RIGHT" : "LEFT";
                }
                else if (deviceId == Program.secondBracelet.DeviceID)
                {
                    handName = (Program.secondBracelet.handSide == HAND_SIDE.RIGHT) ? "RIGHT" : "LEFT";
                }
            }
            Logger.LogErrorResponse("Act&TrackData", message);
            Logger.Debug("[PACK]    " + handName + " HAND -- " + Utils.logHexPack(message.RawPacket));
        }



        /// <summary>
        /// Puts the dongle back into a clean scanning state. Any live links are released first,
        /// followed by a one-second blocking pause. The status is then forced to DISCONNECTED and
        /// the scan timer restarted.
        /// </summary>
        private async Task StartSequenceProtocol()
        {
            if (await IsDongleConnectedToAnyDevices())
            {
                await ReleaseAllDevicesBTLEConnected();
                // The pause happens only when a release was actually attempted.
                Thread.Sleep(1000);
            }
            _statusDevices.status = STATUS.DISCONNECTED;

            NotifyStatus();
            BleScanTimer.Stop();
            BleScanTimer.Start();
        }

        public async Task BLEScan(bool enable = false, bool forceScan = false)
        {
            // forceScan turns scanning on whatever enable says.
            enable = enable || forceScan;

            // The label names the caller and the requested scan state.
            ResetIfDongleDisconnected("BleScanEnable_" + (enable ? "ON" : "OFF"));
            // If the port is still closed after the reset attempt, scanning is marked off and the
            // dongle is not asked anything.
            if (!donglePort.IsOpen)
            {
                isScanEnabled = false;
                return;
            }

            // The scan list is polled once per call, and only when scanning was already on and no
            // device is linked: it goes to the GUI, or to the automatic connection.
            if (enable && isScanEnabled && _statusDevices.status == STATUS.DISCONNECTED)
            {
                await DongleScan();
            }

            // isScanEnabled changes only when the dongle accepts the request, so a refused request
            // keeps the previous value.
            if (await donglePort.EnableScan(enable, DEVICE_TYPE.TOUCH_DIVER))
            {
                isScanEnabled = enable;
            }

        }

        /// <summary>
        /// Polls the dongle's scan list about once a second for as long as isScanEnabled stays
        /// true, and feeds each list to the automatic connection check.
        /// </summary>
        public async Task retrieveScanListDevice()
        {
            
            while (isScanEnabled)
            {
                List<byte[]> scannedDevices = await donglePort.GetScanListDevice();

                // isScanEnabled is checked again after the await, since scanning can be switched
                // off while the list is being fetched. A result that arrives late is then dropped.
                if (!isScanEnabled)
                {
                    break;
                }

                if (scannedDevices != null)
                {
                    await CheckIfNeedToConnectDevice_Automatic(scannedDevices);
                }
                        
                
                // This waits synchronously, so the calling thread is blocked for the second
                // between polls.
                Task.Delay(1000).Wait();
                
            }
        }

        /// <summary>
        /// Fills bracelet slots from a scan list, taking only MACs saved as favourites with
        /// Autoconnect set. When both slots are already connected, it only resets the status to
        /// DISCONNECTED. The first empty slot is filled before the second. At most one device is
        /// queued per call, because once the first slot is filled the next entry takes the second
        /// branch and stops on the count check.
        /// </summary>
        public async Task CheckIfNeedToConnectDevice_Automatic(List<byte[]> devicesPack)
        {

            if (firstBracelet.isConnected && secondBracelet.isConnected)
            {
                _statusDevices.status = STATUS.DISCONNECTED;
                NotifyStatus();
                return;
            }

            List<MacAddress> devicesToConnect = new List<MacAddress>();

            for (int idx = 0; idx < devicesPack.Count ; idx++)
            {
                byte[] devicePack = devicesPack[idx];
                // The favourites are loaded again for every scanned entry.
                List<DeviceData> favoriteDevices = await FavoriteDevicesUtils.Load();
                var deviceMACaddress = Utils.GetMacAddressString(devicePack);
                if (firstBracelet.MacAddressByte == null)
                {
                    // MACs are compared case-insensitively by lowering both strings. An entry that
                    // is not an autoconnect favourite is skipped, and the loop goes on.
                    var withAuto = favoriteDevices.Where((DeviceData device) => device.MacAddress.ToLower() == deviceMACaddress.ToLower() && device.Autoconnect);
                    if (withAuto.Any())
                    {
                        firstBracelet.MacAddress = new MacAddress(devicePack);
                        firstBracelet.MacAddressByte = firstBracelet.MacAddress.Bytes;
                        firstBracelet.MacAddressString = firstBracelet.MacAddress.ToString();
                        // ComputeDeviceId needs MacAddress set first, so the MAC fields are filled
                        // before the id.
                        firstBracelet.DeviceID = ComputeDeviceId(firstBracelet);
                        devicesToConnect.Add(firstBracelet.MacAddress);
                    }
                } else
                {
                    // The loop stops once one device has been queued in this pass, so at most one
                    // second bracelet is added per scan.
                    if (secondBracelet.isConnected || firstBracelet.MacAddress.Equals(new MacAddress(devicePack)) || devicesToConnect.Count >= 1)
                    {
                        // Finding the first slot's own MAC in the list ends the pass, so any
                        // entries after it are not examined in this call.
                        break;
                    }

                    var withAuto = favoriteDevices.Where((DeviceData device) => device.MacAddress.ToLower() == deviceMACaddress.ToLower() && device.Autoconnect);
                    if (withAuto.Any())
                    {
                        secondBracelet.MacAddress = new MacAddress(devicePack);
                        secondBracelet.MacAddressByte = secondBracelet.MacAddress.Bytes;
                        secondBracelet.MacAddressString = secondBracelet.MacAddress.ToString();
                        secondBracelet.DeviceID = ComputeDeviceId(secondBracelet);
                        devicesToConnect.Add(secondBracelet.MacAddress);
                    }
                }
            }
            // The status goes to CONNECTING and is shown, followed by a 2.5-second blocking pause,
            // before any connection is requested.
            if (devicesToConnect.Count > 0)
            {
                _statusDevices.status = STATUS.CONNECTING;
                NotifyStatus();
                Thread.Sleep(2500);
                await SelectDeviceToConnect(devicesToConnect);
            }
        }

        /// <summary>
        /// Manual counterpart of the automatic check: it connects the one given MAC without
        /// consulting favourites.
        /// </summary>
        private async Task CheckIfNeedToConnectDevice(byte[] deviceToConnect)
        {
            MacAddress macAddress = new MacAddress(deviceToConnect);
            if (firstBracelet.isConnected && secondBracelet.isConnected)
            {
                _statusDevices.status = STATUS.DISCONNECTED;
                NotifyStatus();
                return;
            }

            // The MAC goes to the first slot if that slot is empty. Otherwise it goes to the
            // second slot, if that one is empty and the MAC differs from the first.
            if (firstBracelet.MacAddressByte == null)
            {
                firstBracelet.MacAddress = macAddress;
                firstBracelet.MacAddressByte = firstBracelet.MacAddress.Bytes;
                firstBracelet.MacAddressString = firstBracelet.MacAddress.ToString();
                firstBracelet.DeviceID = ComputeDeviceId(firstBracelet);

            }
            else if (secondBracelet.MacAddressByte == null && !firstBracelet.MacAddress.Equals(macAddress))
            {
                secondBracelet.MacAddress = macAddress;
                secondBracelet.MacAddressByte = secondBracelet.MacAddress.Bytes;
                secondBracelet.MacAddressString = secondBracelet.MacAddress.ToString();
                secondBracelet.DeviceID = ComputeDeviceId(secondBracelet);
            }

            // The connection request is sent even when neither slot was changed, for example when
            // the MAC is already in the first slot.
            await SelectDeviceToConnect(new List<MacAddress> {macAddress});
        }

        /// <summary>
        /// Returns 0 or 1 as the bracelet's device id.
        /// </summary>
        int ComputeDeviceId(Bracelet bracelet)
        {

            MacAddress macAddress = bracelet.MacAddress;
            // With a wired dongle the id comes from the two fixed wired MACs. Any other MAC, or
            // any other dongle port, takes its id from the slot: 0 for first, 1 for second.
            if (donglePort.PortName == Constant.UI_COM_PORT)
            {

                // Example: on the wired port, a bracelet in the first slot whose MAC equals
                // wiredSecondDeviceMac gets id 1, not 0.
                if (macAddress.Equals(wiredFirstDeviceMac))
                {
                    return 0;
                }
                else if (macAddress.Equals(wiredSecondDeviceMac))
                {
                    return 1;
                }
            }
            if (bracelet == firstBracelet)
            {
                return 0;
            }
            return 1;
        }


        /// <summary>
        /// Records the link for each requested address that is held in a bracelet slot. If the
        /// dongle already reports a link, it instead sends the connection protocol and waits up to
        /// one second for a confirmation.
        /// </summary>
        public async Task ConnectDevices(List<MacAddress> addresses)
        {

            ResetIfDongleDisconnected("ConnectDevices");
            if (!donglePort.IsOpen)
            {
                return;
            }

            // An empty list returns before the dongle is queried.
            if (addresses.Count() == 0) { 
                // do nothing
                return;

            }
            
            if (!await IsDongleConnectedToAnyDevices())
            {
                // The favourites are loaded once for all addresses. The connectedDevices list
                // grows across the loop, so each later call sees the addresses handled before it.
                List<DeviceData> favoriteDevices = await FavoriteDevicesUtils.Load();
                List<MacAddress> connectedDevices = new List<MacAddress>();
                foreach (MacAddress address in addresses)
                {
                    int deviceId = 0;

                    // Addresses in neither slot are skipped. The id given here can still be
                    // replaced inside DeviceConnected by the slot's stored DeviceID.
                    if (firstBracelet.MacAddress != null && firstBracelet.MacAddress.Equals(address))
                        deviceId = 0;
                    else if (secondBracelet.MacAddress != null && secondBracelet.MacAddress.Equals(address))
                        deviceId = 1;
                    else
                        continue;

                    await DeviceConnected(address, deviceId, favoriteDevices, connectedDevices);
                }

            }
            else
            {
                Logger.Error("==> STRANGE CASE called ConnectDevices but already connected?");
                string protocol = ZenmeTecProtocol.computeConnectionProtocol();
                CancellationTokenSource tokenSource = new CancellationTokenSource();
                CancellationToken token = tokenSource.Token;

                // The handler is kept in a variable so that the same delegate can be removed in
                // finally.
                Dongle.dZenmeTecMessageReceived receiveHandler = null;
                receiveHandler = (object sender, DongleMessageReceivedEventArgs e) => handleConnectionConfirm(e, tokenSource);
                donglePort.MessageReceived += receiveHandler;

                try
                {
                    await donglePort.Send(protocol);
                    // When the confirm handler cancels the token, the wait throws. The empty catch
                    // then ends the try before the next line runs, and the handler has already
                    // called CheckDeviceConnected itself.
                    await WaitForConnectionConfirm(1000, token);
                    await CheckDeviceConnected();
                }
                catch (Exception)
                {
                }
                finally
                {
                    // The handler is detached on every exit path, so later packets with id 0 are
                    // not consumed by it.
                    donglePort.MessageReceived -= receiveHandler;
                }
            }
        }

        /// <summary>
        /// Reacts to a connection-confirm packet during CONNECTING. It marks the packet as
        /// processed, checks it for a connection error, and cancels the token to end the wait in
        /// ConnectDevices. It then runs the connection check.
        /// </summary>
        private async void handleConnectionConfirm(DongleMessageReceivedEventArgs e, CancellationTokenSource tokenSource)
        {
            if(_statusDevices.status != STATUS.CONNECTING)
            {
                return;
            }

            // Only packets with RawPackId 0 are confirms; all others are left unprocessed for
            // other handlers.
            if (e.Message.RawPackId != 0) // connection confirm
            {
                return;
            }
            e.Processed(); // Pkt consumed

            Logger.LogResponse("ConnectionConfirm", e.Message.RawPacket);
            await CheckErrorOnConnectionConfirm(e.Message);

            tokenSource.Cancel();

            await CheckDeviceConnected();
        }

        /// <summary>
        /// Byte 4 of the raw confirm carries the status code. Only CONNECTION_KO changes anything.
        /// In that case the error code is set and sent, the status goes to DISCONNECTED, and the
        /// change is shown.
        /// </summary>
        private async Task CheckErrorOnConnectionConfirm(ZenmeTecResponse message)
        {
            if (message.RawPacket[4] == (byte)STATUS_CODE.CONNECTION_KO)  // Error during connection
            {
                SetStatusCode(StatusCode.CouldNotConnectDevices);
                SendStartError(StatusCode.CouldNotConnectDevices);
                _statusDevices.status = STATUS.DISCONNECTED;
                errorMessage = "";
                NotifyStatus();
            }
        }

        /// <summary>
        /// Throws if the token is cancelled before or during the delay. Task.Delay with a token
        /// ends with a cancellation exception. Only when the full delay passes uncancelled does it
        /// run the connection check.
        /// </summary>
        private async Task WaitForConnectionConfirm(int delay, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            await Task.Delay(delay, token);
            token.ThrowIfCancellationRequested();
            await CheckDeviceConnected();
        }

        /// <summary>
        /// A closed port returns false without querying the dongle. Otherwise the result is true
        /// when the dongle lists at least one linked MAC.
        /// </summary>
        public static async Task<bool> IsDongleConnectedToAnyDevices()
        {

            if (!donglePort.IsOpen)
            {
                return false;
            }

            List<ZenmeTec.MacAddress> connectedDevices = await donglePort.GetConnectedDevices();
            return connectedDevices.Count > 0;
        }

        /// <summary>
        /// Records one linked address. The caller's id is replaced by the stored DeviceID of the
        /// slot holding the address. The first slot is checked last, so it wins if both slots
        /// match.
        /// </summary>
        private async Task DeviceConnected(MacAddress address, int deviceId, List<DeviceData> favoriteDevices, List<MacAddress> connectedDevices)
        {
            if (Utils.isAddressEqual(secondBracelet.MacAddress, address))
                deviceId = secondBracelet.DeviceID;

            if (Utils.isAddressEqual(firstBracelet.MacAddress, address))
                deviceId = firstBracelet.DeviceID;

            // The connection check passes the dongle's list, which already holds the address.
            if (!connectedDevices.Contains(address))
                connectedDevices.Add(address);

            await ConfirmDevice(address, favoriteDevices, deviceId, connectedDevices);

        }

        /// <summary>
        /// During CONNECTING it first refreshes the status from both bracelets. If the status has
        /// left CONNECTING, or both bracelets are connected, scanning stops and device parameters
        /// are fetched. Otherwise each slot's outcome is checked on a background thread.
        /// </summary>
        public async Task CheckDeviceConnected()
        {
            if (_statusDevices.status == STATUS.CONNECTING)
            {
                _statusDevices.UpdateStatusDevices(firstBracelet, secondBracelet);
            }
            if (_statusDevices.status != STATUS.CONNECTING || (firstBracelet.isConnected && secondBracelet.isConnected))
            {
                ResetIfDongleDisconnected("CheckDeviceConnected");
                BleScanTimer.Stop();
                try
                {
                    await RetrieveDeviceParams_AndSendCurrentStatus();
                }
                catch (Exception e)
                {
                    Logger.Error("ERROR after deice connected - RetrieveDeviceParams_AndSendCurrentStatus }catch]:" + e.ToString());
                    if (_statusDevices.firstDevice.isConnected || _statusDevices.secondDevice.isConnected)
                    {
                        await ReleaseAllDevicesBTLEConnected();
                        SendStartError(StatusCode.CouldNotRetrieveDeviceParameters);
                        SetStatusCode(StatusCode.CouldNotRetrieveDeviceParameters);
                        _statusDevices.status = STATUS.DISCONNECTED;
                        NotifyStatus();
                    }
                }
            }
            else
            {
                // The slots are checked in order, first then second, off the caller's thread, so
                // CheckDeviceConnected returns without waiting for them.
                new Thread(async () =>
                {
                    Thread.CurrentThread.IsBackground = true;
                    await CheckConnectionOutcome(firstBracelet);
                    await CheckConnectionOutcome(secondBracelet);
                })
                .Start();
            }            
        }


        /// <summary>
        /// Empty slots are skipped. Otherwise the dongle is asked, with a 500 ms limit, whether it
        /// is linked to the bracelet. The bracelet is then passed to OnBraceletConnectionLost.
        /// </summary>
        private async Task CheckConnectionOutcome(Bracelet bracelet)
        {
            if (bracelet.MacAddress == null)
            {
                return;
            }

            await donglePort.IsConnectedTo(bracelet.MacAddress, 500);
            await OnBraceletConnectionLost(bracelet);
        }

        /// <summary>
        /// Compares the dongle's list of linked MACs with the slots. A bracelet that the status
        /// still shows as connected but that the dongle no longer lists is released. It runs only
        /// when the status is not DISCONNECTED and at least one device shows as connected.
        /// </summary>
        private async Task CheckIfDevicesDisconnected()
        {
            if (_statusDevices.status != STATUS.DISCONNECTED)
            {
                if (_statusDevices.firstDevice.isConnected || _statusDevices.secondDevice.isConnected)
                {
                    List<MacAddress> connectedDevices = await donglePort.GetConnectedDevices();
                    bool firstDeviceAlreadyConnected = false;
                    bool secondDeviceAlreadyConnected = false;

                    foreach (MacAddress device in connectedDevices)
                    {
                        // The else-if means a MAC equal to the first slot never counts for the
                        // second, even if both slots hold the same MAC.
                        if (firstBracelet.MacAddress != null && device.Equals(firstBracelet.MacAddress))
                            firstDeviceAlreadyConnected = true;
                        else if (secondBracelet.MacAddress != null && device.Equals(secondBracelet.MacAddress))
                            secondDeviceAlreadyConnected = true;
                    }

                    _statusDevices.UpdateStatusDevices(firstBracelet, secondBracelet);
                    NotifyStatus();

                    // Example: if the dongle lists only the first MAC while the status shows both
                    // as connected, only secondBracelet is released and the status is shown again.
                    if (!firstDeviceAlreadyConnected) // Fake disconnection --> reconnection
                    {
                        if (_statusDevices.firstDevice.isConnected)  // BRAKE DETECTED
                        {
                            firstBracelet.Release();
                            _statusDevices.UpdateStatusDevices(firstBracelet, secondBracelet);
                            NotifyStatus();
                        }
                    }

                    if (!secondDeviceAlreadyConnected) // Fake disconnection --> reconnection
                    {
                        if (_statusDevices.secondDevice.isConnected)   // BRAKE DETECTED
                        {
                            secondBracelet.Release();
                            _statusDevices.UpdateStatusDevices(firstBracelet, secondBracelet);
                            NotifyStatus();
                        }
                    }
                    _statusDevices.UpdateStatusDevices(firstBracelet, secondBracelet);
                }
            }
        }

        /// <summary>
        /// Reads the serial number, then the texture maps (except on the wired port), then the IMU
        /// sample rate if the bracelet asks for it. Each later read comes after a 100 ms pause.
        /// </summary>
        public static async Task GetDeviceConfigParams(Bracelet bracelet, int count)
        {
            await ReadSerialNumber(bracelet, count);
            if(donglePort.PortName != Constant.UI_COM_PORT)
            {
                await Task.Delay(100);
                await ReadConfigParamsTexture(count);
            }
            if(bracelet.AskForImuSampleRate_SensorOnMask) { 
                await Task.Delay(100);
                await ReadImuSampleRate(bracelet, count);
            }
        }


        /// <summary>
        /// Sends one IMU sample-rate config packet per device. The first goes to this bracelet's id
        /// and every later one to the other id (0 and 1 swapped). For example, with count 2 and
        /// DeviceID 1 the addresses are 1 then 0.
        /// </summary>
        public static async Task SetImuSampleRate(Bracelet bracelet, int count)
        {

            List<byte[]> packetArrays = new List<byte[]>();
            for(int i = 0; i < count; i++)
            {
                int address = i == 0 ? bracelet.DeviceID : bracelet.DeviceID == 0 ? 1 : 0;
                packetArrays.Add(ZenmeTecProtocol.computePacketSendConfigImuSampleRate(address));
            }

            await donglePort.SendMultipleEmptyResponse(packetArrays, TaskType.CONFIG);
        }

        /// <summary>
        /// A null or empty reply leaves the bracelet's serial number and type unchanged. A serial
        /// starting with "TK" gives DeviceType.TDK; anything else gives TD.
        /// </summary>
        public static async Task ReadSerialNumber(Bracelet bracelet, int count = 1)
        {
            String serialNumber = await donglePort.ReadParamSerialNumber(bracelet.DeviceID, count);
            if(!string.IsNullOrEmpty(serialNumber))
            {
                bracelet.SerialNumber = serialNumber;
                bracelet.DeviceType = serialNumber.StartsWith("TK") ? DeviceType.TDK : DeviceType.TD;
            }
        }

        /// <summary>
        /// Reads the IMU sample rate from one or two devices, using the same address order as
        /// SetImuSampleRate. The list of addresses records which reply belongs to which bracelet.
        /// </summary>
        public static async Task ReadImuSampleRate(Bracelet bracelet, int count)
        {

            List<byte[]> packetArrays = new List<byte[]>();
            List<int> bracelets = new List<int>();
            for (int i = 0; i < count; i++)
            {
                int address = i == 0 ? bracelet.DeviceID : bracelet.DeviceID == 0 ? 1 : 0;
                bracelets.Add(address);
                packetArrays.Add(ZenmeTecProtocol.computePacketReadConfigImuSampleRate(address));
            }

            List<Dictionary<int, byte[]>> results = await donglePort.ReadMultipleConfigParamHighRate(packetArrays, 4);
            // If the number of replies differs from the number of requests, nothing is stored, so
            // neither bracelet is updated from a partial answer.
            if(count != results.Count)
            {
                return;
            }

            int index = 0;
            foreach (Dictionary<int, byte[]> replyMap in results)
            {
                // Expected 1 single value.
                foreach (KeyValuePair<int, byte[]> kvp in replyMap)
                {
                    // Only the first byte of each reply is used.
                    byte sampleRate = kvp.Value[0];
                    if(bracelets[index] == bracelet.DeviceID)
                    {
                        // A reported rate of 0 is stored as 1; any other value is kept.
                        bracelet.sensorOnMaskImuSamplingRate = Math.Max((byte)1, sampleRate);
                    } else
                    {
                        // A reply for the other address is stored on this bracelet's nextBracelet.
                        bracelet.nextBracelet.sensorOnMaskImuSamplingRate = Math.Max((byte)1, sampleRate);
                    }
                }
                index += 1;
            }
        }

        /// <summary>
        /// Reads the firmware version of one or two devices. The requests are in the same
        /// this-then-other address order as the other config reads. Each reply is stored on the
        /// first or second bracelet and shown at once.
        /// </summary>
        public static async Task ReadConfigParamsFirmwareVersion(Bracelet bracelet, int count)
        {
            
            List<byte[]> packetArrays = new List<byte[]>();
            for (int i = 0; i < count; i++)
            {
                int address = i == 0 ? bracelet.DeviceID : bracelet.DeviceID == 0 ? 1 : 0;
                packetArrays.Add(ZenmeTecProtocol.computePacketReadConfigFirmwareVersion(address));
            }
            List<Dictionary<int, byte[]>> results = await donglePort.ReadMultipleConfigParam(packetArrays, 3);
            if (count != results.Count)
            {
                return;
            }
            int index = 0;
            foreach (Dictionary<int, byte[]> replyMap in results)
            {
                // Expected 1 single value.
                foreach (KeyValuePair<int, byte[]> kvp in replyMap)
                {
                    byte[] value = kvp.Value;
                    byte major = value[0];
                    byte minor = value[1];
                    byte revision = value[2];
                    // The three bytes are joined with dots: bytes 2, 1, 0 give "2.1.0".
                    string fw = "" + major + "." + minor + "." + revision;

                    Logger.Verbose("[EVENTS] Firmware version of Device " + index + " => " + fw);
                    // The requests started from device 1 here, so the slot is the flipped index to
                    // map the reply onto the matching bracelet; the index itself is not changed.
                    int slot = index;
                    if (bracelet.DeviceID == 1) // Command was read controlled
                    {
                        // Example: DeviceID 1 and count 2 send requests to 1 then 0. The first
                        // reply, at index 0, maps to slot 1 and so to secondBracelet. The second
                        // maps to slot 0 and so to firstBracelet.
                        slot = index == 0 ? 1 : 0;
                    }

                    if (slot == 0)
                    {
                        firstBracelet.fwVersion = fw;
                    }
                    else
                    {
                        secondBracelet.fwVersion = fw;
                    }

                    // The status is refreshed and shown after every reply, not once at the end.
                    _statusDevices.UpdateStatusDevices(firstBracelet, secondBracelet);
                    NotifyStatus();
                }
                // The index alternates between 0 and 1, which for one or two replies is the same
                // as counting up.
                index = index == 0 ? 1 : 0;
            }
        }

        /// <summary>
        /// Replaces the shared TextureMap with the dongle's per-device answer and logs each
        /// device's bytes in hex.
        /// </summary>
        public static async Task ReadConfigParamsTexture(int nDevices)
        {
            TextureMap = await donglePort.ReadParam(ConfigParam.TEXTURE, nDevices);
            Logger.Verbose("[EVENTS] Get Config Param - Texture Maps");
            foreach (KeyValuePair<int, byte[]> kvp in TextureMap)
            {
                Logger.Verbose("[DESERIALIZE]" + $" Texture Maps Device {kvp.Key}: " + Utils.logHexPack(kvp.Value));
            }
        }

        /// <summary>
        /// Releases every link the dongle holds. It returns quietly if the dongle reports no link
        /// or refuses the release. Only after a successful release are both slots cleared. It does
        /// not call NotifyStatus; callers such as StartSequenceProtocol show the status themselves.
        /// </summary>
        private async Task ReleaseAllDevicesBTLEConnected()
        {
            ResetIfDongleDisconnected("ReleaseDevice");
            if (!await IsDongleConnectedToAnyDevices())
            {
                return;
            }

            if (!await donglePort.ReleaseAllDevices())
            {
                return;
            }

            firstBracelet.Release();
            secondBracelet.Release();
            _statusDevices.UpdateStatusDevices(firstBracelet, secondBracelet);
        }

        /// <summary>
        /// Release variant that reports success. It returns true when the port is closed, when the
        /// status shows no connected device, or when the release succeeds. It returns false only
        /// when the dongle refuses. It goes by the status flags rather than by asking the dongle,
        /// and it shows the new status.
        /// </summary>
        private async Task<bool> ReleaseAllDevicesBTLEConnected_CloseReq()
        {
            ResetIfDongleDisconnected("ReleaseDevice");
            if (!donglePort.IsOpen)
            {
                return true;
            }

            if (_statusDevices.firstDevice.isConnected || _statusDevices.secondDevice.isConnected)
            {
                if (!await donglePort.ReleaseAllDevices())
                {
                    return false;
                }
                firstBracelet.Release();
                secondBracelet.Release();
                _statusDevices.UpdateStatusDevices(firstBracelet, secondBracelet);
                NotifyStatus();
            }
            return true;
        }
        
        public  async Task ReleaseDevice(MacAddress macAddress)
        {
            ResetIfDongleDisconnected("ReleaseDevice");
            if (!await IsDongleConnectedToAnyDevices()) {
                return;
            }

            // The slot is cleared only after the dongle confirms the release, so a refused release
            // keeps the bracelet as it was.
            if (!await donglePort.ReleaseDevice(macAddress))
            {
                return;
            }

            // A release for a MAC that matches neither slot leaves both bracelets unchanged.
            if(macAddress.Equals(firstBracelet.MacAddress))
            {
                firstBracelet.Release();
            } else if (macAddress.Equals(secondBracelet.MacAddress)) {
                secondBracelet.Release();
            }

            _statusDevices.UpdateStatusDevices(firstBracelet, secondBracelet);
            NotifyStatus();
        }

        /// <summary>
        /// Returns false when the lower battery level of the connected devices is below 10. An
        /// empty level string counts as 0, and a disconnected device counts as 100. Example: first
        /// connected at "35" and second disconnected gives min(35, 100) = 35, which is true. A
        /// connected first with an empty level gives 0, which is false.
        /// </summary>
        private bool AreBatteryLevelsAboveMinimum()
        {

            int minValue =  0;
            string firstBatteryLevel = _statusDevices.firstDevice.batteryLevel.Equals("") ? "0" : _statusDevices.firstDevice.batteryLevel;
            minValue = int.Parse(_statusDevices.firstDevice.isConnected ? firstBatteryLevel : "100");

            string secondBatteryLevel = _statusDevices.secondDevice.batteryLevel.Equals("") ? "0" : _statusDevices.secondDevice.batteryLevel;
            int secondBatteryLevelValue = int.Parse(_statusDevices.secondDevice.isConnected ? secondBatteryLevel : "100");

            minValue = minValue < secondBatteryLevelValue ? minValue : secondBatteryLevelValue;
            if(minValue < 10)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false when any connected bracelet has none of its master, slave 1 or slave 2
        /// connected. With no bracelet connected, it returns true.
        /// </summary>
        private bool AtLeastOneThimbleConnected()
        {
            bool braceletWithoutThimble = false;
            if (_statusDevices.firstDevice.isConnected && !_statusDevices.firstDevice.isSlave1Connected && !_statusDevices.firstDevice.isSlave2Connected && !_statusDevices.firstDevice.isMasterConnected)
            {
                braceletWithoutThimble = true;
            }
            if (_statusDevices.secondDevice.isConnected && !_statusDevices.secondDevice.isSlave1Connected && !_statusDevices.secondDevice.isSlave2Connected && !_statusDevices.secondDevice.isMasterConnected)
            {
                braceletWithoutThimble = true;
            }
            return !braceletWithoutThimble;
        }

        /// <summary>
        /// Returns false when any connected thimble on a connected bracelet is flagged wrong. Wrong
        /// flags on thimbles that are not connected are ignored.
        /// </summary>
        private bool AllThimblesOk()
        {
            if (_statusDevices.firstDevice.isConnected)
            {
                if (_statusDevices.firstDevice.isMasterConnected && _statusDevices.firstDevice.isMasterThimbleWrong
                    || _statusDevices.firstDevice.isSlave1Connected && _statusDevices.firstDevice.isSlave1ThimbleWrong
                    || _statusDevices.firstDevice.isSlave2Connected && _statusDevices.firstDevice.isSlave2ThimbleWrong)
                {
                    return false;
                }
            }

            if (_statusDevices.secondDevice.isConnected)
            {
                if (_statusDevices.secondDevice.isMasterConnected && _statusDevices.secondDevice.isMasterThimbleWrong
                    || _statusDevices.secondDevice.isSlave1Connected && _statusDevices.secondDevice.isSlave1ThimbleWrong
                    || _statusDevices.secondDevice.isSlave2Connected && _statusDevices.secondDevice.isSlave2ThimbleWrong)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Tells the app-service client that the start failed, sending the status code's enum name
        /// as Value. The send is not awaited, so this returns before delivery.
        /// </summary>
        private static void SendStartError(StatusCode code)
        {
            ValueSet message = new ValueSet();
            message["Command"] = "StartError";
            message["Value"] = code.ToString();
            Program.conn.SendMessageAsync(message);
        }

        /// <summary>
        /// The raw log's file of a session: tracking samples, or analog ones with sensor-on-mask on.
        /// </summary>
        void SetRawDataLogPath()
        {
            if (!rawSensorOnMaskActive)
            {
                Logger.SetRawDataLogPath(_trackingAlgoMode, _trackDataSelectionMode);
            }
            else
            {
                Logger.SetAnalogSensorsRawDataLogPath();
            }
        }

        /// <summary>
        /// Runs the pre-start checks in a fixed order: a sensor-on-mask change, battery (USB dongle
        /// only), a pending mask switch, thimble presence, then thimble placement. The first check
        /// that fails sets and sends its code, returns to DISCONNECTED and stops. If all pass, it
        /// clears actuation state and resets tracking counters. A background thread then enables
        /// running and moves to RUNNING.
        /// </summary>
        private async void StartDevice()
        {
            // This flag stops the DISCONNECTED poll from calling GetDeviceStatus. StopDevice
            // clears it again at the end.
            _stopAskingDeviceStatus = true;
            _statusDevices.status = STATUS.START_CHECKS;
            SetStatusCode(StatusCode._NoError);
            errorMessage = "";
            NotifyStatus();

            Logger.Debug($"Called start device");
            
            ResetIfDongleDisconnected("EnableRunning");
            bool oldRawSensorOnMaskActive = rawSensorOnMaskActive;
            // The previous value is saved before the read, because ReadSensorOnMask returns the
            // current state and the two are compared.
            bool currentRawSensorOnMaskActive = await ReadSensorOnMask();
            if (oldRawSensorOnMaskActive != currentRawSensorOnMaskActive)
            {
                // Cannot send an EnableRunning request on flashing status
                // By design, rawSensorOnMaskActive won't change without a DISCONNECTED state 
                // (EnableRunning not applicable in that state)
                // This read's change is refused here, not again by the check below.
                switchSensorOnMaskOccurred = false;
                SetStatusCode(StatusCode.FlashingProcessActive);
                SendStartError(StatusCode.FlashingProcessActive);
                _statusDevices.status = STATUS.DISCONNECTED;
                errorMessage = "";
                NotifyStatus();
                return;
            }


            Thread.Sleep(100);
            if (donglePort.Type == DongleType.USB && !AreBatteryLevelsAboveMinimum()) {
                SetStatusCode(StatusCode.NotEnoughBattery);
                NotifyStatus();
                SendStartError(StatusCode.NotEnoughBattery);
                _statusDevices.status = STATUS.DISCONNECTED;
                errorMessage = "";
                NotifyStatus();
                return;
            }

            if (switchSensorOnMaskOccurred)
            {
                // sensorOnMask might have been toggled from the Device since last read
                switchSensorOnMaskOccurred = false;
                SetStatusCode(StatusCode.FlashingProcessActive);
                NotifyStatus();

                // Error: cannot start because Sensor On Mask process is active
                SendStartError(StatusCode.FlashingProcessActive);
                _statusDevices.status = STATUS.DISCONNECTED;
                errorMessage = "";
                NotifyStatus();
                return;
            }

            // The thimble checks are skipped while raw sensor-on-mask data is active.
            if(!AtLeastOneThimbleConnected() && !rawSensorOnMaskActive)
            {
                SetStatusCode(StatusCode.NoThimbleConnected);
                NotifyStatus();

                // Error: neither master or slaves are connected
                SendStartError(StatusCode.NoThimbleConnected);
                _statusDevices.status = STATUS.DISCONNECTED;
                errorMessage = "";
                NotifyStatus();
                return;
            }
            if(!AllThimblesOk() && !rawSensorOnMaskActive) // While flashing don't take into account if the thimbles are swapped
            {
                SetStatusCode(StatusCode.ThimbleSwapped);
                NotifyStatus();

                // Error: one of the master or slaves are swapped
                SendStartError(StatusCode.ThimbleSwapped);
                _statusDevices.status = STATUS.DISCONNECTED;
                errorMessage = "";
                NotifyStatus();
                return;
            }

            // The queue is cleared, both bracelets' actuation is reset and Program.nullPacket is
            // sent, so nothing left from an earlier session is sent once running starts.
            actBytesToSend = Program.nullPacket;
            queue.Clear();
            firstBracelet.ResetActuation();
            secondBracelet.ResetActuation();
            SendBytesActToDongle();
            // These calibration, reset and warning trackers are reset for both sets of fields, so
            // no state from the last session is carried over.
            QuatelinTracking.sendCalibrationResult_dx = false;
            QuatelinTracking.sendResetWarning_dx = false;
            QuatelinTracking.prevCalibrationState_dx = -1;
            QuatelinTracking.prevResetEvent_dx = -1;
            QuatelinTracking.prevWarningValue_dx = -1;

            QuatelinTracking.sendCalibrationResult_sx = false;
            QuatelinTracking.sendResetWarning_sx = false;
            QuatelinTracking.prevCalibrationState_sx = -1;
            QuatelinTracking.prevResetEvent_sx = -1;
            QuatelinTracking.prevWarningValue_sx = -1;

            // The raw log's path is set before the devices run, so no sample is logged before it.
            if (_enableRawDataLog)
            {
                SetRawDataLogPath();
            }

            Thread.Sleep(100);
            new Thread(async () =>
            {   
                Thread.CurrentThread.IsBackground = true;
                // Polls every 100 ms with no time limit until every connected device has reported
                // its status.
                while (!StatusReceivedForConnectedDevices())
                {
                    Thread.Sleep(100);
                }
                int numberOfDevicesConnected = _statusDevices.GetNumberDeviceConnected();
                try {
                    // EnableRunning returns one code per device. Any code other than SUCCESS ends
                    // the start. The first failing code is passed on, so BRACELET_ALWAYS_MOVING
                    // becomes BraceletAlwaysMoving in AbortStartSession.
                    STATUS_CODE[] results = await donglePort.EnableRunning(true, _trackDataSelectionMode, _trackingAlgoMode, firstBracelet.handSide, secondBracelet.handSide, numberOfDevicesConnected);

                    foreach (STATUS_CODE result in results)
                    {
                        if (result != STATUS_CODE.SUCCESS)
                        {
                            AbortStartSession(result);
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                    // Any exception from the enable request is reported as COULD_NOT_START_DEVICE.
                    AbortStartSession(STATUS_CODE.COULD_NOT_START_DEVICE);
                    return;
                }

                // All rotation angles and values for both hands are zeroed, so the new session
                // starts from a neutral pose.
                QuatelinTracking.rotationAngles._rightAngleX = 0.0f;
                QuatelinTracking.rotationAngles._rightAngleY = 0.0f;
                QuatelinTracking.rotationAngles._rightAngleZ = 0.0f;

                QuatelinTracking.rotationAngles._leftAngleX = 0.0f;
                QuatelinTracking.rotationAngles._leftAngleY = 0.0f;
                QuatelinTracking.rotationAngles._leftAngleZ = 0.0f;

                QuatelinTracking.rotationValues._rightIndexAbductionValue = 0.0f;
                QuatelinTracking.rotationValues._rightMiddleAbductionValue = 0.0f;
                QuatelinTracking.rotationValues._leftIndexAbductionValue = 0.0f;
                QuatelinTracking.rotationValues._leftMiddleAbductionValue = 0.0f;

            QuatelinTracking.rotationValues._rightValueX = 0.0f;
            QuatelinTracking.rotationValues._rightValueY = 0.0f;
            QuatelinTracking.rotationValues._rightValueZ = 0.0f;

            QuatelinTracking.rotationValues._leftValueX = 0.0f;
            QuatelinTracking.rotationValues._leftValueY = 0.0f;
            QuatelinTracking.rotationValues._leftValueZ = 0.0f;

            QuatelinTracking.rotationAngles._rightIndexAbductionAngle = 0.0f;
                QuatelinTracking.rotationAngles._rightMiddleAbductionAngle = 0.0f;
                QuatelinTracking.rotationAngles._leftIndexAbductionAngle = 0.0f;
                QuatelinTracking.rotationAngles._leftMiddleAbductionAngle = 0.0f;

                // Both dongle types use _timer_Interval, VIBRO_ACTUATOR_ONLY uses 30, and any
                // other mode keeps the interval already set.
                if (_trackingAlgoMode == TRACKING_ALGO_MODE.NONE)
                {
                    if (donglePort.Type == DongleType.USB)
                    {
                        _sendActuationsTimer.Interval = _timer_Interval;
                    }
                    else
                    {
                        _sendActuationsTimer.Interval = _timer_Interval;
                    }
                }
                else if (_trackingAlgoMode == TRACKING_ALGO_MODE.VIBRO_ACTUATOR_ONLY)
                {
                    _sendActuationsTimer.Interval = 30; //33 hz
                }

                _sendActuationsTimer.Start();
                _sendTrackingTimer.Interval = 10;
                _sendTrackingTimer.Start();
            
                // RUNNING is set only after both timers have started.
                _statusDevices.status = STATUS.RUNNING;
                SetStatusCode(StatusCode._NoError);
                NotifyStatus();
            }).Start();
        }

        /// <summary>
        /// Stops the devices after a failed start and maps the dongle code to a status code. Only
        /// BRACELET_ALWAYS_MOVING has its own code; all others become CouldNotStartDevice. An
        /// exception from StopDevice is logged, not rethrown, so the status still ends as
        /// DISCONNECTED.
        /// </summary>
        private void AbortStartSession(STATUS_CODE code)
        {
            Logger.Debug($"Need to stop the device");
            try
            {
                StopDevice();
            } catch (Exception ex)
            {
                Logger.Error("Error while aborting session, " + ex.Message);
            }
            if(code == STATUS_CODE.BRACELET_ALWAYS_MOVING)
            {
                SetStatusCode(StatusCode.BraceletAlwaysMoving);
            } else
            {
                SetStatusCode(StatusCode.CouldNotStartDevice);
            }
            _statusDevices.status = STATUS.DISCONNECTED;
            NotifyStatus();
        }

        /// <summary>
        /// Stops a session in two phases. On the calling thread, it blocks communication, sends the
        /// null actuation, clears the buffers and shows STOPPING. A background thread then disables
        /// running on the dongle, stops both timers and returns to DISCONNECTED, clearing the stop
        /// flags.
        /// </summary>
        public static void StopDevice()
        {
            stopCommunication = true;
            actBytesToSend = Program.nullPacket;
            firstBracelet.ResetActuation();
            secondBracelet.ResetActuation();
            queue.Clear();
            SendBytesActToDongle();
            Thread.Sleep(200);
            // Both output buffers are locked, the right one first and the left one second. Any
            // other code taking both locks needs the same order to avoid a deadlock.
            lock (Program.algo_outputs_dx)
            {
                lock (Program.algo_outputs_sx)
                {
                    InitializeBuffers();
                }
            }

            ResetIfDongleDisconnected("EnableRunning");
            _statusDevices.status = STATUS.STOPPING;
            NotifyStatus();
            Thread.Sleep(100);
            remote_algo_activated = false;
            new Thread(async () =>
            {
                Thread.CurrentThread.IsBackground = true;
                Thread.Sleep(100);
                // The number of devices comes from the dongle's current list, not from
                // _statusDevices.
                List<MacAddress> macAddresses = await donglePort.GetConnectedDevices();
                int numberOfDevicesConnected = macAddresses.Count;
                STATUS_CODE[] results = new STATUS_CODE[0];
                try
                {
                    results = await donglePort.EnableRunning(false, _trackDataSelectionMode, _trackingAlgoMode, firstBracelet.handSide, secondBracelet.handSide, numberOfDevicesConnected);
                }
                catch (DongleNotConnected)
                {
                    // No dongle: no device to stop, and no reply.
                }
                // ErrorStoppingTracking is set only when no earlier error is recorded, so a start
                // failure's code set by AbortStartSession is not overwritten.
                if (results.Any(r => r != STATUS_CODE.SUCCESS) && _statusDevices.StatusCode == StatusCode._NoError)
                {
                    SetStatusCode(StatusCode.ErrorStoppingTracking);
                }
                if (_sendActuationsTimer != null && _sendActuationsTimer.IsRunning)
                {
                    _sendActuationsTimer.Stop(true);
                }
                if (_sendTrackingTimer != null && _sendTrackingTimer.IsRunning)
                {
                    _sendTrackingTimer.Stop(true);
                }
                _statusDevices.status = STATUS.DISCONNECTED;
                _stopAskingDeviceStatus = false;
                stopCommunication = false;

                NotifyStatus();
            }).Start();
        }

        /// <summary>
        /// Milliseconds counted from DateTime's zero point in local time. The value can jump when
        /// the clock or daylight saving time changes.
        /// </summary>
        public static long getTime()
        {
            return DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
        }

        /// <summary>
        /// Periodic check that does work only in DISCONNECTED. It verifies links, waits 500 ms,
        /// asks device status unless StartDevice has paused that, then checks slave BLE. Every
        /// other status returns at once.
        /// </summary>
        private async Task CheckDeviceConnectionAndStatus()
        {
            switch (_statusDevices.status)
            {
                case STATUS.DISCONNECTED:
                    {
                        await CheckIfDevicesDisconnected();
                        await Task.Delay(500);
                        if (!_stopAskingDeviceStatus)
                        {
                            await GetDeviceStatus();
                        }
                        await CheckSlavesBle();
                        break;
                    }
                case STATUS.START_CHECKS:
                case STATUS.RUNNING:
                case STATUS.STOPPING:
                    {

                        break;
                    }
                case STATUS.CONNECTING:
                default: break;
            }
        }

        /// <summary>
        /// With the port closed, the status goes to WAITING, and the GUI is told only if the status
        /// was CONNECTED. With the port open and one or two devices connected, it clears the old
        /// acknowledgements and asks each device for its status. With waitForResponse false it
        /// returns right after asking.
        /// </summary>
        private async Task GetDeviceStatus(bool waitForResponse=true)
        {
            ResetIfDongleDisconnected("GetDeviceStatus");
            if (!donglePort.IsOpen)
            {
                if(_statusDevices.status == STATUS.CONNECTED)
                {
                    InformGUI("DonglePortClosed");
                }
                _statusDevices.status = STATUS.WAITING;
                return;
            }
            else
            {
                int nDevices = _statusDevices.GetNumberDeviceConnected();
                if (nDevices > 0 && nDevices <= 2)
                {
                    // The acknowledgements are cleared before asking, so replies to an earlier
                    // request are not counted as answers to this one.
                    infoAckReceived.Clear();
                    donglePort.AskDeviceStatus();

                    if (waitForResponse)
                    {
                        DateTime start = DateTime.UtcNow;
                        // The replies are awaited for at most 2000 ms.
                        while (!StatusReceivedForConnectedDevices() && DateTime.UtcNow - start < TimeSpan.FromMilliseconds(2000))
                        {
                            await Task.Delay(100);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works only in DISCONNECTED. The flag is true when any connected bracelet has slave 1 or
        /// slave 2 BLE-enabled. It is passed on with the number of connected devices.
        /// </summary>
        private async Task CheckSlavesBle()
        {
            if(_statusDevices.status != STATUS.DISCONNECTED)
            {
                return;
            }

            bool first = firstBracelet.isConnected && (firstBracelet.sensorSlave1.BleEnabled || firstBracelet.sensorSlave2.BleEnabled );

            bool second = secondBracelet.isConnected && (secondBracelet.sensorSlave1.BleEnabled || secondBracelet.sensorSlave2.BleEnabled );

            bool connectBleEnabledSlaves = first || second;

            await CheckSlaveBleStatus(connectBleEnabledSlaves, _statusDevices.GetNumberDeviceConnected());
            return;
        }
    }
}
