/*
 * Runs the query layer's index writes, exports and configuration reads from the command line,
 * acting as the host that would otherwise drive it. Main splits the arguments into flags, the page
 * value and words, builds one HostInfo per core URL, initializes a SolrQueryLayer with them, and
 * then picks a verb by its name and argument count. Add, set and delete build request text through
 * the layer and print the write's status. Export picks a handler, sets its fields and sort, then
 * prints the stream or its files and the hit count. Exit code 0 means the verb ran; 2 means the
 * usage text was printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DM2WebLib.Utils;
using org.apache.solr.SolrSharp.Configuration;
using org.apache.solr.SolrSharp.Configuration.Config;
using Pelvevel.InfoRetrieval;
using SolrIRPlugin;
using SolrIRPlugin.SolrQuery;

namespace PluginHost
{
    /// <summary>
    /// The host's part, as the information-retrieval service plays it: makes the plug-in's classes,
    /// initializes them with the hosts given, calls them and prints what comes back.
    /// </summary>
    public static class Program
    {
        private const string Usage = @"usage: PluginHost <core-url>[,<core-url>...] [--cloud] [--v2] <verb> ...
  add FIELD=VALUE ...                     add one document
  set ID FIELD=VALUE ...                  set fields of the document CONTENTID=ID
  delete FIELD VALUE                      delete the documents FIELD:VALUE
  export KIND FIELD VALUE FIELDS SORT [--streamed] [--page SIZE,OFFSET]
                                          KIND export|select|cursor|stream, FIELDS a,b,c, SORT 'field asc|desc'
  config                                  request handlers and highlight text of the first core";

        public static int Main(string[] args)
        {
            // The value after "--page" is not a flag, so its index is remembered to keep it out of
            // the words; without "--page" the page is size 10, offset 0.
            int pageIndex = Array.IndexOf(args, "--page");
            string page = pageIndex >= 0 && pageIndex + 1 < args.Length ? args[pageIndex + 1] : "10,0";
            var flags = args.Where(a => a.StartsWith("--")).ToList();
            // Words are the core URLs, then the verb, then its arguments; for example "urlA,urlB
            // --cloud delete TYPE x" gives rest ["TYPE", "x"].
            var words = args.Where((a, i) => !a.StartsWith("--") && (pageIndex < 0 || i != pageIndex + 1)).ToList();
            if (words.Count < 2)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            // Every core gets the same cloud and v2 flags.
            var hosts = words[0].Split(',').Select(u => new HostInfo() { url = u, isCloudMode = flags.Contains("--cloud"), isV2Schema = flags.Contains("--v2") }).ToList();
            var layer = new SolrQueryLayer();
            layer.Initialize(hosts);
            var rest = words.Skip(2).ToList();
            // The case key joins the verb and its argument count, e.g. "export/5"; add and set
            // take any count, so they match by prefix with guards, and an unmatched key prints the
            // usage.
            switch (words[1] + "/" + rest.Count)
            {
                // Each argument must hold '='; Name and Value split at the first '=', so
                // "title=a=b" sets title to "a=b".
                case var verb when verb.StartsWith("add/") && rest.Count > 0 && rest.All(f => f.Contains('=')):
                    Print(layer.InsertDocuments(layer.BuildFinalUpdateQuery(rest.Select(f => layer.BuildUpdateQuery(Name(f), Value(f))).ToList()), null));
                    return 0;
                // The first argument of set is the document ID, and each one after it must be
                // FIELD=VALUE.
                case var verb when verb.StartsWith("set/") && rest.Count > 1 && rest.Skip(1).All(f => f.Contains('=')):
                    // The CONTENTID field goes first as a plain field; each other field becomes an
                    // atomic "set" operation.
                    var fields = new List<string>() { layer.BuildUpdateQuery("CONTENTID", rest[0]) };
                    fields.AddRange(rest.Skip(1).Select(f => layer.BuildAtomicUpdateQuery(Name(f), Value(f), null, OperationType.Set)));
                    Print(layer.UpdateDocuments(layer.BuildFinalAtomicUpdateQuery(new List<string>() { layer.BuildUpdateQuery(fields) }), null));
                    return 0;
                case "delete/2":
                    Print(layer.DeleteDocuments(layer.BuildQuery(rest[0], rest[1]), null));
                    return 0;
                case "export/5":
                    return Export(layer, hosts, rest, flags.Contains("--streamed"), page.Split(','));
                case "config/0":
                    // Reads the configuration through its own SolrSearcher for the first core
                    // only, copying that core's flags.
                    var config = new SolrConfig(new SolrSearcher(hosts[0].url) { IsCloudMode = hosts[0].isCloudMode, IsV2Schema = hosts[0].isV2Schema });
                    // With no request handlers the list prints empty instead of failing.
                    Console.WriteLine("request handlers: " + string.Join(", ", config.CustomConfigInfo.requestHandlers?.Keys ?? Enumerable.Empty<string>()));
                    Console.WriteLine($"highlight: {config.HighlightText?.Item1} {config.HighlightText?.Item2}");
                    return 0;
            }
            Console.Error.WriteLine(Usage);
            return 2;
        }

        /// <summary>
        /// Rest holds KIND, FIELD, VALUE, FIELDS and SORT at indexes 0 to 4; page holds size and
        /// offset.
        /// </summary>
        private static int Export(SolrQueryLayer layer, List<HostInfo> hosts, List<string> rest, bool streamed, string[] page)
        {
            // SORT must be exactly two words and the second must parse as an Order name; "date
            // desc" sorts on date.
            string[] sort = rest[4].Split(' ');
            // The "stream" kind uses the already initialized layer itself; the other kinds wrap it
            // in a new handler.
            SolrQueryLayer handler = rest[0] == "export" ? new SolrDefaultExportHandler(layer)
                : rest[0] == "select" ? new SolrSelectExportHandler(layer)
                : rest[0] == "cursor" ? new SelectCursorExportHandler(layer)
                : rest[0] == "stream" ? layer : null;
            if (handler == null || sort.Length != 2 || !Enum.TryParse(sort[1], out Order order))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            if (handler != layer)
            {
                // Only a new handler needs initializing, because Main already initialized the
                // layer.
                handler.Initialize(hosts);
            }
            handler.Fields = rest[3].Split(',').ToList();
            handler.SortFields = new Dictionary<string, Order>() { { sort[0], order } };
            // A fresh folder under the temp path on each run keeps the files of separate runs
            // apart.
            string dir = Path.Combine(Path.GetTempPath(), "PluginHost", Guid.NewGuid().ToString("N"));
            // A CSV report writer is passed only when there is more than one core.
            var input = new ExportResultsInput() { streamedMode = streamed, downloadPath = dir, reportWriter = hosts.Count > 1 ? new csvWriter(dir, "export") : null };
            // Only select takes page size and offset; "--page 50,100" gives size 50, offset 100,
            // other kinds get 0 and 0, and a non-numeric page makes the parse throw.
            bool paged = rest[0] == "select";
            using (var stream = (ExportStream)handler.Export(layer.BuildQuery(rest[1], rest[2]), paged ? uint.Parse(page[0]) : 0, paged ? ulong.Parse(page[1]) : 0, input))
            {
                if (streamed)
                {
                    // In streamed mode the results come through the stream itself, so the output
                    // file list is skipped below.
                    Console.Write(new StreamReader(stream).ReadToEnd());
                }
                foreach (string file in streamed ? new List<string>() : stream.OutputFiles ?? new List<string>())
                {
                    Console.WriteLine("file: " + file);
                    Console.Write(File.ReadAllText(file));
                }
                // The hit count is read after the results have been consumed and before the stream
                // is disposed.
                Console.WriteLine($"numFound: {stream.TotalHits}");
            }
            return 0;
        }

        private static string Name(string field)
        {
            // Callers check for '=' first; without it IndexOf returns -1 and Substring would
            // throw.
            return field.Substring(0, field.IndexOf('='));
        }

        private static string Value(string field)
        {
            return field.Substring(field.IndexOf('=') + 1);
        }

        private static void Print(CVSearchResp response)
        {
            Console.WriteLine(response.errorMsg == null ? $"status: {response.status}" : $"status: {response.status} error: {response.errorMsg}");
        }
    }
}
