/*
 * Exposes an already written export file as a readable stream. The constructor opens the file,
 * Read passes bytes straight through from it, and Close releases the file, then every source
 * stream, then the base. Process and Write throw, because this stream only reads.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using DM2WebLib;
using DM2WebLib.Utils;
using DM2WebLib.DM2Cache;
using SolrIRPlugin.Streaming;

namespace SolrIRPlugin
{
    public class SolrExportFileStream : SolrExportStream
    {
        private CVFileStream filestream;

        public List<SolrExportStream> SourceStreams { get; set; }

        public SolrExportFileStream(string fileToRead)
        {
            try
            {
                filestream = new CVFileStream(fileToRead, null, false);
            }
            catch (Exception ex)
            {
                LogUtil.getLogger().DebugLvl("SolrExportFileStream", 1, "Failed to open file " + fileToRead + " with exception " + ex.Message);
                // The error is logged and then rethrown, so the object is not built when the file
                // cannot be opened.
                throw;
            }
        }

        public override void Process(bool enableAutoClose = true)
        {
            throw new NotSupportedException("Process is not supported for file streams");
        }

        protected override bool Write(object obj)
        {
            throw new NotSupportedException("Write is not supported for file streams");
        }

        public override void Close()
        {
            if (filestream != null)
            {
                filestream.Close();
                filestream = null;
            }

            if (SourceStreams?.Count > 0)
            {
                // Source streams are closed together with this one, so callers must not keep using
                // them afterwards.
                SourceStreams.ForEach(s => s.Close());
            }

            base.Close();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = 0;
            // The timer is stopped for the length of the read and restarted in finally, even when
            // the read throws.
            StopTimer();
            try
            {
                if (filestream == null)
                {
                    // After Close the handle is null and Read returns 0, which a Stream caller
                    // treats as end of data.
                    LogUtil.getLogger().DebugLvl("SolrExportStream:Read", 1, "Input file stream is null");
                }
                else
                {
                    read = filestream.Read(buffer, offset, count);
                }
            }
            catch (Exception ex)
            {
                LogUtil.getLogger().logException("SolrExportStream:Read", ex);
                throw;
            }
            finally
            {
                StartTimer();
            }
            return read;
        }
    }
}
