/*
 * Cursor-paged variant of the JSON stream that can read several pages into one report writer.
 * Process still runs per page, but closing the writer and raising ProcessComplete wait until
 * SetJobCompleted is called. Each Write can also add a comma-separated line of five key fields to
 * commentsWriterfile before writing the report line.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using DM2WebLib.Utils;

namespace SolrIRPlugin
{
    public class SolrCursorJsonStream : SolrJsonStream
    {
        /// <summary>
        /// Left empty so the finally block of Process does not close the shared writer or set
        /// Completed after each page.
        /// </summary>
        protected override void OnProcessComplete(bool success)
        {
            // don't do anything here
        }

        protected override void ValidateItemCount(ulong count, string step)
        {
        }

        public override void SetJobCompleted(bool success)
        {
            // Runs the base completion, which closes ReportWriter, raises ProcessComplete and sets
            // Status to Completed or Failed.
            base.OnProcessComplete(success);
        }

        protected override bool Write(object obj)
        {
            JObject jsonObj = obj as JObject;

            if (this.commentsWriterfile != null)
            {
                // A field that was not requested, or that has a null value, gives an empty string
                // for the id columns and "0" for the three numeric columns.
                var id = (this.Fields.Contains(CVInfoRetrievalServiceNameSpace.SolrConstants.SolrField.Id)) ? Convert.ToString(((JValue)jsonObj[CVInfoRetrievalServiceNameSpace.SolrConstants.SolrField.Id])?.Value) : string.Empty;
                var ccn = (this.Fields.Contains(CVInfoRetrievalServiceNameSpace.SolrConstants.SolrField.DMCCN)) ? Convert.ToString(((JValue)jsonObj[CVInfoRetrievalServiceNameSpace.SolrConstants.SolrField.DMCCN])?.Value ?? 0) : "0";
                var am = (this.Fields.Contains(CVInfoRetrievalServiceNameSpace.SolrConstants.Keywords.AMID)) ? Convert.ToString(((JValue)jsonObj[CVInfoRetrievalServiceNameSpace.SolrConstants.Keywords.AMID])?.Value ?? 0) : "0";
                var bam = (this.Fields.Contains(CVInfoRetrievalServiceNameSpace.SolrConstants.Keywords.AMOF)) ? Convert.ToString(((JValue)jsonObj[CVInfoRetrievalServiceNameSpace.SolrConstants.Keywords.AMOF])?.Value ?? 0) : "0";
                var cgid = (this.Fields.Contains(CVInfoRetrievalServiceNameSpace.SolrConstants.Keywords.ContentId)) ? Convert.ToString(((JValue)jsonObj[CVInfoRetrievalServiceNameSpace.SolrConstants.Keywords.ContentId])?.Value) : string.Empty;

                // commentsWriterfile
                string line = string.Format("{0},{1},{2},{3},{4}", id, ccn, am, bam, cgid);
                // This line is written whether or not the report line below is written
                // successfully.
                this.commentsWriterfile.WriteLine(line);
            }
            return this.ReportWriter.WriteLine(this.Format(jsonObj));
        }
    }
}
