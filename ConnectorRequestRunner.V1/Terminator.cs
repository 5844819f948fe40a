/*
 * One shared instance, created by the static constructor and returned by every Create call, ends
 * the process with a given exit code.
 */
using System;
using ConnectorRequestRunner.Interfaces;

namespace ConnectorRequestRunner
{
    public class Terminator : ITerminator
    {
        private static ITerminator _terminator;

        static Terminator()
        {
            _terminator = new Terminator();
        }

        public static ITerminator Create()
        {
            return _terminator;
        }

        public bool IsTerminated { get; private set; } 


        public void Terminate(int code)
        {
            // The flag is set first because Environment.Exit does not return.
            IsTerminated = true;
            Environment.Exit(code);
        }
    }
}
