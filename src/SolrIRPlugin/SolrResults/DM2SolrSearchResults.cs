/*
 * Runs one query builder's request against Solr and reads the JSON answer into the match count and
 * the documents. When the builder asked for stats, it also reads one set of grouped min and max
 * figures. All work happens in the constructor, so an instance holds a finished response. The
 * classes above hold those figures: one field, its facet, and a value, count, min and max per
 * group.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using com.pelvevel.biz.sea;
using org.apache.solr.SolrSharp.Configuration;
using SolrIRPlugin.SolrQuery;

namespace SolrIRPlugin.SolrResults
{
    public class DM2Statistics
    {
        public long count;
        public string min;
        public string max;
    }

    public class DM2FacetStats
    {
        public string FacetName { get; set; }
        public List<KeyValuePair<string, DM2Statistics>> FacetResults { get; set; }
        /// <summary>
        /// Number of groups in all pages
        /// </summary>
        public long TotalCount { get; set; }
    }

    public class DM2SolrStatistics
    {
        public string FieldName { get; set; }
        public List<DM2FacetStats> FacetStats { get; set; }
    }

    /// <summary>
    /// Runs a query builder's json query and reads the documents and the stats of the response
    /// </summary>
    public class DM2SolrSearchResults
    {
        public long NumFound { get; private set; }
        public List<JsonElement> Documents { get; private set; }
        public List<DM2SolrStatistics> SolrStatsResults { get; private set; }

        public DM2SolrSearchResults(DM2SolrQueryBuilder queryBuilder)
        {
            JsonElement root;
            try
            {
                using (HttpWebResponse response = SolrSearcher.GetHttpWebResponseFromPost(queryBuilder.SOLR_SEARCH, queryBuilder.QueryUrl, queryBuilder.TimeoutInMS))
                using (Stream stream = response.GetResponseStream())
                {
                    // Clone gives a root element that stays valid independently of the
                    // JsonDocument it came from.
                    root = JsonDocument.Parse(stream).RootElement.Clone();
                }
            }
            catch (WebException e) when (e.Status == WebExceptionStatus.Timeout)
            {
                // Only time-outs are turned into SearchServerTimeoutException, and other web and
                // parse errors propagate as they are.
                throw new SearchServerTimeoutException(string.Format("Solr did not answer within {0} ms", queryBuilder.TimeoutInMS), e);
            }
            // A response without response, numFound or docs throws, so the builder must use the
            // Json writer.
            JsonElement docs = root.GetProperty("response");
            NumFound = docs.GetProperty("numFound").GetInt64();
            Documents = docs.GetProperty("docs").EnumerateArray().ToList();
            JsonElement facets, groups;
            // SolrStatsResults stays null unless the builder set a stats facet and the answer
            // contains it.
            if (queryBuilder.StatsFacetField != null && root.TryGetProperty("facets", out facets) &&
                facets.TryGetProperty(queryBuilder.StatsFacetField, out groups))
            {
                DM2FacetStats facetStats = new DM2FacetStats
                {
                    FacetName = queryBuilder.StatsFacetField,
                    TotalCount = groups.GetProperty("numBuckets").GetInt64(),
                    FacetResults = groups.GetProperty("buckets").EnumerateArray().Select(bucket =>
                        new KeyValuePair<string, DM2Statistics>(bucket.GetProperty("val").ToString(), new DM2Statistics
                        {
                            count = bucket.GetProperty("count").GetInt64(),
                            min = bucket.GetProperty("min").ToString(),
                            max = bucket.GetProperty("max").ToString()
                        })).ToList()
                };
                SolrStatsResults = new List<DM2SolrStatistics>
                {
                    new DM2SolrStatistics { FieldName = queryBuilder.StatsField, FacetStats = new List<DM2FacetStats> { facetStats } }
                };
            }
        }
    }
}
