using LogCmdlet.Models;
using SharedModels.Interfaces;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace LogCmdlet
{
    public class ServiceLogProvider : ILogProvider
    {
        private static string _endpointName = "logservice";
        public event EventHandler<Exception> OnError;
        public event EventHandler<string> OnDebugMessage;

        private string _name;
        public string Name { get => _name; }

        private readonly object _lock = new object();
        private ChannelFactory<LogServiceCommon.ILogServiceProtocol> _pipeFactory;
        private LogServiceCommon.ILogServiceProtocol _pipeProxy;


        /// <summary>
        /// The name is stored before validation, but a blank name throws before any factory is
        /// created.
        /// </summary>
        public ServiceLogProvider(string name)
        {
            _name = name;
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentNullException("name");
            }
            _pipeFactory = CreateChannel($"net.pipe://localhost/{name}/{_endpointName}");
        }

        /// <summary>
        /// Both buffer limits are int.MaxValue and both timeouts one minute; being virtual, it lets
        /// a subclass supply a different factory.
        /// </summary>
        protected virtual ChannelFactory<LogServiceCommon.ILogServiceProtocol> CreateChannel(string path)
        {
            return new ChannelFactory<LogServiceCommon.ILogServiceProtocol>(
                new NetNamedPipeBinding()
                {
                    MaxBufferSize = int.MaxValue,
                    MaxReceivedMessageSize = int.MaxValue,
                    ReceiveTimeout = TimeSpan.FromMinutes(1),
                    SendTimeout = TimeSpan.FromMinutes(1)
                },
                new EndpointAddress(path)
                );
        }

        /// <summary>
        /// Runs under the same lock as EnsureChannel, so teardown cannot interleave with channel
        /// creation.
        /// </summary>
        public void ManualDispose()
        {
            lock (_lock)
            {
                DetachEvents();
                DisposePipeProxy();
                DisposePipeFactory();
                _name = null;
            }
        }

        /// <summary>
        /// Close is tried first; if it throws, Abort is tried and any failure is swallowed, and the
        /// field is cleared in every case.
        /// </summary>
        private void DisposePipeFactory()
        {
            try
            {
                _pipeFactory?.Close();
            }
            catch
            {
                try
                {
                    _pipeFactory?.Abort();
                }
                catch
                {
                }
            }
            finally
            {
                _pipeFactory = null;
            }
        }

        /// <summary>
        /// Same close-then-abort pattern as the factory; a null proxy or one that is not an
        /// IClientChannel is skipped.
        /// </summary>
        private void DisposePipeProxy()
        {
            try
            {
                (_pipeProxy as IClientChannel)?.Close();
            }
            catch
            {
                try
                {
                    (_pipeProxy as IClientChannel)?.Abort();
                }
                catch
                {
                }
            }
            finally
            {
                _pipeProxy = null;
            }
        }

        /// <summary>
        /// Removes each subscribed delegate so the provider holds no references to subscribers
        /// after disposal.
        /// </summary>
        private void DetachEvents()
        {
            if (this.OnError != null)
            {
                foreach (var i in OnError.GetInvocationList())
                {
                    this.OnError -= i as EventHandler<Exception>;
                }
            }

            if (this.OnDebugMessage != null)
            {
                foreach (var i in OnDebugMessage.GetInvocationList())
                {
                    this.OnDebugMessage -= i as EventHandler<string>;
                }
            }
        }

        /// <summary>
        /// Exceptions from the service call propagate to the caller and do not raise OnError; the
        /// timestamp is taken on the client.
        /// </summary>
        public void WriteLog(string message, int logLevel, string eventSource = null, string RequestID = null, string identityValue = null)
        {
            EnsureChannel();
            _pipeProxy.WriteLog(message, logLevel, DateTimeOffset.Now, eventSource, RequestID, identityValue); // here will be exceptions thrown
        }

        private void EnsureChannel()
        {
            lock (_lock)
            {
                // A factory that is missing or not Opened, including one just constructed and
                // never opened, is discarded and rebuilt.
                if (_pipeFactory == null || _pipeFactory.State != CommunicationState.Opened)
                {
                    RecreateFactory();
                }

                // The null test comes first, so the cast is only read for an existing proxy.
                if (_pipeProxy == null || (_pipeProxy as IClientChannel).State != CommunicationState.Opened)
                {
                    try
                    {
                        DisposePipeProxy();
                        _pipeProxy = _pipeFactory.CreateChannel();
                    }
                    catch (Exception ex)
                    {
                        // Subscribers hear of the channel creation failure before the exception is
                        // rethrown to WriteLog's caller.
                        OnError?.Invoke(this, ex);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// The proxy is disposed before the factory that created it, then a new factory is built
        /// from the stored name.
        /// </summary>
        private void RecreateFactory()
        {
            DisposePipeProxy();
            DisposePipeFactory();
            _pipeFactory = CreateChannel($"net.pipe://localhost/{_name}/{_endpointName}");
        }
    }
}
