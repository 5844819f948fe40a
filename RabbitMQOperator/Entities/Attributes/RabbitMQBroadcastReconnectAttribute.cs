/*
 * Empty marker attribute that RabbitMQConnectionParams places on a subset of its properties.
 */
using System;

namespace RabbitMQOperator.Entities.Attributes
{
	public class RabbitMQBroadcastReconnectAttribute : Attribute
	{
		public RabbitMQBroadcastReconnectAttribute()
		{ }
	}
}
