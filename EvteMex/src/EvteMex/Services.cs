using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Windows.Storage;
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
        /// not open is looked for first: it is opened by open (the BLE start passes
        /// Program.setDonglePort), as a BLE dongle, on the first serial port that answers; a port
        /// that opens but does not answer is closed again.
        /// </summary>
        public static bool Initialize(Func<string, DongleType, Task> open)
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
                    open(portName, DongleType.Ble).GetAwaiter().GetResult();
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
    /// Files of the custom textures in the local folder: the custom ZIP that the GUI named
    /// (Program.LoadCustomTextures reads it whole) and custom_texture_items.json
    /// (Program.SaveTextureItemsConfigurationToFile writes it too).
    /// </summary>
    public static class QuatelinFileManager
    {
        /// <summary>
        /// The texture list of the custom ZIP, its first .json entry as LoadCustomTextures takes
        /// it; null when it cannot be read.
        /// </summary>
        public static List<TextureJSON> DecodeCustomTextureJSON()
        {
            try
            {
                using ZipArchive archive = ZipFile.OpenRead(Path.Combine(ApplicationData.Current.LocalFolder.Path, Program._customTextFileName));
                ZipArchiveEntry entry = archive.Entries.First(e => e.FullName.EndsWith(".json", StringComparison.OrdinalIgnoreCase));
                using StreamReader reader = new StreamReader(entry.Open());
                return JsonConvert.DeserializeObject<List<TextureJSON>>(reader.ReadToEnd());
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes custom_texture_items.json in the local folder; false when it cannot.
        /// </summary>
        public static bool SaveCustomTextureItemsJSON(string serialized)
        {
            try
            {
                File.WriteAllText(Path.Combine(ApplicationData.Current.LocalFolder.Path, "custom_texture_items.json"), serialized);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
