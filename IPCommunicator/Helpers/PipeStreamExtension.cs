/*
 * Reads one message from a pipe as UTF-8 text. It collects chunks until a chunk ends in a newline
 * or the stream ends.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace IPCommunicator.Helpers
{
    public static class PipeStreamExtension
    {
        public static string GetString(this PipeStream stream)
        {
            using (var memoryStream = new MemoryStream())
            {
                var buffer = new byte[Constants.ChunkSize];
                int count;
                do
                {
                    // Read may return fewer bytes than asked for, and zero means the other end
                    // closed, which also stops the loop.
                    count = stream.Read(buffer, 0, buffer.Length);

                    memoryStream.Write(buffer, 0, count);
                }
                // a message ends with a newline, which a serialized message never holds
                while (count > 0 && buffer[count - 1] != (byte)'\n');

                // The returned text keeps the trailing newline.
                return Encoding.UTF8.GetString(memoryStream.ToArray());
            }
        }
    }
}
