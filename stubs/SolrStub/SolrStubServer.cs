// Stand-in for Apache Solr, written for this project's tests and example; own code, not recalled from Solr's.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolrStub;

/// <summary>An error sent back as Solr's JSON error with this HTTP status.</summary>
class SolrError : Exception
{
    public readonly int Code;

    public SolrError(int code, string msg) : base(msg)
    {
        Code = code;
    }
}

/// <summary>Request parameters in order, from the query string and a form body.</summary>
class Params : List<KeyValuePair<string, string>>
{
    public void AddQuery(string query)
    {
        foreach (var part in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int i = part.IndexOf('=');
            Add(new(WebUtility.UrlDecode(i < 0 ? part : part[..i]), i < 0 ? "" : WebUtility.UrlDecode(part[(i + 1)..])));
        }
    }

    public string Get(string key) => this.FirstOrDefault(x => x.Key == key).Value;

    public List<string> All(string key) => this.Where(x => x.Key == key).Select(x => x.Value).ToList();
}

/// <summary>A small in-memory stand-in for Apache Solr, served over HTTP on 127.0.0.1.</summary>
public class SolrStubServer : IDisposable
{
    internal static readonly Dictionary<string, (string Type, bool Multi)> Fields = XDocument.Parse(Resource("schema.xml"))
        .Descendants("field").ToDictionary(f => (string)f.Attribute("name"), f => ((string)f.Attribute("type"), (string)f.Attribute("multiValued") == "true"));

    static readonly string Df = (string)JObject.Parse(Resource("config.json"))["requestHandler"]["/select"]["defaults"]["df"];
    static readonly Regex ExprRe = new Regex(@"^search\(\s*([^,()\s]+)((?:\s*,\s*\w+\s*=\s*""(?:[^""\\]|\\.)*"")*)\s*\)$", RegexOptions.Singleline);
    static readonly Regex ArgRe = new Regex(@"(\w+)\s*=\s*""((?:[^""\\]|\\.)*)""", RegexOptions.Singleline);

    readonly HttpListener listener = new HttpListener();
    readonly Dictionary<string, List<Doc>> cores = new Dictionary<string, List<Doc>>();

    public SolrStubServer(int port)
    {
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public void Start()
    {
        listener.Start();
        Task.Run(Loop);
    }

    public void Stop()
    {
        if (listener.IsListening)
            listener.Stop();
    }

    public void Dispose()
    {
        Stop();
        listener.Close();
    }

    async Task Loop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }
            _ = Task.Run(() => Serve(ctx));
        }
    }

    static string Resource(string name)
    {
        using var r = new StreamReader(typeof(SolrStubServer).Assembly.GetManifestResourceStream("SolrStub." + name));
        return r.ReadToEnd();
    }

    void Serve(HttpListenerContext ctx)
    {
        int status = 200;
        string type = "application/json;charset=utf-8", text;
        try
        {
            var req = ctx.Request;
            string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
            string[] url = req.RawUrl.Split('?', 2);
            var p = new Params();
            if (url.Length > 1)
                p.AddQuery(url[1]);
            if ((req.ContentType ?? "").StartsWith("application/x-www-form-urlencoded"))
                p.AddQuery(body);
            var seg = url[0].Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (seg.Length < 3 || seg[0] != "solr")
                throw new SolrError(404, "Not Found: " + url[0]);
            string handler = string.Join("/", seg[2..]);
            if (handler == "admin/file")
            {
                string file = p.Get("file");
                if (file != "solrconfig.xml" && file != "schema.xml")
                    throw new SolrError(404, "Can not find: " + file);
                text = Resource(file);
                type = "text/xml;charset=utf-8";
            }
            else
            {
                JObject reply;
                lock (cores)
                    reply = Handle(WebUtility.UrlDecode(seg[1]), handler, p, body);
                text = reply.ToString(Formatting.None);
            }
        }
        catch (Exception e)
        {
            status = e is SolrError se ? se.Code : 500;
            var header = new JObject { ["status"] = status, ["QTime"] = 0 };
            text = new JObject { ["responseHeader"] = header, ["error"] = new JObject { ["msg"] = e.Message, ["code"] = status } }.ToString(Formatting.None);
        }
        try
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes);
            ctx.Response.Close();
        }
        catch (Exception)
        {
            // The client went away.
        }
    }

    /// <summary>
    /// An unknown core name creates an empty core on first use in this stub, unlike Solr, which
    /// answers 404 for a core that does not exist.
    /// </summary>
    List<Doc> Core(string name)
    {
        if (!cores.TryGetValue(name, out var docs))
            cores[name] = docs = new List<Doc>();
        return docs;
    }

    JObject Handle(string core, string handler, Params p, string body)
    {
        var ok = new JObject { ["status"] = 0 };
        switch (handler)
        {
            case "select":
                return Select(core, p);
            case "export":
                var found = Export(core, p);
                var response = new JObject { ["numFound"] = found.Count, ["docs"] = Render(found, p.Get("fl")) };
                return new JObject { ["responseHeader"] = ok, ["response"] = response };
            case "stream":
                return new JObject { ["result-set"] = new JObject { ["docs"] = Stream(p.Get("expr")) } };
            case "update":
                Update(Core(core), body);
                ok["QTime"] = 0;
                return new JObject { ["responseHeader"] = ok };
            case "config":
                // The body is ignored, so Config API commands posted here change nothing and the
                // fixed config.json always comes back in this stub, unlike Solr, which applies the
                // commands.
                return new JObject { ["responseHeader"] = ok, ["config"] = JObject.Parse(Resource("config.json")) };
            case "admin/ping":
                // Ping reports OK without running any query in this stub, unlike Solr, which runs
                // the configured ping query.
                return new JObject { ["responseHeader"] = ok, ["status"] = "OK" };
            default:
                // Handlers such as schema end here with 404 in this stub, unlike Solr, which
                // serves /schema.
                throw new SolrError(404, "Unknown handler: /" + handler);
        }
    }

    /// <summary>The docs of a core matching q and every fq, collapse filters applied last; df and q.op else the /select defaults.</summary>
    static List<Doc> Find(List<Doc> docs, Params p)
    {
        var preds = new List<Func<Doc, bool>>();
        var collapses = new List<Func<List<Doc>, List<Doc>>>();
        foreach (var q in p.All("fq").Prepend(p.Get("q") ?? "*:*"))
        {
            preds.Add(Query.Parse(q, out var c, p.Get("df") ?? Df, p.Get("q.op")));
            collapses.Add(c);
        }
        var found = docs.Where(d => preds.All(f => f(d))).ToList();
        foreach (var f in collapses.Where(x => x != null))
            found = f(found);
        return found;
    }

    JObject Select(string core, Params p)
    {
        var sort = Query.ParseSort(p.Get("sort"));
        int start = Int(p, "start", 0), rows = Int(p, "rows", 10);
        // Only the core name after /solr/ in each shard address is used, and that local core is
        // searched with the host ignored in this stub, unlike Solr, which sends the request to
        // each shard.
        var names = p.Get("shards")?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => s.Split('/').SkipWhile(x => x != "solr").Skip(1).FirstOrDefault() ?? throw new SolrError(400, "Invalid shard: " + s));
        var found = (names ?? new[] { core }).SelectMany(n => Find(Core(n), p)).ToList();
        if (sort != null)
            found = Query.Sort(found, sort);
        string mark = p.Get("cursorMark"), next = null;
        var page = found.Skip(start).Take(rows).ToList();
        if (mark != null)
        {
            if (sort == null || !sort.Any(x => x.Field == "contentid"))
                throw new SolrError(400, "Cursor functionality requires a sort containing a uniqueKey field tie breaker");
            if (start != 0)
                throw new SolrError(400, "Cursor functionality requires start=0");
            string[] after = null;
            if (mark != "*")
            {
                try
                {
                    after = JsonConvert.DeserializeObject<string[]>(Encoding.UTF8.GetString(Convert.FromBase64String(mark)),
                        new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
                }
                catch (Exception)
                {
                }
                if (after?.Length != sort.Count)
                    throw new SolrError(400, "Unable to parse 'cursorMark': " + mark);
            }
            page = found.Where(d => after == null || Query.CompareKeys(Query.Key(d, sort), after, sort) > 0).Take(rows).ToList();
            next = page.Count == 0 ? mark : Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Query.Key(page[^1], sort))));
        }
        var echo = new JObject();
        foreach (var g in p.GroupBy(x => x.Key))
            echo[g.Key] = g.Count() == 1 ? g.First().Value : new JArray(g.Select(x => x.Value));
        var header = new JObject { ["status"] = 0, ["QTime"] = 0, ["params"] = echo };
        // Facet, stats and highlighting parameters are only echoed in this stub, so no
        // facet_counts or stats appear, unlike Solr, which adds them when asked.
        var response = new JObject { ["numFound"] = found.Count, ["start"] = start, ["docs"] = Render(page, p.Get("fl")) };
        var reply = new JObject { ["responseHeader"] = header, ["response"] = response };
        if (next != null)
            reply["nextCursorMark"] = next;
        return reply;
    }

    static int Int(Params p, string key, int def)
    {
        string v = p.Get(key);
        return v == null ? def : int.TryParse(v, out int n) ? n : throw new SolrError(400, $"Invalid Number: {v}");
    }

    List<Doc> Export(string core, Params p)
    {
        string fl = p.Get("fl"), sort = p.Get("sort");
        if (string.IsNullOrWhiteSpace(fl))
            throw new SolrError(400, "export field list (fl) must be specified");
        if (string.IsNullOrWhiteSpace(sort))
            throw new SolrError(400, "export sort parameter must be specified");
        return Query.Sort(Find(Core(core), p), Query.ParseSort(sort));
    }

    /// <summary>Runs search(core,q="…",fl="…",sort="…",qt="/export") into tuples.</summary>
    JArray Stream(string expr)
    {
        try
        {
            var m = ExprRe.Match(expr?.Trim() ?? "");
            // Only a single search() call is understood in this stub; other stream functions such
            // as unique or rollup give an error tuple, unlike Solr, which runs them.
            if (!m.Success)
                throw new SolrError(400, "Invalid stream expression: " + expr);
            var args = new Params();
            foreach (Match a in ArgRe.Matches(m.Groups[2].Value))
            {
                if (a.Groups[1].Value is not ("q" or "fl" or "sort" or "qt" or "fq"))
                    throw new SolrError(400, "Unknown parameter in search expression: " + a.Groups[1].Value);
                args.Add(new(a.Groups[1].Value, Regex.Replace(a.Groups[2].Value, @"\\(.)", "$1", RegexOptions.Singleline)));
            }
            string core = m.Groups[1].Value;
            // qt is accepted but not used, so every search exports the full sorted result in this
            // stub, unlike Solr, where qt picks the handler, such as /select.
            var found = Export(core, args);
            var docs = Render(found, args.Get("fl"));
            docs.AddFirst(new JObject { ["numFound"] = found.Count });
            docs.Add(new JObject { ["EOF"] = true, ["RESPONSE_TIME"] = 0 });
            return docs;
        }
        catch (SolrError e)
        {
            return new JArray(new JObject { ["EXCEPTION"] = e.Message, ["EOF"] = true });
        }
    }

    static JArray Render(IEnumerable<Doc> docs, string fl)
    {
        var names = fl?.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        bool all = names == null || names.Length == 0 || names.Contains("*");
        var arr = new JArray();
        foreach (var d in docs)
        {
            var o = new JObject();
            foreach (var n in all ? d.Keys.ToArray() : names)
                if (d.TryGetValue(n, out var v) && !o.ContainsKey(n))
                    o[n] = Value(n, v);
            arr.Add(o);
        }
        return arr;
    }

    /// <summary>Writes a field's values as the schema types them.</summary>
    static JToken Value(string name, List<string> v)
    {
        Fields.TryGetValue(name, out var f);
        var items = v.Select(s => f.Type is "plong" or "pint" && long.TryParse(s, out long l) ? new JValue(l)
            : f.Type is "pdouble" or "pfloat" && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double x) ? new JValue(x)
            : new JValue(s)).ToList();
        return f.Multi || items.Count > 1 ? new JArray(items) : items[0];
    }

    static string Id(Doc d) => d.TryGetValue("contentid", out var v) ? v[0] : null;

    static void Update(List<Doc> docs, string body)
    {
        XElement root;
        try
        {
            root = XDocument.Parse(body).Root;
        }
        catch (System.Xml.XmlException e)
        {
            throw new SolrError(400, "Invalid XML: " + e.Message);
        }
        switch (root.Name.LocalName)
        {
            case "add":
                foreach (var x in root.Elements())
                    AddDoc(docs, x.Name == "doc" ? x : throw new SolrError(400, $"Unexpected <{x.Name}> in <add>"));
                break;
            case "delete":
                foreach (var x in root.Elements())
                {
                    var gone = x.Name == "query" ? Find(docs, new Params { new("q", x.Value) })
                        : x.Name == "id" ? docs.Where(d => Id(d) == x.Value.Trim()).ToList()
                        : throw new SolrError(400, $"Unexpected <{x.Name}> in <delete>");
                    docs.RemoveAll(gone.Contains);
                }
                break;
            case "commit":
            // Added and deleted docs are searchable at once, and commit or optimize does nothing
            // in this stub, unlike Solr, where changes show only after a commit opens a new
            // searcher.
            case "optimize":
                break;
            default:
                throw new SolrError(400, $"Unexpected <{root.Name}> command");
        }
    }

    static void AddDoc(List<Doc> docs, XElement doc)
    {
        var fields = new List<XElement>();
        XElement query = null;
        foreach (var x in doc.Elements())
        {
            if (x.Name == "field" && x.Attribute("name") != null)
                fields.Add(x);
            else if (x.Name == "query")
                query = x;
            else
                throw new SolrError(400, $"Unexpected <{x.Name}> in <doc>");
        }
        string id = fields.FirstOrDefault(f => (string)f.Attribute("name") == "contentid")?.Value;
        if (fields.All(f => f.Attribute("update") == null))
        {
            var d = new Doc();
            foreach (var f in fields.Where(f => (string)f.Attribute("null") != "true"))
            {
                string name = (string)f.Attribute("name");
                if (!d.ContainsKey(name))
                    d[name] = new List<string>();
                d[name].Add(f.Value);
            }
            if (id == null)
                throw new SolrError(400, "Document is missing mandatory uniqueKey field: contentid");
            docs.RemoveAll(o => Id(o) == id);
            docs.Add(d);
            return;
        }
        var ops = fields.Where(f => (string)f.Attribute("name") != "contentid")
            .GroupBy(f => ((string)f.Attribute("name"), (string)f.Attribute("update") ?? "set", (string)f.Attribute("match"))).ToList();
        foreach (var (_, op, match) in ops.Select(g => g.Key))
        {
            if (op is not ("set" or "add" or "remove" or "set-add" or "replace"))
                throw new SolrError(400, $"Unknown atomic update '{op}'");
            if (op == "replace" && match == null)
                throw new SolrError(400, "Atomic update 'replace' needs a match attribute");
        }
        List<Doc> targets;
        if (query != null)
            targets = Find(docs, new Params { new("q", query.Value) });
        else if (id == null)
            throw new SolrError(400, "Document is missing mandatory uniqueKey field: contentid");
        else if ((targets = docs.Where(o => Id(o) == id).ToList()).Count == 0)
        {
            targets.Add(new Doc { ["contentid"] = new List<string> { id } });
            docs.Add(targets[0]);
        }
        foreach (var g in ops)
        {
            var (name, op, match) = g.Key;
            var vals = g.Where(f => (string)f.Attribute("null") != "true" && f.Value != "").Select(f => f.Value).ToList();
            foreach (var d in targets)
            {
                var cur = d.TryGetValue(name, out var old) ? new List<string>(old) : new List<string>();
                if (op == "set")
                    cur = new List<string>(vals);
                else if (op == "add")
                    cur.AddRange(vals);
                else if (op == "remove")
                    cur.RemoveAll(x => vals.Any(y => Query.Equal(x, y)));
                else if (op == "set-add")
                    foreach (var y in vals)
                    {
                        if (!cur.Any(x => Query.Equal(x, y)))
                            cur.Add(y);
                    }
                else
                    cur = cur.SelectMany(x => Query.Equal(x, match) ? vals : new List<string> { x }).ToList();
                if (cur.Count == 0)
                    d.Remove(name);
                else
                    d[name] = cur;
            }
        }
    }
}

static class Program
{
    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 8983;
        using var server = new SolrStubServer(port);
        server.Start();
        Console.WriteLine($"Solr stand-in listening on http://127.0.0.1:{port}/solr/<core>/");
        var done = new ManualResetEventSlim();
        Console.CancelKeyPress += (s, e) =>
        {
            e.Cancel = true;
            done.Set();
        };
        done.Wait();
    }
}
