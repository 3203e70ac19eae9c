using System.IO;

namespace SolrIRPlugin.Streaming.StreamResults
{
    /// <summary>
    /// Reader of a Solr search reply stream; closing it closes the stream.
    /// </summary>
    public class SolrSearchResponseStreamReader : StreamReader
    {
        public SolrSearchResponseStreamReader(Stream stream) : base(stream)
        {
        }
    }
}
