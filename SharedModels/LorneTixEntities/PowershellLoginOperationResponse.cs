/*
 * Holds account and password state returned by a login operation.
 */
namespace SharedModels.LorneTixEntities
{
    public class PowershellLoginOperationResponse
    {
        /// <summary>
        /// Starts accountEnabled and accountFound at true, so any input that never sets them leaves
        /// them true rather than false.
        /// </summary>
        public PowershellLoginOperationResponse() 
        {
            accountEnabled = true;
            accountFound = true;
        }

        public long? passwordExpirationDate { get; set; }
        public int? daysToExpiration { get; set; }
        public bool passwordChangeNeeded { get; set; }

        public bool accountEnabled { get; set; }

        public bool accountFound { get; set; }
        public bool communicationException { get; set; }
	    
	    public bool THROW_FAIL { get; set; }
    }

}
