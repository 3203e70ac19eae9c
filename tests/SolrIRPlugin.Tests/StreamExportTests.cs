/*
 * Checks SolrQueryLayer's own export, which streams every match in the sort order instead of a
 * page. Export sets fields and a szkb-descending sort, can add filters before exporting, and
 * returns an ExportStream. That stream either lists written CSV files or, in streamed mode, yields
 * the CSV itself. The tests also cover the fields-list requirement, value converters on single and
 * multi-valued fields, and how a Solr error reaches the reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DM2WebLib.ValueConverter;
using Pelvevel.InfoRetrieval;
using Xunit;

namespace SolrIRPlugin.Tests
{
    public class StreamExportTests
    {
        private static readonly string core = Solr.Core("CONTENTID=1|szkb=10|category=a|category=b|title=x", "CONTENTID=2|szkb=20|category=c|title=y", "CONTENTID=3|szkb=30|title=z");

        /// <summary>
        /// The filter callback runs before Export so that its fq goes with the request. A null
        /// query defaults to titles x or z.
        /// </summary>
        private static ExportStream Export(string fields, string query, ExportResultsInput input, Action<SolrQueryLayer> filter = null)
        {
            var layer = Solr.Fields(Solr.Init(new SolrQueryLayer(), core), fields, "SIZEINKB desc");
            filter?.Invoke(layer);
            return (ExportStream)layer.Export(query ?? layer.BuildQuery("title", new List<string>() { "x", "z" }, QueryOperator.OR), 0, 0, input);
        }

        [Fact]
        public void StreamExportWritesEveryMatchAsCsv()
        {
            using (var stream = Export("CONTENTID,title", null, Solr.Input()))
            {
                // Only documents 1 and 3 have title x or z, and szkb descending puts 3 first.
                Assert.Equal(Solr.Csv("3,z", "1,x"), Solr.Read(stream));
                Assert.Equal(2UL, stream.TotalHits);
            }
            // In streamed mode the CSV is read from the stream itself instead of from output
            // files.
            using (var stream = Export("CONTENTID,title", null, Solr.Input(true)))
            {
                Assert.Equal(Solr.Csv("3,z", "1,x"), new StreamReader(stream).ReadToEnd());
            }
            // The category filter narrows the two title matches to document 1.
            using (var stream = Export("CONTENTID,title", null, Solr.Input(true), layer => layer.BuildQueryFilter(layer.BuildQuery("category", "a"))))
            {
                Assert.Equal(Solr.Csv("1,x"), new StreamReader(stream).ReadToEnd());
            }
            var unsorted = Solr.Init(new SolrQueryLayer(), core);
            unsorted.Fields = new List<string>() { "CONTENTID" };
            // With no sort fields set, the export still works, and the rows come in contentid
            // order.
            using (var stream = (ExportStream)unsorted.Export("*:*", 0, 0, Solr.Input()))
            {
                Assert.Equal(Solr.Csv("1", "2", "3"), Solr.Read(stream));
            }
            unsorted.Fields = null;
            // A null fields list is refused with this exact message.
            Assert.Equal("Export handler cannot work without fields list (fl)", Assert.Throws<Exception>(() => unsorted.Export("*:*", 0, 0, Solr.Input())).Message);
        }

        [Fact]
        public void ConvertersApplyToSingleValuesAndArrays()
        {
            var input = Solr.Input();
            input.convertFields = new Dictionary<string, ValueConverterInput>()
            {
                { "title", new ValueConverterInput() { convert = (prefix, value) => prefix + value.ToUpper(), converterInput = ">" } },
                { "category", new ValueConverterInput() { convert = (prefix, value) => value + "!" } }
            };
            using (var stream = Export("CONTENTID,title,category", "*:*", input))
            {
                // The title converter receives converterInput ">" as its first argument. Category
                // has none, so only "!" is added. Each value of a multi-valued field is converted,
                // then the values are joined with a comma and quoted. Document 3 has no category
                // and gets an empty cell.
                Assert.Equal(Solr.Csv("3,>Z,", "2,>Y,c!", "1,>X,\"a!,b!\""), Solr.Read(stream));
            }
        }

        [Fact]
        public void SolrErrorTupleEndsTheExportWithItsMessage()
        {
            using (var stream = Export("CONTENTID", "szkb:(", Solr.Input()))
            {
                // The error reaches the reader: the stream cannot be read, and a read throws with
                // Solr's parse message.
                Assert.False(stream.CanRead);
                Assert.Contains("Cannot parse 'szkb:('", Assert.Throws<Exception>(() => stream.ReadByte()).Message);
            }
        }
    }
}
