/*
 * Reads one newline-terminated UTF-8 message from a pipe through the PipeStream GetString
 * extension.
 */
using IPCommunicator.Helpers;
using IPCommunicator.Interfaces;
using System.IO.Pipes;

namespace IPCommunicator
{
    public class IPCStringReader : IIPCStringReader
    {
        public string Read(PipeStream pipeStream)
        {
            return pipeStream.GetString();
        }
    }
}
