using System;

namespace DM2ExportSearch.Exceptions
{
    /// <summary>
    /// This exception will be thrown if there are any issues while parsing the Search Request XML to get the data for
    /// the new Search Request.
    /// </summary>
    public class DecodeSearchRequestException : Exception
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public DecodeSearchRequestException()
        {
        }

        /// <summary>
        /// Constructor with message.
        /// </summary>
        /// <param name="message">Exception message.</param>
        public DecodeSearchRequestException(string message) : base(message)
        {
        }

        /// <summary>
        /// Constructor with inner exception.
        /// </summary>
        /// <param name="message">Exception message.</param>
        /// <param name="innerException">Inner exception.</param>
        public DecodeSearchRequestException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
