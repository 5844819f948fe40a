/*
 * Builds a "Type.Method" label from the call stack: frame 1 is the direct caller, and depth 2 goes
 * one level further up. Any failure yields null.
 */
using System.Diagnostics;

namespace ConfigManager.Helpers
{
    internal static class ReflectionHelper
    {
        internal static string GetFullMethodName(int frameDepth = 1)
        {
            try
            {
                var stackFrame = new StackTrace().GetFrame(frameDepth);
                var methodName = stackFrame.GetMethod().Name;
                return $"{stackFrame.GetMethod().ReflectedType.Name}.{methodName}";
            }
            catch
            {
                return null;
            }
        }
    }
}
