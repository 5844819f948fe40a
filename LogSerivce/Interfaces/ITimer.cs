/*
 * A disposable repeating timer that raises Tick between Start and Stop.
 */
using System;

namespace LogSerivce.Interfaces
{
    public interface ITimer : IDisposable
    {
        event EventHandler Tick;
        void Start();
        void Stop();
    }
}
