/*
 * Sends a PowerShell user and group query result back over RabbitMQ as a cmdlet. ProcessRecord
 * reads the shared log configuration and builds connection parameters for every configured queue,
 * but uses only the first. It turns the JSON inputs into a PowerShellExecutionResult and
 * RequestParams, picks a sender from the operation name, and hands everything to ResponseSender,
 * whose ResponseBuilder is given the configured search response batch size. The sender is disposed
 * before the log manager because the using blocks are nested.
 */
using ConfigManager;
using LogCmdlet.API.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQOperator.Communication;
using RabbitMQOperator.Communication.Enums;
using RabbitMQOperator.Entities;
using RabbitMQOperator.Interfaces;
using SharedModels;
using SharedModels.Entities;
using System;
using System.Linq;
using System.Management.Automation;
using ConfigManager.ConfigEntities;
using CryptCmdlet.API;
using CryptCmdlet.Workers;
using RabbitMQOperator.Workers;

namespace RabbitMQOperator.API
{
    [Cmdlet(VerbsCommunications.Send, "ToLorneTix")]
    public class RabbitMQResponseCmdLet : Cmdlet
    {
        /// <summary>
        /// Optional JSON array; a null or whitespace value becomes a null UsersResponse.
        /// </summary>
        [Parameter]
        public string UserResult { get; set; }

        [Parameter]
        public string GroupResult { get; set; }

        /// <summary>
        /// Deserialized into RequestParams and passed unchanged to ResponseSender.
        /// </summary>
        [Parameter(Mandatory = true)]
        public string RequestParamsJson { get; set; }

        [Parameter(Mandatory = true)]
        public string Operation { get; set; }

        protected override void ProcessRecord()
        {
            var config = LogCmdlet.Helpers.LogHelper.Config;

            using (ILogManager logManager = new LogCmdlet.API.CmdLetLogManager("Send-ToLorneTix cmdlet"))
            {
                var connectionParamsBuilder = new RabbitMQConnectionParamsBuilder(new SymmetricCrypt(new DPAPIWorker()), logManager);
                connectionParamsBuilder.SetQueueConnectionsConfig(config.RabbitMQQueues.Select(queue => new ConnectionConfig(config, queue)));
                // First() throws InvalidOperationException when no queue is configured, and every
                // queue after the first is ignored.
                var connectionParams = connectionParamsBuilder.Build().First();

                // A non-blank value must be a JSON array, or JArray.Parse throws before anything
                // is sent.
                var executionResult = new PowerShellExecutionResult()
                {
                    UsersResponse = string.IsNullOrWhiteSpace(UserResult) ? null : JArray.Parse(UserResult),
                    GroupsResponse = string.IsNullOrWhiteSpace(GroupResult) ? null : JArray.Parse(GroupResult)
                };
                var requestParams = JsonConvert.DeserializeObject<RequestParams>(RequestParamsJson);

                // The match ignores case, so "testconnection" also selects the broadcast path, and
                // any other value selects the data path.
                var communicationType = string.Equals(Operation, "TestConnection", StringComparison.OrdinalIgnoreCase)
                    ? CommunicationType.BroadcastDashboard : CommunicationType.Data;

                using (ISender sender = communicationType == CommunicationType.BroadcastDashboard
                    ? new RabbitMQBroadcastSender(new RabbitMQBroadcastConnectionParams(connectionParams), logManager)
                    : new RabbitMQDataSender(connectionParams, logManager))
                {
                    var responseSender = new ResponseSender(new ResponseBuilder(logManager, connectionParams.SearchResponseBatchSize))
                    {
                        LogResponse = connectionParams.LogSearchResponses
                    };
                    // Blocks until the send finishes; GetAwaiter().GetResult() rethrows the
                    // original exception rather than wrapping it in an AggregateException.
                    responseSender.Send(executionResult, requestParams, Operation, sender).GetAwaiter().GetResult();
                }
            }
        }
    }
}
