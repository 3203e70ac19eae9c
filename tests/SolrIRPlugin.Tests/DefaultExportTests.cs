/*
 * Exercises SolrDefaultExportHandler, which writes query results from one or more test cores to
 * CSV files and returns them as an ExportStream. Cores are built from pipe-separated field=value
 * documents, and the Handler helper sets up each handler. The tests cover sort order, CSV quoting,
 * merging across cores, streamed reading, deletion on close, argument checks and failures.
 * Settings come from environment variables, so each test that sets one clears it in a finally
 * block, keeping later tests on defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Pelvevel.InfoRetrieval;
using Xunit;

namespace SolrIRPlugin.Tests
{
    public class DefaultExportTests
    {
        /// <summary>
        /// The exported SIZEINKB column carries these szkb values, and the title "c,d" holds a
        /// comma to check quoting.
        /// </summary>
        private static readonly string core1 = Solr.Core("CONTENTID=1|szkb=10|title=a", "CONTENTID=2|szkb=3|title=b", "CONTENTID=5|szkb=100|title=c,d");
        private static readonly string core2 = Solr.Core("CONTENTID=3|szkb=20|title=e", "CONTENTID=4|szkb=2|title=f");
        private static readonly string core3 = Solr.Core("CONTENTID=6|szkb=50|title=g");

        private static SolrDefaultExportHandler Handler(string fields, string sort, params string[] cores)
        {
            // The query layer is initialized on the first core only and the handler on all cores;
            // fields and sort are applied after that.
            return Solr.Fields(Solr.Init(new SolrDefaultExportHandler(Solr.Init(new SolrQueryLayer(), cores[0])), cores), fields, sort);
        }

        private static ExportStream Export(ExportResultsInput input, string sort, params string[] cores)
        {
            // Both paging arguments are zero, since a nonzero start is rejected as pagination.
            return (ExportStream)Handler("CONTENTID,SIZEINKB,title", sort, cores).Export("*:*", 0, 0, input);
        }

        [Fact]
        public void ExportsEveryMatchOfOneCoreInSortOrder()
        {
            using (var stream = Export(Solr.Input(), "SIZEINKB desc", core1))
            {
                // Descending by size gives 100, 10, 3; the title holding a comma is wrapped in
                // quotes.
                Assert.Equal(Solr.Csv("5,100,\"c,d\"", "1,10,a", "2,3,b"), Solr.Read(stream));
                Assert.Equal(3UL, stream.TotalHits);
            }
            using (var stream = (ExportStream)Handler("CONTENTID,category", "CONTENTID asc", Solr.Core("CONTENTID=9|category=say \"hi\"|category=x")).Export("*:*", 0, 0, Solr.Input()))
            {
                // The two category values join into one comma-separated cell, and the inner quotes
                // are doubled as CSV requires.
                Assert.Equal(Solr.Csv("9,\"say \"\"hi\"\",x\""), Solr.Read(stream));
            }
        }

        [Theory]
        [InlineData("false", "false", "4", "false")]
        [InlineData("true", "true", "4", "false")]
        [InlineData("false", "true", "2", "false")]
        [InlineData("true", "false", "2", "true")]
        public void CoresAreMergedInNumericSortOrderUnderEachSetting(string syncMerge, string syncProcessing, string maxParallelMerge, string onePassMerge)
        {
            var settings = new[] { "SyncMultiNodeMerge", "SyncMultiNodeProcessing", "MaxParallelMerge", "OnePassMerge" };
            var values = new[] { syncMerge, syncProcessing, maxParallelMerge, onePassMerge };
            try
            {
                for (int i = 0; i < settings.Length; i++)
                {
                    // Each row sets all four merge settings, so no value from an earlier row
                    // carries over.
                    Environment.SetEnvironmentVariable(settings[i], values[i]);
                }
                var input = Solr.Input();
                using (var stream = Export(input, "SIZEINKB asc", core1, core2, core3))
                {
                    // Sizes 2, 3, 10, 20, 50, 100 show a numeric merge across the three cores; a
                    // text sort would put 10 and 100 before 2.
                    Assert.Equal(Solr.Csv("4,2,f", "2,3,b", "1,10,a", "3,20,e", "6,50,g", "5,100,\"c,d\""), Solr.Read(stream));
                    Assert.Equal(6UL, stream.TotalHits);
                    // Under every setting the result is one export_1.csv, and no merge_
                    // intermediate is left in the download folder.
                    Assert.Equal(new[] { "export_1.csv" }, stream.OutputFiles.Select(Path.GetFileName));
                    Assert.DoesNotContain(Directory.GetFiles(input.downloadPath), f => f.Contains("merge_"));
                }
            }
            finally
            {
                settings.ToList().ForEach(s => Environment.SetEnvironmentVariable(s, null));
            }
        }

        [Fact]
        public void StreamedModeReadsTheCsvOfOneCoreOrTheMergedFile()
        {
            // Solr.Input(true) selects streamed mode, where reading the stream yields the CSV text
            // directly.
            using (var stream = Export(Solr.Input(true), "CONTENTID asc", core1))
            {
                Assert.Equal(Solr.Csv("1,10,a", "2,3,b", "5,100,\"c,d\""), new StreamReader(stream).ReadToEnd());
            }
            using (var stream = Export(Solr.Input(true), "CONTENTID desc", core1, core2))
            {
                // With two cores the stream reads the merged file, interleaving both cores in
                // descending CONTENTID order.
                Assert.Equal(Solr.Csv("5,100,\"c,d\"", "4,2,f", "3,20,e", "2,3,b", "1,10,a"), new StreamReader(stream).ReadToEnd());
            }
            // A path that does not exist fails at construction rather than on the first read.
            Assert.Throws<FileNotFoundException>(() => new SolrExportFileStream(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));
        }

        [Fact]
        public void WrittenFilesAreDeletedOnCloseWhenSet()
        {
            // IsDeleteFile makes Close remove the written file, which exists up to that point.
            Environment.SetEnvironmentVariable("IsDeleteFile", "true");
            try
            {
                var stream = Export(Solr.Input(), "CONTENTID asc", core1);
                var files = stream.OutputFiles.ToList();
                Assert.True(File.Exists(files.Single()));
                stream.Close();
                Assert.False(File.Exists(files.Single()));
            }
            finally
            {
                Environment.SetEnvironmentVariable("IsDeleteFile", null);
            }
        }

        [Fact]
        public void ExportFailsWithoutFieldsWithPagingOrWithSortFieldNotExported()
        {
            var handler = Handler("CONTENTID", "CONTENTID asc", core1);
            // Each case breaks one rule: start 10, then Fields cleared, then a sort on SIZEINKB
            // with only CONTENTID exported across two cores.
            Assert.Equal("Export handler doesnt support pagination", Assert.Throws<Exception>(() => handler.Export("*:*", 10, 0, Solr.Input())).Message);
            handler.Fields = null;
            Assert.Equal("Export handler cannot work without fields list (fl)", Assert.Throws<Exception>(() => handler.Export("*:*", 0, 0, Solr.Input())).Message);
            handler = Handler("CONTENTID", "SIZEINKB asc", core1, core2);
            Assert.Equal("Export sort param cannot be found in field list..", Assert.Throws<Exception>(() => handler.Export("*:*", 0, 0, Solr.Input())).Message);
        }

        [Fact]
        public void FailedCoreFailsTheExport()
        {
            var handler = Handler("CONTENTID,SIZEINKB,title", "SIZEINKB asc", core1, core2);
            // Re-initializing adds a third host that cannot be reached, and that one failing core
            // fails the whole export.
            handler.Initialize(new[] { Solr.Url(core1), Solr.Url(core2), "http://127.0.0.1:1/solr/none" }.Select(u => new HostInfo() { url = u }).ToList());
            Assert.ThrowsAny<Exception>(() => handler.Export("*:*", 0, 0, Solr.Input()));

            // A zero merge timeout with synchronous processing lets the one-second delay in
            // SlowMerge exceed the wait, so the export reports an incomplete merge.
            Environment.SetEnvironmentVariable("ExportMergeTimeout", "0");
            Environment.SetEnvironmentVariable("SyncMultiNodeProcessing", "true");
            try
            {
                var slow = Solr.Fields(Solr.Init(new SlowMerge(Solr.Init(new SolrQueryLayer(), core1)), core1, core2), "CONTENTID,SIZEINKB,title", "SIZEINKB asc");
                Assert.StartsWith("Merge of the cores output did not complete", Assert.Throws<Exception>(() => slow.Export("*:*", 0, 0, Solr.Input())).Message);
            }
            finally
            {
                Environment.SetEnvironmentVariable("ExportMergeTimeout", null);
                Environment.SetEnvironmentVariable("SyncMultiNodeProcessing", null);
            }
        }

        /// <summary>
        /// Export handler whose merge completes a second late.
        /// </summary>
        private class SlowMerge : SolrDefaultExportHandler
        {
            public SlowMerge(SolrQueryLayer baseQueryLayer) : base(baseQueryLayer)
            {
            }

            protected override void coreSort_MergeComplete(List<string> mergedFile)
            {
                // The sleep comes before the base call, so completion is signalled only after the
                // timeout has passed.
                Thread.Sleep(1000);
                base.coreSort_MergeComplete(mergedFile);
            }
        }
    }
}
