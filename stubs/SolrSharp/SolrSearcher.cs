// Stand-in for the SolrSharp library (org.apache.solr.SolrSharp), which no package registry serves:
// only the members the program calls, posting queries to a Solr core over HTTP.
using System.IO;
using System.Net;
using System.Text;

namespace org.apache.solr.SolrSharp.Configuration
{
    public class SolrSearcher
    {
        /// <summary>
        /// URL of the Solr core
        /// </summary>
        public string SOLR { get; private set; }

        public SolrSearcher(string solrUrl)
        {
            SOLR = solrUrl.TrimEnd('/');
        }

        /// <summary>
        /// POSTs the form encoded query to the URL and returns the response; WebException on failure or time-out
        /// </summary>
        public static HttpWebResponse GetHttpWebResponseFromPost(string url, string query, int timeoutInMS)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
            request.Timeout = request.ReadWriteTimeout = timeoutInMS;
            byte[] body = Encoding.UTF8.GetBytes(query);
            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(body, 0, body.Length);
            }
            return (HttpWebResponse)request.GetResponse();
        }
    }
}
