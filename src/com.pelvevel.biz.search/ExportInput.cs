using System.IO;
using System.Net;
using DM2ContentIndexingMsg;

namespace com.pelvevel.biz.search
{
    public class ExportSummaryInput
    {
        public string userName;
        public string appliedFilters;
    }

    /// <summary>
    /// File level analytics options of an export
    /// </summary>
    public class ExportFLAInput
    {
        /// <summary>
        /// Group field: only the rows whose value of it occurs more than once are exported
        /// </summary>
        public string duplicateBy;
    }

    public class ExportResultsInput
    {
        public string downloadGUID;
        public string exportName;
        public CVExportSearchType exportType;
        public CVExportSearchWriter outputType;
        public int fileType;
        public ExportSummaryInput summaryInfo;
        public ExportFLAInput flaInfo;
    }

    /// <summary>
    /// Reader over the search server's response to an export
    /// </summary>
    public class CVSearchReader
    {
        /// <summary>
        /// Close closes the whole response and the stream GetStream returned with it, so read the
        /// stream before closing.
        /// </summary>
        readonly HttpWebResponse response;

        public CVSearchReader(HttpWebResponse response)
        {
            this.response = response;
        }

        public Stream GetStream()
        {
            return response.GetResponseStream();
        }

        public void Close()
        {
            response.Close();
        }
    }
}
