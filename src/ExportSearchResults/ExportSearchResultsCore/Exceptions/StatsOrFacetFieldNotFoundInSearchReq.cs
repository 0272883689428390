using System;

namespace DM2ExportSearch.Exceptions
{
    /// <summary>
    /// This exception will be thrown if labels are configured to request STATS/FACET for a field, but it is not
    /// configured in Search Request.
    /// </summary>
    public class StatsOrFacetFieldNotFoundInSearchReq : Exception
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public StatsOrFacetFieldNotFoundInSearchReq() : base()
        {
        }

        /// <summary>
        /// Constructor with message.
        /// </summary>
        /// <param name="message">Exception message.</param>
        public StatsOrFacetFieldNotFoundInSearchReq(string message) : base(message)
        {
        }

        /// <summary>
        /// Constructor with inner exception.
        /// </summary>
        /// <param name="message">Exception message.</param>
        /// <param name="innerException">Inner exception.</param>
        public StatsOrFacetFieldNotFoundInSearchReq(string message, Exception innerException) :
            base(message, innerException)
        {
        }
    }
}
