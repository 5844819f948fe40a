/*
 * Holds one queue's names, type and concurrency, and compares and hashes entries by their ToString
 * text, so all four properties take part.
 */
using System;

namespace ConfigManager.ConfigEntities
{
    /// <summary>
    /// One entry of the RabbitMQQueues setting.
    /// </summary>
    [Serializable]
    public class RabbitMQQueue
    {
        public string RabbitMQReceiveQueue { get; set; }

        public string RabbitMQResponseQueue { get; set; }

        public string QueueType { get; set; }

        public ushort Concurrency { get; set; }

        public override bool Equals(object obj)
        {
            // Equality is by text, so a null queue name and an empty one both render as nothing
            // and compare equal.
            return obj is RabbitMQQueue queue && ToString() == queue.ToString();
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        public override string ToString()
        {
            return $"RabbitMQReceiveQueue = {RabbitMQReceiveQueue}; RabbitMQResponseQueue = {RabbitMQResponseQueue}; QueueType = {QueueType}; Concurrency = {Concurrency}";
        }
    }
}
