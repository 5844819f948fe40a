/*
 * Builds one unbatched JSON response for an execution result and passes it to the given ISender.
 * It first copies its own LogResponse flag onto that sender. The request's id, queue name, type id
 * and correlation id go along with the operation.
 */
using System.Threading.Tasks;
using LogCmdlet.API.Interfaces;
using RabbitMQOperator.Interfaces;
using SharedModels;
using SharedModels.Entities;

namespace RabbitMQOperator.Workers
{
	class ResponseSender : IResponseSender
	{
		IResponseBuilder _responseBuilder;

		public bool LogResponse { get; set; }

		public ResponseSender(IResponseBuilder responseBuilder)
		{
			_responseBuilder = responseBuilder ?? throw new System.ArgumentNullException(nameof(responseBuilder), "IResponseBuilder should not be null");
		}

		public Task Send(PowerShellExecutionResult executionResult, RequestParams requestParams, string operation, ISender sender)
		{
			string response = _responseBuilder.BuildSingleResponse(executionResult, requestParams);
			sender.LogResponse = LogResponse;
			return sender.SendRequest(response, requestParams.RequestId, requestParams.QueueName, operation, requestParams.TypeId, requestParams.CorrelationID);
		}
	}
}
