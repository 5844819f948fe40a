/*
 * Publishes a message directly to a named queue through the default exchange, setting per-call
 * operation and response type headers. SendRequest checks the message, derives the response type
 * from the request type id, chooses the given destination queue or the configured response queue,
 * and opens a connection and channel for this call only. It then publishes, logs the outcome and
 * closes everything in finally. Header values are written into the inherited _headers dictionary,
 * so a value set by one call stays for later calls on the same instance until overwritten.
 */
using LogCmdlet.API.Interfaces;
using RabbitMQOperator.Entities;
using RabbitMQOperator.Interfaces;
using RabbitMQ.Client;
using System;
using System.Text;
using System.Threading.Tasks;
using static RabbitMQOperator.Helper.Constants;

namespace RabbitMQOperator.Communication
{
    internal class RabbitMQDataSender : BaseRabbitMQSender
    {
        public RabbitMQDataSender(RabbitMQConnectionParams connectionParams, ILogManager logManager) : base(connectionParams, logManager)
        {
        }

        /// <summary>
        /// Also sets LogResponse, which decides whether the full message body is logged after a
        /// successful publish.
        /// </summary>
        public RabbitMQDataSender(RabbitMQConnectionParams connectionParams, ILogManager logManager, bool logResponse) : this(connectionParams, logManager)
        {
            LogResponse = logResponse;
        }

        private string GetResponseType(string typeId, string requestId)
        {
            _logManager?.WriteDBLog(
                type: LogMessageType.Info,
                message: $"Invoked GetResponseType. Request type is '{typeId}'",
                requestId: requestId);
            // Strip the Request suffix from the requestType to create
            // the responseType
            // A type id without the Request word is kept as it is
            var idx = typeId?.LastIndexOf("Request") ?? -1;
            // LastIndexOf replaces only the last "Request" and drops whatever follows it:
            // "CreateUserRequest" gives "CreateUserResponse", "RequestXRequestDto" gives
            // "RequestXResponse", and a null typeId gives null.
            var responseType = idx < 0 ? typeId : typeId.Substring(0, idx) + "Response";
            _logManager?.WriteDBLog(
                type: LogMessageType.Info,
                message: $"Replaced response suffix (Request->Response) = '{responseType}'",
                requestId: requestId);
            return responseType;
        }

        /// <summary>
        /// Adds or overwrites, so a second send on the same instance does not make Dictionary.Add
        /// throw on an existing key.
        /// </summary>
        private void SetHeaderValue(string key, object value)
        {
            if (_headers.ContainsKey(key))
            {
                _headers[key] = value;
            }
            else
            {
                _headers.Add(key, value);
            }
        }

        public override async Task SendRequest(string message, string requestId, string destinationQueue = null, string operation = null, string typeId = null, string correlationID = null)
        {
            string responseType = string.Empty;

            if (message == null)
            {
                throw new ArgumentException("Message cannot be null at SendRequest");
            }

            // Set up an operation. This will only be done
            // by the Sender. Not the Receiver.
            if (!string.IsNullOrWhiteSpace(operation))
            {
                // Without an operation, the headers are left as they are and responseType stays
                // empty, which is also what the success log shows.
                responseType = GetResponseType(typeId, requestId);

                SetHeaderValue(HeaderConstants.APIName, operation);

                SetHeaderValue(HeaderConstants.ResponseType, responseType);
            }

            // Could use a ternary operator here, but
            // this looked nicer for readability
            string queue;
            // A blank destination falls back to the configured response queue, and to an empty
            // string when that is null.
            if (!string.IsNullOrWhiteSpace(destinationQueue))
            {
                queue = destinationQueue;
            }
            else
            {
                queue = _connectionParams.ResponseQueueName ?? string.Empty;
            }

            // This check comes after the headers are updated, so a missing host throws with the
            // new header values already stored.
            if (string.IsNullOrWhiteSpace(_connectionParams.BrokerHost))
            {
                throw new ArgumentException("_connectionParams.BrokerHost should be set for RMQSender.SendRequest");
            }
            var factory = SetupConnectionFactory();

            IConnection connection = null;
            IChannel channel = null;

            try
            {
                connection = await factory.CreateConnectionAsync();
                channel = await connection.CreateChannelAsync();

                // Unlike the broadcast sender, Persistent is not set here.
                var props = new BasicProperties
                {
                    ContentType = "application/json",
                    ContentEncoding = "UTF8",
                    Headers = _headers
                };

                if (!string.IsNullOrWhiteSpace(correlationID))
                {
                    props.CorrelationId = correlationID;
                }

                // The default exchange, with an empty name, routes by queue name, so the routing
                // key is the target queue itself.
                await channel.BasicPublishAsync(
                    exchange: string.Empty,
                    routingKey: queue,
                    mandatory: true,
                    basicProperties: props,
                    body: Encoding.UTF8.GetBytes(message)
                );

                // Logged only after the publish returns; an exception skips all logging and
                // propagates once the finally block has run.
                _logManager?.WriteDBLog(
                    type: LogMessageType.LorneTixSuccess,
                    message: $"Sent to LorneTix: Operation = '{operation}', TypeId = '{responseType}', queue = '{queue}'",
                    requestId: requestId);

                if (LogResponse)
                {
                    _logManager?.WriteDBLog(
                        type: LogMessageType.Info,
                        message: $"Sent response: {message}",
                        requestId: requestId);
                }
                else
                {
                    // This entry carries no requestId, unlike the entries above.
                    _logManager?.WriteDBLog(
                        type: LogMessageType.Info,
                        message: "Loging reponse disabled");
                }
            }
            finally
            {
                // Same teardown order as the broadcast sender: close the channel, then the
                // connection, then dispose both.
                if (channel != null)
                {
                    await channel.CloseAsync();
                }

                if (connection != null)
                {
                    await connection.CloseAsync();
                }

                if (channel != null)
                {
                    await channel.DisposeAsync();
                }

                if (connection != null)
                {
                    await connection.DisposeAsync();
                }
            }
        }

    }
}
