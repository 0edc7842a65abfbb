using ZenmeTec;

namespace EvteMex.Mock
{
    /// <summary>
    /// The simulated dongle's DFU bootloader role. While no program holds its port (as when it is
    /// closed for a firmware update) the dongle waits in its bootloader, which the system lists on
    /// port "COM4" (Win32DeviceMgmt); opening its port again starts its application, and the
    /// bootloader port goes away.
    /// </summary>
    internal partial class SimulatedDongle
    {
        internal const string BootloaderPortName = "COM4";

        private static readonly Win32DeviceMgmt.DeviceInfo bootloader = new Win32DeviceMgmt.DeviceInfo
        {
            name = BootloaderPortName,
            bus_description = "Secure DFU Bootloader",
            hardware_id = "USB\\VID_1915&PID_521F&REV_0100&MI_00USB\\VID_1915&PID_521F&MI_00"
        };

        private static void EnterBootloader()
        {
            Win32DeviceMgmt.Plug(bootloader);
        }

        private static void LeaveBootloader()
        {
            Win32DeviceMgmt.Unplug(BootloaderPortName);
        }
    }
}
