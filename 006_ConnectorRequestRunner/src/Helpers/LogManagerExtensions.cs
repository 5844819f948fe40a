using LogCmdlet.API.Interfaces;

namespace ConnectorRequestRunner.Helpers
{
    static class LogManagerExtensions
    {
        public static void WriteDBLog(this ILogManager logManager, int logLevel, string message, string requestId)
        {
            logManager.WriteDBLog(logLevel, message, requestID: requestId);
        }
    }
}
