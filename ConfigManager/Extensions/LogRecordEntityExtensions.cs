/*
 * Wraps a message into a LogRecordEntity. Without a source name, it reads one from stack depth 2,
 * which names the method that called ToLogRecordEntity.
 */
using System;
using ConfigManager.Entities;
using ConfigManager.Helpers;

namespace ConfigManager.Extensions
{
    public static class LogRecordEntityExtensions
    {
        public static LogRecordEntity ToLogRecordEntity(this string message, string sourceName = null, Exception exception = null)
        {
            var src = sourceName;

            if(string.IsNullOrWhiteSpace(src))
            {
                src = ReflectionHelper.GetFullMethodName(2);
            }

            return new LogRecordEntity(message, src, exception);
        }
    }
}
