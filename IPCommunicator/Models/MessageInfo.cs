/*
 * Pipe message with a payload in Data and a Header that the server copies into its reply.
 */
namespace IPCommunicator.Models
{
    public class MessageInfo
    {
        public string Data { get; set; }

        public string Header { get; set; }
    }
}
