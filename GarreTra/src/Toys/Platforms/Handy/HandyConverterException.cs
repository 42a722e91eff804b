using System;

namespace GarreTra.Toys.Platforms.Handy
{
    /// <summary>
    /// Thrown when a script cannot be converted or uploaded for the Handy.
    /// </summary>
    public sealed class HandyConverterException : Exception
    {
        public HandyConverterException(string message)
            : base(message)
        {
        }

        public HandyConverterException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
