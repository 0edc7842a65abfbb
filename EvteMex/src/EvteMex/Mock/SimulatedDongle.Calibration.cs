using ZenmeTec;

namespace EvteMex.Mock
{
    /// <summary>
    /// The simulated devices' IMU calibration: a device acknowledges the request at once and
    /// reports its units 2 s later (Dispatch), OK while it lies still. A ping makes a device buzz
    /// (it is how the GUI tells the devices apart) and shake (SimulatedDevice.Algo.cs); a
    /// calibration still running on it then finds all its modules moved.
    /// </summary>
    internal partial class SimulatedDongle
    {
        // Slaves report a movement as 1, as the master's END_EFFECTOR_MOVED.
        private const byte SLAVE_MOVED = 1;

        /// <summary>
        /// The pending calibration result of the device becomes: master (index thimble and control
        /// unit) ALL_MODULES_MOVED, both slaves moved.
        /// </summary>
        private void Buzz(SimulatedDevice v)
        {
            v.Buzz();
            int i = output.FindIndex(o => (o.Frame[1] & 0x1F) == (byte)CalibrateImu && o.Frame[4] == (byte)STATUS_CODE.SUCCESS && o.Frame[5] == v.Id);
            if (i >= 0)
            {
                byte[] moved = { v.Id, (byte)CalibrationResults.ALL_MODULES_MOVED, SLAVE_MOVED, SLAVE_MOVED };
                output[i] = (output[i].Due, Frame(CalibrateImu, STATUS_CODE.SUCCESS, moved));
            }
        }
    }
}
