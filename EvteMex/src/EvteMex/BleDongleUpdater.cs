/*
 * Updates a USB dongle's firmware by running a bundled command-line tool on a background thread.
 * StartDongleUpdate closes the program's dongle port and starts one worker thread. The worker runs
 * the tool's install step, polls the COM ports until the dongle appears in its bootloader, raises
 * UpdateStarted, flashes the package and raises UpdateFinished with the outcome. While flashing,
 * it watches both the bootloader port and a time limit, and kills the tool with its child
 * processes if the device vanishes or time runs out. CheckForDongleUpdates decides whether an
 * update is due by comparing versions.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading;
using ZenmeTec;
using Windows.ApplicationModel;

namespace EvteMex
{
    /// <summary>
    /// This class provides methods to update the dongle firmware
    /// </summary>
    public class BleDongleUpdater
    {
        /// <summary>
        /// Holds the single worker thread; it is null until the first update, and while it is alive
        /// a second start is refused.
        /// </summary>
        Thread updateThread;

        /// <summary>
        /// Both events are raised on the worker thread, so handlers run there and not on the
        /// caller's thread.
        /// </summary>
        public event dUpdateStarted UpdateStarted;
        public event dUpdateResult UpdateFinished;

        public delegate void dUpdateStarted();
        public delegate void dUpdateResult(bool result);

        public class UpdateAlreadyRunning : Exception { }

        private const string FirmwarePackage = "QUATELIN_Dongle_2_15.zip";

        public void StartDongleUpdate(Dongle currentDonglePort)
        {
            // Only one update runs at a time: a call while the worker is alive throws instead of
            // queueing.
            if (updateThread != null && updateThread.IsAlive) throw new UpdateAlreadyRunning();
            // The port is closed before the worker starts, so this program no longer holds it
            // while the dongle is flashed.
            if (currentDonglePort.IsOpen)
                currentDonglePort.Close();
            updateThread = new Thread(UpdateDongleThread);
            updateThread.Start();
        }

        public bool UpdateInProgress()
        {
            return updateThread != null && updateThread.IsAlive;
        }

        /// <summary>
        /// Updates the open dongle when its firmware is older than the packaged one, whose version
        /// is in its file name (QUATELIN_Dongle_2_15.zip holds 2.15), through startUpdate, the
        /// program's StartDongleUpdate with its GUI messages.
        /// </summary>
        public void CheckForDongleUpdates(Action startUpdate)
        {
            Dongle dongle = Program.donglePort;
            string[] nameParts = System.IO.Path.GetFileNameWithoutExtension(FirmwarePackage).Split('_');
            // Version compares part by part, so a dongle reporting 2.9 counts as older than the
            // packaged 2.15, because 9 < 15.
            Version packaged = Version.Parse(string.Join(".", nameParts.Skip(2)));
            Logger.Debug("Dongle firmware " + dongle.FirmwareVersion + ", packaged firmware " + packaged);
            // A firmware string that Version cannot parse skips the update rather than forcing it.
            if (Version.TryParse(dongle.FirmwareVersion, out Version current) && current < packaged)
            {
                startUpdate();
            }
        }

        private void UpdateDongleThread()
        {
            InstallTool();
            // Blocks until the bootloader port appears, so UpdateStarted fires only after the
            // dongle has been found.
            string bootloaderPort = WaitDongleBootloader();

            UpdateStarted?.Invoke();
            // GetAssetPath resolves this under Assets, giving Assets\DongleFwVersion\ plus the
            // package name inside the installed app.
            bool result = UpdateDongle(System.IO.Path.Combine("DongleFwVersion", FirmwarePackage), bootloaderPort);

            Logger.Debug("Dongle update procedure finished (result " + (result ? "OK" : "KO") + ")");

            UpdateFinished?.Invoke(result);
        }

        private string GetAssetPath(string assetPath)
        {
            string assetFullPath = "Assets\\" + assetPath;
            var task = Package.Current.InstalledLocation.GetFileAsync(assetFullPath).AsTask();
            // Waits synchronously for the async package lookup and returns the file's full path on
            // disk.
            return task.GetAwaiter().GetResult().Path;
        }

        private void InstallTool()
        {
            Logger.Debug("Installing nrfutils tool");
            var toolInstall = new Process
            {
                StartInfo = {
                    FileName = GetAssetPath("nrfutil.exe"),
                    Arguments = "install nrf5sdk-tools",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                }
            };
            toolInstall.Start();
            // Both outputs are drained, so a tool that writes much cannot block on a full pipe.
            toolInstall.BeginOutputReadLine();
            toolInstall.BeginErrorReadLine();
            // Waits with no time limit for the install step to end before the dongle search
            // begins.
            toolInstall.WaitForExit();
        }

        private string WaitDongleBootloader()
        {
            string foundPort = "";
            while (foundPort.Length == 0)
            {
                // A port matches only when both its bus description and its full hardware id equal
                // the fixed strings; with no match FirstOrDefault gives null, turned into "" so
                // the loop polls again after 500 ms.
                foundPort = Win32DeviceMgmt.GetAllCOMPorts().Where(p => p.bus_description == "Secure DFU Bootloader" && p.hardware_id == "USB\\VID_1915&PID_521F&REV_0100&MI_00USB\\VID_1915&PID_521F&MI_00").Select(p => p.name).FirstOrDefault() ?? "";
                Thread.Sleep(500);
            }
            Logger.Debug("Found Vireo dongle in bootloader mode on port " + foundPort);
            return foundPort;
        }

        private bool UpdateDongle(string filename, string port)
        {
            Logger.Debug("Updating Vireo dongle (port " + port + ", fw file \"" + System.IO.Path.GetFileName(filename) + "\")...");

            string toolPath = GetAssetPath("nrfutil.exe");
            string firmwarePath = GetAssetPath(filename);
            Process update = new Process();
            update.StartInfo.FileName = toolPath;
            // The package path is quoted so spaces in it survive; the port name is passed bare.
            update.StartInfo.Arguments = "dfu usb-serial -pkg \"" + firmwarePath + "\" -p " + port;
            update.StartInfo.RedirectStandardOutput = true;
            update.StartInfo.RedirectStandardError = true;
            update.StartInfo.UseShellExecute = false;
            update.StartInfo.CreateNoWindow = true;

            update.Start();
            // Both outputs are read while the tool runs, so its progress cannot fill a pipe and
            // block it.
            var outputRead = update.StandardOutput.ReadToEndAsync();
            var errRead = update.StandardError.ReadToEndAsync();

            int timeout = 0;
            const int check_interval = 500;
            int missing_time = 0;
            // Polls every 500 ms for at most 60000 ms, that is 120 checks, while the tool is still
            // running.
            while (timeout < 60000 && !update.HasExited)
            {
                bool found = Win32DeviceMgmt.IsDevicePresent(port);
                // missing_time counts consecutive misses and resets on any hit: misses at 500,
                // 1000, 1500 and 2000 ms reach the limit on the fourth check, while a single hit
                // in between starts the count again from zero.
                missing_time = found ? 0 : (missing_time + check_interval);
                if (missing_time >= 2000)
                {
                    KillProcess(update.Id);
                    Logger.Error("Dongle not found while running update procedure");
                    return false;
                }
                Thread.Sleep(check_interval);
                timeout += check_interval;
            }
            if (!update.HasExited)
            {
                KillProcess(update.Id);
                Logger.Error("Dongle update process timeout");
                return false;
            }

            // The tool has exited by this point, so these reads complete with its whole output.
            string output = outputRead.Result;
            string err = errRead.Result;

            // Success needs the tool to print "Device programmed" and write nothing at all to
            // standard error; the exit code is not read.
            return output.Contains("Device programmed") && err.Length == 0;
        }

        /// <summary>
        /// Kills a process tree depth-first: WMI finds each child through ParentProcessID, each
        /// child's subtree is killed first, and then the process itself.
        /// </summary>
        private static void KillProcess(int pid)
        {
            using ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_Process Where ParentProcessID=" + pid);
            using ManagementObjectCollection moc = searcher.Get();
            if (moc != null)
            {
                foreach (ManagementObject mo in moc)
                {
                    KillProcess(Convert.ToInt32(mo["ProcessID"]));
                }
            }
            try
            {
                // GetProcessById throws ArgumentException when no process has that id, which the
                // catch below absorbs.
                Process proc = Process.GetProcessById(pid);
                if (!proc.HasExited) proc.Kill();
            }
            catch (ArgumentException)
            {
                // Process already exited
            }
        }
    }
}
