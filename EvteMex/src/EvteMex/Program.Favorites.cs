/*
 * Reads per-thimble configuration values from the connected bracelet and reports them to the GUI.
 * It also edits the favorite-device list and starts the service that carries these messages. Reads
 * go from ReadThimbleConfigV2 to ReadThimbleConfigBytes and then to SendThimbleConfig, which
 * decodes the bytes into three floats. Favorite edits load the list through FavoriteDevicesUtils,
 * change it, save it and then send "favorites_updated". Every message goes through the shared
 * conn, which Run opens; Run then waits on Finished.
 */
using HighResTimer;
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using ZenmeTec;
using ZenmeTec.Client;

namespace EvteMex
{
    internal partial class Program
    {
        /// <summary>
        /// Reads one parameter and reports it. The first bracelet is used whenever it is connected;
        /// otherwise the second is used, even if it is not connected either.
        /// </summary>
        private async Task ReadThimbleConfigV2(ConfigParam param)
        {
            var bracelet = firstBracelet.isConnected ? firstBracelet : secondBracelet;
            // The status device is chosen by the same test as the bracelet, so a bracelet is
            // always paired with its own device flags.
            var device = firstBracelet.isConnected ? _statusDevices.firstDevice : _statusDevices.secondDevice;

            var bytes = await ReadThimbleConfigBytes(bracelet, device, param);
            await SendThimbleConfig(param, bytes);
        }

        /// <summary>
        /// Sends a parameter's value, one float per thimble, to the GUI as "ThimbleConfigRead".
        /// The status device is chosen by the same test as the bracelet that was read.
        /// </summary>
        private async Task SendThimbleConfig(ConfigParam param, byte[] bytes)
        {
            var device = firstBracelet.isConnected ? _statusDevices.firstDevice : _statusDevices.secondDevice;
            // Index 0 is the master thimble, 1 is slave 1 and 2 is slave 2, matching the
            // connection flags applied below. A parameter not listed in the switch leaves all
            // three at zero.
            var values = new float[3];

            switch (param)
            {
                case ConfigParam.SERIAL:
                    // The serial takes one byte per thimble. It becomes NaN when that thimble's
                    // EEPROM flag is false.
                    values[0] = device.isMasterEepromPresent ? bytes[0] : float.NaN;
                    values[1] = device.isSlave1EepromPresent ? bytes[1] : float.NaN;
                    values[2] = device.isSlave2EepromPresent ? bytes[2] : float.NaN;
                    break;
                case ConfigParam.GYRO_X:
                    // Each thimble has a two-byte field at offsets 0, 2 and 4, read in the
                    // machine's byte order.
                    values[0] = BitConverter.ToUInt16(bytes, 0);
                    values[1] = BitConverter.ToUInt16(bytes, 2);
                    values[2] = BitConverter.ToUInt16(bytes, 4);
                    break;
                case ConfigParam.CPU_TEMPERATURE:
                    // The cast to sbyte makes raw 0xFF read as -1 rather than 255, so temperatures
                    // below zero survive.
                    values[0] = (sbyte)bytes[0];
                    values[1] = (sbyte)bytes[1];
                    values[2] = (sbyte)bytes[2];
                    break;
                case ConfigParam.ACC_X:
                    // The raw unsigned value is scaled by 1/128. For example, a raw 256 gives 2.0
                    // and a raw 64 gives 0.5.
                    values[0] = BitConverter.ToUInt16(bytes, 0) / 128.0f;
                    values[1] = BitConverter.ToUInt16(bytes, 2) / 128.0f;
                    values[2] = BitConverter.ToUInt16(bytes, 4) / 128.0f;
                    break;
                // The parameters that ConfigureThimble writes, read back in the encodings it
                // writes: a byte, an Int16, a signed byte and a UInt16 per thimble.
                case ConfigParam.HW_REV:
                    values[0] = bytes[0];
                    values[1] = bytes[1];
                    values[2] = bytes[2];
                    break;
                case ConfigParam.SERVO_POSITION:
                    values[0] = BitConverter.ToInt16(bytes, 0);
                    values[1] = BitConverter.ToInt16(bytes, 2);
                    values[2] = BitConverter.ToInt16(bytes, 4);
                    break;
                case ConfigParam.PTP:
                    values[0] = (sbyte)bytes[0];
                    values[1] = (sbyte)bytes[1];
                    values[2] = (sbyte)bytes[2];
                    break;
                case ConfigParam.XTCR:
                    values[0] = BitConverter.ToUInt16(bytes, 0);
                    values[1] = BitConverter.ToUInt16(bytes, 2);
                    values[2] = BitConverter.ToUInt16(bytes, 4);
                    break;
            }


            // The connection mask runs after decoding. A thimble that is not connected reports NaN
            // whatever its bytes or EEPROM flag say.
            values[0] = device.isMasterConnected ? values[0] : float.NaN;
            values[1] = device.isSlave1Connected ? values[1] : float.NaN;
            values[2] = device.isSlave2Connected ? values[2] : float.NaN;

            await conn.SendMessageAsync(new ValueSet {
                { "Command", "ThimbleConfigRead" },
                { "Param", param.ToString() },
                { "Values", values }
            });
        }

        /// <summary>
        /// Matches the stored MacAddress exactly against address.ToString(), so letter case
        /// matters. "favorites_updated" is sent only when an entry was removed. The GUI gets an
        /// "OK" reply in both branches, so it also gets one when the address was not in the list.
        /// </summary>
        private async static Task DeleteFromFavorites(MacAddress address, int deviceNr)
        {
            var devices = await FavoriteDevicesUtils.Load();
            var toRemove = devices.FirstOrDefault(d => d.MacAddress == address.ToString());
            if (toRemove != null)
            {
                devices.Remove(toRemove);
                await FavoriteDevicesUtils.Save(devices);
                await conn.SendMessageAsync(new ValueSet {
                    { "Command", "favorites_updated" }
                });
                // Any deviceNr other than 1 is reported as "Removed Second".
                if (deviceNr == 1)
                {
                    conn.SendMessageAsync(new ValueSet {
                        { "Command", "favorites" },
                        { "Value", "OK" },
                        { "Description", "Removed First" }
                    });
                }
                else
                {
                    conn.SendMessageAsync(new ValueSet {
                        { "Command", "favorites" },
                        { "Value", "OK" },
                        { "Description", "Removed Second" }
                    });
                }
            }
            else
            {
                if (deviceNr == 1)
                {
                    conn.SendMessageAsync(new ValueSet {
                        { "Command", "favorites" },
                        { "Value", "OK" },
                        { "Description", "Removed First" }
                    });
                }
                else
                {
                    conn.SendMessageAsync(new ValueSet {
                        { "Command", "favorites" },
                        { "Value", "OK" },
                        { "Description", "Removed Second" }
                    });
                }
            }
        }

        /// <summary>
        /// The MAC string is compared exactly, with no case folding. Unlike DeleteFromFavorites, a
        /// missing entry is answered with an "Error" reply instead of "OK".
        /// </summary>
        internal async static Task DeleteFromFavoritesV2(string MAC_address)
        {
            Logger.Debug("Should remove " + MAC_address);
            var devices = await FavoriteDevicesUtils.Load();
            var toRemove = devices.FirstOrDefault(d => d.MacAddress == MAC_address);
            if (toRemove != null)
            {
                devices.Remove(toRemove);
                await FavoriteDevicesUtils.Save(devices);
                await conn.SendMessageAsync(new ValueSet {
                    { "Command", "favorites_updated" }
                });
            }
            else
                conn.SendMessageAsync(new ValueSet {
                    { "Command", "favorites" },
                    { "Value", "Error" },
                    { "Description", "Device not found in favorites" }
                });
        }

        /// <summary>
        /// Starts the command server and the log thread and creates both timers. It then opens the
        /// app service connection and blocks until Finished completes. Any exception is logged by
        /// its message only and ends Run.
        /// </summary>
        private async Task Run()
        {
            try
            {
                CommandServer = new CommandServer();
                CommandServer.OnMessageReceived += ProcessClientMessages;
                // The two server events toggle the ServerError flag in the shared status, so a
                // restart after an error clears it.
                CommandServer.OnServerError += () => { _statusDevices.ServerError = true; };
                CommandServer.OnServerStarted += () => { _statusDevices.ServerError = false; };
                CommandServer.Run();
                Logger.StartLogThread();

                // The timers are only created and subscribed here; Run does not start them.
                _sendActuationsTimer = new HighResolutionTimer(_timer_Interval);
                _sendActuationsTimer.Elapsed += Timer_Elapsed_SendActuationsToDongle;
                _sendTrackingTimer = new HighResolutionTimer(_timer_Interval_Wired);
                _sendTrackingTimer.Elapsed += Timer_Elapsed_SendTrackingToClient;

                Logger.Verbose("Launching service...");
                conn = new AppServiceConnection
                {
                    PackageFamilyName = Package.Current.Id.FamilyName,
                    AppServiceName = "InProcessAppService"
                };
                Logger.Verbose("Connecting to " + Package.Current.Id.FamilyName + ".InProcessAppService...");
                // Both handlers are attached to RequestReceived, so each incoming request reaches
                // both of them.
                conn.RequestReceived += Conn_RequestReceived;
                conn.RequestReceived += OnRequestReceived;
                conn.ServiceClosed += Conn_ServiceClosed;

                // Status snapshots are taken before the connection opens, so they exist before any
                // request can arrive.
                _lastMiddlewareStatus = MiddlewareStatusMessage.FromStatusDevices(_statusDevices);
                _lastDevicesStatus = DevicesStatusMessage.FromStatus(_statusDevices);

                await conn.OpenAsync();
                // Run stays suspended here until Finished is completed, and only then logs that it
                // is closing.
                await Finished.Task;
                Logger.Verbose("Closing...");
            }
            catch (Exception e)
            {
                Logger.Error("Exception " + e.Message);
            }
        }

        /// <summary>
        /// Matches MAC addresses without regard to case and updates every matching entry. The list
        /// is saved and "favorites_updated" is sent even when no entry matched.
        /// </summary>
        internal static async Task SetDeviceNameV2(string macAddress, string name, bool autoconnect, ZenmeTec.HAND_SIDE handSide)
        {
            // 1- SAVE PROP IN JSON FILE
            var devices = await FavoriteDevicesUtils.Load();
            foreach (var d in devices)
            {
                if (d.MacAddress.ToLower() == macAddress.ToLower())
                {
                    d.Tag = name;
                    d.Autoconnect = autoconnect;
                    d.HandSide = handSide;
                }
            }
            await FavoriteDevicesUtils.Save(devices);
            await conn.SendMessageAsync(new ValueSet {
                { "Command", "favorites_updated" }
            });
        }
    }
}
