/*
 * Declares asynchronous acknowledge and negative-acknowledge operations, each taking an untyped
 * parameter.
 */
using System.Threading.Tasks;

namespace RabbitMQOperator.Interfaces
{
    public interface IAcknowledgment
    {
        Task AckAsync(object param);
        Task NAckAsync(object param);
    }
}
