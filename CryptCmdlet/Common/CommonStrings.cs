/*
 * Holds the prefix that marks a string as already encrypted.
 */
namespace CryptCmdlet.Common
{
    public static class CommonStrings
    {
        public const string EncryptedPrefix = "enc:";
    }
}
