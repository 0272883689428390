/*
 * Maps the application's field names to Solr index field names and builds Lucene query strings
 * from them. GetServerFieldName is the single lookup. The instance methods use it to compose
 * field:value terms joined by an operator and wrapped in parentheses. A separate helper
 * backslash-escapes values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Pelvevel.InfoRetrieval;

namespace SolrIRPlugin
{
    /// <summary>
    /// Field names and query syntax of the Solr index
    /// </summary>
    public class SolrQueryLayer
    {
        /// <summary>
        /// Lookup is case sensitive. Names outside these four pass through unchanged, e.g.
        /// FILE_NAME stays FILE_NAME while CLIENTID becomes clid.
        /// </summary>
        static readonly Dictionary<string, string> serverFieldNames = new Dictionary<string, string>
        {
            { "CLIENTID", "clid" },
            { "MODIFIEDTIME", "mtm" },
            { "MODIFIED_TIME_ROUND", "mtmround" },
            { "FILE_ACCESSEDTIME", "accesstime" }
        };

        /// <summary>
        /// The space is in the set too, so a multi-word value stays one term once escaped.
        /// </summary>
        const string luceneSpecialCharacters = "\\+-!():^[]\"{}~*?|&/ ";

        public static string GetServerFieldName(string fieldName)
        {
            string serverFieldName;
            return serverFieldNames.TryGetValue(fieldName, out serverFieldName) ? serverFieldName : fieldName;
        }

        public string GetDefaultSolrFieldName(string fieldName)
        {
            return GetServerFieldName(fieldName);
        }

        public string EscapeLuceneSpecialCharacters(string value)
        {
            StringBuilder escaped = new StringBuilder();
            // Each listed character gets one backslash before it: a b(1) becomes a\ b\(1\).
            foreach (char c in value)
            {
                if (luceneSpecialCharacters.IndexOf(c) >= 0)
                {
                    escaped.Append('\\');
                }
                escaped.Append(c);
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Query matching any (OR) or all (AND) of the values in the field
        /// </summary>
        public string BuildQuery(string fieldName, IEnumerable<string> values, QueryOperator queryOperator, bool quoteValues, bool prefixMatch)
        {
            string solrFieldName = GetDefaultSolrFieldName(fieldName);
            // Values are inserted as given, not escaped. CLIENTID with values 2 and 3 and OR, no
            // quoting or prefix, gives (clid:2 OR clid:3); FILE_NAME with rep, quoted and prefix
            // matched, gives (FILE_NAME:"rep"*); no values give ().
            return "(" + string.Join(" " + queryOperator + " ", values.Select(value => string.Format("{0}:{1}{2}",
                solrFieldName, quoteValues ? "\"" + value + "\"" : value, prefixMatch ? "*" : string.Empty))) + ")";
        }

        public string BuildQuery(IEnumerable<string> queries, QueryOperator queryOperator)
        {
            // Each sub-query is parenthesised before joining, so "a:1 OR a:2" and "b:3" with AND
            // give ((a:1 OR a:2) AND (b:3)), keeping the inner grouping.
            return "(" + string.Join(" " + queryOperator + " ", queries.Select(query => "(" + query + ")")) + ")";
        }
    }
}
