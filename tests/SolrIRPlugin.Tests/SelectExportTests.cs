/*
 * Checks the two select-based exporters. SolrSelectExportHandler returns one page chosen by rows
 * and start, even when it spans several cores. SelectCursorExportHandler reads every match in
 * fixed-size pages and also writes a comments file. A query Solr cannot parse must make either one
 * fail rather than export nothing.
 */
using System;
using System.IO;
using System.Linq;
using Pelvevel.InfoRetrieval;
using Xunit;

namespace SolrIRPlugin.Tests
{
    public class SelectExportTests
    {
        /// <summary>
        /// Document 5 has no id or DMCCN/AMID/AMOF, and document 8 has an id only. These gaps show
        /// how missing values are written.
        /// </summary>
        private static readonly string core1 = Solr.Core("CONTENTID=1|szkb=50|id=a|DMCCN=2|AMID=3|AMOF=4", "CONTENTID=2|szkb=40|id=b|DMCCN=5|AMID=6|AMOF=7",
            "CONTENTID=3|szkb=30|id=c|DMCCN=8|AMID=9|AMOF=10", "CONTENTID=4|szkb=20|id=d|DMCCN=11|AMID=12|AMOF=13", "CONTENTID=5|szkb=10", "CONTENTID=8|szkb=60|id=e");
        private static readonly string core2 = Solr.Core("CONTENTID=6|szkb=35", "CONTENTID=7|szkb=5");

        [Fact]
        public void ExportsTheRequestedPage()
        {
            var layer = Solr.Init(new SolrQueryLayer(), core1);
            // Sorted ascending, szkb runs 10, 20, 30, …. Starting at 1 with 2 rows skips document
            // 5 and yields documents 4 and 3.
            Assert.Equal(Solr.Csv("4,20", "3,30"), Solr.Select(Solr.Init(new SolrSelectExportHandler(layer), core1), "*:*", "CONTENTID,SIZEINKB", "SIZEINKB asc", 2, 1));
        }

        [Fact]
        public void PageIsTakenAcrossTheCoresOfAllHosts()
        {
            var layer = Solr.Init(new SolrQueryLayer(), core1);
            // Across both cores the order is 5(7), 10(5), 20(4), 30(3), 35(6). Start 2 with 3 rows
            // yields documents 4, 3 and 6, so the page comes from a merged order and not from each
            // core separately.
            Assert.Equal(Solr.Csv("4,20", "3,30", "6,35"), Solr.Select(Solr.Init(new SolrSelectExportHandler(layer), core1, core2), "*:*", "CONTENTID,SIZEINKB", "SIZEINKB asc", 3, 2));
        }

        [Fact]
        public void CursorReadsEveryMatchOncePageByPage()
        {
            // A page size of 2 makes the 5 matches take three pages, which tests the cursor's
            // continuation.
            Environment.SetEnvironmentVariable("ExportPageSize", "2");
            string comments = Path.GetTempFileName();
            try
            {
                var layer = Solr.Init(new SolrQueryLayer(), core1);
                var handler = Solr.Fields(Solr.Init(new SelectCursorExportHandler(layer), core1), "CONTENTID,SIZEINKB,id,DMCCN,AMID,AMOF", "SIZEINKB desc");
                var input = Solr.Input();
                using (input.commentsWriterfile = new StreamWriter(comments))
                using (var stream = (ExportStream)handler.Export(handler.BuildRangeQuery("SIZEINKB", "20", null), 0, 0, input))
                {
                    // The range szkb ≥ 20 leaves out document 5. Document 8's missing fields
                    // become empty CSV cells.
                    Assert.Equal(Solr.Csv("8,60,e,,,", "1,50,a,2,3,4", "2,40,b,5,6,7", "3,30,c,8,9,10", "4,20,d,11,12,13"), Solr.Read(stream));
                    Assert.Equal(5UL, stream.TotalHits);
                }
                // Each comments line holds id, DMCCN, AMID, AMOF and then contentid, and missing
                // numbers are written as 0.
                Assert.Equal(new[] { "e,0,0,0,8", "a,2,3,4,1", "b,5,6,7,2", "c,8,9,10,3", "d,11,12,13,4" }, File.ReadAllLines(comments));
            }
            finally
            {
                Environment.SetEnvironmentVariable("ExportPageSize", null);
                File.Delete(comments);
            }
        }

        [Fact]
        public void SolrErrorFailsTheExport()
        {
            var layer = Solr.Init(new SolrQueryLayer(), core1);
            // The query is unbalanced, so Solr rejects it and both handlers throw.
            Assert.ThrowsAny<Exception>(() => Solr.Select(Solr.Init(new SolrSelectExportHandler(layer), core1), "szkb:(", "CONTENTID", "CONTENTID asc", 1));
            var cursor = Solr.Fields(Solr.Init(new SelectCursorExportHandler(layer), core1), "CONTENTID", "CONTENTID asc");
            Assert.ThrowsAny<Exception>(() => cursor.Export("szkb:(", 0, 0, Solr.Input()));
        }
    }
}
