/*
 * Turns a set of ConnectionConfig entries into RabbitMQConnectionParams, one for each entry that
 * constructs without throwing. SetQueueConnectionsConfig must run before Build; otherwise the
 * sequence is null and Count() throws. Build logs each accepted connection at debug level. An
 * entry that throws is logged as fatal and skipped, so the array can be shorter than the input or
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConfigManager.ConfigEntities;
using CryptCmdlet.API;
using LogCmdlet.API.Interfaces;
using RabbitMQOperator.Interfaces;

namespace RabbitMQOperator.Entities
{
	class RabbitMQConnectionParamsBuilder : IRabbitMQConnectionParamsBuilder
	{
		SymmetricCrypt _crypt;
		IEnumerable<ConnectionConfig> _connectionConfigs;
		ILogManager _logManager;

		public RabbitMQConnectionParamsBuilder(SymmetricCrypt crypt, ILogManager logManager)
		{
			_crypt = crypt ?? throw new ArgumentNullException("crypt cannot be null at SymmetricCrypt");
			_logManager = logManager ?? throw new ArgumentNullException("logManager");
		}

		public void SetQueueConnectionsConfig(IEnumerable<ConnectionConfig> queues)
		{
			_connectionConfigs = queues ?? throw new ArgumentNullException("queues");
		}

		public RabbitMQConnectionParams[] Build()
		{
			// Count() only sizes the list. It walks the sequence once before the foreach walks it
			// again.
			List<RabbitMQConnectionParams> connectionParams = new List<RabbitMQConnectionParams>(_connectionConfigs.Count());

			foreach (var connectionConfig in _connectionConfigs)
			{
				try
				{
					RabbitMQConnectionParams connParams = new RabbitMQConnectionParams(connectionConfig, _crypt);
					connectionParams.Add(connParams);

					// Only the host, queue names and queue type are logged, taken from the raw
					// config before decryption.
					_logManager.WriteDBLog(LogCmdlet.API.Enums.LEVEL.DEBUG,
						$"RabbitMQConnectionParamsBuilder - found connection: RabbitMQHost='"
						+ connectionConfig.Host + "' ; RabbitMQReceiveQueue='" + connectionConfig.ReceiveQueue
						+ "' ; RabbitMQResponseQueue='" + connectionConfig.ResponseQueue + "' ; QueueType='" + connectionConfig.QueueType + "'");
				}
				catch (Exception ex)
				{
					_logManager.WriteToAllLogs(LogCmdlet.API.Enums.LEVEL.FATAL, $"RabbitMq config exception: {ex}");
				}
			}

			return connectionParams.ToArray();
		}
	}
}
