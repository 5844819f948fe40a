/*
 * Flattens one broker queue and the shared connector settings into a single serializable object.
 * The constructor reads the receive queue, response queue, queue type and concurrency from the
 * RabbitMQQueue and every other value from the ConfigInstance. One ConfigInstance with several
 * queues therefore yields several objects that differ only in those four values. Nothing is
 * validated; each value is taken as it stands.
 */
using System;
using System.Collections.Generic;

namespace ConfigManager.ConfigEntities
{
    /// <summary>
    /// The broker settings of one queue together with the connector settings that go with it.
    /// </summary>
    [Serializable]
    public class ConnectionConfig
    {
        /// <summary>
        /// A null queue throws NullReferenceException once the broker values have been read.
        /// </summary>
        public ConnectionConfig(ConfigInstance config, RabbitMQQueue queue)
        {
            Host = config.RabbitMQHost;
            Username = config.RabbitMQUsername;
            Password = config.RabbitMQPassword;
            Vhost = config.RabbitMQVhost;
            Port = config.RabbitMQPort;
            IsTLS = config.IsTLSEnabled;
            ReceiveQueue = queue.RabbitMQReceiveQueue;
            ResponseQueue = queue.RabbitMQResponseQueue;
            QueueType = queue.QueueType;
            Concurrency = queue.Concurrency;
            IsRabbitMQEnabled = config.IsRabbitMQEnabled;
            IsSaveRequestEnabled = config.IsSaveRequestEnabled;
            LogSearchResponses = config.LogSearchResponses;
            IsStatusLogEnabled = config.IsStatusLogEnabled;
            SecureStringAttributes = config.SecureStringAttributes;
            LogLevel = config.LogLevel;
            ConnectorName = config.ConnectorName;
            ExecutionTimeoutMin = config.ExecutionTimeoutMin;
            LogSize = config.LogSize;
            SearchResponseBatchSize = config.SearchResponseBatchSize;
            RequestRunnerPath = config.RequestRunnerPath;
            DisableManSysHealthcheckRequests = config.DisableManSysHealthcheckRequests;
        }

        public string Host { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Vhost { get; set; }
        /// <summary>
        /// Port is unsigned 16-bit, so only 0 to 65535 can be held.
        /// </summary>
        public ushort Port { get; set; }
        public bool IsTLS { get; set; }
        public string ReceiveQueue { get; set; }
        public string ResponseQueue { get; set; }
        public string QueueType { get; set; }
        /// <summary>
        /// Concurrency comes from the queue, not the shared settings, so each queue can set its own
        /// value; it is unsigned 16-bit, 0 to 65535.
        /// </summary>
        public ushort Concurrency { get; set; }
        public bool IsRabbitMQEnabled { get; set; }
        public bool IsSaveRequestEnabled { get; set; }
        public bool LogSearchResponses { get; set; }
        public bool IsStatusLogEnabled { get; set; }
        public List<string> SecureStringAttributes { get; set; }
        public int LogLevel { get; set; }
        public string ConnectorName { get; set; }
        public int ExecutionTimeoutMin { get; set; }
        public int LogSize { get; set; }
        public uint SearchResponseBatchSize { get; set; }
        public string RequestRunnerPath { get; set; }
        public bool DisableManSysHealthcheckRequests { get; set; }
    }
}
