using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolrIRPlugin.Streaming
{
    public static class StreamConstants
    {
        /// <summary>Tuple field holding the number of duplicate groups</summary>
        public static readonly string DUPLICATE_GROUP_COUNT = "duplicateGroupCount";
    }

    /// <summary>
    /// Reads the tuples of a Solr streaming reply, {"result-set":{"docs":[...]}}, one at a time.
    /// </summary>
    public class SolrStream : IDisposable
    {
        private readonly JsonTextReader reader;
        private bool inDocs;

        public SolrStream(Stream input)
        {
            reader = new JsonTextReader(new StreamReader(input)) { DateParseHandling = DateParseHandling.None };
        }

        /// <summary>
        /// Reads the next tuple; false at the end.
        /// </summary>
        public bool ReadDoc(out JObject doc)
        {
            doc = null;
            while (!inDocs && reader.Read())
            {
                inDocs = reader.TokenType == JsonToken.PropertyName && (string)reader.Value == "docs" && reader.Read();
            }
            if (inDocs && reader.Read() && reader.TokenType == JsonToken.StartObject)
            {
                doc = JObject.Load(reader);
            }
            return doc != null;
        }

        public void Dispose()
        {
            ((IDisposable)reader).Dispose();
        }
    }
}
