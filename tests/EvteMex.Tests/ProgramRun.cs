using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EvteMex.Tests
{
    /// <summary>
    /// Runs the built program (Mock configuration) as its own process, the way the README starts
    /// it: GUI requests go in as JSON lines on standard input, "@GUI" lines come back on standard
    /// output. Each run gets a fresh data folder; like the README's start command it runs in the
    /// checkout, with the checkout's stubs/ first on its PATH.
    /// </summary>
    sealed class ProgramRun : IDisposable
    {
        public const string Password = "EvteMexGui";
        public const string Ok = "{\"Status\":\"OK\"}";
        /// <summary>Opens the simulated dongle on COM3.</summary>
        public const string OpenDongle = "{\"Command\":\"SetDonglePort\",\"PortName\":\"COM3\",\"Type\":1}";

        /// <summary>A password-checked request (the command switch of Program.cs); keys start with a comma.</summary>
        public static string Gui(string command, string keys = "") =>
            "{\"password\":\"" + Password + "\",\"command\":\"" + command + "\"" + keys + "}";

        public readonly string DataFolder = Directory.CreateTempSubdirectory("evtemex-").FullName;
        readonly Process process;
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        public readonly List<string> Seen = new List<string>();

        /// <param name="environment">"NAME=value" settings of the program's environment.</param>
        public ProgramRun(params string[] environment) : this(null, environment) { }

        /// <param name="prepare">Fills the data folder before the program starts.</param>
        public ProgramRun(Action<string> prepare, params string[] environment)
        {
            prepare?.Invoke(DataFolder);
            string checkout = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "EvteMex.dll"))
            {
                WorkingDirectory = checkout,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            start.Environment["EVTEMEX_DATA"] = DataFolder;
            start.Environment["PATH"] = Path.Combine(checkout, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            foreach (string[] setting in environment.Select(e => e.Split('=', 2)))
                start.Environment[setting[0]] = setting[1];
            process = Process.Start(start);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lines.Add("stderr: " + e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            WaitFor(l => l.Contains("Command server listening"));
        }

        int sentAt;

        public void Send(string json)
        {
            sentAt = Seen.Count;
            process.StandardInput.WriteLine(json);
        }

        /// <summary>The first output line since the last request that matches.</summary>
        public string WaitFor(Func<string, bool> match, int timeoutMs = 10000)
        {
            string old = Seen.Skip(sentAt).FirstOrDefault(match);
            if (old != null) return old;
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (lines.TryTake(out string line, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
            {
                Seen.Add(line);
                if (match(line)) return line;
            }
            throw new TimeoutException("no matching line; output was:\n" + string.Join("\n", Seen));
        }

        public string Reply(string json)
        {
            Send(json);
            return WaitFor(l => l.StartsWith("@GUI reply ")).Substring("@GUI reply ".Length);
        }

        public string Message(string command) =>
            WaitFor(l => l.StartsWith("@GUI message ") && l.Contains("\"Command\":\"" + command + "\"")).Substring("@GUI message ".Length);

        /// <summary>Closes standard input (the GUI goes away) and returns the exit code.</summary>
        public int End()
        {
            process.StandardInput.Close();
            if (!process.WaitForExit(15000)) process.Kill(true);
            process.WaitForExit();
            return process.ExitCode;
        }

        public void Dispose()
        {
            if (!process.HasExited) End();
            try { Directory.Delete(DataFolder, true); } catch (IOException) { }
        }
    }

    /// <summary>A client SDK on 127.0.0.1:13031: messages end with '~'.</summary>
    sealed class SdkClient : IDisposable
    {
        readonly TcpClient tcp = new TcpClient();
        readonly StringBuilder pending = new StringBuilder();

        /// <summary>Connects once the server listens (it logs before it binds).</summary>
        public SdkClient()
        {
            for (int i = 0; ; i++)
            {
                try { tcp.Connect("127.0.0.1", 13031); return; }
                catch (SocketException) when (i < 50) { Thread.Sleep(100); }
            }
        }

        public void Send(string message) => tcp.GetStream().Write(Encoding.ASCII.GetBytes(message + "~"));

        public string Receive(Func<string, bool> match, int timeoutMs = 10000)
        {
            var stream = tcp.GetStream();
            var buffer = new byte[4096];
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                string text = pending.ToString();
                int end;
                while ((end = text.IndexOf('~')) >= 0)
                {
                    string message = text.Substring(0, end);
                    text = text.Substring(end + 1);
                    pending.Clear().Append(text);
                    if (match(message)) return message;
                }
                tcp.ReceiveTimeout = Math.Max(1, (int)(until - DateTime.UtcNow).TotalMilliseconds);
                int n = stream.Read(buffer, 0, buffer.Length);
                if (n == 0) throw new IOException("connection closed");
                pending.Append(Encoding.ASCII.GetString(buffer, 0, n));
            }
        }

        public void Dispose() => tcp.Dispose();
    }
}
