/*
 * Contract for turning queue connection configurations into RabbitMQ connection parameters: set
 * the configuration, then call Build.
 */
using ConfigManager.ConfigEntities;
using RabbitMQOperator.Entities;
using System.Collections.Generic;
using static RabbitMQOperator.Communication.Enums.CommunicationType;

namespace RabbitMQOperator.Interfaces
{
    public interface IRabbitMQConnectionParamsBuilder
    {
        void SetQueueConnectionsConfig(IEnumerable<ConnectionConfig> queues);
        RabbitMQConnectionParams[] Build();
    }
}
