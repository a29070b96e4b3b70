using System;

namespace Gardalor
{
    public class GardalorException : Exception
    {
        public GardalorException(string message) : base(message)
        {
        }

        public GardalorException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A refusal or failure of the HASP runtime.
    /// </summary>
    public class HaspException : GardalorException
    {
        public HaspException(string message) : base(message)
        {
        }
    }
}
