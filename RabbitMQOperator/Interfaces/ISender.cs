/*
 * Contract for a disposable message publisher; callers pass the body plus optional routing and
 * header values.
 */
using System;
using System.Threading.Tasks;

namespace RabbitMQOperator.Interfaces
{
    public interface ISender : IDisposable
    {
        Task SendRequest(string message, string requestId = null, string queueName = null, string operation = null, string typeId = null, string correlationID = null);

        bool LogResponse { get; set; }
    }
}
