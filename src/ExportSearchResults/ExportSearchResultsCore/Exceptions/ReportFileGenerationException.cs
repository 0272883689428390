using System;

namespace DM2ExportSearch.Exceptions
{
    /// <summary>
    /// This exception will be thrown if there are any issues while creating the report file or writing data into it.
    /// </summary>
    public class ReportFileGenerationException : Exception
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public ReportFileGenerationException() : base()
        {
        }

        /// <summary>
        /// Constructor with message.
        /// </summary>
        /// <param name="message">Exception message.</param>
        public ReportFileGenerationException(string message) : base(message)
        {
        }

        /// <summary>
        /// Constructor with inner exception.
        /// </summary>
        /// <param name="message">Exception message.</param>
        /// <param name="innerException">Inner exception.</param>
        public ReportFileGenerationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
