/*
 * Deserializes an object of the requested type from a pipe by parsing as JSON the text returned by
 * the injected string reader.
 */
using IPCommunicator.Interfaces;
using Newtonsoft.Json;
using System.IO.Pipes;

namespace IPCommunicator
{
    public class IPCJsonReader : IIPCJsonReader
    {
        private IIPCStringReader _stringReader;

        public IPCJsonReader(IIPCStringReader stringReader)
        {
            _stringReader = stringReader;
        }

        public T Read<T>(PipeStream pipeStream)
        {
            return JsonConvert.DeserializeObject<T>(_stringReader.Read(pipeStream));
        }
    }
}
