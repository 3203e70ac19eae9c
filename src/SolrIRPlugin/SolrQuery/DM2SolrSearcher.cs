using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace SolrIRPlugin.SolrQuery
{
    /// <summary>
    /// Sends requests to Solr.
    /// </summary>
    public class DM2SolrSearcher
    {
        /// <summary>
        /// POSTs the form-encoded query to the handler URL; the response's stream is Solr's reply.
        /// </summary>
        public static WebResponse GetResultStreamFromPost(string url, string query, int timeoutInMS)
        {
            return Post(url, query, "application/x-www-form-urlencoded", timeoutInMS);
        }

        internal static WebResponse Post(string url, string body, string contentType, int timeoutInMS)
        {
            HttpWebRequest request = WebRequest.CreateHttp(url);
            request.Method = "POST";
            request.ContentType = contentType;
            request.Timeout = timeoutInMS > 0 ? timeoutInMS : Timeout.Infinite;
            byte[] data = Encoding.UTF8.GetBytes(body ?? string.Empty);
            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(data, 0, data.Length);
            }
            return request.GetResponse();
        }
    }
}
