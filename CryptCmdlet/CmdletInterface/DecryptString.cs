/*
 * PowerShell cmdlet ConvertFrom-EncryptedString that strips the encryption prefix from its input,
 * decrypts the rest with a new SymmetricCrypt over a DPAPIWorker, and writes the result to the
 * pipeline; unprefixed input passes through unchanged.
 */
using CryptCmdlet.API;
using CryptCmdlet.Common;
using System;
using System.Management.Automation;
using CryptCmdlet.Workers;
using CryptCmdlet.Extensions;
using System.Security;

namespace CryptCmdlet.CmdletInterface
{
    [Cmdlet(VerbsData.ConvertFrom, "EncryptedString")]
    public class DecryptString : PSCmdlet
    {
        [Parameter(HelpMessage = "String that should be decrypted")]
        public string StringToDecrypt { get; set; }

        [Parameter(HelpMessage = "Optional salt")]
        public string Entroypy { get; set; }


        protected override void ProcessRecord()
        {
            var encoded = Decrypt(this.StringToDecrypt, this.Entroypy);

            base.WriteObject(encoded);
        }

        public string Decrypt(string stringToDecrypt, string salt = null)
        {
            // Null, empty or whitespace-only input is returned as is rather than decrypted.
            if (string.IsNullOrWhiteSpace(stringToDecrypt))
            {
                return stringToDecrypt;
            }

            // This match skips leading whitespace and is case-sensitive, so text starting with
            // "ENC:" is returned undecrypted here.
            if(!stringToDecrypt.TrimStart().StartsWith(CommonStrings.EncryptedPrefix))
            {
                return stringToDecrypt;
            }

            // For "  enc:abc" the whitespace is trimmed and the four-character prefix removed,
            // leaving "abc".
            var stringToDecryptCleared = stringToDecrypt.TrimStart().Substring(CommonStrings.EncryptedPrefix.Length);

            var crypt = new SymmetricCrypt(new DPAPIWorker());

            // No password is passed, so only the optional salt reaches the worker.
            return crypt.DecryptFromString(stringToDecryptCleared, null, salt);
        }
    }
}
