using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
#if MOCK
using EvteMex.Mock;
#else
using System.IO.Ports;
#endif
using ZenmeTec;

namespace EvteMex
{
    /// <summary>
    /// Start of the wireless (BLE) dongle path.
    /// </summary>
    public static class ClientBlePlugin
    {
        /// <summary>
        /// True when Program's dongle is open and answered the firmware request. A dongle that is
        /// not open is looked for first: it is opened, as a BLE dongle, on the first serial port
        /// that answers; a port that opens but does not answer is closed again.
        /// </summary>
        public static bool Initializez()
        {
            Dongle dongle = Program.donglePort;
            foreach (string portName in SerialPort.GetPortNames())
            {
                if (dongle.IsOpen)
                {
                    break;
                }
                try
                {
                    dongle.Open(portName, DongleType.Ble).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    Logger.Debug($"No dongle on {portName}: {ex.Message}");
                    dongle.Close();
                }
            }
            return dongle.IsOpen && !string.IsNullOrEmpty(dongle.FirmwareVersion);
        }
    }

    /// <summary>
    /// Favourite devices, keyed by MAC address.
    /// </summary>
    public static class FavoriteDevices
    {
        /// <summary>
        /// Removes the favourite through Program.DeleteFromFavoritesV2; false when the file held
        /// no entry for this MAC address.
        /// </summary>
        public static async Task<bool> RemoveFavoriteDevice(string macAddress)
        {
            bool found = (await FavoriteDevicesUtils.Load()).Any(d => d.MacAddress == macAddress);
            await Program.DeleteFromFavoritesV2(macAddress);
            return found;
        }

        /// <summary>
        /// Adds a favourite for a MAC address not yet in the file, its name, autoconnection and
        /// side set by Program.SetDeviceNameV2; false for a MAC address already there.
        /// </summary>
        public static async Task<bool> SaveNewFavoriteDevice(string macAddress, string name, bool autoconnect, HAND_SIDE handSide)
        {
            if (await Program.CheckMacAddressAlreadyExists(macAddress))
            {
                return false;
            }
            List<DeviceData> devices = await FavoriteDevicesUtils.Load();
            devices.Add(new DeviceData { MacAddress = macAddress });
            await FavoriteDevicesUtils.Save(devices);
            await Program.SetDeviceNameV2(macAddress, name, autoconnect, handSide);
            return true;
        }
    }

    /// <summary>
    /// Files of the custom textures.
    /// </summary>
    public static class QuatelinFileManager
    {
        public static List<TextureJSON> DecodeCustomTextureJSON()
        {
            throw new NotImplementedException("[textures]");
        }

        public static bool SaveCustomTextureItemsJSON(string serialized)
        {
            throw new NotImplementedException("[textures]");
        }
    }

    /// <summary>
    /// Nine-axis functionality of a device.
    /// </summary>
    public static class NineAxisAcquisition
    {
        public static Task getNineEulerOnlyProductID()
        {
            throw new NotImplementedException("[thimble]");
        }

        public static Task getNineEulerAngleOnly()
        {
            throw new NotImplementedException("[thimble]");
        }
    }
}
