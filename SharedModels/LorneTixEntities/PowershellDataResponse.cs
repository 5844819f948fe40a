/*
 * Data shape for a PowerShell operation result: status, errors, account and password state, raw
 * user and group arrays and request ids, mapped to JSON by Newtonsoft.Json.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace SharedModels.LorneTixEntities
{
    public class PowershellDataResponse
    {
        /// <summary>
        /// StringEnumConverter writes the status as its enum name rather than its number, and reads
        /// it back from that name.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public PowershellResponseStatus status { get; set; }

	    /// <summary>
	    /// Nullable, so a response without an error code keeps null instead of the enum's zero
	    /// value.
	    /// </summary>
	    [JsonConverter(typeof(StringEnumConverter))]
        public PowershellResponseErrorCode? errorCode { get; set; }

	    public string errorText { get; set; }


        public PowershellFieldAttribute fieldMappings { get; set; }

        public string stacktraceText { get; set; }

        public string responseValue { get; set; }
	
	public List<EsbErrorToken> errorTokenList { get; set; }

        public bool failure { get; set; }

        public bool success { get; set; }

        public string identity { get; set; }

      	public string managedSystemId { get; set; }

	    public string objectType { get; set; }

        

        public string applicationId { get; set; }

        /// <summary>
        /// Kept as raw JArray so the user and group entries need no fixed type.
        /// </summary>
        public JArray  userList { get; set; }

        public JArray groupList { get; set; }

        public long? passwordExpirationDate { get; set; }
        public int? daysToExpiration { get; set; }
        public bool passwordChangeNeeded { get; set; }

        public bool accountEnabled { get; set; }

        public bool accountFound { get; set; }

        public bool communicationException { get; set; }

        public string parentAuditLogId
        { get; set; }

        public string provisionRequestId
        { get; set; }

        public string requestCreatedForSyncId
        { get; set; }

    }
}
