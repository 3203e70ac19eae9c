/*
 * Processes an already-obtained Solr stream rather than running a query: Export always throws, and
 * ProcessSolrStream wraps the given stream in a cloud export stream, passing the caller's
 * converters, and processes it like other exports.
 */
using System;
using System.IO;
using Pelvevel.InfoRetrieval;
using DM2WebLib;
using Utilities;

namespace SolrIRPlugin
{
    public class SolrStreamExportHandler : SolrExportHandler
    {
        public SolrStreamExportHandler(SolrQueryLayer baseQL, ExportResultsInput expInput) : base(baseQL)
        {
            exportInput = expInput;
        }

        public override Stream Export(string queryString, uint pageSize, ulong offset, ExportResultsInput expInput)
        {
            throw new Exception(
                "StreamHandler supported only via QueryLayer. Use QueryLayer instance to export instead of export layer");
        }

        public virtual Stream ProcessSolrStream(Stream s)
        {
            exportStream = CreateExportStream("cloud", s);
            ProcessStream(exportStream);
            return exportStream;
        }

        protected override SolrExportStream GetExportStream()
        {
            return new SolrCloudExportStream();
        }

        /// <summary>
        /// Unlike the base, which hands converters to the report writer as column indices, the
        /// stream receives the raw name-keyed convertFields.
        /// </summary>
        public override SolrExportStream CreateExportStream(string coreName, Stream inputStream)
        {
            var res = base.CreateExportStream(coreName, inputStream);
            //pass the ConvertFields..
            res.ConvertFields = exportInput.convertFields;
            return res;
        }
    }
}
