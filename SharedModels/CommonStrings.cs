/*
 * Holds shared constants: a quorum queue type and an urgent queue prefix.
 */
namespace SharedModels
{
    public static class CommonStrings
    {
        public const string QuorumQueueType = "quorum";
        public const string UrgentQueuePrefix = "URGENT_";
    }
}
