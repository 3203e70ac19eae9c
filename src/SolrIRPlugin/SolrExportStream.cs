/*
 * Base for streams with two sides: one fills a CSV file through ReportWriter, the other serves
 * that file back as a read-only Stream. On the producing side, Process (often run through
 * ProcessAsync) moves Status from NotStarted to Reading and then to ReadingSuccees or Failed.
 * OnProcessComplete then closes the writer and sets Completed or Failed. On the reading side, Read
 * polls every 100 ms. It opens the single written file once Status leaves NotStarted, and at end
 * of file it keeps waiting until Status is Completed or Failed. Status and ExceptionMsg are the
 * state the two sides share.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using ExportStream = Pelvevel.InfoRetrieval.ExportStream;
using DM2WebLib;
using DM2WebLib.Utils;
using DM2WebLib.ValueConverter;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolrIRPlugin.Streaming;

namespace SolrIRPlugin
{
    /// <summary>
    /// This class helps to read from solr stream
    /// Stream reads the .csv as Solr output is streamed into csv file
    /// </summary>
    public abstract class SolrExportStream : ExportStream
    {
        /// <summary>
        /// Backing list that OutputFiles uses only while no ReportWriter is assigned.
        /// </summary>
        private List<string> outputFiles;
        /// <summary>
        /// Set by Close so that Dispose does not run Close a second time.
        /// </summary>
        private bool streamClosing;
        /// <summary>
        /// Read handle on the written CSV. Read opens it lazily and Close releases it.
        /// </summary>
        private FileStream outCsvStream = null;

        public enum FileProcessingStates
        {
            NotStarted = 0,
            Reading = 1,
            ReadingSuccees = 2,
            Failed = 3,
            Completed = 4

        }

        // Abstract methods
        public abstract void Process(bool enableAutoClose = true);

        protected abstract bool Write(object obj);

        public delegate void ProcessingCompleteHandler(string coreName, bool state);

        public SolrExportStream() : base("SolrExportStream")
        {
            CoreName = "core";
            DirPath = DM2WebLib.dmConf.getRestoreFolderPath();
        }

        /// <summary>
        /// Gets or sets input stream of Solr output to be processed
        /// </summary>
        public Stream InputStream
        {
            get
            {
                return inStream;
            }

            set
            {
                // The current input stream is closed before it is replaced.
                if (inStream != null)
                {
                    inStream.Close();
                }
                inStream = value;
            }
        }
        /// <summary>
        /// Contains list of fields which are to be written to csv
        /// </summary>
        public string[] Fields { get; set; }

        public Dictionary<string, ValueConverterInput> ConvertFields { get; set; }

        public string CoreName { get; set; }

        public string DirPath { get; set; }

        public string CursorPath { get; set; }

        public int SolrStatus { get; set; }

        public int Rows { get; set; }

        public string ExceptionMsg { get; set; }

        public FileProcessingStates Status { get; set; }

        public CancellationToken CoreToken { get; set; }

        public CancellationToken CancelProcessToken { get; set; }

        public string FilePrefix { get; set; }

        public ReportWriter ReportWriter { get; set; }

        public StreamWriter commentsWriterfile { get; set; }

        public override List<string> OutputFiles
        {
            get
            {
                // Once a writer exists, its list of written files takes precedence over any list
                // assigned through the setter.
                return ReportWriter != null ? this.ReportWriter.WrittenFiles : this.outputFiles;
            }
            set
            {
                this.outputFiles = value;
            }
        }

        /// <summary>
        /// Async Task for which helps to process in parallel for core cycles
        /// </summary>
        public Task ProcessAsync()
        {
            // If the token is already cancelled, the task is cancelled without running Process.
            // Process also checks cancellation while reading.
            return Task.Run(() =>
            {
                this.Process(true);
            }, this.CancelProcessToken);
        }

        public event ProcessingCompleteHandler ProcessComplete;
        protected virtual void OnProcessComplete(bool success)
        {
            try
            {
                if (this.ReportWriter != null)
                {
                    // The writer is closed before Status becomes Completed, so Read only treats
                    // end of file as final after the file is complete.
                    this.ReportWriter.Close();
                }
                if (ProcessComplete != null)
                {
                    this.ProcessComplete(this.CoreName, success);
                }
                this.Status = success ? FileProcessingStates.Completed : FileProcessingStates.Failed;
            }
            catch (Exception ex)
            {
                // Exceptions from the writer or the handlers are only logged, and the Status line
                // is skipped when one occurs.
                LogUtil.getLogger().DebugLvl("OnProcessComplete", 1, "Failed to mark process complete {0}", ex.Message);
            }
        }


        public override bool CanRead
        {
            get
            {
                // Only Failed makes the stream unreadable. NotStarted and Reading still report
                // true because Read waits for data.
                return this.Status != FileProcessingStates.Failed;
            }
        }

        public virtual void InitWriter()
        {
            // An assigned writer is kept as it is. Otherwise the file name prefix is FilePrefix,
            // or CoreName when FilePrefix is empty.
            if (ReportWriter == null)
            {
                this.ReportWriter = new csvWriter(this.DirPath, string.IsNullOrEmpty(this.FilePrefix) ? this.CoreName : this.FilePrefix);
                this.ReportWriter.MaxLines = -1;
            }
        }

        public event System.EventHandler StreamClosed;

        /// <summary>
        /// Close method used to close the filestream in which the solr output is written to file
        /// </summary>
        public override void Close()
        {
            LogUtil.getLogger().DebugLvl("SolrExportStream:Close", 5, "Closing SolrExportStream");

            streamClosing = true;
            if (this.outCsvStream != null)
            {
                this.outCsvStream.Close();
                this.outCsvStream = null;
            }

            if (StreamClosed != null)
            {
                LogUtil.getLogger().DebugLvl("SolrExportStream:Close", 5, "Raising StreamClosed event handler...");
                this.StreamClosed(this, null);
            }

            base.Close();
        }

        /// <summary>
        /// Dispose method used to dispose the filestream in which the solr output is written to file
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            LogUtil.getLogger().DebugLvl("SolrExportStream:Dispose", 10, "Disposing SolrExportStream");

            if (!streamClosing)
            {
                // Close runs once, whether the caller calls Close or only disposes.
                this.Close();
            }

            base.Dispose(disposing);
        }
        public virtual void SetJobCompleted(bool success)
        {
        }

        /// <summary>
        /// Overriden method from .Net
        /// Reads data from the csv file
        /// </summary>
        /// <returns>amount of data read from the csv file </returns>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = 0;
            StopTimer();
            try
            {
                do
                {
                    // This is checked on every pass, so a failure on the producing side surfaces
                    // in the reader as an exception carrying ExceptionMsg.
                    if (this.Status == FileProcessingStates.Failed)
                    {
                        throw new Exception(string.IsNullOrEmpty(this.ExceptionMsg) ?
                            "Failed to read stream output from solr" :
                            this.ExceptionMsg);
                    }

                    if (this.Status != FileProcessingStates.NotStarted)
                    {
                        // FileShare.ReadWrite lets the writer keep appending while this handle
                        // reads, and the handle is opened only once.
                        if (outCsvStream == null && this.ReportWriter != null && this.ReportWriter.WrittenFiles != null && this.ReportWriter.WrittenFiles.Any())
                        {
                            // Streamed reading follows exactly one file, so a writer that has
                            // produced more than one file fails the read.
                            if (this.ReportWriter.WrittenFiles.Count() > 1)
                            {
                                throw new Exception("Multiple output csv files found. Streamed Mode can read only one csv");
                            }

                            LogUtil.getLogger().DebugLvl("SolrExportStream:Read", 4, "Opening fileStream {0} to read", this.ReportWriter.WrittenFiles[0]);
                            outCsvStream = new FileStream(this.ReportWriter.WrittenFiles[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        }

                        if (outCsvStream != null)
                        {
                            read = outCsvStream.Read(buffer, offset, count);
                        }

                        if (read == 0)
                        {
                            // Reaching end of file ends the read only when processing is finished.
                            // ReadingSuccees still waits, because Completed is set later by
                            // OnProcessComplete.
                            if (this.Status == FileProcessingStates.Failed ||
                                this.Status == FileProcessingStates.Completed)
                            {
                                LogUtil.getLogger().DebugLvl("SolrExportStream:Read", 2, "Breaking out of read loop as status is failed or it completed processing");
                                break;
                            }
                        }
                        LogUtil.getLogger().DebugLvl("SolrExportStream:Read", 20, "Read {0} bytes from csv file ...", read);
                    }

                    if (read == 0)
                    {
                        LogUtil.getLogger().DebugLvl("SolrExportStream:Read", 10, "Waiting to read as output csv file is not ready...");
                        // Both a NotStarted stream and a file that has not grown yet land here.
                        // The loop retries every 100 ms until bytes arrive or processing ends.
                        Thread.Sleep(100);
                    }
                }
                while (read == 0);
            }
            catch (Exception ex)
            {
                LogUtil.getLogger().DebugLvl("SolrExportStream:Read", 1, "Exception in reading from output csv stream {0}", ex.Message);
                throw;
            }
            finally
            {
                StartTimer();
            }
            // Returning 0 happens only after Completed or Failed, which marks the end of the
            // stream.
            return read;
        }

    }
}
