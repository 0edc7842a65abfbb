using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
#if MOCK
using EvteMex.Mock;
#else
using System.IO.Ports;
#endif
using Windows.Foundation.Collections;
using Windows.ApplicationModel.AppService;
using System.Management;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Streams;
using ZenmeTec;

namespace EvteMex
{
    partial class Program
    {

        private async void OnRequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            // The deferral keeps the request open across the awaits below. It is completed at the
            // end of this method; an exception thrown outside a case's own try block is logged by
            // the catch below, so Complete is still reached.
            var messageDeferral = args.GetDeferral();
            var receivedMessage = args.Request.Message;


            try
            {
            // A message without a "Command" key gets no response at all. It only falls through to
            // the deferral completion.
            if (receivedMessage.TryGetValue("Command", out object value))
            {
                switch ((string)value)
                {
                    case "SendDebugUpdate":
                        if (receivedMessage.TryGetValue("Value", out object sendDebugValue))
                        {
                            if ((bool)sendDebugValue)
                                sendDebug = true;
                            else
                                sendDebug = false;
                        }
                        else
                        {
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "FAIL" }
                            });
                            break;
                        }
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });
                        break;
                    case "GetPortNames":
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "PortNames", SerialPort.GetPortNames() },
                            { "Status", "OK" }
                        });
                        break;
                    case "SetDonglePort":
                        try
                        {
                            string portName = "";
                            DongleType dongleType = DongleType.QUATELIN_START_DONGLE;

                            // The port lookup runs on a worker thread so it does not hold the App
                            // Service handler thread. If "PortName" or "Type" is missing, the first
                            // port that answers as a dongle is taken; with none, portName stays
                            // empty and the reply further down is FAIL.
                            await Task.Run(() =>
                            {
                                if (receivedMessage.TryGetValue("PortName", out object portNameValue) &&
                                    receivedMessage.TryGetValue("Type", out object dongleTypeValue))
                                {
                                    portName = (string)portNameValue;
                                    // "Type" must arrive as a boxed int. It is unboxed to int
                                    // first and only then converted to DongleType, so a value
                                    // boxed as any other numeric type throws here and the catch
                                    // below replies with a failure.
                                    dongleType = (DongleType)(int)dongleTypeValue;
                                    return;
                                }

                                foreach (var port in SerialPort.GetPortNames())
                                {
                                    if (!RealDongleConnect(port))
                                        continue;
                                    portName = port;
                                    break;
                                }
                            });

                            // If the dongle is already open on the requested port, it is not
                            // reopened. Its current firmware version and type are reported as they
                            // are.
                            if (donglePort.IsOpen && portName.Equals(donglePort.PortName))
                            {
                                await args.Request.SendResponseAsync(new ValueSet
                                {
                                    { "Status", "OK" },
                                    { "FirmwareVersion",  donglePort.FirmwareVersion},
                                    { "Type", donglePort.Type.ToString() },
                                    { "PortName", portName }
                                });
                            }
                            else if (!string.IsNullOrEmpty(portName))
                            {
                                Logger.Verbose("Going to set Dongle Port");
                                await setDonglePort(portName, dongleType);
                                await args.Request.SendResponseAsync(new ValueSet
                                {
                                    { "Status", "OK" },
                                    { "FirmwareVersion",  donglePort.FirmwareVersion},
                                    { "Type", donglePort.Type.ToString() }, 
                                    { "PortName", portName }
                                });
                                Logger.Debug(String.Format("Dongle port set to {0}, type {1}", portName, dongleType));
                            }
                            else
                            {
                                // No port name is known, so the middleware is marked failed. Both
                                // bracelets are released and the client is told before the FAIL
                                // reply, so its status view never keeps showing devices on a
                                // dongle that is gone.
                                Logger.Debug("Cannot find Dongle!");
                                _statusDevices.status = STATUS.MIDDLEWARE_FAIL;
                                firstBracelet.Release();
                                secondBracelet.Release();
                                _statusDevices.UpdateStatusDevices(firstBracelet, secondBracelet);
                                NotifyStatus();
                                await args.Request.SendResponseAsync(new ValueSet
                                {
                                    { "Status", "FAIL" }
                                });
                            }
                        }
                        catch (Exception)
                        {
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "Fail: Exception while setting port" }
                            });
                        }

                        break;

                    case "AskForTextureUpdate":
                        var info = JsonConvert.SerializeObject(_textureUploadInfo);
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Info", info},
                            { "Status", "OK" }
                        });
                        break;

                    case "ConnectDevice":
                        if (receivedMessage.TryGetValue("DeviceToConnect", out object deviceToConnect))
                        {
                            // The client gets OK before the connection attempt starts. This way it
                            // is not left waiting through the 2.5 s delay and the connect call.
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "OK" }
                            });
                            _statusDevices.status = STATUS.CONNECTING_IN_PROGRESS;
                            NotifyStatus();
                            // Gives the client 2500 ms to show CONNECTING_IN_PROGRESS before the
                            // connection check begins.
                            await Task.Delay(2500);
                            // "DeviceToConnect" must be a byte array. Any other type throws an
                            // InvalidCastException after OK has already been sent.
                            await CheckIfNeedToConnectDevice((byte[])deviceToConnect);
                        }
                        else
                        {
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "FAIL" }
                            });
                        }
                        break;

                    case "AskForInfo":
                        try
                        {
                            // Devices are queried only when at least one is counted as connected.
                            // With none connected, the cached status is refreshed and returned
                            // without any dongle traffic.
                            if (_statusDevices.GetNumberDeviceConnected() > 0)
                                await CheckDeviceConnectionAndStatus();

                            // Status is rebuilt from both bracelets before serialization, so the
                            // JSON reflects any change CheckDeviceConnectionAndStatus just made.
                            _statusDevices.UpdateStatusDevices(firstBracelet, secondBracelet);
                            NotifyStatus();

                            var strData = JsonConvert.SerializeObject(_statusDevices);
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                {"Command", "StatusInfo" },
                                {"Info",  strData},
                                { "Status", "OK" }
                            });
                        }
                        catch (Exception e)
                        {
                            Logger.Error("[EVENTS] DeviceStatus Exception: " + e.ToString());

                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "[ERROR]   Fail: Exception while getting info" }
                            });
                        }
                        break;

                    case "TestAskForInfo":
                        try
                        {
                            // Unlike AskForInfo, the device check runs even when no device is
                            // counted as connected.
                            await CheckDeviceConnectionAndStatus();
                            _statusDevices.UpdateStatusDevices(firstBracelet, secondBracelet);
                            NotifyStatus();

                            var strData = JsonConvert.SerializeObject(_statusDevices);
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                {"Info",  strData},
                                { "Status", "OK" }
                            });
                        }
                        catch (Exception e)
                        {
                            Logger.Error("[EVENTS] DeviceStatus Exception: " + e.ToString());

                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "[ERROR]   Fail: Exception while getting info" }
                            });
                        }
                        break;

                    case "LoadTextures":
                        // A response is sent only when "Value" is present. The upload flow below
                        // runs either way and uses whatever flag value was set before.
                        if (receivedMessage.TryGetValue("Value", out object loadTexture))
                        {
                            _isFromQuatelinTactileLibrary = (bool)loadTexture;
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "OK" }
                            });
                        }
                        // This awaits the whole texture upload flow before the handler returns, so
                        // the deferral stays open for the length of the upload.
                        await ChooseRightTextUploadFlow(_isFromQuatelinTactileLibrary);
                        break;

                    case "FinishTextureStatus":
                        // OK is sent first. The status change to idle is then pushed to the client
                        // separately through NotifyStatus.
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });
                        _statusDevices.status = STATUS.MIDDLEWARE_IDLE;
                        NotifyStatus();
                        break;

                    case "ChangeResetTime":
                        if (receivedMessage.TryGetValue("Value", out object resetTime))
                        {
                            // The value must be boxed as a float (Single). A double or an int
                            // fails the unbox with an InvalidCastException, which the handler's
                            // catch logs.
                            TOF_ResetTime = (float)resetTime;
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "OK" }
                            });
                        }
                        else
                        {
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "Fail" }
                            });
                        }
                        break;

                    case "ChangeTimerInterval":
                        if (receivedMessage.TryGetValue("Value", out object timer_Interval))
                        {
                            // As with ChangeResetTime, only a boxed float is accepted here.
                            _timer_Interval = (float)timer_Interval;
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "OK" }
                            });
                        }
                        else
                        {
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "Fail" }
                            });
                        }
                        break;

                    case "Start":
                        try
                        {
                            // Buffers are reinitialized before anything else so no data from the
                            // previous session is sent or parsed in the new one.
                            InitializeBuffers();
                            Logger.LogRawDebug("\n****************************************\n\n");
                            Logger.Debug("START MIDDLEWARE");
                            await BLEScan();
                            // Raw forwarding and the last-packet flag are cleared before
                            // StartDevice, so the first packets of the new session start from a
                            // clean state.
                            rawData2Client = false;
                            lastPacketSent = false;
                            // The per-hand counters of QuatelinTracking are zeroed before the devices
                            // start. This keeps totals from a previous session from adding into
                            // this one.
                            QuatelinTracking.previous_bsc_right = 0;
                            QuatelinTracking.total_bsc_right = 0;
                            QuatelinTracking.previous_bsc_left = 0;
                            QuatelinTracking.total_bsc_left = 0;
                            QuatelinTracking.algo_steps_right = 0;
                            QuatelinTracking.algo_steps_left = 0;
                            StartDevice();
                            
                            // Both hands' last calibration status is set back to 1 and the
                            // "calibration started" notice is re-armed. The client is then told to
                            // hide any wrong-calibration message left from before.
                            lastCalibrationStatus_dx = 1;
                            lastCalibrationStatus_sx = 1;
                            calibrationStartedSent = false;
                            await conn.SendMessageAsync(new ValueSet {
                                {"Command", "HideWrongCalibration"} });
                            
                            // Tracking state is reinitialized here only in UNTRACKED mode, after a
                            // calibration that did not go wrong, and not on the first session. In
                            // any other case the tracking state is left untouched.
                            if (_trackingMode == RUNNING_MODE.UNTRACKED && !lastCalibrationGoneWrong && !firstSession)
                            {
                                remote_algo_activated = true;
                                lastPacketSent = false;
                                // The send flags for both hands are cleared and the previous
                                // state, reset and warning values are set to -1 before each hand's
                                // tracking is initialized.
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
                                QuatelinTracking.tracking_initialize_right();
                                QuatelinTracking.tracking_initialize_left();
                            }

                            // OK is sent only after the devices have started and tracking has been
                            // set up. An exception in any step replies with the start failure
                            // string instead.
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "OK" }
                            });

                        }
                        catch (Exception)
                        {
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "[ERROR]   Fail: Exception while attempting start" }
                            });
                        }
                        break;

                    case "Stop":
                        try
                        {
                            // Raw forwarding and the remote algorithm are turned off first, so no
                            // more tracking output reaches the client while the devices are being
                            // stopped.
                            rawData2Client = false;
                            remote_algo_activated = false;
                            Logger.LogRawDebug("\n");
                            Logger.Debug("STOP MIDDLEWARE");
                            // Force, temperature and texture are set to neutral values on both
                            // hands before StopDevice, so these last commands are issued while the
                            // devices are still running.
                            setForce("0.0", "0.0", "0.0", HAND_SIDE.RIGHT.ToString());
                            setForce("0.0", "0.0", "0.0", HAND_SIDE.LEFT.ToString());
                            setTemperature("255", HAND_SIDE.RIGHT.ToString());
                            setTemperature("255", HAND_SIDE.LEFT.ToString());
                            setTexture("255", "0.5", "0.0", "0.5", "100", HAND_SIDE.RIGHT.ToString());
                            setTexture("255", "0.5", "0.0", "0.5", "100", HAND_SIDE.LEFT.ToString());
                            // Session statistics are logged before StopDevice and before the TOF
                            // and BSC counters below are zeroed.
                            LogRunningSessionsStats();
                            StopDevice();
                            QuatelinTracking.Reset_TOF_Count_Right = 0;
                            QuatelinTracking.Reset_TOF_Count_Left = 0;
                            QuatelinTracking._checkedFirstBSC_Right = false;
                            QuatelinTracking._checkedFirstBSC_Left = false;
                            QuatelinTracking._firstBSCRight = 0f;
                            QuatelinTracking._firstBSCLeft = 0f;
                            // Message counters start from zero for the next session.
                            _countMessagesFromClient = 0;
                            _countMessagesToClient = 0;

                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "OK" }
                            });
                        }
                        catch (Exception)
                        {
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "Fail: Exception while attempting stop" }
                            });
                        }
                        break;

                    case "StartCalibration":
                        // Only in CUSTOM algorithm mode is lastPacketSent cleared before tracking
                        // starts. This case sends no response. The request is only completed
                        // through the deferral.
                        if (_trackingAlgoMode == TRACKING_ALGO_MODE.CUSTOM)
                            lastPacketSent = false;
                        StartTracking();
                        break;

                    case "StopCalibration":
                        Logger.Debug("[DEBUG]    STOP CALIBRATION");
                        remote_algo_activated = false;
                        // The stop notice is pushed to the client as a separate message on conn
                        // rather than as a reply. This case sends no response to the request
                        // itself.
                        await conn.SendMessageAsync(new ValueSet {
                        { "Command", "StopCalibration" } });
                        break;

                    case "GetHandInfoL":
                        try
                        {
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "OK" },
                                { "Hand", GetLeftBracelet().dataToString() }
                            });
                        }
                        catch (Exception)
                        {
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "Fail: Exception while asking for left-hand info" }
                            });
                        }
                        break;

                    case "GetHandInfoR":
                        try
                        {
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "OK" },
                                { "Hand", GetRightBracelet().dataToString() }
                            });
                        }
                        catch (Exception)
                        {
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "Fail: Exception while asking for right-hand info" }
                            });
                        }
                        break;

                    case "GetHandInfoB_L":
                        try
                        {
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "OK" },
                                { "HandB", GetLeftBracelet().dataToBin() } 
                            });
                        }
                        catch (Exception)
                        {
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "Fail: Exception while asking for left-hand info B" }
                            });
                        }
                        break;

                    case "GetHandInfoB_R":
                        try
                        {
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "OK" },
                                { "HandB", GetRightBracelet().dataToBin() } 
                            });
                        }
                        catch (Exception)
                        {
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "Fail: Exception while asking for right-hand info B" }
                            });
                        }
                        break;

                    case "MockIncmoingTcpIpString":
                        // A string passed here goes through the same parser as incoming TCP data.
                        // No response is sent.
                        if (receivedMessage.TryGetValue("String", out object part))
                            ProcessClientMessages(part as string);
                        break;

                    case "TestDataUpdate":
                        // No response is sent. The whole message is handed to
                        // CreateActDataPackTestDebug.
                        CreateActDataPackTestDebug(receivedMessage);
                        break;

                    case "SetDevicesSide":
                        if (receivedMessage.TryGetValue("SideFirstDevice", out object sideFirstDevice))
                        {
                            // 0 means LEFT and any other int means RIGHT. The value must be a
                            // boxed int, and this case has no catch.
                            firstBracelet.handSide = (int)sideFirstDevice == 0 ? HAND_SIDE.LEFT : HAND_SIDE.RIGHT;
                        }
                        if (receivedMessage.TryGetValue("SideSecondDevice", out object sideSecondDevice))
                        {
                            secondBracelet.handSide = (int)sideSecondDevice == 0 ? HAND_SIDE.LEFT : HAND_SIDE.RIGHT;
                        }
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });
                        break;

                    case "PingDeviceRight":
                        try
                        {
                            // The ping is sent only to a connected bracelet. OK is returned in
                            // both cases, so OK does not mean a ping went out.
                            if (firstBracelet.isConnected)
                                await donglePort.PingDevice(firstBracelet.MacAddress);
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "OK" }
                            });
                        }
                        catch (Exception)
                        {
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "[ERROR]    Fail: Exception while asking for TestSelectDeviceToConnect" }
                            });
                        }
                        break;

                    case "PingDeviceLeft":
                        try
                        {
                            if (secondBracelet.isConnected)
                                await donglePort.PingDevice(secondBracelet.MacAddress);
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "OK" }
                            });
                        }
                        catch (Exception)
                        {
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "[ERROR]    Fail: Exception while asking for TestSelectDeviceToConnect" }
                            });
                        }
                        break;

                    case "GetError":
                        try
                        {
                            // An empty string means no error (StatusCode._NONE). Otherwise the
                            // stored description is returned.
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "OK" },
                                { "Error", _statusDevices.StatusCode == StatusCode._NONE ? "" : _statusDevices.StatusDesc }
                            });
                        }
                        catch (Exception)
                        {
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "Fail: Exception while attempting stop" }
                            });
                        }
                        break;

                    case "emptyDonglePortBuffers":
                        // No response is sent. The request is only completed through the deferral.
                        await emptyDonglePortBuffers();
                        break;

                    case "AppVersion":
                        // No response is sent. The new app version is only pushed to the client
                        // through NotifyStatus.
                        if (receivedMessage.TryGetValue("Value", out object appVersionValue))
                        {
                            Logger.Debug("App Version: " + appVersionValue?.ToString());
                            _statusDevices.AppVersion = (string)appVersionValue;
                            NotifyStatus();
                        }
                        break;

                    case "ReleaseAllDevices":
                        try
                        {
                            // A false return and an exception both give an error status, with
                            // different text.
                            if (await ReleaseAllDevicesBTLEConnected_CloseReq())
                            {
                                await args.Request.SendResponseAsync(new ValueSet
                                {
                                    { "Status", "OK" }
                                });
                            }
                            else
                            {
                                await args.Request.SendResponseAsync(new ValueSet
                                {
                                    { "Status", "[ERROR]    Fail: Exception while asking for ReleaseAllDevicesBTLEConnected_CloseReq" }
                                });
                            }
                        }
                        catch (Exception)
                        {
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "[ERROR]    Fail: Exception while asking for ReleaseAllDevices" }
                            });
                        }
                        break;

                    case "ReleaseFirstDevice":
                        try
                        {
                            await ReleaseDevice(firstBracelet.MacAddress);
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "OK" }
                            });
                        }
                        catch (Exception)
                        {
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "[ERROR]    Fail: Exception while asking for ReleaseFirstDevice" }
                            });
                        }
                        break;

                    case "ReleaseSecondDevice":
                        try
                        {
                            await ReleaseDevice(secondBracelet.MacAddress);
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "OK" }
                            });
                        }
                        catch (Exception)
                        {
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "[ERROR]    Fail: Exception while asking for ReleaseSecondDevice" }
                            });
                        }
                        break;

                    case "AddToFavoritesFirstDevice":
                        try
                        {
                            // The second argument is the slot number: 1 for the first bracelet, 2
                            // for the second.
                            await AddToFavorites(firstBracelet.MacAddress, 1, firstBracelet.handSide);
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "OK" }
                            });
                        }
                        catch (Exception)
                        {
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "[ERROR]    Fail: Exception while asking for Add to Favorites First Device" }
                            });
                        }
                        break;

                    case "AddToFavoritesSecondDevice":
                        try
                        {
                            await AddToFavorites(secondBracelet.MacAddress, 2, secondBracelet.handSide);
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "OK" }
                            });
                        }
                        catch (Exception)
                        {
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "[ERROR]    Fail: Exception while asking for Add to Favorites Second Device" }
                            });
                        }
                        break;

                    case "RemoveFromFavoritesFirstDevice":
                        try
                        {
                            await RemoveFromFavorites(firstBracelet.MacAddress, 1);
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "OK" }
                            });
                        }
                        catch (Exception)
                        {
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "[ERROR]    Fail: Exception while asking for Remove from Favorites First Device" }
                            });
                        }
                        break;

                    case "RemoveFromFavoritesSecondDevice":
                        try
                        {
                            await RemoveFromFavorites(secondBracelet.MacAddress, 2);
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "OK" }
                            });
                        }
                        catch (Exception)
                        {
                            await args.Request.SendResponseAsync(new ValueSet
                            {
                                { "Status", "[ERROR]    Fail: Exception while asking for Remove from Favorites Second Device" }
                            });
                        }
                        break;

                    case "ChangeForceModeLoop":
                        if (receivedMessage.TryGetValue("ForceModelLoop", out object forceLoopData))
                        {
                            // The value must unbox directly to MODE_LOOP. The same mode is applied
                            // to both bracelets.
                            firstBracelet.UpdateForceModeLoop((MODE_LOOP)forceLoopData);
                            secondBracelet.UpdateForceModeLoop((MODE_LOOP)forceLoopData);
                        }
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });
                        break;

                    case "ChangeTemperatureModeLoop":
                        if (receivedMessage.TryGetValue("TemperatureModelLoop", out object temperatureLoopData))
                        {
                            firstBracelet.UpdateTemperatureLoop((MODE_LOOP)temperatureLoopData);
                            secondBracelet.UpdateTemperatureLoop((MODE_LOOP)temperatureLoopData);
                        }
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });
                        break;

                    case "EnableActuations":
                        if (receivedMessage.TryGetValue("Value", out object enableData))
                        {
                            // The queue and both bracelets' actuation are cleared before the bytes
                            // are sent. This way the dongle receives the reset state and not a
                            // command queued before the switch.
                            _enableActuation = (bool)enableData;
                            _statusDevices.ActuationsEnabled = _enableActuation;
                            // This runs whether actuation is being turned on or off.
                            queue.Clear();
                            firstBracelet.ResetActuation();
                            secondBracelet.ResetActuation();
                            SendBytesActToDongle();
                            NotifyStatus();
                        }
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });
                        break;

                    case "ZipFileCreate":
                        if (receivedMessage.TryGetValue("Value", out object createZipFile))
                            Logger.CreateZipFile = (bool)createZipFile;
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });
                        break;

                    case "ActivateRawDataLog":
                        if (receivedMessage.TryGetValue("Value", out object rawDataLogData))
                        {
                            // Switched on during a session (from the Start), the raw log's path is
                            // set first, as StartDevice sets it when the log is on before the Start.
                            if ((bool)rawDataLogData && !_enableRawDataLog
                                && (_statusDevices.status == STATUS.START_CHECKS || _statusDevices.status == STATUS.RUNNING))
                            {
                                SetRawDataLogPath();
                            }
                            // The flag and the status object are updated together, so the GUI
                            // notification reports the new value.
                            _enableRawDataLog = (bool)rawDataLogData;
                            _statusDevices.DataLogEnabled = (bool)rawDataLogData;
                            await NotifyMiddlewareStatusToGui();
                        }
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });
                        break;

                    case "ActivateSensorOnMask":
                        if (receivedMessage.TryGetValue("Value", out object sensorOnMask))
                        {
                            // This sets the same state as SetTrackPackSelection. Whichever of the
                            // two arrives last wins.
                            rawSensorOnMaskActive = (bool)sensorOnMask;
                            _statusDevices.SensorOnMaskEnabled = (bool)sensorOnMask;
                            await NotifyMiddlewareStatusToGui();
                        }
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });
                        break;

                    case "ActivateAutoconnection":
                        if (receivedMessage.TryGetValue("Value", out object autoconnection))
                        {
                            _enableAutoconnection = (bool)autoconnection;
                            _statusDevices.AutoconnectionEnabled = (bool)autoconnection;

                            await NotifyMiddlewareStatusToGui();
                        }
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });
                        break;

                    case "StopUploadTextureProcess":
                        if (receivedMessage.TryGetValue("Value", out object stopUploadTextureProcess))
                        {
                            _stopUploadTextureProcess = (bool)stopUploadTextureProcess;
                        }
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });
                        break;


                    case "PropagateFileNameToProgram":
                        if (receivedMessage.TryGetValue("Description", out object description))
                        {
                            _customTextFileName = (string)description;
                        }
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });
                        break;
                    
                    case "OverwritingAccepted":
                        // OK is sent before OverwritingAccepted runs, so the client is not held
                        // while the overwrite is carried out.
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });
                        await OverwritingAccepted();
                        break;

                    case "ResetStatusToIDLE":
                        _statusDevices.status = STATUS.MIDDLEWARE_IDLE;
                        NotifyStatus();
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });
                        break;

                    case "AskForUploadedTextureItems":
                        // If "Value" is missing, an empty string is passed on and OK is still
                        // returned.
                        string textureKeys = "";
                        if (receivedMessage.TryGetValue("Value", out object textureKeysValue))
                        {
                            textureKeys = (string)textureKeysValue;
                        }
                        AskForUploadedTextureItems(textureKeys);
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });
                        break;

                    case "removeThisDevice":
                        if (receivedMessage.TryGetValue("Value", out object macAddressToRemove))
                        {
                            await RemoveFromFavorites_string((string)macAddressToRemove);
                        }
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });
                        break;

                    case "SaveFavoriteDevice":
                        // The favorite is saved only when all four keys are present. OK is
                        // returned even when it is not saved. HandSide must be a boxed int.
                        if (receivedMessage.TryGetValue("MacAddress", out object mac)   &&
                            receivedMessage.TryGetValue("Name", out object name)        &&
                            receivedMessage.TryGetValue("AutoConnect", out object auto) &&
                            receivedMessage.TryGetValue("HandSide", out object handSide))
                        {
                            await SaveFavoriteDevice((string)mac, (string)name, (bool)auto, (HAND_SIDE)(int)handSide);
                        }
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });
                        break;

                    case "AddBookmark":
                        Logger.Debug("[DEBUG_BOOKMARK]");
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });
                        break;

                    case "SetTrackingAlgoMode":
                        if (receivedMessage.TryGetValue("AlgoMode", out object mode))
                        {
                            // 0 selects LOCAL and any other int selects CUSTOM.
                            TRACKING_ALGO_MODE algoMode = (int)mode == 0 ? TRACKING_ALGO_MODE.LOCAL : TRACKING_ALGO_MODE.CUSTOM;
                            _trackingAlgoMode = algoMode;
                            _statusDevices.TrackingMode = algoMode;
                            await NotifyMiddlewareStatusToGui();
                        }
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });
                        break;

                    case "SetTrackDataSelection":
                        if (receivedMessage.TryGetValue("TrackDataSelectionMode", out object trackDataSelection))
                        {
                            // 0 = BOTH, 1 = LEFT, 2 = RIGHT, and any other int = NONE.
                            if ((int)trackDataSelection == 0)
                                _trackDataSelectionMode = TRACK_DATA_SELECTION.BOTH;
                            else if ((int)trackDataSelection == 1)
                                _trackDataSelectionMode = TRACK_DATA_SELECTION.LEFT;
                            else if ((int)trackDataSelection == 2)
                                _trackDataSelectionMode = TRACK_DATA_SELECTION.RIGHT;
                            else
                                _trackDataSelectionMode = TRACK_DATA_SELECTION.NONE;
                        }
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });

                        break;

                    case "SetTrackPackSelection":
                        if (receivedMessage.TryGetValue("TrackPackSelectionMode", out object trackPackSelection))
                        {
                            // 0 turns the sensor-on mask off and any other int turns it on. It
                            // shares its state with ActivateSensorOnMask.
                            if ((int)trackPackSelection == 0)
                            {
                                rawSensorOnMaskActive = false;
                                _statusDevices.SensorOnMaskEnabled = false;
                                await NotifyMiddlewareStatusToGui();
                            }
                            else
                            {
                                rawSensorOnMaskActive = true;
                                _statusDevices.SensorOnMaskEnabled = true;
                                await NotifyMiddlewareStatusToGui();
                            }
                        }
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });

                        break;

                    case "SetClientVersion":

                        if (receivedMessage.TryGetValue("ClientVersion", out object clientVersionValue))
                        {
                            int clientVersion = (int)clientVersionValue;
                            // Only values 0 to 3 are mapped to CLIENT_VERSION. Anything outside
                            // that range keeps the previous version and still returns OK.
                            if (clientVersion >= 0 && clientVersion <= 3)
                                _clientVersion = (CLIENT_VERSION)clientVersion;
                        }
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });

                        break;

                    case "CheckCalibrationConditions":
                        await StartCalibrationProcedure_Offsets();
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });
                        break;

                    case "StartCalibrationProcess":
                        await StartCalibrationProcedure_ICO();
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });
                        break;

                    case "ClosedCalibrationPanel":
                        ClosedCalibrationPanel();
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });
                        break;

                    case "StartDongleUpdate":
                        StartDongleUpdate();
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });
                        break;

                    case "ChangeRunningMode":
                        if (receivedMessage.TryGetValue("Value", out object mode_value))
                        {
                            // 0 selects TRACKED and any other int selects UNTRACKED. The Start
                            // command reads this to decide whether tracking is reinitialized.
                            _trackingMode = (int)mode_value == 0 ? RUNNING_MODE.TRACKED : RUNNING_MODE.UNTRACKED;
                        }
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });
                        break;

                    case "ChangeLogType":
                        if (receivedMessage.TryGetValue("Value", out object log_value))
                        {
                            // 0 = VERBOSE, 1 = MINIMAL, 2 = DEBUG. Any other value falls back to
                            // MINIMAL.
                            switch ((int)log_value)
                            {
                                case 0:
                                    Logger.SetLogLevel(LOG_TYPE.VERBOSE);
                                    break;
                                case 1:
                                    Logger.SetLogLevel(LOG_TYPE.MINIMAL);
                                    break;
                                case 2:
                                    Logger.SetLogLevel(LOG_TYPE.DEBUG);
                                    break;
                                default:
                                    Logger.SetLogLevel(LOG_TYPE.MINIMAL);
                                    break;
                            }
                        }
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });
                        break;

                    case "ChangeFingerClosure":
                        if (receivedMessage.TryGetValue("Value", out object fingerClosure))
                        {
                            // 0 selects DEFAULT and any other int selects OUTER.
                            _fingerClosure = (int)fingerClosure == 0 ? FINGER_CLOSURE.DEFAULT : FINGER_CLOSURE.OUTER;
                        }
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });
                        break;

                    case "SetSerialNumber":
                        // Without "Value", no response is sent. Only the deferral completes the
                        // request.
                        if (!receivedMessage.TryGetValue("Value", out object value_serial))
                            break;

                        // OK is sent before the serial is written, so OK only confirms the command
                        // was received.
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });
                        await UpdateSerial((string)value_serial);

                        break;

                    case "ReadThimbleConfig":
                        // OK is sent before the parameter is checked. A missing or unparsable
                        // "Param" is ignored silently.
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });

                        if (!receivedMessage.TryGetValue("Param", out object param) ||
                            !Enum.TryParse((string)param, out ConfigParam configParam))
                        {
                            break;
                        }
                        await ReadThimbleConfigV2(configParam);
                        break;

                    case "ConfigureThimble":

                        // OK is sent first. The thimble is configured only when both "Param" and
                        // "Values" are present, and "Values" must be a float array.
                        await args.Request.SendResponseAsync(new ValueSet
                        {
                            { "Status", "OK" }
                        });

                        if (!receivedMessage.TryGetValue("Param", out object parameter) ||
                            !receivedMessage.TryGetValue("Values", out object values))
                        {
                            break;
                        }
                        await ConfigureThimble((string)parameter, (float[])values);

                        break;

                    case "TEST_MODE":
                        // Without "TestCommand", no response is sent. An unknown test command also
                        // gets no response.
                        if (!receivedMessage.TryGetValue("TestCommand", out object testCommand))
                            break;

                        switch (testCommand as string)
                        {
                            case "TestRetrieveScanList":
                                try
                                {
                                    await retrieveScanListDevice();
                                    await args.Request.SendResponseAsync(new ValueSet
                                    {
                                        { "Status", "OK" },
                                    });
                                }
                                catch (Exception)
                                {
                                    await args.Request.SendResponseAsync(new ValueSet
                                    {
                                        { "Status", "[ERROR]    Fail: Exception while asking for RetrieveScanList" }
                                    });
                                    break;
                                }
                                break;

                            case "TestGetConnectedDevice":
                                try
                                {
                                    await CheckDeviceConnected();

                                    await args.Request.SendResponseAsync(new ValueSet
                                    {
                                        { "Status", "OK" }
                                    });
                                }
                                catch (Exception)
                                {
                                    await args.Request.SendResponseAsync(new ValueSet
                                    {
                                        { "Status", "[ERROR]    Fail: Exception while asking for RetrieveScanList" }
                                    });
                                    break;
                                }
                                break;

                            case "TestReleaseAllDevices":
                                try
                                {
                                    await ReleaseAllDevicesBTLEConnected();
                                    
                                    await args.Request.SendResponseAsync(new ValueSet
                                    {
                                        { "Status", "OK" }
                                    });
                                }
                                catch (Exception)
                                {
                                    await args.Request.SendResponseAsync(new ValueSet
                                    {
                                        { "Status", "[ERROR]    Fail: Exception while asking for ReleaseAllDevices" }
                                    });
                                    break;
                                }
                                break;

                            case "TestStopScanAndReleaseDevice":
                                try
                                {
                                    // The scan call without forceScan comes before the release, as
                                    // in the Start command, and the "ScanEnableOff" test uses the
                                    // same call.
                                    await BLEScan();
                                    await ReleaseAllDevicesBTLEConnected();
                                    await args.Request.SendResponseAsync(new ValueSet
                                    {
                                               { "Status", "OK" }
                                    });
                                }
                                catch (Exception)
                                {
                                    await args.Request.SendResponseAsync(new ValueSet
                                    {
                                        { "Status", "[ERROR]    Fail: Exception while asking for ReleaseAllDevices" }
                                    });
                                    break;
                                }

                                break;

                            case "TestBleScanEnableOn":
                                try
                                {
                                    // Only this test passes forceScan: true.
                                    await BLEScan(forceScan: true);
                                    await args.Request.SendResponseAsync(new ValueSet
                                    {
                                        { "Status", "OK" }
                                    });
                                }
                                catch (Exception)
                                {
                                    await args.Request.SendResponseAsync(new ValueSet
                                    {
                                        { "Status", "[ERROR]    Fail: Exception while asking for ReleaseAllDevices" }
                                    });
                                    break;
                                }
                                break;

                            case "TestBleScanEnableOff":
                                try
                                {
                                    await BLEScan();
                                    await args.Request.SendResponseAsync(new ValueSet
                                    {
                                        { "Status", "OK" }
                                    });
                                }
                                catch (Exception)
                                {
                                    await args.Request.SendResponseAsync(new ValueSet
                                    {
                                        { "Status", "[ERROR]    Fail: Exception while asking for ReleaseAllDevices" }
                                    });
                                    break;
                                }
                                break;

                            case "TestSelectDeviceToConnect":

                                try
                                {
                                    // The bracelet fields are filled in only after SelectDeviceToConnect
                                    // returns. If it throws, firstBracelet keeps its previous
                                    // address and connection flag.
                                    await SelectDeviceToConnect(new List<MacAddress> { new MacAddress(MAC_ADDRESS_DEVICE_1) });
                                    firstBracelet.MacAddress = new MacAddress(MAC_ADDRESS_DEVICE_1);
                                    firstBracelet.MacAddressByte = firstBracelet.MacAddress.Bytes;
                                    firstBracelet.MacAddressString = firstBracelet.MacAddress.ToString();
                                    firstBracelet.isConnected = true;
                                    await args.Request.SendResponseAsync(new ValueSet
                                    {
                                        { "Status", "OK" }
                                    });
                                }
                                catch (Exception)
                                {
                                    await args.Request.SendResponseAsync(new ValueSet
                                    {
                                        { "Status", "[ERROR]    Fail: Exception while asking for TestSelectDeviceToConnect" }
                                    });
                                    break;
                                }
                                break;

                            case "TestPingDevice1":
                                try
                                {
                                    // Unlike PingDeviceRight, this test pings without checking
                                    // whether the bracelet is connected.
                                    await donglePort.PingDevice(firstBracelet.MacAddress);
                                    await args.Request.SendResponseAsync(new ValueSet
                                    {
                                        { "Status", "OK" }
                                    });
                                }
                                catch (Exception)
                                {
                                    await args.Request.SendResponseAsync(new ValueSet
                                    {
                                        { "Status", "[ERROR]    Fail: Exception while asking for TestSelectDeviceToConnect" }
                                    });
                                    break;
                                }
                                break;
                            case "TestPingDevice2":
                                try
                                {
                                    await donglePort.PingDevice(secondBracelet.MacAddress);
                                    await args.Request.SendResponseAsync(new ValueSet
                                    {
                                        { "Status", "OK" }
                                    });
                                }
                                catch (Exception)
                                {
                                    await args.Request.SendResponseAsync(new ValueSet
                                    {
                                        { "Status", "[ERROR]    Fail: Exception while asking for TestSelectDeviceToConnect" }
                                    });
                                    break;
                                }
                                break;

                            case "TestStartMockRun":
                                try
                                {
                                    // Only the reported status changes. No device is started.
                                    _statusDevices.status = STATUS.MIDDLEWARE_RUNNING;
                                    NotifyStatus();
                                    await args.Request.SendResponseAsync(new ValueSet
                                    {
                                        { "Status", "OK" }
                                    });
                                }
                                catch (Exception)
                                {
                                    await args.Request.SendResponseAsync(new ValueSet
                                    {
                                        { "Status", "[ERROR]    Fail: Exception while asking for TestSelectDeviceToConnect" }
                                    });
                                    break;
                                }
                                break;

                            case "TestStopMockRun":
                                try
                                {
                                    _statusDevices.status = STATUS.MIDDLEWARE_IDLE;
                                    NotifyStatus();
                                    await args.Request.SendResponseAsync(new ValueSet
                                    {
                                        { "Status", "OK" }
                                    });
                                }
                                catch (Exception)
                                {
                                    await args.Request.SendResponseAsync(new ValueSet
                                    {
                                        { "Status", "[ERROR]    Fail: Exception while asking for TestSelectDeviceToConnect" }
                                    });
                                    break;
                                }
                                break;

                            default:
                                break;
                        }
                        break;

                    default:
                        break;
                }
            }
            }
            catch (Exception e)
            {
                Logger.Error("Exception " + e.Message);
            }

            // Every case must reach this line so the App Service request is released. Some cases
            // never call SendResponseAsync, and for those this is the only signal that handling
            // has finished.
            messageDeferral.Complete();
        }
    }
}
