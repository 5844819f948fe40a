/*
 * Gathers a PowerShell run's output: response text, user and group arrays, messages and password
 * state.
 */
using Newtonsoft.Json.Linq;
using SharedModels.LorneTixEntities;
using System.Collections.Generic;

namespace SharedModels
{
    public class PowerShellExecutionResult
    {
        public string ResponseValue { get; set; }
        public JArray UsersResponse { get; set; }
        public JArray GroupsResponse { get; set; }
        public List<string> ErrorMessages { get; set; }
        public List<string> WarningMessages { get; set; }

        public PowershellLoginOperationResponse PasswordResponse { get; set; }

        /// <summary>
        /// Lists start empty so callers can add messages without null checks.
        /// </summary>
        public PowerShellExecutionResult() {
            ErrorMessages = new List<string>(0);
            WarningMessages = new List<string>(0);
        }

        public PowerShellExecutionResult Copy() {
            // Shallow copy: the lists, arrays and password response are shared with the original.
            return this.MemberwiseClone() as PowerShellExecutionResult;
        }
    }
}
