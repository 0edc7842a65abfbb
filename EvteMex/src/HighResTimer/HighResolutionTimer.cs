using System;
using System.Diagnostics;
using System.Threading;

namespace HighResTimer
{
    /// <summary>
    /// Raises Elapsed every Interval ms on its own thread, timed with a Stopwatch. The event
    /// carries the delay in ms between the scheduled and the actual tick. Ticks missed while a
    /// handler ran long are dropped, not raised in a burst.
    /// </summary>
    public class HighResolutionTimer : IDisposable
    {
        private volatile float _interval;
        private volatile bool _isRunning;
        private Thread _thread;
        private CancellationTokenSource _cancellation;

        public HighResolutionTimer() : this(1f)
        {
        }

        public HighResolutionTimer(float interval)
        {
            _interval = interval;
        }

        /// <summary>Interval in ms; a change applies from the next tick.</summary>
        public float Interval
        {
            get { return _interval; }
            set { _interval = value; }
        }

        public bool IsRunning { get { return _isRunning; } }

        public event EventHandler<HighResolutionTimerElapsedEventArgs> Elapsed;

        public void Start()
        {
            if (_isRunning)
                return;
            _isRunning = true;
            _cancellation = new CancellationTokenSource();
            CancellationToken token = _cancellation.Token;
            _thread = new Thread(() => Run(token))
            {
                IsBackground = true,
                Priority = ThreadPriority.Highest,
                Name = "HighResolutionTimer"
            };
            _thread.Start();
        }

        /// <summary>
        /// Stops the ticks. With joinThread the call waits for a running handler to return,
        /// except when it is made from the handler itself.
        /// </summary>
        public void Stop(bool joinThread = true)
        {
            _isRunning = false;
            _cancellation?.Cancel();
            Thread thread = _thread;
            if (joinThread && thread != null && thread != Thread.CurrentThread)
                thread.Join();
        }

        public void Dispose()
        {
            Stop();
            _cancellation?.Dispose();
            _cancellation = null;
        }

        private void Run(CancellationToken token)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            double next = 0;
            while (!token.IsCancellationRequested)
            {
                double interval = _interval;
                next += interval;
                double now = stopwatch.Elapsed.TotalMilliseconds;
                if (now - next > interval)
                    next = now;
                while (now < next)
                {
                    double remaining = next - now;
                    if (remaining > 2)
                        Thread.Sleep(1);
                    else if (remaining > 0.2)
                        Thread.Yield();
                    else
                        Thread.SpinWait(20);
                    if (token.IsCancellationRequested)
                        return;
                    now = stopwatch.Elapsed.TotalMilliseconds;
                }
                Elapsed?.Invoke(this, new HighResolutionTimerElapsedEventArgs(now - next));
            }
        }
    }
}
