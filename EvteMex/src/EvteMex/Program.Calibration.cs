/*
 * Starts IMU calibration on the dongle, checks the stored tracking offsets of each connected
 * bracelet, and handles a lost bracelet connection. Results go to the UI over the app service
 * connection as ValueSets with Command, Value and Description keys. The offsets procedure toggles
 * the shared _statusDevices.status between CALIBRATION_IMU and IDLE, so calling it again while in
 * calibration status leaves that status instead of repeating the checks. The IMU start sets
 * isCalibratingImu from whether the dongle accepted the request.
 */
using System;
using System.Threading.Tasks;
using ZenmeTec;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;

namespace EvteMex
{
    partial class Program
    {
        private async Task StartCalibrationProcedure_ICO()
        {
            ResetIfDongleDisconnected("Calibrate_IMU");

            int nDevice = _statusDevices.GetNumberDeviceConnected();

            // Cleared before the device-count check, so earlier acks are discarded even when the
            // method returns without starting anything.
            infoAckReceived.Clear();
            // With zero connected devices the method returns silently: no message reaches the UI
            // and isCalibratingImu keeps its previous value.
            if (nDevice <= 0)
                return;
            // The boolean result chooses between the OK and FAIL replies under the same
            // calibrationStarted command.
            if (await donglePort.StartCalibrateIMU(20, nDevice))
            {
                await conn.SendMessageAsync(new ValueSet()
                {
                    { "Command", "calibrationStarted" },
                    { "Value", "OK" },
                    { "Description", "Calibration started Successfully" }
                });
                // The flag is set only after the UI message has been awaited.
                isCalibratingImu = true;
            }
            else
            {
                await conn.SendMessageAsync(new ValueSet()
                {
                    { "Command", "calibrationStarted" },
                    { "Value", "FAIL" },
                    { "Description", "Calibration could not start! \nPlease check if device is working properly" }
                });
                isCalibratingImu = false;
            }
        }

        private async Task StartCalibrationProcedure_Offsets()
        {
            // A second call while in CALIBRATION_IMU switches back to IDLE, notifies the UI, and
            // skips the configuration read and all checks.
            if (_statusDevices.status == STATUS.CALIBRATION_IMU)
            {
                _statusDevices.status = STATUS.IDLE;
                NotifyStatus();
                return;
            }
            _statusDevices.status = STATUS.CALIBRATION_IMU;
            NotifyStatus();
            await Task.Delay(100);
            await this.GetConfigParam_ICO();

            await Task.Delay(500);
            Logger.Debug($"CALIBRATION STATUS ENTERED!");
            int nDevice = _statusDevices.GetNumberDeviceConnected();
            // The offsets check needs exactly one device: zero and more than one both send FAIL
            // under InfoCalibration_NoDevice, differing only in Description, and the status stays
            // CALIBRATION_IMU.
            if (nDevice < 1)
            {
                // request send to the UI => "No device connected!"
                await conn.SendMessageAsync(new ValueSet()
                {
                    {"Command", "InfoCalibration_NoDevice"},
                    {"Value", "FAIL"},
                    { "Description", "No Device Connected! \n Connect the device you want to calibrate!" }
                }
                );
            }
            else if (nDevice > 1)
            {
                //request send to the UI => "More than one device connected!"
                await conn.SendMessageAsync(new ValueSet()
                {
                    {"Command", "InfoCalibration_NoDevice"},
                    {"Value", "FAIL"},
                    { "Description", "Two Devices are connected!\n Disconnect the device you do not want\nto calibrate!" }
                });
            }
            else
            {
                //request send to the UI => "Device is connected!"
                await conn.SendMessageAsync(new ValueSet()
                {
                    {"Command", "InfoCalibration_NoDevice"},
                    {"Value", "OK"},
                    { "Description", "DEVICE Connected!" }
                });

                await Task.Delay(100);
                // Each connected bracelet overwrites this value and gets its own
                // InfoCalibration_OFFSETS reply; if neither reports connected, no offsets reply is
                // sent.
                bool calibrated=true;
                if (firstBracelet.isConnected)
                {
                    // A right-hand bracelet is compared against dxTrackingOffsets; any other hand
                    // side, for example HAND_LEFT, uses sxTrackingOffsets.
                    ThimblesTrackingData offsets = (firstBracelet.handSide == HAND_SIDE.HAND_RIGHT) ? this.dxTrackingOffsets : this.sxTrackingOffsets;
                    calibrated = await CheckTrackingValues(firstBracelet, offsets, nDevice);
                    if (calibrated == true)
                    {
                        await conn.SendMessageAsync(new ValueSet()
                        {
                            { "Command", "InfoCalibration_OFFSETS" },
                            { "Value", "OK" },
                            { "Description", "Device is calibrated!" }
                        });
                    }
                    else if(calibrated==false)
                    {
                        // Ack KO
                        await conn.SendMessageAsync(new ValueSet()
                        {
                            { "Command", "InfoCalibration_OFFSETS" },
                            { "Value", "FAIL" },
                            { "Description", "Device is not calibrated or any thimble may be not properly connected!" }
                        }
                        );
                    }
                }
                // Checked independently of the first bracelet, so if both report connected the UI
                // receives two offsets replies, one per bracelet.
                if (secondBracelet.isConnected)
                {
                    ThimblesTrackingData offsets = (secondBracelet.handSide == HAND_SIDE.HAND_RIGHT) ? this.dxTrackingOffsets : this.sxTrackingOffsets;
                    calibrated = await CheckTrackingValues(secondBracelet, offsets, nDevice);
                    if (calibrated == true)
                    {
                        await conn.SendMessageAsync(new ValueSet()
                        {
                            { "Command", "InfoCalibration_OFFSETS" },
                            { "Value", "OK" },
                            { "Description", "Device is calibrated!" }
                        });
                    }
                    else if(calibrated==false)
                    {
                        // Ack KO
                        await conn.SendMessageAsync(new ValueSet()
                        {
                            { "Command", "InfoCalibration_OFFSETS" },
                            { "Value", "FAIL" },
                            { "Description", "Device is not calibrated or any thimble may be not properly connected!" }
                        }
                        );
                    }
                ;
                }
            }
        }

        private async Task OnBraceletConnectionLost(Bracelet bracelet)
        {
            // The name comes only from a DeviceID match: any bracelet whose ID differs from
            // firstBracelet's is reported as "second".
            string bracelet_name = bracelet.DeviceID == firstBracelet.DeviceID ? "first" : "second";
            // Only a bracelet that has a MAC address and is no longer connected is released and
            // reported; in every other case nothing is sent to the UI.
            if (bracelet.MacAddressByte != null)
            {
                if (!bracelet.isConnected)
                {
                    // The bracelet is released before the FAIL outcome is sent, so the UI is told
                    // to retry only after the release.
                    bracelet.Release();
                    await conn.SendMessageAsync(new ValueSet()
                    {
                        { "Command", "OutcomeConnection" },
                        { "Value", "FAIL" },
                        { "Description", $"Couldn't connect {bracelet_name} device, try again" }
                    });
                }
            }
        }
    }
}
