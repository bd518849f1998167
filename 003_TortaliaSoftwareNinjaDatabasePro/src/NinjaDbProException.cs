/*
 * Exception whose message is formatted from a format string and arguments when it is constructed.
 */
using System;

namespace TortaliaSoftware.NinjaDatabasePro
{
    /// <summary>
    /// Represents errors that occur during application execution
    /// </summary>
    public sealed class NinjaDbProException : Exception
    {
        private readonly string _message;

        public override string Message
        {
            get { return _message; }
        }

        public NinjaDbProException(string message, params object[] formatArguments)
        {
            // The message is a composite format string: literal braces must be doubled, or
            // String.Format throws FormatException.
            _message = String.Format(message, formatArguments);
        }
    }
}
