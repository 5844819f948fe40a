/*
 * Publishes one message per call to a fixed exchange and routing key used for connection tests.
 * The constructor adds fixed API name and response type headers and overwrites the exchange and
 * routing key on the inherited connection parameters. SendRequest checks its input, opens a fresh
 * connection and channel, publishes one persistent JSON message with those headers and an optional
 * correlation id, and closes and disposes both in finally.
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
    internal class RabbitMQBroadcastSender : BaseRabbitMQSender
    {
        public RabbitMQBroadcastSender(RabbitMQConnectionParams connectionParams, ILogManager logManager) : base(connectionParams, logManager)
        {
            // These headers are set once here and go out with every message, because SendRequest
            // ignores its requestID, queueName, operation and typeId arguments.
            _headers.Add(HeaderConstants.APIName, "TestConnection");

            _headers.Add(HeaderConstants.ResponseType, "org.lornetix.idm.srvc.mngsys.dto.ConnectorReplyDto");

            _connectionParams.ExchangeName = "CONNECTOR_EXCHANGE";
            _connectionParams.RoutingKey = "TestConnectorReplyQueue";
        }

        public override async Task SendRequest(string message, string requestID = null, string queueName = null, string operation = null, string typeId = null, string correlationId = null)
        {
            // A null message is rejected, while an empty string is published as an empty body.
            if (message == null)
            {
                throw new ArgumentException("Message cannot be null at SendRequest");
            }
            // Checked before any connection is attempted, so a missing host fails without network
            // activity.
            if (string.IsNullOrWhiteSpace(_connectionParams.BrokerHost))
            {
                throw new ArgumentException("_connectionParams.BrokerHost should be set for RMQSender.SendRequest");
            }

            var connectionFactory = SetupConnectionFactory();
 
            IConnection connection =  null;
            IChannel channel = null;

            try
            {
                connection = await connectionFactory.CreateConnectionAsync();
                channel = await connection.CreateChannelAsync();

                var props = new BasicProperties
                {
                    Persistent = true,
                    ContentType = "application/json",
                    ContentEncoding = "UTF8",
                    Headers = _headers
                };

                // The correlation id is set only when it is non-blank; otherwise the property
                // stays unset.
                if (!string.IsNullOrWhiteSpace(correlationId))
                {
                    props.CorrelationId = correlationId;
                }

                // With mandatory set, the broker returns a message that no queue binding matches
                // instead of silently dropping it.
                await channel.BasicPublishAsync(
                    exchange: _connectionParams.ExchangeName,
                    routingKey: _connectionParams.RoutingKey ?? string.Empty,
                    mandatory: true,
                    basicProperties: props,
                    body: Encoding.UTF8.GetBytes(message));

            }
            finally
            {
                // The channel is closed before its connection and both are disposed last; every
                // step is null-checked because CreateConnectionAsync or CreateChannelAsync may
                // have thrown first.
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
