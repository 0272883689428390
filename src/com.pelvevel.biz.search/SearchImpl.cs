/*
 * Turns CVSearchReq messages into Solr requests and reads their answers. CreateQueryBuilder maps
 * keyword, clients and requested fields into a DM2SolrQueryBuilder, and every search and export
 * path starts from it, so ReviewSetSearchImpl's override adds its filter everywhere. The two
 * Search overloads either count hits and cache the builder, or return one page as GResultItems.
 * The export paths stream CSV from the export handler to a file and reload it as a DataTable. They
 * reduce it to duplicates or to point-in-time differences and pass it to WriteReport, which
 * rewrites the file, writes a summary and marks the download completed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using DM2ContentIndexingMsg;
using DM2ExportSearch.Utils;
using DM2WebDB;
using DM2WebLib;
using DM2WebLib.DM2Cache;
using Pelvevel.InfoRetrieval;
using SolrIRPlugin;
using SolrIRPlugin.SolrQuery;
using SolrIRPlugin.SolrResults;
using org.apache.solr.SolrSharp.Configuration;

namespace com.pelvevel.biz.search
{
    /// <summary>
    /// Runs search requests on the Solr index
    /// </summary>
    public class SearchImpl
    {
        const string DOCUMENT_ID_FIELD = "id";
        const string CLOUD_ID_FIELD = "cloudId";
        const string TAG_HISTORY_FIELD = "TAGHISTORY";

        protected static string GetQueryParam(CVSearchReq req, string name)
        {
            // Takes the first entry whose name matches exactly, and gives null when the list, the
            // entry or its value is missing.
            SearchParameters parameter = req.searchProcessingInfo?.queryParams?.FirstOrDefault(p => p != null && p.param == name);
            return parameter?.value;
        }

        /// <summary>
        /// Query builder of the request: keyword as query ('*' for all), the galaxy filter's clients as a filter,
        /// RESPONSE_FIELD_LIST as the returned fields
        /// </summary>
        protected virtual DM2SolrQueryBuilder CreateQueryBuilder(CVSearchReq req, bool exportHandler)
        {
            string keyword = req.advSearchGrp?.cvSearchKeyword?.keyword;
            DM2SolrQueryBuilder queryBuilder = new DM2SolrQueryBuilder(new SolrSearcher(dmConf.getSolrUrl()),
                string.IsNullOrEmpty(keyword) || keyword == "*" ? "*:*" : keyword, exportHandler);
            string fieldNames = GetQueryParam(req, "RESPONSE_FIELD_LIST");
            if (fieldNames != null)
            {
                // Requested names are mapped to index names, so CLIENTID,name becomes clid,name.
                queryBuilder.AddFieldNames(string.Join(",", fieldNames.Split(',').Select(SolrQueryLayer.GetServerFieldName)));
            }
            List<ClientInfo> clients = req.advSearchGrp?.galaxyFilter?.FirstOrDefault()?.clients;
            if (clients != null && clients.Count > 0)
            {
                // Only the first galaxy filter is read, and clients 2 and 5 give the filter
                // (clid:2 OR clid:5).
                queryBuilder.AddFilter(new SolrQueryLayer().BuildQuery("CLIENTID",
                    clients.Select(client => client.clientId.ToString()), QueryOperator.OR, false, false));
            }
            return queryBuilder;
        }

        /// <summary>
        /// Builds the query builder of the request, runs it when asked (total hits, or the error in errList)
        /// and caches it under the key
        /// </summary>
        public void Search(CVSearchReq req, bool executeCustomSearch, bool executeSolrCoreSearch, ref string queryUrl,
            ref CVSearchResp searchResp, bool cacheResult, string queryBuilderUniqueKey)
        {
            DM2SolrQueryBuilder queryBuilder = CreateQueryBuilder(req, false);
            // queryUrl is set before running, so the caller gets it even when the search then
            // fails.
            queryUrl = queryBuilder.QueryUrl;
            if (executeSolrCoreSearch)
            {
                try
                {
                    searchResp.proccessingInfo = new ProcessingInfo { totalHits = new DM2SolrSearchResults(queryBuilder).NumFound };
                }
                catch (Exception e)
                {
                    // Any failure is reported through errList and the method returns, so a failed
                    // builder is not cached.
                    searchResp.errList = new List<Error> { new Error { errorCode = e.HResult, errLogMessage = e.Message } };
                    return;
                }
            }
            if (cacheResult)
            {
                // Stored so that a later call can fetch the same builder with CacheImpl.Get under
                // this key and entity.
                CacheImpl.Add(queryBuilderUniqueKey, CacheImpl.CacheEntity.SolrReqQBuilderLocal, queryBuilder);
            }
        }

        /// <summary>
        /// One page (resultOffset, pageSize) of the results, the returned fields as custom properties
        /// </summary>
        public CVSearchResp Search(CVSearchReq req)
        {
            DM2SolrQueryBuilder queryBuilder = CreateQueryBuilder(req, false);
            // The request's processing info must be present, because resultOffset becomes start
            // and pageSize becomes rows.
            queryBuilder.Offset = (int)req.searchProcessingInfo.resultOffset;
            queryBuilder.Rows = (int)req.searchProcessingInfo.pageSize;
            // Taken before id and cloudId are added below, so the custom properties list only the
            // fields the request asked for.
            string[] returnedFields = queryBuilder.GetFieldNames(false).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // Any letter case of true enables it, such as TRUE.
            bool loadTagHistory = string.Equals(GetQueryParam(req, "LOAD_TAG_HISTORY"), "true", StringComparison.OrdinalIgnoreCase);
            // id and cloudId are needed to fill each item, and AddFieldNames skips any that were
            // already requested.
            queryBuilder.AddFieldNames(DOCUMENT_ID_FIELD + "," + CLOUD_ID_FIELD + (loadTagHistory ? "," + TAG_HISTORY_FIELD : string.Empty));
            DM2SolrSearchResults results = new DM2SolrSearchResults(queryBuilder);
            CVSearchResp response = new CVSearchResp
            {
                proccessingInfo = new ProcessingInfo { totalHits = results.NumFound },
                searchResult = new SearchResult { resultItem = new List<GResultItem>() }
            };
            foreach (JsonElement document in results.Documents)
            {
                GResultItem item = new GResultItem
                {
                    documentId = GetValue(document, DOCUMENT_ID_FIELD),
                    cloudId = GetValue(document, CLOUD_ID_FIELD),
                    customProperties = new NameValueMaps { nameValues = new List<NameValueMap>() }
                };
                foreach (string field in returnedFields)
                {
                    // Fields the document lacks are still listed, with a null value.
                    item.customProperties.nameValues.Add(new NameValueMap { name = field, value = GetValue(document, field) });
                }
                JsonElement tagHistory;
                if (loadTagHistory && document.TryGetProperty(TAG_HISTORY_FIELD, out tagHistory))
                {
                    // The tag history goes into values rather than value, and each element must be
                    // a JSON string for GetString.
                    item.customProperties.nameValues.Add(new NameValueMap
                    {
                        name = TAG_HISTORY_FIELD,
                        values = tagHistory.EnumerateArray().Select(value => value.GetString()).ToList()
                    });
                }
                response.searchResult.resultItem.Add(item);
            }
            return response;
        }

        /// <summary>
        /// Gives null for a missing field. Strings come back as text and arrays are joined with
        /// commas (["a","b"] gives a,b). Numbers, booleans and null come back as their JSON text,
        /// such as 42, true or null.
        /// </summary>
        static string GetValue(JsonElement document, string field)
        {
            JsonElement value;
            if (!document.TryGetProperty(field, out value))
            {
                return null;
            }
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    return value.GetString();
                case JsonValueKind.Array:
                    return string.Join(",", value.EnumerateArray().Select(element => element.ToString()));
                default:
                    return value.GetRawText();
            }
        }

        /// <summary>
        /// Exports every result of the request through the export handler into the download's report,
        /// keeping only the duplicated rows when flaInfo names a group field
        /// </summary>
        public CVSearchReader ExportSearchResults(CVSearchReq req, ExportResultsInput input)
        {
            string reportFile = GetReportFilename(input);
            // The group field is mapped to its index name, so it matches the field requested from
            // Solr and the column indexed below.
            string duplicateBy = input.flaInfo == null || string.IsNullOrEmpty(input.flaInfo.duplicateBy) ?
                null : SolrQueryLayer.GetServerFieldName(input.flaInfo.duplicateBy);
            // ExportToFile adds the group field to the returned fields, so the column exists for
            // the grouping below.
            CVSearchReader reader = ExportToFile(req, reportFile, duplicateBy);
            DataTable results = Utilities.GetDataTableFromCSVFile(reportFile, input.downloadGUID, false);
            if (duplicateBy != null)
            {
                // Clone copies the columns without any rows.
                DataTable duplicates = results.Clone();
                // Rows are grouped by the group field's value, and only groups of two or more are
                // kept, each together in order of first appearance. Values A, B, A keep both A
                // rows and drop B.
                foreach (DataRow row in results.Rows.Cast<DataRow>().GroupBy(row => row[duplicateBy]).Where(group => group.Count() > 1).SelectMany(group => group))
                {
                    duplicates.ImportRow(row);
                }
                results = duplicates;
            }
            WriteReport(input, results, reportFile);
            // The export's reader is handed to the caller, which owns it.
            return reader;
        }

        /// <summary>
        /// Exports the items found in only one of the two searches, marked Added (only now) or Deleted (only then)
        /// </summary>
        public CVSearchReader CompareResults(PITCompareSearchReq req, ExportResultsInput input)
        {
            string reportFile = GetReportFilename(input);
            string pointInTimeFile = Path.Combine(Path.GetDirectoryName(reportFile), "PointInTimeResults.csv");
            // The point-in-time export goes first into a side file in the same folder, and its
            // reader is closed at once since only the file is used.
            ExportToFile(req.pointInTimeSearchReq, pointInTimeFile, DOCUMENT_ID_FIELD).Close();
            CVSearchReader reader = ExportToFile(req.searchReq, reportFile, DOCUMENT_ID_FIELD);
            DataTable current = Utilities.GetDataTableFromCSVFile(reportFile, input.downloadGUID, false);
            DataTable pointInTime = Utilities.GetDataTableFromCSVFile(pointInTimeFile, input.downloadGUID, false);
            // The side file is removed once loaded, leaving only the report and its summary in the
            // folder.
            File.Delete(pointInTimeFile);
            DataTable changes = current.Clone();
            // The result keeps the current export's columns plus a Change column naming the kind
            // of difference.
            changes.Columns.Add("Change");
            // With current ids 1 and 2 and earlier ids 2 and 3, item 1 is marked Added and item 3
            // Deleted, and item 2 is left out.
            AddChangedRows(changes, current, pointInTime, "Added");
            AddChangedRows(changes, pointInTime, current, "Deleted");
            WriteReport(input, changes, reportFile);
            return reader;
        }

        static void AddChangedRows(DataTable changes, DataTable results, DataTable otherResults, string change)
        {
            // Rows are matched by their id column value, and a row whose id is absent from the
            // other table counts as a change.
            HashSet<object> otherIds = new HashSet<object>(otherResults.Rows.Cast<DataRow>().Select(row => row[DOCUMENT_ID_FIELD]));
            foreach (DataRow row in results.Rows.Cast<DataRow>().Where(row => !otherIds.Contains(row[DOCUMENT_ID_FIELD])))
            {
                DataRow changed = changes.NewRow();
                foreach (DataColumn column in results.Columns)
                {
                    // Columns the change table lacks are skipped, so Deleted rows carry only the
                    // columns both exports share.
                    if (changes.Columns.Contains(column.ColumnName))
                    {
                        changed[column.ColumnName] = row[column];
                    }
                }
                changed["Change"] = change;
                changes.Rows.Add(changed);
            }
        }

        static string GetReportFilename(ExportResultsInput input)
        {
            // Each download gets its own folder under the restore folder, named by its GUID and
            // created when missing. The raw export and the final report share this path.
            string reportDirectory = Path.Combine(dmConf.getRestoreFolderPath(), input.downloadGUID);
            Directory.CreateDirectory(reportDirectory);
            return Path.Combine(reportDirectory, input.exportName + ".csv");
        }

        CVSearchReader ExportToFile(CVSearchReq req, string filePath, string requiredField)
        {
            // Uses the export handler, so every match comes back in one stream rather than one
            // page.
            DM2SolrQueryBuilder queryBuilder = CreateQueryBuilder(req, true);
            if (requiredField != null)
            {
                // The caller's field is added to the returned fields, so that column can be
                // indexed afterwards.
                queryBuilder.AddFieldNames(requiredField);
            }
            queryBuilder.SetResponseWriterType(DM2SolrQueryBuilder.QueryResponseWriter.CSV);
            CVSearchReader reader = new CVSearchReader(SolrSearcher.GetHttpWebResponseFromPost(queryBuilder.SOLR_SEARCH,
                queryBuilder.QueryUrl, queryBuilder.TimeoutInMS));
            using (FileStream file = File.Create(filePath))
            {
                // The whole response is copied to the file before returning, and closing the
                // returned reader is left to the caller, as CompareResults does for the side file.
                reader.GetStream().CopyTo(file);
            }
            return reader;
        }

        /// <summary>
        /// Writes the rows and the summary, and marks the download completed with the report
        /// </summary>
        static void WriteReport(ExportResultsInput input, DataTable rows, string reportFile)
        {
            StringBuilder csv = new StringBuilder();
            // Column names form the header row as they are, without quoting.
            csv.AppendLine(string.Join(",", rows.Columns.Cast<DataColumn>().Select(column => column.ColumnName)));
            foreach (DataRow row in rows.Rows)
            {
                // Values with a comma, quote or line break are quoted with inner quotes doubled,
                // so He said "hi", ok becomes "He said ""hi"", ok".
                csv.AppendLine(string.Join(",", row.ItemArray.Select(item => item.ToString()).Select(value =>
                    value.IndexOfAny(new char[] { ',', '"', '\n' }) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value)));
            }
            // Overwrites the raw export at the same path, with no byte order mark.
            File.WriteAllText(reportFile, csv.ToString(), new UTF8Encoding(false));
            // The summary sits beside the report, and its total is the number of rows written, not
            // the hits in the index.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(reportFile), "ExportSummary.txt"), string.Format(
                "Export summary\nCreated by user\t\t:\t{0}\nApplied Filters\t\t:\t{1}\nTotal results\t\t:\t{2}\n",
                input.summaryInfo?.userName, input.summaryInfo?.appliedFilters, rows.Rows.Count));
            // Size is in whole kilobytes by integer division, so a 2500-byte report records 2.
            // This runs last, so the download is marked COMPLETED only after both files are
            // written.
            Utilities.UpdateExportProgress(input.downloadGUID, EDMDownloadStatus.COMPLETED, 100, string.Empty,
                reportFile, new FileInfo(reportFile).Length / 1024);
        }
    }

    /// <summary>
    /// Searches only the review set that the request's REVIEWSET_ID names
    /// </summary>
    public class ReviewSetSearchImpl : SearchImpl
    {
        public static int GetReviewsetId(CVSearchReq req)
        {
            int reviewsetId;
            // A missing or non-integer REVIEWSET_ID gives 0.
            return int.TryParse(GetQueryParam(req, "REVIEWSET_ID"), out reviewsetId) ? reviewsetId : 0;
        }

        protected override DM2SolrQueryBuilder CreateQueryBuilder(CVSearchReq req, bool exportHandler)
        {
            DM2SolrQueryBuilder queryBuilder = base.CreateQueryBuilder(req, exportHandler);
            // REVIEWSET_ID has no mapping in SolrQueryLayer, so review set 7 gives the filter
            // (REVIEWSET_ID:7).
            queryBuilder.AddFilter(new SolrQueryLayer().BuildQuery("REVIEWSET_ID",
                new string[] { GetReviewsetId(req).ToString() }, QueryOperator.OR, false, false));
            return queryBuilder;
        }
    }
}
