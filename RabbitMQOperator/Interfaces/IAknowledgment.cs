using System.Threading.Tasks;

namespace RabbitMQOperator.Interfaces
{
    public interface IAknowledgment
    {
        Task AckAsync(object param);
        Task NAckAsync(object param);
    }
}
