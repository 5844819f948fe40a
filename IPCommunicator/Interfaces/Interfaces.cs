/*
 * Declares the contracts for reading text and JSON from pipes, for sending one request to a named
 * pipe within a timeout, and for serving one request with a handler whose string result becomes
 * the reply.
 */
using IPCommunicator.Models;
using System;
using System.IO.Pipes;
using System.Threading.Tasks;

namespace IPCommunicator.Interfaces
{
    public interface IIPCJsonReader
    {
        T Read<T>(PipeStream pipeStream);
    }

    public interface IIPCStringReader
    {
        string Read(PipeStream pipeStream);
    }

    public interface IPipesClient
    {
        Task<MessageInfo> RequestProcessing(MessageInfo messageInfo, TimeSpan timeout, string pipeName);
    }

    public interface IPipesServer
    {
        Task StartSingleListener(string pipeName, Func<MessageInfo, string> handleRequestFunction);
    }
}
