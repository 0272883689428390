using System;

namespace DM2ExportSearch.Exceptions
{
    /// <summary>
    /// This exception will be thrown if the exporter process exits before completing its execution.
    /// </summary>
    public class ExporterProcessException : Exception
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public ExporterProcessException() : base()
        {
        }

        /// <summary>
        /// Constructor with message.
        /// </summary>
        /// <param name="message">Exception message.</param>
        public ExporterProcessException(string message) : base(message)
        {
        }

        /// <summary>
        /// Constructor with inner exception.
        /// </summary>
        /// <param name="message">Exception message.</param>
        /// <param name="innerException">Inner exception.</param>
        public ExporterProcessException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
