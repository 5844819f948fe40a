/*
 * Wraps a LogManager behind ILogManager and builds it from the shared LogHelper configuration. DB
 * entries go through a ServiceLogProvider named after the configured connector, and system events
 * go through a SystemLogProvider for the given event source. Every interface call is passed on
 * unchanged, so level filtering and event-source lookup happen inside LogManager. Construction
 * throws when the configuration or the DB path is missing. After Dispose the inner manager is
 * null, so any later call throws.
 */
using ConfigManager;
using LogCmdlet.API.Interfaces;
using LogCmdlet.Helpers;
using SharedModels.Interfaces;
using SharedModels.Providers;
using System;

namespace LogCmdlet.API
{
    public class CmdLetLogManager : ILogManager
    {
        private LogManager _logManager;

        public CmdLetLogManager(string eventSource)
        {
            // Both checks run before any provider is created. A missing config file leaves
            // LogHelper.Config null, so construction stops here with a clear message.
            var cnf = LogCmdlet.Helpers.LogHelper.Config ?? throw new Exception("LogHelper.Config is NULL");
            if (String.IsNullOrWhiteSpace((LogCmdlet.Helpers.LogHelper.DBPathResolver ?? throw new Exception("LogHelper.DBPathResolver is NULL")).Path)) throw new Exception("dbPathResolver.Path is NULL");

            ILogProvider logProvider = new ServiceLogProvider(cnf.ConnectorName);
            SystemLogProvider syseventLogProvider = new SystemLogProvider(eventSource);

            _logManager = new LogManager(cnf.LogLevel, syseventLogProvider, logProvider);
        }

        public void Dispose()
        {
            _logManager?.Dispose();
            _logManager = null;
        }

        public int GetLogLevel()
        {
            return _logManager.GetLogLevel();
        }

        public void SetLogLevel(int newLevel)
        {
            _logManager.SetLogLevel(newLevel);
        }

        public void WriteDBLog(int logLevel, string message, string eventSource = null, string requestID = null, string identityValue = null)
        {
            _logManager.WriteDBLog(logLevel, message, eventSource, requestID, identityValue);
        }

        public void WriteSystemEventLog(int logLevel, string message, string eventSource = null, string requestID = null, string identityValue = null)
        {
            _logManager.WriteSystemEventLog(logLevel, message, eventSource, requestID, identityValue);
        }

        public void WriteToAllLogs(int logLevel, string message, string eventSource = null, string requestID = null, string identityValue = null)
        {
            _logManager.WriteToAllLogs(logLevel, message, eventSource, requestID, identityValue);
        }
    }
}
