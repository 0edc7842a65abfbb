/*
 * Event arguments carrying one read-only delay value, set only through the internal constructor.
 */
using System;

namespace HighResTimer
{
    public class HighResolutionTimerElapsedEventArgs
        : EventArgs
    {
        public double Delay { get; }

        internal HighResolutionTimerElapsedEventArgs(double delay)
        {
            this.Delay = delay;
        }
    }
}
