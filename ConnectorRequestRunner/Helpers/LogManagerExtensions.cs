/*
 * Extension that writes a database log entry tagged with the request type. It drops health-check
 * entries when logging is off and status logging is disabled.
 */
using LogCmdlet.API.Interfaces;
using SharedModels.Enums;
using System;

namespace ConnectorRequestRunner.Helpers
{
    static class LogManagerExtensions
    {
        public static void LogDataOrNonDebugBroadcast(this ILogManager logManager, LogLevel logLevel, string message,
                                                        string eventSource = null, string requestId = null, RequestTypes requestType = RequestTypes.Data, bool isStatusLogEnabled = false)
        {
            if (requestType != RequestTypes.Data && requestType != RequestTypes.Healthcheck)
            {
                throw new InvalidOperationException("Request type should be either Data or a Healthcheck, no other types are known so far");
            }

            // A health check is skipped only when the manager's level is at or below Off and
            // isStatusLogEnabled is false; Data entries always reach the write.
            if (requestType == RequestTypes.Healthcheck
                    && logManager.GetLogLevel() <= LogLevel.Off.ToInt32()
                        && !isStatusLogEnabled)
            {
                return;
            }

            // For example, message "ok" with Healthcheck is written as "Healthcheck - ok".
            logManager?.WriteDBLog((int)logLevel, $"{requestType } - {message}", eventSource, requestId);
        }
    }
}
