/*
 * Runs the write side of SolrQueryLayer against a running Solr and checks each result by reading
 * it back. Tests build XML add, atomic-update and delete bodies, compare several of them as exact
 * text, submit them, and then query the core through Solr.Ids or a select export handler. Each
 * test makes its own core with Solr.Core, so writes in one test never show up in another.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DM2ContentIndexingMsg;
using Pelvevel.InfoRetrieval;
using Xunit;

namespace SolrIRPlugin.Tests
{
    public class IndexWriteTests
    {
        /// <summary>
        /// Builds one atomic-update body for the document with this CONTENTID. The id field goes
        /// first and the given atomic fields follow it inside one doc, which
        /// BuildFinalAtomicUpdateQuery then wraps.
        /// </summary>
        private static string AtomicUpdate(SolrQueryLayer layer, string id, params string[] fields)
        {
            var doc = new List<string>() { layer.BuildUpdateQuery("CONTENTID", id) };
            doc.AddRange(fields);
            return layer.BuildFinalAtomicUpdateQuery(new List<string>() { layer.BuildUpdateQuery(doc) });
        }

        [Fact]
        public void InsertUpdateAndDeleteReachTheIndex()
        {
            string core = Solr.Core();
            var layer = Solr.Init(new SolrQueryLayer(), core);
            foreach (string id in new[] { "1", "2" })
            {
                // Each pass inserts one document with its own id and the title "t" + id, so the
                // core holds "1"/"t1" and "2"/"t2". Status 0 means Solr accepted the insert.
                var response = layer.InsertDocuments(layer.BuildFinalUpdateQuery(new List<string>() { layer.BuildUpdateQuery("CONTENTID", id), layer.BuildUpdateQuery("title", "t" + id) }), null);
                Assert.Equal(0, response.status);
            }
            // Atomically sets document 2's title to "beta" without resending its other fields.
            Assert.Equal(0, layer.UpdateDocuments(AtomicUpdate(layer, "2", layer.BuildAtomicUpdateQuery("title", "beta", null, OperationType.Set)), null).status);
            // Deletes by a built query and passes commit=true as a request parameter.
            Assert.Equal(0, layer.DeleteDocuments(layer.BuildQuery("CONTENTID", "1"), new Dictionary<string, string>() { { "commit", "true" } }).status);

            var handler = Solr.Init(new SolrSelectExportHandler(layer), core);
            // With rows 1, only document 2 is left, and it has its updated title. This shows the
            // insert, the update and the delete all took effect.
            Assert.Equal(Solr.Csv("2,beta"), Solr.Select(handler, "*:*", "CONTENTID,title", "CONTENTID asc", 1));
        }

        [Fact]
        public void MalformedUpdateComesBackAsError()
        {
            var layer = Solr.Init(new SolrQueryLayer(), Solr.Core());
            // The XML is cut off, so Solr rejects it: the response carries status 400 and an error
            // message.
            var response = layer.UpdateDocuments("<add><doc><field name=\"title\">x</field>", null);
            Assert.Equal(400, response.status);
            Assert.NotNull(response.errorMsg);
            // A document with no CONTENTID is refused, and the message names the field by its Solr
            // name in lower case.
            Assert.Contains("contentid", layer.SubmitTransaction(layer.BuildFinalUpdateQuery(new List<string>() { layer.BuildUpdateQuery("title", "x") }), null).errorMsg);
        }

        [Fact]
        public void FieldValuesAreCdataWithControlCharactersReplacedExceptBodyAndContent()
        {
            string core = Solr.Core();
            var layer = Solr.Init(new SolrQueryLayer(), core);
            // SIZEINKB is written under its Solr name szkb, the control character becomes a space,
            // and the value is wrapped in CDATA.
            Assert.Equal("<field name=\"szkb\"><![CDATA[a b]]></field>", layer.BuildUpdateQuery("SIZEINKB", "a\u0001b"));
            // body and content keep control characters as they are.
            Assert.Equal("<field name=\"body\"><![CDATA[a\u0001b]]></field>", layer.BuildUpdateQuery("body", "a\u0001b"));
            Assert.Equal("<field name=\"content\"><![CDATA[a\u0001b]]></field>", layer.BuildUpdateQuery("content", "a\u0001b"));
            // This title contains "]]>", which would close a CDATA section, plus the XML specials
            // < and &. Finding document 1 by the same value shows the text reaches the index
            // unchanged.
            layer.SubmitTransaction(layer.BuildFinalUpdateQuery(new List<string>() { layer.BuildUpdateQuery("CONTENTID", "1"), layer.BuildUpdateQuery("title", "x]]><&y") }), null);
            Assert.Equal("1", Solr.Ids(core, layer.BuildQuery("title", "x]]><&y")));
        }

        [Fact]
        public void AtomicOperationsChangeTheNamedDocument()
        {
            string core = Solr.Core("CONTENTID=1|category=a|category=b|author=ann");
            var layer = Solr.Init(new SolrQueryLayer(), core);
            // A null value with Set gives null="true" and no CDATA body. The double space in the
            // expected text is part of the output.
            Assert.Equal("<field name=\"author\" update=\"set\"  null=\"true\"></field>", layer.BuildAtomicUpdateQuery("author", null, null, OperationType.Set));
            // The bool overload with true gives update="add".
            Assert.Equal("<field name=\"category\" update=\"add\" ><![CDATA[c]]></field>", layer.BuildAtomicUpdateQuery("category", "c", null, true));
            // Applies four changes to document 1 in one request: add c, remove a, set-add b
            // (already present), and an "add" with an empty author. The query below checks that
            // author ends up with no value.
            layer.UpdateDocuments(AtomicUpdate(layer, "1",
                layer.BuildAtomicUpdateQuery("category", "c", null, true),
                layer.BuildAtomicUpdateQuery("category", "a", null, OperationType.Remove),
                layer.BuildAtomicUpdateQuery("category", "b", null, OperationType.SetAdd),
                layer.BuildAtomicUpdateQuery("author", "", null, true)), null);
            Assert.Equal("1", Solr.Ids(core, "category:b AND category:c AND NOT category:a AND NOT author:*"));

            // Append with a match value renders as update="replace", with the match attribute
            // XML-escaped, so <b> becomes &lt;b&gt;.
            Assert.Equal("<field name=\"category\" update=\"replace\"  match=\"&lt;b&gt;\"><![CDATA[z]]></field>", layer.BuildAtomicUpdateQuery("category", "z", "<b>", OperationType.Append));
            // Replaces the category value b with z and leaves c in place.
            layer.UpdateDocuments(AtomicUpdate(layer, "1", layer.BuildAtomicUpdateQuery("category", "z", "b", OperationType.Append)), null);
            Assert.Equal("1", Solr.Ids(core, "category:z AND category:c AND NOT category:b"));
        }

        [Fact]
        public void QueryFormUpdatesEveryMatchingDocument()
        {
            string core = Solr.Core("CONTENTID=1|author=ann", "CONTENTID=2|author=ann", "CONTENTID=3|author=bob");
            var layer = Solr.Init(new SolrQueryLayer(), core);
            // The query form targets every document that "author:ann" matches instead of one id.
            // The first flag true adds softCommit="true" to doc, and the second flag false adds
            // increaseTick="false" to query.
            string doc = layer.BuildAtomicUpdateQuery(new List<string>() { layer.BuildAtomicUpdateQuery("SIZEINKB", "5", null, OperationType.Set) }, "author:ann", true, false);
            Assert.Equal("<doc softCommit=\"true\"><query increaseTick=\"false\"><![CDATA[author:ann]]></query><field name=\"szkb\" update=\"set\" ><![CDATA[5]]></field></doc>", doc);
            Assert.Equal(0, layer.UpdateDocuments(layer.BuildFinalAtomicUpdateQuery(new List<string>() { doc }), null).status);
            // Only documents 1 and 2 have author ann, so document 3 keeps no szkb of 5.
            Assert.Equal("1,2", Solr.Ids(core, "szkb:5"));
            // With softCommit false and the last flag true, neither attribute appears.
            Assert.StartsWith("<doc><query>", layer.BuildAtomicUpdateQuery(new List<string>(), "author:bob", false, true));
        }

        [Fact]
        public void RecursiveUpdateAndFinalDeleteQueries()
        {
            string core = Solr.Core("CONTENTID=1", "CONTENTID=2", "CONTENTID=3");
            var layer = Solr.Init(new SolrQueryLayer(), core);
            var set = new List<string>() { "<field name=\"x\" update=\"set\">1</field>" };
            // The outer parentheses of "(a:1)" and "(b:\"2\")" are stripped, and the quotes in the
            // condition are escaped as &quot;. The client names CONTENTID and SIZEINKB become
            // contentid and szkb. The given fields are appended without being re-escaped.
            Assert.Equal("<doc softCommit=\"true\"><mainQueryFetchField>contentid</mainQueryFetchField><subQueryQField>szkb</subQueryQField>"
                + "<loopDynamicQuery increaseTick=\"false\">a:1</loopDynamicQuery><updateQuery condition=\"b:&quot;2&quot;\"/><loopSubQuery>c:3</loopSubQuery>"
                + "<field name=\"x\" update=\"set\">1</field></doc>",
                layer.BuildRecursiveUpdateQuery(set, "(a:1)", "c:3", "(b:\"2\")", "CONTENTID", "SIZEINKB", true, false));
            // The short overload with a blank subquery leaves out loopSubQuery and updateQuery.
            // Here increaseTick="true" is written out.
            Assert.Equal("<doc><loopDynamicQuery increaseTick=\"true\">a:1</loopDynamicQuery><field name=\"x\" update=\"set\">1</field></doc>",
                layer.BuildRecursiveUpdateQuery(set, "a:1", " ", false, true));

            // One final delete body carries both queries, so documents 1 and 3 go and only 2
            // remains.
            Assert.Equal(0, layer.SubmitTransaction(layer.BuildFinalDeleteQuery(new[] { "contentid:1", "contentid:3" }), null).status);
            Assert.Equal("2", Solr.Ids(core, "*:*"));
        }

        [Fact]
        public void IndexingNameValuesUseSolrNamesAndDates()
        {
            var layer = Solr.Init(new SolrQueryLayer(), Solr.Core());
            // The id's surrounding spaces are trimmed to "7". 1704067200 is read as Unix seconds
            // in UTC, so mtm should come out as 2024-01-01T00:00:00Z.
            var item = new GResultItem() { documentId = " 7 ", sizeKB = 12, modifiedTime = 1704067200, folderPath = "/a" };
            var culture = CultureInfo.CurrentCulture;
            // th-TH formats dates with the Thai Buddhist calendar by default. The expected
            // Gregorian year shows the date is formatted independently of the current culture. The
            // culture is restored right after the call.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            var values = layer.GetIndexingNameValues(item);
            CultureInfo.CurrentCulture = culture;
            Assert.Equal("7", values["contentid"]);
            Assert.Equal("12", values["szkb"]);
            Assert.Equal("2024-01-01T00:00:00Z", values["mtm"]);
            Assert.Equal("/a", values["FOLDER"]);
            // While the email info, cloud id and added time are unset, their keys are left out
            // entirely rather than written empty.
            Assert.False(values.ContainsKey("EMAIL_FROM") || values.ContainsKey("CLOUDID") || values.ContainsKey("ITEM_ADDED_TIME") || values.ContainsKey("CV_TURBO_GUID"));

            // The sender is written to both EMAIL_FROM and FROM_DISPLAY, and the special flag
            // "HasAttach" becomes HAS_ATTACHMENT "true".
            item.appSpecific = new AppSpecificInfo() { eMail = new EMailInfo() { from = "ann", specialFlag = "HasAttach", importance = 2 } };
            item.cloudId = 3;
            item.itemAddedTime = 5;
            values = layer.GetIndexingNameValues(item);
            Assert.Equal(new[] { "ann", "ann", "true", "2", "3", "5" },
                new[] { "EMAIL_FROM", "FROM_DISPLAY", "HAS_ATTACHMENT", "EMAIL_IMPORTANCE", "CLOUDID", "ITEM_ADDED_TIME" }.Select(k => values[k]));
        }
    }
}
