/*
 * Wraps System.Timers.Timer and passes on each Elapsed event as a Tick raised with this wrapper as
 * the sender.
 */
using System;
using System.Timers;
using ConnectorRequestRunner.Interfaces;

namespace ConnectorRequestRunner.Timers
{
    class CustomTimer : ITimer
    {
        Timer _timer;

        public CustomTimer(double interval)
        {
            // The interval is in milliseconds and must be positive, or the Timer constructor
            // throws.
            _timer = new Timer(interval);
            _timer.Elapsed += Timer_Elapsed;
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Elapsed runs on a thread-pool thread, so Tick handlers run there too; the
            // null-conditional call skips the raise when nobody has subscribed.
            Tick?.Invoke(this, new EventArgs());
        }

        public event EventHandler Tick;
        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            if(IsDisposed)
            {
                return;
            }

            if (Tick != null)
            {
                foreach (var item in Tick.GetInvocationList())
                {
                    Tick -= item as EventHandler;
                }
            }

            if (_timer != null)
            {
                _timer.Elapsed -= Timer_Elapsed;
            }

            _timer?.Dispose();
            // Once _timer is null, calling Start or Stop after Dispose throws
            // NullReferenceException.
            _timer = null;
            IsDisposed = true;
        }

        public void Start()
        {
            _timer.Start();
        }

        public void Stop()
        {
            _timer.Stop();
        }
    }
}
