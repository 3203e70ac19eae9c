using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Pelvevel.InfoRetrieval;
using SolrIRPlugin.SolrQuery;
using SolrStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolrIRPlugin.Tests
{
    /// <summary>
    /// The Solr stand-in, started once on a free loopback port; each test uses cores of its own.
    /// </summary>
    public static class Solr
    {
        private static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Unsynchronised counter giving each test a unique core; this relies on the assembly-wide
        /// ban on parallel tests.
        /// </summary>
        private static int cores;
        private static readonly Lazy<string> baseUrl = new Lazy<string>(() =>
        {
            // Port 0 lets the OS pick a free port. The listener is stopped so the stub can bind
            // that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            new SolrStubServer(port).Start();
            return $"http://127.0.0.1:{port}/solr/";
        });

        public static string Url(string core)
        {
            return baseUrl.Value + core;
        }

        /// <summary>
        /// A new core holding the documents, each "FIELD=value|FIELD=value", added through the layer's insert path.
        /// </summary>
        public static string Core(params string[] docs)
        {
            // Pre-increment, so the first core is "core1".
            string core = "core" + ++cores;
            var layer = Init(new SolrQueryLayer(), core);
            if (docs.Length > 0)
            {
                // A field is split at its first '=' only, so values may contain '=' but not '|'.
                // Field names pass through the layer, so client names such as CONTENTID are
                // mapped.
                string adds = string.Concat(docs.Select(d => layer.BuildUpdateQuery(d.Split('|').Select(f => layer.BuildUpdateQuery(f.Split('=')[0], f.Substring(f.IndexOf('=') + 1))).ToList())));
                Assert.Equal(0, layer.InsertDocuments(layer.BuildFinalUpdateQuery(adds), null).status);
            }
            return core;
        }

        public static T Init<T>(T layer, params string[] cores) where T : SolrQueryLayer
        {
            // Each core becomes its own host, which is how the tests span several hosts.
            Assert.True(layer.Initialize(cores.Select(c => new HostInfo() { url = Url(c) }).ToList()));
            return layer;
        }

        /// <summary>
        /// The contentids that q and the filters select, in contentid order.
        /// </summary>
        public static string Ids(string core, string q, params string[] fq)
        {
            // 10000 rows caps the result; no match returns an empty string.
            var form = new List<KeyValuePair<string, string>>() { new("q", q), new("fl", "contentid"), new("sort", "contentid asc"), new("rows", "10000") };
            form.AddRange(fq.Select(f => new KeyValuePair<string, string>("fq", f)));
            var reply = client.PostAsync(Url(core) + "/select", new FormUrlEncodedContent(form)).Result;
            var json = JObject.Parse(reply.Content.ReadAsStringAsync().Result);
            // The body is parsed first so a failed request shows Solr's reply in the assertion
            // message.
            Assert.True(reply.IsSuccessStatusCode, json.ToString());
            return string.Join(",", json["response"]["docs"].Select(d => (string)d["contentid"]));
        }

        /// <summary>
        /// Sets the export's fields ("A,B") and sort ("A asc").
        /// </summary>
        public static T Fields<T>(T layer, string fields, string sort) where T : SolrQueryLayer
        {
            layer.Fields = fields.Split(',').ToList();
            // The sort must be "FIELD order" with one space, and the order word must match an
            // Order member exactly.
            layer.SortFields = new Dictionary<string, Order>() { { sort.Split(' ')[0], Enum.Parse<Order>(sort.Split(' ')[1]) } };
            return layer;
        }

        /// <summary>
        /// Export input writing to a new folder.
        /// </summary>
        public static ExportResultsInput Input(bool streamed = false)
        {
            // A GUID folder per call keeps exports from different tests apart.
            string dir = Path.Combine(Path.GetTempPath(), "SolrIRPlugin.Tests", Guid.NewGuid().ToString("N"));
            return new ExportResultsInput() { streamedMode = streamed, downloadPath = dir, reportWriter = new DM2WebLib.Utils.csvWriter(dir, "export") };
        }

        /// <summary>
        /// Exports a full page of q's matches through the select handler, with the handler's own filters, as CSV text.
        /// </summary>
        public static string Select(SolrSelectExportHandler handler, string q, string fields, string sort, uint rows, ulong start = 0)
        {
            using (var stream = (ExportStream)Fields(handler, fields, sort).Export(q, rows, start, Input()))
            {
                return Read(stream);
            }
        }

        /// <summary>
        /// The CSV of the files the export wrote.
        /// </summary>
        public static string Read(ExportStream stream)
        {
            // Files are concatenated in the order the stream lists them.
            return string.Concat(stream.OutputFiles.Select(File.ReadAllText));
        }

        /// <summary>
        /// The values of the parameter in the form-encoded request.
        /// </summary>
        public static List<string> Parameter(string request, string name)
        {
            // Uri.UnescapeDataString does not turn '+' into a space.
            return request.Split('&').Where(p => p.StartsWith(name + "=")).Select(p => Uri.UnescapeDataString(p.Substring(name.Length + 1))).ToList();
        }

        public static string Csv(params string[] lines)
        {
            // Every line ends in Environment.NewLine, matching what the export writes.
            return string.Concat(lines.Select(l => l + Environment.NewLine));
        }
    }

    /// <summary>
    /// Select export handler that shows the request it sent.
    /// </summary>
    public class SentSelect : SolrSelectExportHandler
    {
        public SentSelect(SolrQueryLayer baseQueryLayer) : base(baseQueryLayer)
        {
        }

        public List<string> Sent(string name)
        {
            // QueryUrl holds the request most recently built by this handler.
            return Solr.Parameter(queryBuilder.QueryUrl, name);
        }
    }
}
