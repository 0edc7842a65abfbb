using System;

namespace EvteMex.Mock
{
    /// <summary>
    /// The movement in the simulated devices' IMU samples, which the PC's tracking algorithm reads
    /// in the remote mode: each finger opens and closes, its distance sensor going from 84 to 20 mm
    /// and back every 128 samples, the three a sixth of that apart; and a device that buzzes (a
    /// ping) shakes its thimbles for a second, tilting them 31 degrees to one side and the other
    /// every 10 samples.
    /// </summary>
    internal partial class SimulatedDevice
    {
        private const int SHAKE_MS = 1000;
        private const int SHAKE_ACCEL = 5000;
        private long shakingUntil;

        /// <summary>
        /// A buzz while the device streams (it is worn) shakes the thimbles.
        /// </summary>
        internal void Buzz()
        {
            if (Streaming)
            {
                shakingUntil = Environment.TickCount64 + SHAKE_MS;
            }
        }

        /// <summary>
        /// Sets the distances of the master, slave 1 and slave 2 and, while shaking, their lateral
        /// acceleration (Y) in an IMU sample.
        /// </summary>
        private void Move(byte[] s, int counter)
        {
            for (int b = 0; b < 3; b++)
            {
                int o = 1 + 13 * b;
                s[o + 12] = (byte)(20 + Math.Abs((counter + 21 * b) % 128 - 64));
                if (Environment.TickCount64 < shakingUntil)
                {
                    Put16(s, o + 2, counter / 10 % 2 == 0 ? SHAKE_ACCEL : -SHAKE_ACCEL);
                }
            }
        }
    }
}
