/*
 * Bridges the GUI, command clients and the dongle-connected bracelets. It turns device replies
 * into GUI messages over the app-service connection `conn` and sends device requests through
 * `donglePort`. Every GUI message is a ValueSet whose "Command" key names the action. The members
 * share static and instance state: `_statusDevices`, the two bracelets, tracking offsets, texture
 * lists and upload flags. A texture upload opens a session with StartTextureUpload, sends packs
 * with DataUpload, and uses StopTextureUploadIfActive to close a session left open. Status changes
 * go out through NotifyStatus, which skips sending when nothing has changed since the last send.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;
using Windows.ApplicationModel.AppService;
using Windows.Foundation;
using Windows.Foundation.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.Timers;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;
using Windows.Storage;
using System.Security.Policy;
using ZenmeTec;
using ZenmeTec.Client;
using static System.Net.Mime.MediaTypeNames;
using System.Security.Cryptography;

namespace EvteMex;

internal partial class Program
{
    /// <summary>
    /// Dongle message handler for IMU calibration replies. It is async void, so its exceptions are
    /// not observed by the code that raises the event. Replies that fail any guard return before
    /// e.Processed(), so the handler keeps receiving later messages until the CALIBRATE_IMU reply
    /// arrives.
    /// </summary>
    private async void handleImuCalibrationResult(object sender, DongleMessageReceivedEventArgs e)
    {
        // check if received response is the one expected: 
        // STATUS: CONNECTED
        //   or CALIBRATION_IMU (the calibration panel)
        // TRACKING MODE: IMU
        // CALIBRATING IMU STARTED
        // SAME MESSAGEID = 0x06
        if (_statusDevices.status != STATUS.Connected && _statusDevices.status != STATUS.CALIBRATION_IMU)
        {
            return;
        }
        if (_trackingAlgoMode != TRACKING_ALGO_MODE.IMU)
        {
            return;
        }
        // The flag is set elsewhere when a calibration is requested and is cleared only at the end
        // of this method. The internal-error branch below returns before clearing it, so the flag
        // stays set in that case.
        if (isCalibratingImu == false)
        {
            return;
        }
        // received response is not the one expected, we continue waiting for the right one
        if (e.Message.RawPackId != (byte)ProtocolPackIDs.CALIBRATE_IMU)
        {
            return;
        }

        // remove the handler, not needed anymore
        e.Processed();
        if (e.Message.InternalError)
        {
            Logger.LogErrorResponse("Calibrate_IMU", e.Message);
            // A lot of times, the Middleware receives a calibration response 
            // but with an internal error and a serious error code,
            // so no GUI notification is sent here.
            return;
        }

        // result received, send to the GUI and show
        Logger.LogResponse("Calibrate_IMU", e.Message.RawPacket, LOG_TYPE.NONE);
        var response = e.Message;
        // DataPack[1..3] hold the results for Master, Slave1 and Slave2. Shorter packs send no
        // result at all, but the offsets are still checked and the flag is still cleared.
        if (response.DataPack.Length >= 4)
        {
            byte masterResult = response.DataPack[1];
            byte slave1Result = response.DataPack[2];
            byte slave2Result = response.DataPack[3];
            // Codes that match no case send nothing for that actuation point. Each case that
            // matches sends exactly one CalibrationResult with OK or KO and a user-facing text.
            switch (masterResult)
            {
                case (byte)CalibrationResults.OK:
                    await SendCalibrationResult("Master", true, "Calibration finished Successfully");
                    break;
                case (byte)CalibrationResults.END_EFFECTOR_MOVED:
                    await SendCalibrationResult("Master", false, "Movement of index thimble detected!");
                    break;
                case (byte)CalibrationResults.CONTROL_UNIT_MOVED:
                    await SendCalibrationResult("Master", false, "Movement of Control Unit detected!");
                    break;
                case (byte)CalibrationResults.ALL_MODULES_MOVED:
                    await SendCalibrationResult("Master", false, "Movement of Control Unit and index \nthimble detected!");
                    break;
                case (byte)CalibrationResults.END_EFFECTOR_INCLINED:
                    await SendCalibrationResult("Master", false, "Inclination of index thimble detected!");
                    break;
                case (byte)CalibrationResults.CONTROL_UNIT_INCLINED:
                    await SendCalibrationResult("Master", false, "Inclination of Control Unit detected!");
                    break;
                case (byte)CalibrationResults.ALL_MODULES_INCLINED:
                    await SendCalibrationResult("Master", false, "Inclination of Control Unit and index \nthimble detected!");
                    break;
                default:
                    break;
            }
            // Spaces the three GUI messages 100 ms apart. Each send is awaited before the pause
            // starts.
            await Task.Delay(100);
            switch (slave1Result)
            {
                case (byte)CalibrationResults.OK:
                    await SendCalibrationResult("Slave1", true, "Calibration finished Successfully");
                    break;
                case (byte)CalibrationResults.END_EFFECTOR_MOVED:
                    await SendCalibrationResult("Slave1", false, "Movement of thumb thimble detected!");
                    break;
                case 3:
                    await SendCalibrationResult("Slave1", false, "Inclination of thumb thimble detected");
                    break;
                default:
                    break;
            }
            await Task.Delay(100);
            switch (slave2Result)
            {
                case (byte)CalibrationResults.OK:
                    await SendCalibrationResult("Slave2", true, "Calibration finished Successfully");
                    break;
                case (byte)CalibrationResults.END_EFFECTOR_MOVED:
                    await SendCalibrationResult("Slave2", false, "Movement of middle thimble detected!");
                    break;
                case 3:
                    await SendCalibrationResult("Slave2", false, "Inclination of middle thimble detected");
                    break;
                default:
                    break;
            }
        }

        // Runs after the per-point results, so BraceletFoundInfo reaches the GUI after the
        // CalibrationResult messages.
        await CheckDeviceOffsets();

        isCalibratingImu = false;
    }

    /// <summary>
    /// Sends one CalibrationResult message to the GUI. "Value" is "OK" when ok is true and "KO"
    /// otherwise, and "APoint" is the actuation point text given by the caller.
    /// </summary>
    private async Task SendCalibrationResult(string actuationPoint, bool ok, string message)
    {
        var guiMessage = new ValueSet
        {
            { "Command", "CalibrationResult" },
            { "APoint", actuationPoint },
            { "Value", ok ? "OK" : "KO" },
            { "Msg", message }
        };
        await conn.SendMessageAsync(guiMessage);
    }

    /// <summary>
    /// Builds a float from four bytes and rounds it to 6 decimals, so 0.12345678 becomes 0.123457.
    /// The rounding happens in double through Math.Round and is then cast back to float.
    /// </summary>
    public static float ConvertOffsetsFromBytesToFloat(byte b3, byte b2, byte b1, byte b0)
    {
        // b3 goes first in the array. BitConverter reads bytes in machine order, so on a
        // little-endian machine b3 is the least significant byte.
        byte[] bytes = { b3, b2, b1, b0 };
        float offsetFloat = BitConverter.ToSingle(bytes, 0);
        return (float)Math.Round(offsetFloat, 6);
    }

    /// <summary>
    /// Starts the dongle firmware update and relays its events to the GUI. If an update is already
    /// running, only a conflict message is sent.
    /// </summary>
    private void StartDongleUpdate()
    {
        // A conflict message is sent when an update is already running, and nothing else is done.
        if (bleDongleUpdater.UpdateInProgress())
        {
            var guiMessage = new ValueSet
            {
                { "Command", "Dongle_Update_Conflict" },
                { "Description", "Dongle update already running" }
            };
            _ = conn.SendMessageAsync(guiMessage);
            return;
        }

        // Handlers are attached before the update starts, so events raised by StartDongleUpdate
        // reach the GUI. Each call adds another pair of handlers with +=.
        bleDongleUpdater.UpdateStarted += (() =>
        {
            var guiMessage = new ValueSet
            {
                { "Command", "Dongle_Update_Updating" }
            };
            _ = conn.SendMessageAsync(guiMessage);
        });

        bleDongleUpdater.UpdateFinished += ((bool result) =>
        {
            // The updater passes result as true on success. The GUI gets "OK" or "KO" along with a
            // matching description.
            Logger.Debug("Dongle update procedure finished (result " + (result ? "OK" : "KO") + ")");
            var guiMessage = new ValueSet
            {
                { "Command", "Dongle_Update_Result" },
                { "Value", result ? "OK" : "KO" },
                { "Description", result ? "Dongle update finished successfully" : "Dongle update error" }
            };
            _ = conn.SendMessageAsync(guiMessage);
        });

        // Runs the update on the same donglePort used for all other device traffic.
        bleDongleUpdater.StartDongleUpdate(donglePort);
        Logger.Debug("Starting dongle update procedure");
    }


    /// <summary>
    /// Acts only in IMU tracking mode; other modes return without any effect. It forces the remote
    /// algorithm, resets the per-hand tracking state, then asks the GUI to start calibration.
    /// </summary>
    public static void StartTracking()
    {
        if (_trackingAlgoMode == TRACKING_ALGO_MODE.IMU)
        {
            Logger.Debug("START CALIBRATION");
            // always assign remote IMU algo when calibrating
            remote_algo_activated = true;


            // reset tracking variables before STARTING the tracking 
            QuatelinTracking.sendCalibrationResult_dx = false;
            // The _dx and _sx fields are reset as a pair for each hand. Send flags go back to
            // false and the previous-value fields to -1, before the timers are zeroed and the
            // trackers initialized.
            QuatelinTracking.sendResetWarning_dx = false;
            QuatelinTracking.prevCalibrationState_dx = -1;
            QuatelinTracking.prevResetEvent_dx = -1;
            QuatelinTracking.prevWarningValue_dx = -1;
            QuatelinTracking.sendCalibrationResult_sx = false;
            QuatelinTracking.sendResetWarning_sx = false;
            QuatelinTracking.prevCalibrationState_sx = -1;
            QuatelinTracking.prevResetEvent_sx = -1;
            QuatelinTracking.prevWarningValue_sx = -1;
            QuatelinTracking.tracking_timer2zero_right();
            QuatelinTracking.tracking_timer2zero_left();
            QuatelinTracking.tracking_initialize_right();
            QuatelinTracking.tracking_initialize_left();

            var guiMessage = new ValueSet
            {
                {"Command", "StartCalibration"}
            };
            // Fire-and-forget sends. StartCalibration is issued before HideWrongCalibration, but
            // neither send is awaited.
            _ = conn.SendMessageAsync(guiMessage);

            // Hide wrong calibration before starting
            var ccc = new ValueSet
                {
                    { "Command", "HideWrongCalibration"}
                };
            _ = conn.SendMessageAsync(ccc);
        }
    }

    /// <summary>
    /// Adds a device to the favourites unless its MAC string is already stored. A duplicate only
    /// sends DevicePairingRejected and changes nothing.
    /// </summary>
    private async Task AddToFavorites(MacAddress address, int deviceNr, HAND_SIDE handSide)
    {
        if (await CheckMacAddressAlreadyExists(address.ToString()))
        {
            var guiMessage = new ValueSet
            {
                { "Command", "DevicePairingRejected" },
                { "Value", "Device already in favourites list" }
            };
            await conn.SendMessageAsync(guiMessage);
        }
        else
        {
            var guiMessage = new ValueSet
            {
                { "Command", "DevicePairingAccepted" },
                { "Value", "Device added to favourites list" }
            };
            await conn.SendMessageAsync(guiMessage);
            // The device is saved with autoconnect false and name "quatelin" plus the number, so
            // deviceNr 2 gives "quatelin2". The GUI is told about the pairing separately in the
            // message below.
            await SaveFavoriteDevice(address.ToString(), "quatelin" + deviceNr.ToString(), false, handSide);

            bool autoconnect;
            // The Autoconnect value reported to the GUI depends only on deviceNr. For example,
            // deviceNr 1 sends "True" and deviceNr 0 sends "False", while the stored entry still
            // has false.
            if (deviceNr >= 1)
            {
                autoconnect = true;
            }
            else
            {
                autoconnect = false;
            }
            var cc2 = new ValueSet
            {
                { "Command", "NewDevicePaired" },
                {"Value", address.ToString()},
                { "Name", "quatelin" + deviceNr.ToString() },
                { "Autoconnect", autoconnect.ToString() },
                { "Side", handSide.ToString() },
                { "Description", "Device stored in the favourites list" }
            };
            await conn.SendMessageAsync(cc2);
        }
    }

    /// <summary>
    /// Removes a favourite by MAC. A missing MAC and a failed removal are only logged, and only a
    /// successful removal sends DevicePairingAccepted to the GUI.
    /// </summary>
    private async Task RemoveFromFavorites(MacAddress address, int deviceNr)
    {
        if (await CheckMacAddressAlreadyExists(address.ToString()) == false)
        {
            Logger.Debug("error, MAC not already in favourites list");
        }
        else
        {
            bool removed = await FavoriteDevices.RemoveFavoriteDevice(address.ToString());
            if (removed == false)
            {
                Logger.Debug("error removing MAC item " + address.ToString());
            }
            else
            {
                Logger.Debug("removed MAC item " + address.ToString());

                var guiMessage = new ValueSet
                {
                    { "Command", "DevicePairingAccepted" },
                    { "Value", "Device removed from favourites list" }
                };
                await conn.SendMessageAsync(guiMessage);

            }
        }
    }
    /// <summary>
    /// Same flow as RemoveFromFavorites, but takes the MAC already formatted as a string.
    /// </summary>
    private async Task RemoveFromFavorites_string(string MAC_address)
    {
        if (await CheckMacAddressAlreadyExists(MAC_address) == false)
        {
            Logger.Debug("error, MAC not already in favourites list");
        }
        else
        {
            bool removed = await FavoriteDevices.RemoveFavoriteDevice(MAC_address);
            if (removed == false)
            {
                Logger.Debug("error removing MAC item " + MAC_address);
            }
            else
            {
                Logger.Debug("removed MAC item " + MAC_address);

                var guiMessage = new ValueSet
                {
                    { "Command", "DevicePairingAccepted" },
                    { "Value", "Device removed from favourites list" }
                };
                await conn.SendMessageAsync(guiMessage);

            }
        }
    }

    /// <summary>
    /// Persists one favourite entry through FavoriteDevices. A failure is logged and not reported
    /// to the caller or the GUI.
    /// </summary>
    private async Task SaveFavoriteDevice(string macAddress, string name, bool autoconnect, HAND_SIDE handSide)
    {
        Logger.Debug("Saving favourite device in JSON file: ");
        bool saved = await FavoriteDevices.SaveNewFavoriteDevice(macAddress, name, autoconnect, handSide);
        if(!saved)
        {
            Logger.Error("Error saving Favorite Device!");
        } else
        {
            Logger.Debug("MacAddress: " + macAddress + "; Name: " + name + "; Autoconnect = " + autoconnect.ToString() + "; HandSide = " + handSide.ToString());
        }
    }

    /// <summary>
    /// Contains no await, so the whole read runs synchronously before the returned task completes.
    /// </summary>
    public async Task<bool> ReadCustomTextFromLocalFileAsync()
    {
        try
        {
            // Loads custom textures into jsonCustomInfo. A null result or an exception reports
            // false.
            jsonCustomInfo = QuatelinFileManager.DecodeCustomTextureJSON();
            if (jsonCustomInfo == null)
            {
                Logger.Error(">>>> Error reading Custom Texture File!");
                return false;
            }
        } catch (Exception ex)
        {
            Logger.Error(ex.Message + " >> Error reading Custom Texture File!");
            return false;
        }
        return true;
    }

    //Method that checks the integrity of the files in the folder
    private async Task<List<TextureJSON>> CheckTexturesIntegrity()
    {

        //REEAD Default Textures
        bool res = await ReadFromLocalFileAsync();
        // A failed read of the default textures moves the status to Error. The GUI and clients are
        // told, and an empty list is returned.
        if (!res)
        {
            Logger.Error("[TEXTURE UPLOAD]Error reading files from Quatelin Tactile Library");
            _statusDevices.status = STATUS.Error;
            NotifyStatus();
            return new List<TextureJSON>();
        }

        List<int> jsonIDs = new List<int>();
        List<int> jsonCustomIDs = new List<int>();


        foreach (TextureJSON item in this.jsonInfo)
        {
            jsonIDs.Add(item.id);
        }

        foreach (TextureJSON item in this.jsonCustomInfo)
        {
            jsonCustomIDs.Add(item.id);
        }

        var jsonInfoToUpdate = new List<TextureJSON>();


        // Keeps the default textures whose id also appears among the custom textures, in the order
        // of jsonInfo. Example: defaults {1,2,3} and custom ids {2,5} give [2].
        foreach (var item in this.jsonInfo)
        {
            if (jsonCustomIDs.Contains(item.id))
            {
                jsonInfoToUpdate.Add(item);
            };
       }

        return jsonInfoToUpdate;
    }

    /// <summary>
    /// Sends a TextureError with the given text to the GUI without awaiting delivery.
    /// </summary>
    public static void InformGUI(string message)
    {
        var guiMessage = new ValueSet
                {
                    { "Command", "TextureError" },
                    {"Description", message }
                };
        _ = conn.SendMessageAsync(guiMessage);
    }

    /// <summary>
    /// Check if there's a texture activated.
    /// </summary>
    public async Task<bool> CheckIfTextSessionIsOpen()
    {
        // Requests the device status and waits for one reply. A missing reply or an internal error
        // counts as no open session.
        var getStatus = zenmeTecProtocol.RequestGetDeviceStatus();
        //Aspetto risposta dal device
        var responsePackets = await donglePort.WritePackAndWaitResponseAsync(PACK_TAG_STATUS, getStatus, 1, 1000, Constant.RESPONSE_TIMEOUT);

        if (responsePackets.Count == 0)
        {
            return false;
        }

        var statusResponse = zenmeTecProtocol.ProcessResponseDataProtocol(responsePackets[0], (byte)ProtocolPackIDs.GET_DEVICE_STATUS);

        if (statusResponse.InternalError)
        {
            return false;
        }

        // The session flag is parsed from the status data pack by DeviceStatusResponse.
        var deviceStatus = new DeviceStatusResponse(statusResponse.DataPack);
        return deviceStatus.IsTextureSessionOn;
    }

    /// <summary>
    /// Opens a texture upload session on the device. It tries at most 3 times and returns whether
    /// the device accepted.
    /// </summary>
    private async Task<bool> StartTextureUpload(string text, int id, int loopable)
    {
        int countStartTry = 0; //if count < 3 retray to activate the device for uploading the texture 
        bool result = false;

        // text is a comma-separated list of integers, and only their count is sent here.
        // "10,20,30" gives length 3, and a non-numeric item makes int.Parse throw before any
        // request is sent.
        int[] values = Array.ConvertAll(text.Split(','), s => int.Parse(s));
        int length = values.Length;
        // Each try waits up to 4 s for one reply. No reply or an internal error counts as a
        // failure.
        while (countStartTry < 3 && !result)
        {
            var startUpload = zenmeTecProtocol.RequestStartTextureUpload(length, Convert.ToByte(id), Convert.ToByte(loopable));
            var responsePacks = await donglePort.WritePackAndWaitResponseAsync(START_TAG, startUpload, 1, 4000, 4000);

            result = responsePacks.Count > 0;

            if (result)
            {
                var responseStartUpload =
                    zenmeTecProtocol.ProcessResponseDataProtocol(responsePacks[0], (byte)ProtocolPackIDs.TEXTURE_UPLOAD);
                result = result && !responseStartUpload.InternalError;
            }

            if (!result)
            {
                // After each failed try, any open session is stopped with discard true before the
                // next start request. The result of that stop is not checked.
                countStartTry++;
                Logger.Debug("Retry StartTextureUpload: " + countStartTry.ToString());
                //sending the stop command not checking it as the request does not check either.
                await StopTextureUploadIfActive(Convert.ToByte(id), true);
            }
            else
            {
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Send the packets with the texture values to the device.
    /// </summary>
    private async Task<bool> DataUpload(int[] values, int id)
    {
        // Uploads the texture values in packs after StartTextureUpload has opened the session.
        // countPacks is a shared field that this method resets and that drives the progress value.
        countPacks = 0;

        int length = values.Length;
        // 181 values fit in one pack, so a 500-value texture has 2 full packs. The list builder
        // also gets the total length.
        int numberFullPacks = length / 181;

        var packs = zenmeTecProtocol.RequestTextureDataUploadList(values, numberFullPacks, length);

        foreach (var pack in packs)
        {
            // Checked before each pack, so a stop request takes effect between packs. Only this
            // path sets the status to Error; reply failures just clear IsUploading.
            if (_stopUploadTextureProcess)
            {
                _textureUploadInfo.IsUploading = false;
                _statusDevices.status = STATUS.Error;
                NotifyStatus();
                return false;
            }
            else
            {
                var res = await donglePort.WritePackAndWaitResponseAsync(DATA_TAG, pack, 1, 1000, Constant.RESPONSE_TIMEOUT);
                // Each pack waits for one reply. A missing or erroneous reply aborts the upload at
                // once, and the remaining packs are never sent.
                if (res.Count == 0)
                {
                    Logger.Debug("Error on TextureDataUpload response packet");

                    _textureUploadInfo.IsUploading = false;
                    return false;
                }
                var response = zenmeTecProtocol.ProcessResponseDataProtocol(res[0], (byte)ProtocolPackIDs.TEXTURE_DATA_UPLOAD);
                if (response.InternalError)
                {
                    Logger.Debug("Error on TextureDataUpload response packet");
                    _textureUploadInfo.IsUploading = false;
                    return false;
                }

                // Progress below divides by _textureUploadInfo.CurrentLength, not by length. That
                // field must be set to a nonzero value before the upload, or the division throws.
                _textureUploadInfo.IsUploading = true;

                countPacks++;

                // Progress counts 181 values a pack and at most the texture's length, so it is 100
                // once the last (partial) pack is sent. Integer math truncates: for example, 2
                // packs of a 500-value texture gives 362*100/500 = 72.
                _textureUploadInfo.alreadyUploadedPerc = (Math.Min(countPacks * 181, _textureUploadInfo.CurrentLength) * 100) / _textureUploadInfo.CurrentLength;

                float printPercentageUploadedDevice = _textureUploadInfo.alreadyUploadedPerc < 100 ? _textureUploadInfo.alreadyUploadedPerc : 100;
                Logger.Debug("Percentage Uploaded: " + printPercentageUploadedDevice.ToString() + " %");

                // Pauses 400 ms after each acknowledged pack before the next one is sent.
                await Task.Delay(400);
            }
        }

        return true;
    }

    /// <summary>
    /// Method that checks if the texture session is on and try to stop it.
    /// </summary>
    private async Task<bool> StopTextureUploadIfActive(int id, bool discard)
    {
        // Short-circuits. When no session is reported, it returns true without sending a stop;
        // otherwise it returns the stop result. A missing status reply is also treated as no
        // session.
        return !await CheckIfTextSessionIsOpen() || await StopTextureUpload(id, discard);
    }


    /// <summary>
    /// Method that sends the stop packet to the device.
    /// </summary>
    private async Task<bool> StopTextureUpload(int id, bool discard)
    {
        // Sends the stop request for the texture id. discard is passed through to the device
        // request.
        var stopUpload = zenmeTecProtocol.RequestStopTextureUpload(Convert.ToByte(id), discard);
        var responsePacks_Stop = await donglePort.WritePackAndWaitResponseAsync(STOP_TAG, stopUpload, 1, 2000, Constant.RESPONSE_TIMEOUT);
        if (responsePacks_Stop.Count == 0)
        {
            Logger.Debug("Could not stop upload texture session!");
            return false;
        }

        var responseStopUpload =
            zenmeTecProtocol.ProcessResponseDataProtocol(responsePacks_Stop[0], (byte)ProtocolPackIDs.STOP_TEXTURE_UPLOAD);
        if (responseStopUpload.InternalError)
        {
            Logger.Debug("Could not stop upload texture session!");
            return false;
        }

        Logger.Debug("Upload texture session stopped!");

        // Only the success path waits 1 s before returning true. The failure paths return false at
        // once.
        await Task.Delay(1000);

        return true;
    }



    private bool CheckIfOverwritingTextures(ZenmeTecResponse zenmeTecResponse_Overw)
    {
        // Skips the first two data bytes, builds the device's presentation-id bitmap from the
        // rest, and lists the ids whose bit is set. It then compares them with the ids of
        // jsonCustomInfo through TextureUtils.CheckForEqualElements.
        int[] bitMapOfPresentationIDs = TextureUtils.BuildBitTextureMap(zenmeTecResponse_Overw.DataPack.Skip(2).ToArray());
        int[] presentationIdsPresentOnDevice = TextureUtils.GetIndicesSetToOne(bitMapOfPresentationIDs);
        int[] idsToWrite = TextureUtils.GetIdsToWrite(jsonCustomInfo);
        bool result = TextureUtils.CheckForEqualElements(presentationIdsPresentOnDevice, idsToWrite);
        Logger.Debug(result.ToString());
        return result;

    }
    /// <summary>
    /// Method that calls the GUI window that warns the user when it's gonna overwriting textures.
    /// </summary>
    private async void ShowTextUploadWarningWindow_Program()
    {
        // Contains no await. The GUI request is sent fire-and-forget, and the method returns
        // before delivery.
        var guiMessage = new ValueSet
            {
                { "Command", "ShowTextUploadWarningWindow" },
            };
        _ = conn.SendMessageAsync(guiMessage);

    }

    /// <summary>
    /// Method that starts the actual overwriting of textures.
    /// </summary>
    private async Task OverwritingAccepted()
    {
        // Called once the user accepts overwriting. It hands the work to LoadTextures with false.
        await LoadTextures(false);
    }

    /// <summary>
    /// This method gets the ids of the loaded textures and notify the
    /// GUI side about them (from Middleware side).
    /// </summary>
    private async void AskForUploadedTextureItems(string macAddress)
    {
        // Lists the texture ids loaded on the device with this MAC and sends them to the GUI as a
        // JSON TextureItemsReady message. IDs starts empty and is filled only from a reply without
        // error.
        int[] IDs = new int[0];

        await ReadFromLocalFileAsync();

        var customTextureItemsFromJson = await LoadCustomTextureItems();

        var responsePacks = new List<byte[]>();

        var getIdsList = zenmeTecProtocol.RequestConfigParams(ConfigParam.TEXT_LOADED);
        // Every connected device answers, its device id first; the reply of the device with this
        // MAC address is taken. Assumes it arrives: the Find gives null and this throws otherwise.
        int deviceId = string.Equals(macAddress, secondBracelet.MacAddressString, StringComparison.OrdinalIgnoreCase) ? secondBracelet.DeviceID : firstBracelet.DeviceID;
        // Waits for one reply per connected device, because every connected device answers the
        // request.
        responsePacks = await donglePort.WritePackAndWaitResponseAsync("GetConfigParamsText", getIdsList, _statusDevices.GetNumberDeviceConnected(), 1000, Constant.RESPONSE_TIMEOUT);
        // Byte 5 of each raw packet is compared with the chosen device id to pick this bracelet's
        // reply.
        var quateLinResponse = zenmeTecProtocol.ProcessResponseDataProtocol(responsePacks.Find(pack => pack[5] == deviceId), (byte)ProtocolPackIDs.GET_CONFIG_PARAM);

        if (!quateLinResponse.InternalError)
        {
            var bitTextureMap = TextureUtils.BuildBitTextureMap(quateLinResponse.DataPack.Skip(2).ToArray());
            IDs = TextureUtils.GetIndicesSetToOne(bitTextureMap);
        }

        ObservableCollection<TextureUtils.TextureItem> listOfTextureItems = new ObservableCollection<TextureUtils.TextureItem>();

        // IDs stays empty when the response had an internal error, so no item is listed.
        foreach (var presentation in IDs)
        {
            // Name priority: a custom name saved for this MAC wins, then the name from
            // textureInfos, otherwise "-". Example: an id that is in neither source is listed as
            // "-".
            var name = "-";
            foreach (var val in textureInfos)
            {
                if (val.Key.id == presentation)
                {
                    name = val.Key.name;
                    break;
                }
            }

            // LoadCustomTextureItems returns null while the file is empty, and this branch is then
            // skipped.
            if (customTextureItemsFromJson != null && customTextureItemsFromJson.ContainsKey(macAddress))
            {
                var item = customTextureItemsFromJson[macAddress].Find(item => item.Id == presentation);
                if (item != null)
                {
                    name = item.Name;
                }
            }

            var item_local = new TextureUtils.TextureItem
            (
                presentation,
                name 
            );

            listOfTextureItems.Add(item_local);
        }

        // The whole collection is serialized as JSON and sent in the "Description" field.
        var serializedItems = JsonConvert.SerializeObject(listOfTextureItems);

        Logger.Debug(serializedItems);

        var guiMessage = new ValueSet
            {
                { "Command", "TextureItemsReady" },
                {"Description", serializedItems }
            };
        _ = conn.SendMessageAsync(guiMessage);
    }

    /// <summary>
    /// This method writes into a special JSON file that keeps track of
    /// all custom textures created into the Texture Config page.
    /// </summary>
    public async Task WriteTextureItemsOnJson(string macAddress, int id, string name)
    {
        // Upserts by id within the MAC's list: an existing item is renamed, otherwise a new one is
        // added. The whole map is then rewritten to disk. The map saved before (by an earlier run
        // too) is the base; an empty file leaves the map as it is.
        textureItemsByMacAddress = await LoadCustomTextureItems() ?? textureItemsByMacAddress;
        if (textureItemsByMacAddress.ContainsKey(macAddress))
        {
            List<TextureUtils.TextureItem>? textureList = textureItemsByMacAddress[macAddress];
            TextureUtils.TextureItem ti = textureList.Find(item => item.Id == id);
            // TextureItem is compared with null, so it is a reference type. Setting ti.Name
            // renames the entry inside the list in place.
            if (ti != null)
            {
                ti.Name = name;
            }
            else
            {
                var textureItem = new TextureUtils.TextureItem(id, name);
                textureList.Add(textureItem);
            }
        }
        else
        {
            var newList = new List<TextureUtils.TextureItem>();

            var newItem = new TextureUtils.TextureItem(id, name);

            newList.Add(newItem);

            textureItemsByMacAddress.Add(macAddress, newList);
        }

        await SaveTextureItemsConfigurationToFile();
    }

    /// <summary>
    /// Writes the whole textureItemsByMacAddress map as JSON, replacing what was saved before. It
    /// has no await and runs synchronously, and a failed save is only logged.
    /// </summary>
    private async Task SaveTextureItems()
    {
        string serialized = JsonConvert.SerializeObject(textureItemsByMacAddress);

        bool save_done = QuatelinFileManager.SaveCustomTextureItemsJSON(serialized);

        if (!save_done)
        {
            Logger.Error("TEX UPLOAD: Eroror writing to Texture Item Map on JSON file!");
        }
    }

    /// <summary>
    /// This method reads from the special JSON file that keeps track of
    /// all custom textures in the Texture Config page.
    /// </summary>
    public async Task<Dictionary<string, List<TextureUtils.TextureItem>>> ReadCustomTextureItems()
    {
        await Task.Delay(30);

        return null;

    }







    /// <summary>
    /// Maps a status code to its error information. A code without information changes nothing.
    /// </summary>
    private static void SetStatusCode(StatusCode code)
    {
        var errorInformation = code.ExtractErrorInformation();

        if (errorInformation is null)
            return;

        // Only codes other than Ok are logged. An Ok code can still update the shared status below
        // when its information has Propagate set.
        if (code != StatusCode.Ok)
            Logger.Error($"Error: {errorInformation.Description}");

        // Propagated errors are stored both in errorMessage and in _statusDevices. The stored code
        // and description then reach the GUI and clients on the next NotifyStatus.
        if (errorInformation.Propagate)
        {
            errorMessage = errorInformation.Description;

            _statusDevices.StatusCode = code;
            _statusDevices.StatusDesc = errorInformation.Description;

        }
    }

    /// <summary>
    /// Pushes the current status to the GUI, then the middleware status and device status to
    /// command clients. The GUI task is not awaited, so its send may still be pending when the
    /// client sends run.
    /// </summary>
    static void NotifyStatus()
    {
        NotifyMiddlewareStatusToGui();
        NotifyMiddlewareStatusToClient();
        NotifyDevicesStatusToClient();
    }

    /// <summary>
    /// Sends the middleware status to command clients only when it differs from the last one sent,
    /// unless force is true. A stopped or absent server, or a null message, returns without
    /// touching _lastMiddlewareStatus.
    /// </summary>
    static void NotifyMiddlewareStatusToClient(bool force = false)
    {
        // if the server is not running, nothing to do
        if (CommandServer is null || CommandServer.Running == false)
            return;

        var message = MiddlewareStatusMessage.FromStatusDevices(_statusDevices);

        if (message is null)
            return;

        if (force || !message.Equals(_lastMiddlewareStatus))
        {
            // this will send the data to all connected clients and will block QUEUE_SIZE messages
            // if not read
            CommandServer.Send(message);
        }

        // Remembered even when nothing was sent, so the next call compares against this status.
        _lastMiddlewareStatus = message;
    }

    /// <summary>
    /// Same deduplication as the middleware status, applied to the per-device status message and
    /// _lastDevicesStatus.
    /// </summary>
    static void NotifyDevicesStatusToClient(bool force = false)
    {
        // if the server is not running, nothing to do
        if (CommandServer is null || CommandServer.Running == false)
            return;

        var message = DevicesStatusMessage.FromStatus(_statusDevices);

        if (message is null)
            return;

        if (force || !message.Equals(_lastDevicesStatus))
        {
            // this will send the data to all connected clients and will block QUEUE_SIZE messages
            // if not read
            CommandServer.Send(message);
        }

        _lastDevicesStatus = message;
    }
    static async Task NotifyMiddlewareStatusToGui(bool force = false)
    {
        // _oldStatus is replaced only after a successful send. A failed send is therefore retried
        // on the next call even if the status has not changed.
        if (force || !_oldStatus.Equals(_statusDevices))
        {
            if (await SendStatusToGui())
            {
                // A clone is stored, so later changes to _statusDevices still compare as
                // different.
                _oldStatus = (StatusDevices) _statusDevices.Clone();
            }
        }
    }

    /// <summary>
    /// Sends one Status message to the GUI. It returns false when there is no connection or when
    /// the app service reports anything but Success.
    /// </summary>
    static async Task<bool> SendStatusToGui()
    {
        if (conn is null)
            return false;

        var numberOfConnectedBracelets = 0;
        // A null bracelet counts as not connected. The flag is true when either bracelet is
        // connected.
        var braceletConnected = (firstBracelet?.isConnected ?? false) ||
                                (secondBracelet?.isConnected ?? false);


        var guiMessage = new ValueSet
            {
                { "Command", "Status" },
                { "Description", _statusDevices.ToString() },
                { "Retries", _statusDevices.Retries },
                { "StatusCode", _statusDevices.StatusCode },
                { "StatusDesc", _statusDevices.StatusDesc },
                { "NrconnectedDevices", numberOfConnectedBracelets },
                { "isAnyDeviceConnected", braceletConnected }
            };

        var value = await conn.SendMessageAsync(guiMessage);

        if (value.Status != AppServiceResponseStatus.Success)
            return false;

        return true;
    }
    /// <summary>
    /// After a calibration, checks each connected bracelet's tracking values and reports
    /// per-bracelet calibration flags to the GUI. It returns early for a BLE dongle, and then no
    /// BraceletFoundInfo is sent.
    /// </summary>
    private async Task CheckDeviceOffsets()
    {
        if (donglePort.Type == DongleType.Ble)
        {
            return;
        }

        try
        {
            int connectedDevices = (await donglePort.GetConnectedDevices()).Count;

            Logger.Debug($"Connected Devices: {connectedDevices}");
      
            // Reads the configuration values first, then waits 100 ms before the tracking values
            // are compared.
            await GetConfigParam_ICO();

            await Task.Delay(100);

            // A bracelet that is not connected is reported as calibrated (true). Each connected
            // bracelet is checked against the offsets for its own hand side.
            bool firstCalibrated = true;
            bool secondCalibrated = true;

            // read first bracelet values
            if (firstBracelet.isConnected)
            {
                ThimblesTrackingData deviceTrackingValues = firstBracelet.handSide == HAND_SIDE.MANO_DX ?
                    dxTrackingOffsets : sxTrackingOffsets;
                firstCalibrated = await CheckTrackingValues(firstBracelet, deviceTrackingValues, connectedDevices);
            }

            // read second bracelet values
            if (secondBracelet.isConnected)
            {
                ThimblesTrackingData deviceTrackingValues = secondBracelet.handSide == HAND_SIDE.MANO_DX ?
                    dxTrackingOffsets : sxTrackingOffsets;
                secondCalibrated = await CheckTrackingValues(secondBracelet, deviceTrackingValues, connectedDevices);
            }

            await SendCalibrationInfoToGUI(firstCalibrated, secondCalibrated);
        }
        catch(Exception)
        {
            // connected devices not received correctly, need to send info to GUI anyway with calibrated = true
            // for both devices.
            await SendCalibrationInfoToGUI(true, true);
        }
    }

    

    /// <summary>
    /// Requests the status of all nDevices and returns the first reply without an internal error
    /// whose data begins with this bracelet's DeviceID. It returns null if no reply matches or if
    /// any step throws.
    /// </summary>
    private static async Task<ZenmeTecResponse?> GetDeviceStatus(Bracelet bracelet, int nDevices)
    {
        try
        {

            var getStatus = zenmeTecProtocol.RequestGetDeviceStatus();
            var packets = await donglePort.WritePackAndWaitResponseAsync(PACK_TAG_STATUS, getStatus, nDevices, 1000, Constant.RESPONSE_TIMEOUT);

            var statusResponses = packets.Select(bytes => zenmeTecProtocol.ProcessResponseDataProtocol(bytes, (byte)ProtocolPackIDs.GET_DEVICE_STATUS));

            // Checks DataPack.Length before reading DataPack[0], so empty packs are skipped and
            // cannot throw here.
            return statusResponses.Where(resp => resp.InternalError == false && resp.DataPack.Length > 0 &&
                        resp.DataPack[0] == bracelet.DeviceID).FirstOrDefault();
        }
        catch (Exception ex)
        {
            return null;
        }
    }

    /// <summary>
    /// Reports the two calibration flags as "True" or "False" strings. It returns true as soon as
    /// the send is issued, without waiting for delivery.
    /// </summary>
    private static async Task<bool> SendCalibrationInfoToGUI(bool firstCalibrated = true, bool secondCalibrated = true)
    {
        if (conn is null)
            return false;

        var guiMessage = new ValueSet
            {
               { "Command", "BraceletFoundInfo" },
               { "FavDevicesCalibrated1",  firstCalibrated.ToString() },
               { "FavDevicesCalibrated2", secondCalibrated.ToString() },
            };
        _ = conn.SendMessageAsync(guiMessage);

        return true;
    }

    /// <summary>
    /// Writes the same serial text to each connected bracelet as ASCII bytes; characters outside
    /// ASCII are encoded as '?'. Each result is only logged.
    /// </summary>
    private async Task SetSerial(string text)
    {
        if (firstBracelet.isConnected)
        {
            bool result = await donglePort.WriteParam(firstBracelet.deviceNr, ConfigParam.SERIAL, System.Text.Encoding.ASCII.GetBytes(text), 1);
            if (result)
            {
                Logger.Debug("Serial Number first bracelet written as:" + text);
            } else
            {
                Logger.Debug("Cannot write to Serial Number first bracelet");
            }
        }

        if (secondBracelet.isConnected)
        {
            bool result = await donglePort.WriteParam(secondBracelet.deviceNr, ConfigParam.SERIAL, System.Text.Encoding.ASCII.GetBytes(text), 1);
            if (result)
            {
                Logger.Debug("Serial Number second bracelet written as:" + text);
            }
            else
            {

                Logger.Debug("Cannot write to Serial Number second bracelet");
            }
        }
    }

    /// <summary>
    /// Reads one parameter from the first bracelet if it is connected, otherwise from the second.
    /// The second is used even when it is not connected, and the read length comes from
    /// HwConfigParams for that parameter.
    /// </summary>
    private async Task ReadThimbleConfig(ConfigParam param)
    {
        // old code to read a single bracelet

        Bracelet thisBracelet = firstBracelet.isConnected ? firstBracelet : secondBracelet;

        byte[] values = await donglePort.ReadParam(thisBracelet.deviceNr, param, HwConfigParams.ConfigParamLength(param));
        SendThimbleConfig(param, values);
    }

    /// <summary>
    /// Stops the BLE scan, switches the status to Calibrating and notifies, then writes one thimble
    /// parameter. The outcome is reported through ConfigThimbleResult.
    /// </summary>
    private async Task ConfigureThimble(string paramStr, float[] values)
    {
        // need to stop scan before
        await BLEScan(false); // on the device, because we are in TX
        _statusDevices.status = STATUS.Calibrating;
        NotifyStatus();

        // On a name that does not parse, param holds the enum's default value. That value is what
        // gets reported with the failure.
        if(Enum.TryParse(paramStr, out ConfigParam param) == false)
        {
            await ConfigThimbleResult(param, false);
            return;
        }

        // hw rev is configured only for one bracelet
        Bracelet thisBracelet = firstBracelet.isConnected ? firstBracelet : secondBracelet;

        // Reads values[0] to values[2], so the array must hold at least three items or this line
        // throws.
        Logger.Debug($"Configuring thimble parameter {param}, values {values[0]}, {values[1]}, {values[2]}");
        bool result = false;
        // Parameters other than these four leave result false, so they are reported as failed
        // without any write.
        switch (param)
        {
            case ConfigParam.HW_REV:
                result = await ConfigureThimbleHwRev(thimbleRev: values, bracelet: thisBracelet);
                break;
            case ConfigParam.SERVO_POSITION:
                result = await ConfigureThimbleServoPos(servoPos: values, bracelet: thisBracelet);
                break;
            case ConfigParam.PTP:
                result = await ConfigureThimblePtp(values: values, bracelet: thisBracelet);
                break;
            case ConfigParam.XTCR:
                result = await ConfigureThimbleXtcr(values: values, bracelet: thisBracelet);
                break;
        }

        await ConfigThimbleResult(param, result);

    }

    /// <summary>
    /// Sends ValveConfigurationResult first, then SendConfigureThimbleOutcome with the same success
    /// and parameter.
    /// </summary>
    private async Task ConfigThimbleResult(ConfigParam param, bool success)
    {

        var message = new ValueSet
        {
            { "Command", "ValveConfigurationResult"},
            { "Value", success ? "OK" : "KO" }
        };
        await conn.SendMessageAsync(message);
        await SendConfigureThimbleOutcome(success, param);
    }

    private async Task<bool> ConfigureThimbleHwRev(Bracelet bracelet, float[] thimbleRev)
    {
        // Reads the 1-byte STATUS of device 0 and writes it back as SET_STATUS before the revision
        // is written. A null read returns false and writes nothing.
        byte[] status = await donglePort.ReadParam(0, ConfigParam.STATUS, 1);
        if (status == null)
        {
            return false;
        }
        await donglePort.WriteParam(0, ConfigParam.SET_STATUS, status, 1);
        // write hw rev
        var thimbleRevValues = thimbleRev.Select(rev => new byte[] { Convert.ToByte((int)rev) }).ToList();
        // Each revision float is truncated to an int and then converted to one byte, so 2.7
        // becomes 2. Values above 255 or below 0 make Convert.ToByte throw.
        return await WriteThimbleParam(bracelet: bracelet, param: ConfigParam.HW_REV,
            configParamValue: thimbleRevValues);
    }

    private async Task<bool> ConfigureThimbleServoPos(Bracelet bracelet, float[] servoPos)
    {
        // Each position is truncated to Int16 and written as 2 bytes in machine order. For
        // example, 300.9 becomes 300, which gives { 0x2C, 0x01 } on a little-endian machine.
        var servoPosValues = servoPos.Select(pos => BitConverter.GetBytes((Int16)pos)).ToList();
        return await WriteThimbleParam(bracelet: bracelet, param: ConfigParam.SERVO_POSITION,
            configParamValue: servoPosValues);
    }

    private async Task<bool> ConfigureThimblePtp(Bracelet bracelet, float[] values)
    {
        // Convert.ToSByte rounds to the nearest value and throws outside -128..127. The byte cast
        // keeps the bit pattern, so -2.6 becomes -3 and is sent as 253.
        var ptpValues = values.Select(value => new byte[]{(byte)Convert.ToSByte(value)}).ToList();
        return await WriteThimbleParam(bracelet: bracelet, param: ConfigParam.PTP,
            configParamValue: ptpValues);
    }
}
