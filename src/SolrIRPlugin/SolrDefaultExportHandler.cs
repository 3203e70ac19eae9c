/*
 * Runs one export query per host in turn. Each response is wrapped in an export stream and
 * processed either inline or on a long-running task, with at most two tasks running at once. With
 * more than one host, each stream writes its own CSV, and each core's output files are fed to one
 * shared MergeSort that orders rows by the first sort field. The merge's completion sets
 * completeEvent, which Export waits on with a timeout. With one host, the single stream's
 * completion sets it instead. A failure in any core cancels coreToken, which stops further queries
 * and cancels the merge. syncObj guards coreStreams and the counters, which the query loop and the
 * completion callbacks (possibly on task threads) both touch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelvevel.InfoRetrieval;
using DM2WebLib;
using DM2WebLib.Utils;
using Utilities;

namespace SolrIRPlugin
{
    public class SolrDefaultExportHandler : SolrExportHandler
    {
        /// <summary>
        /// Keyed by "Core_N". Created lazily inside Export and looked up by
        /// exportStream_ProcessComplete to find a finished core's output files.
        /// </summary>
        protected Dictionary<string, SolrExportStream> coreStreams;

        /// <summary>
        /// Holds the tasks started in parallel mode, keyed by core name. Add throws if the same
        /// name is added twice.
        /// </summary>
        protected Dictionary<string, Task> coreTasks = new Dictionary<string, Task>();
        protected int coreNr;

        /// <summary>
        /// Shared by every core. It is handed to each stream and task, and once cancelled, Export
        /// stops sending queries to the remaining hosts.
        /// </summary>
        protected CancellationTokenSource coreToken = new CancellationTokenSource();
        private object syncObj = new object();


        /// <summary>
        /// Set on every completion callback. OnComplete reports a failed merge against this core.
        /// </summary>
        protected string lastProcessedCore = string.Empty;

        /// <summary>
        /// Counts completion callbacks whether they succeeded or not. The merge is finalized when
        /// this reaches numberOfCores.
        /// </summary>
        protected int processedCores;

        protected bool sortAsc;

        /// <summary>
        /// Stays -1 until Export resolves the first sort field's position in Fields, which it does
        /// only for multiple hosts.
        /// </summary>
        protected int sortColIndex = -1;
        protected Type sortType = typeof(string);

        protected MergeSort coreSort;

        /// <summary>
        /// Incremented by Export when a task starts and decremented on each completion. Export
        /// polls it to cap concurrent cores at two.
        /// </summary>
        protected int currentParallelCores;

        protected List<string> mergedOuput;
        /// <summary>
        /// Replaced with hosts.Count at the start of Export. CreateExportStream branches on it, so
        /// it must be set before any stream is created.
        /// </summary>
        protected int numberOfCores = 1;
        /// <summary>
        /// Set by OnComplete. With more than one host, Export blocks on it before building its
        /// result.
        /// </summary>
        private AutoResetEvent completeEvent = new AutoResetEvent(false);

        public SolrDefaultExportHandler(SolrQueryLayer baseQueryLayer) : base(baseQueryLayer)
        {
            // Because of this, PreProcessExport skips SetStatsQuery for this handler.
            enableStats = false;
        }

        public override SolrExportStream CreateExportStream(string coreName, Stream input)
        {
            // The base call also assigns the exportStream field, so that field always refers to
            // the most recently created core stream.
            exportStream = base.CreateExportStream(coreName, input);

            exportStream.ProcessComplete += exportStream_ProcessComplete;
            exportStream.CoreToken = coreToken.Token;
            // With several hosts, each core gets its own csvWriter in the download path, named
            // after the core, replacing the shared writer set by the base. Each core's output can
            // then be merged separately. The merge sort itself is built only on the first call.
            if (numberOfCores > 1)
            {
                exportStream.ReportWriter = new csvWriter(exportInput.downloadPath, coreName);
                CreateMergeSort();
            }
            return exportStream;
        }

        protected virtual void CreateMergeSort()
        {
            // Only the first core creates the merge. Later cores reuse it, so the sort column,
            // direction and type must already be resolved by Export.
            if (coreSort == null)
            {
                coreSort = new MergeSort();
                coreSort.MaxParallelMerges = (int)ExportConstants.MaxParallelMerge;
                coreSort.OnePassMerge = ExportConstants.OnePassMerge;
                coreSort.DirPath = exportInput.downloadPath;
                logger.DebugLvl("SolrDefaultExportHandler:CreateMergeSort", 2,
                    "Initializing merge sort with col {0} , Asc:{1} and Type:{2} ",
                    sortColIndex, sortAsc, sortType);
                coreSort.SortAsc = sortAsc;
                coreSort.DataType = sortType;
                coreSort.Column = sortColIndex;
                // The merged rows go to the caller's report writer. The "as" cast yields null when
                // that writer is not a csvWriter.
                coreSort.FinalWriter = exportInput.reportWriter as csvWriter;
                coreSort.MergeComplete += coreSort_MergeComplete;
                // In parallel-merge mode the merge starts now and files are added as each core
                // finishes. Otherwise files are only collected, and Merge runs once all cores are
                // done.
                if (!ExportConstants.SyncMultiNodeMerge)
                {
                    logger.DebugLvl("SolrDefaultExportHandler:CreateMergeSort", 2,
                        "MultiNode merge is configured to be parallel. So starting the merge now... ");
                    coreSort.BeginMerge();
                }
            }
        }

        /// <summary>
        /// Called when the merge completes, or directly when a single host finishes. Null output,
        /// or any listed file that does not exist, counts as failure and triggers cancellation. The
        /// output is still stored and the event set, so Export's wait returns either way.
        /// </summary>
        protected virtual void OnComplete(List<string> output)
        {
            try
            {
                logger.DebugLvl("SolrDefaultExportHandler:OnComplete", 2, "Final output: {0}",
                    output != null ? string.Join(",", output) : "null");

                if (output == null || !output.All(f => CVFile.Exists(f)))
                {
                    logger.DebugLvl("SolrDefaultExportHandler:OnComplete", 2,
                        "Merge failed.. Cancelling all core processing");
                    OnCoreFailure(lastProcessedCore);
                }

                logger.DebugLvl("SolrDefaultExportHandler:OnComplete", 2, "Setting complete event");
                mergedOuput = output;
                completeEvent.Set();
            }
            catch (Exception ex)
            {
                logger.logException("SolrDefaultExportHandler:OnComplete", ex);
            }
        }

        /// <summary>
        /// Bridges the merge's completion event to OnComplete, passing along the merged file list.
        /// </summary>
        protected virtual void coreSort_MergeComplete(List<string> mergedFile)
        {
            logger.DebugLvl("SolrDefaultExportHandler:OnCoreMergeComplete", 2, "Merged output: {0}",
                mergedFile != null ? string.Join(",", mergedFile) : "null");
            OnComplete(mergedFile);
        }

        /// <summary>
        /// Acts only with more than one host and only on the first failure, because the
        /// IsCancellationRequested check makes repeat calls do nothing. Cancelling coreToken stops
        /// the query loop and tasks not yet started; the merge is then cancelled separately.
        /// </summary>
        protected void OnCoreFailure(string core)
        {
            if (numberOfCores > 1 && !coreToken.IsCancellationRequested)
            {
                logger.DebugLvl("SolrDefaultExportHandler:OnCoreFail", 2,
                    "Cancelling other cores procesing as processing of {0} failed ", core);
                coreToken.Cancel();
                logger.DebugLvl("SolrDefaultExportHandler:OnCoreFail", 2,
                    "Cancelling other cores procesing completed");
                if (coreSort != null)
                {
                    logger.DebugLvl("SolrDefaultExportHandler:OnCoreFail", 2,
                        "Cancelling the merge as processing of {0} failed ", core);
                    coreSort.CancelMerge();
                }
            }
        }


        /// <summary>
        /// Runs once per core when its stream finishes, possibly on a task thread, so the whole
        /// update is done under syncObj. Example with three hosts: the third callback makes
        /// processedCores 3, which equals numberOfCores, so Merge or EndMerge is called. A failed
        /// core still counts toward processedCores but adds no files.
        /// </summary>
        protected virtual void exportStream_ProcessComplete(string CoreName, bool success)
        {
            try
            {
                lock (syncObj)
                {
                    lastProcessedCore = CoreName;
                    currentParallelCores--;
                    processedCores++;

                    logger.DebugLvl("SolrDefaultExportHandler:exportStream_ProcessComplete", 2,
                        "ProcessCompleted received for core : {0} with status {1} . Total cores processed so far {2}", CoreName, success, processedCores);
                    if (coreSort != null && success)
                    {
                        //submit the merge sort..
                        if (!coreToken.IsCancellationRequested)
                        {
                            // A successful core whose stream produced no output files is counted
                            // but contributes nothing to the merge.
                            if (coreStreams[CoreName].OutputFiles != null)
                            {
                                logger.DebugLvl("SolrDefaultExportHandler:exportStream_ProcessComplete", 2,
                                    "Adding file {0}:[{1}] to merge", CoreName, string.Join(",", coreStreams[CoreName].OutputFiles));
                                coreSort.AddFile(coreStreams[CoreName].OutputFiles);
                            }
                            if (processedCores == numberOfCores)
                            {
                                logger.DebugLvl("SolrDefaultExportHandler:exportStream_ProcessComplete", 2,
                                    "ProcessCompleted received for all cores .. Signal End Merge");
                                if (ExportConstants.SyncMultiNodeMerge)
                                {
                                    coreSort.Merge();
                                }
                                else
                                {
                                    coreSort.EndMerge();
                                }
                            }
                        }
                    }
                    // With one host there is no merge, so the stream's own files, or null on
                    // failure, go straight to OnComplete.
                    if (numberOfCores == 1)
                    {
                        OnComplete(success ? coreStreams[CoreName].OutputFiles : null);
                    }
                }
            }
            catch(Exception ex)
            {
                // Exceptions are only logged here. The finally block below still runs, so a failed
                // core still cancels the others.
                LogUtil.getLogger().DebugLvl("SolrDefaultExportHandler:exportStream_ProcessComplete", 1,
                    "Exception thrown {0}", ex.Message);
            }
            finally
            {
                // Failure handling sits in finally so cancellation of the other cores happens even
                // if the locked block threw.
                if (!success)
                {
                    if (numberOfCores > 1)
                    {
                        OnCoreFailure(CoreName);
                    }
                }
            }
        }

        /// <summary>
        /// Besides the base StreamClosed handler, this also detaches the completion handler and the
        /// merge handler.
        /// </summary>
        protected override void Unregister(SolrExportStream stream)
        {
            if (stream != null)
            {
                stream.ProcessComplete -= exportStream_ProcessComplete;
                stream.StreamClosed -= exportStream_StreamClosed;
            }

            if (coreSort != null)
            {
                coreSort.MergeComplete -= coreSort_MergeComplete;
            }
        }

        /// <summary>
        /// Unregisters every core stream, then lets the base unregister the current exportStream.
        /// </summary>
        protected override void Close()
        {
            logger.DebugLvl("SolrDefaultExportHandler:Close", 2, "De -Registering all core streams event handlers");
            // The braceless if covers the whole foreach; coreStreams is null if Export never got
            // as far as creating a stream.
            if(coreStreams != null)
            foreach (var coreName in coreStreams.Keys)
            {
                Unregister(coreStreams[coreName]);
            }
            base.Close();
        }

        /// <summary>
        /// Export-handler settings: docValues are used, sorting by score is off, and the query uses
        /// the EXPORT format without multi-node parameters. These must be set before
        /// base.SetQueryParams and before the query builder is created.
        /// </summary>
        public override void SetQueryParams()
        {
            MultiNodeSupport = false;
            UseDocValues = true;
            DisableSortByScore = true;
            EnableDefaultFacets = false;
            EnableFacetQuery = false;
            DisableTransformationRule = true;
            handlerType = (int)QueryFormat.EXPORT;
            base.SetQueryParams();
        }

        public override Stream Export(string queryString, uint pageSize, ulong offset, ExportResultsInput expInput)
        {
            CVStream ret = null;

            // A field list is required, and paging is rejected; both are checked before any host
            // is contacted.
            if (Fields == null || Fields.Count == 0)
            {
                throw new Exception("Export handler cannot work without fields list (fl)");
            }

            if (pageSize != 0 || offset != 0)
            {
                throw new Exception("Export handler doesnt support pagination");
            }

            numberOfCores = hosts.Count;

            if (numberOfCores > 1)
            {
                // Only the first sort field drives the merge. ElementAt(0) throws if SortFields is
                // empty. The column is found case-insensitively in Fields, for example Fields [id,
                // size, name] with sort field "Size" gives column 1.
                var sortField = SortFields.Keys.ElementAt(0);
                sortType = GetSolrFieldType(sortField);
                sortColIndex = Fields.FindIndex(f => string.Equals(f, sortField, StringComparison.OrdinalIgnoreCase));
                if (sortColIndex == -1)
                {
                    throw new Exception("Export sort param cannot be found in field list..");
                }
                sortAsc = SortFields[sortField] == SolrQuery.Order.asc;
            }

            var coreNr = 0;
            var coreName = string.Empty;
            try
            {
                foreach (var hostinfo in hosts)
                {
                    // Cores are named Core_0, Core_1 and so on, in host order; this name keys
                    // coreStreams, coreTasks and the per-core CSV writer.
                    coreName = string.Format("Core_{0}", coreNr++);
                    if (!coreToken.IsCancellationRequested)
                    {
                        // Points the engine at this host, then runs the base export, which
                        // rebuilds the query and posts it.
                        InitializeSolrEngine(hostinfo);
                        Stream coreStream = base.Export(queryString, 0, 0, expInput);
                        exportStream = CreateExportStream(coreName, coreStream);
                        if (coreStreams == null)
                        {
                            coreStreams = new Dictionary<string, SolrExportStream>();
                        }

                        lock (syncObj)
                        {
                            coreStreams[coreName] = exportStream;
                        }

                        // Parallel processing applies only with several hosts and when synchronous
                        // processing is not configured.
                        if (!ExportConstants.SyncMultiNodeProcessing && numberOfCores > 1)
                        {
                            var factory = new TaskFactory(TaskCreationOptions.LongRunning,
                                TaskContinuationOptions.None);
                            logger.DebugLvl("SolrDefaultExportHandler:Export", 1,
                                "{0} : Export query returned. Starting new task to process the result", coreName);
                            // A local copy is captured because the exportStream field is
                            // overwritten on the next iteration, and the lambda must process this
                            // core's stream.
                            var streamToProcess = exportStream;
                            // Passing coreToken means a task that has not started yet will not run
                            // once cancellation has been requested.
                            coreTasks.Add(coreName, factory.StartNew(() => { streamToProcess.Process(false); },
                                coreToken.Token));
                            // After counting this task, Export polls once a second until fewer
                            // than two cores are running, or cancellation is requested, before
                            // querying the next host.
                            lock (syncObj)
                            {
                                currentParallelCores++;
                            }
                            //allow two cores to process parallely..
                            while (currentParallelCores >= 2 && !coreToken.IsCancellationRequested)
                            {
                                logger.DebugLvl("SolrDefaultExportHandler:Export", 5,
                                    "2 cores requests are being processed. Wait for one of them to complete");
                                Thread.Sleep(1000);
                            }
                        }
                        else
                        {
                            logger.DebugLvl("SolrDefaultExportHandler:Export", 1,
                                "{0} : Export query returned. Process the core result before submitting next query",
                                coreName);
                            // In download mode this blocks until the core is processed. In
                            // streamed mode it only starts an async task and returns.
                            ProcessStream(exportStream);
                        }
                    }
                    else
                    {
                        logger.DebugLvl("SolrDefaultExportHandler:Export", 1,
                            "One of the core processing failed. Cancellation of export in progress.. Not submitting the query to next cores");
                        // Reached when an earlier core failed. The catch below closes every stream
                        // and rethrows.
                        throw new Exception(
                            "One of the core processing failed. Cancellation of export in progress.. Not submitting the query to next cores");
                    }
                }

                if (numberOfCores > 1)
                {
                    //wait for complete event..
                    logger.DebugLvl("SolrDefaultExportHandler:Export", 2,
                        "Submitted requested to all cores. Waiting for complete event");
                    // The timeout is in minutes, 40 by default, and is converted to milliseconds:
                    // 40 × 60 × 1000 = 2,400,000.
                    var exportMergeTimeout = dmConf.GetWebSearchServerRegistrySettingAsNumber("ExportMergeTimeout", 40); //40mins by default..
                    if (!completeEvent.WaitOne((int) exportMergeTimeout * 60 * 1000)) // for task complete
                    {
                        throw new Exception(string.Format("Merge of the cores output did not complete in {0} minutes", exportMergeTimeout));
                    }
                }

                if (numberOfCores == 1)
                {
                    ret = exportStream;
                }
                else
                {
                    //find total of all streams..
                    var total = (ulong) coreStreams.Sum(s => (decimal) s.Value.TotalHits);
                    // The total just above is summed through decimal because LINQ's Sum has no
                    // ulong overload. Only the download-mode branch below uses it.
                    if (exportInput.streamedMode)
                    {
                        // mergedOuput is null or empty when the merge failed. ret then stays null,
                        // and Export returns null.
                        if (mergedOuput?.Count > 0)
                        {
                            // Only the first merged file is streamed to the client; the core
                            // streams are attached as its source streams.
                            var stream = new SolrExportFileStream(mergedOuput[0]);
                            stream.StreamClosed += exportStream_StreamClosed;
                            stream.SourceStreams = coreStreams.Values.ToList();
                            ret = exportStream = stream;
                        }
                        else
                        {
                            LogUtil.getLogger().DebugLvl("SolrDefaultExportHandler:Export", 1, "No output file found to stream to client. Check previous logs for errors");
                        }
                    }
                    else
                    {
                        // In download mode the core streams are closed and a new stream carries
                        // the summed hit count and the merged file list. Its StreamClosed handler
                        // drives cleanup in the base handler.
                        foreach (var stream in coreStreams.Values)
                        {
                            stream.Close();
                        }

                        exportStream = GetExportStream();
                        exportStream.StreamClosed += exportStream_StreamClosed;
                        exportStream.TotalHits = total;
                        exportStream.TotalRecordsRead = total;
                        exportStream.OutputFiles = mergedOuput;
                        ret = exportStream;
                    }
                }
            }
            catch (Exception ex)
            {
                // On any failure, the other cores are cancelled (several hosts only), every core
                // stream is closed, and the exception is rethrown.
                logger.logException("SolrDefaultExportHandler:Export", ex);
                OnCoreFailure(coreName);
                if (coreStreams?.Values?.Count > 0)
                {
                    foreach (var stream in coreStreams.Values)
                    {
                        stream.Close();
                    }
                }

                throw;
            }

            return ret;
        }
    }
}
