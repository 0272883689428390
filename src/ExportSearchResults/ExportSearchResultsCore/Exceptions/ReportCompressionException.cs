using System;

namespace DM2ExportSearch.Exceptions
{
    /// <summary>
    /// This exception will be thrown if there are any issues while compressing the report file.
    /// </summary>
    public class ReportCompressionException : Exception
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public ReportCompressionException()
        {
        }

        /// <summary>
        /// Constructor with message.
        /// </summary>
        /// <param name="message">Exception message.</param>
        public ReportCompressionException(string message) : base(message)
        {
        }

        /// <summary>
        /// Constructor with inner exception.
        /// </summary>
        /// <param name="message">Exception message.</param>
        /// <param name="innerException">Inner exception.</param>
        public ReportCompressionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
