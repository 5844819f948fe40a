/*
 * Contract for a logger that writes leveled messages and raises error and debug events.
 */
using System;

namespace SharedModels.Interfaces
{
    public interface ILogProvider
    {
        void WriteLog(string message, int logLevel, string eventSource=null, string RequestID=null, string identityValue=null);
        event EventHandler<Exception> OnError;
        event EventHandler<string> OnDebugMessage;
    }
}
