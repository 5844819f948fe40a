/*
 * Contract for sending a PowerShell execution result through a given ISender, with optional
 * response logging.
 */
using SharedModels;
using SharedModels.Entities;
using System.Threading.Tasks;

namespace RabbitMQOperator.Interfaces
{
    public interface IResponseSender
    {
        Task Send(PowerShellExecutionResult executionResult, RequestParams requestParams, string operation, ISender sender);

        bool LogResponse { get; set; }
    }
}
