// Plain stand-in for the Windows SetupAPI device list (setupapi.dll) on Linux: the serial ports
// present on this machine, with their bus description and hardware id. Nothing is read from the
// system; the ports are those the simulated dongle (Mock) plugs in and unplugs. The list is also
// kept as a folder, one file per port named after it (bus description and hardware id on two
// lines), so that programs started from here (the nrfutil stand-in) see which ports are there: a
// new temporary folder for each run of the program, named to child processes by the environment
// variable EVTEMEX_DEVICES and removed when the program ends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZenmeTec
{
    /// <summary>
    /// Serial-port device list, as the dongle update flow reads it.
    /// </summary>
    public static class Win32DeviceMgmt
    {
        /// <summary>
        /// One serial port: its name (e.g. "COM3"), bus description and hardware id.
        /// </summary>
        public struct DeviceInfo
        {
            public string name;
            public string bus_description;
            public string hardware_id;
        }

        private static readonly Dictionary<string, DeviceInfo> ports = new Dictionary<string, DeviceInfo>();
        private static readonly string folder = CreateFolder();

        private static string CreateFolder()
        {
            string path = Directory.CreateTempSubdirectory("evtemex-devices-").FullName;
            Environment.SetEnvironmentVariable("EVTEMEX_DEVICES", path);
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(path, true);
            return path;
        }

        public static List<DeviceInfo> GetAllCOMPorts()
        {
            lock (ports)
            {
                return ports.Values.ToList();
            }
        }

        public static bool IsDevicePresent(string portName)
        {
            lock (ports)
            {
                return ports.ContainsKey(portName);
            }
        }

        /// <summary>
        /// A device arrives on a port.
        /// </summary>
        internal static void Plug(DeviceInfo device)
        {
            lock (ports)
            {
                ports[device.name] = device;
                File.WriteAllLines(Path.Combine(folder, device.name), new[] { device.bus_description, device.hardware_id });
            }
        }

        /// <summary>
        /// The device on a port goes away.
        /// </summary>
        internal static void Unplug(string portName)
        {
            lock (ports)
            {
                ports.Remove(portName);
                File.Delete(Path.Combine(folder, portName));
            }
        }
    }
}
