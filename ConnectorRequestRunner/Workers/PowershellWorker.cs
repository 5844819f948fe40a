/*
 * Runs a connector PowerShell script for one request and turns its output into a
 * PowerShellExecutionResult. RunPowershellScript deserializes the request header and lets the
 * secure string transformer rewrite the data JSON. It then builds a small wrapper script that
 * declares named parameters and calls the script path with the & operator, binding header values
 * to those parameters. After invocation it takes the first output JSON object that carries a user
 * list, group list or password validation response, then appends formatted error and warning
 * stream records built by GetErrors and GetWarnings and logs them through LogMessages.
 */
using LogCmdlet.API.Interfaces;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SharedModels;
using SharedModels.Enums;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Management.Automation;
using System.Text;

using IPCommunicator.Models;

using ConnectorRequestRunner.Helpers;
using ConnectorRequestRunner.Workers.Interfaces;

using SharedModels.LorneTixEntities;

namespace ConnectorRequestRunner.Workers
{
    // PowerShell invoker for the execution of powershell script
    // Handling results, debug and error logs
    public sealed class PowershellWorker : IPowershellWorker
    {
        /// <summary>
        /// May be null: every log call goes through ?., so logging is skipped rather than failing
        /// when no manager is given.
        /// </summary>
        private ILogManager _logManager;
        private ISecureStringTransformer _secureStringTransformer;

        /// <summary>
        /// A null log manager is accepted, but a null transformer is logged at Critical (when a
        /// manager exists) and throws ArgumentNullException, because RunPowershellScript calls the
        /// transformer directly.
        /// </summary>
        public PowershellWorker(ILogManager logManager, ISecureStringTransformer secureStringTransformer)
        {
            // no setter method will be used because if it is null, then it can not function and this is a critical component
            _logManager = logManager;

            if (secureStringTransformer == null)
            {
                string errorMessage = $"secureStringTransformer is NULL at '{nameof(PowershellWorker)}'";
                _logManager?.LogDataOrNonDebugBroadcast(LogLevel.Critical, errorMessage, ReflectionHelper.GetFullMethodName());
                throw new ArgumentNullException(nameof(secureStringTransformer), errorMessage);
            }

            _secureStringTransformer = secureStringTransformer;
        }

        public PowershellWorker()
        {
        }

        /// <summary>Method that runs the connector PowerShell script and collects its results</summary>
        public SharedModels.PowerShellExecutionResult RunPowershellScript(string scriptPath, MessageInfo lorneTixRequest)
        {
            // A null request, or a blank Header or Data, throws ArgumentException before any
            // PowerShell instance is created; Header must hold IPHeaderParams JSON and Data the
            // request JSON handed to the script.
            if (lorneTixRequest == null || string.IsNullOrWhiteSpace(lorneTixRequest.Header) || string.IsNullOrWhiteSpace(lorneTixRequest.Data))
            {
                throw new ArgumentException($"lorneTixRequest object should be filled at {TraceHelper.GetFullMethodName()}");
            }

            using PowerShell powerShell = PowerShell.Create();

            IPHeaderParams headers = JsonConvert.DeserializeObject<IPHeaderParams>(lorneTixRequest.Header);

            // A blank ConnectorOperation is passed to GetRequestType as an empty string; in this
            // method the resulting request type only tags log entries.
            var requestType = string.IsNullOrWhiteSpace(headers.ConnectorOperation) ? StringHelper.GetRequestType("") : StringHelper.GetRequestType(headers.ConnectorOperation);
            string requestId = headers.RequestID;

            _logManager?.LogDataOrNonDebugBroadcast(
                LogLevel.Info,
                $"ConnectorRequestRunner received headers params: '{headers}'",
                ReflectionHelper.GetFullMethodName(),
                requestId: requestId,
                requestType: requestType);

            // json that contains string
            string jsonParam = lorneTixRequest.Data;

            // May be null; the log line below substitutes an empty list for display, but the
            // transformer receives the value as it is.
            var secureStringAttributeNames = headers.SecureStringAttributes;

            _logManager?.LogDataOrNonDebugBroadcast(
                LogLevel.Info,
                $"Attributes to use as secure string are: '{string.Join(", ", secureStringAttributeNames ?? new List<string>())}'.",
                ReflectionHelper.GetFullMethodName(),
                requestId: requestId,
                requestType: requestType);

            _logManager?.LogDataOrNonDebugBroadcast(
                LogLevel.Info,
                "Going to go do encrypted string transformations to secure string that is needed for PowerShell.",
                ReflectionHelper.GetFullMethodName(),
                requestId: requestId,
                requestType: requestType);

            // extract secure strings from secure string attributes
            jsonParam = _secureStringTransformer.SerializeSecureStringJsonParams(jsonParam, secureStringAttributeNames);

            _logManager?.LogDataOrNonDebugBroadcast(
                LogLevel.Info,
                "Secure string transformation is done.",
                ReflectionHelper.GetFullMethodName(),
                requestId: requestId,
                requestType: requestType);

            var connectorCommand = new StringBuilder();
            // The wrapper declares parameters whose names match the AddParameter calls below, so
            // PowerShell binds each value to its parameter by name and type.
            connectorCommand.AppendLine("Param([System.String]$requestString, [System.String]$connectorOperation," +
                                        " [System.String]$requestID, [System.Int32]$minLogLevel, [System.String]$connectorName," +
                                        " [System.Boolean]$saveSimulation, [System.Int32]$batchSize, [System.String]$requestParams," +
                                        " [System.Boolean]$isStatusLogEnabled)");
            // The path is wrapped in single quotes with each embedded single quote doubled, the
            // escape inside PowerShell single-quoted strings, so C:\a'b\run.ps1 becomes
            // &'C:\a''b\run.ps1'. The called script runs in a child scope of the wrapper, where
            // $requestString and the other parameters are readable as variables.
            connectorCommand.AppendFormat("&'{0}'", scriptPath?.Replace("'", "''"));

            powerShell.AddScript(connectorCommand.ToString());

            // Add parameters that are needed to invoke script that is implemented in connector
            powerShell.AddParameter("requestString", jsonParam);
            powerShell.AddParameter("connectorOperation", headers.ConnectorOperation);
            powerShell.AddParameter("requestID", requestId);
            powerShell.AddParameter("minLogLevel", headers.MinLogLevel);
            powerShell.AddParameter("connectorName", headers.ConnectorName);
            powerShell.AddParameter("saveSimulation", headers.SaveSimulationRequest);
            powerShell.AddParameter("batchSize", headers.BatchSize);
            // RequestParams is serialized to a JSON string because the wrapper declares
            // requestParams as System.String.
            powerShell.AddParameter("requestParams", JsonConvert.SerializeObject(headers.RequestParams));
            powerShell.AddParameter("isStatusLogEnabled", headers.IsStatusLogEnabled);

            // Returned on every path past validation; invocation failures are recorded in
            // ErrorMessages instead of being thrown.
            PowerShellExecutionResult powerShellExecutionResult = new PowerShellExecutionResult();

            try
            {
                _logManager?.LogDataOrNonDebugBroadcast(
                    LogLevel.Info,
                    $"Invoking PowerShell execution",
                    ReflectionHelper.GetFullMethodName(),
                    requestId: requestId,
                    requestType: requestType,
                    isStatusLogEnabled: headers.IsStatusLogEnabled);

                // execute powershell command
                Collection<PSObject> resultData = powerShell.Invoke();

                // Output objects are scanned in order and the loop stops at the first recognized
                // JSON object, so later output is ignored; non-JSON text and JSON objects without
                // any of the keys are skipped.
                if (resultData != null)
                {
                    foreach (PSObject psObject in resultData)
                    {
                        // The unwrapped base object's text is used, so a string written by the
                        // script is parsed as it is; a null object gives null and is skipped.
                        string responseData = psObject?.ImmediateBaseObject?.ToString();

                        if (!string.IsNullOrWhiteSpace(responseData))
                        {
                            try
                            {
                                // try to convert to JObject, because we want to differentiate
                                // Login operation and Search operation response
                                JObject jsonResult = JObject.Parse(responseData);

                                // Keys are then tried in a fixed order, userList, groupList,
                                // passwordValidationResponse, so an object holding several of them
                                // is treated as a user search response.
                                _logManager?.LogDataOrNonDebugBroadcast(
                                    LogLevel.Info,
                                    $"This is valid json object",
                                    ReflectionHelper.GetFullMethodName(),
                                    requestId: requestId,
                                    requestType: requestType,
                                    isStatusLogEnabled: headers.IsStatusLogEnabled);

                                // if response has usersList key, it is response to search user request
                                // if response has groupList key, it is response to get group members
                                // if response has none of these, it is either response to Login or
                                // it is response to SearchGroups
                                // in all response types, key message is not filled
                                if (jsonResult.TryGetValue("userList", out JToken users))
                                {
                                    _logManager?.LogDataOrNonDebugBroadcast(
                                        LogLevel.Info,
                                        $"Successfully parsed USER Search response.",
                                        ReflectionHelper.GetFullMethodName(),
                                        requestId: requestId,
                                        requestType: requestType,
                                        isStatusLogEnabled: headers.IsStatusLogEnabled);

                                    // If userList is not a JSON array the as cast yields null, so
                                    // UsersResponse stays null, yet the loop still stops here.
                                    powerShellExecutionResult.UsersResponse = users as JArray;
                                    break;
                                }

                                if (jsonResult.TryGetValue("groupList", out JToken groups))
                                {
                                    _logManager?.LogDataOrNonDebugBroadcast(
                                        LogLevel.Info,
                                        $"Successfully parsed GROUP Search response.",
                                        ReflectionHelper.GetFullMethodName(),
                                        requestId: requestId,
                                        requestType: requestType,
                                        isStatusLogEnabled: headers.IsStatusLogEnabled);

                                    // Same rule as the user list: a non-array groupList leaves
                                    // GroupsResponse null and still ends the scan.
                                    powerShellExecutionResult.GroupsResponse = groups as JArray;
                                    break;
                                }

                                // Reached only when neither list key is present.
                                if (jsonResult.TryGetValue("passwordValidationResponse", out JToken passwordResult))
                                {
                                    string jsonString = passwordResult.ToString();

                                    try
                                    {
                                        // ToObject maps the token onto
                                        // PowershellLoginOperationResponse; if that throws, the
                                        // error is recorded and the loop stops without setting
                                        // ResponseValue.
                                        powerShellExecutionResult.PasswordResponse = passwordResult.ToObject<PowershellLoginOperationResponse>();
                                    }
                                    catch (Exception e)
                                    {
                                        powerShellExecutionResult.ErrorMessages.Add($"Cannot convert password validation response - {e.Message}");
                                        break;
                                    }

                                    _logManager?.LogDataOrNonDebugBroadcast(
                                        LogLevel.Info,
                                        $"Successfully parsed Login response.",
                                        ReflectionHelper.GetFullMethodName(),
                                        requestId: requestId,
                                        requestType: requestType,
                                        isStatusLogEnabled: headers.IsStatusLogEnabled);

                                    // ResponseValue keeps the raw JSON text of the
                                    // passwordValidationResponse token, captured before
                                    // conversion.
                                    powerShellExecutionResult.ResponseValue = jsonString;

                                    break;
                                }
                            }
                            catch
                            {
                                // value could not be parsed to JObject, thus it does not have keys that we need
                                // nothing bad because this will be accepted as SearchGroup response

                                _logManager?.LogDataOrNonDebugBroadcast(
                                    LogLevel.Info,
                                    $"Cannot parse '{responseData}' to JObject (not Search or Login response)",
                                    ReflectionHelper.GetFullMethodName(),
                                    requestId: requestId,
                                    requestType: requestType,
                                    isStatusLogEnabled: headers.IsStatusLogEnabled);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception from Invoke, or one escaping the output loop, is stored with its
                // full text, and the method goes on to collect stream records instead of
                // rethrowing.
                powerShellExecutionResult.ErrorMessages.Add($"Exception at {TraceHelper.GetFullMethodName()} at invoking PowerShell - '{Environment.NewLine}{e.ToString()}{Environment.NewLine}'");
                _logManager?.LogDataOrNonDebugBroadcast(
                    LogLevel.Critical,
                    $"PowerShell exception {e}",
                    ReflectionHelper.GetFullMethodName(),
                    requestId: requestId,
                    requestType: requestType);
            }

            // Streams are read after invocation whether it succeeded or not, so stream error
            // records follow any exception message already in ErrorMessages.
            var errorMessage = GetErrors(powerShell.Streams);
            if (errorMessage.Count > 0)
            {
                powerShellExecutionResult.ErrorMessages.AddRange(errorMessage);
            }

            var warningMessages = GetWarnings(powerShell.Streams);
            if (warningMessages.Count > 0)
            {
                powerShellExecutionResult.WarningMessages.AddRange(warningMessages);
            }

            _logManager?.LogDataOrNonDebugBroadcast(
                LogLevel.Info,
                $"Exiting RunPowershellScript with '{powerShellExecutionResult.ErrorMessages.Count}' error messages",
                ReflectionHelper.GetFullMethodName(),
                requestId: requestId,
                requestType: requestType,
                isStatusLogEnabled: headers.IsStatusLogEnabled);
            // After the totals are logged, each error is logged separately at Critical and each
            // warning at Warning.
            LogMessages(powerShellExecutionResult.ErrorMessages, LogLevel.Critical, headers.RequestID, requestType, headers.IsStatusLogEnabled);

            _logManager?.LogDataOrNonDebugBroadcast(
                LogLevel.Info,
                $"Exiting RunPowershellScript with '{powerShellExecutionResult.WarningMessages.Count}' warning messages",
                ReflectionHelper.GetFullMethodName(),
                requestId: requestId,
                requestType: requestType,
                isStatusLogEnabled: headers.IsStatusLogEnabled);
            LogMessages(powerShellExecutionResult.WarningMessages, LogLevel.Warning, headers.RequestID, requestType, headers.IsStatusLogEnabled);

            return powerShellExecutionResult;
        }

        /// <summary>Log messages with log level</summary>
        /// <param name="messages">List of messages to log</param>
        /// <param name="logLevel">Log level of message</param>
        private void LogMessages(IEnumerable<string> messages, LogLevel logLevel, string requestId, SharedModels.Enums.RequestTypes requestType, bool isStatusLogEnabled)
        {
            // A null sequence logs nothing, as does an empty one.
            if (messages == null)
            {
                return;
            }

            foreach (string message in messages)
            {
                _logManager?.LogDataOrNonDebugBroadcast(
                    logLevel,
                    message,
                    ReflectionHelper.GetFullMethodName(),
                    requestId: requestId,
                    requestType: requestType,
                    isStatusLogEnabled: isStatusLogEnabled);
            }
        }

        /// <summary>
        /// Builds one text block per warning record: the record text, its message, the script
        /// position when invocation info exists, and the fully qualified warning ID when set; with
        /// no warnings the list is empty.
        /// </summary>
        private List<string> GetWarnings(PSDataStreams dataStreams)
        {
            var warningMessages = new List<string>();

            if (dataStreams.Warning.Count > 0)
            {
                foreach (WarningRecord warningRecord in dataStreams.Warning)
                {
                    var resultMessage = new StringBuilder();

                    resultMessage.Append(warningRecord.ToString());
                    resultMessage.AppendLine();

                    if (!string.IsNullOrEmpty(warningRecord.Message))
                    {
                        resultMessage.AppendFormat("Message: {0}", warningRecord.Message);
                    }

                    if (warningRecord.InvocationInfo != null)
                    {
                        resultMessage.Append(warningRecord.InvocationInfo.PositionMessage);
                        resultMessage.AppendLine();
                    }

                    if (warningRecord.FullyQualifiedWarningId != null)
                    {
                        resultMessage.AppendFormat("FullyQualifiedWarningId: {0}", warningRecord.FullyQualifiedWarningId);
                        resultMessage.AppendLine();
                    }

                    warningMessages.Add(resultMessage.ToString());
                }
            }

            return warningMessages;
        }

        /// <summary>
        /// Builds one text block per error record, adding each part only when present; for example,
        /// a record with an exception but no error details yields its text, then CategoryInfo,
        /// FullyQualifiedErrorId and Exception lines for whichever of those are set.
        /// </summary>
        private List<string> GetErrors(PSDataStreams dataStreams)
        {
            var errorMessages = new List<string>();

            if (dataStreams.Error.Count > 0)
            {
                foreach (ErrorRecord errorRecord in dataStreams.Error)
                {
                    var resultMessage = new StringBuilder();

                    resultMessage.Append(errorRecord.ToString());
                    resultMessage.AppendLine();

                    if (errorRecord.InvocationInfo != null)
                    {
                        resultMessage.Append(errorRecord.InvocationInfo.PositionMessage);
                        resultMessage.AppendLine();
                    }

                    if (errorRecord.CategoryInfo != null)
                    {
                        // The category text is rendered with the en-us culture so it reads the
                        // same whatever the machine culture.
                        var culture = CultureInfo.GetCultureInfo("en-us");
                        var categoryMessage = errorRecord.CategoryInfo.GetMessage(culture);
                        resultMessage.AppendFormat("CategoryInfo: {0}", categoryMessage);
                        resultMessage.AppendLine();
                    }

                    if (errorRecord.FullyQualifiedErrorId != null)
                    {
                        resultMessage.AppendFormat("FullyQualifiedErrorId: {0}", errorRecord.FullyQualifiedErrorId);
                        resultMessage.AppendLine();
                    }

                    if (errorRecord.Exception != null)
                    {
                        // Formatting the exception uses its ToString, which includes its type and
                        // message along with any stack trace.
                        resultMessage.AppendFormat("Exception: {0}", errorRecord.Exception);
                        resultMessage.AppendLine();
                    }

                    if (errorRecord.ErrorDetails != null)
                    {
                        resultMessage.AppendLine("Error details:");
                        resultMessage.AppendFormat("Message: {0}", errorRecord.ErrorDetails.Message);
                        resultMessage.AppendLine();
                        // No line break follows the recommended action, so the block ends on this
                        // line.
                        resultMessage.AppendFormat("Recomended action: {0}", errorRecord.ErrorDetails.RecommendedAction);
                    }

                    errorMessages.Add(resultMessage.ToString());
                }
            }

            return errorMessages;
        }
    }
}
