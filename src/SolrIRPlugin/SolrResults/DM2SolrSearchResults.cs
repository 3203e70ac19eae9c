/*
 * Sends the request once, in the constructor, and keeps Solr's reply as parsed JSON: a query with
 * a body is posted with its other parameters in the URL.
 */
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;
using SolrIRPlugin.SolrQuery;

namespace SolrIRPlugin.SolrResults
{
    /// <summary>
    /// Sends the query - its body when it has one - and reads Solr's JSON reply, an error reply included.
    /// </summary>
    public class DM2SolrSearchResults
    {
        public DM2SolrSearchResults(DM2SolrQueryBuilder query)
        {
            WebResponse response;
            try
            {
                response = query.Body != null
                    ? DM2SolrSearcher.Post(query.SOLR_SEARCH + "?" + query.QueryForGETMethod, query.Body, query.ContentType, query.TimeoutInMS)
                    : DM2SolrSearcher.GetResultStreamFromPost(query.SOLR_SEARCH, query.QueryUrl, query.TimeoutInMS);
            }
            catch (WebException e) when (e.Response != null)
            {
                response = e.Response;
            }
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                Response = JObject.Parse(reader.ReadToEnd());
            }
        }

        public JObject Response { get; private set; }
    }
}
