/*
 * Parses a standard Solr JSON select response as it streams in, using JsonTextReader. It first
 * collects the header values status, numFound and rows until the docs property. Each document
 * object is then loaded and written as one CSV line, and a trailing nextCursorMark is kept in
 * CursorPath. Process wraps ReadToEnd, checks the count, sets Status, and always finishes through
 * OnProcessComplete.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DM2WebLib.Utils;
using DM2WebLib.ValueConverter;
using System.Collections.Generic;

namespace SolrIRPlugin
{
    public class SolrJsonStream : SolrExportStream
    {
        public SolrJsonStream()
        {
        }

        protected void ThrowIfSolrException(JObject obj)
        {
            // A response object with an EXCEPTION property throws. Its text is kept in
            // ExceptionMsg so that Read can raise it later.
            if (obj["EXCEPTION"] != null)
            {
                this.ExceptionMsg = (obj["EXCEPTION"]).ToString();
                throw new Exception(this.ExceptionMsg);
            }
        }

        protected virtual ulong ReadToEnd()
        {
            ulong count = 0;
            bool read = true;
            using (StreamReader streamReader = new StreamReader(this.inStream))
            using (JsonTextReader jsonReader = new JsonTextReader(streamReader) { DateParseHandling = DateParseHandling.None })
            {
                while (read)
                {
                    this.CoreToken.ThrowIfCancellationRequested();
                    this.CancelProcessToken.ThrowIfCancellationRequested();

                    // If the stream ends before a docs property appears, Read returns false and
                    // the loop exits.
                    read = jsonReader.Read();
                    if (jsonReader.TokenType == JsonToken.PropertyName)
                    {
                        if (jsonReader.Value.ToString() == "status")
                        {
                            // Moves from the property name to its value token.
                            jsonReader.Read();
                            SolrStatus = Convert.ToInt32(jsonReader.Value);
                            LogUtil.getLogger().DebugLvl("SolrJSonStream:ReadToEnd", 2, "Core:{0}  Solr Status: [{1}]", CoreName, SolrStatus);
                        }
                        else if (jsonReader.Value.ToString() == "numFound")
                        {
                            jsonReader.Read();
                            TotalHits = Convert.ToUInt64(jsonReader.Value);
                            LogUtil.getLogger().DebugLvl("SolrJSonStream:ReadToEnd", 1, "Core:{0} Total export results: [{1}]", CoreName, TotalHits);
                        }
                        else if (jsonReader.Value.ToString() == "rows")
                        {
                            jsonReader.Read();
                            Rows = Convert.ToInt32(jsonReader.Value);
                            LogUtil.getLogger().DebugLvl("SolrJSonStream:ReadToEnd", 2, "Core:{0}  Total Rows: [{1}]", CoreName, Rows);
                        }
                        else
                        {
                            if (jsonReader.Value.ToString() == "docs")
                            {
                                break;
                            }
                        }
                    }
                }

                // With no hits and a nonzero status, the rest of the response is searched for an
                // error object to throw. If none is found, the reader is left at the end and the
                // loops below read nothing.
                if (TotalHits == 0 && SolrStatus != 0)
                {
                    while (jsonReader.Read())
                    {
                        if (jsonReader.TokenType == JsonToken.StartObject)
                        {
                            var jsonObj = JObject.Load(jsonReader);
                            this.ThrowIfSolrException(jsonObj);
                        }
                    }
                }

                bool writeSuccess = true;
                // The first token after docs is StartArray, which matches none of the cases and is
                // skipped. JObject.Load consumes any arrays nested inside a document, so EndArray
                // here only matches the end of docs.
                while (jsonReader.Read() && jsonReader.TokenType != JsonToken.EndArray && writeSuccess)
                {
                    this.CoreToken.ThrowIfCancellationRequested();

                    if (jsonReader.TokenType == JsonToken.StartObject)
                    {
                        var jsonObj = JObject.Load(jsonReader);
                        writeSuccess = this.Write(jsonObj);
                        // The count includes a document whose write returned false; the loop stops
                        // on the next check.
                        count++;
                    }
                }

                // read cursor mark data
                read = jsonReader.Read();
                // The rest of the response is scanned for nextCursorMark. If it appears more than
                // once, the last value wins.
                while (read)
                {
                    if (jsonReader.TokenType == JsonToken.PropertyName &&
                        jsonReader.Value.ToString() == "nextCursorMark")
                    {
                        jsonReader.Read();
                        this.CursorPath = jsonReader.Value.ToString();
                        LogUtil.getLogger().DebugLvl("SolrJSonStream:ReadToEnd", 2, "Core:{0}  Cursor Mark: [{1}]", CoreName, CursorPath);
                    }
                    read = jsonReader.Read();
                }
            }

            return count;
        }

        /// <summary>
        /// Dump the Solr Stream to .csv file
        /// </summary>
        public override void Process(bool enableAutoClose = true)
        {
            ulong count = 0;
            Stopwatch dtimer = new Stopwatch();
            dtimer.Start();
            try
            {
                this.InitWriter();
                this.Status = FileProcessingStates.Reading;

                // The timer stays stopped while reading, and it is restarted only when
                // enableAutoClose is true.
                StopTimer();
                this.TotalRecordsRead = count = this.ReadToEnd();
                LogUtil.getLogger().DebugLvl("SolrJsonStream:Start", 1, "{0}: {1} items read from stream and given to processing out of {2} ", this.CoreName, count, TotalHits);

                // A count mismatch throws here and goes to the catch below, so the stream ends
                // Failed even though every line was written.
                this.ValidateItemCount(count, "Read");
                this.Status = FileProcessingStates.ReadingSuccees;
            }
            catch (Exception ex)
            {
                this.Status = FileProcessingStates.Failed;
                this.ExceptionMsg = ex.Message;
                LogUtil.getLogger().logException("SolrJsonStream:Start", ex);
            }
            finally
            {
                dtimer.Stop();
                LogUtil.getLogger().DebugLvl("SolrJsonStream:Start", 2, "{0}: Time taken to dump to csv {1} ms", CoreName, dtimer.ElapsedMilliseconds);
                if (enableAutoClose)
                {
                    StartTimer();
                }
                // The result is true only when reading reached ReadingSuccees. A failure on the
                // way passes false, and the stream ends Failed.
                this.OnProcessComplete(this.Status == FileProcessingStates.ReadingSuccees);
            }
        }

        protected virtual void ValidateItemCount(ulong count, string step)
        {
            // With no rows value, the count must equal numFound: for example Rows 0, TotalHits 50,
            // count 48 throws. With rows set and some hits, the count must equal rows: Rows 10,
            // TotalHits 25 passes on count 10 and throws on count 5.
            if (Rows == 0 && TotalHits != count)
            {
                throw new Exception($"{CoreName}: Number of objects {step} from stream [{count}] doesnt match totalHits in solr response {TotalHits}");
            }
            else if (Rows != 0 && TotalHits != 0 && Rows != (long)count)
            {
                throw new Exception($"{CoreName}: Number of objects {step} from stream [{count}] doesnt match rows in solr response {Rows}");
            }
        }

        /// <summary>
        /// Format method, used to format the Solr output file in required .csv format
        /// </summary>
        public virtual string Format( JObject objToWrite)
        {
            // Set objToWrite to outMsg string
            StringBuilder outMsgBuilder = new StringBuilder();
            foreach (var field in this.Fields)
            {
                var elem = objToWrite[field];

                if (elem != null)
                {
                    if (elem is JArray)
                    {
                        var jarray = (JArray)elem;
                        if (jarray != null)
                        {
                            // Array items are joined with commas, inner quotes are doubled, and
                            // the whole value is wrapped in quotes, so it stays one CSV column.
                            outMsgBuilder.Append("\"" + string.Join(",", jarray).Replace("\"", "\"\"") + "\"");
                        }
                    }
                    else if (elem is JValue)
                    {
                        var data = ((JValue)elem).Value.ToString();
                        outMsgBuilder.Append(this.ReportWriter.HandleSpecialChars(data, true));
                    }
                }

                // A comma follows every field, including missing ones, so a missing field becomes
                // an empty column and the columns stay aligned with Fields.
                outMsgBuilder.Append(',');
            }

            var outMsg = outMsgBuilder.ToString();
            // Drops the trailing comma. With an empty Fields list the result is an empty string.
            return outMsg.Length > 0 ? outMsg.Remove(outMsg.Length - 1) : outMsg;
        }

        protected override bool Write(object obj)
        {
            JObject jsonObj = obj as JObject;
            return this.ReportWriter.WriteLine(this.Format(jsonObj));
        }
    }
}
