/*
 * Pipe-side handler: each call wraps its arguments in a LogMessage and adds it to a process-wide
 * queue that the flush timer drains.
 */
using System;
using System.Collections.Concurrent;
using LogServiceCommon;

namespace LogService
{
    internal class LogServiceWorker : ILogServiceProtocol
    {
        /// <summary>
        /// Static, so every worker instance the host creates shares this one queue.
        /// </summary>
        public static ConcurrentQueue<LogMessage> LogMessages = new ConcurrentQueue<LogMessage>();

        public void WriteLog(string message, int logLevel, DateTimeOffset eventTime, string eventSource = null, string requestID = null, string identityValue = null)
        {
            LogMessages.Enqueue(LogMessage.Create(message, logLevel, eventTime, eventSource, requestID, identityValue));
        }
    }
}
