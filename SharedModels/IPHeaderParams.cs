/*
 * Carries per-request header settings for a connector operation, with a text form and a hash built
 * from a subset of them.
 */
using SharedModels.Entities;
using System.Collections.Generic;

namespace SharedModels
{
    public class IPHeaderParams
    {
        public string ConnectorOperation { get; set; }
        public string TypeId { get; set; }
        public string RequestID { get; set; }
        public int MinLogLevel { get; set; }
        public string ConnectorName { get; set; }
        public bool SaveSimulationRequest { get; set; }
        public int BatchSize { get; set; }
        public RequestParams RequestParams { get; set; } = null;
        public List<string> SecureStringAttributes { get; set; } = new List<string>();
        public bool IsStatusLogEnabled { get; set; }

        private string GenerateStringValue()
        {
            // Joins name/value pairs with no separator between them, and leaves out TypeId and
            // RequestParams, so those two never change the text or the hash.
            return $@"ConnectorOperation = '{ConnectorOperation}'" +
                $@"RequestID = '{RequestID}'" +
                $@"MinLogLevel = '{MinLogLevel}'" +
                $@"ConnectorName = '{ConnectorName}'" +
                $@"SaveSimulationRequest = '{SaveSimulationRequest}'" +
                $@"BatchSize = '{BatchSize}'" +
                $@"IsStatusLogEnabled = '{IsStatusLogEnabled}'" +
                $@"SecureStringAttributes = '{string.Join(", ", SecureStringAttributes)}'";
        }

        public override string ToString()
        {
            return GenerateStringValue();
        }

        /// <summary>
        /// Hashes the generated text, so instances with equal listed values hash alike; Equals is
        /// not overridden, so equality stays by reference.
        /// </summary>
        public override int GetHashCode()
        {
            var value = GenerateStringValue();
            return value.GetHashCode();
        }
    }
}
