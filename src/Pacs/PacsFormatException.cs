using System;

namespace QuaroFen.Tortenix.Workbench.Core.Pacs
{
    /// <summary>
    /// This exception is thrown if the user input did not match the input setup for a specific format
    /// </summary>
    [Serializable]
    public class PacsFormatException : Exception
    {
        /// <inheritdoc/>
        public PacsFormatException()
        {
        }
        
        /// <inheritdoc/>
        public PacsFormatException(string message)
            : base(message)
        {
        }
        
        /// <inheritdoc/>
        public PacsFormatException(string message, Exception inner)
            : base(message, inner)
        {
        }
        
        /// <inheritdoc/>
        protected PacsFormatException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) 
        {
        }
    }
}
