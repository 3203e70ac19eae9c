/*
 * Checks SolrQueryLayer's query builders as text and then runs them against a shared four-document
 * core to show they select what they name. Covered are client-to-Solr field names (SIZEINKB to
 * szkb, MODIFIEDTIME to mtm), value quoting, AND/OR joins, range and geo queries, local-parameter
 * prefixes, and filters sent as fq. The core is created once for the class, while xUnit builds a
 * new instance, and so a new layer, for each test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelvevel.InfoRetrieval;
using Xunit;

namespace SolrIRPlugin.Tests
{
    public class QueryBuildingTests
    {
        /// <summary>
        /// Document 4 has no author, location or mtm. Collapse and range results depend on how such
        /// documents are handled.
        /// </summary>
        private static readonly string core = Solr.Core(
            "CONTENTID=1|title=alpha beta|author=ann|szkb=10|APPID=1|location=45.0,10.0|point=1,1|mtm=2024-01-10T00:00:00Z",
            "CONTENTID=2|title=gamma|author=bob|szkb=20|APPID=2|location=45.5,10.5|point=5,5|mtm=2024-02-10T00:00:00Z",
            "CONTENTID=3|title=delta|author=ann|szkb=30|APPID=3|location=50.0,20.0|point=9,9|mtm=2024-03-10T00:00:00Z",
            "CONTENTID=4|title=omega|szkb=40");

        private readonly SolrQueryLayer layer = Solr.Init(new SolrQueryLayer(), core);

        [Fact]
        public void BuiltQueryExportsTheDocumentsItNames()
        {
            // Field queries quote the value.
            string query = layer.BuildQuery("author", "ann");
            Assert.Equal("author:\"ann\"", query);
            var handler = Solr.Init(new SolrSelectExportHandler(layer), core);
            // The client name MODIFIEDTIME exports mtm values. Documents 1 and 3 are ann's.
            Assert.Equal(Solr.Csv("1,alpha beta,2024-01-10T00:00:00Z", "3,delta,2024-03-10T00:00:00Z"), Solr.Select(handler, query, "CONTENTID,title,MODIFIEDTIME", "CONTENTID asc", 2));
        }

        [Fact]
        public void OperatorsJoinThePartsAndClientNamesMapToSolrNames()
        {
            var parts = new List<string>() { layer.BuildQuery("author", "ann"), layer.BuildQuery("SIZEINKB", "30") };
            // Each part keeps its quoting, and the whole join is wrapped in one pair of
            // parentheses.
            Assert.Equal("(author:\"ann\" AND szkb:\"30\")", layer.BuildQuery(parts, QueryOperator.AND));
            Assert.Equal("3", Solr.Ids(core, layer.BuildQuery(parts, QueryOperator.AND)));
            Assert.Equal("1,3", Solr.Ids(core, layer.BuildQuery(parts, QueryOperator.OR)));
            Assert.Equal("2,3", Solr.Ids(core, layer.BuildQuery("title", new List<string>() { "gamma", "delta" }, QueryOperator.OR)));
            // No document has both titles, so AND over one single-valued field selects nothing.
            Assert.Equal("", Solr.Ids(core, layer.BuildQuery("title", new List<string>() { "gamma", "delta" }, QueryOperator.AND)));
            // A ready-made clause given with an operator and no field still selects document 2.
            Assert.Equal("2", Solr.Ids(core, layer.BuildQuery("author:bob", QueryOperator.OR)));
            // The quoted value matches the whole phrase "alpha beta".
            Assert.Equal("1", Solr.Ids(core, layer.BuildQuery("title", "alpha beta")));
            // KEYWORD values are not quoted. Each one is wrapped in parentheses and used as a
            // query clause of its own.
            Assert.Equal("((author:ann) AND (szkb:10))", layer.BuildQuery("KEYWORD", new List<string>() { "author:ann", "szkb:10" }, QueryOperator.AND));
            Assert.Equal("1", Solr.Ids(core, layer.BuildQuery("KEYWORD", new List<string>() { "author:ann", "szkb:10" }, QueryOperator.AND)));
        }

        [Fact]
        public void KeywordQuerySearchesTheDefaultTextFieldByWord()
        {
            // These documents put different text in content and body, which shows which field the
            // keyword search reads.
            string text = Solr.Core("CONTENTID=1|content=red apple|body=red car", "CONTENTID=2|content=Red car", "CONTENTID=3|content=blue boat|body=red boat");
            var keyword = Solr.Init(new SolrQueryLayer(), text);
            var handler = Solr.Init(new SolrSelectExportHandler(keyword), text);
            Func<string, uint, string> select = (query, rows) => Solr.Select(handler, query, "CONTENTID", "CONTENTID asc", rows);
            // "red" matches "red apple" and "Red car" in content, so matching ignores case.
            // Document 3 has "red" only in body and is not returned.
            Assert.Equal(Solr.Csv("1", "2"), select(keyword.BuildQuery("KEYWORD", new List<string>() { "red" }, QueryOperator.OR), 2));
            // Both words must match, and only document 2's content holds "red" and "car".
            Assert.Equal(Solr.Csv("2"), select(keyword.BuildQuery("KEYWORD", new List<string>() { "red", "car" }, QueryOperator.AND), 1));
            Assert.Equal(Solr.Csv("1", "3"), select(keyword.BuildQuery("KEYWORD", new List<string>() { "apple", "boat" }, QueryOperator.OR), 2));
            // The prefix changes the default field to body and the operator to AND. Only document
            // 1's body holds both words, since document 3's body is "red boat".
            Assert.Equal(Solr.Csv("1"), select(keyword.BuildQueryPrefix("lucene", new List<string>() { "q.op", "df" }, new List<string>() { "AND", "body" }) + "red car", 1));
        }

        [Fact]
        public void FieldKnownToNeitherProfileNorSchemaIsLeftOut()
        {
            // A field name the layer cannot map yields an empty string from both builders instead
            // of a clause.
            Assert.Equal("", layer.BuildQuery("NOSUCHFIELD", "x"));
            Assert.Equal("", layer.BuildRangeQuery("NOSUCHFIELD", "1", "2"));
            // A one-value list still gives a working clause.
            Assert.Equal("1", Solr.Ids(core, layer.BuildQuery("CONTENTID", new List<string>() { "1" }, QueryOperator.OR)));
        }

        [Fact]
        public void TermsQueryOnlyWhenSupported()
        {
            var ids = new List<string>() { "1", "3" };
            // Without the environment variable, allowTermQuery alone still produces the quoted OR
            // form.
            Assert.Equal("(APPID:\"1\" OR APPID:\"3\")", layer.BuildQuery("APPID", ids, QueryOperator.OR, allowTermQuery: true));
            // The variable is read when the query is built, so setting it here changes the next
            // call.
            Environment.SetEnvironmentVariable("IsTermQuerySupported", "true");
            try
            {
                string query = layer.BuildQuery("APPID", ids, QueryOperator.OR, allowTermQuery: true);
                // The terms form joins the raw values with commas under a {!terms} prefix for
                // APPID.
                Assert.Equal("{!terms f=APPID}1,3", query);
                Assert.Equal("1,3", Solr.Ids(core, query));
                // AND never uses the terms form.
                Assert.Equal("(APPID:\"1\" AND APPID:\"3\")", layer.BuildQuery("APPID", ids, QueryOperator.AND, allowTermQuery: true));
            }
            finally
            {
                // Cleared in finally so that later tests build queries without the terms form.
                Environment.SetEnvironmentVariable("IsTermQuerySupported", null);
            }
        }

        [Fact]
        public void ListsPast1023PartsAreSplitAndJoined()
        {
            // There are 2000 parts, contentid:2 through contentid:2001. The first group holds
            // 2..1024, which is 1023 parts. Each group is parenthesized, the groups are joined
            // with the operator, and the whole is wrapped again.
            string query = layer.BuildQuery(Enumerable.Range(2, 2000).Select(i => "contentid:" + i).ToList(), QueryOperator.OR);
            Assert.StartsWith("((contentid:2 OR contentid:3 OR", query);
            Assert.Contains("contentid:1024) OR (contentid:1025 OR", query);
            // Only contentids 2, 3 and 4 exist among the 2000 named.
            Assert.Equal("2,3,4", Solr.Ids(core, query));
        }

        [Fact]
        public void RangesTakeOpenAndExclusiveEnds()
        {
            // By default both ends are inclusive, in square brackets, so 10 and 20 are both in.
            Assert.Equal("(szkb:[10 TO 20])", layer.BuildRangeQuery("SIZEINKB", "10", "20"));
            Assert.Equal("1,2", Solr.Ids(core, layer.BuildRangeQuery("SIZEINKB", "10", "20")));
            // With both exclusive flags, curly braces drop 10 and 30 and leave only szkb 20.
            Assert.Equal("(szkb:{10 TO 30})", layer.BuildRangeQuery("SIZEINKB", "10", "30", true, true));
            Assert.Equal("2", Solr.Ids(core, layer.BuildRangeQuery("SIZEINKB", "10", "30", true, true)));
            // An empty lower end and long.MaxValue as the upper end both become *.
            Assert.Equal("(szkb:[* TO *])", layer.BuildRangeQuery("SIZEINKB", "", long.MaxValue.ToString()));
            // long.MinValue as the lower end is treated as open, so only szkb 10 falls at or below
            // 15.
            Assert.Equal("1", Solr.Ids(core, layer.BuildRangeQuery("SIZEINKB", long.MinValue.ToString(), "15")));
            // A null upper end is open, which selects the February and March dates.
            Assert.Equal("2,3", Solr.Ids(core, layer.BuildRangeQuery("MODIFIEDTIME", "2024-02-01T00:00:00Z", null)));
        }

        [Fact]
        public void LocationQueriesSelectCircleOrBox()
        {
            // The circle form uses geofilt, and the distance 100 becomes d=80.4672, that is, 100 ×
            // 0.804672. Document 2 lies about 68 km from the point, inside the circle, and
            // document 3 lies outside.
            Assert.Equal("{!geofilt sfield=location pt=45.0,10.0 d=80.4672}", layer.BuildLocationQuery("location", "45.0", "10.0", 100));
            Assert.Equal("1,2", Solr.Ids(core, layer.BuildLocationQuery("location", "45.0", "10.0", 100)));
            // The box form spans half of 4 on each side of 2,2, giving [0,0 TO 4,4], which holds
            // only point 1,1.
            Assert.Equal("point:[0,0 TO 4,4]", layer.BuildLocationQuery("point", "2", "2", 4, false));
            Assert.Equal("1", Solr.Ids(core, layer.BuildLocationQuery("point", "2", "2", 4, false)));
            // The bounds 44 to 46 and 9 to 11 enclose the locations of documents 1 and 2.
            Assert.Equal("1,2", Solr.Ids(core, layer.BuildLocationRangeQuery("location", "44", "46", "9", "11")));
            Assert.Equal("2", Solr.Ids(core, layer.BuildLocationRangeQuery("point", "4", "6", "4", "6")));
        }

        [Fact]
        public void QueryPrefixHoldsTypeAndLocalParameters()
        {
            // Local parameters are written in the order given, each as name=value after the query
            // type.
            string prefix = layer.BuildQueryPrefix("lucene", new List<string>() { "q.op", "df" }, new List<string>() { "AND", "title" });
            Assert.Equal("{!lucene q.op=AND df=title}", prefix);
            // df=title does not affect a clause that names its own field, so author:ann still
            // selects 1 and 3.
            Assert.Equal("1,3", Solr.Ids(core, prefix + "author:ann"));
            // An empty type is left out, and a value containing a space is put in single quotes.
            Assert.Equal("{!df='a b'}", layer.BuildQueryPrefix("", new List<string>() { "df" }, new List<string>() { "a b" }));
        }

        [Fact]
        public void FiltersReachTheNextRequestAsFq()
        {
            // SentSelect exposes the fq values from the request the handler actually sent.
            var handler = Solr.Init(new SentSelect(layer), core);
            handler.BuildQueryFilter(handler.BuildQuery("author", "ann"));
            handler.BuildPostQueryFilter("SIZEINKB", new List<string>() { "10", "20" }, QueryOperator.OR);
            Assert.Equal(Solr.Csv("1"), Solr.Select(handler, "*:*", "CONTENTID", "CONTENTID asc", 1));
            // With caching off by default, a plain filter gets {!cache=false}, and a post filter
            // gets {!cvpostfilter cache=false} before the joined clause.
            Assert.Equal(new List<string>() { "{!cache=false}author:\"ann\"", "{!cvpostfilter cache=false}(szkb:\"10\" OR szkb:\"20\")" }, handler.Sent("fq"));

            handler = Solr.Init(new SentSelect(layer), core);
            // With CacheSolrFilters on, the cache=false parameter is no longer added.
            handler.CacheSolrFilters = true;
            handler.BuildQueryFilter(handler.BuildRangeQuery("SIZEINKB", "20", null));
            handler.BuildQueryFilter("author:ann", "{!cvpostfilter}");
            // An explicit prefix is kept as given, and a post filter given as plain text gets
            // {!cvpostfilter} in front.
            handler.BuildPostQueryFilter("title:delta");
            Assert.Equal(Solr.Csv("3"), Solr.Select(handler, "*:*", "CONTENTID", "CONTENTID asc", 1));
            Assert.Equal(new List<string>() { "(szkb:[20 TO *])", "{!cvpostfilter}author:ann", "{!cvpostfilter}title:delta" }, handler.Sent("fq"));
        }

        [Fact]
        public void CollapseFilterKeepsOneDocumentPerValue()
        {
            var handler = Solr.Init(new SolrSelectExportHandler(layer), core);
            // The sort's client name is mapped and quoted, and the null policy is written in lower
            // case. Ann's documents 1 and 3 collapse to 3, which has the larger szkb. Document 4
            // has no author and is dropped under Ignore.
            Assert.Equal("{!collapse field=author sort='szkb desc' nullPolicy=ignore}", handler.BuildCollapseQueryFilter("author", "SIZEINKB desc", NullPolicy.Ignore));
            Assert.Equal(Solr.Csv("2", "3"), Solr.Select(handler, "*:*", "CONTENTID", "CONTENTID asc", 2));

            handler = Solr.Init(new SolrSelectExportHandler(layer), core);
            // Spaces after commas in the sort are removed. Ascending size keeps document 1 for
            // ann, and Expand keeps the author-less document 4.
            Assert.Equal("{!collapse field=author sort='szkb asc,title desc' nullPolicy=expand}", handler.BuildCollapseQueryFilter("author", "SIZEINKB asc, title desc", NullPolicy.Expand));
            Assert.Equal(Solr.Csv("1", "2", "4"), Solr.Select(handler, "*:*", "CONTENTID", "CONTENTID asc", 3));
            // An empty sort and NullPolicy.None leave both parameters out.
            Assert.Equal("{!collapse field=author}", handler.BuildCollapseQueryFilter("author", "", NullPolicy.None));
        }
    }
}
