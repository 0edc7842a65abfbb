/*
 * Runs the texture jobs against the simulated dongle: it reads the tactile library kept beside the
 * test binaries, builds custom-texture ZIPs in the run's LocalState folder, uploads them, answers
 * the warnings given before an overwrite or a clear, and lists the textures a device's map holds.
 * Connected opens the dongle and connects a device. WriteCustomTextures writes a ZIP and passes
 * its name to the program. WaitForStatus and UploadInfo read the GUI status and the upload
 * progress. The last three tests call TextureUtils directly to check the 25-byte map, whose 200
 * bits stand for texture ids 0 to 199.
 */
using System.IO.Compression;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static EvteMex.Tests.ProgramRun;

namespace EvteMex.Tests
{
    /// <summary>
    /// The texture jobs through the program on the simulated dongle: the tactile library beside
    /// the program (output.json), custom textures from a ZIP in the local folder, texture memory
    /// and the texture folder in the file explorer; then the texture-map rules they rest on.
    /// </summary>
    public class TextureJobsTests
    {
        /// <summary>
        /// The reply's Info field is itself a JSON string, so UploadInfo parses twice.
        /// </summary>
        const string AskForTextureUpdate = "{\"Command\":\"AskForTextureUpdate\"}";

        /// <summary>
        /// Only the start of the Description has to match, so a status carrying more text still
        /// counts; the 30-second wait leaves time for an upload to finish.
        /// </summary>
        static void WaitForStatus(ProgramRun run, string status) =>
            run.WaitFor(l => l.StartsWith("@GUI message {\"Command\":\"Status\",\"Description\":\"" + status), 30000);

        /// <summary>The upload information of an AskForTextureUpdate reply.</summary>
        static JObject UploadInfo(ProgramRun run) => JObject.Parse((string)JObject.Parse(run.Reply(AskForTextureUpdate))["Info"]);

        /// <summary>The textures that the device's map holds, with their names.</summary>
        static string TextureItems(ProgramRun run, string mac = "00:00:00:00:00:00")
        {
            // The default MAC is the one of the device that Connected connects.
            run.Send("{\"Command\":\"AskForUploadedTextureItems\",\"Value\":\"" + mac + "\"}");
            // The Description carries the list as a JSON string of Id and Name pairs.
            return (string)JObject.Parse(run.Message("TextureItemsReady"))["Description"];
        }

        /// <summary>The dongle open and the first device connected.</summary>
        static ProgramRun Connected(Action<string> prepare = null)
        {
            // prepare receives the run's data folder before the program starts, so a test can put
            // saved files in place first.
            var run = new ProgramRun(prepare);
            run.Reply(OpenDongle);
            run.Reply("{\"Command\":\"ConnectDevice\",\"DeviceToConnect\":[0,0,0,0,0,0]}");
            // This message marks the connection as done, so later requests find a connected
            // device.
            run.Message("ImuSampleRateSelection");
            return run;
        }

        /// <summary>A custom set as the GUI leaves it in the local folder: a ZIP with the texture list and one file a texture.</summary>
        static void WriteCustomTextures(ProgramRun run, string zipName, int id, string name)
        {
            // CreateDirectory returns the existing folder if it is already there.
            string folder = Directory.CreateDirectory(Path.Combine(run.DataFolder, "LocalState")).FullName;
            using var zip = ZipFile.Open(Path.Combine(folder, zipName), ZipArchiveMode.Create);
            // The property names of the anonymous object become the JSON keys of the one-entry
            // texture list.
            var list = new[] { new { name, fileName = "textures/" + name + ".txt", id, loopable = 1, version = "1.0", description = "" } };
            using (var writer = new StreamWriter(zip.CreateEntry("textures/custom_textures.json").Open()))
                writer.Write(JsonConvert.SerializeObject(list));
            using (var writer = new StreamWriter(zip.CreateEntry("textures/" + name + ".txt").Open()))
                writer.Write("10,60,110,160,210,160,110,60");
            // The program is told the ZIP's name only through this request.
            run.Reply("{\"Command\":\"PropagateFileNameToProgram\",\"Description\":\"" + zipName + "\"}");
        }

        [Fact]
        public void UploadsTheTactileLibraryWithProgressAndStopsOnRequest()
        {
            using var run = Connected();
            run.Send(Gui("ReadTexturesFromLocalFile"));
            // Reading progress after the upload has started means the Info describes the first
            // texture.
            run.WaitFor(l => l.Contains("[RES]     StartTextureUpload"));
            JObject progress = UploadInfo(run);
            // The library shipped beside the program holds two textures, Smooth and Rough, with
            // ids 0 and 1.
            Assert.Equal(2, (int)progress["TotalNumberOfTextures"]);
            Assert.Equal("Smooth", (string)progress["CurrentName"]);
            WaitForStatus(run, "IDLE");
            Assert.DoesNotContain("\"Success\":false", UploadInfo(run).ToString(Formatting.None));
            Assert.Equal(100, (int)UploadInfo(run)["alreadyUploadedPerc"]);
            Assert.Equal("[{\"Id\":0,\"Name\":\"Smooth\"},{\"Id\":1,\"Name\":\"Rough\"}]", TextureItems(run));

            // LoadTextures starts a new upload, which StopUploadTextureProcess interrupts;
            // afterwards no texture may be reported as a success.
            Assert.Equal(Ok, run.Reply("{\"Command\":\"LoadTextures\",\"Value\":true}"));
            WaitForStatus(run, "texture_upload_screen");
            Assert.Equal(Ok, run.Reply("{\"Command\":\"StopUploadTextureProcess\",\"Value\":true}"));
            WaitForStatus(run, "IDLE");
            Assert.DoesNotContain("\"Success\":true", UploadInfo(run).ToString(Formatting.None));
            Assert.Equal(Ok, run.Reply("{\"Command\":\"FinishTextureStatus\"}"));
        }

        [Fact]
        public void ABadTactileLibraryFileEndsInErrorReadingFiles()
        {
            // The shared library file is overwritten in place, and the finally block puts the
            // shipped text back for the other tests.
            string library = Path.Combine(AppContext.BaseDirectory, "output.json");
            string shipped = File.ReadAllText(library);
            try
            {
                // Texture ids go from 0 to 199.
                File.WriteAllText(library, "[{\"name\":\"Far\",\"fileName\":\"far.txt\",\"id\":200,\"loopable\":1,\"text\":\"1,2\"}]");
                using var run = new ProgramRun();
                run.Send(Gui("ReadTexturesFromLocalFile"));
                Assert.Contains("ErrorReadingFiles", run.Message("TextureError"));
                WaitForStatus(run, "IDLE");

                // The Try variant reports the same error.
                run.Send(Gui("TryReadTexturesFromLocalFile"));
                Assert.Contains("ErrorReadingFiles", run.Message("TextureError"));
            }
            finally
            {
                File.WriteAllText(library, shipped);
            }
        }

        [Fact]
        public void UploadsCustomTexturesAfterTheOverwriteWarningAndListsThem()
        {
            // A name saved by an earlier run.
            using var run = Connected(folder => File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "LocalState")).FullName, "custom_texture_items.json"), "{\"01:01:01:01:01:01\":[{\"Id\":3,\"Name\":\"Kept\"}]}"));
            WriteCustomTextures(run, "custom.zip", 10, "Wave");
            run.Send(Gui("LoadTextureMap"));
            WaitForStatus(run, "texture_upload_screen");
            WaitForStatus(run, "IDLE");

            // Slot 10 is taken now: the GUI is warned, and a cancel ends the flow.
            run.Send(Gui("LoadTextureMap"));
            run.Message("ShowTextUploadWarningWindow");
            run.Send(Gui("ClearTexturesWarningCancel"));
            WaitForStatus(run, "Error");
            WaitForStatus(run, "IDLE");

            // This time the overwrite is accepted, and the list then holds Wave in slot 10.
            run.Send(Gui("LoadTextureMap"));
            run.Message("ShowTextUploadWarningWindow");
            Assert.Equal(Ok, run.Reply("{\"Command\":\"OverwritingAccepted\"}"));
            WaitForStatus(run, "IDLE");
            Assert.Equal("[{\"Id\":10,\"Name\":\"Wave\"}]", TextureItems(run));
            Assert.Contains("\"00:00:00:00:00:00\":[{\"Id\":10,\"Name\":\"Wave\"}]", File.ReadAllText(Path.Combine(run.DataFolder, "LocalState", "custom_texture_items.json")));
            Assert.Contains("\"01:01:01:01:01:01\":[{\"Id\":3,\"Name\":\"Kept\"}]", File.ReadAllText(Path.Combine(run.DataFolder, "LocalState", "custom_texture_items.json")));

            // The second device's memory is empty: its items, not the first device's.
            run.Reply("{\"Command\":\"ConnectDevice\",\"DeviceToConnect\":[1,1,1,1,1,1]}");
            run.Message("ImuSampleRateSelection");
            // The file still holds the name Kept for this MAC, yet the list is empty, because
            // names are listed for the ids set in the device's memory.
            Assert.Equal("[]", TextureItems(run, "01:01:01:01:01:01"));
        }

        [Fact]
        public void CustomTexturesThatReuseALibraryIdAreRefused()
        {
            using var run = new ProgramRun();
            // Id 1 belongs to Rough in the library, so the set is refused without any device being
            // connected.
            WriteCustomTextures(run, "clash.zip", 1, "Clash");
            run.Send(Gui("LoadTextureMap"));
            Assert.Contains("TextureIntegrityError", run.Message("TextureError"));
            WaitForStatus(run, "IDLE");
        }

        [Fact]
        public void ChecksSingleTextureMemoryUploadsAndClearsIt()
        {
            using var run = Connected();
            WriteCustomTextures(run, "single.zip", 20, "Drop");
            // Slot 20 is free, so the texture uploads without a warning.
            run.Send(Gui("CheckSingleTextureMemoryLeft"));
            WaitForStatus(run, "texture_upload_screen");
            WaitForStatus(run, "IDLE");
            Assert.Equal("[{\"Id\":20,\"Name\":\"Drop\"}]", TextureItems(run));

            // Drop is now in slot 20, so each check warns first; the cancel leaves it as it is,
            // and the continue uploads it again.
            run.Send(Gui("CheckSingleTextureMemory"));
            run.Message("ShowTextUploadWarningWindow");
            run.Send(Gui("ClearTexturesWarningCancelSingle"));
            WaitForStatus(run, "IDLE");
            run.Send(Gui("CheckSingleTextureMemory"));
            run.Message("ShowTextUploadWarningWindow");
            run.Send(Gui("ClearTexturesWarningContinueSingle"));
            WaitForStatus(run, "IDLE");
            // A single upload counts just the one texture.
            Assert.Equal(1, (int)UploadInfo(run)["TotalNumberOfTextures"]);

            // Textures in memory: the GUI is warned before they are cleared.
            run.Send(Gui("ClearTexture"));
            run.Message("ShowTextUploadWarningWindow");
            run.Send(Gui("ClearTexturesWarningContinue"));
            // This device answer marks the end of the clearing, after which the map lists nothing.
            run.WaitFor(l => l.Contains("[RES]     SetConfigParamText"));
            Assert.Equal("[]", TextureItems(run));
        }

        [Fact]
        public void OpensTheTextureFolderInTheFileExplorer()
        {
            using var run = new ProgramRun();
            File.WriteAllText(Path.Combine(run.DataFolder, "wave.txt"), "1,2,3");
            run.Send("{\"password\":\"" + ProgramRun.Password + "\",\"command\":\"OPEN_SYSTEM_EXPLORER\",\"TEXTURE_EXPLORER_PATH\":\"" + run.DataFolder + "\"}");
            // The run is expected to log the explorer call with the path, then the file names in
            // that folder.
            run.WaitFor(l => l == "explorer.exe: " + run.DataFolder);
            run.WaitFor(l => l == "wave.txt");
        }

        /// <summary>Texture id k is bit 7 - k % 8 of byte k / 8 of the device's 25-byte map.</summary>
        [Fact]
        public void TextureIdsMapToTheBitsOfTheDevicesMapBothWays()
        {
            byte[] map = new byte[25];
            // Byte 0, bit 7 gives id 0; byte 1, bit 5 gives 8 + (7 - 5) = 10; byte 24, bit 0 gives
            // 192 + 7 = 199.
            map[0] = 0x80;
            map[1] = 0x20;
            map[24] = 0x01;
            int[] bits = TextureUtils.BuildBitTextureMap(map);
            Assert.Equal(new[] { 0, 10, 199 }, TextureUtils.GetIndicesSetToOne(bits));
            // Building the bytes back from the bits must give the same 25 bytes.
            Assert.Equal(map, TextureUtils.BuildByteTextureMaps(bits));
        }

        [Fact]
        public void AnErasedMapFreesOnlyTheSlotsOfTheTexturesToUpload()
        {
            byte[] map = new byte[25];
            // Bits 7, 6 and 5 of byte 0 stand for ids 0, 1 and 2; erasing for Rough (id 1) leaves
            // 0 and 2.
            map[0] = 0xE0;
            var toUpload = new List<TextureJSON> { new TextureJSON("Rough", "rough.txt", 1, 1, "1.0", "") };
            Assert.Equal(new[] { 0, 2 }, TextureUtils.GetIndicesSetToOne(TextureUtils.BuildBitTextureMap(TextureUtils.GetErasedTextureMap(map, toUpload))));
        }

        /// <summary>As after a failed upload: the map read from the device reply (device id and param id first) loses the texture's bit only.</summary>
        [Fact]
        public void AFailedTexturesBitIsClearedAndTheOthersKept()
        {
            byte[] reply = new byte[27];
            reply[3] = 0x60;
            // Skipping the two leading bytes leaves the 25-byte map, whose byte 1, bits 6 and 5,
            // stand for ids 9 and 10.
            int[] bits = TextureUtils.BuildBitTextureMap(reply.Skip(2).ToArray());
            Assert.True(TextureUtils.IsBitSet(bits, 10));
            TextureUtils.ClearBit(bits, 10);
            byte[] written = TextureUtils.BuildByteTextureMaps(bits);
            // The written map keeps the full 25 bytes, so all 200 ids are covered.
            Assert.Equal(25, written.Length);
            Assert.Equal(new[] { 9 }, TextureUtils.GetIndicesSetToOne(TextureUtils.BuildBitTextureMap(written)));
        }
    }
}
