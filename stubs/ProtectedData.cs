/*
 * Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which does not run on
 * Linux. It hands on to ASP.NET Core Data Protection with keys kept in a folder for the machine
 * (LocalMachine) or for the user (CurrentUser). The entropy is part of the protected value, so
 * unprotecting with other entropy, or a damaged value, throws CryptographicException as DPAPI does.
 * DPAPI_KEYS_DIR, when set, names the key folder.
 */
using Microsoft.AspNetCore.DataProtection;
using System.IO;
using System.Linq;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser = 0,
        LocalMachine = 1
    }

    public static class ProtectedData
    {
        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            var entropy = optionalEntropy ?? Array.Empty<byte>();
            var payload = BitConverter.GetBytes(entropy.Length).Concat(entropy).Concat(userData).ToArray();
            return GetProtector(scope).Protect(payload);
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            byte[] payload;
            try
            {
                payload = GetProtector(scope).Unprotect(encryptedData);
            }
            catch (Exception e)
            {
                throw new CryptographicException("The data is invalid.", e);
            }

            var entropy = optionalEntropy ?? Array.Empty<byte>();
            var length = BitConverter.ToInt32(payload, 0);
            if (length != entropy.Length || !payload.Skip(4).Take(length).SequenceEqual(entropy))
            {
                throw new CryptographicException("The data is invalid.");
            }

            return payload.Skip(4 + length).ToArray();
        }

        private static IDataProtector GetProtector(DataProtectionScope scope)
        {
            var root = Environment.GetEnvironmentVariable("DPAPI_KEYS_DIR");
            if (string.IsNullOrWhiteSpace(root))
            {
                root = scope == DataProtectionScope.LocalMachine
                    ? Path.Combine(Path.GetTempPath(), "dpapi-machine-keys")
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dpapi-keys");
            }

            var folder = Path.Combine(root, scope.ToString());
            return DataProtectionProvider.Create(new DirectoryInfo(folder)).CreateProtector("DPAPI");
        }
    }
}
