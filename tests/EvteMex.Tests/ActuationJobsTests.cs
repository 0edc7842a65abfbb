using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using ZenmeTec;
using static EvteMex.Tests.ProgramRun;

namespace EvteMex.Tests
{
    /// <summary>
    /// The actuation jobs, through the program on the simulated dongle with both devices connected
    /// and a session running, and the rules of the actuation packet.
    /// </summary>
    public class ActuationJobsTests
    {
        const string Both = "\"00:00:00:00:00:00\",\"01:01:01:01:01:01\"";

        /// <summary>One actuation point after Device.Reset: force off, volume 100, velocity 125/0/125, no temperature, no texture.</summary>
        const string Reset = "FFFF647D007DFFFF";

        /// <summary>The actuation points of the packet, left (slot 0) then right (slot 1), each thumb to palm.</summary>
        readonly string[] points = Enumerable.Repeat(Reset, 8).ToArray();

        const int LeftThumb = 0, LeftPalm = 3, RightThumb = 4, RightIndex = 5;

        static ProgramRun Running()
        {
            var run = SessionJobsTests.Connected(Both);
            run.Reply("{\"Command\":\"Start\"}");
            SessionJobsTests.Status(run, "RUNNING");
            return run;
        }

        /// <summary>The data of an actuation frame (0x0F, 64 bytes) written to the dongle, in hex; null for other lines.</summary>
        static string Packet(string line)
        {
            string hex = line.Contains("[PACK]") ? line.Substring(line.IndexOf("[PACK]") + 6).Replace(" ", "") : "";
            return hex.StartsWith("554FB04000") ? hex.Substring(10, 128) : null;
        }

        /// <summary>Sets the given points, hand by hand (thumb to palm), to the given bytes and waits for that packet.</summary>
        void Arrives(ProgramRun run, int first, params string[] bytes)
        {
            bytes.CopyTo(points, first);
            run.WaitFor(l => Packet(l) == string.Concat(points));
        }

        static string[] All(string bytes) => Enumerable.Repeat(bytes, 4).ToArray();

        [Fact]
        public void ClientMessagesActuateTheirHand()
        {
            using var run = Running();
            using var client = new SdkClient();
            run.WaitFor(l => Packet(l) == string.Concat(points));

            // Force 0.5 and 1 of the open loop (126..250) on the right index; then the same again,
            // which sends no packet.
            client.Send("force:0.5:1.0:0.0:right:INDEX");
            Arrives(run, RightIndex, "BCFA647D007DFFFF");
            string forced = string.Concat(points);
            client.Send("force:0.5:1.0:0.0:RIGHT:INDEX");
            // Temperature 0.5 (0..125) on every point of the left hand.
            client.Send("temperature:0.5:LEFT");
            Arrives(run, LeftThumb, All("FFFF647D007D3EFF"));
            Assert.Single(run.Seen, l => Packet(l) == forced);

            // Texture 7, velocity 1/0/0.2 (0..250), volume 50 on the right thumb.
            client.Send("texture:7:1.0:0.0:0.2:50:right:THUMB");
            Arrives(run, RightThumb, "FFFF32FA0032FF07");
            // all: force, temperature, texture id and velocity, volume, side, point.
            client.Send("all:1:1:1:1:3:0:0:0:10:left:PALM");
            Arrives(run, LeftPalm, "FAFA0A0000007D03");

            // Too few fields change nothing: the next packet holds only the stop.
            client.Send("force:0.1:0.1:0.1");
            client.Send("texture:1:0:0:0:right");
            client.Send("stopForce:right:INDEX");
            Arrives(run, RightIndex, "7E7E647D007DFFFF");
            client.Send("stopTemperature:left");
            Arrives(run, LeftThumb, "FFFF647D007DFFFF", "FFFF647D007DFFFF", "FFFF647D007DFFFF", "FAFA0A000000FF03");
            client.Send("stopTexture:right");
            Arrives(run, RightThumb, "FFFF647D007DFFFF", "7E7E647D007DFFFF", Reset, Reset);

            // With actuation disabled (the GUI's ChangeDisableActuation), only the stops act.
            run.Send(Gui("ChangeDisableActuation", ",\"disableActuation\":true"));
            run.WaitFor(l => l.EndsWith("New Disable Actuation: True"));
            client.Send("force:1:1:1:right");
            client.Send("stopForce:left:THUMB");
            Arrives(run, LeftThumb, "7E7E647D007DFFFF");
        }

        [Fact]
        public void GuiSettingsChangeTheActuation()
        {
            using var run = Running();
            using var client = new SdkClient();

            // Force in the closed loop (0..125), temperature in the open loop (126..250).
            Assert.Equal(Ok, run.Reply("{\"Command\":\"ChangeForceModeLoop\",\"ForceModelLoop\":1}"));
            Assert.Equal(Ok, run.Reply("{\"Command\":\"ChangeTemperatureModeLoop\",\"TemperatureModelLoop\":0}"));
            client.Send("force:0.5:1:0:left:THUMB");
            Arrives(run, LeftThumb, "3E7D647D007DFFFF");
            client.Send("temperature:0.5:left:THUMB");
            Arrives(run, LeftThumb, "3E7D647D007DBCFF");

            // Disabled, the actuation is reset and client actuation ignored.
            Assert.Equal(Ok, run.Reply("{\"Command\":\"EnableActuations\",\"Value\":false}"));
            Arrives(run, LeftThumb, Reset);
            client.Send("temperature:1:right");
            client.Send("stopForce:right:THUMB");
            Arrives(run, RightThumb, "0000647D007DFFFF");
            Assert.Equal(Ok, run.Reply("{\"Command\":\"EnableActuations\",\"Value\":true}"));
            Arrives(run, RightThumb, Reset);

            // New timers: actuation still reaches the dongle.
            run.Send(Gui("ChangeAlgoTiming", ",\"timing\":20.0"));
            run.WaitFor(l => l.EndsWith("New timing: 20"));
            client.Send("temperature:1:right:THUMB");
            Arrives(run, RightThumb, "FFFF647D007DFAFF");

            Assert.Equal(Ok, run.Reply("{\"Command\":\"ChangeTimerInterval\",\"Value\":40.0}"));
            Assert.Equal("{\"Status\":\"Fail\"}", run.Reply("{\"Command\":\"ChangeTimerInterval\"}"));
            Assert.Equal(Ok, run.Reply("{\"Command\":\"ChangeResetTime\",\"Value\":2.0}"));
            Assert.Equal("{\"Status\":\"Fail\"}", run.Reply("{\"Command\":\"ChangeResetTime\"}"));
            // A value of another type than the request's is logged, and the program goes on.
            run.Send("{\"Command\":\"ChangeResetTime\",\"Value\":2}");
            run.WaitFor(l => l.Contains("[ERROR]") && l.Contains("Unable to cast"));
            Assert.Equal("{\"Status\":\"Fail\"}", run.Reply("{\"Command\":\"ChangeResetTime\"}"));
        }

        [Fact]
        public void GuiTestsAndInspectsTheActuation()
        {
            using var run = Running();
            Assert.Equal(Ok, run.Reply("{\"Command\":\"SendDebugUpdate\",\"Value\":true}"));

            // A client message typed into the GUI; the debug info follows it.
            run.Send("{\"Command\":\"MockIncmoingTcpIpString\",\"String\":\"force:0.5:1.0:0.0:right:INDEX\"}");
            Arrives(run, RightIndex, "BCFA647D007DFFFF");
            string debug = run.WaitFor(l => l.StartsWith("@GUI message {\"DebugInfo\":"));
            JObject info = JObject.Parse((string)JObject.Parse(debug.Substring("@GUI message ".Length))["DebugInfo"]);
            Assert.Equal(new[] { 0.5, 1.0, 0.0 }, new[] { "fx", "fy", "fz" }.Select(f => (double)info["rightHand"]["index"]["force"][f]));

            // Each point's values as text (force 0/1, volume, velocity, temperature, texture) and as
            // bytes (hundredths).
            string idle = "0;0;100;0.5;0;0.5;0.5;255;";
            Assert.Equal("{\"Status\":\"OK\",\"Hand\":\"" + idle + "0.5;1;100;0.5;0;0.5;0.5;255;" + idle + idle + "\"}", run.Reply("{\"Command\":\"GetHandInfoR\"}"));
            Assert.Equal("{\"Status\":\"OK\",\"Hand\":\"" + idle + idle + idle + idle + "\"}", run.Reply("{\"Command\":\"GetHandInfoL\"}"));
            byte[] Bin(string command) => Convert.FromBase64String((string)JObject.Parse(run.Reply("{\"Command\":\"" + command + "\"}"))["HandB"]);
            byte[] idleBin = { 0, 0, 0, 50, 0, 50, 50, 255 };
            Assert.Equal(idleBin.Concat(new byte[] { 50, 100, 0, 50, 0, 50, 50, 255 }).Concat(idleBin).Concat(idleBin), Bin("GetHandInfoB_R"));
            Assert.Equal(Enumerable.Repeat(idleBin, 4).SelectMany(b => b), Bin("GetHandInfoB_L"));

            // The debug info sent back as a test: every point takes its values.
            info["leftHand"]["palm"]["temperature"]["value"] = 1.0;
            run.Send(new JObject { { "Command", "TestDataUpdate" }, { "DebugInfo", info.ToString(Formatting.None) } }.ToString(Formatting.None));
            Array.Fill(points, "7E7E647D007DFFFF");
            points[RightIndex] = "BCFA647D007DFFFF";
            Arrives(run, LeftPalm, "7E7E647D007D7DFF");

            // The GUI's Stop turns the temperature off (255); the bytes still answer it.
            Assert.Equal(Ok, run.Reply("{\"Command\":\"Stop\"}"));
            Assert.Equal(255, Bin("GetHandInfoB_L")[6]);
        }

        [Fact]
        public void StopSendsTheZeroActuation()
        {
            using var run = Running();
            using var client = new SdkClient();
            client.Send("force:1:1:1:right");
            Arrives(run, RightThumb, All("FAFA647D007DFFFF"));
            run.Send(Gui("stop"));
            Arrives(run, RightThumb, All(Reset));
        }

        [Fact]
        public void ValuesAreClampedAndScaledIntoTheLoopRanges()
        {
            var bracelet = new Bracelet(HAND_SIDE.left);
            Device device = bracelet.Devices[(int)ACTUATION_POINT.INDEX];
            byte[] Set(Action<Device> change)
            {
                change(device);
                return device.getBytes();
            }

            // OpenDongle loop: force 0..1 → 126..250, clamped; temperature 0..1 → 0..125, 255 off.
            Assert.Equal(new byte[] { 126, 250 }, Set(d => d.force = new[] { -1f, 2f, 0f }).Take(2));
            Assert.Equal(62, Set(d => d.temperature = 0.5f)[6]);
            Assert.Equal(255, Set(d => d.temperature = 255f)[6]);
            // Velocity always 0..250; volume as it is.
            Assert.Equal(new byte[] { 37, 250, 0, 125 }, Set(d => { d.volume = 37; d.velocity = new[] { 1f, 0f, 0.5f }; }).Skip(2).Take(4));

            // Closed force loop 0..125; open temperature loop 126..250.
            bracelet.UpdateForceModeLoop(MODE_LOOP.CLOSE);
            bracelet.UpdateTemperatureLoop(MODE_LOOP.OPEN);
            Assert.Equal(new byte[] { 62, 125 }, Set(d => d.force = new[] { 0.5f, 1f, 0f }).Take(2));
            Assert.Equal(126, Set(d => d.temperature = 0f)[6]);
        }
    }
}
