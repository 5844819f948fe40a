/*
 * Contract for a queue consumer: start it with RunAsync, receive through events, check IsOpen, and
 * stop it by disconnecting or disposing.
 */
using System;
using System.Threading.Tasks;

namespace RabbitMQOperator.Interfaces
{
    public interface IReceiver<T> : IAsyncDisposable
    {
        event EventHandler<T> OnRequestReceived;
        event EventHandler<string> OnError;
        event EventHandler<string> OnInfo;
        object GetConnectionParameters();
        Task DisconnectAsync();
        Task RunAsync();
        bool IsOpen { get; }
    }
}
