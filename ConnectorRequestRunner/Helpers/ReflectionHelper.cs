/*
 * Returns "Type.Method" for a stack frame; the default depth 1 names the method that called
 * GetFullMethodName.
 */
using System.Diagnostics;
using System.Reflection;

namespace ConnectorRequestRunner.Helpers
{
    class ReflectionHelper
    {
        internal static string GetFullMethodName(int depth = 1)
        {
            StackTrace stackTrace = new StackTrace();
            var frame = stackTrace.GetFrame(depth);
            var action = frame.GetMethod().Name;
            return $"{frame.GetMethod().ReflectedType.Name}.{action}";
        }
    }
}
