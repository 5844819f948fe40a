/*
 * Returns "Type.Method" for frame 2, the caller of the method that called GetFullMethodName, and
 * returns null instead of throwing if reading the frame fails.
 */
using System.Diagnostics;
using System.Reflection;

namespace ConnectorRequestRunner.Helpers
{
    class TraceHelper
    {
        internal static string GetFullMethodName()
        {
            try
            {
                StackTrace stackTrace = new StackTrace();           // get call stack
                var frame = stackTrace.GetFrame(2);
                var action = frame.GetMethod().Name;
                return $"{frame.GetMethod().ReflectedType.Name}.{action}";
            }
            catch
            {
                return null;
            }
        }
    }
}
