/*
 * Walks a parsed JSON tree and rewrites the values that belong to password-like keys, then
 * serializes the tree again. HidePassword masks or encrypts those values and RecoverPassword
 * decrypts them. Two shapes are recognized: a property whose name contains a key, and an object
 * whose name field contains a key with the secret in values[0].value. Parse and rewrite exceptions
 * are caught, OnError is raised and the original string is returned. HidePassword stores the
 * chosen PasswordBehavior on the instance for the walk to read, and Dispose detaches all event
 * handlers.
 */
using CryptCmdlet.CmdletInterface;
using CryptCmdlet.Extensions;
using LogCmdlet.API.Enums;
using LogCmdlet.API.Exceptions;
using LogCmdlet.API.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace LogCmdlet.API
{
    public sealed class JSONHidePassword : IJSONHidePassword
    {
        private enum EncryptionDirection { Encrypt = 0, Decrypt = 1 };
        public event EventHandler<string> OnError;
        public event EventHandler<string> OnWarning;

        /// <summary>
        /// Fixed mask written in place of a password in Hide mode. Its length does not reflect the
        /// real value.
        /// </summary>
        public const string _password = "************";

        /// <summary>
        /// Matched as case-insensitive substrings, so UserPassword and db_PSWD both count, while
        /// pass alone does not.
        /// </summary>
        public static readonly string[] _keys = new string[] { "password", "pswd" };

        /// <summary>
        /// Set by HidePassword before the walk and read by IterateThroughToken. RecoverPassword
        /// leaves it as is, since decryption does not depend on it.
        /// </summary>
        private PasswordBehavior _passwordBehavior = PasswordBehavior.Hide;

        public string RecoverPassword(string jsonString, Formatting outFormat = Formatting.None)
        {
            if (string.IsNullOrWhiteSpace(jsonString))
            {
                OnError?.Invoke(this, "RecoverPassword received empty string to recover password. It returns it back without modification due to it is null or empty");
                return jsonString;
            }

            JToken token = null;
            try
            {
                // Only this path trims the input before parsing, and the trimmed text also appears
                // in the parse error message.
                token = JToken.Parse(jsonString.Trim());
            }
            catch (Exception ex)
            {
                OnError?.Invoke(this, $"Exception parsing json at JSONHidePassword.HidePassword. Returning unmodified string. Exception was '{ex}'. Failing string was: '{jsonString.Trim()}'");
                return jsonString;
            }
            if (token is null)
            {
                OnError?.Invoke(this, "Exception parsing json at JSONHidePassword.HidePassword. JSON token is null, returning original string.");
                return jsonString;
            }

            try
            {
                IterateThroughToken(token, EncryptionDirection.Decrypt);
            }
            catch (Exception ex)
            {
                OnError?.Invoke(this, $"Exception modifying JSON at '{nameof(RecoverPassword)}'. Returning unmodified string. Exception was '{ex}'");
                return jsonString;
            }

            return token.ToString(outFormat);
        }

        public string HidePassword(string jsonString, Formatting outFormat = Formatting.None, PasswordBehavior passwordBehavior = PasswordBehavior.Hide)
        {
            if (string.IsNullOrWhiteSpace(jsonString))
            {
                OnError?.Invoke(this, "HidePassword received empty string to hide password. It returns it back without modification due to it is null or empty");
                return jsonString;
            }

            _passwordBehavior = passwordBehavior;

            JToken token = null;
            try
            {
                token = JToken.Parse(jsonString);
            }
            catch (Exception ex)
            {
                OnError?.Invoke(this, $"Exception parsing json at JSONHidePassword.HidePassword. Returning unmodified string. Exception was '{ex}'");
                return jsonString;
            }
            if (token is null)
            {
                OnError?.Invoke(this, "Exception parsing json at JSONHidePassword.HidePassword. JSON token is null, returning original string.");
                return jsonString;
            }

            try
            {
                IterateThroughToken(token, EncryptionDirection.Encrypt);
            }
            catch (Exception ex)
            {
                OnError?.Invoke(this, $"Exception modifying JSON at '{nameof(HidePassword)}'. Returning unmodified string. Exception was '{ex}'");
                return jsonString;
            }

            return token.ToString(outFormat);
        }

        /// <summary>
        /// Recursive walk with three cases: a property, an object and an array. Other tokens, such
        /// as plain values, end the recursion. Values are changed in place, so the caller
        /// serializes the same token afterwards.
        /// </summary>
        private void IterateThroughToken(JToken token, EncryptionDirection encryptionDirection)
        {
            JProperty currentToken = token as JProperty;
            if (currentToken is not null)
            {
                // A null value stays null in both directions, so a missing password is not turned
                // into the mask.
                if (currentToken.Value.Type == JTokenType.Null) return;

                // On a name match the value is replaced whole, even an object or array, and its
                // contents are not walked. In the Decrypt direction the value goes to Decrypt
                // without the IsEncryptedString test used below. Any exception that call raises
                // makes RecoverPassword return the whole input unchanged.
                if (ContainsKey(currentToken.Name))
                {
                    string val;
                    if (encryptionDirection == EncryptionDirection.Encrypt)
                    {
                        if (_passwordBehavior == PasswordBehavior.Hide)
                        {
                            val = _password;
                        }
                        else if (_passwordBehavior == PasswordBehavior.Encrypt)
                        {
                            val = GetEncryptedString(currentToken.Value.ToString());
                        }
                        else throw new Exception("Unknown hiding password behavior at IterateThroughToken #1");
                    }
                    else if (encryptionDirection == EncryptionDirection.Decrypt)
                    {
                        val = new DecryptString().Decrypt(currentToken.Value.ToString());
                    }
                    else throw new Exception("Unknown encryption direction at IterateThroughToken");

                    // A null result is stored as an empty string rather than a JSON null.
                    currentToken.Value = val ?? "";
                }
                else if (currentToken.Value.Type == JTokenType.Object || currentToken.Value.Type == JTokenType.Array)
                {
                    IterateThroughToken(currentToken.Value, encryptionDirection);
                }
            }
            else if (token is JObject jobject)
            {
                // Handles the name/values layout. For example,
                // {"name":"AdminPassword","values":[{"value":"abc"}]} gets "value":"************"
                // in Hide mode. Only the first entry of values is touched.
                if (jobject.TryGetValue("name", out JToken parameterToken))
                {
                    if (ContainsKey(parameterToken.ToString()))
                    {
                        JToken valueToken = token.SelectToken("values[0].value");
                        if (valueToken != null)
                        {
                            string val = string.Empty;
                            if (encryptionDirection == EncryptionDirection.Encrypt)
                            {
                                if (_passwordBehavior == PasswordBehavior.Hide)
                                {
                                    val = _password;
                                }
                                else if (_passwordBehavior == PasswordBehavior.Encrypt)
                                {
                                    val = GetEncryptedString(valueToken.ToString());
                                }
                                else throw new Exception("Unknown hiding password behavior at IterateThroughToken #2");
                            }
                            else if (encryptionDirection == EncryptionDirection.Decrypt)
                            {
                                // Values that IsEncryptedString rejects are written back
                                // unchanged.
                                if (valueToken.ToString().IsEncryptedString())
                                {
                                    val = new DecryptString().Decrypt(valueToken.ToString());
                                }
                                else
                                {
                                    val = valueToken.ToString();
                                }
                            }
                            else throw new Exception("Unknown encryption direction at IterateThroughToken");
                            
                            JToken newVal = new JValue(val);
                            valueToken.Replace(newVal);
                        }
                    }

                    
                }
                // Children are walked even after a replacement. The name, values and value
                // properties do not match a key, so the replaced value is not processed twice.
                foreach (JToken child in token.Children())
                {
                    IterateThroughToken(child, encryptionDirection);
                }
            }
            else if (token.Type == JTokenType.Array)
            {
                foreach (JToken child in token.Children())
                {
                    IterateThroughToken(child, encryptionDirection);
                }
            }
        }


        /// <summary>
        /// Returns false for a null or empty name. Both sides are upper-cased with the invariant
        /// culture before the substring test.
        /// </summary>
        private bool ContainsKey(string key)
        {
            if ((_keys is null) || string.IsNullOrEmpty(key)) return false;

            foreach (var item in _keys)
            {
                if (key.ToUpperInvariant().Contains(item.ToUpperInvariant())) return true;
            }

            return false;
        }

        /// <summary>
        /// A value that already looks encrypted and decrypts without error is returned as is, so
        /// saving an encrypted request twice does not encrypt it twice. If the test decryption
        /// fails, a warning is raised and the string is encrypted like plain text.
        /// </summary>
        private string GetEncryptedString(string str)
        {
            if (str.IsEncryptedString())
            {
                RaiseOnWarning("Got string which was identified as encrypted string");
                try
                {
                    // The decrypted text is discarded; the call only checks that the string really
                    // decrypts.
                    string test = new DecryptString().Decrypt(str);
                    return str;
                }
                catch (Exception ex)
                {
                    RaiseOnWarning($"Could not validate encrypted string: {ex.ToString()}");
                }
            }
            return str.ToEncryptedString();
        }

        private void RaiseOnWarning(string message)
        {
            OnWarning?.Invoke(this, message);
        }

        /// <summary>
        /// Removes each handler from both events, so no handler subscribed before Dispose is called
        /// after it.
        /// </summary>
        public void Dispose()
        {
            if (OnError is not null)
            {
                foreach (var i in OnError.GetInvocationList())
                {
                    OnError -= i as EventHandler<string>;
                }
                OnError = null;
            }

            if (OnWarning is not null)
            {
                foreach (var i in OnWarning.GetInvocationList())
                {
                    OnWarning -= i as EventHandler<string>;
                }
                OnWarning = null;
            }
        }
    }
}
