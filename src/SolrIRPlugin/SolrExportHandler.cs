/*
 * Base for export handlers: it forwards field-name mapping and extra-parameter handling to the
 * wrapped query layer. It builds a JSON-response query from the handler's flags, posts it, and
 * returns the raw response stream. PreProcessExport must run before DoExport, because DoExport
 * reads queryBuilder and exportInput. After each response, PostProcessExport fills in missing
 * field names, and TransformFields maps converters to column positions once per instance.
 * CreateExportStream wraps a response with fields, report writer and cancellation token, and
 * ProcessStream processes it inline or as a background task. When a stream is closed, handlers are
 * unregistered, any background task is cancelled and awaited, and output files are deleted if
 * configured.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Pelvevel.InfoRetrieval;
using DM2ContentIndexingMsg;
using DM2WebLib;
using DM2WebLib.Utils;
using org.apache.solr.SolrSharp.Query;
using SolrIRPlugin.SolrQuery;
using Utilities;
using ValueConverter = DM2WebLib.ValueConverter;

namespace SolrIRPlugin
{
    public abstract class SolrExportHandler : SolrQueryLayer
    {
        /// <summary>
        /// Every stream gets this token. It is cancelled only in exportStream_StreamClosed, and
        /// only when a background process task exists.
        /// </summary>
        protected CancellationTokenSource cancelProcess = new CancellationTokenSource();
        protected ExportResultsInput exportInput;
        protected SolrExportStream exportStream;

        /// <summary>
        /// Makes TransformFields run only once, even though DoExport and PostProcessExport run per
        /// core or per cursor page.
        /// </summary>
        protected bool transformFieldsDone;
        protected DM2SolrQueryBuilder queryBuilder = null;
        protected Task processTask = null;
        protected SolrQueryLayer _baseQueryLayer = null;


        protected bool enableStats = true;

        public SolrExportHandler(SolrQueryLayer baseQueryLayer)
        {
           
            _baseQueryLayer = baseQueryLayer;
        }

        /// <summary>
        /// This and the following mapping overrides forward to the wrapped query layer, so field
        /// names resolve the same way as for a normal search.
        /// </summary>
        protected internal override string GetDefaultSolrFieldName(string fieldName, bool searchMode)
        {
            return _baseQueryLayer.GetDefaultSolrFieldName(fieldName, searchMode);
        }

        protected internal override string GetClientFieldName(string solrFieldName)
        {
            return _baseQueryLayer.GetClientFieldName(solrFieldName);
        }

        protected internal override string GetValueFromIndexProfileMap(string key)
        {
            return _baseQueryLayer.GetValueFromIndexProfileMap(key);
        }

        protected internal override string GetFacetQueryFieldName(string s)
        {
            return _baseQueryLayer.GetFacetQueryFieldName(s);
        }

        protected internal override void HandleExtraParameters(DM2SolrQueryBuilder queryBuilder, IEnumerable<KeyValuePair<string, string>> extraParams)
        {
             _baseQueryLayer.HandleExtraParameters(queryBuilder, extraParams);
        }

        protected internal override List<string> GetAdditionalSolrFieldNames(string inputFieldName)
        {
            return _baseQueryLayer.GetAdditionalSolrFieldNames(inputFieldName);
        }

        protected virtual DM2SolrQueryBuilder CreateQueryBuilder(string queryString)
        {
            return new DM2SolrQueryBuilder(solrSearcher, queryString, queryFilters, handlerType);
        }


        /// <summary>
        /// Subclasses set their own flags and then call this. Spell check and highlighting are
        /// always turned off for exports, and total hits are always requested.
        /// </summary>
        public virtual void SetQueryParams()
        {
            EnableSpellCheck = false;
            EnableHighlighting = false;
            ReturnTotalHits = true;
        }

        protected void PrintExportInput(ExportResultsInput expInput)
        {
            logger.DebugLvl("SolrExportHandler:PrintExportInput", 5,
                "Printing exportInput { [ ExportType:{0} ], [ OutputType :{1} ] [ StreamedMode:{2} ] ",
                expInput.exportType, expInput.outputType, expInput.streamedMode);
            logger.DebugLvl("SolrExportHandler:PrintExportInput", 5,
                "continue Printing exportInput { [ ExportName :{0} ], [ DownloadGUID :{1} ] [ DownloadPath :{2}] [ DetailedStatExport:{3} ] ",
                expInput.exportName, expInput.downloadGUID, expInput.downloadPath, expInput.detailedStatisticsExport);
        }

        /// <summary>
        /// SetQueryParams runs before the builder is created because CreateQueryBuilder reads
        /// handlerType. The builder then gets search, paging and facet parameters, plus multi-node
        /// parameters and stats only when those flags are on.
        /// </summary>
        protected virtual void PreProcessExport(string queryString, uint pageSize, ulong offset, ExportResultsInput expInput)
        {
            PrintExportInput(expInput);
            exportInput = expInput;
            SetQueryParams();
            queryBuilder = CreateQueryBuilder(queryString);
            queryBuilder.DisableSortByScore = DisableSortByScore;
            queryBuilder.SetResponseWriterType(DM2SolrQueryBuilder.QueryResponseWriter.json);
            SetSearchParameters(queryBuilder);
            SetPagingParameters(queryBuilder, pageSize, offset);
            SetFacetQuery(queryBuilder);
            if (MultiNodeSupport)
            {
                SetMultiNodeParameters(queryBuilder);
            }

            if (enableStats)
            {
                SetStatsQuery(queryBuilder);
            }

            queryBuilder.TimeoutInMS = QueryTimeoutInMS;
        }

        /// <summary>
        /// Field names are derived from the builder only when the caller supplied none. The flag
        /// passed is true only for DISCOVERY exports without detailed statistics.
        /// </summary>
        protected virtual void PostProcessExport()
        {
            exportInput.fields = exportInput.fields ??
                                 queryBuilder.GetFieldNamesToExport(
                                     exportInput.exportType == CVExportSearchType.DISCOVERY &&
                                     !exportInput.detailedStatisticsExport);

            TransformFields();
        }

        protected virtual Stream DoExport(DM2SolrQueryBuilder queryBuilder)
        {
            return DoExport(queryBuilder.QueryUrl);
        }

        /// <summary>
        /// Uses the queryBuilder field for the endpoint, so PreProcessExport must have run even
        /// when only a URL is passed in. The timeout comes from the configured value, not from the
        /// builder.
        /// </summary>
        protected virtual Stream DoExport(string url)
        {
            var watch = new Stopwatch();
            watch.Start();
            logger.DebugLvl("SolrExportHandler::DoExport", QueryLogLevel, "Submit export query:[{0}?{1}]",
                queryBuilder.SOLR_SEARCH, url);
            var webResp = DM2SolrSearcher.GetResultStreamFromPost(queryBuilder.SOLR_SEARCH, url,
                dmConf.getTimeoutInMS());

            watch.Stop();
            logger.DebugLvl("SolrExportHandler::DoExport", 1, "Export query returned. TimeTaken:[{0}]",
                watch.ElapsedMilliseconds);
            // Runs after the query returns and before the body is handed back, so the field list
            // is known before any stream is built.
            PostProcessExport();
            return webResp.GetResponseStream();
        }

        public override Stream Export(string queryString, uint pageSize, ulong offset, ExportResultsInput expInput)
        {
            Stream finalStream = null;
            try
            {
                PreProcessExport(queryString, pageSize, offset, expInput);
                finalStream = DoExport(queryBuilder);
            }
            catch (Exception ex)
            {
                logger.logException("SolrExportHandler:Export", ex);
                throw;
            }

            return finalStream;
        }

        /// <summary>
        /// In streamed mode the writer's line limit is set to -1 and processing runs in the
        /// background; the task is kept so closing the stream can cancel and await it. In download
        /// mode the call blocks.
        /// </summary>
        public virtual void ProcessStream(SolrExportStream exportStream)
        {
            if (exportInput.streamedMode)
            {
                logger.DebugLvl("SolrExportHandler:ProcessStream", 2, "Start processing the stream results asynchronously..");
                if (exportStream.ReportWriter != null)
                {
                    exportStream.ReportWriter.MaxLines = -1;
                }
                processTask = exportStream.ProcessAsync();
            }
            else
            {
                var watch = new Stopwatch();
                watch.Start();
                logger.DebugLvl("SolrExportHandler:ProcessStream", 2, "Start processing the stream results synchronously..");
                exportStream.Process(true);
                watch.Stop();
                logger.DebugLvl("SolrExportHandler:ProcessStream", 2, "Processed the stream results. TimeTaken: [{0}]", watch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Maps column positions to converters. Each exported name is looked up among the export
        /// map's values to find its Solr key, which is then turned into a client name and matched
        /// against convertFields. Example: fields[1] "b" found as the value of key "b_s", with
        /// client name "B" present in convertFields, sets transformFields[1] to that converter.
        /// </summary>
        protected virtual void TransformFields()
        {
            if (transformFieldsDone) return;
            //fill the index number of column to be transformed.. based on column names set in convertFields
            if (exportInput.convertFields != null)
            {
                var exportMap = GetExportMap();
                for (var i = 0; i < exportInput.fields.Length; i++)
                {
                    var f = exportInput.fields[i];
                    //find the solr name
                    var s = exportMap != null ? exportMap.Values.ToList().IndexOf(f) : -1;
                    var solrField = s != -1 ? exportMap.Keys.ToList()[s] : f;
                    var colName = GetClientFieldName(solrField);
                    if (exportInput.convertFields.ContainsKey(colName))
                    {
                        exportInput.transformFields = exportInput.transformFields ??
                                                      new Dictionary<int, ValueConverter.ValueConverterInput>();
                        exportInput.transformFields[i] = exportInput.convertFields[colName];
                    }
                }
                
                if (exportInput.transformFields != null)
                {
                    foreach (var index in exportInput.transformFields.Keys)
                    {
                        logger.DebugLvl("SolrExportHandler:TransformFields", 2, "Converter function for {0} is {1}",
                            index, exportInput.transformFields[index].convert.GetMethodInfo().Name);
                    }
                }
            }

            // When no display names are given, the header reuses the field names.
            if (exportInput.displayFieldNames == null || exportInput.displayFieldNames.Length == 0)
            {
                exportInput.displayFieldNames = exportInput.fields;
            }
            transformFieldsDone = true;
        }

        protected virtual SolrExportStream GetExportStream()
        {
            return new SolrJsonStream();
        }

        /// <summary>
        /// The caller's report writer is shared by the stream, and converters are copied onto it
        /// only when at least one column has one.
        /// </summary>
        public virtual SolrExportStream CreateExportStream(string coreName, Stream inputStream)
        {
            exportStream = GetExportStream();
            exportStream.InputStream = inputStream;
            exportStream.CoreName = coreName;
            exportStream.Fields = exportInput.fields;
            exportStream.StreamClosed += exportStream_StreamClosed;
            if (exportInput.reportWriter != null)
            {
                if (exportInput.transformFields?.Count > 0)
                {
                    exportInput.reportWriter.ConvertFields = exportInput.transformFields;
                }
            }
            exportStream.ReportWriter = exportInput.reportWriter;
            exportStream.CancelProcessToken = this.cancelProcess.Token;
            return exportStream;
        }

        /// <summary>
        /// Order matters: handlers are unregistered first, then a running process task is cancelled
        /// and awaited, then files are deleted if configured. Download mode deletes only the
        /// stream's output files, while streamed mode removes the whole download directory. Errors
        /// are logged, not rethrown.
        /// </summary>
        protected virtual void exportStream_StreamClosed(object sender, EventArgs args)
        {
            try
            {
                Close();

                if (processTask != null)
                {
                    logger.DebugLvl("SolrExportHandler:exportStream_StreamClosed", 4,
                        "Cancelling the processing of stream results and waiting for process task to exit ");
                    cancelProcess.Cancel();
                    Task.WaitAll(processTask);
                    logger.DebugLvl("SolrExportHandler:exportStream_StreamClosed", 5,
                        "Export stream process exited after cancelling the task.. ");
                }
                if (!exportInput.streamedMode)
                {


                    if (dmConf.isDeleteFile())
                    {
                        logger.DebugLvl("SolrExportHandler:exportStream_StreamClosed", 4,
                            "Deleting csv files from directory {0} in download mode ", exportInput.downloadPath);
                        CVFile.DeleteFileList(exportStream.OutputFiles);
                    }
                }
                else if (CVDirectory.Exists(exportInput.downloadPath) && dmConf.isDeleteFile())
                {
                    logger.DebugLvl("SolrExportHandler:exportStream_StreamClosed", 4,
                        "Deleting dir {0} in streamed mode ", exportInput.downloadPath);
                    CVFile.DeleteFileList(CVDirectory.GetAllFiles(exportInput.downloadPath, true).ToList());
                    CVDirectory.Delete(exportInput.downloadPath, true);
                }
            }
            catch (Exception ex)
            {
                logger.DebugLvl("SolrExportHandler:exportStream_StreamClosed", 1, ex.Message);
            }
        }

        protected virtual void Unregister(SolrExportStream stream)
        {
            if (stream != null)
            {
                stream.StreamClosed -= exportStream_StreamClosed;
            }
        }

        /// <summary>
        /// Unregisters only the current exportStream; subclasses that keep several streams must
        /// unregister the others.
        /// </summary>
        protected virtual void Close()
        {
            logger.DebugLvl("SolrExportHandler:Close", 5, "Closing export stream");
            Unregister(exportStream);
        }
    }
}
