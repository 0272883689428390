/*
 * Message types for search requests and responses. They are plain classes with public fields, so
 * XmlSerializer can fill them, and so can System.Text.Json when IncludeFields is set, as
 * Utilities.DeserializeJson does. A CVSearchReq carries the user, a keyword with galaxy filters of
 * clients, and paging with named query parameters. A CVSearchResp carries errors, the total hit
 * count and result items whose extra fields travel as name/value maps.
 */
using System.Collections.Generic;

namespace DM2ContentIndexingMsg
{
    public enum CVExportSearchType
    {
        DOCUMENT_EXPORT = 0,
        STATS_EXPORT = 1,
        PREVIEW = 2
    }

    public enum CVExportSearchWriter
    {
        CSV = 1,
        ANALYTICS = 2,
        FORMAT_SOLRXML = 3,
        FORMAT_HTML = 4,
        WEB = 5
    }

    public enum CVSearchType
    {
        All = 0,
        OCR = 1,
        VS = 2
    }

    /// <summary>
    /// Search request sent by the web server
    /// </summary>
    public class CVSearchReq
    {
        public UserInformation userInformation;
        public AdvSearchGrp advSearchGrp;
        public SearchProcessingInfo searchProcessingInfo;
    }

    /// <summary>
    /// Point in time compare request: results now (searchReq) against the results at an earlier time
    /// </summary>
    public class PITCompareSearchReq
    {
        public CVSearchReq searchReq;
        public CVSearchReq pointInTimeSearchReq;
    }

    public class UserInformation
    {
        public string userName;
    }

    public class AdvSearchGrp
    {
        public CVSearchKeyword cvSearchKeyword;
        /// <summary>
        /// SearchImpl reads only the clients of the first filter in this list.
        /// </summary>
        public List<GalaxyFilter> galaxyFilter;
    }

    public class CVSearchKeyword
    {
        public string keyword;
    }

    public class GalaxyFilter
    {
        public CVSearchType applicationType;
        public List<ClientInfo> clients;
    }

    public class ClientInfo
    {
        public int clientId;
        public string clientName;
    }

    public class SearchProcessingInfo
    {
        /// <summary>
        /// pageSize and resultOffset become the Solr rows and start of a paged search.
        /// </summary>
        public uint pageSize;
        public long resultOffset;
        /// <summary>
        /// SearchImpl looks up RESPONSE_FIELD_LIST, LOAD_TAG_HISTORY and REVIEWSET_ID here, taking
        /// the first entry whose param matches exactly.
        /// </summary>
        public List<SearchParameters> queryParams;
    }

    public class SearchParameters
    {
        public string param;
        public string value;
    }

    public class CVSearchResp
    {
        public List<Error> errList;
        public ProcessingInfo proccessingInfo;
        public SearchResult searchResult;
    }

    public class Error
    {
        public int errorCode;
        public string errLogMessage;
    }

    public class ProcessingInfo
    {
        public long totalHits;
    }

    public class SearchResult
    {
        public List<GResultItem> resultItem;
    }

    public class GResultItem
    {
        public string documentId;
        public string cloudId;
        public string viewsourceurl;
        public NameValueMaps customProperties;
    }

    public class NameValueMaps
    {
        public List<NameValueMap> nameValues;
    }

    public class NameValueMap
    {
        public string name;
        public string value;
        /// <summary>
        /// Holds a multi-valued field, such as the tag history list, while value holds a single
        /// value.
        /// </summary>
        public List<string> values;
    }
}
