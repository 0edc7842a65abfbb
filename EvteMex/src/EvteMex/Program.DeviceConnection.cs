/*
 * Manages connecting bracelets through the dongle port and reports each outcome to the front end
 * as ValueSet messages over the app service connection. SelectDeviceToConnect asks the dongle to
 * connect a list of addresses. While ConnectConfirmMessageParser is subscribed, it waits for
 * confirmation messages. ConfirmDevice checks a bracelet's firmware with CheckFirmwareIntegrity,
 * applies a preferred hand side and reads config params for a bracelet not yet marked connected.
 * CheckSlaveBleStatus tries to switch off slave BLE. These calls share the two bracelets,
 * _statusDevices and slaveBleNotificationSent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;

using ZenmeTec;
using System.Management;
using static ZenmeTec.Dongle;
using Newtonsoft.Json.Linq;
namespace EvteMex
{
    partial class Program
    {
        /// <summary>
        /// Acts only if the port is still open after the disconnect reset check. If any address is
        /// refused, the whole batch is rolled back and no confirmation wait takes place.
        /// </summary>
        async Task SelectDeviceToConnect(List<MacAddress> addresses)
        {
            ResetIfDongleDisconnected("SelectDeviceToConnect");
            if (donglePort.IsOpen)
            {
                List<bool> outcomes = await donglePort.ConnectDevices(addresses);

                // One refused address fails the batch. For example, outcomes [true, false]
                // releases the first address and frees the bracelet slot holding the second.
                if (outcomes.Any(res => !res))
                {
                    _statusDevices.status = STATUS.DEVICE_NOT_CONNECTED;

                    // release devices if fail to connect
                    for (int i = 0; i < outcomes.Count; i++)
                    {
                        // outcomes is read by the same index as addresses, so outcomes[i] is the
                        // result for addresses[i].
                        if (outcomes[i])
                            await ReleaseDevice(addresses[i]);
                        // a refused address gives up the slot it was given before connecting
                        else
                            new[] { firstBracelet, secondBracelet }.FirstOrDefault(b => !b.isConnected && addresses[i].Equals(b.MacAddress))?.Release();
                    }

                    // With autoconnection on, the failure only changes the stored status and is
                    // not sent to the front end.
                    if (!_enableAutoconnection)
                        await conn.SendMessageAsync(new ValueSet {
                            { "Command", "OutcomeConnection" },
                            { "Value", "FAIL" },
                            { "Description", "Couldn't connect device" }
                        });

                    return;
                }

                var source = new CancellationTokenSource();

                // A named local handler lets the same delegate be removed in finally, so the
                // parser stops receiving dongle messages after this wait.
                void messageReceived(object sender, DongleMessageReceivedEventArgs message)
                {
                    ConnectConfirmMessageParser(sender, message);
                }
                donglePort.MessageReceived += messageReceived;

                // Tactile dongles get 8000 ms to confirm and other types get 500 ms.
                int timeout = donglePort.Type == DongleType.TACTILE ? 8000 : 500;

                try
                {
                    await WaitForConnectionConfirm(timeout, source.Token);
                }
                catch (Exception) { }
                finally
                {
                    // Unsubscribing here runs whether the wait completes or throws.
                    donglePort.MessageReceived -= messageReceived;
                }
            }
        }

        /// <summary>
        /// deviceId picks the bracelet. A match with firstBracelet's DeviceID selects it, logged as
        /// RIGHT, and any other id selects secondBracelet, logged as LEFT.
        /// </summary>
        async Task ConfirmDevice(MacAddress address, List<DeviceData> favoriteDevices, int deviceId, List<MacAddress> connectedDevices)
        {
            DeviceData preferredDevice = favoriteDevices.FirstOrDefault(val => val.MacAddress == address.ToString());
            Bracelet confirmingDevice = deviceId == firstBracelet.DeviceID ? firstBracelet : secondBracelet;
            Bracelet otherBracelet = deviceId == firstBracelet.DeviceID ? secondBracelet : firstBracelet;

            string braceletSide = deviceId == firstBracelet.DeviceID ? "RIGHT" : "LEFT";
            Logger.Verbose($"[EVENTS] CONFIRM DEVICE {braceletSide}: {address.ToString()}");

            // if the device was already connected, go on
            if (!confirmingDevice.isConnected)
            {
                // connectedDevices.Count is passed as the count argument to both dongle reads in
                // this branch.
                await CheckFirmwareIntegrity(confirmingDevice, connectedDevices.Count);

                await Task.Delay(100);

                // check fw integrity
                if (confirmingDevice.firmwareIntegrity)
                {
                    // send message to frontend
                    await conn.SendMessageAsync(new ValueSet {
                            { "Command", "OutcomeConnection" },
                            { "Value", "OK" },
                            { "Description", "Connected!" }
                        });

                    if (_enableAutoconnection && preferredDevice != null)
                    {
                        // The favorite's side is applied unless the other bracelet is connected
                        // and already holds that side. The other bracelet gets the opposite side;
                        // for example, preferred RIGHT sets this bracelet RIGHT and the other
                        // LEFT.
                        if (!otherBracelet.isConnected || otherBracelet.handSide != preferredDevice.HandSide)
                        {
                            confirmingDevice.handSide = preferredDevice.HandSide;
                            otherBracelet.handSide = preferredDevice.HandSide == HAND_SIDE.RIGHT ? HAND_SIDE.LEFT : HAND_SIDE.RIGHT;
                        }
                    }

                    await GetDeviceConfigParams(confirmingDevice, connectedDevices.Count);
                }
            }

            // send notification to front-end
            if (confirmingDevice.firmwareIntegrity)
            {
                // An already connected bracelet also reaches this point, and its stored integrity
                // flag picks the branch.
                confirmingDevice.isConnected = true;
                NotifyStatus();
            }
            // if the device fw integrity check failed, release it
            else
            {
                // The bracelet is marked connected and the status refreshed before ReleaseDevice
                // is called. The status is set to not connected only after the release and the
                // FAIL message.
                confirmingDevice.isConnected = true;
                _statusDevices.UpdateStatusDevices(firstBracelet, secondBracelet);

                await ReleaseDevice(address);

                await conn.SendMessageAsync(new ValueSet {
                    { "Command", "OutcomeConnection" },
                    { "Value", "FAIL" },
                    { "Description", "Couldn't connect device" }
                });

                _statusDevices.status = STATUS.DEVICE_NOT_CONNECTED;

                // send notification to front-end
                NotifyStatus();
            }
        }

        /// <summary>
        /// If the version read returns null, only an error is logged and the bracelet keeps its
        /// earlier integrity and sample-rate flags.
        /// </summary>
        static async Task CheckFirmwareIntegrity(Bracelet bracelet, int count)
        {
            Dongle.TDFwVersion? fwVersions = await donglePort.ReadParamFirmwareVersion(bracelet.DeviceID, count);
            if (fwVersions != null)
            {
                bracelet.firmwareIntegrity = fwVersions.Value.Integrity;
                bracelet.AskForImuSampleRate_SensorOnMask = fwVersions.Value.Ask_ImuSampleRate_SensorOnMask;

                if (bracelet.firmwareIntegrity)
                {
                    await conn.SendMessageAsync(new ValueSet {
                            { "Command", "FirmwareIntegrity" },
                            { "Value", "OK" },
                            { "Description", "Firmware Integraity check passed!" }
                        });
                }
                else
                {
                    await conn.SendMessageAsync(new ValueSet {
                            { "Command", "FirmwareIntegrity" },
                            { "Value", "FAIL" },
                            { "Description", "Firmware Integraity check failed!" }
                        });
                }

                // Only the master version is stored on the bracelet; the two slave versions are
                // just logged.
                bracelet.FirmwareVersion = fwVersions.Value.Master;
                Logger.Debug("Master FV " + fwVersions.Value.Master);
                Logger.Debug("Slave1 FV " + fwVersions.Value.Slave1);
                Logger.Debug("Slave2 FV " + fwVersions.Value.Slave2);
            }
            else
            {
                Logger.Error("Error while reading firmware version");
            }
        }

        /// <summary>
        /// Set after a RestartDevice OK is sent because slave BLE stayed on. While it is set, calls
        /// with slaveBleEnabled true do nothing, and a call with false clears it.
        /// </summary>
        bool slaveBleNotificationSent;

        async Task CheckSlaveBleStatus(bool slaveBleEnabled, int nDevices)
        {
            if (!slaveBleEnabled)
            {
                await conn.SendMessageAsync(new ValueSet {
                    { "Command", "RestartDevice" },
                    { "Value", "FAIL" },
                    { "Description", "RestartDevice" }
                });

                slaveBleNotificationSent = false;
            } else if (!slaveBleNotificationSent)
            {
                // try multiple times until slave off
                bool slaveOff = false;

                // Makes up to five attempts, each a disable, a 500 ms pause and a status read.
                // Every attempt after the first waits another 500 ms first, so the delays reach
                // 4500 ms before the last check.
                for (int i = 0; i < 5; i++)
                {
                    if (i > 0)
                    {
                        await Task.Delay(500);
                    }
                    await donglePort.DisableSlaveBle(nDevices);
                    await Task.Delay(500);

                    var status = await donglePort.GetDeviceStatus(nDevices);
                    // Counts as off only when every returned device reports both slaves' BLE
                    // disabled; an empty status list also counts as off.
                    slaveOff = status.All(response => !response.Slave1.BleEnabled && !response.Slave2.BleEnabled);
                    if (slaveOff)
                        break;
                }                
                
                // If BLE is still on after all attempts, the front end is told once to restart the
                // device.
                if (!slaveOff)
                {
                    slaveBleNotificationSent = true;
                    await conn.SendMessageAsync(new ValueSet {
                            { "Command", "RestartDevice" },
                            { "Value", "OK" },
                            { "Description", "RestartDevice" }
                        });
                }
            }
        }
    }
}
