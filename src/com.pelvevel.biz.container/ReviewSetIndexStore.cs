using System.Net;

namespace com.pelvevel.biz.container
{
    public static class ReviewSetIndexStore
    {
        /// <summary>
        /// Link that opens the source of a review set item
        /// </summary>
        public static string BuildViewSourceURL(string documentId, string cloudId)
        {
            return string.Format("viewsource?documentId={0}&cloudId={1}",
                WebUtility.UrlEncode(documentId), WebUtility.UrlEncode(cloudId));
        }
    }
}
