/*
 * Stand-in for WCF over net.pipe (System.ServiceModel), which .NET does not serve on Linux. A
 * ServiceHost listens on a local pipe for each endpoint address; a channel from ChannelFactory
 * sends each call of the contract, with its arguments, as one JSON line, and the host runs the
 * operation on a new instance of the service type and answers with one line once it has run.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.ServiceModel.Channels;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace System.ServiceModel
{
    /// <summary>
    /// The stub ignores its arguments, so no listed limits or timeouts are enforced; WCF applies
    /// MaxReceivedMessageSize, MaxBufferSize and the timeouts from the binding.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
    public sealed class ServiceContractAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class OperationContractAttribute : Attribute
    {
    }

    public enum CommunicationState
    {
        Opened,
        Closed,
        Faulted
    }

    public class NetNamedPipeBinding
    {
        public int MaxBufferSize { get; set; }

        public long MaxReceivedMessageSize { get; set; }

        public TimeSpan ReceiveTimeout { get; set; }

        public TimeSpan SendTimeout { get; set; }
    }

    public class EndpointAddress
    {
        public EndpointAddress(string uri)
        {
            Uri = new Uri(uri);
        }

        public Uri Uri { get; }
    }

    public interface IClientChannel
    {
        CommunicationState State { get; }

        void Close();

        void Abort();
    }

    public class ChannelFactory<TChannel>
    {
        private readonly EndpointAddress _address;

        public ChannelFactory(NetNamedPipeBinding binding, EndpointAddress address)
        {
            _address = address;
            // The binding is ignored here, and the factory reports Opened as soon as it is built,
            // whereas a WCF ChannelFactory starts in the Created state until it is opened.
            State = CommunicationState.Opened;
        }

        public CommunicationState State { get; private set; }

        public TChannel CreateChannel()
        {
            var channel = DispatchProxy.Create<TChannel, ClientChannel>();
            (channel as ClientChannel).PipeName = NamedPipeTransport.GetPipeName(_address.Uri.ToString());
            return channel;
        }

        public void Close()
        {
            State = CommunicationState.Closed;
        }

        public void Abort()
        {
            State = CommunicationState.Closed;
        }
    }

    public class ClientChannel : DispatchProxy, IClientChannel
    {
        internal string PipeName { get; set; }

        public CommunicationState State { get; private set; } = CommunicationState.Opened;

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            try
            {
                return NamedPipeTransport.Call(PipeName, targetMethod, args);
            }
            catch
            {
                State = CommunicationState.Faulted;
                throw;
            }
        }

        public void Close()
        {
            State = CommunicationState.Closed;
        }

        public void Abort()
        {
            State = CommunicationState.Closed;
        }
    }

    public class ServiceHost
    {
        private readonly Type _serviceType;
        private readonly Uri _baseAddress;
        private readonly List<string> _addresses = new List<string>();
        private readonly CancellationTokenSource _closing = new CancellationTokenSource();

        public ServiceHost(Type serviceType, params Uri[] baseAddresses)
        {
            _serviceType = serviceType;
            _baseAddress = baseAddresses.FirstOrDefault();
        }

        /// <summary>
        /// Only the address is kept; the contract and binding are ignored, while WCF checks that
        /// the service type implements the contract.
        /// </summary>
        public void AddServiceEndpoint(Type implementedContract, NetNamedPipeBinding binding, string address)
        {
            _addresses.Add(_baseAddress.ToString().TrimEnd('/') + "/" + address);
        }

        public void Open()
        {
            foreach (var address in _addresses)
            {
                var pipeName = NamedPipeTransport.GetPipeName(address);
                // Created here, so an address already in use fails Open at once.
                var first = NamedPipeTransport.CreateServer(pipeName);
                Task.Run(() => NamedPipeTransport.Listen(first, pipeName, _serviceType, _closing.Token));
            }
        }

        public void Close()
        {
            _closing.Cancel();
        }
    }
}

namespace System.ServiceModel.Channels
{
    public static class NamedPipeTransport
    {
        // One try: with nothing listening the call fails at once.
        private const int ConnectTimeoutMs = 0;

        public static string GetPipeName(string address)
        {
            return "wcf_" + new string(address.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        }

        internal static object Call(string pipeName, MethodInfo method, object[] args)
        {
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            pipe.Connect(ConnectTimeoutMs);

            var writer = new StreamWriter(pipe) { AutoFlush = true };
            writer.WriteLine(JsonSerializer.Serialize(new { Method = method.Name, Args = args }));

            var reply = JsonDocument.Parse(new StreamReader(pipe).ReadLine()).RootElement;
            if (reply.TryGetProperty("Error", out var error))
            {
                // A failure inside the service arrives here as an InvalidOperationException
                // carrying the service's message, while WCF raises a FaultException on the client.
                throw new InvalidOperationException(error.GetString());
            }

            return method.ReturnType == typeof(void) ? null : reply.GetProperty("Result").Deserialize(method.ReturnType);
        }

        internal static NamedPipeServerStream CreateServer(string pipeName)
        {
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        internal static async Task Listen(NamedPipeServerStream pipe, string pipeName, Type serviceType, CancellationToken closing)
        {
            while (!closing.IsCancellationRequested)
            {
                try
                {
                    await pipe.WaitForConnectionAsync(closing);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // The next instance is made before this one is handed on, so the pipe never
                // stops listening between calls.
                var connected = pipe;
                pipe = CreateServer(pipeName);
                _ = Task.Run(() => Serve(connected, serviceType));
            }

            pipe.Dispose();
        }

        private static void Serve(NamedPipeServerStream pipe, Type serviceType)
        {
            using (pipe)
            {
                var writer = new StreamWriter(pipe) { AutoFlush = true };
                try
                {
                    var request = JsonDocument.Parse(new StreamReader(pipe).ReadLine()).RootElement;
                    var method = serviceType.GetMethod(request.GetProperty("Method").GetString());
                    var parameters = method.GetParameters();
                    var args = request.GetProperty("Args").EnumerateArray()
                        .Select((a, i) => a.Deserialize(parameters[i].ParameterType)).ToArray();

                    var result = method.Invoke(Activator.CreateInstance(serviceType, true), args);
                    writer.WriteLine(JsonSerializer.Serialize(new { Result = result }));
                }
                catch (Exception e)
                {
                    writer.WriteLine(JsonSerializer.Serialize(new { Error = (e.InnerException ?? e).Message }));
                }
            }
        }
    }
}
