// Plain stand-in for the Windows SetupAPI device list (setupapi.dll) on Linux: the list of serial
// ports with their bus description and hardware id, filled by issue [update].
using System;
using System.Collections.Generic;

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

        public static List<DeviceInfo> GetAllCOMPorts()
        {
            throw new NotImplementedException("[update]");
        }

        public static bool IsDevicePresent(string portName)
        {
            throw new NotImplementedException("[update]");
        }
    }
}
