/*
 * Subtype of RabbitMQConnectionParams that adds no members. Its two constructors forward to the
 * base copy constructor and to the base config-plus-decryption constructor.
 */
using ConfigManager.ConfigEntities;
using CryptCmdlet.API;

namespace RabbitMQOperator.Entities
{
	public class RabbitMQBroadcastConnectionParams : RabbitMQConnectionParams
	{
		public RabbitMQBroadcastConnectionParams(RabbitMQConnectionParams connectionParams)
			: base(connectionParams)
		{
		}

		public RabbitMQBroadcastConnectionParams(ConnectionConfig connectionConfig, SymmetricCrypt crypt)
			: base(connectionConfig, crypt)
		{
		}
	}
}
