/*
 * Builds a duplicate-file report by paging through Solr stats facet results, in which each group
 * key, such as a name or hash, carries a count of the files sharing it. ExportResults collects
 * group keys into batches of roughly maxPageSize files, builds a flat-list CSV query OR-ing those
 * keys, and passes it to GenerateExportFile. For CSV output, WriteToExportFile writes each batch
 * to a temporary file, reorders its rows into the facet's group order using the cumulative offsets
 * from PopulateSortedOffsetMap, and appends them to the report. groupToStatsMap,
 * groupToSortedOffsetMap, groupToStatsMapProcessedIndex and flatListQueryBuilder are shared
 * between these steps, so the map must be filled before a batch is exported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Linq;
using System.Text;
using Pelvevel.InfoRetrieval;
using DM2ContentIndexingMsg;
using DM2ExportSearch.Exceptions;
using DM2ExportSearch.Utils;
using SolrIRPlugin;
using SolrIRPlugin.SolrQuery;
using SolrIRPlugin.SolrResults;
using static DM2ExportSearch.DM2ExportSearchGeneration;

namespace DM2ExportSearch
{
    public class DM2ExportSearchStats : DM2ExportSearch
    {
        /// <summary>
        /// Field whose stats are requested per group; resolved to its Solr name in
        /// PopulateGroupToStatsMap.
        /// </summary>
        private string statsFieldname;
        /// <summary>
        /// Field whose values define a duplicate group; it also picks the summary label in the
        /// constructor and is the field queried in GetFlatListQueryBuilder.
        /// </summary>
        private string statsGroupFieldname;
        
        /// <summary>
        /// Query of the batch being exported; WriteToExportFile and GetSortedCSVLines read its
        /// field names and Rows, so it must be assigned before GenerateExportFile runs.
        /// </summary>
        private DM2SolrQueryBuilder flatListQueryBuilder;
        /// <summary>
        /// Groups of the current page in facet order, each key paired with statistics whose count
        /// is the number of files in that group; null when the page returned no matching stats
        /// facet.
        /// </summary>
        private List<KeyValuePair<string, DM2Statistics>> groupToStatsMap;
        /// <summary>
        /// Lower-cased group key mapped to the position of that group's next row in the page's
        /// sorted order; GetSortedCSVLines advances the values as rows are placed.
        /// </summary>
        private Dictionary<string, long> groupToSortedOffsetMap;
        /// <summary>
        /// Index of the last group already exported on this page, or -1 before the first batch, so
        /// index + 1 is the first group of the batch being written.
        /// </summary>
        private int groupToStatsMapProcessedIndex;
        /// <summary>
        /// Total number of groups reported by Solr, used to end paging and in the summary.
        /// </summary>
        private long groupToStatsCount;
        private bool isStatsGroupFieldExplicitlyAdded;
        /// <summary>
        /// Column position of the group field in the batch CSV, 0 when GetFlatListQueryBuilder had
        /// to add it in front.
        /// </summary>
        private int statsGroupFieldIndex;

        /// <summary>
        /// Numbers the temporary per-batch CSV files so that each batch gets its own name.
        /// </summary>
        private int unsortedFileCounter;
        private string unsortedFileDirectory;

        /// <summary>
        /// Static, so the instance created in ExportResults is shared by every instance of this
        /// class.
        /// </summary>
        static SolrQueryLayer queryLayer;

        public DM2ExportSearchStats(string dwndGuid, string instance, CVExportSearchWriter writerType, string request, string statsField, string statsFacetField)
                  : base(dwndGuid, instance, CVExportSearchType.STATS_EXPORT, writerType, request)
        {
           
            // Temporary batch files live in their own subdirectory so
            // DeleteIntermediateExportFiles can remove them all at once.
            unsortedFileCounter = 1;
            unsortedFileDirectory = Path.Combine(reportDirectory, "TemporaryUnsortedFiles");
            Directory.CreateDirectory(unsortedFileDirectory);
            executeQueryBuilderSearch = false;
            statsFieldname = statsField;
            statsGroupFieldname = statsFacetField;

            // Summary heading; GetTotalResultCountSummaryString adds the counts later.
            summaryBuilder = new StringBuilder("Duplicate file report summary");
            summaryBuilder.AppendLine();
            summaryBuilder.AppendLine("----------------------------------");
            summaryBuilder.AppendLine();
            switch(statsGroupFieldname)
            {
                /// duplicate check using file name
                case "FILE_NAME_STRING":
                    summaryBuilder.AppendLine("Find duplicates by\t:\t" + "File name"); 
                    break;
                /// duplicate check using combination of file name & modified time
                case "FILENAME_MTM_HASH":
                    summaryBuilder.AppendLine("Find duplicates by\t:\t" + "File name and Modified time");
                    break;
                /// duplicate check using combination of file name, size & modified time(non-content)
                case "FILENAME_MTM_SZKB_HASH":
                    summaryBuilder.AppendLine("Find duplicates by\t:\t" + "File name, Size and Modified time");
                    break;
                /// duplicate check using content
                case "CONTENT_HASH":
                    summaryBuilder.AppendLine("Find duplicates by\t:\t" + "Content");
                    break;
                // An unrecognised group field is shown under its raw name.
                default:
                    summaryBuilder.AppendLine("Find duplicates by\t:\t" + statsGroupFieldname);
                    break;
            }
        } //End of Constructor
        ///<summary>
        /// Generates Duplicate files' report calling each PageWise export results
        /// until max fileset count.
        /// </summary>
        protected override void ExportResults()
        {
            queryLayer = new SolrQueryLayer();
            do
            {
                // Reset for each page, because group indexes restart at 0 on every page.
                groupToStatsMapProcessedIndex = -1;
                PopulateGroupToStatsMap(offset, pageSize);

                int cumulativeFileCount = 0;                    
                // A null or empty map means this page produced no groups, so nothing is exported
                // and only the offset moves on.
                if (groupToStatsMap != null && groupToStatsMap.Count > 0)
                {
                    // Built before any batch is written, since GetSortedCSVLines depends on these
                    // offsets.
                    PopulateSortedOffsetMap();

                    List<string> fieldValues = new List<string>();
                  
                    for (int groupToStatsMapIndex = 0; groupToStatsMapIndex < groupToStatsMap.Count; ++groupToStatsMapIndex)
                    {
                        // Keys are escaped for Lucene because they become terms of the OR query.
                        fieldValues.Add(queryLayer.EscapeLuceneSpecialCharacters(groupToStatsMap[groupToStatsMapIndex].Key));
                        cumulativeFileCount += (int)groupToStatsMap[groupToStatsMapIndex].Value.count;
                        totalResultCount += groupToStatsMap[groupToStatsMapIndex].Value.count;
                        
                        // Groups are never split, so a batch can exceed maxPageSize: with
                        // maxPageSize 1000 and groups of 600 and 500 files, the batch holds 1100
                        // rows.
                        if (cumulativeFileCount >= maxPageSize)
                        {
                            flatListQueryBuilder = GetFlatListQueryBuilder(statsGroupFieldname, fieldValues, cumulativeFileCount);
                            GenerateExportFile(flatListQueryBuilder);
                            fieldValues = new List<string>();
                            cumulativeFileCount = 0;
                            // Updated only after GenerateExportFile returns, so during the export
                            // the previous value + 1 still points at this batch's first group.
                            groupToStatsMapProcessedIndex = groupToStatsMapIndex;
                        }
                    }
                    // Exports the groups left over after the last full batch.
                    if (fieldValues.Count > 0)
                    {
                        flatListQueryBuilder = GetFlatListQueryBuilder(statsGroupFieldname,fieldValues, cumulativeFileCount);
                        GenerateExportFile(flatListQueryBuilder);
                    }                
                }
                // Offset counts facet groups, not files.
                offset += pageSize;
            } while (ContinueSearch);
        } //End of ExportResults()

        /// <summary>
        /// Decides whether another page of groups is fetched; with requestedRows at zero or below
        /// it pages until offset reaches groupToStatsCount, otherwise until offset reaches
        /// requestedRows.
        /// </summary>
        private bool ContinueSearch
        {
            get
            {
                bool continueSearch = false;
                if (requestedRows <= 0)
                {
                    /// Run through entire Solr response results while
                    /// paging for the Solr results is in effect from the request
                    continueSearch = offset < groupToStatsCount;
                }
                else if (offset < requestedRows)
                {
                    /// User can decide the max. results count to be displayed.
                    continueSearch = true;
                    /// Populate remaining count of results to be fetched
                    /// if requested offset + pageSize > actual results to be fetched
                    if ((requestedRows - offset) < pageSize)
                    {
                        // Shrinks the final page so no more than requestedRows groups are fetched:
                        // with requestedRows 250, pageSize 100 and offset 200, pageSize becomes
                        // 50.
                        pageSize = (int)(requestedRows - offset);
                    }
                }
                return continueSearch;
            }
        }
        
        /// <summary>
        /// This method sorts Duplicate files in each CSV and appends it to actual CSV.
        /// For this it reads groupByFieldname(e.g FILENAME_MTM_SZKB_HASH) to sort it 
        /// as per SolrQuery results(groupToStatsMap).
        /// </summary>
        /// <param name="stream">Fileset as input</param>
        /// <param name="reportFilePath"></param>
        protected override void WriteToExportFile(Stream stream, string reportFilePath)
        {
            if (reportWriter == CVExportSearchWriter.CSV)
            {
                // Each batch is first written unsorted to its own temporary file.
                string unsortedFilename = string.Format("TempSortFile_{0}.csv", unsortedFileCounter++);
                string unsortedReportFilePath = Path.Combine(unsortedFileDirectory, unsortedFilename);
                base.WriteToExportFile(stream, unsortedReportFilePath);

                /// Create xml schema file for this dataset
                /// by comparing it with actual csv schema file.
                bool containsHeader = !File.Exists(reportFilePath);
                CreateSpreadSheetSchemaFile(unsortedFileDirectory, unsortedFilename, flatListQueryBuilder.GetFieldNames(false), false, containsHeader);
                // The temporary CSV is loaded into a DataTable so its rows can be reordered.
                DataTable unsortedDT = Utils.Utilities.GetDataTableFromCSVFile(unsortedReportFilePath, downloadGUID, true);
                if (unsortedDT != null && unsortedDT.Rows.Count > 0)
                {
                    string[] csvLines = GetSortedCSVLines(unsortedDT,containsHeader);
                    if (csvLines != null && csvLines.Length > 0)
                    { // Encoding is for --> Writes a UTF-8 encoded string to the file
                        File.AppendAllLines(reportFilePath, csvLines, new UTF8Encoding(false));
                    }
                }
                else
                {
                    // With no rows to sort, the temporary file is copied to the report unchanged
                    // through the base writer.
                    stream = new StreamReader(unsortedReportFilePath, new UTF8Encoding(false)).BaseStream;
                    base.WriteToExportFile(stream, reportFilePath);
                }                
            }
            else
            {
                // Formats other than CSV are written directly without reordering.
                base.WriteToExportFile(stream, reportFilePath);
            }
        } //End of WriteToExportFile()

        /// <summary>
        /// Sorts input data as per Solr results(fileList).
        /// </summary>
        /// <param name="unsortedDT">Input dataset</param>
        /// <returns></returns>
        private string[] GetSortedCSVLines(DataTable unsortedDT, bool containsHeader)
        {
            long index;
            // Sorted position of the first group in this batch, subtracted so that the batch's
            // rows land at indexes starting from 0.
            long startOffset = groupToSortedOffsetMap[groupToStatsMap[groupToStatsMapProcessedIndex + 1].Key.ToLower()];
            string unsortedDuplicateFileKey;
            // Sized by the batch's requested row count, which is the sum of its groups' file
            // counts.
            DataRow[] rows = new DataRow[flatListQueryBuilder.Rows];
            string[] result = new string[containsHeader ? rows.Length + 1 : rows.Length];

            for (int i = 0; i < unsortedDT.Rows.Count; ++i)
            {
                // Keys are lower-cased on both sides so the lookup matches regardless of case.
                unsortedDuplicateFileKey = unsortedDT.Rows[i][statsGroupFieldIndex].ToString().ToLower();
                // Rows whose group key is not in the map are left out of the output.
                if (groupToSortedOffsetMap.TryGetValue(unsortedDuplicateFileKey, out index))
                {
                    // Example with group counts 3, 2 and 4 and a batch starting at the third
                    // group: startOffset is 5, so that group's rows go to indexes 0 to 3.
                    rows[index - startOffset] = unsortedDT.Rows[i];
                    
                    /// We are now updating the sorted index to contain the 
                    /// next possible duplicate files that follow,
                    /// this is done coz there may be n number of duplicate files.
                    groupToSortedOffsetMap[unsortedDuplicateFileKey] = index + 1;
                }
            }
            
            int offsetIndex = 0;
            IEnumerable<string> items = null;
            if (containsHeader)
            {
                // The header skips the first column when the group field was added only for
                // sorting, so the report keeps the requested columns.
                result[0] = string.Join(",", unsortedDT.Columns.Cast<DataColumn>().Skip(isStatsGroupFieldExplicitlyAdded ? 1 : 0).Select(col => col.ColumnName));
                offsetIndex = 1;
            }
                
            for (int i = 0; i < rows.Length; i++)
            {
                if (rows[i] != null)
                {
                    // Each value is quoted with embedded quotes doubled, following CSV escaping.
                    items = rows[i].ItemArray.Skip(isStatsGroupFieldExplicitlyAdded ? 1 : 0)
                                              .Select((o) => "\"" + o.ToString()
                                              .Replace("\"", "\"\"") + "\"");
                    result[i + offsetIndex] = string.Join(",", items);
                }
                else
                {
                    // A slot no row filled stays null in the result.
                    Logger.DebugLvl("DM2ExportSearchStats::GetSortedCSVLines", 10, "ItemArray of row:[{0}] is null or empty", i);
                }
            }
            return result;
        } //End of GetSortedCSVLines()

        /// <summary>
        /// Get Solr results as FacetStats.
        /// Iterate and fill(Key:{Duplicate Filename | Duplicate file's timestamp | Duplicate file's Content}, 
        /// Value:DM2Statistics containing max/min/duplicates_count) to groupToStatsMap.
        /// </summary>
        /// <param name="offset">Offset of total results(Solr response) </param>
        /// <param name="count">No.of rows of total results(Solr response) </param>
        private void PopulateGroupToStatsMap(long offset, int count)
        {
            // Request field names are mapped to their Solr schema names before being set as stats
            // and facet parameters.
            string solrStatsField = queryLayer.GetDefaultSolrFieldName(statsFieldname);    //MODIFIEDTIME_I4
            string solrStatsFacetField = queryLayer.GetDefaultSolrFieldName(statsGroupFieldname);  //FILENAME_MTM_SZKB_HASH
            groupToStatsMap = null; //a page without stats or facet result has no groups
            // A false return means the request lacks the stats or facet field, and the method
            // throws below.
            if (queryBuilder.SetStatsFacetPagingParameters(solrStatsField, solrStatsFacetField, offset, count))
            {
                // The stats facet query is read as JSON, whereas batch queries use CSV.
                queryBuilder.SetResponseWriterType(DM2SolrQueryBuilder.QueryResponseWriter.Json);
                Logger.DebugLvl("DM2ExportSearchStats::PopulateGroupToStatsMap", 1, "Search [Offset:{0} Count:{1}] query : [{2}?{3}]", offset, count, queryBuilder.SOLR_SEARCH, queryBuilder.QueryUrl);
          
                DM2SolrSearchResults solrResults = new DM2SolrSearchResults(queryBuilder);
                DM2SolrStatistics solrStatsResult = null;
                DM2FacetStats facetStatsResult = null;

                if (solrResults != null && solrResults.SolrStatsResults != null)
                {
                    // Picks the stats block for the stats field, then the facet of the group field
                    // within it.
                    solrStatsResult = solrResults.SolrStatsResults.Where((statsResult) => statsResult.FieldName.Equals(solrStatsField))
                                                                   .FirstOrDefault();
                    if (solrStatsResult != null)
                    {
                        facetStatsResult = solrStatsResult.FacetStats.Where((statsFacet) => statsFacet.FacetName.Equals(solrStatsFacetField))
                                                                     .FirstOrDefault();
                        if (facetStatsResult != null)
                        {
                            // Keeps groupToStatsCount from an earlier page when this page has no
                            // result.
                            groupToStatsMap = facetStatsResult.FacetResults;
                            groupToStatsCount = facetStatsResult.TotalCount;
                            return;
                        }
                    }
                }

                Logger.DebugLvl("DM2ExportSearchStats::PopulateGroupToStatsMap", 1, "Search result is null for query : [{0}?{1}]", queryBuilder.SOLR_SEARCH, queryBuilder.QueryUrl);
                return;
            }

            // Reached only when the paging parameters could not be set.
            throw new StatsOrFacetFieldNotFoundInSearchReq($"Input request does not contain stats field:[{statsFieldname}] OR sub-facet field:[{statsGroupFieldname}]");
        }//End of PopulateGroupToStatsMap()

        /// <summary>
        /// Gets duplicate file group sorted as per SolrQuery's results.
        /// </summary>
        private void PopulateSortedOffsetMap()
        {
            // Turns group counts into running start positions: counts 3, 2 and 4 give offsets 0, 3
            // and 5.
            long offsetedIndex = 0;
            groupToSortedOffsetMap = new Dictionary<string, long>(groupToStatsMap.Count);
            // The first group always starts at 0; the caller has already checked that the map is
            // not empty.
            groupToSortedOffsetMap[groupToStatsMap[0].Key.ToLower()] = offsetedIndex;

            for (int i = 1; i < groupToStatsMap.Count; ++i)
            {
                offsetedIndex += groupToStatsMap[i - 1].Value.count;
                groupToSortedOffsetMap[groupToStatsMap[i].Key.ToLower()] = offsetedIndex;
            }
        }//End of PopulateSortedOffsetMap()

        private DM2SolrQueryBuilder GetFlatListQueryBuilder(string statsGroupFieldName, List<string> fieldValues, int rows)
        {
            // Matches any file whose group field equals one of the batch's keys.
            string query = queryLayer.BuildQuery(statsGroupFieldname, fieldValues, QueryOperator.OR, false, false);
            // Unless the search keyword is a match-all, the original query is ANDed in so the
            // batch stays within the user's search.
            if (searchReq.advSearchGrp.cvSearchKeyword.keyword != "*" && searchReq.advSearchGrp.cvSearchKeyword.keyword != "*:*") //Handle All Items
            {
                query = queryLayer.BuildQuery(new List<string>() { queryBuilder.Query.ToString(), query }, QueryOperator.AND);
            }
            string dmFieldName = Utilities.GetIndexedClientField(statsGroupFieldname);
            string statsGroupFieldNameInSolrSchema = queryLayer.GetDefaultSolrFieldName(dmFieldName);
            DM2SolrQueryBuilder flatListQueryBuilder = new DM2SolrQueryBuilder(queryBuilder.SolrSearcher, query, false);
            flatListQueryBuilder.AddMultiNodeParameter(queryBuilder.GetMultiNodeParameter());

            // The group field is needed to sort rows, so it is added first when the user did not
            // ask for it, which puts it at column 0.
            if (!queryBuilder.GetFieldNames(false).Contains(statsGroupFieldNameInSolrSchema))
            {
                flatListQueryBuilder.AddFieldNames(statsGroupFieldNameInSolrSchema);
                isStatsGroupFieldExplicitlyAdded = true;
                statsGroupFieldIndex = 0;
            }
            else
            {
                // Otherwise its position in the user's comma-separated field list is used.
                statsGroupFieldIndex = Array.IndexOf(queryBuilder.GetFieldNames(false).Split(','), statsGroupFieldNameInSolrSchema);
            }

            // Copies the user's fields, transformation rules, timeout and filters so batch rows
            // match the ordinary export.
            flatListQueryBuilder.AddFieldNames(queryBuilder.GetFieldNames(false));
            if (!String.IsNullOrEmpty(queryBuilder.GetTransformationRules()))
            {
                flatListQueryBuilder.AddTransformationRule(queryBuilder.GetTransformationRules());
            }
            flatListQueryBuilder.TimeoutInMS = queryBuilder.TimeoutInMS;
            flatListQueryBuilder.SetResponseWriterType(DM2SolrQueryBuilder.QueryResponseWriter.CSV);
            // Row count equals the batch's total file count, so one request returns every file of
            // its groups.
            flatListQueryBuilder.Rows = rows;

            foreach (var filter in queryBuilder.QueryFilters)
            {
                flatListQueryBuilder.AddFilter(filter);
            }
            return flatListQueryBuilder;
        }
        ///<summary>
        ///Returns summary string with Total files count,Duplicates count,Actual file count.
        ///</summary>
        protected override string GetTotalResultCountSummaryString()
        {
            StringBuilder summaryStringBuilder = new StringBuilder();
            // Duplicate count is the number of groups, capped by requestedRows when that is
            // positive.
            long duplicatesCount = requestedRows <= 0 ? groupToStatsCount : (requestedRows < groupToStatsCount) ? requestedRows : groupToStatsCount;
            summaryStringBuilder.AppendLine("Duplicate Count\t\t:\t" + duplicatesCount.ToString());
            // Files beyond the first in each group: 10 groups holding 25 files in total give 15.
            summaryStringBuilder.AppendLine("Duplicate Files\t\t:\t" + (totalResultCount - duplicatesCount).ToString());
            summaryStringBuilder.AppendLine("Total items\t\t\t:\t" + totalResultCount.ToString());
            return summaryStringBuilder.ToString();
        } //End of GetTotalResultCountSummaryString()

        protected override void DeleteIntermediateExportFiles(string individualFilepath = "")
        {
            // Removes the temporary batch files recursively before the base cleanup.
            Directory.Delete(unsortedFileDirectory, true);
            base.DeleteIntermediateExportFiles(individualFilepath);
        }
    }
}
