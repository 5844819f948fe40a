/*
 * Produces random strings from a fixed character set, picking characters with repetition through
 * one shared Random.
 */
using System;
using System.Linq;

namespace LogCmdlet.Helpers
{
    internal static class DataGenerator
    {
        private static Random random = new Random();
        internal static string RandomString(int minLength=1, int maxLength=100)
        {
            if (minLength < 0) minLength = 0;

            // The upper bound is inclusive, so the defaults give lengths 1 to 100. A negative
            // minimum becomes 0.
            int length = random.Next(minLength, maxLength + 1);

            return new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789!@#$%^&*()aqwertyuiop[]';lkjhgfdsazxcvbnm,./", length)
              .Select(s => s[random.Next(s.Length)]).ToArray());
        }
    }
}
