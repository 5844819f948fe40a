/*
 * Collects logging settings through setters and combines them into a LogManager. Build passes the
 * system log name and the connector name to the injected event-log and log-provider builders. It
 * then hands their products, the level and the request ID to the LogManager constructor. Setters
 * must run before Build; any left unset stay null or 0.
 */
using ConnectorRequestRunner.Interfaces;
using LogCmdlet.API;
using LogCmdlet.API.Interfaces;
using System;

namespace ConnectorRequestRunner.Builders
{
    class LogManagerBuilder : ILogManagerBuilder, IDisposable
    {
        ILogDBPathResolver _pathResolver;
        IEventLogBuilder _eventLogBuilder;
        ILogProviderBuilder _logProviderBuilder;

        string _connectorName;
        string _requestID;
        string _systemLogName;
        int _logLevel;
        int _logSize;

        public LogManagerBuilder(ILogDBPathResolver pathResolver, 
                                    IEventLogBuilder eventLogBuilder,
                                         ILogProviderBuilder logProviderBuilder)
        {
            _pathResolver = pathResolver;
            _eventLogBuilder = eventLogBuilder;
            _logProviderBuilder = logProviderBuilder;
        }

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Calling Build after Dispose throws NullReferenceException, because Dispose sets the
        /// sub-builders to null.
        /// </summary>
        public ILogManager Build()
        {
            _eventLogBuilder.SetName(_systemLogName);
            _logProviderBuilder.SetName(_connectorName);

            return new LogCmdlet.API.LogManager(_logLevel, _requestID, _eventLogBuilder.Build(), _logProviderBuilder.Build());
        }

        public void SetConnectorName(string name)
        {
            _connectorName = name;
        }

        public void SetRequestID(string requestID)
        {
            _requestID = requestID;
        }

        public void SetLogLevel(int loglevel)
        {
            _logLevel = loglevel;
        }

        public void SetLogSize(int size)
        {
            _logSize = size;
        }

        public void SetSystemLogName(string name)
        {
            _systemLogName = name;
        }

        public void Dispose()
        {
            // A repeated call returns early and leaves state unchanged.
            if(IsDisposed) { return; }

            _pathResolver = null;
            _eventLogBuilder = null;
            _logProviderBuilder = null;

            IsDisposed = true;
        }
    }
}
