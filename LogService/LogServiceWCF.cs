/*
 * Opens the named-pipe host that receives log calls and moves queued entries to storage in batches
 * of up to 1000. Received entries land in the static queue of LogServiceWorker; SaveLogs drains
 * that queue and puts back whatever the provider could not store.
 */
using LogServiceCommon;
using LogService.Interfaces;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace LogService
{
    internal class LogServiceWCF : ILogService
    {
        ServiceHost _host;
        const int BatchCount = 1000;

        public void Dispose()
        {
            _host?.Close();
            _host = null;
        }

        public void SaveLogs(ILogDBProvider provider)
        {
            List<LogMessage> batch = new List<LogMessage>(BatchCount);

            for (int i = 0; i < BatchCount; i++)
            {
                // Stops early when the queue runs dry, so a batch can be smaller than 1000 or
                // empty; both providers ignore an empty batch.
                if (LogServiceWorker.LogMessages.IsEmpty)
                {
                    break;
                }

                if (LogServiceWorker.LogMessages.TryDequeue(out var message))
                {
                    batch.Add(message);
                }
            }

            provider.Save(new Queue<LogMessage>(batch), out var unsuccessfulMessages);

            // Failed entries go back on the tail of the queue, behind any that arrived during the
            // save, and are retried on a later tick.
            foreach (var message in unsuccessfulMessages)
            {
                LogServiceWorker.LogMessages.Enqueue(message);
            }
            
        }

        public void Start(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            // A second call while the host exists does nothing.
            if (_host != null)
            {
                return;
            }

            //set the URI that the service will listen on and create the service host.
            _host = new ServiceHost(typeof(LogServiceWorker), new Uri("net.pipe://localhost/" + name));

            var netNamedPipeBinding = new NetNamedPipeBinding()
            {
                MaxBufferSize = Int32.MaxValue,
                MaxReceivedMessageSize = Int32.MaxValue,
                ReceiveTimeout = new TimeSpan(0, 1, 0),
                SendTimeout= new TimeSpan(0, 1, 0),
            };
            _host.AddServiceEndpoint(typeof(ILogServiceProtocol), netNamedPipeBinding, "logservice");

            //start the service.
            _host.Open();
        }

        public void Stop()
        {
            Dispose();
        }

    }
}
