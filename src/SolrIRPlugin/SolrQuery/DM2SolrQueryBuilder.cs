/*
 * Collects the parts of one Solr request and renders them as form-encoded parameters in QueryUrl,
 * which callers post to SOLR_SEARCH. The same builder can target the paged select handler or the
 * export handler, which streams every match and takes no start or rows. Setters only record state,
 * and nothing is sent until QueryUrl is read. Fields, filters, writer and stats must therefore all
 * be set before that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using org.apache.solr.SolrSharp.Configuration;

namespace SolrIRPlugin.SolrQuery
{
    /// <summary>
    /// Builds the query posted to the Solr core: query, filters, returned fields, paging, response writer and stats
    /// </summary>
    public class DM2SolrQueryBuilder
    {
        public enum QueryResponseWriter
        {
            CSV,
            CSV_WITH_BUCKETS,
            Json
        }

        public enum CSVWriterProperties
        {
            header
        }

        readonly bool exportHandler;
        readonly List<string> fieldNames = new List<string>();
        readonly List<string> filters = new List<string>();
        readonly List<string> transformationRules = new List<string>();
        readonly Dictionary<string, string> responseWriterProperties = new Dictionary<string, string>();
        /// <summary>
        /// Json unless changed, and every other writer value is sent as wt=csv.
        /// </summary>
        QueryResponseWriter responseWriter = QueryResponseWriter.Json;
        string multiNodeParameter;
        string statsFacetParameters;

        /// <param name="exportHandler">true to post to the export handler, which returns every match at once</param>
        public DM2SolrQueryBuilder(SolrSearcher solrSearcher, string query, bool exportHandler)
        {
            SolrSearcher = solrSearcher;
            Query = query;
            this.exportHandler = exportHandler;
            // Default time-out of one minute, which callers hand to the HTTP post.
            TimeoutInMS = 60000;
        }

        public SolrSearcher SolrSearcher { get; private set; }
        public string Query { get; private set; }
        public int Offset { get; set; }
        public int Rows { get; set; }
        public bool CustomPaging { get; set; }
        public int TimeoutInMS { get; set; }
        public string StatsField { get; private set; }
        public string StatsFacetField { get; private set; }
        public IEnumerable<string> QueryFilters { get { return filters; } }

        public string SOLR_SEARCH
        {
            // SolrSearcher.SOLR is the core's base address, and the handler path is appended to
            // it.
            get { return SolrSearcher.SOLR + (exportHandler ? "/export" : "/select"); }
        }

        /// <summary>
        /// Form encoded query parameters
        /// </summary>
        public string QueryUrl
        {
            get
            {
                // For Query "*:*", the filter "(clid:2)", fields id and cloudId, Offset 0 and Rows
                // 10 the result is q=*%3A*&fq=(clid%3A2)&fl=id%2CcloudId&start=0&rows=10&wt=json.
                List<string> parameters = new List<string> { "q=" + WebUtility.UrlEncode(Query) };
                parameters.AddRange(filters.Select(filter => "fq=" + WebUtility.UrlEncode(filter)));
                if (fieldNames.Count > 0)
                {
                    // Omitted when no field was added, which leaves Solr's default field list.
                    parameters.Add("fl=" + WebUtility.UrlEncode(GetFieldNames(true)));
                }
                if (!exportHandler)
                {
                    parameters.Add("start=" + Offset);
                    parameters.Add("rows=" + Rows);
                }
                parameters.Add("wt=" + (responseWriter == QueryResponseWriter.Json ? "json" : "csv"));
                // Property values are lowercased and not encoded, so
                // SetResponseWriterProperty("header", "True") gives csv.header=true.
                parameters.AddRange(responseWriterProperties.Select(property => "csv." + property.Key + "=" + property.Value.ToLowerInvariant()));
                if (!string.IsNullOrEmpty(multiNodeParameter))
                {
                    parameters.Add("shards=" + WebUtility.UrlEncode(multiNodeParameter));
                }
                if (statsFacetParameters != null)
                {
                    parameters.Add("json.facet=" + WebUtility.UrlEncode(statsFacetParameters));
                }
                return string.Join("&", parameters);
            }
        }

        public void SetResponseWriterType(QueryResponseWriter writer)
        {
            responseWriter = writer;
        }

        public void SetResponseWriterProperty(string name, string value)
        {
            responseWriterProperties[name] = value;
        }

        /// <param name="includeTransformationRules">true to add the transformation rules, as the fl parameter has them</param>
        public string GetFieldNames(bool includeTransformationRules)
        {
            // Transformation rules come after the plain fields, so fields a,b with rule r give the
            // fl value a,b,r.
            return string.Join(",", includeTransformationRules ? fieldNames.Concat(transformationRules) : fieldNames);
        }

        public void AddFieldNames(string commaSeparatedFieldNames)
        {
            // Empty entries are dropped and names already present are skipped, so adding "id,,id"
            // keeps one id. Spaces are not trimmed.
            foreach (string fieldName in commaSeparatedFieldNames.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!fieldNames.Contains(fieldName))
                {
                    fieldNames.Add(fieldName);
                }
            }
        }

        public void AddFilter(string filter)
        {
            filters.Add(filter);
        }

        public string GetTransformationRules()
        {
            return string.Join(",", transformationRules);
        }

        public void AddTransformationRule(string rule)
        {
            transformationRules.Add(rule);
        }

        public string GetMultiNodeParameter()
        {
            return multiNodeParameter;
        }

        public void AddMultiNodeParameter(string shards)
        {
            multiNodeParameter = shards;
        }

        /// <summary>
        /// Asks for the stats of a field for each group of the facet field that has more than one item,
        /// the groups paged by offset and count; false when either field is empty
        /// </summary>
        public bool SetStatsFacetPagingParameters(string field, string facetField, long offset, int count)
        {
            if (string.IsNullOrEmpty(field) || string.IsNullOrEmpty(facetField))
            {
                return false;
            }
            StatsField = field;
            StatsFacetField = facetField;
            // Rows 0 makes the select return no documents, only the facet, and a later Rows
            // assignment would undo this.
            Rows = 0;
            // For field size, facet field hash, offset 0 and count 10 this gives
            // {"hash":{"type":"terms","field":"hash","offset":0,"limit":10,"mincount":2,"numBuckets":true,"facet":{"min":"min(size)","max":"max(size)"}}}.
            // mincount 2 keeps only groups with two or more items, and numBuckets asks for the
            // total group count.
            statsFacetParameters = JsonSerializer.Serialize(new Dictionary<string, object>
            {
                [facetField] = new
                {
                    type = "terms",
                    field = facetField,
                    offset,
                    limit = count,
                    mincount = 2,
                    numBuckets = true,
                    facet = new { min = "min(" + field + ")", max = "max(" + field + ")" }
                }
            });
            return true;
        }
    }
}
