/*
 * Serves exactly one request on a named pipe. It waits for a client, reads a newline-terminated
 * JSON MessageInfo and passes it to the caller's handler. It then writes back a reply whose Data
 * is the handler's result and whose Header is copied from the request. The returned task completes
 * once the reply is written and the pipe is disposed, so serving another client needs another
 * call. Only one server instance of the pipe name is allowed at a time.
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
    public class PipesServer : IPipesServer
    {
        private IIPCJsonReader _jsonReader;

        public PipesServer(IIPCJsonReader jsonReader)
        {
            _jsonReader = jsonReader;
        }

        public Task StartSingleListener(string pipeName, Func<MessageInfo, string> handleRequestFunction)
        {
            if (string.IsNullOrWhiteSpace(pipeName))
            {
                throw new ArgumentNullException(nameof(pipeName));
            }

            if (handleRequestFunction == null)
            {
                throw new ArgumentNullException(nameof(handleRequestFunction));
            }

            return Task.Factory.StartNew(() =>
            {
                using (var pipeServer = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte))
                {
                    // Wait for a client to connect
                    pipeServer.WaitForConnection();

                    //read client message
                    var request = _jsonReader.Read<MessageInfo>(pipeServer);

                    var response = new MessageInfo()
                    {
                        Data = handleRequestFunction.Invoke(request),
                        Header = request.Header,
                    };

                    //send answer to client
                    SendResponse(pipeServer, response);
                }
            });
        }

        private void SendResponse(NamedPipeServerStream namedPipeServer, MessageInfo response)
        {
            // The trailing newline lets the client's reader stop waiting for more bytes.
            string responseString = JsonConvert.SerializeObject(response) + "\n";

            byte[] buffer = Encoding.UTF8.GetBytes(responseString);
            namedPipeServer.Write(buffer, 0, buffer.Length);
        }
    }
}
