using System;

namespace DM2ExportSearch.Exceptions
{
    /// <summary>
    /// This exception will be thrown if the exporter process is unable to connect to the pipe created by
    /// Export Search Results (ESR) plugin within the expected time.
    /// </summary>
    public class PipeConnectionTimeoutException : Exception
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public PipeConnectionTimeoutException() : base()
        {
        }

        /// <summary>
        /// Constructor with message.
        /// </summary>
        /// <param name="message">Exception message.</param>
        public PipeConnectionTimeoutException(string message) : base(message)
        {
        }

        /// <summary>
        /// Constructor with inner exception.
        /// </summary>
        /// <param name="message">Exception message.</param>
        /// <param name="innerException">Inner exception.</param>
        public PipeConnectionTimeoutException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
