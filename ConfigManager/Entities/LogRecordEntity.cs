/*
 * Carries one log or error record: the message text, the "Type.Method" source that produced it,
 * and an optional exception.
 */
using System;

namespace ConfigManager.Entities
{
    public class LogRecordEntity
    {
        public LogRecordEntity(string message, string source, Exception exception = null)
        {
            Message = message;
            SourceName = source;
            Exception = exception;
        }

        public string Message { get; set; }

        public string SourceName { get; set; }

        public Exception Exception { get; set; }
    }
}
