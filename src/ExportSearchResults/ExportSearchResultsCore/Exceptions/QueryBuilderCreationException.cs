using System;

namespace DM2ExportSearch.Exceptions
{
    /// <summary>
    /// This exception will be thrown if there are any issues while creating the query builder from the search request.
    /// </summary>
    public class QueryBuilderCreationException : Exception
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public QueryBuilderCreationException()
        {
        }

        /// <summary>
        /// Constructor with message.
        /// </summary>
        /// <param name="message">Exception message.</param>
        public QueryBuilderCreationException(string message) : base(message)
        {
        }

        /// <summary>
        /// Constructor with inner exception.
        /// </summary>
        /// <param name="message">Exception message.</param>
        /// <param name="innerException">Inner exception.</param>
        public QueryBuilderCreationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
