/*
 * These tests check string encryption in three ways. The ConvertTo-/ConvertFrom-EncryptedString
 * cmdlets are run through PowerShell, with and without entropy. The ToEncryptedString and
 * TryToDecrypt extensions are called directly. JSONHidePassword is checked as it masks password
 * fields in JSON, encrypts them and recovers them again.
 */
using System;
using CryptCmdlet.CmdletInterface;
using CryptCmdlet.Extensions;
using LogCmdlet.API;
using LogCmdlet.API.Enums;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class CryptTests
    {
        private static readonly string Module = typeof(EncryptString).Assembly.Location;

        [Theory]
        [InlineData("")]
        [InlineData(" -Entroypy 'pepper'")]
        public void EncryptedStringCmdletsRoundTrip(string salt)
        {
            var result = TestHelper.RunPowerShell(
                $"Import-Module '{Module}'; $e = ConvertTo-EncryptedString -StringToEnctypt 's3cret'{salt}; $e; ConvertFrom-EncryptedString -StringToDecrypt $e{salt}");

            // The first pipeline output is the encrypted string, which must carry the "enc:"
            // prefix; the second is that string decrypted.
            Assert.StartsWith("enc:", result[0].ToString());
            Assert.Equal("s3cret", result[1].ToString());
        }

        [Fact]
        public void StringWithoutPrefixComesBackUnchanged()
        {
            Assert.Equal("plain text", new DecryptString().Decrypt("plain text", null));
        }

        [Fact]
        public void DamagedValueIsNotDecryptedAndEncryptedValueIsKept()
        {
            var encrypted = "secret".ToEncryptedString();

            // Substring(10) drops "enc:" and the next six characters, which are replaced by
            // "AAAA"; TryToDecrypt returns false on this damaged value instead of throwing.
            Assert.False(("enc:AAAA" + encrypted.Substring(10)).TryToDecrypt(out _));
            // Encrypting a value that is already encrypted gives it back unchanged, so it is not
            // encrypted twice.
            Assert.Equal(encrypted, encrypted.ToEncryptedString());
            Assert.True(encrypted.TryToDecrypt(out var decrypted));
            Assert.Equal("secret", decrypted);
            Assert.True("secret".ToEncryptedString("pepper").TryToDecrypt(out var salted, "pepper"));
            Assert.Equal("secret", salted);
        }

        [Fact]
        public void JsonPasswordsAreHiddenEncryptedAndRecovered()
        {
            var json = "{\"user\":\"jdoe\",\"Password\":\"p1\",\"nested\":{\"pswdOld\":\"p2\"},"
                + "\"attributes\":[{\"name\":\"userPassword\",\"values\":[{\"value\":\"p3\"}]}]}";
            using var hider = new JSONHidePassword();

            var hidden = JObject.Parse(hider.HidePassword(json));
            // Masking covers a top-level "Password", a nested "pswdOld", and a value inside an
            // attribute named "userPassword", while "user" is kept as it was.
            Assert.Equal(JSONHidePassword._password, (string)hidden["Password"]);
            Assert.Equal(JSONHidePassword._password, (string)hidden["nested"]["pswdOld"]);
            Assert.Equal(JSONHidePassword._password, (string)hidden.SelectToken("attributes[0].values[0].value"));
            Assert.Equal("jdoe", (string)hidden["user"]);

            var encrypted = hider.HidePassword(json, passwordBehavior: PasswordBehavior.Encrypt);
            Assert.StartsWith("enc:", (string)JObject.Parse(encrypted).SelectToken("attributes[0].values[0].value"));

            var recovered = JObject.Parse(hider.RecoverPassword(encrypted));
            Assert.Equal("p1", (string)recovered["Password"]);
            Assert.Equal("p2", (string)recovered["nested"]["pswdOld"]);
            Assert.Equal("p3", (string)recovered.SelectToken("attributes[0].values[0].value"));
        }
    }
}
