/*
 * Converts any enum to int through Convert; values outside the int range throw OverflowException.
 */
using System;

namespace ConnectorRequestRunner.Helpers
{
    internal static class EnumHelper
    {
        internal static int ToInt32(this Enum enumValue)
        {
            return Convert.ToInt32(enumValue);
        }
    }
}
