/*
 * Contract for turning a PowerShell execution result for a request into several response strings
 * or into a single one.
 */
using SharedModels;
using SharedModels.Entities;
using System.Collections.ObjectModel;

namespace RabbitMQOperator.Interfaces
{
    public interface IResponseBuilder
    {
        ReadOnlyCollection<string> BuildResponse(PowerShellExecutionResult executionResultData, RequestParams requestParams);
        string BuildSingleResponse(PowerShellExecutionResult executionResultData, RequestParams requestParams);
    }
}
