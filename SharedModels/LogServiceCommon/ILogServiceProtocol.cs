using System;
using System.ServiceModel;

namespace LogServiceCommon
{
    /// <summary>
    /// The log service endpoint's contract, shared by the service and its clients.
    /// </summary>
    [ServiceContract]
    public interface ILogServiceProtocol
    {
        [OperationContract]
        void WriteLog(string message, int logLevel, DateTimeOffset eventTime, string eventSource = null, string requestID = null, string identityValue = null);
    }
}
