/*
 * Two select-based exporters. One runs a single select query and processes its response inline.
 * The cursor variant pages through results with Solr's cursorMark, reusing one export stream
 * across pages until the mark stops changing, then marks the job completed or failed.
 */
using System;
using System.Diagnostics;
using System.IO;
using Pelvevel.InfoRetrieval;
using DM2WebLib;
using DM2WebLib.Utils;
using org.apache.solr.SolrSharp.Query;

namespace SolrIRPlugin
{
    public class SolrSelectExportHandler : SolrExportHandler
    {

        public SolrSelectExportHandler(SolrQueryLayer baseQueryLayer) : base(baseQueryLayer)
        {
        }

        /// <summary>
        /// Select format with multi-node parameters enabled and normal score sorting.
        /// </summary>
        public override void SetQueryParams()
        {            
            MultiNodeSupport = true;
            UseDocValues = false;
            DisableSortByScore = false;
            EnableDefaultFacets = false;
            EnableFacetQuery = false;
            DisableTransformationRule = false;
            handlerType = (int)QueryFormat.SELECT;
            base.SetQueryParams();
        }

        /// <summary>
        /// Processing is synchronous, so the returned stream is already fully processed.
        /// </summary>
        public override Stream Export(string queryString, uint pageSize, ulong offset, ExportResultsInput expInput)
        {
            var finalStream = base.Export(queryString, pageSize, offset, expInput);                
            exportStream = CreateExportStream("core", finalStream);
            exportStream.Process(true);
            return exportStream;
        }
    }

    public class SelectCursorExportHandler : SolrSelectExportHandler
    {
        public SelectCursorExportHandler(SolrQueryLayer baseQueryLayer) : base(baseQueryLayer)
        {
        }
        protected override SolrExportStream GetExportStream()
        {
            return new SolrCursorJsonStream();
        }

        /// <summary>
        /// Same as the parent except that multi-node parameters are off.
        /// </summary>
        public override void SetQueryParams()
        {
            MultiNodeSupport = false;
            UseDocValues = false;
            DisableSortByScore = false;
            EnableDefaultFacets = false;
            EnableFacetQuery = false;
            DisableTransformationRule = false;
            handlerType = (int)QueryFormat.SELECT;
            base.SetQueryParams();
        }

        /// <summary>
        /// The caller's page size is replaced by the configured ExportPageSize, 10000 by default.
        /// </summary>
        public override Stream Export(string queryString, uint pageSize, ulong offset, ExportResultsInput expInput)
        {
            Stream finalStream = null;
            try
            {
                //Override paging parameters
                pageSize = (uint) dmConf.GetGenericIntValWithCache("ExportPageSize",10000);
                
                //Add additional sort field cursor needs.
                PreProcessExport(queryString, pageSize, offset, expInput);
                // contentid ascending is appended as the last sort key so cursor paging has a
                // stable order.
                queryBuilder.AddSort(new Sort("contentid", SortOrder.Ascending));
                queryBuilder.TimeoutInMS = 0;//disable timeout
                // "*" is Solr's starting cursor mark. The loop ends when the mark returned after a
                // page equals the one sent, which Solr does when no results remain.
                string cursorMark = "*";
                string prevCursorMark = string.Empty;
                string url = string.Empty;
                do
                {
                    // The mark is URL-escaped because Solr cursor marks can contain characters
                    // such as + / =.
                    url = string.Format("{0}&cursorMark={1}", queryBuilder.QueryUrl, Uri.EscapeDataString(cursorMark));
                    finalStream = DoExport(url);
                    // The first page creates the stream. Later pages only swap its input, so the
                    // same writer and state carry across pages.
                    if (exportStream == null)
                    {
                        exportStream = CreateExportStream("core", finalStream);
                    }
                    else
                    {
                        exportStream.InputStream = finalStream;
                    }

                    if (exportInput.commentsWriterfile != null)
                        exportStream.commentsWriterfile = expInput.commentsWriterfile;

                    exportStream.Process(true);
                    prevCursorMark = cursorMark;
                    cursorMark = exportStream.CursorPath;

                } while (!prevCursorMark.Equals(cursorMark));
                // Completed is set true only after the last page, and false if any page throws,
                // before the exception is rethrown.
                exportStream.SetJobCompleted(true);
            }
            catch (Exception ex)
            {
                logger.logException("SelectCursorExportHandler:Export", ex);
                exportStream?.SetJobCompleted(false);
                throw;
            }
            return exportStream;
        }
    }
}
