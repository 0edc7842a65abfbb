using System;

namespace EvteMex.Mock
{
    /// <summary>
    /// The state a test gives the simulated devices when it starts the program, from the
    /// program's environment: EVTEMEX_SIM_THIMBLES, the nine status bytes (battery, F1, F2 of
    /// master, slave 1 and slave 2) of every device, and EVTEMEX_SIM_DIAG, the running-sensor
    /// diagnostic mask of every tracking pack; both in hex, e.g. "C0" for an error of the master.
    /// </summary>
    internal partial class SimulatedDevice
    {
        private readonly byte diagnostic = FromEnvironment("EVTEMEX_SIM_DIAG")?[0] ?? 0;

        /// <summary>
        /// The bytes written in hex in the environment variable; null when it is not set.
        /// </summary>
        private static byte[] FromEnvironment(string name)
        {
            string hex = Environment.GetEnvironmentVariable(name);
            return hex == null ? null : Convert.FromHexString(hex);
        }
    }
}
