/*
 * Encrypts and decrypts strings with the Windows data protection API at machine scope: text is
 * converted to UTF-16 bytes, protected with optional entropy taken from the salt, and carried as
 * Base64; decryption reverses each step.
 */
using CryptCmdlet.Interfaces;
using System;
using System.Text;
using System.Security.Cryptography;

namespace CryptCmdlet.Workers
{
    public class DPAPIWorker : ICryptoWorker
    {
        // Add your own entropy, optional salt
        private readonly byte[] defaultSalt = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public string DecryptFromString(string encryptedString, string password, string salt)
        {
            byte[] bytes = Convert.FromBase64String(encryptedString);
            // A blank salt falls back to the class's fixed entropy array; decryption needs the
            // same salt text used for encryption, or Unprotect throws.
            byte[] saltAsByte = string.IsNullOrWhiteSpace(salt) ? defaultSalt : System.Text.Encoding.Unicode.GetBytes(salt);
            // LocalMachine scope lets any account on the same machine unprotect the data, but data
            // protected on another machine cannot be read here.
            byte[] unprotectedbytes = ProtectedData.Unprotect(bytes, saltAsByte, DataProtectionScope.LocalMachine);
            return System.Text.Encoding.Unicode.GetString(unprotectedbytes);
        }

        public string EncryptToString(string initialString, string password, string salt)
        {
            var bytesFromString = System.Text.Encoding.Unicode.GetBytes(initialString);
            var saltAsByte = string.IsNullOrWhiteSpace(salt) ? defaultSalt : System.Text.Encoding.Unicode.GetBytes(salt);

            // The output length depends on the protected blob, not only on the input text; Base64
            // makes it safe to store as a string.
            var bytesProtected = ProtectedData.Protect(bytesFromString, saltAsByte, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(bytesProtected);
        }
    }
}
