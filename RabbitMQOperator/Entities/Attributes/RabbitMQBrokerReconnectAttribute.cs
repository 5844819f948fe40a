/*
 * Empty marker attribute that RabbitMQConnectionParams places on a different subset of its
 * properties.
 */
using System;

namespace RabbitMQOperator.Entities.Attributes
{
	public class RabbitMQBrokerReconnectAttribute : Attribute
	{
		public RabbitMQBrokerReconnectAttribute()
		{ }
	}
}
