/*
 * Wraps an ICryptoWorker supplied at construction and forwards each encryption and decryption call
 * to it unchanged, so the injected worker alone decides how strings are transformed.
 */
using CryptCmdlet.Interfaces;
using System;

namespace CryptCmdlet.API
{
    public class SymmetricCrypt
    {
        private ICryptoWorker _cryptoWorker;

        public SymmetricCrypt(ICryptoWorker cryptoWorker)
        {
            // A null worker is rejected here, so the forwarding methods never need to check it.
            _cryptoWorker = cryptoWorker ?? throw new ArgumentNullException("cryptoWorker should not be null at Crypt ctor");
        }

        public virtual string EncryptToString(string initialString, string password, string salt)
        {
            return _cryptoWorker.EncryptToString(initialString, password, salt);
        }
        
        public virtual string DecryptFromString(string encryptedString, string password, string salt)
        {
            return _cryptoWorker.DecryptFromString(encryptedString, password, salt);
        }
    }
}
