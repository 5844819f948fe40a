/*
 * Turns a PowerShellExecutionResult and its RequestParams into compact JSON response strings.
 * ResponseDirector fixes the order of DataResponseBuilder calls: create the response from request
 * fields, then record either a failure with joined error messages or a success with search lists,
 * warnings and optional login data. When the users list, or failing that the groups list, holds
 * more entries than the batch size, a ResponseSplitter cuts it into batches. The director then
 * runs once per batch on a copy of the result. BuildSingleResponse never splits.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;
using LogCmdlet.API.Enums;
using LogCmdlet.API.Interfaces;
using RabbitMQOperator.Interfaces;
using RabbitMQOperator.Extensions;
using SharedModels;
using SharedModels.Entities;
using SharedModels.LorneTixEntities;

namespace RabbitMQOperator.Workers
{
	class ResponseBuilder : IResponseBuilder
	{
		private ILogManager _logManager;
		private uint _batchSize;

		public ResponseBuilder(ILogManager logManager, uint batchSize)
		{
			_logManager = logManager;
			// A batch size of 0 becomes 1, so the splitting loop always advances. The other
			// constructor passes 1000.
			_batchSize = batchSize > 0 ? batchSize : 1;
		}

		public ResponseBuilder(ILogManager logManager)
			: this(logManager, 1000)
		{ }

		public ReadOnlyCollection<string> BuildResponse(PowerShellExecutionResult executionResultData, RequestParams requestParams)
		{
			IEnumerable<PowershellDataResponse> listResponse;
			int batchSize = (int)_batchSize;
			DataResponseBuilder responseBuilder = new DataResponseBuilder(_logManager);

			// Users are checked first, so when both lists are too large only the users list is
			// split. A count equal to the batch size is not split: 1000 users with a batch of 1000
			// give one response.
			if (executionResultData != null && executionResultData.UsersResponse?.Count > batchSize)
			{
				UserResponseSplitter responseSplitter = new UserResponseSplitter(executionResultData, requestParams, batchSize, responseBuilder);
				// For example, 2500 users with a batch of 1000 give three responses holding 1000,
				// 1000 and 500 users.
				listResponse = responseSplitter.Split();
			}
			else if (executionResultData != null && executionResultData.GroupsResponse?.Count > batchSize)
			{
				GroupResponseSplitter responseSplitter = new GroupResponseSplitter(executionResultData, requestParams, batchSize, responseBuilder);
				listResponse = responseSplitter.Split();
			}
			else
			{ 
				ResponseDirector responseDirector = new ResponseDirector(executionResultData, requestParams);
				responseDirector.CreateResponse(responseBuilder);
				PowershellDataResponse result = responseBuilder.GetResult();
				listResponse = new PowershellDataResponse[] { result };
			}
			
			// Each response becomes one JSON string with no indentation, in batch order.
			return listResponse.Select(s => JsonConvert.SerializeObject(s, Formatting.None))
					.ToList()
					.AsReadOnly();
		}

		public string BuildSingleResponse(PowerShellExecutionResult executionResultData, RequestParams requestParams)
		{
			DataResponseBuilder responseBuilder = new DataResponseBuilder(_logManager);
			ResponseDirector responseDirector = new ResponseDirector(executionResultData, requestParams);
			responseDirector.CreateResponse(responseBuilder);
			return JsonConvert.SerializeObject(responseBuilder.GetResult(), Formatting.None);
		}

		/// <summary>
		/// Subclasses say which array to cut and how to put one batch back into a copy of the
		/// result. One DataResponseBuilder serves every batch. This works because each
		/// CreateResponse call allocates a new response object, leaving earlier results untouched.
		/// </summary>
		private abstract class ResponseSplitter
		{
			private int _batchSize;
			private RequestParams _requestParams;
			private DataResponseBuilder _responseBuilder;

			public ResponseSplitter(RequestParams requestParams, int batchSize, DataResponseBuilder responseBuilder)
			{
				_batchSize = batchSize;
				_requestParams = requestParams;
				_responseBuilder = responseBuilder;
			}

			protected abstract Newtonsoft.Json.Linq.JArray GetArray();

			protected abstract PowerShellExecutionResult GetExecutionResult(Newtonsoft.Json.Linq.JArray array);

			public IEnumerable<PowershellDataResponse> Split()
			{
				List<PowershellDataResponse> dataResponses = new List<PowershellDataResponse>();
				Newtonsoft.Json.Linq.JToken[] partialResponse = null;
				// A null array counts as empty, which yields zero responses.
				Newtonsoft.Json.Linq.JArray response = GetArray() ?? new Newtonsoft.Json.Linq.JArray();

				for (int i = 0; i < response.Count; i += _batchSize)
				{
					// A full batch while enough items remain, otherwise the remainder. With 2500
					// items and a batch of 1000, i takes 0, 1000 and 2000, giving sizes 1000, 1000
					// and 500.
					if (response.Count - i >= _batchSize)
					{
						partialResponse = new Newtonsoft.Json.Linq.JToken[_batchSize];
					}
					else
					{
						partialResponse = new Newtonsoft.Json.Linq.JToken[response.Count - i];
					}

					for (int j = 0; j < partialResponse.Length; j++)
					{
						partialResponse[j] = response[i + j];
					}

					Newtonsoft.Json.Linq.JArray jArray = new Newtonsoft.Json.Linq.JArray(partialResponse);
					PowerShellExecutionResult executionResult = GetExecutionResult(jArray);

					ResponseDirector responseDirector = new ResponseDirector(executionResult, _requestParams);
					responseDirector.CreateResponse(_responseBuilder);
					// The result must be taken now, before the next round's CreateResponse
					// replaces the builder's response object.
					dataResponses.Add(_responseBuilder.GetResult());
				}
				return dataResponses;
			}
		}

		private class UserResponseSplitter : ResponseSplitter
		{
			private PowerShellExecutionResult _powerShellExecutionResult;

			public UserResponseSplitter(PowerShellExecutionResult powerShellExecutionResult, RequestParams requestParams, int batchSize, DataResponseBuilder responseBuilder)
				:base(requestParams, batchSize, responseBuilder)
			{
				_powerShellExecutionResult = powerShellExecutionResult;
			}

			protected override Newtonsoft.Json.Linq.JArray GetArray() => _powerShellExecutionResult.UsersResponse;

			protected override PowerShellExecutionResult GetExecutionResult(Newtonsoft.Json.Linq.JArray array)
			{
				// Only the users list is swapped for the batch. Errors, warnings, groups and login
				// data come from Copy() of the original, so every batch carries them.
				PowerShellExecutionResult executionResult = _powerShellExecutionResult.Copy();
				executionResult.UsersResponse = array;
				return executionResult;
			}
		}

		private class GroupResponseSplitter : ResponseSplitter
		{
			private PowerShellExecutionResult _powerShellExecutionResult;

			public GroupResponseSplitter(PowerShellExecutionResult powerShellExecutionResult, RequestParams requestParams, int batchSize, DataResponseBuilder responseBuilder)
				: base(requestParams, batchSize, responseBuilder)
			{
				_powerShellExecutionResult = powerShellExecutionResult;
			}

			protected override Newtonsoft.Json.Linq.JArray GetArray() => _powerShellExecutionResult.GroupsResponse;

			protected override PowerShellExecutionResult GetExecutionResult(Newtonsoft.Json.Linq.JArray array)
			{
				// Same as the users splitter, but here the groups list is swapped.
				PowerShellExecutionResult executionResult = _powerShellExecutionResult.Copy();
				executionResult.GroupsResponse = array;
				return executionResult;
			}
		}

		private class ResponseDirector
		{
			private PowerShellExecutionResult _executionResultData;
			private RequestParams _requestParams;

			public ResponseDirector(PowerShellExecutionResult executionResultData, RequestParams requestParams)
			{
				_executionResultData = executionResultData;
				_requestParams = requestParams;
			}

			/// <summary>
			/// A null or empty error list counts as success; a single error means failure.
			/// </summary>
			private bool IsResponseSuccessful(PowerShellExecutionResult executionResultData)
			{
				if (executionResultData.ErrorMessages != null && executionResultData.ErrorMessages.Count > 0)
				{
					return false;
				}
				return true;
			}

			/// <summary>
			/// Joins the non-blank messages, each followed by a newline: "a", " ", "b" gives "a",
			/// newline, "b", newline. A null or empty list gives an empty string.
			/// </summary>
			private string GetMessageStringFromList(IEnumerable<string> listOfMessages)
			{
				if (listOfMessages == null || listOfMessages.Count() == 0)
				{
					return string.Empty;
				}

				var messageSb = new System.Text.StringBuilder();

				foreach (var msg in listOfMessages)
				{
					if (!string.IsNullOrWhiteSpace(msg))
					{
						messageSb.AppendLine(msg);
					}
				}

				return messageSb.ToString();
			}

			public void CreateResponse(DataResponseBuilder responseBuilder)
			{
				// Must come first, because it allocates the response object that every later
				// setter writes into.
				responseBuilder.CreateResponse(_requestParams);

				if (!IsResponseSuccessful(_executionResultData))
				{
					responseBuilder.SetResponseFailStatus(GetMessageStringFromList(_executionResultData.ErrorMessages));
					// The early return means a failed result carries no search lists, warnings or
					// login data.
					return;
				}

				responseBuilder.SetSuccess();
				responseBuilder.SetSearchResult(_executionResultData);
				// On success, warnings go into the same errorText field that failures use.
				responseBuilder.SetWarningResult(GetMessageStringFromList(_executionResultData.WarningMessages));

				PowershellLoginOperationResponse loginResponse = _executionResultData.PasswordResponse;
				if (loginResponse != null)
				{
					// Called last because its THROW_FAIL handling may overturn the success status
					// set above.
					responseBuilder.SetLoginValidationResult(loginResponse);
				}
			}
		}
		/// <summary>
		/// Holds one response object at a time. CreateResponse must run before any setter, or the
		/// setters hit a null response.
		/// </summary>
		private class DataResponseBuilder
		{
			private ILogManager _logManager;
			private PowershellDataResponse _powershellDataResponse;
			public DataResponseBuilder(ILogManager logManager)
			{
				_logManager = logManager;
			}

			public PowershellDataResponse GetResult()
			{
				return _powershellDataResponse;
			}

			public void SetWarningResult(string message)
			{
				_powershellDataResponse.errorText = message;
			}
			public void SetSearchResult(PowerShellExecutionResult executionResultData)
			{
				_powershellDataResponse.userList = executionResultData.UsersResponse;
				_powershellDataResponse.groupList = executionResultData.GroupsResponse;
			}
			public void SetSuccess()
			{
				_powershellDataResponse.status = PowershellResponseStatus.SUCCESS;
				_powershellDataResponse.success = true;
			}
			/// <summary>
			/// This overload also stores the message. The overload with no arguments leaves
			/// errorText as it was.
			/// </summary>
			public void SetResponseFailStatus(string message)
			{
				SetResponseFailStatus();
				_powershellDataResponse.errorText = message;
			}
			/// <summary>
			/// Marks failure in three fields together (status, success and failure) and sets the
			/// error code to USER_ACTION.
			/// </summary>
			public void SetResponseFailStatus()
			{
				_powershellDataResponse.status = PowershellResponseStatus.FAILURE;
				_powershellDataResponse.errorCode = PowershellResponseErrorCode.USER_ACTION;
				_powershellDataResponse.success = false;
				_powershellDataResponse.failure = true;
			}
			public void CreateResponse(RequestParams requestParams)
			{
				_powershellDataResponse = new PowershellDataResponse();
				_powershellDataResponse.identity = requestParams.IdentityValue;
				_powershellDataResponse.objectType = requestParams.ObjType;
				_powershellDataResponse.managedSystemId = requestParams.ManagedSystemId;
				_powershellDataResponse.applicationId = requestParams.ApplicationID;
				_powershellDataResponse.parentAuditLogId = requestParams.ParentAuditLogId;
				_powershellDataResponse.provisionRequestId = requestParams.ProvisionRequestId;
				_powershellDataResponse.requestCreatedForSyncId = requestParams.RequestCreatedForSyncId;
			}

			/// <summary>
			/// Copies the login fields first, so they stay on the response even when THROW_FAIL
			/// then turns it into a failure. The search lists and warning text set earlier are also
			/// kept.
			/// </summary>
			public void SetLoginValidationResult(PowershellLoginOperationResponse loginResponse)
			{
				_logManager?.WriteDBLog(LEVEL.DEBUG, $"LOGIN response was successfully deserialized to '{typeof(PowershellLoginOperationResponse)}'");

				_powershellDataResponse.passwordExpirationDate = loginResponse.passwordExpirationDate;
				_powershellDataResponse.daysToExpiration = loginResponse.daysToExpiration;
				_powershellDataResponse.passwordChangeNeeded = loginResponse.passwordChangeNeeded;
				_powershellDataResponse.accountEnabled = loginResponse.accountEnabled;
				_powershellDataResponse.accountFound = loginResponse.accountFound;
				_powershellDataResponse.communicationException = loginResponse.communicationException;

				_logManager?.WriteDBLog(LEVEL.DEBUG, $"LOGIN response parameters are set to values that were specified by connector.");

				if (loginResponse.THROW_FAIL) //handle script error
				{
					_logManager?.WriteDBLog(LEVEL.DEBUG, $"Connector indicated THROW_FAIL - so switching response status to FAIL for sending to LorneTix.");
					SetResponseFailStatus();
				}
			}
		}
	}
}
