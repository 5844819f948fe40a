/*
 * Filters log writes by a minimum level and sends them to a DB log provider, a system event log
 * provider or both. Each write resolves an event source, replacing a blank one with the class and
 * method that called the public write method, found on the stack. Errors and debug messages raised
 * by the DB provider are routed into the system event log, and a failing DB write is reported
 * there too. Dispose detaches these handlers and disposes the event log provider when it is
 * disposable.
 */
using LogCmdlet.API.Interfaces;
using LogCmdlet.Helpers;
using SharedModels.Enums;
using System;

namespace LogCmdlet.API
{
    public sealed class LogManager : ILogManager
    {
        private int _minimalLogLevelID;
        /// <summary>
        /// Used as the DB request ID when a write passes none. Only the four-argument constructor
        /// sets it; the others leave it null.
        /// </summary>
        private readonly string _requestID;

        private SharedModels.Interfaces.ILogProvider _dbProvider;
        private SharedModels.Interfaces.IEventLogProvider _eventLogProvider;


        /// <summary>
        /// Runs the two-provider constructor first, which subscribes to the DB provider, then
        /// overrides its level 0.
        /// </summary>
        public LogManager(int minimalLevel, SharedModels.Interfaces.IEventLogProvider eventLogProvider, SharedModels.Interfaces.ILogProvider logProvider) : this(eventLogProvider, logProvider)
        {
            _minimalLogLevelID = minimalLevel;
        }

        public LogManager(int minimalLevel, string requestID, SharedModels.Interfaces.IEventLogProvider eventLogProvider, SharedModels.Interfaces.ILogProvider logProvider) : this(minimalLevel, eventLogProvider, logProvider)
        {
            _requestID = requestID;
        }

        public LogManager(SharedModels.Interfaces.IEventLogProvider eventLogProvider, SharedModels.Interfaces.ILogProvider logProvider)
        {
            _minimalLogLevelID = 0;
            _dbProvider = logProvider;
            _eventLogProvider = eventLogProvider;

            _dbProvider.OnError += _dbProvider_OnError;
            _dbProvider.OnDebugMessage += _dbProvider_OnDebugMessage;
        }


        public int MinimalLogLevelID { get => _minimalLogLevelID; }
        public string RequestID { get => _requestID; }

        private void _dbProvider_OnDebugMessage(object sender, string e)
        {
            WriteSystemEventLog((int)LogLevel.Info, e);
        }

        private void _dbProvider_OnError(object sender, Exception e)
        {
            WriteSystemEventLog((int)LogLevel.Error, e.ToString());
        }

        public void WriteDBLog(int logLevel, string message, string eventSource = null, string requestID = null, string identityValue = null)
        {
            // Levels below the minimum are dropped and equal ones pass. With minimum 2, level 1
            // returns here and level 2 is written.
            if (logLevel < _minimalLogLevelID || string.IsNullOrWhiteSpace(message)) return;

            if (string.IsNullOrWhiteSpace(requestID))
            {
                requestID = _requestID;
            }

            try
            {
                eventSource = GetEventSource(eventSource);
                _dbProvider?.WriteLog(message, logLevel, eventSource, requestID, identityValue);
            }
            catch (Exception ex)
            {
                // The failure report is subject to the same minimum-level filter.
                WriteSystemEventLog((int)LogLevel.Error, "Could not write message" + ex.ToString());
            }
        }

        /// <summary>
        /// Depth 3 counts from GetFullMethodName: 0 is that method, 1 this one, 2 the write method
        /// and 3 its caller. A call from AddDbLog.ProcessRecord is renamed PowerShell script.
        /// </summary>
        private static string GetEventSource(string eventSource)
        {
            if (string.IsNullOrWhiteSpace(eventSource))
            {
                eventSource = ReflectionHelper.GetFullMethodName(3);
                if (eventSource.Equals("AddDbLog.ProcessRecord", StringComparison.OrdinalIgnoreCase))
                {
                    eventSource = "PowerShell script";
                }
            }

            return eventSource;
        }

        public void WriteSystemEventLog(int logLevel, string message, string eventSource = null, string requestID = null, string identityValue = null)
        {
            if (logLevel < _minimalLogLevelID || string.IsNullOrWhiteSpace(message)) return;
            // Unlike WriteDBLog, a blank requestID is not replaced by the instance's request ID.
            // The write happens only when the event log provider also implements ILogProvider.
            eventSource = GetEventSource(eventSource);

            (_eventLogProvider as SharedModels.Interfaces.ILogProvider)?.WriteLog(message, logLevel, eventSource, requestID, identityValue);
        }

        public void WriteToAllLogs(int logLevel, string message, string eventSource = null, string requestID = null, string identityValue = null)
        {
            // Resolved here so the stack lookup finds this method's caller; left to WriteDBLog, it
            // would find LogManager.WriteToAllLogs. Both logs then get the same source.
            eventSource = GetEventSource(eventSource);

            WriteDBLog(logLevel, message, eventSource, requestID, identityValue);
            WriteSystemEventLog(logLevel, message, eventSource, requestID, identityValue);
        }


        public void Dispose()
        {
            if(_dbProvider != null)
            {
                _dbProvider.OnError -= _dbProvider_OnError;
                _dbProvider.OnDebugMessage -= _dbProvider_OnDebugMessage;
            }
            _dbProvider = null;

            (_eventLogProvider as IDisposable)?.Dispose();

            _eventLogProvider = null;
        }

        public void SetLogLevel(int newLevel)
        {
            _minimalLogLevelID = newLevel;
        }

        public int GetLogLevel()
        {
            return _minimalLogLevelID;
        }
    }
}
