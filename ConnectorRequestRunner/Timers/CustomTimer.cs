using ConnectorRequestRunner.Interfaces;
using System;
using System.Timers;

namespace ConnectorRequestRunner.Timers
{
    /// <summary>
    /// Includes intenal timer
    /// <para>Implementation of <see cref="ITimer" /></para>
    /// </summary>
    internal class CustomTimer : ITimer, IDisposable
    {
        private System.Timers.Timer _timer;

        /// <summary>
        /// Initialize a new instance of <see cref="CustomTimer" />
        /// </summary>
        /// <param name="interval">Timer interval</param>
        public CustomTimer(double interval)
        {
            _timer = new System.Timers.Timer(interval);
            _timer.Elapsed += Timer_Elapsed;
        }

        // Handler for internal timer to raise the Tick event
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Tick?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Event raised on each elapsed timer interval
        /// </summary>
        public event EventHandler Tick;

        /// <summary>
        /// Returns the value whether the object was disposed
        /// </summary>
        public bool IsDisposed { get; private set; }

        // Free used resources
        public void Dispose()
        {
            // Prevent a double method call
            if (IsDisposed)
                return;

            // Free subscription for internal timer
            if(Tick != null)
            {
                foreach(var subscriber in Tick.GetInvocationList())
                {
                    Tick -= subscriber as EventHandler;
                }
            }

            // Free subscriber for Elapsed event
            if(_timer != null)
            {
                _timer.Elapsed -= Timer_Elapsed;
            }

            _timer?.Dispose();
            _timer = null;
            IsDisposed = true;
        }

        // Start timer
        public void Start()
        {
            _timer.Start();
        }

        // Stop timer
        public void Stop()
        {
            _timer.Stop();
        }
    }
}
