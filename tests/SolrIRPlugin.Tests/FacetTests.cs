/*
 * Checks how SolrQueryLayer turns FacetInfo and StatsInfo into Solr's json.facet parameter.
 * FacetLayer exposes the built JSON by running SetFacetQuery and SetStatsQuery on a fresh query
 * builder, while one test goes through an export handler and reads what it sent. Facets are keyed
 * Facet1, Facet2 and onward. Field names such as SIZEINKB and MODIFIEDTIME come out as szkb and
 * mtm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using databrowseMsg;
using Newtonsoft.Json.Linq;
using SolrIRPlugin.SolrQuery;
using Xunit;

namespace SolrIRPlugin.Tests
{
    public class FacetTests
    {
        private static readonly string core = Solr.Core("CONTENTID=1|szkb=10|author=ann", "CONTENTID=2|szkb=20|author=bob");

        /// <summary>
        /// Query layer with the statistics switches set, giving the json.facet it would send.
        /// </summary>
        private class FacetLayer : SolrQueryLayer
        {
            public FacetLayer(bool overallStats = false, bool duplicateFilesStats = false)
            {
                // The switches are set in the constructor, so they are already in place when
                // Solr.Init sets up the layer and facets are added.
                enableOverallStats = overallStats;
                enableDuplicateFilesStats = duplicateFilesStats;
                EnableFacetQuery = true;
            }

            public JObject JsonFacet()
            {
                var queryBuilder = new DM2SolrQueryBuilder(solrSearcher);
                // Facets are built before stats, which the expected key numbering follows; exactly
                // one json.facet parameter must be in the URL.
                SetFacetQuery(queryBuilder);
                SetStatsQuery(queryBuilder);
                return JObject.Parse(Solr.Parameter(queryBuilder.QueryUrl, "json.facet").Single());
            }
        }

        [Fact]
        public void FacetsAndStatsGoWithTheExportRequest()
        {
            var handler = Solr.Init(new SentSelect(Solr.Init(new SolrQueryLayer(), core)), core);
            handler.AddJSONStats(new StatsInfo() { statsField = "SIZEINKB", responseFields = new List<string>() { "sum", "max" }, statsGroup = new List<StatsGroup>() { new StatsGroup() { groupName = "author", count = 10 } } });
            handler.AddJSONFacet(new FacetInfo() { name = "SIZEINKB", rangeParameter = new List<RangeParameter>() { new RangeParameter() { start = 0, end = 15 } } });
            Assert.Equal(Solr.Csv("1", "2"), Solr.Select(handler, "*:*", "CONTENTID", "CONTENTID asc", 2));
            // The stats group becomes a terms facet with its stat functions keyed function_field,
            // and a zero minCount goes out as mincount 1; the range facet becomes a query facet.
            Assert.True(JToken.DeepEquals(JObject.Parse(@"{
                'Facet1': { 'type': 'terms', 'field': 'author', 'limit': 10, 'offset': 0, 'mincount': 1, 'facet': { 'sum_szkb': 'sum(szkb)', 'max_szkb': 'max(szkb)' } },
                'Facet2': { 'type': 'query', 'q': '(szkb:[0 TO 15])' } }"), JObject.Parse(handler.Sent("json.facet").Single())));
        }

        [Fact]
        public void FacetParametersBecomeTermAndQueryFacets()
        {
            var layer = Solr.Init(new FacetLayer(), core);
            layer.AddJSONFacet(new FacetInfo() { name = "author", count = 3, offset = 1, advOptions = new FacetInfoAdvOptions() { subFacets = new List<FacetInfo>() { new FacetInfo() { name = "SIZEINKB", count = 2 } } } });
            layer.AddJSONFacet(new FacetInfo() { name = "MODIFIEDTIME", dateParameter = new List<DateParameter>() { new DateParameter() { startUnixDate = 1704067200, endUnixDate = 1706745600 } } });
            layer.AddJSONFacet(new FacetInfo() { name = "author", stringParameter = new List<StringParameter>() { new StringParameter() { name = "\"ann\"" } } });
            var json = layer.JsonFacet();
            // Unix seconds are written as UTC timestamps on the mtm field. The date and string
            // facets take Facet1 and Facet2, while the nested size facet is Facet3 and its parent
            // is Facet4.
            Assert.Equal("(mtm:[2024-01-01T00:00:00Z TO 2024-02-01T00:00:00Z])", (string)json["Facet1"]["q"]);
            // A facet's string parameter name is used verbatim, quotes included.
            Assert.Equal("author:\"ann\"", (string)json["Facet2"]["q"]);
            // count and offset become limit and offset, and sub-facets sit under the parent's
            // facet key.
            Assert.True(JToken.DeepEquals(JObject.Parse(@"{ 'type': 'terms', 'field': 'author', 'limit': 3, 'offset': 1, 'mincount': 1,
                'facet': { 'Facet3': { 'type': 'terms', 'field': 'szkb', 'limit': 2, 'offset': 0, 'mincount': 1 } } }"), json["Facet4"]));
        }

        [Fact]
        public void StatsParametersBecomeQueryFacetsWithStatFunctions()
        {
            var layer = Solr.Init(new FacetLayer(), core);
            var stats = new StatsInfo()
            {
                statsField = "SIZEINKB",
                dateParameter = new List<DateParameter>() { new DateParameter() { displayName = "MODIFIEDTIME", startUnixDate = 1704067200, endUnixDate = 1706745600 } },
                rangeParameter = new List<RangeParameter>() { new RangeParameter() { displayName = "SIZEINKB", start = 0, end = 15 } },
                stringParameter = new List<StringParameter>() { new StringParameter() { displayName = "author", name = "ann" } },
                statsGroup = new List<StatsGroup>() { new StatsGroup() { groupName = "author", count = 5, minCount = 2, sortField = "count", sortStyle = "desc" } }
            };
            layer.AddJSONStats(stats);
            var json = layer.JsonFacet();
            // The input is filled in: (1706745600 - 1704067200) / 86400 = 31 days.
            Assert.Equal(31, stats.dateParameter[0].gapInDays);
            // Each parameter is a query facet with the group nested under it, so the parameters
            // land on odd keys; the stats path adds quotes around the unquoted name ann.
            Assert.Equal(new[] { "(mtm:[2024-01-01T00:00:00Z TO 2024-02-01T00:00:00Z])", "(szkb:[0 TO 15])", "author:\"ann\"" }, new[] { "Facet1", "Facet3", "Facet5" }.Select(f => (string)json[f]["q"]));
            // Without responseFields, sum, avg, min and max are all requested, in that order.
            Assert.Equal(new[] { "sum(szkb)", "avg(szkb)", "min(szkb)", "max(szkb)" }, json["Facet1"]["facet"].Values().Take(4).Select(v => (string)v));
            // sortField and sortStyle join into sort, and minCount 2 is kept as mincount.
            var group = JObject.Parse(@"{ 'type': 'terms', 'field': 'author', 'limit': 5, 'offset': 0, 'mincount': 2, 'sort': 'count desc',
                'facet': { 'sum_szkb': 'sum(szkb)', 'avg_szkb': 'avg(szkb)', 'min_szkb': 'min(szkb)', 'max_szkb': 'max(szkb)' } }");
            Assert.True(JToken.DeepEquals(group, json["Facet3"]["facet"]["Facet4"]));
            // The same group also stands alone as the last facet, Facet7.
            Assert.True(JToken.DeepEquals(group, json["Facet7"]));
        }

        [Fact]
        public void DuplicateFileStatsUseAllBucketsAndOverallStatsAreAdded()
        {
            var layer = Solr.Init(new FacetLayer(duplicateFilesStats: true), core);
            var stats = new StatsInfo() { statsField = "SIZEINKB", responseFields = new List<string>() { "sum" }, statsGroup = new List<StatsGroup>() { new StatsGroup() { groupName = "author", count = 5 } } };
            layer.AddJSONStats(stats);
            // Duplicate-file stats turn on allBuckets and append a second group to the caller's
            // statsGroup list.
            Assert.True((bool)layer.JsonFacet()["Facet1"]["allBuckets"]);
            Assert.Equal(2, stats.statsGroup.Count);

            layer = Solr.Init(new FacetLayer(overallStats: true), core);
            layer.AddJSONStats(new StatsInfo() { statsField = "SIZEINKB" });
            var json = layer.JsonFacet();
            // Overall stats with no groups put the four functions at the top level, keyed
            // function_field.
            Assert.Equal(new[] { "sum(szkb)", "avg(szkb)", "min(szkb)", "max(szkb)" }, new[] { "sum", "avg", "min", "max" }.Select(f => (string)json[f + "_szkb"]));
        }

        [Fact]
        public void DefaultFacetsComeFromTheSettingLessSuppressedOnes()
        {
            Environment.SetEnvironmentVariable("FacetsFromRegistry", "MODIFIEDTIME, SIZEINKB, author, title");
            try
            {
                var layer = new FacetLayer() { EnableDefaultFacets = true };
                // title is listed in SupressFacets, so only MODIFIEDTIME, SIZEINKB and author from
                // the setting should yield facets.
                layer.ExtendedSearchParameters["SupressFacets"] = new List<string>() { "title" };
                Solr.Init(layer, core);
                var facets = layer.JsonFacet().Properties().Select(p => p.Value).ToList();
                // The date default gives five query facets on mtm, and the size default gives four
                // range buckets, the last one open-ended; the ?. guard skips terms facets, which
                // have no q.
                Assert.Equal(5, facets.Count(f => ((string)f["q"])?.StartsWith("(mtm:[") == true));
                Assert.Equal(new[] { "(szkb:[0 TO 1048576])", "(szkb:[1048576 TO 5242880])", "(szkb:[5242880 TO 10485760])", "(szkb:[10485760 TO *])" },
                    facets.Select(f => (string)f["q"]).Where(q => q?.StartsWith("(szkb") == true));
                Assert.Equal(new[] { "author" }, facets.Where(f => (string)f["type"] == "terms").Select(f => (string)f["field"]));
                // 5 date + 4 size + 1 author terms facet = 10, so nothing else is added.
                Assert.Equal(10, facets.Count);
            }
            finally
            {
                Environment.SetEnvironmentVariable("FacetsFromRegistry", null);
            }
        }
    }
}
