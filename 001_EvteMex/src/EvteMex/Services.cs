using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZenmeTec;

namespace EvteMex
{
    /// <summary>
    /// Start of the wireless (BLE) dongle path.
    /// </summary>
    public static class ClientBlePlugin
    {
        public static bool Initializez()
        {
            throw new NotImplementedException("[wired]");
        }
    }

    /// <summary>
    /// Favourite devices, keyed by MAC address.
    /// </summary>
    public static class FavoriteDevices
    {
        public static Task<bool> RemoveFavoriteDevice(string macAddress)
        {
            throw new NotImplementedException("[connect]");
        }

        public static Task<bool> SaveNewFavoriteDevice(string macAddress, string name, bool autoconnect, HAND_SIDE handSide)
        {
            throw new NotImplementedException("[connect]");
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
