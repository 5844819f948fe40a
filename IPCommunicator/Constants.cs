/*
 * Holds the chunk size used when reading pipe messages.
 */
namespace IPCommunicator
{
    internal class Constants
    {
        internal const int ChunkSize = 4096;
    }
}
