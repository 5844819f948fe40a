using LogCmdlet.API.Interfaces;
using SharedModels.Enums;

namespace RabbitMQOperator
{
    /// <summary>
    /// Kinds of messages the RabbitMQ classes log, by the log level each is written at.
    /// </summary>
    public enum LogMessageType
    {
        Info = LogLevel.Info,
        Error = LogLevel.Error,
        LorneTixSuccess = LogLevel.Info
    }

    public static class LogMessageTypeExtensions
    {
        public static void WriteDBLog(this ILogManager logManager, LogMessageType type, string message, string requestId = null)
        {
            logManager.WriteDBLog((int)type, message, requestID: requestId);
        }
    }
}
