/*
 * Chooses whether HidePassword replaces password values with a fixed mask or encrypts them.
 */
namespace LogCmdlet.API.Enums
{
    public enum PasswordBehavior
    {
        Hide,
        Encrypt
    }
}
