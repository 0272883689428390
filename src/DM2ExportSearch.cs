/*
 * Exports the results of a search request, given as an XML string, to CSV files in a per-download
 * folder and packs them into one archive. The request is decoded first. A search then caches a
 * Solr query builder, and the results are fetched page by page and appended to CSV files that roll
 * over to a new file at 25 MB. When the requested fields include client id or GMT time columns, a
 * background thread takes each finished file from a blocking queue and rewrites those columns.
 * After that thread is joined, a summary text file is written, the CSVs and summary are
 * compressed, the CSVs are deleted, and completion or failure is recorded through
 * Utilities.UpdateExportProgress. Paging fields (offset, pageSize, requestedRows,
 * totalResultCount, numRespPages) are shared by the steps and must be set in that order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using static com.pelvevel.biz.common.utils;
using com.pelvevel.biz.search;
using DM2ContentIndexingMsg;
using DM2ExportSearch.Exceptions;
using DM2ExportSearch.Utils;
using static DM2ExportSearch.DM2ExportSearchGeneration;
using DM2WebDB;
using DM2WebLib;
using DM2WebLib.DM2Cache;
using SolrIRPlugin;
using SolrIRPlugin.SolrQuery;
using org.apache.solr.SolrSharp.Configuration;
using XmlManagedMsg;

namespace DM2ExportSearch
{
    /// <summary>
    /// Holds the state of one export run. ExportSearchResults is the entry point, and most steps
    /// are virtual so a derived export can replace them while keeping the same order.
    /// </summary>
    public class DM2ExportSearch
    {
        /// <summary>
        /// Unique identifier provided by browser client for each "Export Search Results" operation
        /// </summary>
        protected string downloadGUID;

        /// <summary>
        /// Unique for each instance in a deployment
        /// </summary>
        protected string instanceName;

        /// <summary>
        /// Type of Export search report: AnalyticsReport sends columns before update with new column names,
        /// DiscoveryReport sends columns after update with new names
        /// </summary>
        protected CVExportSearchType exportType;

        /// <summary>
        /// Chooses the Solr response writer in CreateQueryBuilder. Only the CSV value makes
        /// GenerateExportFile switch the CSV header on or off per page.
        /// </summary>
        protected CVExportSearchWriter reportWriter;

        /// <summary>
        /// Search request received from UI
        /// </summary>
        protected CVSearchReq searchReq;

        /// <summary>
        /// For generating Search request
        /// </summary>
        protected SearchImpl searchImpl;

        /// <summary>
        /// Search Request String as received by commandline arguments
        /// </summary>
        protected string searchReqStr;

        /// <summary>
        /// QueryBuilder instance for building query required for search
        /// </summary>
        protected DM2SolrQueryBuilder queryBuilder;

        /// <summary>
        /// Whether to execute Solr search/query before paginating returned result 
        /// </summary>
        protected bool executeQueryBuilderSearch;

        /// <summary>
        /// total number of results returned for the query
        /// </summary>
        protected long totalResultCount;
        /// <summary>
        /// Builds the result-count line appended near the end of the summary file. It is virtual so
        /// a derived export can word the count differently.
        /// </summary>
        protected virtual string GetTotalResultCountSummaryString()
        {
            return string.Format("Total results\t\t:\t{0}", totalResultCount);
        }

        /// <summary>
        /// Number of result pages (dependent on total hits from solr or max client result set)
        /// </summary>
        protected long numRespPages;

        /// <summary>
        /// Report rows requested by client for pagination 
        /// </summary>
        protected int requestedRows;

        /// <summary>
        /// Start point of the row in paginated result
        /// </summary>
        protected long offset;

        /// <summary>
        /// Number of rows to be returned
        /// </summary>
        protected int pageSize;

        /// <summary>
        /// Global maximum page size (same as availra max, this is for avoiding bottleneck on BIServer/Solr with unlimited page sizes)
        /// </summary>
        protected int maxPageSize;

        /// <summary>
        /// Directory containing report file that acts as backup location during CVRestore download
        /// </summary>
        protected string reportDirectory;

        /// <summary>
        /// Incremental Filename suffix to split export search result files
        /// </summary>
        protected int intermediateFilenameSuffixCounter;

        /// <summary>
        /// Path to report file located under Restore folder (backup directory)
        /// </summary>
        protected string reportFilename;

        /// <summary>
        /// Size of the report file, updated upon completion of report generation
        /// </summary>
        protected long reportSizeInBytes;

        /// <summary>
        /// PID of the current process
        /// </summary>
        private int processId;

        /// <summary>
        /// Client id to name map, populated only is galaxy filter is defined in search request
        /// </summary>
        protected Dictionary<int, string> galaxyClientIDNameMap;

        /// <summary>
        /// StringBuilder for creating summary sheet
        /// </summary>
        protected StringBuilder summaryBuilder;

        /// <summary>
        /// Report completion percentage
        /// </summary>
        protected int progressPercentage;

        /// <summary>
        /// Interval required to update export progress
        /// </summary>
        private int progressReportIntervalSecs;

        /// <summary>
        /// Summary file for report info
        /// </summary>
        private string summaryFilepath;

        /// <summary>
        /// Additional filter details for summary file
        /// </summary>
        private string additionalFilterInfo = string.Empty;

        //client timezone used to convert GMT times in exported file
        private string clientTimezoneId;

        //used to override column names in exported file
        private String[] displayFieldNames;

        //used to convert numeric to string Yes or No
        private IEnumerable<string> integerToYesNoFields;

        //post-processing 
        private System.Threading.Thread postProcessingThread;

        private List<PostProcessingInfo> postProcessColumns; //this must be non-empty, contains info of columns for value conversion in exported file

        private BlockingCollection<string> filesToProcess; //collection to have exported filenames, value to be converted for this file

        private const string END_POST_PROCESSING_TOKEN = "END_POST_PROCESSING"; //post processing completion token

        /// <summary>
        /// Only stores settings and derives paths here. The request string is not decoded until
        /// ExportSearchResults calls DecodeSearchRequest, so searchReq stays null until then.
        /// </summary>
        public DM2ExportSearch(string dwndGuid, string instance,
            CVExportSearchType type, CVExportSearchWriter writerType, string request)
        {
            processId = Process.GetCurrentProcess().Id;
            downloadGUID = dwndGuid;
            instanceName = instance;
            // This cap is the pageSize used whenever the client asks for all rows or for more rows
            // than this per page.
            maxPageSize  = 5000; //BIServer default maxrows parameter returned to client is 5000
            exportType = type;
            reportWriter = writerType;
            searchReqStr = request;
            // Every intermediate CSV, Schema.ini, the summary and the archive live in this folder,
            // which is named after the download GUID under the instance's restore folder.
            // DeleteIntermediateExportFiles removes every .csv file in it.
            reportDirectory = Path.Combine(dmConf.getRestoreFolderPath(instance), downloadGUID);
            reportFilename = Path.Combine(reportDirectory, "SearchExport.7z");
            intermediateFilenameSuffixCounter = 1;
            executeQueryBuilderSearch = true;
            //Reading summary file with contents as specified
            summaryBuilder = new StringBuilder("Export summary\n----------------------------------------------------------------\n\n");
            summaryFilepath = Path.Combine(reportDirectory, "ExportSummary.txt");
            searchImpl = new SearchImpl();
            progressReportIntervalSecs = 60;
        }

        /// <summary>
        /// A null or empty value keeps the earlier text, so an empty filter string never clears
        /// filters that were already set.
        /// </summary>
        public void SetSummaryInfo(string additionalFilters)
        {
            if (!string.IsNullOrEmpty(additionalFilters))
            {
                additionalFilterInfo = additionalFilters;
            }
        }

        /// <summary>
        /// Post-processing needed if columns passed required value conversion
        /// </summary>
        private bool IsPostProcessingOfColumnsNeeded
        {
            get
            {
                // postProcessColumns is only set once the query builder exists. Before
                // CreateQueryBuilder has run, this is false, and the queue and thread are never
                // touched.
                if (postProcessColumns != null && postProcessColumns.Count > 0)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Set paging parameter for processing request returned by search API, offset is currently not calculated 
        /// based on current page unlike other search paths
        /// </summary>
        /// <param name="rows"></param>
        /// <param name="offset"></param>
        protected void SetReportPagingParams(int rows, long offset)
        {
            // Computes pageSize from the client row count. For example, rows 0 gives 5000 (export
            // everything), rows 12000 gives 5000, and rows 300 gives 300. The request's own offset
            // and page size are then set to zero, so the search step does not page on its own and
            // DM2ExportSearch keeps control of Offset and Rows.
            requestedRows = rows;
            this.offset = offset;
            //as BIServer services currently does not honor client requested page size, 
            //a max page size is used to ensure results are not missing in solr SearchImpl::GetSolrPagingForExportSearch for export report
            pageSize = rows <= 0 ? maxPageSize : (requestedRows > maxPageSize ? maxPageSize : requestedRows);
            //required to prevent further pagination changes in SearchImpl::GetSolrPagingForExportSearch
            searchReq.searchProcessingInfo.resultOffset = searchReq.searchProcessingInfo.pageSize = 0;
        }

        /// <summary>
        /// Runs the search once, through the search implementation, to build the Solr query builder
        /// and the total hit count, then reads the builder back from the cache. It must run after
        /// DecodeSearchRequest because it reads searchReq, and before
        /// PopulateNumberOfPagesOfResponse because it sets pageSize and totalResultCount.
        /// </summary>
        protected void CreateQueryBuilder()
        {
            SetReportPagingParams((int) searchReq.searchProcessingInfo.pageSize, searchReq.searchProcessingInfo.resultOffset);
            CVSearchResp searchResp = new CVSearchResp();
            string queryUrl = string.Empty;
            // The key holds the process id, so each exporter process caches its own builder. The
            // search can then place the builder in the cache and the lookup below can find it
            // under the same key.
            string cachedQBuilderUniqueKey = string.Format("ExportSearchResults_{0}", processId);
            //if this is case of UB call to createQueryBuilder, then route to ReviewSetSearchImpl
            if (ReviewSetSearchImpl.GetReviewsetId(searchReq) > 0)
            {
                // A request that carries a review set id is handled by the review-set search
                // implementation instead of the default one made in the constructor.
                searchImpl = new ReviewSetSearchImpl();
            }
            //search and query builder is put in cache here with key based on the process id
            //if search is already performed and cached in earlier batches no search is performed for next batches
            searchImpl.Search(searchReq, executeCustomSearch: true, 
                executeSolrCoreSearch: executeQueryBuilderSearch, 
                queryUrl: ref queryUrl, 
                searchResp: ref searchResp, 
                cacheResult: true, 
                queryBuilderUniqueKey: cachedQBuilderUniqueKey);
            // An empty or null error list counts as success. Any error goes to the else branch,
            // which logs each error and aborts the export.
            if (searchResp.errList == null || searchResp.errList.Count == 0)
            {
                //get solr query object from cache
                object obj = CacheImpl.Get(cachedQBuilderUniqueKey, CacheImpl.CacheEntity.SolrReqQBuilderLocal);
                // If the cache holds nothing, or something of another type, queryBuilder is not
                // assigned here.
                if (obj != null && obj is DM2SolrQueryBuilder)
                {
                    queryBuilder = (DM2SolrQueryBuilder) obj;
                    // Without CustomPaging, the builder could reset Rows and Offset, which
                    // ExportResults sets before every page request.
                    queryBuilder.CustomPaging = true; //required so that query builder does not reset the rows or offset when paging done by DM2ExportSearch
                    // Writer values other than CSV and ANALYTICS leave the builder's response
                    // writer as it was.
                    switch (reportWriter)
                    {
                        case CVExportSearchWriter.CSV:
                            queryBuilder.SetResponseWriterType(DM2SolrQueryBuilder.QueryResponseWriter.CSV);
                            break;
                        case CVExportSearchWriter.ANALYTICS:
                            queryBuilder.SetResponseWriterType(DM2SolrQueryBuilder.QueryResponseWriter.CSV_WITH_BUCKETS);
                            break;
                    }

                    // totalResultCount is only filled when the Solr core search ran, because only
                    // then does searchResp carry a hit count.
                    if (executeQueryBuilderSearch)
                    {
                        if (requestedRows <= 0)
                        {
                            // A requested row count of zero or less means export everything, so
                            // all hits count.
                            totalResultCount = searchResp.proccessingInfo.totalHits;
                        }
                        else
                        {
                            // Takes the smaller of requested rows and total hits. For example, 300
                            // requested with 120 hits gives 120, and 300 requested with 900 hits
                            // gives 300.
                            totalResultCount = requestedRows <= searchResp.proccessingInfo.totalHits ? requestedRows : searchResp.proccessingInfo.totalHits;
                        }
                    }
                    //do post processing only if required
                    postProcessColumns = GetPostProcessingColumnInfo(queryBuilder);
                    // The queue and thread are created only when some column needs conversion. The
                    // thread is not started here: AddToPostProcessingQueueIfNeeded starts it when
                    // the first file is queued.
                    if (IsPostProcessingOfColumnsNeeded)
                    {
                        // The main thread adds finished file paths and the conversion thread takes
                        // them, so no file is rewritten while pages are still being appended to
                        // it.
                        filesToProcess = new BlockingCollection<string>();
                        postProcessingThread = new Thread(StartColumnValueConversion);
                    }
                }
            }
            else
            {
                foreach (Error solrError in searchResp.errList)
                {
                    Logger.DebugLvl("DM2ExportSearch::CreateQueryBuilder", 1,
                        "ErrorCode:[{0}] ErrorMessage:[{1}]",
                        solrError.errorCode, solrError.errLogMessage);
                }
                // This message reaches the failure status because GetExportFailureReason passes
                // QueryBuilderCreationException messages through.
                throw new QueryBuilderCreationException(string.Format("Unable to create query builder for downloadGUID[{0}]", downloadGUID));
            }
        }

        /// <summary>
        /// Turns the XML request string into searchReq and picks up the optional settings used
        /// later: the galaxy client id-to-name map, the client timezone, display column names and
        /// the yes/no field list. Any failure, including an empty decode, surfaces as a
        /// DecodeSearchRequestException.
        /// </summary>
        protected virtual void DecodeSearchRequest()
        {
            string method = "DM2ExportSearch::DecodeSearchRequest";
            // Level-5 debug logging writes the full raw request for this download GUID.
            Logger.DebugLvl(method, 5,
                "Received search request:[{0}] for downloadGUID:[{1}]", searchReqStr, downloadGUID);
            try
            {
                searchReq = new CVSearchReq();
                // The instance made on the line above is passed to the XML reader as its target.
                // Whatever the reader returns replaces it and is null-checked next.
                searchReq = (CVSearchReq) XMLDecoder.ReadXml(searchReqStr, searchReq);
                if (searchReq != null)
                {
                    Logger.DebugLvl(method, 5,
                        "Decoded search request:[{0}] for downloadGUID:[{1}]", EncodeWrapper(searchReq), downloadGUID);
                    //prepare filter list from request
                    if (searchReq.advSearchGrp != null &&
                        searchReq.advSearchGrp.galaxyFilter != null &&
                        searchReq.advSearchGrp.galaxyFilter.Count > 0 &&
                        searchReq.advSearchGrp.galaxyFilter[0].clients != null &&
                        searchReq.advSearchGrp.galaxyFilter[0].clients.Count > 0
                    )
                    {
                        // Only the first galaxy filter's clients are used. Dictionary.Add throws
                        // on a repeated client id, and the catch below turns that into a
                        // DecodeSearchRequestException.
                        galaxyClientIDNameMap = new Dictionary<int, string>();
                        foreach (var galaxyCLient in searchReq.advSearchGrp.galaxyFilter[0].clients)
                        {
                            // StartColumnValueConversion uses this map to turn numeric client ids
                            // in the CSV into names. Ids that are not in the map are left as they
                            // are.
                            galaxyClientIDNameMap.Add(galaxyCLient.clientId, galaxyCLient.clientName);
                        }
                    }
                    //setting queryParams in search request
                    if (searchReq.searchProcessingInfo != null &&
                        searchReq.searchProcessingInfo.queryParams != null && 
                        searchReq.searchProcessingInfo.queryParams.Count > 0)
                    {
                        // Parameters are matched by exact name. If a name repeats, the last one
                        // wins because each match overwrites the field.
                        foreach (SearchParameters searchParam in searchReq.searchProcessingInfo.queryParams)
                        {
                            if (searchParam != null && String.Equals(searchParam.param, "JAVA_CLIENT_TIMEZONE_ID"))
                            {
                                clientTimezoneId = searchParam.value;
                            }
                            else if (searchParam != null && String.Equals(searchParam.param, "RESPONSE_FIELD_DISP_NAME_LIST"))
                            {
                                // Empty entries are dropped, so "a,,b" gives two display names.
                                // This list replaces the header line that the conversion thread
                                // writes.
                                displayFieldNames = searchParam.value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            }
                            else if (searchParam != null && String.Equals(searchParam.param, "INTEGER_TO_YES_NO_FIELDS"))
                            {
                                // The Select runs lazily. Field names are mapped to server names
                                // each time the sequence is enumerated in
                                // CreateSpreadSheetSchemaFile, not here.
                                integerToYesNoFields = searchParam.value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                    .Select(field => SolrQueryLayer.GetServerFieldName(field));
                            }
                        }
                    }
                }
                else
                {
                    // This throw happens inside the try, so the catch below wraps it again. The
                    // "Unable to decode" text is the message that gets reported.
                    throw new DecodeSearchRequestException(String.Format(
                        "Search request decoded to emtpy value for string:[{0}] for downloadGUID:[{1}]",
                        searchReqStr, downloadGUID));
                }
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception for the log. Only this
                // message goes into the failure status.
                throw new DecodeSearchRequestException(String.Format(
                    "Unable to decode input searchRequest:[{0}] for downloadGUID:[{1}]",
                    searchReqStr, downloadGUID), ex);
            }
        }

        /// <summary>
        /// Writes the summary text file that goes into the archive. It must run before
        /// CompressExportFile. Nothing is written when searchReq is null.
        /// </summary>
        private void CreateExportOperationSummaryFile()
        {
            if (searchReq != null)
            {
                if (searchReq.userInformation != null)
                {
                    // Formats the current time in the client's timezone with the pattern "ddd, dd
                    // MMM, hh:mm:ss tt". The assignment inside the call stores the converted .NET
                    // timezone id back into clientTimezoneId, and that converted id is what the
                    // line prints in parentheses.
                    summaryBuilder.AppendLine(string.Format("Created by user\t\t:\t{0} on {1} ({2})",
                        searchReq.userInformation.userName
                        , TimeZoneInfo.ConvertTimeFromUtc(DateTime.Now.ToUniversalTime(),
                            TimeZoneInfo.FindSystemTimeZoneById(clientTimezoneId = Utilities.GetDotNetTimezoneId(clientTimezoneId)))
                            .ToString("ddd, dd MMM, hh:mm:ss tt"),
                        clientTimezoneId));
                }
                // The keyword line is skipped when either the advanced search group or its keyword
                // object is missing.
                if (searchReq.advSearchGrp != null && searchReq.advSearchGrp.cvSearchKeyword != null)
                {
                    summaryBuilder.AppendLine("Search keyword\t\t:\t" + searchReq.advSearchGrp.cvSearchKeyword.keyword);
                }
                if (!String.IsNullOrEmpty(additionalFilterInfo))
                {
                    summaryBuilder.AppendLine("Applied Filters\t\t:\t" + additionalFilterInfo);
                }
                // The map exists only when the request had a galaxy client filter. Names are
                // listed in the dictionary's enumeration order.
                if (galaxyClientIDNameMap != null)
                {
                    summaryBuilder.AppendLine("Client(s) selected\t:\t" + String.Join(",", galaxyClientIDNameMap.Values.ToArray()));
                }
                // The result count is the last line, and the whole summary is written in a single
                // overwrite of the file.
                summaryBuilder.AppendLine(GetTotalResultCountSummaryString());
                File.WriteAllText(summaryFilepath, summaryBuilder.ToString());
            }
        }

        protected bool GenerateReportPreCheck()
        {
            return true;
        }

        /// <summary>
        /// The steps run in a fixed order: decode, build the query, count pages, fetch pages, wait
        /// for column conversion, write the summary, compress, then delete the CSVs. The conversion
        /// must finish before compression because it rewrites the CSV files, and deletion must come
        /// after compression. Any exception stops the chain and marks the download as failed.
        /// </summary>
        public virtual void ExportSearchResults()
        {
            dmDownload downloadObj = new dmDownload();
            try
            {
                DecodeSearchRequest();
                CreateQueryBuilder();
                PopulateNumberOfPagesOfResponse();
                ExportResults();
                WaitForPostProcessing();
                CreateExportOperationSummaryFile();
                CompressExportFile();
                DeleteIntermediateExportFiles();
                // The completed status carries the archive path and reportSizeInBytes, which
                // CompressExportFile set in kilobytes.
                Utilities.UpdateExportProgress(downloadGUID,
                    EDMDownloadStatus.COMPLETED,
                    100,
                    string.Empty,
                    reportFilename,
                    reportSizeInBytes);
            }
            catch (Exception ex)
            {
                Logger.logException("DM2ExportSearch::ExportReport", ex);
                // On failure the end token is queued so a conversion thread blocked in Take can
                // leave its loop. If the thread was never started, the token simply stays in the
                // queue.
                if (IsPostProcessingOfColumnsNeeded)
                {
                    filesToProcess.Add(END_POST_PROCESSING_TOKEN); //lets a started conversion thread end
                }
                // The failed status keeps the last progress percentage reported and a message
                // chosen by GetExportFailureReason.
                Utilities.UpdateExportProgress(downloadGUID,
                    EDMDownloadStatus.FAILED,
                    progressPercentage,
                    GetExportFailureReason(ex));
            }
        }

        /// <summary>
        /// Paginate result, process page and generate report file for each page
        /// </summary>
        protected virtual void ExportResults()
        {
            // Fetches the result pages one after another. Before each request it sets Offset and
            // Rows on the shared query builder, then calls GenerateExportFile. It reports progress
            // at most once per progressReportIntervalSecs and sleeps after each page in proportion
            // to how long that page took. The loop runs at least once, even when there are no
            // results.
            long pagesProcessed = 0;
            int prevPercent = 0;
            DateTime prevTime = DateTime.Now;
            DateTime currTime = DateTime.Now;
            progressPercentage = prevPercent;
            bool hasMoreResults;
            var timer = new Stopwatch();
            // The sleep after each page is the page's elapsed time divided by this value, i.e. a
            // tenth of it.
            int minimumBudgetPercent = 10;
            do
            {
                // The stopwatch is reset for every page, so each sleep depends only on the page
                // just fetched.
                timer.Reset();
                timer.Start();
                long pageStartTicks = timer.ElapsedTicks;
                //Reset offset and row for paginating response
                queryBuilder.Offset = (int)offset;
                // Shortens the last page when a row limit is set. For example, with requestedRows
                // 12000 and pageSize 5000, the offsets 0, 5000 and 10000 request 5000, 5000 and
                // 2000 rows, and the loop stops once offset reaches 15000.
                queryBuilder.Rows = requestedRows > 0 && requestedRows - offset < pageSize ? (int)(requestedRows - offset) : pageSize;
                GenerateExportFile(queryBuilder);
                // offset grows by the full pageSize even after a shortened last page. This is
                // enough because the loop test only compares offset against the limit.
                offset += pageSize;
                pagesProcessed++;
                // Percentage done is pages fetched over numRespPages. For example, 3 of 8 pages
                // gives 37.
                if ((prevPercent = (int)(((double)pagesProcessed / numRespPages) * 100)) >
                    progressPercentage)
                {
                    // A higher percentage is stored and sent only when at least
                    // progressReportIntervalSecs (60 s) have passed since the last update. A run
                    // shorter than that sends no RUNNING update at all.
                    if (((currTime = DateTime.Now) - prevTime).TotalSeconds >= progressReportIntervalSecs)
                    {
                        //update intermediate progress to db
                        prevTime = currTime;
                        progressPercentage = prevPercent;
                        Utilities.UpdateExportProgress(downloadGUID,
                            EDMDownloadStatus.RUNNING,
                            progressPercentage);
                    }
                }
                //requestedRows <= 0 implies export all records
                hasMoreResults = requestedRows <= 0 ? offset < totalResultCount : offset < requestedRows;
                // The loop stops at totalResultCount when exporting everything and at
                // requestedRows otherwise. The next lines measure the page's elapsed ticks.
                long pageEndTicks = timer.ElapsedTicks;
                // Converts a tenth of the page's ticks into milliseconds. For example, a page that
                // took 2 s gives 0.1 × 2 × Frequency ticks, which is 0.2 s, so 200 ms. The tick
                // value is cut to a whole number before dividing, and results under 1 ms become 0,
                // so no sleep happens.
                int budgetTakenMS = (int)(((long)((1.000/minimumBudgetPercent) * (pageEndTicks - pageStartTicks))/(double)Stopwatch.Frequency) * 1000);
                if (budgetTakenMS > 0)
                {
                    Logger.DebugLvl("DM2ExportSearch::ExportResults", 2, "Waiting {0}ms before continue to process results to avoid CPU pegging.", budgetTakenMS);
                    Thread.Sleep(budgetTakenMS);
                }
            } while (hasMoreResults);
        }

        /// <summary>
        /// The rollover test used after each page and at the end. A missing file counts as not over
        /// the limit, so a suffix that has not been written yet never triggers a rollover.
        /// </summary>
        private bool CheckIfFileSizeExceedsLimit(string exportFilepath)
        {
            FileInfo fi = new FileInfo(exportFilepath);
            //26-214-400 Bytes is 25MB in binary
            return fi.Exists && fi.Length >= 26214400;
        }

        /// <summary>
        /// Files are queued only when conversion is needed. The thread is started when the first
        /// file arrives, and the IsAlive check stops a running thread from being started again.
        /// </summary>
        private void AddToPostProcessingQueueIfNeeded(string exportFilepath)
        {
            if (IsPostProcessingOfColumnsNeeded)
            {
                filesToProcess.Add(exportFilepath);
                if (!postProcessingThread.IsAlive)
                    postProcessingThread.Start();
            }
        }

        /// <summary>
        /// Queues the last CSV file and then blocks until the conversion thread has taken the end
        /// token and finished.
        /// </summary>
        protected virtual void WaitForPostProcessing()
        {
            if (IsPostProcessingOfColumnsNeeded)
            {
                // The file at the current suffix is the one still being appended to, so it was
                // never queued at rollover. If no page reached it, the file does not exist and the
                // consumer's File.Exists check skips it.
                string currentFilename = Path.Combine(reportDirectory,
                    string.Format("AnalyticsReport_{0}.csv", intermediateFilenameSuffixCounter));
                if (!CheckIfFileSizeExceedsLimit(currentFilename))
                {
                    AddToPostProcessingQueueIfNeeded(currentFilename); //add final file
                }
                // The end token is queued last, after every file, so the thread's Take loop
                // handles all files before it exits.
                filesToProcess.Add(END_POST_PROCESSING_TOKEN);
                // The join keeps compression from reading CSV files that are still being
                // rewritten.
                postProcessingThread.Join();
            }
        }

        /// <summary>
        /// Fetches one page from Solr with the builder's current Offset and Rows and appends the
        /// response to the file at the current suffix. Afterwards it rolls over to a new suffix
        /// once that file reaches 25 MB, so several pages can share one file.
        /// </summary>
        protected virtual void GenerateExportFile(DM2SolrQueryBuilder qBuilder)
        {
            HttpWebResponse response = null;
            string intermediateFilename = string.Format("AnalyticsReport_{0}.csv", intermediateFilenameSuffixCounter);
            string currentFilename = Path.Combine(reportDirectory, intermediateFilename);
            try
            {
                //for CSV write only ignore header on next writes to the same file
                if (reportWriter == CVExportSearchWriter.CSV)
                {
                    // The header is requested only when the file does not exist yet. The first
                    // page written to each file brings the column names, and later pages appended
                    // to it bring data rows only.
                    qBuilder.SetResponseWriterProperty(
                        DM2SolrQueryBuilder.CSVWriterProperties.header.ToString(), (!File.Exists(currentFilename)).ToString());
                }
                Logger.DebugLvl("DM2ExportSearch::GenerateExportFile", 1,
                    "Report file [{0}] [offset:{1} rows:{2}] query : [{3}?{4}]",
                        Path.Combine(downloadGUID, intermediateFilename),
                        qBuilder.Offset,
                        qBuilder.Rows,
                        qBuilder.SOLR_SEARCH,
                        qBuilder.QueryUrl);
                // The query is sent as a POST to the builder's search URL with the builder's
                // timeout.
                response = SolrSearcher.GetHttpWebResponseFromPost(qBuilder.SOLR_SEARCH,
                    qBuilder.QueryUrl,
                    qBuilder.TimeoutInMS);
                // A null response writes nothing and is only logged, so that page's rows are
                // missing from the file while the loop goes on.
                if (response != null)
                {
                    WriteToExportFile(response.GetResponseStream(), currentFilename);
                }
                else
                {
                    Logger.DebugLvl("DM2ExportSearch::GenerateExportFile", 1,
                        string.Format("Solr response is null for downloadGUID:[{0}]", downloadGUID));
                }
            }
            catch (Exception ex)
            {
                // Every failure on this page becomes a ReportFileGenerationException, whose
                // message is passed through to the failure status.
                throw new ReportFileGenerationException(string.Format("Unable to create report file:[{0}] for downloadGUID:[{1}]",
                    intermediateFilename, downloadGUID), ex);
            }
            finally
            {
                // This runs even after a failure. Once the file is at or over the limit, later
                // pages go to the next suffix and the full file is queued for conversion while the
                // next pages are still being fetched.
                if (CheckIfFileSizeExceedsLimit(currentFilename))
                {
                    intermediateFilenameSuffixCounter++;
                    AddToPostProcessingQueueIfNeeded(currentFilename);
                }
            }
        }

        /// <summary>
        /// Appends the response bytes to the report file as they are, creating the file if needed.
        /// The copy goes straight to BaseStream, so the encoder does not transcode the bytes. A
        /// UTF-8 encoding without BOM means no preamble is written into the file. Disposing the
        /// stream closes the response.
        /// </summary>
        protected virtual void WriteToExportFile(Stream stream, string reportFilePath)
        {
            using (stream)
            using (StreamWriter csvWriter =  new StreamWriter(reportFilePath, true, new UTF8Encoding(false))) //UTF8 without BOM encoding
            {
                stream.CopyTo(csvWriter.BaseStream);
            }
        }

        protected string GetExportFailureReason(Exception ex)
        {
            string statusMsg = string.Empty;
            if (ex != null)
            {
                // Types are compared exactly, so a subclass of any listed exception gets the
                // generic message, not its own.
                if (ex.GetType() == typeof (QueryBuilderCreationException) ||
                    ex.GetType() == typeof (DecodeSearchRequestException) ||
                    ex.GetType() == typeof (ReportFileGenerationException) ||
                    ex.GetType() == typeof (PipeBrokenException) ||
                    ex.GetType() == typeof (ReportCompressionException) ||
                    ex.GetType() == typeof (StatsOrFacetFieldNotFoundInSearchReq) ||
                    ex.GetType() == typeof (PipeConnectionTimeoutException) ||
                    ex.GetType() == typeof (ExporterProcessException))
                {
                    statusMsg = ex.Message;
                }
                else
                {
                    statusMsg = "Unexpected exception occurred in export search results process";
                }
            }
            // A null exception gives an empty message.
            return statusMsg;
        }

        /// <summary>
        /// Runs the compression executable from the Base folder under the home directory to pack
        /// every CSV in the report folder and the summary file into reportFilename. It then records
        /// the archive size. A non-zero exit code or any other failure becomes a
        /// ReportCompressionException.
        /// </summary>
        private void CompressExportFile()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            try
            {
                string _7zipFilepath = Path.Combine(dmConf.getGalaxyHomeDir(), "Base", "cv7z.exe");
                // Each path is wrapped in double quotes in the argument string. A path that itself
                // contains a quote would break that quoting, so it is refused before the process
                // starts.
                if (reportFilename.Contains('"') || reportDirectory.Contains('"') || summaryFilepath.Contains('"'))
                {
                    throw new ArgumentException("Export file path contains an invalid character");
                }
                // The wildcard is passed to the executable as is, so it picks up every .csv in the
                // folder, including all rolled-over files.
                startInfo.Arguments = string.Format(@"a -tzip ""{0}"" ""{1}"" ""{2}""",
                    reportFilename, Path.Combine(reportDirectory, "*.csv"), summaryFilepath);
                startInfo.CreateNoWindow = false;
                startInfo.FileName = _7zipFilepath;
                startInfo.UseShellExecute = false;
                startInfo.WorkingDirectory = Path.GetDirectoryName(_7zipFilepath);
                // The call waits for the process to exit before reading the archive size, because
                // the archive is not complete until then.
                using (Process compressionProc = Process.Start(startInfo))
                {
                    compressionProc.WaitForExit();
                    if (compressionProc.ExitCode != 0)
                    {
                        throw new ReportCompressionException(string.Format("7z exited with code {0}", compressionProc.ExitCode));
                    }
                }
                // Although the field name says bytes, this stores whole kilobytes. For example,
                // 3,145,728 bytes is stored as 3072.
                reportSizeInBytes = new FileInfo(reportFilename).Length/1024; // Size in KB
                Logger.DebugLvl("DM2ExportSearch::CompressExportFile", 4,
                    "Successfully executed 7z zip command with arguments: [{0}]",
                    startInfo.Arguments);
            }
            catch (Exception ex)
            {
                // The ArgumentException above is also wrapped here, so the failure status shows
                // this message along with the command arguments.
                throw new ReportCompressionException(
                    string.Format("Unable to compress csv files under directory:[{0}] for downloadGUID:[{1}] Command: 7z.exe {2}",
                        reportDirectory,
                        downloadGUID, startInfo.Arguments), ex);
            }
        }

        /// <summary>
        /// Removes the intermediate CSV files once the archive exists. With no argument it deletes
        /// every .csv in the report folder, and with a path it deletes just that file. Errors are
        /// logged and not thrown, so a failed delete does not stop the export from being marked
        /// completed.
        /// </summary>
        protected virtual void DeleteIntermediateExportFiles(string individualFilepath = "")
        {
            try
            {
                if (String.IsNullOrEmpty(individualFilepath))
                {
                    // Schema.ini and ExportSummary.txt do not match the .csv pattern and are left
                    // in place.
                    Array.ForEach(
                        Directory.GetFiles(reportDirectory, "*.csv"), File.Delete); // This should delete all CSV files, we only need .7z file        
                }
                else
                {
                    File.Delete(individualFilepath);
                }
            }
            catch (Exception ex)
            {
                string msg;
                if (String.IsNullOrEmpty(individualFilepath))
                {
                    msg = string.Format("Unable to delete intermediate csv files under:[{0}] for downloadGUID:[{1}], continuing further",
                        reportDirectory, downloadGUID);
                }
                else
                {
                    msg = string.Format("Unable to delete file:[{0}] for downloadGUID:[{1}], continuing further",
                        individualFilepath, downloadGUID);
                }
                Logger.DebugLvl("DM2ExportSearch::DeleteIntermediateExportFiles", 1, msg);
                Logger.logException("DM2ExportSearch::DeleteIntermediateExportFiles", ex);
            }
        }

        /// <summary>
        /// Cohesiveness of this class is low as SolrQueryBuilder dependency is used,
        /// ideally logic to provide post processing info should be in DM2SolrQueryBuilder class, 
        /// However this class has large footprint and addition of such methods is not considered good design
        /// </summary>
        /// <param name="qBuilder"></param>
        /// <returns></returns>
        private List<PostProcessingInfo> GetPostProcessingColumnInfo(DM2SolrQueryBuilder qBuilder)
        {
            // Maps each requested field's position in the builder's field list to the conversion
            // it needs. For example, "clid,name,mtm" gives index 0 for client-id-to-name and index
            // 2 for GMT-to-client-time. An empty result turns the whole conversion path off.
            List<PostProcessingInfo> postProceedColumns = new List<PostProcessingInfo>();
            // The positions come from this comma-split order. They must match the CSV column
            // order, because the conversion thread indexes DataTable columns with them.
            string[] columns = qBuilder.GetFieldNames(false).Split(',');
            for (int indx = 0; indx < columns.Length; indx++)
            {
                // Each column has an upper-case field name and a short field name as separate
                // cases, so both forms are matched.
                switch (columns[indx])
                {
                    case "CLIENTID":
                    case "clid":
                        // Converted client ids become names, so the column is declared as Text in
                        // Schema.ini instead of a number.
                        postProceedColumns.Add(new PostProcessingInfo(indx,
                            PostProcessingType.clientIdToName,
                            ResponseFieldDataType.Text));
                        break;
                    case "MODIFIEDTIME":
                    case "mtm":
                    case "MODIFIED_TIME_ROUND":
                    case "mtmround":
                    case "FILE_ACCESSEDTIME":
                    case "accesstime":
                        // Converted times become formatted strings, so the column is declared Text
                        // with width 125 in Schema.ini.
                        postProceedColumns.Add(new PostProcessingInfo(indx,
                            PostProcessingType.GMTToClientTimeZone,
                            ResponseFieldDataType.Text, 125));
                        break;
                }
            }
            return postProceedColumns;
        }

        /// <summary>
        /// For Analytics report, 
        /// 1. Raw Clientid (int) is replaced with clientName(text) in exported file
        /// 2. GMT time is replaced with date time based on client machine timezone of the client that started export
        /// </summary>
        private void StartColumnValueConversion()
        {
            // Runs on the conversion thread. It takes file paths from filesToProcess until the end
            // token arrives, loads each existing file into a DataTable, replaces client ids with
            // names and GMT times with client-local times, and rewrites the file. It reads
            // postProcessColumns, galaxyClientIDNameMap, displayFieldNames and queryBuilder's
            // field list, all set before the thread starts.
            string filePath = string.Empty;
            string[] replacedContents = null;
            bool replaceColumnsInFile;
            int clientId;
            DateTime gmtTime;
            TimeZoneInfo clientTimezone = null;
            // The timezone is resolved once, and only when a time column exists. The converted
            // .NET id is also stored back into clientTimezoneId.
            if (postProcessColumns.Where(postCols => postCols.conversionType == PostProcessingType.GMTToClientTimeZone).Any())
            {
                clientTimezone = TimeZoneInfo.FindSystemTimeZoneById(
                    clientTimezoneId = Utilities.GetDotNetTimezoneId(clientTimezoneId));
            }
            // Take blocks until an item is queued. The loop ends only on the end token, which
            // WaitForPostProcessing or the failure path queues.
            while (!String.Equals(filePath = filesToProcess.Take(), END_POST_PROCESSING_TOKEN))
            {
                replaceColumnsInFile = false;
                // A queued path that was never created is skipped without logging.
                if (File.Exists(filePath))
                {
                    // Schema.ini is rewritten for each file before it is read, so the reader sees
                    // the Text types for the converted columns and the yes/no field types for this
                    // file's name.
                    CreateSpreadSheetSchemaFile(reportDirectory, Path.GetFileName(filePath), queryBuilder.GetFieldNames(false), true, true);
                    DataTable analyticsData = Utilities.GetDataTableFromCSVFile(filePath, downloadGUID, true);
                    // An empty or unread table leaves the file untouched and only logs an error.
                    if (analyticsData != null && analyticsData.Rows.Count > 0)
                    {
                        try
                        {
                            //Joining whole line to prevent multiple write operations to csv file
                            string colNames = displayFieldNames != null && displayFieldNames.Length > 0 ?
                                String.Join(",", displayFieldNames) : queryBuilder.GetFieldNames(false);
                            // The array has one slot per data row plus one for the header line,
                            // which is filled first.
                            int indx = 0;
                            replacedContents = new string[analyticsData.Rows.Count + 1];
                            //first line is col names
                            replacedContents[indx++] = colNames;
                            // Rows are changed in place in the DataTable and then turned into a
                            // CSV line, one line per row.
                            foreach (DataRow row in analyticsData.Rows)
                            {
                                foreach (PostProcessingInfo postCols in postProcessColumns)
                                {
                                    switch (postCols.conversionType)
                                    {
                                        case PostProcessingType.clientIdToName:
                                            // Values that do not parse as int, or ids that are not
                                            // in the map, keep their original value and are
                                            // logged.
                                            if (Int32.TryParse(row[postCols.columnNumber].ToString(), out clientId))
                                            {
                                                if (galaxyClientIDNameMap != null && galaxyClientIDNameMap.ContainsKey(clientId))
                                                {
                                                    row[postCols.columnNumber] = galaxyClientIDNameMap[clientId];
                                                }
                                                else
                                                {
                                                    Logger.DebugLvl("DM2ExportSearch::StartColumnValueConversion", 1,
                                                        string.Format("Unable to find clientID:[{0}] in clientID-Name map for downloadGUID:[{1}], not convering it to client name",
                                                        clientId, downloadGUID));
                                                }
                                            }
                                            else
                                            {
                                                Logger.DebugLvl("DM2ExportSearch::StartColumnValueConversion", 1,
                                                        string.Format("Invalid clientID:[{0}] found in response for downloadGUID:[{1}], not convering it to client name, Line:[{2}]",
                                                        row[postCols.columnNumber].ToString(), downloadGUID,
                                                        String.Join(",", row.ItemArray.Select(item => item.ToString()))));
                                            }
                                            break;
                                        case PostProcessingType.GMTToClientTimeZone:
                                            // Values that do not parse as a date keep their
                                            // original text and are logged with the whole row.
                                            if (DateTime.TryParse(row[postCols.columnNumber].ToString(), out gmtTime))
                                            {
                                                // The parsed value goes through ToUniversalTime and
                                                // is then shifted into the client timezone, and the
                                                // output always uses the format MM/dd/yyyy HH:mm:ss.
                                                row[postCols.columnNumber] = TimeZoneInfo.ConvertTimeFromUtc(gmtTime.ToUniversalTime(), clientTimezone)
                                                    .ToString("MM/dd/yyyy HH:mm:ss");
                                            }
                                            else
                                            {
                                                Logger.DebugLvl("DM2ExportSearch::StartColumnValueConversion", 1,
                                                        string.Format("Invalid DateTime:[{0}] found in response for downloadGUID:[{1}], not convering it to client timezone, Line:[{2}]",
                                                        row[postCols.columnNumber].ToString(), downloadGUID,
                                                        String.Join(",", row.ItemArray.Select(item => item.ToString()))));
                                            }
                                            break;
                                    }
                                }
                                // A value that contains a comma is wrapped in double quotes so it
                                // stays one field. Other values are written as they are.
                                replacedContents[indx++] = String.Join(",", row.ItemArray.Select(item => (item.ToString().Contains(',') ?
                                    String.Format("\"{0}\"", item.ToString()) : item.ToString())));
                            }
                            // The flag is set only after every row is converted. An exception
                            // partway through leaves the original file as it was.
                            replaceColumnsInFile = true;
                        }
                        catch (Exception ex)
                        {
                            Logger.logException("DM2ExportSearch::StartColumnValueConversion", ex);
                        }
                        finally
                        {
                            if (replaceColumnsInFile)
                            {
                                // The file is deleted and then written again as a whole, with the
                                // new header and the converted rows.
                                File.Delete(filePath);
                                File.AppendAllLines(filePath, replacedContents);
                            }
                        }
                    }
                    else
                    {
                        // Logged as an error only. The file stays in the folder unconverted and is
                        // still compressed.
                        Logger.Error("DM2ExportSearch::StartColumnValueConversion",
                            string.Format("Unable to read csv file to datatable using oledb driver for downloadUID:[{0}]", downloadGUID));
                    }
                }
            }
        }

        /// <summary>
        /// Writes Schema.ini in the given folder with a single section for one CSV file. The
        /// section lists each column as ColN=name type, 1-based, and adds a width for
        /// post-processed columns. Each call overwrites the file, so only the last file described
        /// has a section. With enablePostProcessCols set, postProcessColumns must not be null.
        /// </summary>
        protected void CreateSpreadSheetSchemaFile(string directory, string schemaSourceFilename, string commaSeparatedColumnNames, bool enablePostProcessCols = true, bool columnNameHeader = true)
        {
            PostProcessingInfo column = null;
            // The column order here must match the file's columns, because the ColN entries are
            // numbered from this split.
            string[] arrayOfColumnNames = commaSeparatedColumnNames.Split(new char[] { ',' });
            string schemaFilepath = Path.Combine(directory, "Schema.ini");
            StringBuilder schemaContentsBuilder = new StringBuilder();
            // The section header names the file this schema describes, and the bare file name is
            // used.
            schemaContentsBuilder.AppendLine(string.Format("[{0}]", schemaSourceFilename));
            schemaContentsBuilder.AppendLine("Format=CSVDelimited");
            // Code page 65001 matches the UTF-8 bytes appended by WriteToExportFile.
            schemaContentsBuilder.AppendLine("CharacterSet=65001"); //UTF-8
            if (!columnNameHeader)
            {
                schemaContentsBuilder.AppendLine("ColNameHeader=False");
            }
            // A post-processed column gets its converted type, and a " Width n" suffix when its
            // width is positive. For example, index 2 "mtm" gives "Col3=mtm Text Width 125". Any
            // other column gets the type returned by Utilities.GetResponseFieldType, which is
            // given the yes/no field list.
            for (int index = 0; index < arrayOfColumnNames.Length; index++)
            {
                if (enablePostProcessCols &&
                    ((column = postProcessColumns.Where(x => x.columnNumber == index)
                    .FirstOrDefault()) != null))
                {
                    schemaContentsBuilder.AppendLine(string.Format("Col{0}={1} {2}{3}",
                        index + 1, arrayOfColumnNames[index], column.convertedDataType.ToString(),
                        column.columnWidth > 0 ? string.Format(" Width {0}", column.columnWidth) : string.Empty));
                    continue;
                }
                //DataField or AggregateField
                schemaContentsBuilder.AppendLine(string.Format("Col{0}={1} {2}",
                    index + 1, arrayOfColumnNames[index], 
                    Utilities.GetResponseFieldType(arrayOfColumnNames[index], integerToYesNoFields).ToString()));
            }
            // The schema is written in one overwrite and is not included in the archive, since it
            // does not match the .csv pattern.
            File.WriteAllText(schemaFilepath, schemaContentsBuilder.ToString());
        }

        /// <summary>
        /// Sets numRespPages by rounding totalResultCount / pageSize up. For example, 12001 results
        /// with pageSize 5000 gives 3 pages. ExportResults uses this only for the progress
        /// percentage, not to decide when to stop.
        /// </summary>
        private void PopulateNumberOfPagesOfResponse()
        {
            //Calculate number of Result pages (set of rows, like batches, limited by max rows parameters) 
            //that could be received in the search response
            numRespPages = (long) Math.Ceiling((double) totalResultCount / pageSize);
        }
    }
}
