using System.Net.Http;
using System.Xml.Linq;
using System.Xml.XPath;
using Newtonsoft.Json.Linq;

namespace org.apache.solr.SolrSharp.Configuration
{
    public enum ConfigurationFile { Config, Schema }

    /// <summary>
    /// A Solr core at its URL, and its configuration.
    /// </summary>
    public class SolrSearcher
    {
        private static readonly HttpClient client = new HttpClient();

        /// <summary>URL of the core</summary>
        public string SOLR;

        public SolrSearcher(string solrUrl)
        {
            SOLR = solrUrl.TrimEnd('/');
        }

        public bool IsCloudMode { get; set; }

        public bool IsV2Schema { get; set; }

        /// <summary>
        /// The core's configuration (/config) or schema (/schema) as Solr's JSON.
        /// </summary>
        public JObject GetConfigurationJSON(ConfigurationFile configFile)
        {
            return JObject.Parse(Get(configFile == ConfigurationFile.Config ? "/config?wt=json" : "/schema?wt=json"));
        }

        /// <summary>
        /// The first value that the XPath query selects in solrconfig.xml or schema.xml, or null.
        /// </summary>
        public string GetConfigurationValue(ConfigurationFile configFile, string xpathQuery)
        {
            return GetConfigurationFile(configFile).CreateNavigator().SelectSingleNode(xpathQuery)?.Value;
        }

        internal XDocument GetConfigurationFile(ConfigurationFile configFile)
        {
            return XDocument.Parse(Get("/admin/file?file=" + (configFile == ConfigurationFile.Config ? "solrconfig.xml" : "schema.xml")));
        }

        /// <summary>
        /// True when the core answers its ping.
        /// </summary>
        internal bool Ping()
        {
            try
            {
                return (string)JObject.Parse(Get("/admin/ping?wt=json"))["status"] == "OK";
            }
            catch (HttpRequestException)
            {
                return false;
            }
        }

        private string Get(string path)
        {
            return client.GetStringAsync(SOLR + path).GetAwaiter().GetResult();
        }
    }
}
