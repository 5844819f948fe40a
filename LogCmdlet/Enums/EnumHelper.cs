/*
 * Extension method that returns an enum value's Description attribute text and falls back to the
 * value's name. For example, LogLevels.Error gives its description, Error.
 */
using System;
using System.ComponentModel;

namespace LogCmdlet.Enums
{
    internal static class EnumHelper
    {
        internal static string GetDescription<T>(this T enumerationValue) where T : struct
        {
            var type = enumerationValue.GetType();
            // The struct constraint admits any value type, so non-enums are rejected here at run
            // time.
            if (!type.IsEnum)
            {
                throw new ArgumentException("EnumerationValue must be of Enum type", "enumerationValue");
            }

            var memberInfo = type.GetMember(enumerationValue.ToString());
            if (memberInfo != null && memberInfo.Length > 0)
            {
                var attrs = memberInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);

                if (attrs != null && attrs.Length > 0)
                {
                    return ((DescriptionAttribute)attrs[0]).Description;
                }
            }

            return enumerationValue.ToString();
        }
    }
}
