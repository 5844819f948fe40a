/*
 * Contract for the pipe listener: start with a connector name, stop, and save one batch.
 */
using SharedModels.Interfaces;
using System;

namespace LogService.Interfaces
{
    public interface ILogService: IDisposable
    {
        void Start(string name);
        void Stop();
        void SaveLogs(ILogDBProvider provider);
    }
}
