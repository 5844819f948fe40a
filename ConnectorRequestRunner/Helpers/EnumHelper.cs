using System;

namespace ConnectorRequestRunner.Helpers
{
    internal static class EnumHelper
    {
        /// <summary>
        /// Convert enum to int32
        /// </summary>
        /// <param name="enumValue">Enum value</param>
        /// <returns>int32 type value</returns>
        internal static Int32 ToInt32(this Enum enumValue)
        {
            return Convert.ToInt32(enumValue);
        }
    }
}
