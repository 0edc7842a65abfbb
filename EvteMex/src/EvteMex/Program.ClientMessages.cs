/*
 * Handles one text message from an SDK client and answers over the app service connection.
 * Colon-separated commands are matched on their first field and passed on to the tracking and
 * actuation calls with the later fields. These cover start, stop, calibration, force, temperature,
 * texture and their stops. Any other text is parsed as a JSON message through MessageFactory. Most
 * commands do nothing unless a device is connected. DongleScan scans through the dongle port and
 * either hands the MACs to automatic connection or sends them over the connection as a ScanList.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using System.Collections.Generic;
using ZenmeTec;
using ZenmeTec.Client;

using Newtonsoft.Json;
using System.Linq;
using System.IO.Compression;
using System.Numerics;
using System.Security.Policy;
using EvteMex;


namespace EvteMex
{
    partial class Program
    {
        /// <summary>
        /// A return skips the DebugInfo send at the end. A break, used when actuation is disabled
        /// or a command has finished, still reaches it.
        /// </summary>
        private async void ProcessClientMessages(string msg)
        {
            string[] splitMsg = msg.Split(':');

            if (splitMsg.Length < 1)
                return;

            // A JSON message also contains colons, so its first field matches no case. It reaches
            // the default branch, which parses the whole unsplit text.
            string command = splitMsg[0];

            Program._countMessagesFromClient++;

            switch (command)
            {
                case "StartFromClient":
                    if (_statusDevices.GetNumberDeviceConnected() < 1)
                        return;
                    Logger.Verbose("StartFromClient ");
                    // Four or more fields, as in StartFromClient:sdk:version:trackType, set the
                    // SDK fields and apply the track type. Otherwise the desired client depends
                    // only on whether _clientVersion is still UNDEFINED.
                    if (splitMsg.Length > 3)
                    {
                        SdkType = splitMsg[1];
                        VersionNr = splitMsg[2];
                        TrackType = splitMsg[3];
                        Logger.Debug("Sdk Type: " + SdkType);
                        Logger.Debug("Version of " + SdkType + ": " + VersionNr);
                        Logger.Debug("TrackType: " + TrackType);
                        ProcessClientParams(TrackType);

                        InitializeBuffers();
                    }
                    else
                    {
                        if (_clientVersion == CLIENT_VERSION.UNDEFINED)
                        {
                            _desiredClient = TRACKING_CLIENT_VERSION.UNITY;
                            InitializeBuffers();
                        }
                        else
                        {
                            _desiredClient = TRACKING_CLIENT_VERSION.WEBGL;
                            InitializeBuffers();
                        }
                    }

                    // Sent after the buffers are initialised, and only when at least one device is
                    // connected.
                    ValueSet valueStart = new ValueSet();
                    valueStart.Add("Command", "StartFromClient");
                    await conn.SendMessageAsync(valueStart);
                    break;

                case "StopFromClient":
                    if (_statusDevices.GetNumberDeviceConnected() < 1)
                        return;
                    ValueSet valueStop = new ValueSet();
                    valueStop.Add("Command", "StopFromClient");

                    await conn.SendMessageAsync(valueStop);
                    break;

                // Start Calibration
                case "StartCalibration":
                    // The stop flags are reset before the connection check, so StartCalibration
                    // re-arms StopCalibration even when no device is connected.
                    StopReceivingStopCalibration_dx = false;
                    StopReceivingStopCalibration_sx = false;

                    if (_statusDevices.GetNumberDeviceConnected() < 1)
                        return;
                    // While both start flags are set, repeated StartCalibration commands do
                    // nothing. StopCalibration clears the flags again.
                    if (StopReceivingStartCalibration_dx && StopReceivingStartCalibration_sx)
                        return;

                    StopReceivingStartCalibration_dx = true;
                    StopReceivingStartCalibration_sx = true;
                    // lastPacketSent is reset before tracking starts only under the INTERNAL
                    // tracking algorithm.
                    if (_trackingAlgoMode == TRACKING_ALGO_MODE.INTERNAL)
                    {
                        lastPacketSent = false;
                    }
                    StartTracking();

                    break;

                // Stop Calibration
                case "StopCalibration":
                    // Cleared before the connection check, so the next StartCalibration starts
                    // tracking again.
                    StopReceivingStartCalibration_dx = false;
                    StopReceivingStartCalibration_sx = false;

                    if (_statusDevices.GetNumberDeviceConnected() < 1)
                        return;

                    Logger.Debug("STOP CALIBRATION");

                    if (StopReceivingStopCalibration_dx && StopReceivingStopCalibration_sx)
                        return;

                    // Cleared so that a later RawDataOnMessage starts tracking again.
                    remote_algo_activated = false;

                    ValueSet valueStopCalib = new ValueSet();
                    valueStopCalib.Add("Command", "StopCalibration");

                    await conn.SendMessageAsync(valueStopCalib);
                    break;

                case "force":
                    if (_statusDevices.GetNumberDeviceConnected() < 1)
                        return;
                    if (!_enableActuation)
                        break;
                    // Fewer than five fields are ignored. The sixth field is optional and is
                    // passed as an empty string when absent, so force:a:b:c:d calls setForce with
                    // a, b, c, d and an empty string.
                    if (splitMsg.Length < 5)
                        return;
                    if (splitMsg.Length == 5)
                        setForce(splitMsg[1], splitMsg[2], splitMsg[3], splitMsg[4], "");
                    else
                        setForce(splitMsg[1], splitMsg[2], splitMsg[3], splitMsg[4], splitMsg[5]);
                    break;
                case "temperature":
                    if (_statusDevices.GetNumberDeviceConnected() < 1)
                        return;
                    if (!_enableActuation)
                        break;
                    // Needs three fields; the fourth is optional, as for force.
                    if (splitMsg.Length < 3)
                        return;
                    if (splitMsg.Length == 3)
                        setTemperature(splitMsg[1], splitMsg[2], "");
                    else
                        setTemperature(splitMsg[1], splitMsg[2], splitMsg[3]);
                    break;
                case "texture":
                    if (_statusDevices.GetNumberDeviceConnected() < 1)
                        return;
                    if (!_enableActuation)
                        break;
                    // Needs seven fields; the eighth is optional.
                    if (splitMsg.Length < 7)
                        return;
                    if (splitMsg.Length == 7)
                        setTexture(splitMsg[1], splitMsg[2], splitMsg[3], splitMsg[4], splitMsg[5], splitMsg[6], "");
                    else
                        setTexture(splitMsg[1], splitMsg[2], splitMsg[3], splitMsg[4], splitMsg[5], splitMsg[6], splitMsg[7]);
                    break;
                case "all":
                    if (_statusDevices.GetNumberDeviceConnected() < 1)
                        return;
                    if (!_enableActuation)
                        break;
                    // Fields 1 to 3 go to setForce, field 4 to setTemperature and fields 5 to 9 to
                    // setTexture. All three calls share field 10, and the optional field 11 is the
                    // shared last argument.
                    if (splitMsg.Length < 11)
                        return;
                    if (splitMsg.Length == 11)
                    {
                        setForce(splitMsg[1], splitMsg[2], splitMsg[3], splitMsg[10], "");
                        setTemperature(splitMsg[4], splitMsg[10], "");
                        setTexture(splitMsg[5], splitMsg[6], splitMsg[7], splitMsg[8], splitMsg[9], splitMsg[10], "");
                    }
                    else
                    {
                        setForce(splitMsg[1], splitMsg[2], splitMsg[3], splitMsg[10], splitMsg[11]);
                        setTemperature(splitMsg[4], splitMsg[10], splitMsg[11]);
                        setTexture(splitMsg[5], splitMsg[6], splitMsg[7], splitMsg[8], splitMsg[9], splitMsg[10], splitMsg[11]);
                    }
                    break;

                case "stopForce":
                    // Accepts exactly two or three fields and sends zero force. Unlike force, it
                    // checks neither the connected devices nor _enableActuation.
                    if (splitMsg.Length == 3)
                        setForce("0.0", "0.0", "0.0", splitMsg[1], splitMsg[2]);
                    else if (splitMsg.Length == 2)
                        setForce("0.0", "0.0", "0.0", splitMsg[1], "");
                    else
                        return;
                    break;

                case "stopTemperature":
                    // Same field rule as stopForce, with 255 passed as the temperature value.
                    if (splitMsg.Length == 3)
                        setTemperature("255", splitMsg[1], splitMsg[2]);
                    else if (splitMsg.Length == 2)
                        setTemperature("255", splitMsg[1], "");
                    else
                        return;
                    break;

                case "stopTexture":
                    // Unlike the other stop commands, this one requires a connected device. It
                    // sends fixed texture values.
                    if (_statusDevices.GetNumberDeviceConnected() < 1)
                        return;
                    if (splitMsg.Length == 3)
                        setTexture("255", "0.5", "0.0", "0.5", "100", splitMsg[1], splitMsg[2]);
                    else if (splitMsg.Length == 2)
                        setTexture("255", "0.5", "0.0", "0.5", "100", splitMsg[1], "");
                    else
                        return;
                    break;

                default:
                    // Null for text that is not a known JSON message, which then matches no branch
                    // below.
                    IQuateLinMessage message = MessageFactory.Deserialize(msg);

                    if (message is RawDataOnMessage)
                    {
                        if (_statusDevices.GetNumberDeviceConnected() < 1)
                            return;
                        // Raw data starts tracking the same way StartCalibration does, unless
                        // remote_algo_activated is set. Either way, raw data to the client is
                        // switched on.
                        if (!remote_algo_activated)
                        {
                            StopReceivingStartCalibration_dx = true;
                            StopReceivingStartCalibration_sx = true;
                            lastPacketSent = false;
                            StartTracking();
                        }
                        rawData2Client = true;
                    }
                    else if (message is RawDataOffMessage)
                    {
                        if (_statusDevices.GetNumberDeviceConnected() < 1)
                            return;
                        rawData2Client = false;
                    }
                    else if (message is GetMiddlewareStatusMessage)
                    {
                        NotifyMiddlewareStatusToClient(true);
                    }
                    else if (message is GetDevicesStatusMessage)
                    {
                        NotifyDevicesStatusToClient(true);
                    }
                    else if (message is RawSensorOnMaskOnMessage)
                    {
                        // The sensor-on-mask switch is kept both here and in _statusDevices, and
                        // the GUI then gets the updated middleware status.
                        rawSensorOnMaskActive = true;
                        _statusDevices.SensorOnMaskEnabled = true;
                        await NotifyMiddlewareStatusToGui(false);
                    }
                    else if (message is RawSensorOnMaskOffMessage)
                    {
                        rawSensorOnMaskActive = false;
                        _statusDevices.SensorOnMaskEnabled = false;
                        await NotifyMiddlewareStatusToGui(false);
                    }
                    break;
            }
            // Runs after every command that ended with break, unknown ones included.
            if (sendDebug)
            {
                ValueSet valueDebug = new ValueSet();
                valueDebug.Add("DebugInfo", JsonConvert.SerializeObject(debugInfoUI));
                await conn.SendMessageAsync(valueDebug);
            }
        }

        public async Task DongleScan()
        {
            ResetIfDongleDisconnected("");
            List<ZenmeTec.MacAddress> scannedList = await donglePort.ScanDevices();

            // The MACs become byte arrays, the form taken by both the automatic connection check
            // and the MAC string formatting.
            List<byte[]> scannedListByte = scannedList.Select(mac => mac.Bytes).ToList();

            foreach (byte[] d in scannedListByte)
                Logger.Debug("Scan List Device: " + Utils.GetMacAddressString(d));

            // With autoconnection on, the scan list is not sent over the connection at all.
            if (_enableAutoconnection)
            {
                await CheckIfNeedToConnectDevice_Automatic(scannedListByte);
            }
            else
            {
                ValueSet valueScan = new ValueSet();
                valueScan.Add("Command", "ScanList");
                valueScan.Add("Devices", scannedListByte.Select(d => Utils.GetMacAddressString(d)).ToArray());
                await conn.SendMessageAsync(valueScan);
            }
        }
    }
}
