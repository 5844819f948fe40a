/*
 * Runs a connector PowerShell script for one request and gathers what it returned.
 * RunPowershellScript checks the request, decodes the JSON header, wraps the script path in a
 * small script that declares the request values as parameters, invokes it, and scans the output
 * for the first JSON object carrying a user list, group list or password validation response.
 * Errors and warnings from the PowerShell streams are then added to the result and written to the
 * log, and the PowerShell instance is disposed on every path after it is created. The log manager
 * is optional; every write is skipped when it is null.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;

using Microsoft.PowerShell;
using Newtonsoft.Json;
using LogCmdlet.API.Interfaces;
using ConnectorRequestRunner.Workers.Interfaces;
using IPCommunicator.Models;
using System.Text;
using System.Collections;
using System.Linq;
using SharedModels.Enums;
using SharedModels;
using ConnectorRequestRunner.Helpers;

using PowershellPasswordValidationResponse = SharedModels.LorneTixEntities.PowershellLoginOperationResponse;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace ConnectorRequestRunner.Workers
{
    public sealed class PowershellWorker : IPowershellWorker
    {
        ILogManager _logManager;

        public PowershellWorker(ILogManager logManager)
        {
            _logManager = logManager;
        }

        /// <summary>
        /// Leaves the log manager null, so the worker runs without logging.
        /// </summary>
        public PowershellWorker()
        {

        }

        public PowerShellExecutionResult RunPowershellScript(string scriptPath, MessageInfo lorneTixRequest)
        {
            // Header and Data must both hold non-blank text; otherwise ArgumentException is thrown
            // before any PowerShell instance exists.
            if (lorneTixRequest == null || string.IsNullOrWhiteSpace(lorneTixRequest.Header) || string.IsNullOrWhiteSpace(lorneTixRequest.Data))
            {
                throw new ArgumentException("lorneTixRequest object should be filled at " + TraceHelper.GetFullMethodName());
            }

            InitialSessionState initialSessionState = InitialSessionState.CreateDefault2();
            // Execution policies exist on Windows only; elsewhere every script runs unrestricted.
            if (OperatingSystem.IsWindows())
            {
                initialSessionState.ExecutionPolicy = ExecutionPolicy.Unrestricted;
            }

            // Creating powerShell objeect
            PowerShell powerShell = PowerShell.Create(initialSessionState);
            try
            {
                // The header is JSON; malformed text throws here and leaves the method after the
                // PowerShell instance is disposed.
                var ipHeader = JsonConvert.DeserializeObject<IPHeaderParams>(lorneTixRequest.Header);
                _logManager?.WriteDBLog(LogLevel.Debug.ToInt32(), "ConnectorRequestRunner received headers params: '" + ipHeader + "'");

                var script = new StringBuilder();
                // The wrapper declares one parameter per request value; because & runs the
                // connector script in a child scope, that script can read $requestString,
                // $connectorOperation and the rest as variables from its caller.
                script.AppendLine("Param([System.String]$requestString, [System.String]$connectorOperation, [System.String]$requestID, [System.Int32]$minLogLevel, [System.String]$connectorName, [System.Boolean]$saveSimulation, [System.Int32]$batchSize, [System.String]$requestParams)");
                // Escaping doubles single quotes, so a path like C:\o'x\Connector.ps1 becomes
                // &'C:\o''x\Connector.ps1' and cannot end the quoted string early; a null path
                // becomes &''.
                script.AppendFormat("&'{0}'", CodeGeneration.EscapeSingleQuotedStringContent(scriptPath ?? string.Empty));

                powerShell.AddScript(script.ToString());
                powerShell.AddParameter("requestString", lorneTixRequest.Data);
                powerShell.AddParameter("connectorOperation", ipHeader.ConnectorOperation);
                powerShell.AddParameter("requestID", ipHeader.RequestID);
                powerShell.AddParameter("minLogLevel", ipHeader.MinLogLevel);
                powerShell.AddParameter("connectorName", ipHeader.ConnectorName);
                powerShell.AddParameter("saveSimulation", ipHeader.SaveSimulationRequest);
                powerShell.AddParameter("batchSize", ipHeader.BatchSize);
                // RequestParams is passed as JSON text because the wrapper types $requestParams as
                // a string.
                powerShell.AddParameter("requestParams", JsonConvert.SerializeObject(ipHeader.RequestParams));

                var result = new PowerShellExecutionResult();
                try
                {
                    _logManager?.WriteDBLog(LogLevel.Debug.ToInt32(), "Invoking PowerShell execution");
                    // Invoke blocks until the script ends; a terminating error thrown here is
                    // caught below and recorded rather than thrown to the caller.
                    var output = powerShell.Invoke();

                    if (output != null)
                    {
                        foreach (var item in output)
                        {
                            // ImmediateBaseObject unwraps the PSObject, so a string the script
                            // wrote is tested as that string; null and blank rows are skipped.
                            var rowStr = item?.ImmediateBaseObject?.ToString();
                            if (string.IsNullOrWhiteSpace(rowStr))
                            {
                                continue;
                            }

                            try
                            {
                                // Rows that are not a JSON object, such as plain text or an array,
                                // throw here and are only logged at Debug level before the next
                                // row is tried.
                                var jObject = JObject.Parse(rowStr);
                                _logManager?.WriteDBLog(LogLevel.Debug.ToInt32(), "This is valid json object");

                                // Keys are checked in this order and the loop stops at the first
                                // match, so an object holding both userList and groupList fills
                                // only UsersResponse and later rows are ignored.
                                if (jObject.TryGetValue("userList", out var usersSourceResponse))
                                {
                                    _logManager?.WriteDBLog(LogLevel.Debug.ToInt32(), "Successfully parsed USER Search response.");
                                    // as JArray yields null when userList is not an array, e.g.
                                    // "userList": null, and the loop still stops.
                                    result.UsersResponse = usersSourceResponse as JArray;
                                    break;
                                }

                                if (jObject.TryGetValue("groupList", out var groupsSourceResponse))
                                {
                                    _logManager?.WriteDBLog(LogLevel.Debug.ToInt32(), "Successfully parsed GROUP Search response.");
                                    result.GroupsResponse = groupsSourceResponse as JArray;
                                    break;
                                }

                                if (jObject.TryGetValue("passwordValidationResponse", out var passwordResponse))
                                {
                                    // ResponseValue keeps the raw JSON text of the token; if
                                    // ToObject fails, the catch below logs the row and neither
                                    // field is set, so scanning continues.
                                    var responseValue = passwordResponse.ToString();
                                    result.PasswordResponse = passwordResponse.ToObject<PowershellPasswordValidationResponse>();
                                    _logManager?.WriteDBLog(LogLevel.Debug.ToInt32(), "Successfully parsed Login response.");
                                    result.ResponseValue = responseValue;
                                    break;
                                }
                            }
                            catch
                            {
                                _logManager?.WriteDBLog(LogLevel.Debug.ToInt32(), "Cannot parse '" + rowStr + "' to JObject (not Search or Login response)");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception from Invoke does not end the method: the message is stored and
                    // the stream errors and warnings are still collected below.
                    result.ErrorMessages.Add($"Exception at {TraceHelper.GetFullMethodName()} at invoking PowerShell - '{Environment.NewLine + ex.ToString() + Environment.NewLine}'");
                    _logManager?.WriteDBLog(LogLevel.Error.ToInt32(), $"PowerShell exception {ex.ToString()}", requestID: ipHeader.RequestID);
                }

                // Stream records are read after Invoke, so errors the script wrote without
                // stopping also reach ErrorMessages, after any Invoke exception.
                var errors = GetErrors(powerShell.Streams);
                if (errors.Count > 0)
                {
                    result.ErrorMessages.AddRange(errors);
                }

                var warnings = GetWarnings(powerShell.Streams);
                if (warnings.Count > 0)
                {
                    result.WarningMessages.AddRange(warnings);
                }

                _logManager?.WriteDBLog(LogLevel.Info.ToInt32(), $"Exiting RunPowershellScript with '{result.ErrorMessages.Count}' error messages");
                // Every collected message is logged one by one with the header's request ID.
                LogMessages(result.ErrorMessages, LogLevel.Error, ipHeader.RequestID);

                _logManager?.WriteDBLog(LogLevel.Info.ToInt32(), $"Exiting RunPowershellScript with '{result.WarningMessages.Count}' warning messages");
                LogMessages(result.WarningMessages, LogLevel.Warning, ipHeader.RequestID);

                return result;
            }
            finally
            {
                powerShell?.Dispose();
            }
        }

        /// <summary>
        /// A null list logs nothing; each message becomes its own Error or Warning entry, with the
        /// level cast to its integer value.
        /// </summary>
        private void LogMessages(IEnumerable<string> messages, LogLevel logLevel, string requestId)
        {
            if(messages == null)
            {
                return;
            }

            foreach (var item in messages)
            {
                _logManager?.WriteDBLog((int)logLevel, item, requestID: requestId);
            }
        }

        /// <summary>
        /// Get the list of warnings written by the powershell script in the warning pipeline.
        /// </summary>
        /// <param name="dataStreams"></param>
        /// <returns></returns>
        private List<string> GetWarnings(PSDataStreams dataStreams)
        {
            var result = new List<string>();
            // Each warning becomes one text block: the record text, its message, the script
            // position when known and the warning identifier.
            if (dataStreams.Warning.Count > 0)
            {
                foreach (WarningRecord wr in dataStreams.Warning)
                {
                    var errMessage = new StringBuilder();
                    errMessage.Append(wr.ToString());
                    errMessage.AppendLine();

                    if (!String.IsNullOrEmpty(wr.Message))
                        errMessage.AppendFormat("Message: {0}", wr.Message);
                    if (wr.InvocationInfo != null)
                    {
                        errMessage.Append(wr.InvocationInfo.PositionMessage);
                        errMessage.AppendLine();
                    }

                    if (wr.FullyQualifiedWarningId != null)
                    {
                        errMessage.AppendFormat("FullyQualifiedWarningId: {0}", wr.FullyQualifiedWarningId);
                        errMessage.AppendLine();
                    }

                    result.Add(errMessage.ToString());
                }
            }

            return result;
        }

        /// <summary>
        /// Get the list of errors written by the powershell script in the error pipeline.
        /// </summary>
        /// <param name="dataStreams"></param>
        /// <returns></returns>
        private List<string> GetErrors(PSDataStreams dataStreams)
        {
            var result = new List<string>();
            if (dataStreams.Error.Count > 0)
            {
                // Each error becomes one multi-line block with the record text, script position,
                // category, identifier, exception and error details, skipping parts that are null.
                foreach (ErrorRecord err in dataStreams.Error)
                {
                    var errMessage = new StringBuilder();
                    errMessage.Append(err.ToString());
                    errMessage.AppendLine();

                    if (err.InvocationInfo != null)
                    {
                        errMessage.Append(err.InvocationInfo.PositionMessage);
                        errMessage.AppendLine();
                    }

                    if (err.CategoryInfo != null)
                    {
                        // Category text is built with the en-US culture so the message does not
                        // change with the machine's language settings.
                        CultureInfo cultureInfo = CultureInfo.GetCultureInfo("en-us");
                        var msg = err.CategoryInfo.GetMessage(cultureInfo);
                        errMessage.AppendFormat("CategoryInfo: {0}", msg);
                        errMessage.AppendLine();
                    }

                    if (err.FullyQualifiedErrorId != null)
                    {
                        errMessage.AppendFormat("FullyQualifiedErrorId: {0}", err.FullyQualifiedErrorId);
                        errMessage.AppendLine();
                    }

                    if (err.Exception != null)
                    {
                        errMessage.AppendFormat("Exception: {0}", err.Exception);
                        errMessage.AppendLine();
                    }

                    if (err.ErrorDetails != null)
                    {
                        errMessage.AppendLine("Error details:");
                        errMessage.AppendFormat("Message: {0}", err.ErrorDetails.Message);
                        errMessage.AppendLine();
                        errMessage.AppendFormat("Recomended action: {0}", err.ErrorDetails.RecommendedAction);
                    }

                    result.Add(errMessage.ToString());
                }
            }

            return result;
        }
    }
}
