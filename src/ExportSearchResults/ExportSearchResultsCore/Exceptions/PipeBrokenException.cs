using System;

namespace DM2ExportSearch.Exceptions
{
    /// <summary>
    /// This exception will be thrown if the pipe between the exporter process and plugin breaks unexpectedly and
    /// there is no way to resume the connection after this.
    /// </summary>
    public class PipeBrokenException : Exception
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public PipeBrokenException() : base()
        {
        }

        /// <summary>
        /// Constructor with message.
        /// </summary>
        /// <param name="message">Exception message.</param>
        public PipeBrokenException(string message) : base(message)
        {
        }

        /// <summary>
        /// Constructor with inner exception.
        /// </summary>
        /// <param name="message">Exception message.</param>
        /// <param name="innerException">Inner exception.</param>
        public PipeBrokenException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
