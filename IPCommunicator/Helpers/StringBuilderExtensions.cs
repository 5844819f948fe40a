/*
 * Removes trailing whitespace and NUL characters from a StringBuilder in place and returns the
 * same instance.
 */
using System.Text;

namespace IPCommunicator.Helpers
{
    internal static class StringBuilderExtensions
    {
        public static StringBuilder TrimEnd(this StringBuilder sb)
        {
            if (sb == null || sb.Length == 0) return sb;

            int i = sb.Length - 1;
            for (; i >= 0; i--)
            {
                if (!char.IsWhiteSpace(sb[i]) && sb[i] != '\0')
                {
                    break;
                }
            }

            // For "ab \0", i stops at 1 and Length becomes 2; if every character is trimmed, i is
            // -1 and Length becomes 0.
            if (i < sb.Length - 1)
            {
                sb.Length = i + 1;
            }

            return sb;
        }
    }
}
