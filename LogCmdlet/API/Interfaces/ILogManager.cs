/*
 * Logging contract with a settable minimum level. It writes to the DB log, the system event log or
 * both, with optional source, request and identity values, and is disposable.
 */
using System;

namespace LogCmdlet.API.Interfaces
{
    public interface ILogManager : IDisposable
    {
        void SetLogLevel(int newLevel);
        int GetLogLevel();
        void WriteDBLog(int logLevel, string message, string eventSource = null, string requestID = null, string identityValue = null);
        void WriteSystemEventLog(int logLevel, string message, string eventSource = null, string requestID = null, string identityValue = null);
        void WriteToAllLogs(int logLevel, string message, string eventSource = null, string requestID = null, string identityValue = null);
    }
}
