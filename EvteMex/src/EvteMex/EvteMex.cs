/*
 * Holds a record of accelerometer and gyroscope offsets tied to a MAC address, and stores the
 * favorite devices list as JSON. FavoriteDevicesUtils reads and writes one file, favorites.json,
 * in the app's local data folder. Load returns an empty list when the file or its content is
 * absent, and Save creates the file on first use and then overwrites it whole.
 */
using System;
using System.Collections.Generic;
using HighResTimer;
using System.Threading.Tasks;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZenmeTec;
using System.Numerics;
using Windows.Storage;
using System.Runtime.CompilerServices;

namespace EvteMex
{
    /// <summary>
    /// Groups x, y and z offsets of accelerometer and gyroscope for a master and three slave units,
    /// 24 floats in all, along with their MAC address.
    /// </summary>
    public class DeviceOffsetsJSON
    {
        /// <summary>
        /// Every construction goes through the single constructor, which assigns this field, so
        /// this default never survives on a built object.
        /// </summary>
        public String MacAddress = "AA:BB:CC:CC";
        public float master_accl_x;
        public float master_accl_y;
        public float master_accl_z;
        public float master_gyro_x;
        public float master_gyro_y;
        public float master_gyro_z;
        public float slave1_accl_x;
        public float slave1_accl_y;
        public float slave1_accl_z;
        public float slave1_gyro_x;
        public float slave1_gyro_y;
        public float slave1_gyro_z;
        public float slave2_accl_x;
        public float slave2_accl_y;
        public float slave2_accl_z;
        public float slave2_gyro_x;
        public float slave2_gyro_y;
        public float slave2_gyro_z;
        public float slave3_accl_x;
        public float slave3_accl_y;
        public float slave3_accl_z;
        public float slave3_gyro_x;
        public float slave3_gyro_y;
        public float slave3_gyro_z;

        /// <summary>
        /// With no parameterless constructor, Json.NET deserializing this type has to use this one,
        /// matching parameter names to JSON properties.
        /// </summary>
        public DeviceOffsetsJSON(string MacAddress, float master_accl_x, float master_accl_y, float master_accl_z, float master_gyro_x, float master_gyro_y, float master_gyro_z, float slave1_accl_x, float slave1_accl_y, float slave1_accl_z, float slave1_gyro_x, float slave1_gyro_y, float slave1_gyro_z, float slave2_accl_x, float slave2_accl_y, float slave2_accl_z, float slave2_gyro_x, float slave2_gyro_y, float slave2_gyro_z, float slave3_accl_x, float slave3_accl_y, float slave3_accl_z, float slave3_gyro_x, float slave3_gyro_y, float slave3_gyro_z)
        {
            // Each argument is copied one-to-one into the field of the same name, with no range or
            // null checks.
            this.MacAddress = MacAddress; 
            this.master_accl_x = master_accl_x; 
            this.master_accl_y = master_accl_y; 
            this.master_accl_z = master_accl_z; 
            this.master_gyro_x = master_gyro_x; 
            this.master_gyro_y = master_gyro_y; 
            this.master_gyro_z = master_gyro_z; 
            this.slave1_accl_x = slave1_accl_x; 
            this.slave1_accl_y = slave1_accl_y; 
            this.slave1_accl_z = slave1_accl_z; 
            this.slave1_gyro_x = slave1_gyro_x; 
            this.slave1_gyro_y = slave1_gyro_y; 
            this.slave1_gyro_z = slave1_gyro_z; 
            this.slave2_accl_x = slave2_accl_x; 
            this.slave2_accl_y = slave2_accl_y; 
            this.slave2_accl_z = slave2_accl_z; 
            this.slave2_gyro_x = slave2_gyro_x; 
            this.slave2_gyro_y = slave2_gyro_y; 
            this.slave2_gyro_z = slave2_gyro_z; 
            this.slave3_accl_x = slave3_accl_x; 
            this.slave3_accl_y = slave3_accl_y; 
            this.slave3_accl_z = slave3_accl_z; 
            this.slave3_gyro_x = slave3_gyro_x; 
            this.slave3_gyro_y = slave3_gyro_y; 
            this.slave3_gyro_z = slave3_gyro_z; 
        }
    }

    public class FavoriteDevicesUtils
    {
        public static async Task<List<DeviceData>> Load()
        {
            try
            {
                // GetFileFromPathAsync throws FileNotFoundException for a missing file, which the
                // catch below treats as no favorites yet.
                StorageFile file = await StorageFile.GetFileFromPathAsync(System.IO.Path.Combine(ApplicationData.Current.LocalFolder.Path, "favorites.json"));
                string contents = await Windows.Storage.FileIO.ReadTextAsync(file);
                // A file holding just "null" deserializes to null and is mapped to an empty list;
                // malformed JSON throws to the caller.
                return JsonConvert.DeserializeObject<List<DeviceData>>(contents) ?? new List<DeviceData>();
            }
            catch (FileNotFoundException)
            {
                return new List<DeviceData>();
            }
        }

        public static async Task Save(List<DeviceData> devices)
        {
            string path = System.IO.Path.Combine(ApplicationData.Current.LocalFolder.Path, "favorites.json");
            StorageFile file;
            try
            {
                file = await StorageFile.GetFileFromPathAsync(path);
            }
            catch (FileNotFoundException)
            {
                await ApplicationData.Current.LocalFolder.CreateFileAsync("favorites.json");
                // After creating the file it is looked up again by path, so file is set the same
                // way in both branches.
                file = await StorageFile.GetFileFromPathAsync(path);
            }
            string content = JsonConvert.SerializeObject(devices);
            // WriteTextAsync replaces the whole content; a null list serializes to "null", which
            // Load then reads back as an empty list.
            await Windows.Storage.FileIO.WriteTextAsync(file, content);
        }
    }
}
