using System;

namespace com.pelvevel.biz.sea
{
    /// <summary>
    /// Thrown when the search server does not answer within the query's time-out.
    /// </summary>
    public class SearchServerTimeoutException : Exception
    {
        public SearchServerTimeoutException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
