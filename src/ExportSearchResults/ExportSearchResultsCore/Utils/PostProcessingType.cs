namespace DM2ExportSearch.Utils
{
    /// <summary>
    /// This enum represents the Post Processing Steps used while adding field values to Solr document or Cabinet
    /// Report file.
    /// </summary>
    public enum PostProcessingType
    {
        /// <summary>
        /// Do nothing.
        /// </summary>
        none = 0,
        /// <summary>
        /// Convert client ID to client name.
        /// </summary>
        clientIdToName = 1,
        /// <summary>
        /// Convert GMT to Client Time Zone.
        /// </summary>
        GMTToClientTimeZone = 2
    }
}
