namespace DM2ExportSearch.Utils
{
    /// <summary>
    /// This enum represents the possible data types for response fields.
    /// </summary>
    public enum ResponseFieldDataType
    {
        /// <summary>
        /// Text Data Type.
        /// </summary>
        Text = 0,
        /// <summary>
        /// DateTime Data Type.
        /// </summary>
        DateTime = 1,
        /// <summary>
        /// Integer Data Type.
        /// </summary>
        Integer = 2,
        /// <summary>
        /// Long Data Type.
        /// </summary>
        Long = 3,
        /// <summary>
        /// Double Data Type.
        /// </summary>
        Double = 4,
    }
}
