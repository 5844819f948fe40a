/*
 * A disposable repeating timer that raises Tick between Start and Stop.
 */
using System;

namespace LogService.Interfaces
{
    public interface ITimer : IDisposable
    {
        event EventHandler Tick;
        void Start();
        void Stop();
    }
}
