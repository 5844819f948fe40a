/*
 * Carries a single string message as event data; the constructor sets it.
 */
using System;

namespace IPCommunicator.EventData
{
    public class RequestDataMessageEventArgs : EventArgs
    {
        public string Message { get; set; }

        public RequestDataMessageEventArgs(string message)
        {
            Message = message;
        }
    }
}
