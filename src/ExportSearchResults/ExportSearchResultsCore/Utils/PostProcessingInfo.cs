namespace DM2ExportSearch.Utils
{
    /// <summary>
    /// A column of the exported file whose values are converted after export
    /// </summary>
    public class PostProcessingInfo
    {
        public int columnNumber;
        public PostProcessingType conversionType;
        public ResponseFieldDataType convertedDataType;
        public int columnWidth;

        public PostProcessingInfo(int columnNumber, PostProcessingType conversionType,
            ResponseFieldDataType convertedDataType, int columnWidth = 0)
        {
            this.columnNumber = columnNumber;
            this.conversionType = conversionType;
            this.convertedDataType = convertedDataType;
            this.columnWidth = columnWidth;
        }
    }
}
