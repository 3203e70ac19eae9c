// Stand-in for Apache Solr, written for this project's tests and example; own code, not recalled from Solr's.
using System.Globalization;
using System.Text.RegularExpressions;

namespace SolrStub;

/// <summary>A stored document: field name to its values, as received.</summary>
class Doc : Dictionary<string, List<string>>
{
}

/// <summary>Parses the query forms the plug-in sends into filters; compares and sorts values.</summary>
class Query
{
    static readonly Regex LocalRe = new Regex(@"\G\{!([^}]*)\}"), ParamRe = new Regex(@"([\w.]+)=(?:'([^']*)'|""([^""]*)""|(\S*))|(\S+)");
    static readonly Regex PhraseRe = new Regex(@"\G""((?:[^""\\]|\\.)*)""", RegexOptions.Singleline);
    static readonly Regex RangeRe = new Regex(@"\G([\[{])\s*(.*?)\s+TO\s+(.*?)\s*([\]}])");

    readonly string s, df, op;
    int p;

    Query(string text, string df, string op)
    {
        s = text.Trim();
        this.df = df;
        this.op = op;
    }

    /// <summary>Parses q or an fq, a clause without a field searching df, joined by q.op;
    /// a collapse filter comes back in <paramref name="collapse"/> instead.</summary>
    public static Func<Doc, bool> Parse(string q, out Func<List<Doc>, List<Doc>> collapse, string df, string op)
    {
        collapse = null;
        var at = new Query(q, df, op);
        if (!at.s.StartsWith("{!"))
            return at.Clauses(false);
        var lp = at.LocalParams();
        string type = lp.GetValueOrDefault("type");
        if (type != "collapse")
            return at.Local(lp, at.s[at.p..], out collapse);
        collapse = Collapse(lp);
        return d => true;
    }

    /// <summary>
    /// A field that a doc lacks simply fails to match in this stub, even one not in the schema,
    /// unlike Solr, whose standard parser rejects an undefined field with an error.
    /// </summary>
    static Func<Doc, bool> Has(string field, Func<string, bool> match) => d => d.TryGetValue(field, out var l) && l.Any(match);

    Func<Doc, bool> Local(Dictionary<string, string> lp, string v, out Func<List<Doc>, List<Doc>> collapse)
    {
        collapse = null;
        switch (lp.GetValueOrDefault("type"))
        {
            case "terms":
                var vals = v.Split(',');
                return Has(Need(lp, "f"), x => vals.Any(y => Equal(x, y)));
            case "geofilt":
                var pt = (Need(lp, "pt") + ",").Split(',');
                double la = Num(pt[0]), lo = Num(pt[1]), km = Num(Need(lp, "d"));
                return Has(Need(lp, "sfield"), x =>
                {
                    var c = (x + ",").Split(',');
                    return Km(la, lo, Num(c[0]), Num(c[1])) <= km;
                });
            default:
                // Any other local-param type, such as edismax or func, is parsed here as a
                // standard query in this stub, unlike Solr, which runs the named parser and
                // rejects an unknown one.
                return Parse(v, out collapse, lp.GetValueOrDefault("df") ?? df, lp.GetValueOrDefault("q.op") ?? op);
        }
    }

    static Func<List<Doc>, List<Doc>> Collapse(Dictionary<string, string> lp)
    {
        string f = Need(lp, "field"), policy = lp.GetValueOrDefault("nullPolicy") ?? "ignore";
        var sort = ParseSort(lp.GetValueOrDefault("sort"));
        if (policy is not ("ignore" or "expand" or "collapse"))
            throw new SolrError(400, "Invalid nullPolicy: " + policy);
        return list =>
        {
            var seen = new HashSet<string>();
            var keep = new HashSet<Doc>();
            // Without a sort, the first doc of each field value in list order is kept in this
            // stub, unlike Solr, which keeps the highest-scoring doc of each group.
            foreach (var d in sort == null ? list : Sort(list, sort))
            {
                if (d.TryGetValue(f, out var l) ? seen.Add(l[0]) : policy == "expand" || policy == "collapse" && keep.All(k => k.ContainsKey(f)))
                    keep.Add(d);
            }
            return list.Where(keep.Contains).ToList();
        };
    }

    /// <summary>A clause list, Lucene style: AND makes both sides required, OR both optional, else q.op (default OR) rules.</summary>
    Func<Doc, bool> Clauses(bool inner)
    {
        var list = new List<(int Occur, Func<Doc, bool> F)>(); // Occur: 0 should, 1 must, 2 must not
        bool conjAnd = false, conjOr = false;
        while (true)
        {
            Ws();
            if (p >= s.Length || s[p] == ')')
            {
                if (inner ? p >= s.Length : p < s.Length)
                    throw Err(inner ? "missing ')'" : "unexpected ')'");
                break;
            }
            if (Word("AND"))
            {
                conjAnd = true;
                continue;
            }
            if (Word("OR"))
            {
                if (op == "AND" && list.Count > 0 && list[^1].Occur == 1)
                    list[^1] = (0, list[^1].F);
                conjOr = true;
                continue;
            }
            int mod = 0;
            if (s[p] == '+' || s[p] == '-')
                mod = s[p++] == '+' ? 1 : 2;
            else if (Word("NOT"))
                mod = 2;
            var f = Primary();
            if (conjAnd && list.Count > 0 && list[^1].Occur == 0)
                list[^1] = (1, list[^1].F);
            list.Add((mod == 2 ? 2 : mod == 1 || conjAnd || op == "AND" && !conjOr ? 1 : 0, f));
            conjAnd = conjOr = false;
        }
        return d =>
        {
            bool must = false, should = false, hit = false;
            foreach (var (occur, f) in list)
            {
                bool r = f(d);
                if (occur == 1 && !r || occur == 2 && r)
                    return false;
                must |= occur == 1;
                should |= occur == 0;
                hit |= occur == 0 && r;
            }
            return must || !should || hit;
        };
    }

    Func<Doc, bool> Primary()
    {
        Ws();
        if (p < s.Length && s[p] == '(')
        {
            p++;
            var g = Clauses(true);
            p++;
            return g;
        }
        if (string.CompareOrdinal(s, p, "{!", 0, 2) == 0)
            return Local(LocalParams(), Raw(), out _);
        int st = p;
        while (p < s.Length && !char.IsWhiteSpace(s[p]) && s[p] != '(' && s[p] != ')' && s[p] != ':')
            p++;
        string field = s[st..p];
        if (field == "" || p >= s.Length || s[p++] != ':')
        {
            field = df ?? throw Err("no field name specified in query and no default specified via 'df' param");
            p = st;
        }
        Match m;
        if ((m = PhraseRe.Match(s, p)).Success)
        {
            p += m.Length;
            return Has(field, Matches(field, Unescape(m.Groups[1].Value)));
        }
        if ((m = RangeRe.Match(s, p)).Success)
        {
            p += m.Length;
            string lo = Unescape(m.Groups[2].Value.Trim('"')), hi = Unescape(m.Groups[3].Value.Trim('"'));
            bool loIn = m.Groups[1].Value == "[", hiIn = m.Groups[4].Value == "]";
            return Has(field, x => InRange(x, lo, hi, loIn, hiIn));
        }
        string raw = Raw();
        if (raw == "" || "\"[{".Contains(raw[0]))
            throw Err("bad value for " + field);
        // Only a lone * acts as a wildcard; a value such as ab* or a?c is matched literally in
        // this stub, unlike Solr, which runs a prefix or wildcard query.
        if (raw == "*")
            return field == "*" ? d => true : d => d.ContainsKey(field);
        return Has(field, Matches(field, Unescape(raw)));
    }

    /// <summary>A text_general value matches by its words in a row, lower-cased and split at what is not a letter or digit; other types as one value.</summary>
    static Func<string, bool> Matches(string field, string v)
    {
        if (SolrStubServer.Fields.GetValueOrDefault(field).Type != "text_general")
            return x => Equal(x, v);
        string want = Words(v);
        return x => want.Length > 2 && Words(x).Contains(want);
    }

    static string Words(string v) => " " + string.Join(" ", Regex.Matches(v.ToLowerInvariant(), @"[\p{L}\p{N}]+")) + " ";

    /// <summary>Reads a bare value up to white space or a parenthesis, keeping escapes.</summary>
    string Raw()
    {
        int st = p;
        while (p < s.Length && !char.IsWhiteSpace(s[p]) && s[p] != '(' && s[p] != ')')
            p += s[p] == '\\' ? 2 : 1;
        p = Math.Min(p, s.Length);
        return s[st..p];
    }

    /// <summary>Reads {!type k=v k='v w' …}; the bare word is the type.</summary>
    Dictionary<string, string> LocalParams()
    {
        var m = LocalRe.Match(s, p);
        if (!m.Success)
            throw Err("missing '}' in local params");
        p += m.Length;
        var lp = new Dictionary<string, string>();
        foreach (Match x in ParamRe.Matches(m.Groups[1].Value))
            lp[x.Groups[5].Success ? "type" : x.Groups[1].Value] = x.Groups[5].Value + x.Groups[2].Value + x.Groups[3].Value + x.Groups[4].Value;
        return lp;
    }

    bool Word(string w)
    {
        int e = p + w.Length;
        if (string.CompareOrdinal(s, p, w, 0, w.Length) != 0 || e < s.Length && !char.IsWhiteSpace(s[e]) && s[e] != '(')
            return false;
        p = e;
        return true;
    }

    void Ws()
    {
        while (p < s.Length && char.IsWhiteSpace(s[p]))
            p++;
    }

    SolrError Err(string why) => new SolrError(400, $"org.apache.solr.search.SyntaxError: Cannot parse '{s}': {why}");

    static string Unescape(string v) => Regex.Replace(v, @"\\(.)", "$1", RegexOptions.Singleline);

    static string Need(Dictionary<string, string> lp, string k) =>
        lp.GetValueOrDefault(k) ?? throw new SolrError(400, $"Missing local param '{k}'");

    static double Num(string v) =>
        double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : throw new SolrError(400, "Not a number: " + v);

    static double Km(double la1, double lo1, double la2, double lo2)
    {
        double r = Math.PI / 180, a = Math.Sin((la2 - la1) * r / 2), b = Math.Sin((lo2 - lo1) * r / 2);
        double h = a * a + Math.Cos(la1 * r) * Math.Cos(la2 * r) * b * b;
        return 2 * 6371.0088 * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }

    static bool InRange(string v, string lo, string hi, bool loIn, bool hiIn)
    {
        if (lo.Contains(',') && hi.Contains(','))
        {
            string[] x = v.Split(','), a = lo.Split(','), b = hi.Split(',');
            return x.Length == a.Length && a.Length == b.Length
                && Enumerable.Range(0, x.Length).All(i => InRange(x[i].Trim(), a[i].Trim(), b[i].Trim(), loIn, hiIn));
        }
        int c;
        return (lo == "*" || (c = Compare(v, lo)) > 0 || c == 0 && loIn) && (hi == "*" || (c = Compare(v, hi)) < 0 || c == 0 && hiIn);
    }

    /// <summary>Compares as numbers when both parse as numbers, else as ordinal strings.</summary>
    public static int Compare(string a, string b) =>
        double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
        && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ? x.CompareTo(y) : string.CompareOrdinal(a, b);

    public static bool Equal(string a, string b) => Compare(a, b) == 0;

    /// <summary>Parses "f1 asc,f2 desc"; null when there is no sort.</summary>
    public static List<(string Field, bool Desc)> ParseSort(string sort)
    {
        if (string.IsNullOrWhiteSpace(sort))
            return null;
        var list = new List<(string, bool)>();
        foreach (var part in sort.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var w = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string dir = w.Length == 2 ? w[1].ToLowerInvariant() : "";
            if (dir != "asc" && dir != "desc")
                throw new SolrError(400, $"Can't determine a Sort Order (asc or desc) in sort spec '{part}'");
            list.Add((w[0], dir == "desc"));
        }
        return list;
    }

    /// <summary>The doc's sort values (first value of each sort field, null when missing).</summary>
    public static string[] Key(Doc d, List<(string Field, bool Desc)> sort) =>
        sort.Select(x => d.TryGetValue(x.Field, out var l) ? l[0] : null).ToArray();

    /// <summary>Compares two sort keys; missing values go last.</summary>
    public static int CompareKeys(string[] a, string[] b, List<(string Field, bool Desc)> sort)
    {
        for (int i = 0; i < sort.Count; i++)
        {
            int c = a[i] == null ? (b[i] == null ? 0 : 1) : b[i] == null ? -1 : Compare(a[i], b[i]) * (sort[i].Desc ? -1 : 1);
            if (c != 0)
                return c;
        }
        return 0;
    }

    public static List<Doc> Sort(IEnumerable<Doc> docs, List<(string Field, bool Desc)> sort) =>
        docs.OrderBy(d => Key(d, sort), Comparer<string[]>.Create((a, b) => CompareKeys(a, b, sort))).ToList();
}
