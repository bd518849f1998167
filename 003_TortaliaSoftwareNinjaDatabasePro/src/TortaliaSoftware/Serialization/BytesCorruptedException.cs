using System;

namespace TortaliaSoftware.Serialization
{
    /// <summary>
    /// Thrown when stored bytes cannot be turned back into an object.
    /// </summary>
    public class BytesCorruptedException : Exception
    {
        public BytesCorruptedException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
