/*
 * Returns Type.Method for the stack frame at the given depth, where 0 is GetFullMethodName itself
 * and the default 2 is its caller's caller. Any failure, such as a depth past the stack, yields
 * null.
 */
using System.Diagnostics;

namespace LogCmdlet.Helpers
{
    internal static class ReflectionHelper
    {
        internal static string GetFullMethodName(int frameDepth = 2)
        {
            try
            {
                var st = new StackTrace();
                var sf = st.GetFrame(frameDepth);
                var methodName = sf.GetMethod().Name;

                return $"{sf.GetMethod().ReflectedType.Name}.{methodName}";
            }
            catch
            {
                return null;
            }
        }
    }
}
