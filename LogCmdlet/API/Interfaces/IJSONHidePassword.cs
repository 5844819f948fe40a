/*
 * Contract for masking, encrypting or decrypting password values inside a JSON string, with
 * failures reported through OnError.
 */
using LogCmdlet.API.Enums;
using Newtonsoft.Json;
using System;

namespace LogCmdlet.API.Interfaces
{
    public interface IJSONHidePassword : IDisposable
    {
        string HidePassword(string jsonString, Formatting outFormat = Formatting.None, PasswordBehavior passwordBehavior = PasswordBehavior.Hide);
        string RecoverPassword(string jsonString, Formatting outFormat = Formatting.None);

        event EventHandler<string> OnError;
    }
}
