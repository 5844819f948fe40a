/*
 * Builder contract for a log manager: the setters supply the level, names, request ID and size,
 * then Build combines them.
 */
using LogCmdlet.API.Interfaces;

namespace ConnectorRequestRunner.Interfaces
{
    public interface ILogManagerBuilder
    {
        void SetLogLevel(int loglevel);
        void SetConnectorName(string name);
        void SetRequestID(string requestID);
        void SetLogSize(int size);
        void SetSystemLogName(string name);

        ILogManager Build();
    }
}
