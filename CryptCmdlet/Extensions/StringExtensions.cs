/*
 * String extensions that detect the encryption prefix, encrypt unprefixed text and decrypt
 * prefixed text through one shared SymmetricCrypt over a DPAPIWorker, created once when the class
 * is first used.
 */
using CryptCmdlet.API;
using CryptCmdlet.Common;
using CryptCmdlet.Workers;
using System;

namespace CryptCmdlet.Extensions
{
    public static class StringExtensions
    {
        static readonly SymmetricCrypt _symmetricCrypt = new SymmetricCrypt(new DPAPIWorker());

        /// <summary>
        /// Null yields false, and the match ignores case, so "ENC:x" counts as encrypted.
        /// </summary>
        public static bool IsEncryptedString(this string text) => text?.StartsWith(CommonStrings.EncryptedPrefix, StringComparison.OrdinalIgnoreCase) ?? false;

        public static bool TryToDecrypt(this string input, out string decrypted, string salt = null)
        {
            decrypted = null;

            // Null or empty input, like unprefixed input below, counts as success with the value
            // returned unchanged.
            if (string.IsNullOrEmpty(input))
            {
                decrypted = input;
                return true;
            }

            if (!input.IsEncryptedString())
            {
                decrypted = input;
                return true;
            }

            try
            {
                decrypted = _symmetricCrypt.DecryptFromString(input.Substring(CommonStrings.EncryptedPrefix.Length), null, salt);
                return true;
            }
            catch (Exception)
            {
                // Any exception from decryption is reported as false, leaving decrypted null.
                return false;
            }
        }

        public static string ToEncryptedString(this string input, string salt = null)
        {
            if (string.IsNullOrEmpty(input))
            {
                // Null becomes empty, so the result is the prefix followed by the encrypted empty
                // string.
                input = string.Empty;
            }
            if (!input.IsEncryptedString())
            {
                var encryptedString = _symmetricCrypt.EncryptToString(input, null, salt);
                return CommonStrings.EncryptedPrefix + encryptedString;
            }

            // Already prefixed input is returned unchanged, so encrypting twice has no further
            // effect.
            return input;
        }
    }
}
