/*
 * Consumes messages from a RabbitMQ queue and raises each one as an event that the handler settles
 * with Ack or NAck. The constructor takes DeepCopy of the connection parameters and, for the
 * broadcast type, rewrites them into a uniquely named auto-delete queue bound to a broadcast
 * exchange. RunAsync connects, declares the queue (and binds it for broadcast), sets prefetch and
 * starts a consumer with manual acknowledgement. Each delivery is decoded on a separate task into
 * ReceiveMessageArgs, which carries the delivery tag and a reference back to the receiver.
 * Connection and channel events are forwarded through OnError and OnInfo, and disconnecting or
 * disposing unhooks the handlers and tears the connection down.
 */
using ConfigManager;
using ConfigManager.ConfigEntities;
using LogCmdlet.API.Interfaces;
using RabbitMQOperator.Communication.Enums;
using RabbitMQOperator.Entities;
using RabbitMQOperator.Interfaces;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System;
using System.Collections.Generic;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;
using static RabbitMQOperator.Helper.Constants;

namespace RabbitMQOperator.Communication
{
    /// <summary>
    /// Carries one decoded delivery to OnRequestReceived handlers, together with what is needed to
    /// settle it with the broker.
    /// </summary>
    public class ReceiveMessageArgs : EventArgs
    {
        /// <summary>
        /// These stay null when one of the first two constructors is used, and then Ack and NAck do
        /// nothing.
        /// </summary>
        private IAcknowledgment _iAck;
        /// <summary>
        /// Passed back unchanged to the acknowledger; RabbitMQReceiver supplies the boxed delivery
        /// tag.
        /// </summary>
        private object _iAckParam;

        public ReceiveMessageArgs(string message, string operation)
        {
            Message = message;
            Operation = operation;
        }

        public ReceiveMessageArgs(string message, string operation, string replyTo) : this(message, operation)
        {
            ReplyToUrl = replyTo;
        }

        public ReceiveMessageArgs(string message, string operation, string replyTo, IAcknowledgment iAck, object iAckParam) : this(message, operation, replyTo)
        {
            _iAck = iAck;
            _iAckParam = iAckParam;
        }

        public ReceiveMessageArgs(string message, string operation, IAcknowledgment iAck, object iAckParam) : this(message, operation)
        {
            _iAck = iAck;
            _iAckParam = iAckParam;
        }

        public string Message { get; private set; }

        /// <summary>
        /// Null unless the message had a non-empty ReplyTo property.
        /// </summary>
        public string ReplyToUrl { get; private set; }

        public string Operation { get; private set; }

        /// <summary>
        /// Filled from the response type header, or empty when that header is absent.
        /// </summary>
        public string TypeId { get; set; }

        /// <summary>
        /// Stays null when the delivery carried no non-blank correlation id.
        /// </summary>
        public string CorrelationId { get; set; }

        /// <summary>
        /// Starts AckAsync without awaiting it, so this returns before the broker call completes.
        /// </summary>
        public void Ack()
        {
            _iAck?.AckAsync(_iAckParam);
        }

        public void NAck()
        {
            // Also not awaited; RabbitMQReceiver.NAckAsync asks the broker to requeue the message.
            _iAck?.NAckAsync(_iAckParam);
        }
    }

    /// <summary>
    /// Implements IAcknowledgment so that each ReceiveMessageArgs can settle its own delivery
    /// through this receiver's channel.
    /// </summary>
    internal class RabbitMQReceiver : IReceiver<ReceiveMessageArgs>, IAsyncDisposable, IAcknowledgment
    {
        public event EventHandler<ReceiveMessageArgs> OnRequestReceived;

        public event EventHandler<string> OnError;

        public event EventHandler<string> OnInfo;

        private ILogManager _logManager;

        private IChannel _channel;
        private IConnection _connection;
        private ConnectionFactory _connectionFactory;
        private AsyncEventingBasicConsumer _consumer;
        private RabbitMQConnectionParams _brokerCredentials;
        private CommunicationType _receiverType;
        /// <summary>
        /// Set to false only by the broadcast constructor path when no queue name is given;
        /// ConnectAsync then throws instead of connecting.
        /// </summary>
        private readonly bool _isConfigured = true;

        /// <summary>
        /// Makes the broadcast queue name unique per instance, so each receiver gets its own queue
        /// bound to the broadcast exchange.
        /// </summary>
        private string _connectorStringGuid = Guid.NewGuid().ToString();

        private object _lock = new object();

        public RabbitMQReceiver(RabbitMQConnectionParams connectionParams, CommunicationType receiverType, ILogManager logManager)
        {
            _logManager = logManager ?? throw new ArgumentNullException("logManager should be set for 'RabbitMQReceiver' ctor");
            _brokerCredentials = connectionParams?.DeepCopy() ?? throw new ArgumentNullException("connectionParams should be set for 'RabbitMQReceiver' ctor");

            // An enum variable can hold any integer through a cast, so values such as
            // (CommunicationType)0 are rejected here.
            if (receiverType != CommunicationType.Data && receiverType != CommunicationType.BroadcastDashboard)
            {
                throw new ArgumentException($"receiverType should be either {CommunicationType.BroadcastDashboard} or {CommunicationType.Data}, but was '{receiverType}'");
            }
            _receiverType = receiverType;

            if (_receiverType == CommunicationType.BroadcastDashboard)
            {
                if (string.IsNullOrEmpty(_brokerCredentials.ReceiveQueueName))
                {
                    _logManager.WriteDBLog(type: LogMessageType.Error, message: $"Broadcast queue name is empty");
                    _isConfigured = false;
                    // Leaves the receiver constructed but unusable; the error surfaces only when
                    // RunAsync is called.
                    return;
                }

                _brokerCredentials.ExchangeName = "CONNECTOR_BROADCAST_EXCHANGE";
                // The configured name becomes the middle part of the binding pattern, so "conn1"
                // gives "*.conn1.*" and the queue itself is renamed to BROADCAST_QUEUE_ plus the
                // GUID.
                _brokerCredentials.RoutingKey = $"*.{_brokerCredentials.ReceiveQueueName}.*";
                // Non-durable and auto-delete, so the broker removes the queue once its last
                // consumer goes away.
                _brokerCredentials.Durable = false;
                _brokerCredentials.Exclusive = false;
                _brokerCredentials.AutoDelete = true;
                _brokerCredentials.ReceiveQueueName = $"BROADCAST_QUEUE_{_connectorStringGuid}";
            }
        }

        /// <summary>
        /// Reports false unless both objects exist and are open; an exception while checking is
        /// sent to OnError and also counts as closed.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                try
                {
                    if (_connection == null || _channel == null)
                    {
                        return false;
                    }

                    return _connection.IsOpen && _channel.IsOpen;

                }
                catch (Exception e)
                {
                    OnError?.Invoke(this, $"IsOpen connection status = false due to exception '{e}'");
                    return false;
                }
            }
        }

        private async Task ConnectAsync()
        {
            // Tearing down first means a repeated RunAsync replaces the earlier connection and its
            // handlers instead of stacking a second set.
            await DisconnectAsync();

            if (!_isConfigured)
            {
                throw new Exception($"Custom exception: RabbitMQ receiver not configured, receiver type: '{_receiverType}', queue: {_brokerCredentials.ReceiveQueueName}");
            }
            _logManager?.WriteDBLog(
                type: LogMessageType.Info,
                message: $"Running Connect for RabbitMQ receiver type '{_receiverType}', queue: {_brokerCredentials.ReceiveQueueName}");

            // Virtual host, user name and password are applied only when non-blank, leaving the
            // factory defaults otherwise; the port is always copied.
            _connectionFactory = new ConnectionFactory()
            {
                HostName = _brokerCredentials.BrokerHost
            };
            if (!string.IsNullOrWhiteSpace(_brokerCredentials.BrokerVirtualHost))
            {
                _connectionFactory.VirtualHost = _brokerCredentials.BrokerVirtualHost;
            }
            if (!string.IsNullOrWhiteSpace(_brokerCredentials.BrokerUsername))
            {
                _connectionFactory.UserName = _brokerCredentials.BrokerUsername;
            }
            if (!string.IsNullOrWhiteSpace(_brokerCredentials.BrokerPassword))
            {
                _connectionFactory.Password = _brokerCredentials.BrokerPassword;
            }
            _connectionFactory.Port = _brokerCredentials.Port;

            if (_brokerCredentials.IsTLSEnabled)
            {
                _logManager?.WriteDBLog(
                    type: LogMessageType.Info,
                    message: $"This is TLS connection for receiver '{_receiverType}', queue: {_brokerCredentials.ReceiveQueueName}");

                // Restricts TLS to 1.2 or 1.3 and uses the broker host as the name the server
                // certificate is checked against.
                _connectionFactory.Ssl.Enabled = true;
                _connectionFactory.Ssl.ServerName = _brokerCredentials.BrokerHost;
                _connectionFactory.Ssl.Version = SslProtocols.Tls12 | SslProtocols.Tls13;
            }
            else
            {
                _logManager?.WriteDBLog(
                    type: LogMessageType.Info,
                    message: $"This is cleartext connection for receiver '{_receiverType}', queue:  {_brokerCredentials.ReceiveQueueName}");
            }

            _connection = await _connectionFactory.CreateConnectionAsync();
            // DisconnectAsync detaches exactly these four handlers, so any handler added here must
            // also be removed there.
            _connection.ConnectionShutdownAsync += Connection_ConnectionShutdownAsync;
            _connection.ConnectionBlockedAsync += Connection_ConnectionBlockedAsync;
            _connection.ConnectionUnblockedAsync += Connection_ConnectionUnblockedAsync;
            _connection.CallbackExceptionAsync += Connection_CallbackExceptionAsync;

            _channel = await _connection.CreateChannelAsync();

            _channel.CallbackExceptionAsync += Channel_CallbackExceptionAsync;

            // global false applies the prefetch limit per consumer, capping how many
            // unacknowledged deliveries the broker sends at once.
            await _channel.BasicQosAsync(prefetchSize: 0, prefetchCount: _brokerCredentials.PrefetchCount, global:false);

            if (_receiverType == CommunicationType.BroadcastDashboard)
            {
                // Uses the generated queue name and the flags set in the constructor, then binds
                // the queue so that matching broadcast messages reach it.
                await _channel.QueueDeclareAsync(
                    queue: _brokerCredentials.ReceiveQueueName,
                    durable: _brokerCredentials.Durable,
                    exclusive: _brokerCredentials.Exclusive,
                    autoDelete: _brokerCredentials.AutoDelete,
                    arguments: _brokerCredentials.Arguments);

                await _channel.QueueBindAsync(
                    queue: _brokerCredentials.ReceiveQueueName,
                    exchange: _brokerCredentials.ExchangeName,
                    routingKey: _brokerCredentials.RoutingKey);
            }

            else if (_receiverType == CommunicationType.Data)
            {
                // Arguments are built fresh for data queues, so _brokerCredentials.Arguments is
                // not used on this path.
                Dictionary<string, object> arguments = new Dictionary<string, object>();
                // The comparison is ordinal and case-sensitive: only the exact text "quorum" adds
                // the queue type argument.
                if (string.Equals(_brokerCredentials.QueueType, "quorum"))
                {
                    arguments.Add("x-queue-type", "quorum");
                }

                await _channel.QueueDeclareAsync(
                    queue: _brokerCredentials.ReceiveQueueName,
                    durable: _brokerCredentials.Durable,
                    exclusive: _brokerCredentials.Exclusive,
                    autoDelete: _brokerCredentials.AutoDelete,
                    arguments: arguments);
            }
            else
            {
                throw new ArgumentException($"Unexpected {nameof(_receiverType)}='{_receiverType}'. Do not know how to establish connecton of that type.");
            }
            
            // Starts the accepting of messages from the Queue
            _consumer = new AsyncEventingBasicConsumer(_channel);
            _consumer.ReceivedAsync += Consumer_ReceivedAsync;
            await _channel.BasicConsumeAsync(queue: _brokerCredentials.ReceiveQueueName, autoAck: false, consumer: _consumer);
        }

        private Task Consumer_ReceivedAsync(object sender, BasicDeliverEventArgs e)
        {
            return HandleMessageAsync(e);
        }

        private Task Channel_CallbackExceptionAsync(object sender, CallbackExceptionEventArgs e)
        {

            OnError?.Invoke(this, $"Broker Channel exception: {e.Exception}");
            return Task.CompletedTask;
        }

        private Task Connection_ConnectionBlockedAsync(object sender, ConnectionBlockedEventArgs e)
        {
            OnError?.Invoke(this, $"Broker Connection blocked. The reason is - '{e.Reason}'");
            return Task.CompletedTask;
        }

        private Task Connection_ConnectionShutdownAsync(object sender, ShutdownEventArgs e)
        {
            OnInfo?.Invoke(this, $"Broker Connection shutdown: {e.ReplyText}, code {e.ReplyCode}");
            return Task.CompletedTask;
        }

        public Task RunAsync()
        {
            return ConnectAsync();
        }

        private Task HandleMessageAsync(BasicDeliverEventArgs args)
        {
            // The delivery is passed as the state argument and cast back inside the lambda; the
            // returned task completes when the handlers return.
            return Task.Factory.StartNew((arg) =>
            {
                var eventArgs = arg as BasicDeliverEventArgs;
                string typeId = "";

                // The body is copied to an array and decoded as UTF-8.
                var message = Encoding.UTF8.GetString(eventArgs.Body.ToArray());

                // This is the API Message property that MUST
                // exist according to the Middleware documentation
                string operation = eventArgs.BasicProperties.Headers?.ContainsKey(HeaderConstants.APIName) == true ? Encoding.UTF8.GetString(eventArgs.BasicProperties.Headers[HeaderConstants.APIName] as byte[]) : string.Empty;

                // This should hold the name of the queue
                string reply_to = !string.IsNullOrEmpty(eventArgs.BasicProperties.ReplyTo) ? eventArgs.BasicProperties.ReplyTo : string.Empty;

                if (eventArgs.BasicProperties.Headers?.ContainsKey(HeaderConstants.ResponseType) == true)
                {
                    typeId = Encoding.UTF8.GetString(eventArgs.BasicProperties.Headers[HeaderConstants.ResponseType] as byte[]);
                }

                // The boxed DeliveryTag becomes the parameter that AckAsync and NAckAsync later
                // unbox.
                var receivedArgs = !string.IsNullOrEmpty(reply_to) ? new ReceiveMessageArgs(message, operation, reply_to, this, eventArgs.DeliveryTag) : new ReceiveMessageArgs(message, operation, this, eventArgs.DeliveryTag);
                receivedArgs.TypeId = typeId;
                if (!string.IsNullOrWhiteSpace(eventArgs.BasicProperties.CorrelationId))
                {
                    receivedArgs.CorrelationId = eventArgs.BasicProperties.CorrelationId;
                }
                OnRequestReceived?.Invoke(this, receivedArgs);
            }, args);
        }

        /// <summary>
        /// Returns the internal copy, which for a broadcast receiver holds the generated queue name
        /// and binding pattern rather than the configured ones.
        /// </summary>
        public object GetConnectionParameters()
        {
            return _brokerCredentials;
        }

        /// <summary>
        /// Each step is null-checked, so this also works when nothing was ever connected; it is
        /// called at the start of every connect as well.
        /// </summary>
        public async Task DisconnectAsync()
        {
            _logManager?.WriteDBLog(
                type: LogMessageType.Info,
                message: $"Running Disconnect for RabbitMQ receiver type '{_receiverType}', queue:  {_brokerCredentials.ReceiveQueueName}");

            if (_consumer != null)
            {
                _consumer.ReceivedAsync -= Consumer_ReceivedAsync;
            }
            if (_channel != null)
            {
                _channel.CallbackExceptionAsync -= Channel_CallbackExceptionAsync;
                await _channel.CloseAsync();
            }

            if (_connection != null)
            {
                _connection.ConnectionShutdownAsync -= Connection_ConnectionShutdownAsync;
                _connection.ConnectionBlockedAsync -= Connection_ConnectionBlockedAsync;
                _connection.ConnectionUnblockedAsync -= Connection_ConnectionUnblockedAsync;
                _connection.CallbackExceptionAsync -= Connection_CallbackExceptionAsync;
            }

            // Disposal below runs even when the connection was already closed by the broker.
            if (_connection != null && _connection.IsOpen)
            {
                await _connection.CloseAsync();
            }
            if (_channel != null)
            {
                await _channel.DisposeAsync();
                // Nulling both references makes IsOpen report false and lets a later ConnectAsync
                // start from scratch.
                _channel = null;
            }
            if (_connection != null)
            {
                await _connection.DisposeAsync();
                _connection = null;
            }
        }

        /// <summary>
        /// Synchronous wrapper for the finalizer path; it logs failures instead of throwing them.
        /// </summary>
        private void Disconnect()
        {
            try
            {
                DisconnectAsync().Wait();
            }
            catch (Exception e)
            {
                _logManager?.WriteDBLog(type: LogMessageType.Error, message: $"Disconnect failed with exception: " + e.Message);
            }
        }

        private Task Connection_CallbackExceptionAsync(object sender, CallbackExceptionEventArgs e)
        {
            OnError?.Invoke(this, "Broker Connection exception: " + e.Exception.ToString());
            return Task.CompletedTask;
        }

        private Task Connection_ConnectionUnblockedAsync(object sender, AsyncEventArgs @event)
        {
            OnInfo?.Invoke(this, "Broker Connection unblocked");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Any exception is swallowed, because an unhandled exception on the finalizer thread ends
        /// the process.
        /// </summary>
        ~RabbitMQReceiver()
        {
            try
            {
                DisposeSync();
            }
            catch
            {
                
            }
        }

        public override string ToString()
        {
            return $"RebbitMQReceiver, type {_receiverType}";
        }

        /// <summary>
        /// The parameter must be a boxed ulong, the delivery tag set in HandleMessageAsync; any
        /// other type makes the unboxing cast throw.
        /// </summary>
        public async Task AckAsync(object param)
        {
            if (param == null)
            {
                OnError?.Invoke(this, $"Received null param at Ack. Skiping Ack operation");
                return;
            }

            ulong deliveryTag = (ulong)param;
            if (_channel != null)
            {
                // multiple false settles only this delivery, not the earlier ones on the channel.
                await _channel.BasicAckAsync(deliveryTag: deliveryTag, multiple: false);
            }
            else
            {
                OnError?.Invoke(this, $"Cannot ACK delivery tag '{deliveryTag}' due to _channel is NULL");
                return;
            }
        }

        public async Task NAckAsync(object param)
        {
            if (param == null)
            {
                OnError?.Invoke(this, $"Received null param at NAck. Skiping NAck operation");
                return;
            }
            ulong deliveryTag = (ulong)param;
            if (_channel != null)
            {
                // requeue true puts the message back on the queue for redelivery rather than
                // discarding it.
                await _channel.BasicNackAsync(deliveryTag: deliveryTag, multiple: false, requeue: true);
            }
            else
            {
                OnError?.Invoke(this, $"Cannot NACK delivery tag '{deliveryTag}' due to _channel is NULL");
                return;
            }
        }

        /// <summary>
        /// After Cleanup the event subscribers, connection parameters and log manager are gone.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await DisconnectAsync();
            Cleanup();
        }

        private void DisposeSync()
        {
            try
            {
                Disconnect();
                Cleanup();
            }
            catch (Exception e)
            {
                _logManager?.WriteDBLog(type: LogMessageType.Error, message: $"Dispose failed with exception: " + e.Message);
            }
        }

        /// <summary>
        /// Removes every subscriber one by one, so the receiver no longer keeps the objects behind
        /// those handlers alive.
        /// </summary>
        private void Cleanup()
        {
            if (OnRequestReceived != null)
            {
                foreach (EventHandler<ReceiveMessageArgs> del in OnRequestReceived.GetInvocationList())
                {
                    OnRequestReceived -= del;
                }
                OnRequestReceived = null;
            }

            if (OnInfo != null)
            {
                foreach (EventHandler<string> del in OnInfo.GetInvocationList())
                {
                    OnInfo -= del;
                }
                OnInfo = null;
            }

            if (OnError != null)
            {
                foreach (EventHandler<string> del in OnError.GetInvocationList())
                {
                    OnError -= del;
                }
                OnError = null;
            }

            _brokerCredentials = null;
            _logManager = null;
        }
    }
}
