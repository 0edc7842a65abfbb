/*
 * Reconciles the two bracelet objects with the list of devices the dongle reports as connected,
 * and reports outcomes to the connected app through ValueSet messages that carry a "Command" key.
 * CheckConnectionResults runs after a connection attempt while the status is DEVICE_CONNECTED and
 * finishes by setting it back to READY. CheckIfConnectedAndStatusReady runs only in READY and
 * releases bracelets the dongle no longer lists. SendConfigureThimbleOutcome reports a thimble
 * configuration result and also returns the status to READY. All three share the static device
 * status, both bracelets, the dongle port and the app connection.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using ZenmeTec;
using System.Collections.Generic;

namespace EvteMex
{
    internal partial class Program
    {

        // This function performs a check on the connection results by
        // comparing the service result with the device status of both bracelets. If 
        // there is a discrepancy between the outcomes from these two sources, the
        // procedure response is set as a failure and the devices are then released.
        // To ensure data consistency, a semaphore is employed to prevent concurrent
        // execution. This ensures that the device status and response data remain 
        // synchronized.
        private async Task CheckConnectionResults()
        {
            // The wait sits outside the try, so the finally block releases the semaphore only
            // after it has actually been acquired.
            await deviceConnectConfirmSemaphore.WaitAsync();
            try
            {
                // In any other status the method does nothing except release the semaphore.
                if (_statusDevices.status == STATUS.DEVICE_CONNECTED)
                {
                    List<MacAddress> macAddresses = await donglePort.GetConnectedDevices();
                    List<DeviceData> favoriteDevices = await FavoriteDevicesUtils.Load();

                    // With no devices reported, both bracelets are released, the status goes back
                    // to READY and a FAIL outcome is sent; the early return still passes through
                    // the finally block.
                    if (macAddresses.Count == 0)
                    {
                        firstBracelet.Release();
                        secondBracelet.Release();
                        _statusDevices.status = STATUS.READY;
                        NotifyStatus();
                        await conn.SendMessageAsync(new ValueSet()
                        {
                            { "Command", "OutcomeConnection" },
                            { "Value", "FAIL" },
                            { "Description", "Couldn't connect device, try again" }
                        });
                        return;
                    }
                    // Each reported address is matched against the first bracelet, then the
                    // second. An address that matches neither is released and triggers its own
                    // FAIL message, but the loop carries on with the remaining addresses.
                    foreach (MacAddress macAddress in macAddresses)
                    {
                        if (macAddress.Equals(firstBracelet.MacAddress))
                        {
                            await DeviceConnected(macAddress, firstBracelet.DeviceID, favoriteDevices, macAddresses);
                        }
                        else if (macAddress.Equals(secondBracelet.MacAddress))
                        {

                            await DeviceConnected(macAddress, secondBracelet.DeviceID, favoriteDevices, macAddresses);
                        }
                        else
                        {
                            await ReleaseDevice(macAddress);
                            await conn.SendMessageAsync(new ValueSet()
                        {
                            { "Command", "OutcomeConnection" },
                            { "Value", "FAIL" },
                            { "Description", "There was some discrepancy in the connected devices" }
                        });
                        }
                    }
                    // The status is refreshed here so that the logged count reflects the
                    // DeviceConnected calls made in the loop.
                    _statusDevices.UpdateStatusDevices(firstBracelet, secondBracelet);
                    Logger.Verbose("Device connected: " + _statusDevices.GetNumberDeviceConnected().ToString());
                    await CheckConnectionOutcome(firstBracelet);
                    await CheckConnectionOutcome(secondBracelet);
                    await CheckDeviceOffsets();

                    // For example, if only the first bracelet matched, the count is 1 and a new
                    // BLE scan starts.
                    if (_statusDevices.GetNumberDeviceConnected() < 2)
                    {
                        await BLEScan(true, true);
                    }

                    // The status is refreshed again because the outcome checks, offset checks and
                    // scan may have changed bracelet state before it is marked READY.
                    _statusDevices.UpdateStatusDevices(firstBracelet, secondBracelet);
                    _statusDevices.status = STATUS.READY;
                    NotifyStatus();
                    await GetDeviceStatus(false);
                }
            }
            finally
            {
                deviceConnectConfirmSemaphore.Release();
            }
        }
        private static async Task CheckIfConnectedAndStatusReady()
        {

            // This check is skipped in every other status, including DEVICE_CONNECTED while
            // CheckConnectionResults is running. It does not take the semaphore.
            if (donglePort.IsOpen && _statusDevices.status == STATUS.READY)
            {
                // Two independent ifs are used, so a single address can set both flags if both
                // bracelets hold the same MAC.
                bool first = false, second = false;
                foreach (MacAddress device in await donglePort.GetConnectedDevices())
                {
                    if (device.Equals(firstBracelet.MacAddress))
                    {
                        first = true;
                    }
                    if (device.Equals(secondBracelet.MacAddress))
                    {
                        second = true;
                    }
                }
                // Only a bracelet that still counts itself as connected but is missing from the
                // dongle list is released.
                if (!first && firstBracelet.isConnected)
                {
                    Logger.Debug("[EVENTS] FIRST DEVICE DISCONNECTED");
                    firstBracelet.Release();
                }
                if (!second && secondBracelet.isConnected)
                {
                    Logger.Debug("[EVENTS] SECOND DEVICE DISCONNECTED");
                    secondBracelet.Release();
                }
                _statusDevices.UpdateStatusDevices(firstBracelet, secondBracelet);

                // Once no bracelet remains, session and calibration flags are reset and the app is
                // told to hide the wrong-calibration notice.
                if (_statusDevices.GetNumberDeviceConnected() == 0)
                {
                    firstSession = true;
                    lastCalibrationGoneWrong = false;
                    await conn.SendMessageAsync(new ValueSet()
                    {
                        { "Command", "HideWrongCalibration" }
                    });
                }
            }
        }

        private async Task SendConfigureThimbleOutcome(bool success, ConfigParam param)
        {
            if (success)
            {
                // This blocks the current thread for 2000 ms before the configuration is read
                // back.
                Thread.Sleep(2000);
                await ReadThimbleConfigV2(param);
            }
            else
            {
                Logger.Error("[CONFIGURE THIMBLE] Error configuring thimble");
            }
            // The outcome is sent whether or not configuration succeeded, with Value set to
            // "Success" or "Fail".
            await conn.SendMessageAsync(new ValueSet()
                {
                    { "Command", "ConfigureThimbleOutcome" },
                    { "Param",param.ToString()},
                    { "Value", success? "Success":"Fail" },
                });
            // The status returns to READY even after a failure.
            _statusDevices.status = STATUS.READY;
            NotifyStatus();
        }
    }
}
