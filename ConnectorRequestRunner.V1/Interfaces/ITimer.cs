/*
 * Timer contract that raises Tick while started; disposing releases it.
 */
using System;

namespace ConnectorRequestRunner.Interfaces
{
    public interface ITimer : IDisposable
    {
        event EventHandler Tick;

        void Start();

        void Stop();
    }
}
