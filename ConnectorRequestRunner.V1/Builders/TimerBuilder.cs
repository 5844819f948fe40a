/*
 * Builds a CustomTimer from the interval given to SetTimeOut; if it is never set, the interval
 * stays 0, which System.Timers.Timer rejects.
 */
using ConnectorRequestRunner.Interfaces;
using ConnectorRequestRunner.Timers;

namespace ConnectorRequestRunner.Builders
{
    internal class TimerBuilder : Interfaces.ITimerBuilder
    {
        double _interval;
        public ITimer Build()
        {
            return new CustomTimer(_interval);
        }

        public void SetTimeOut(double interval)
        {
            _interval = interval;
        }
    }
}
