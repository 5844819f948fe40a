/*
 * Returns "Type.Method" for the method two frames up the stack, or null if any step fails.
 */
using System.Diagnostics;

namespace ConnectorRequestRunner.Helpers
{
    internal class TraceHelper
    {
        /// <summary>
        /// Method gets full method name with class
        /// </summary>
        /// <returns></returns>
        internal static string GetFullMethodName()
        {
            try
            {
                // Frame 0 is this method and frame 1 is its caller, so frame 2 is the caller's
                // caller.
                StackFrame frame = new StackTrace().GetFrame(2);
                string methodName = frame.GetMethod().Name;

                return frame.GetMethod().ReflectedType.Name + "." + methodName;
            }
            catch
            {
                return null;
            }
        }
    }
}
