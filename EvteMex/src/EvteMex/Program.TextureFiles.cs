/*
 * Loads texture data for the program: built-in textures from the package's Assets\Textures folder,
 * custom textures from a ZIP archive in the app's local folder, and custom texture item lists from
 * a local JSON file. Each texture loader first resets its shared list and dictionary fields. It
 * then reads a JSON index of TextureJSON entries and maps each entry to the text content of the
 * file it names. Failures are reported to the GUI with InformGUI("ErrorReadingFiles") and
 * signalled by a false result. A separate step checks a bracelet's IMU sample rate after it was
 * set and sets it again when the check fails, counting the attempts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Windows.ApplicationModel;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.Storage.Streams;
using ZenmeTec;
using System.Collections.Generic;
using static EvteMex.TextureUtils;
using System.Collections.Concurrent;

using System.IO.Compression;

using System.Drawing.Imaging;



namespace EvteMex
{
    internal partial class Program
    {
        /// <summary>
        /// Reads custom textures from the local ZIP. A missing index or a missing texture entry is
        /// logged and reported to the GUI but still returns true; only an exception returns false.
        /// </summary>
        private async Task<bool> LoadCustomTextures()
        {
            try
            {
                // Both collections are replaced before reading, so an exception partway through
                // leaves them partially filled rather than holding data from an earlier call.
                jsonCustomInfo = new List<TextureJSON>();
                textureCustomInfos = new Dictionary<TextureJSON, string>();

                // Accedi al file ZIP
                var zipFile = await ApplicationData.Current.LocalFolder.GetFileAsync(_customTextFileName);
                using (var zipStream = await zipFile.OpenStreamForReadAsync())
                using (var archive = new ZipArchive(zipStream.AsRandomAccessStream().AsStream(), ZipArchiveMode.Read))
                {
                    // The first entry whose name ends in .json (any case, in any folder of the
                    // archive) is taken as the index.
                    var jsonEntry = archive.Entries.FirstOrDefault(entry => entry.FullName.EndsWith(".json", StringComparison.OrdinalIgnoreCase));
                    if (jsonEntry != null)
                    {
                        //leggo il file json_info e lo converto in lista
                        using (var jsonStream = jsonEntry.Open())
                        using (var reader = new StreamReader(jsonStream))
                        {
                            var jsonContent = await reader.ReadToEndAsync();
                            jsonCustomInfo = JsonConvert.DeserializeObject<List<TextureJSON>>(jsonContent);
                            foreach (TextureJSON textureCustomInfo in jsonCustomInfo)
                            {
                                // GetEntry matches the entry's full path inside the archive, so
                                // fileName must include any folder path used in the ZIP.
                                var entry = archive.GetEntry(textureCustomInfo.fileName);
                                if (entry != null)
                                {
                                    using (var textStream = entry.Open())
                                    using (var textreader = new StreamReader(textStream))
                                    {
                                        var textContent = await textreader.ReadToEndAsync();
                                        // If two index entries are equal as dictionary keys, Add
                                        // throws, which lands in the catch below and returns
                                        // false.
                                        textureCustomInfos.Add(textureCustomInfo, textContent);
                                    }
                                }
                                else
                                {
                                    InformGUI("ErrorReadingFiles");
                                    Logger.Debug("Text file not found: " + textureCustomInfo.fileName);
                                }
                            }
                        }
                    }
                    else
                    {
                        Logger.Debug("JSON file not found: custom_textures.json");
                        InformGUI("ErrorReadingFiles");
                    }
                }
                return true;
            }
            catch (Exception)
            {
                InformGUI("ErrorReadingFiles");
                return false;
            }
        }


        /// <summary>
        /// Reads the built-in textures shipped with the package; unlike the custom loader, any
        /// missing file aborts the whole load.
        /// </summary>
        private async Task<bool> LoadTextures()
        {
            try
            {
                textureInfos = new Dictionary<TextureJSON, string>();
                jsonInfo = new List<TextureJSON>();


                var localfolder = await StorageFolder.GetFolderFromPathAsync(Windows.ApplicationModel.Package.Current.InstalledLocation.Path + "\\Assets");
                var texturesFolder = await localfolder.GetFolderAsync("Textures");




                //leggo il file json_info e lo converto in lista
                var jsonFile = await texturesFolder.GetFileAsync("texture_info.json");
                var jsonContent = await FileIO.ReadTextAsync(jsonFile);
                jsonInfo = JsonConvert.DeserializeObject<List<TextureJSON>>(jsonContent);

                // Path.GetFileName strips the directory, so CheckJson receives bare .txt file
                // names to compare with the index.
                var fileNames = Directory.GetFiles(texturesFolder.Path, "*.txt").Select(Path.GetFileName).ToArray();
                // A false result stops loading before any texture file is read, leaving
                // textureInfos empty.
                if (!CheckJson(jsonInfo, fileNames))
                {
                    InformGUI("ErrorReadingFiles");
                    return false;
                }

                foreach (TextureJSON textureInfo in jsonInfo)
                {
                    // GetFileAsync throws when the named file is absent; the catch then reports
                    // the error and returns false.
                    var file = await texturesFolder.GetFileAsync(textureInfo.fileName);
                    var textContent = await FileIO.ReadTextAsync(file);
                    textureInfos.Add(textureInfo, textContent);
                }


                return true;

            }
            catch (Exception)
            {
                InformGUI("ErrorReadingFiles");
                return false;
            }
        }


        /// <summary>
        /// Returns a map from string keys to lists of TextureItem stored in
        /// custom_texture_items.json in the local folder, creating that file empty on first use.
        /// </summary>
        private static async Task<Dictionary<string,List<TextureItem>>> LoadCustomTextureItems()
        {

            Dictionary<string, List<TextureItem>> textureItems = new Dictionary<string, List<TextureItem>>();

            try
            {
                // Define the file path for custom_texture_items.json
                string localIdFilePath = System.IO.Path.Combine(Windows.Storage.ApplicationData.Current.LocalFolder.Path, "custom_texture_items.json");
                StorageFile localItemIdFile;




                // Only FileNotFoundException is handled here; any other failure falls through to
                // the outer catch.
                try
                {
                    // Try to get the custom_texture_items.json from the local directory
                    localItemIdFile = await Windows.Storage.StorageFile.GetFileFromPathAsync(localIdFilePath);

                }
                catch (FileNotFoundException)
                {
                    // If the file doesn't exist, create an empty one in the local folder
                    await Windows.Storage.ApplicationData.Current.LocalFolder.CreateFileAsync("custom_texture_items.json");

                    // Retrieve the newly created file from the local folder
                    localItemIdFile = await Windows.Storage.StorageFile.GetFileFromPathAsync(localIdFilePath);
                }

                // Read the JSON file content
                string json = await Windows.Storage.FileIO.ReadTextAsync(localItemIdFile);


                // For the freshly created empty file, DeserializeObject yields null rather than an
                // empty dictionary, so callers can receive null.
                textureItems = JsonConvert.DeserializeObject<Dictionary<String, List<TextureItem>>>(json);
                return textureItems;

            }
            catch (Exception)
            {
                // Malformed JSON or any storage error yields an empty dictionary, so this method
                // never throws to its caller.
                textureItems = new Dictionary<String, List<TextureItem>>();
                return textureItems;
            }
        }

        /// <summary>
        /// Reads back the sample rate for the bracelet; on a valid reading it records it and
        /// notifies the connected app, otherwise it sets the rate again.
        /// </summary>
        private static async Task RetrySetImuSampleRate(Bracelet bracelet, int count)
        {
            var check = await donglePort.ReadParamImuSampleRate(bracelet.DeviceID, count);
            // Thread.Sleep blocks the calling thread for 100 ms instead of yielding as an awaited
            // delay would.
            Thread.Sleep(100);

            // The reading is a nullable value; it counts only when present and its Integrity flag
            // is set.
            if(check != null && check.Value.Integrity)
            {
                // A successful check resets the shared retry counter and stores the master's rate
                // on the bracelet; the two slave rates are only logged.
                imuSampleRateRetries = 0;
                bracelet.ImuSampleRate = check.Value.Master;
                Logger.Debug(string.Format("Master IMU Sample Rate: {0} Hz", check.Value.Master));
                Logger.Debug(string.Format("Slave1 IMU Sample Rate: {0} Hz", check.Value.Slave1));
                Logger.Debug(string.Format("Slave2 IMU Sample Rate: {0} Hz", check.Value.Slave2));
                await conn.SendMessageAsync(new ValueSet() { { "Command", "ImuSampleRateSelection" }, { "Value", "OK" }, { "Description", "Imu sample Rate check passed!" } });
                return;
            }
            else
            {
                await SetImuSampleRate(bracelet, count);
                // The counter is incremented only after the awaited SetImuSampleRate call returns.
                imuSampleRateRetries++;
            }

        }
    }
}
