/*
 * Wraps a repeating System.Timers.Timer whose Elapsed events, raised on thread-pool threads, are
 * forwarded as Tick. It is built stopped and fires only after Start.
 */
using LogService.Interfaces;
using System;
using System.Timers;

namespace LogService
{
    internal class ServiceTimer : ITimer
    {
        private Timer _timer;

        public event EventHandler Tick;

        public ServiceTimer(int seconds)
        {
            // Zero or negative intervals become one second.
            if (seconds <= 0)
            {
                seconds = 1;
            }

            // Seconds become milliseconds: 30 gives an interval of 30000.
            _timer = new Timer(TimeSpan.FromSeconds(seconds).TotalMilliseconds);
            _timer.Elapsed += Timer_Elapsed;
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            RaiseTick();
        }

        protected void RaiseTick()
        {
            Tick?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Removes every Tick subscriber so nothing is raised after disposal.
        /// </summary>
        public void Dispose()
        {
            if (_timer != null)
            {
                _timer.Elapsed -= Timer_Elapsed;
                _timer.Dispose();
                _timer = null;
            }

            if (Tick != null)
            {
                foreach (var s in Tick.GetInvocationList())
                {
                    Tick -= s as EventHandler;
                }
                Tick = null;
            }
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
