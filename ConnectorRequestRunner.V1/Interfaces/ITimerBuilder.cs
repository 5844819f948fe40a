/*
 * Contract: set an interval, then build an ITimer that uses it.
 */
namespace ConnectorRequestRunner.Interfaces
{
    public interface ITimerBuilder
    {
        void SetTimeOut(double interval);

        ITimer Build();
    }
}
