/*
 * Holds the state that RabbitMQ senders share: connection parameters, a header dictionary and a
 * log manager. It also turns those parameters into a RabbitMQ client ConnectionFactory. Subclasses
 * supply SendRequest and call SetupConnectionFactory to reach the broker. Dispose clears the
 * headers and drops every reference, so SetupConnectionFactory called after Dispose fails on the
 * null _connectionParams.
 */
using LogCmdlet.API.Interfaces;
using RabbitMQ.Client;
using RabbitMQOperator.Entities;
using RabbitMQOperator.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RabbitMQOperator.Communication
{
	abstract class BaseRabbitMQSender : ISender, IDisposable
	{
		protected RabbitMQConnectionParams _connectionParams;
		protected Dictionary<string, object> _headers;
		protected ILogManager _logManager;

		public BaseRabbitMQSender(RabbitMQConnectionParams connectorParams, ILogManager logManager)
		{
			_logManager = logManager ?? throw new ArgumentNullException("logManager should be set for 'BaseRabbitMQSender' ctor");
			_connectionParams = connectorParams ?? throw new ArgumentNullException("connectorParams cannot be null at ctor BaseRabbitMQSender",
				nameof(connectorParams));
			_headers = new Dictionary<string, object>();
		}

		public virtual bool LogResponse { get; set; }

		public abstract Task SendRequest(string message, string requestId, string queueName = null, string operation = null, string typeId = null, string correlationID = null);

		public virtual void Dispose()
		{
			_headers.Clear();
			_headers = null;
			_connectionParams = null;
			_logManager = null;
		}

		/// <summary>
		/// Blank username, password or virtual host leave the client library's own defaults in
		/// place. Host and port are always copied.
		/// </summary>
		protected ConnectionFactory SetupConnectionFactory()
		{
			var connectionFactory = new ConnectionFactory()
			{
				HostName = _connectionParams.BrokerHost
			};

			// Any of these checks also skips a value that is only whitespace, not just a null or
			// empty one.
			if (!string.IsNullOrWhiteSpace(_connectionParams.BrokerUsername))
			{
				connectionFactory.UserName = _connectionParams.BrokerUsername;
			}

			if (!string.IsNullOrWhiteSpace(_connectionParams.BrokerPassword))
			{
				connectionFactory.Password = _connectionParams.BrokerPassword;
			}

			if (!string.IsNullOrWhiteSpace(_connectionParams.BrokerVirtualHost))
			{
				connectionFactory.VirtualHost = _connectionParams.BrokerVirtualHost;
			}

			connectionFactory.Port = _connectionParams.Port;

			if (_connectionParams.IsTLSEnabled)
			{
				connectionFactory.Ssl.Enabled = true;
				// This value has to be the same as HostName
				connectionFactory.Ssl.ServerName = _connectionParams.BrokerHost;
				// When TLS is on, the handshake may use only TLS 1.2 or 1.3.
				connectionFactory.Ssl.Version = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13;
			}

			return connectionFactory;
		}
	}
}
