/*
 * Writes connector log messages to the Windows Application event log under a named source,
 * creating that source when it is absent. Each WriteLog call opens and disposes its own EventLog,
 * so the provider holds no log handle; Dispose only detaches event subscribers.
 */
using SharedModels.Interfaces;
using System;
using System.Diagnostics;

namespace SharedModels.Providers
{
    public class SystemLogProvider : IEventLogProvider
    {
        #region Initialization

        private const string Scope = "Application";

        private readonly string _eventSourceName;

        public SystemLogProvider(string eventSourceName)
        {
            // A null name falls back to a fixed default; an empty string is kept as given.
            _eventSourceName = eventSourceName ?? "LorneTix Generic connector";
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Removes each subscribed handler and then clears the field, which the class can do
        /// because both are field-like events.
        /// </summary>
        public void Dispose()
        {
            if (this.OnError != null)
            {
                foreach (var handler in this.OnError.GetInvocationList())
                {
                    this.OnError -= handler as EventHandler<Exception>;
                }
                this.OnError = null;
            }

            if (this.OnDebugMessage != null)
            {
                foreach (var handler in this.OnDebugMessage.GetInvocationList())
                {
                    this.OnDebugMessage -= handler as EventHandler<string>;
                }
                this.OnDebugMessage = null;
            }
        }

        public event EventHandler<Exception> OnError;
        public event EventHandler<string> OnDebugMessage;
        #endregion

        public void WriteLog(string message, int logLevel, string eventSource = null, string RequestID = null, string identityValue = null)
        {
            // Null, empty or whitespace-only messages are dropped without a log entry.
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(RequestID))
            {
                // For example, message 'Saved' with RequestID '42' becomes "Saved. RequestID -
                // '42'".
                message += $". RequestID - '{RequestID}'";
            }
            if (!string.IsNullOrWhiteSpace(identityValue))
            {
                message += $". IdentityValue - '{identityValue}'"; 
            }

            EventLogEntryType logEntryType = EventLogEntryType.Information;
            // Debug and Info map to Information, Warning to Warning, Error and Critical to Error;
            // Off (5) or any other value takes the default and is still written as Information.
            switch (logLevel)
            {
                case (int)SharedModels.Enums.LogLevel.Debug:
                case (int)SharedModels.Enums.LogLevel.Info:
                    logEntryType = EventLogEntryType.Information;
                    break;
                case (int)SharedModels.Enums.LogLevel.Warning:
                    logEntryType = EventLogEntryType.Warning;
                    break;
                case (int)SharedModels.Enums.LogLevel.Error:
                case (int)SharedModels.Enums.LogLevel.Critical:
                    logEntryType = EventLogEntryType.Error;
                    break;
                default:
                    logEntryType = EventLogEntryType.Information;
                    break;
            }

            // Any failure here, such as lacking rights to create the source, is swallowed, so
            // logging never throws to the caller.
            try
            {
                using (var eventLog = new EventLog(Scope))
                {
                    // Creating a source registers it with the system and usually needs
                    // administrator rights.
                    if (!EventLog.SourceExists(_eventSourceName))
                    {
                        EventLog.CreateEventSource(_eventSourceName, Scope);
                    }

                    eventLog.Source = _eventSourceName;
                    eventLog.WriteEntry(message, logEntryType);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
