/*
 * Builds checked, decrypted RabbitMQ connection settings from a ConnectionConfig and exposes
 * further config values by reading through to it. The config constructor checks the host and queue
 * names, decrypts values that carry an "enc:" prefix, defaults the port and clamps the prefetch
 * count. The copy constructor and DeepCopy duplicate the settings. Equals and GetHashCode compare
 * the broker fields ignoring case. Properties tagged with the two marker attributes form two named
 * groups.
 */
using System;
using System.Collections.Generic;
using ConfigManager.ConfigEntities;
using CryptCmdlet.API;
using RabbitMQOperator.Entities.Attributes;
using RabbitMQOperator.Extensions;

namespace RabbitMQOperator.Entities
{
	public class RabbitMQConnectionParams
	{
		/// <summary>
		/// Read on every access by the read-through properties. The copy constructor shares this
		/// reference with its source, while DeepCopy replaces it with a clone.
		/// </summary>
		ConnectionConfig _connectionConfig;
		SymmetricCrypt _crypt;

		[RabbitMQBrokerReconnect]
		[RabbitMQBroadcastReconnect]
		public string BrokerHost { get; set; }

		[RabbitMQBrokerReconnect]
		[RabbitMQBroadcastReconnect]
		public string BrokerUsername { get; set; }

		[RabbitMQBrokerReconnect]
		[RabbitMQBroadcastReconnect]
		public string BrokerPassword { get; set; }

		[RabbitMQBrokerReconnect]
		[RabbitMQBroadcastReconnect]
		public string BrokerVirtualHost { get; set; }

		public string ResponseQueueName { get; set; }

		[RabbitMQBrokerReconnect]
		public string ReceiveQueueName { get; set; }
		
		public string ExchangeName { get; set; }

		public string RoutingKey { get; set; }

		[RabbitMQBrokerReconnect]
		[RabbitMQBroadcastReconnect]
		public int Port { get; set; }

		public bool Exclusive { get; set; }

		public bool AutoDelete { get; set; }

		/// <summary>
		/// The config constructor never sets this, so it stays true unless a caller changes it.
		/// </summary>
		public bool Durable { get; set; } = true;

		[RabbitMQBrokerReconnect]
		public ushort PrefetchCount { get; set; } = 1;

		[RabbitMQBrokerReconnect]
		[RabbitMQBroadcastReconnect]
		public bool IsTLSEnabled { get; set; }

		/// <summary>
		/// Both constructors set this to a fresh dictionary, so it is never null after
		/// construction. Outside code can change its contents but not replace it.
		/// </summary>
		public Dictionary<string, object> Arguments { get; private set; }

		[RabbitMQBrokerReconnect]
		[RabbitMQBroadcastReconnect]
		public bool IsRabbitMQEnabled { get { return _connectionConfig.IsRabbitMQEnabled; } }

		public bool IsSaveRequestEnabled { get { return _connectionConfig.IsSaveRequestEnabled; } }

		public bool LogSearchResponses { get { return _connectionConfig.LogSearchResponses; } }

		public bool IsStatusLogEnabled { get { return _connectionConfig.IsStatusLogEnabled; } }

		public List<string> SecureStringAttributes {  get { return _connectionConfig.SecureStringAttributes; } }

		/// <summary>
		/// Stored lower-cased by Initialize. A null queue type stays null.
		/// </summary>
		[RabbitMQBrokerReconnect]
		public string QueueType { get; private set; }

		public int LogLevel { get { return _connectionConfig.LogLevel; } }
		public string ConnectorName { get { return _connectionConfig.ConnectorName; } }
		public int ExecutionTimeoutMin { get { return _connectionConfig.ExecutionTimeoutMin; } }
		public int LogSize { get { return _connectionConfig.LogSize; } }

		public uint SearchResponseBatchSize { get { return _connectionConfig.SearchResponseBatchSize; } }

		public string RequestRunnerPath { get { return _connectionConfig.RequestRunnerPath; } }

		public bool DisableManSysHealthcheckRequests { get { return _connectionConfig.DisableManSysHealthcheckRequests; } }

		public RabbitMQConnectionParams(ConnectionConfig connectionConfig, SymmetricCrypt crypt)
		{
			_connectionConfig = connectionConfig ?? throw new ArgumentNullException("connectionConfig");
			_crypt = crypt ?? throw new ArgumentNullException("crypt");
			Arguments = new Dictionary<string, object>();
			// The config's Concurrency value becomes the prefetch count.
			Initialize(_connectionConfig.Host, _connectionConfig.Username, _connectionConfig.Password, _connectionConfig.Vhost, _connectionConfig.ResponseQueue, _connectionConfig.ReceiveQueue, _connectionConfig.Port, _connectionConfig.Concurrency, _connectionConfig.IsTLS, _connectionConfig.QueueType);
		}

		private void Initialize(string host, string username, string password, string virtualHost, string responseQueueName, string receiveQueueName, ushort port, ushort prefetchCount, bool isTLSEnabled, string queueType)
		{
			if (string.IsNullOrWhiteSpace(host))
			{
				throw new ArgumentException("host parameter should be set at RabbitMQConnectionParams ctor");
			}

			// Both queue names blank is an error; one set is enough.
			if (string.IsNullOrWhiteSpace(responseQueueName) 
				&& string.IsNullOrWhiteSpace(receiveQueueName))
			{
				throw new ArgumentException("Either sendQueueName or receiveQueueName parameter should be set at RabbitMQConnectionParams ctor");
			}

			// Decryption happens after the blank checks, so those checks see the raw, possibly
			// prefixed, text.
			BrokerHost = DecryptIfEncrypted(host);
			BrokerUsername = DecryptIfEncrypted(username);
			BrokerPassword = DecryptIfEncrypted(password);
			BrokerVirtualHost = DecryptIfEncrypted(virtualHost);
			ResponseQueueName = DecryptIfEncrypted(responseQueueName);
			ReceiveQueueName = DecryptIfEncrypted(receiveQueueName);

			IsTLSEnabled = isTLSEnabled;

			// Because port is a ushort, the upper bound always holds, and only 0 falls back to
			// 5672, the standard AMQP port.
			if (port > 0 && port <= 65535)
			{
				Port = port;
			}
			else
			{
				Port = 5672;
			}

			// Clamped to 1..16. For example, a Concurrency of 0 gives 1, 40 gives 16 and 8 stays
			// 8.
			if (prefetchCount < 1)
			{
				PrefetchCount = 1;
			}
			else if (prefetchCount > 16)
			{
				PrefetchCount = 16;
			}
			else
			{
				PrefetchCount = prefetchCount;
			}

			QueueType = queueType?.ToLower();
		}

		/// <summary>
		/// The copy constructor already copies every field and the argument entries. DeepCopy then
		/// swaps in a cloned ConnectionConfig and rebuilds Arguments, whose values still refer to
		/// the same objects. _crypt stays shared.
		/// </summary>
		public RabbitMQConnectionParams DeepCopy()
		{
			var deepCopy = new RabbitMQConnectionParams(this);
			// Clone serializes the config, so it throws ArgumentException when ConnectionConfig is
			// not marked serializable.
			deepCopy._connectionConfig = _connectionConfig.Clone();
			
			if (Arguments != null)
			{
				deepCopy.Arguments = new Dictionary<string, object>();

				foreach (var argument in Arguments)
				{
					deepCopy.Arguments.Add(argument.Key, argument.Value);
				}
			}

			return deepCopy;
		}

		/// <summary>
		/// The prefix match ignores case, so "ENC:XYZ" sends "XYZ" to the decryptor. Blank values
		/// and values without the prefix come back unchanged.
		/// </summary>
		private string DecryptIfEncrypted(string value)
		{
			if (string.IsNullOrWhiteSpace(value))
			{
				return value;
			}

			if (value.StartsWith("enc:", StringComparison.OrdinalIgnoreCase))
			{
				string encryptedValue = value.Substring("enc:".Length);

				return _crypt.DecryptFromString(encryptedValue, null, null);
			}

			return value;
		}

		/// <summary>
		/// Copies the already decrypted values as they are, so nothing is decrypted twice. A null
		/// source throws a plain Exception rather than ArgumentNullException.
		/// </summary>
		public RabbitMQConnectionParams(RabbitMQConnectionParams connectionParams)
		{
			if (connectionParams == null)
			{
				throw new Exception("Connection params cannot be null at RabbitMQConnectionParams");
			}

			BrokerHost = connectionParams.BrokerHost;
			BrokerPassword = connectionParams.BrokerPassword;
			BrokerUsername = connectionParams.BrokerUsername;
			BrokerVirtualHost = connectionParams.BrokerVirtualHost;
			ReceiveQueueName = connectionParams.ReceiveQueueName;
			ResponseQueueName = connectionParams.ResponseQueueName;
			Port = connectionParams.Port;
			PrefetchCount = connectionParams.PrefetchCount;
			IsTLSEnabled = connectionParams.IsTLSEnabled;
			ExchangeName = connectionParams.ExchangeName;
			RoutingKey = connectionParams.RoutingKey;
			Exclusive = connectionParams.Exclusive;
			AutoDelete = connectionParams.AutoDelete;
			Durable = connectionParams.Durable;
			QueueType = connectionParams.QueueType;
			Arguments = new Dictionary<string, object>(connectionParams.Arguments);
			_connectionConfig = connectionParams._connectionConfig;
			_crypt = connectionParams._crypt;
		}

		/// <summary>
		/// Compares nine fields: the six strings, ignoring case under the invariant culture, plus
		/// Port, IsTLSEnabled and PrefetchCount. ExchangeName, RoutingKey, Exclusive, AutoDelete,
		/// Durable, QueueType and Arguments do not take part.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			// The operands are typed as object here, so this is a reference check.
			if (this == obj)
			{
				return true;
			}

			var objAsConnParams = obj as RabbitMQConnectionParams;

			if (objAsConnParams == null)
			{
				return false;
			}

			return string.Equals(BrokerHost, objAsConnParams.BrokerHost, StringComparison.InvariantCultureIgnoreCase)
				&& string.Equals(BrokerUsername, objAsConnParams.BrokerUsername, StringComparison.InvariantCultureIgnoreCase)
				&& string.Equals(BrokerPassword, objAsConnParams.BrokerPassword, StringComparison.InvariantCultureIgnoreCase)
				&& string.Equals(BrokerVirtualHost, objAsConnParams.BrokerVirtualHost, StringComparison.InvariantCultureIgnoreCase)
				&& string.Equals(ResponseQueueName, objAsConnParams.ResponseQueueName, StringComparison.InvariantCultureIgnoreCase)
				&& string.Equals(ReceiveQueueName, objAsConnParams.ReceiveQueueName, StringComparison.InvariantCultureIgnoreCase)
				&& Port == objAsConnParams.Port
				&& IsTLSEnabled == objAsConnParams.IsTLSEnabled
				&& PrefetchCount == objAsConnParams.PrefetchCount;
		}

		/// <summary>
		/// Hashes host plus username with the same case-insensitive comparer Equals uses, so equal
		/// instances always get equal hashes. A null username concatenates as empty.
		/// </summary>
		public override int GetHashCode()
		{
			return StringComparer.InvariantCultureIgnoreCase.GetHashCode((BrokerHost ?? string.Empty) + BrokerUsername);
		}
	}
}
