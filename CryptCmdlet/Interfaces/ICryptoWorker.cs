/*
 * Contract for a string encryptor to which SymmetricCrypt delegates both directions.
 */
namespace CryptCmdlet.Interfaces
{
    public interface ICryptoWorker
    {
        string EncryptToString(string initialString, string password, string salt);
        string DecryptFromString(string encryptedString, string password, string salt);
    }
}
