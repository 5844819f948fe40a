/*
 * PowerShell cmdlet ConvertTo-EncryptedString that encrypts its input through the
 * ToEncryptedString extension and writes the prefixed result to the pipeline.
 */
using CryptCmdlet.API;
using CryptCmdlet.Workers;
using System;
using System.Management.Automation;
using System.Security;
using CryptCmdlet.Extensions;

namespace CryptCmdlet.CmdletInterface
{
    [Cmdlet(VerbsData.ConvertTo, "EncryptedString")]
    public class EncryptString : PSCmdlet
    {
        [Parameter(HelpMessage = "String that should be encrypted")]
        public string StringToEnctypt { get; set; }

        [Parameter(HelpMessage = "Optional salt")]
        public string Entroypy { get; set; }
        
        protected override void ProcessRecord()
        {
            // Null input still produces output, because the extension turns it into an empty
            // string before encrypting.
            var encoded = this.StringToEnctypt.ToEncryptedString(this.Entroypy);

            base.WriteObject(encoded);
        }
    }
}
