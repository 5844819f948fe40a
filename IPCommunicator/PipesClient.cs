/*
 * Sends one MessageInfo to a named pipe server on the local machine and returns the server's
 * reply. The request is serialized to JSON and ends with a newline, which is the framing the pipe
 * reader stops on. The reply is read back on the same connection through the injected JSON reader.
 * The work runs on a task, so argument checks throw at once, while a connect timeout or a failed
 * connection yields a null result.
 */
using IPCommunicator.Interfaces;
using IPCommunicator.Models;
using Newtonsoft.Json;
using System;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace IPCommunicator
{
    public class PipesClient : IPipesClient
    {
        private IIPCJsonReader _jsonReader;

        public PipesClient(IIPCJsonReader jsonReader)
        {
            _jsonReader = jsonReader;
        }

        public Task<MessageInfo> RequestProcessing(MessageInfo messageInfo, TimeSpan timeout, string pipeName)
        {
            if (string.IsNullOrEmpty(pipeName))
            {
                throw new ArgumentNullException(nameof(pipeName));
            }

            if (messageInfo == null)
            {
                throw new ArgumentNullException(nameof(messageInfo));
            }

            return Task.Factory.StartNew(() =>
            {
                var request = JsonConvert.SerializeObject(messageInfo);

                using (var pipeClient = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
                {
                    try
                    {
                        // The timeout is cut to whole milliseconds, so 1.5 seconds becomes 1500.
                        pipeClient.Connect((int)timeout.TotalMilliseconds);
                    }
                    catch (TimeoutException)
                    {
                        return null;
                    }

                    if (pipeClient.IsConnected)
                    {
                        pipeClient.ReadMode = PipeTransmissionMode.Byte;

                        //send request message to server
                        SendMessage(pipeClient, request);

                        //read response from server
                        return _jsonReader.Read<MessageInfo>(pipeClient);
                    }
                    else
                    {
                        return null;
                    }
                }
            });
        }

        private void SendMessage(NamedPipeClientStream namedPipeClient, string message)
        {
            // The added newline ends the message; default SerializeObject output writes no raw
            // newlines, so the JSON cannot end the message early.
            var request = Encoding.UTF8.GetBytes(message + "\n");
            namedPipeClient.Write(request, 0, request.Length);
        }
    }
}
