/*
 * Exercises SolrConfig against a test core, reached through a SolrSearcher whose IsCloudMode and
 * IsV2Schema flags choose where configuration is read from. The tests check the handlers,
 * highlight tags and custom component info read in each mode, and the failure on an unreachable
 * core. They also check the Config API JSON that BuildComponentRequest and BuildPropertyRequest
 * produce for add, update and delete. Each test builds its own config through the Config helper,
 * so the tests share no state.
 */
using System;
using System.Collections.Generic;
using CVInfoRetrievalService.DataContract;
using Newtonsoft.Json.Linq;
using org.apache.solr.SolrSharp.Configuration;
using org.apache.solr.SolrSharp.Configuration.Config;
using Pelvevel.InfoRetrieval;
using Xunit;

namespace SolrIRPlugin.Tests
{
    public class ConfigTests
    {
        private static SolrConfig Config(bool cloud, bool v2, string url = null)
        {
            // With no url the searcher points at a test core; the object initializer sets both
            // flags before SolrConfig receives the searcher.
            return new SolrConfig(new SolrSearcher(url ?? Solr.Url(Solr.Core())) { IsCloudMode = cloud, IsV2Schema = v2 });
        }

        [Fact]
        public void ReadsTheCoreConfiguration()
        {
            var config = Config(true, false);
            // Assert.Equal on sequences compares in order, so the handler keys must appear exactly
            // in this order.
            Assert.Equal(new[] { "/select", "/export", "/update", "/stream" }, config.RequestHandlers.Keys);
            Assert.Equal("solr.SearchHandler", config.RequestHandlers["/select"].ClassName);
            // HighlightText is the pair of tags put around highlighted terms.
            Assert.Equal(Tuple.Create("<em>", "</em>"), config.HighlightText);
            var info = config.CustomConfigInfo;
            Assert.Equal(new[] { "updateDefaults" }, info.initParams.Keys);
            Assert.Equal(new[] { "uuid" }, info.updateProcessor.Keys);
            Assert.Equal(new[] { "highlight", "terms" }, info.searchComponents.Keys);
            Assert.Equal(new[] { "explain" }, info.transformer.Keys);
            Assert.Equal(new[] { "cvpostfilter" }, info.queryParser.Keys);
        }

        [Theory]
        [InlineData(true, false, true, 4)]
        [InlineData(false, true, false, 4)]
        [InlineData(false, false, false, 0)]
        public void EachModeReadsItsSource(bool cloud, bool v2, bool handlersShown, int handlersRead)
        {
            var config = Config(cloud, v2);
            // Cloud mode fills RequestHandlers and InitParams. V2 schema alone leaves them null
            // yet still reads four handlers into CustomConfigInfo, and neither flag reads none.
            // Highlight tags are read in all three rows.
            Assert.Equal(handlersShown, config.RequestHandlers != null);
            Assert.Equal(handlersShown, config.InitParams != null);
            Assert.Equal(handlersRead, config.CustomConfigInfo.requestHandlers.Count);
            Assert.Equal(Tuple.Create("<em>", "</em>"), config.HighlightText);
        }

        [Fact]
        public void UnreadableCoreThrowsNamingItsHost()
        {
            // In cloud mode an unreachable core fails construction with an exception naming the
            // host; outside cloud mode the same URL constructs and only leaves HighlightText null.
            Assert.Contains("127.0.0.9", Assert.Throws<SolrSchemaIncorrectException>(() => Config(true, false, "http://127.0.0.9:1/solr/none")).Message);
            Assert.Null(Config(false, false, "http://127.0.0.9:1/solr/none").HighlightText);
        }

        [Fact]
        public void ComponentCommandsAreConfigApiJson()
        {
            var config = Config(true, false);
            var info = config.CustomConfigInfo;
            var components = new Dictionary<ConfigComponentName, BaseComponentObject>()
            {
                { ConfigComponentName.processor, info.updateProcessor["uuid"] },
                { ConfigComponentName.requestHandler, info.requestHandlers["/select"] },
                { ConfigComponentName.initParams, info.initParams["updateDefaults"] },
                { ConfigComponentName.searchComponent, info.searchComponents["terms"] },
                { ConfigComponentName.transformer, info.transformer["explain"] },
                { ConfigComponentName.queryParser, info.queryParser["cvpostfilter"] }
            };
            // names[i] is paired with the i-th entry as the dictionary enumerates it, so this
            // array must follow the initializer's order; processor maps to updateprocessor.
            var names = new[] { "updateprocessor", "requesthandler", "initparams", "searchcomponent", "transformer", "queryparser" };
            int i = 0;
            foreach (var component in components)
            {
                string name = component.Value.name;
                var add = config.BuildComponentRequest(new ComponentRequestWrapper() { operationType = ApiOperationType.Add, configComponent = component.Key, componentInfo = component.Value });
                Assert.Equal("add-" + names[i], add.Name);
                // The add command's value is an object carrying the component's name.
                Assert.Equal(name, (string)add.Value["name"]);
                var update = config.BuildComponentRequest(new ComponentRequestWrapper() { operationType = ApiOperationType.Update, configComponent = component.Key, componentInfo = component.Value });
                Assert.Equal("update-" + names[i], update.Name);
                var delete = config.BuildComponentRequest(new ComponentRequestWrapper() { operationType = ApiOperationType.Delete, configComponent = component.Key, componentInfo = component.Value });
                // Delete is checked as whole JSON: a single property whose value is just the name,
                // as DeleteComponent builds it.
                Assert.Equal(new JObject(new JProperty("delete-" + names[i++], name)).ToString(), new JObject(delete).ToString());
            }
            var handler = config.BuildComponentRequest(new ComponentRequestWrapper() { operationType = ApiOperationType.Add, configComponent = ConfigComponentName.requestHandler, componentInfo = info.requestHandlers["/select"] });
            // DeepEquals ignores property order, so only the name, class and defaults values must
            // match.
            Assert.True(JToken.DeepEquals(JObject.Parse("{'name':'/select','class':'solr.SearchHandler','defaults':{'echoParams':'explicit','rows':10,'df':'content'}}"), handler.Value));
        }

        [Fact]
        public void PropertyCommandsSetAndUnset()
        {
            var config = Config(false, false);
            var property = new ConfigPropertyInfo() { name = "updateHandler.autoCommit.maxTime", value = 15000 };
            // An Update of a common property becomes set-property with a name-to-value object;
            // Formatting.None makes the string comparison exact.
            Assert.Equal("{\"set-property\":{\"updateHandler.autoCommit.maxTime\":15000}}", new JObject(config.BuildPropertyRequest(
                new PropertyRequestWrapper() { operationType = ApiOperationType.Update, configPropertyType = ConfigPropertyType.common, componentInfo = property })).ToString(Newtonsoft.Json.Formatting.None));
            // Add of a user property uses set-user-property with the same shape.
            Assert.Equal("{\"set-user-property\":{\"updateHandler.autoCommit.maxTime\":15000}}", new JObject(config.BuildPropertyRequest(
                new PropertyRequestWrapper() { operationType = ApiOperationType.Add, configPropertyType = ConfigPropertyType.user, componentInfo = property })).ToString(Newtonsoft.Json.Formatting.None));
            // Delete needs no property type and sends just the name to unset-property.
            Assert.Equal("{\"unset-property\":\"updateHandler.autoCommit.maxTime\"}", new JObject(config.BuildPropertyRequest(
                new PropertyRequestWrapper() { operationType = ApiOperationType.Delete, componentInfo = property })).ToString(Newtonsoft.Json.Formatting.None));
        }
    }
}
