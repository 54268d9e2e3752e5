using System;
using System.Diagnostics;
using System.Threading;

namespace Multimedia
{
    /// <summary>
    /// A periodic or one-shot timer with millisecond periods. Ticks are raised one after another
    /// on the timer's own background thread and are scheduled on absolute time, so a late tick is
    /// followed by the ticks that are due rather than the schedule drifting.
    /// </summary>
    public sealed class Timer : IDisposable
    {
        private Thread thread;
        private volatile bool running;

        public TimerMode Mode { get; set; } = TimerMode.Periodic;

        /// <summary>Milliseconds between ticks.</summary>
        public int Period { get; set; } = 1;

        /// <summary>Milliseconds; kept for the callers' settings, the thread sleeps to the next deadline.</summary>
        public int Resolution { get; set; } = 1;

        public bool IsRunning => running;

        public event EventHandler Tick;

        /// <summary>Raised on the timer thread after the last tick.</summary>
        public event EventHandler Stopped;

        public void Start()
        {
            lock (this)
            {
                if (running)
                    return;
                running = true;
                thread = new Thread(Run) { IsBackground = true, Name = "Multimedia.Timer" };
                thread.Start();
            }
        }

        /// <summary>
        /// Stops the ticks; may be called from a Tick handler. Does nothing when already stopped.
        /// </summary>
        public void Stop()
        {
            Thread t;
            lock (this)
            {
                if (!running)
                    return;
                running = false;
                t = thread;
            }
            if (t != Thread.CurrentThread)
                t.Join();
        }

        public void Dispose()
        {
            Stop();
        }

        private void Run()
        {
            Stopwatch clock = Stopwatch.StartNew();
            double next = Period;
            while (running)
            {
                double wait = next - clock.Elapsed.TotalMilliseconds;
                if (wait >= 1)
                    Thread.Sleep((int)wait);
                else if (wait > 0)
                    Thread.Sleep(0);
                if (!running || wait > 1)
                    continue;
                Tick?.Invoke(this, EventArgs.Empty);
                if (Mode == TimerMode.OneShot)
                    running = false;
                next += Period;
            }
            Stopped?.Invoke(this, EventArgs.Empty);
        }
    }
}
