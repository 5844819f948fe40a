/*
 * Tells broadcast dashboard traffic apart from ordinary data-queue traffic for senders and
 * receivers.
 */
namespace RabbitMQOperator.Communication.Enums
{
    internal enum CommunicationType
    {
        BroadcastDashboard = 1,
        Data = 2
    }
}
