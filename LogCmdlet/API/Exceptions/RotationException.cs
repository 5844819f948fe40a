/*
 * Exception subclass that only passes its message on to Exception.
 */
using System;

namespace LogCmdlet.API.Exceptions
{
    public class RotationException : Exception
    {
        public RotationException(string message) : base(message)
        {
            
        }
    }
}
