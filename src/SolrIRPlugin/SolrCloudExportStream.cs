/*
 * Reads a Solr cloud export response one document at a time and writes each wanted document as a
 * JSON line through the report writer. ReadToEnd replaces the JSON-stream parser: it takes
 * numFound into TotalHits and the duplicate group count into TotalGroupCount, writes only objects
 * that carry at least one requested field, and stops once a write fails. FormatJson builds a fresh
 * object holding just the requested fields in Fields order, running any configured converter over
 * the values first. Item counts are not checked here, so a mismatch with numFound does not fail
 * the job.
 */
using System;
using System.Linq;
using DM2WebLib.Utils;
using DM2WebLib.ValueConverter;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using SolrIRPlugin.Streaming;
using CVInfoRetrievalServiceNameSpace;

namespace SolrIRPlugin
{
    public class SolrCloudExportStream : SolrJsonStream
    {
        protected override ulong ReadToEnd()
        {
            ulong count = 0;
            JObject solrObj = null;
            bool writeSuccess = true;

            using (var reader = new SolrStream(this.inStream))
            {
                // ReadDoc is evaluated before writeSuccess, so after a failed write one more
                // document is read, but it is not written.
                while (reader.ReadDoc(out solrObj) && writeSuccess)
                {
                    CancelProcessToken.ThrowIfCancellationRequested();

                    // An error object throws here, with its text kept in ExceptionMsg, before any
                    // of the checks below.
                    ThrowIfSolrException(solrObj);
                    if (solrObj["numFound"] != null)
                    {
                        TotalHits = Convert.ToUInt64(solrObj["numFound"]);
                        LogUtil.getLogger().DebugLvl("SolrCloudExportStream:ReadToEnd", 1, "{0}: Total export results: [{1}]", CoreName, TotalHits);

                        // Save result as csv for zero records
                        if (TotalHits == 0)
                        {
                            // With zero hits the header object itself goes through Write, so the
                            // output still gets a line.
                            Write(solrObj);
                        }
                    }
                    else if (solrObj[StreamConstants.DUPLICATE_GROUP_COUNT] != null)
                    {
                        TotalGroupCount = Convert.ToUInt64(solrObj[StreamConstants.DUPLICATE_GROUP_COUNT]);
                        LogUtil.getLogger().DebugLvl("SolrCloudExportStream:ReadToEnd", 2, "Core:{0} Total duplicate group : [{1}]", CoreName, TotalGroupCount);
                    }
                    else if (solrObj.Properties().Any(p => this.Fields.Contains(p.Name)))
                    {
                        writeSuccess = Write(solrObj);
                        count++;
                    }
                }

                // The failure becomes an exception so that Process in the base class marks the
                // stream Failed and Read rethrows it.
                if (!writeSuccess)
                {
                    throw new Exception("Failed to write to csv");
                }
            }

            return count;
        }

        protected override void ValidateItemCount(ulong count, string step)
        {
        }

        /// <summary>
        /// Returns data unchanged when the field has no converter. Otherwise it returns the
        /// converter's result as a string, which is null if the converter returns null.
        /// </summary>
        protected string TransformField(string field, string data)
        {
            string msg = data;
            if (this.ConvertFields?.ContainsKey(field) ?? false)
            {
                msg = this.ConvertFields[field].convert(this.ConvertFields[field].converterInput, data)?.ToString();
            }
            return msg;
        }

        /// <summary>
        /// Format method, used to format the Solr output file in required .csv format
        /// </summary>
        public virtual JObject FormatJson(JObject objToWrite)
        {
            JObject formattedObj = new JObject();

            // For each field to be written
            foreach (var field in this.Fields)
            {
                JToken elem;
                // A field named twice in Fields is written once, and its first occurrence sets its
                // position.
                if (formattedObj.TryGetValue(field, out elem))  // continue if field already added
                {
                    continue;
                }

                var objValue = objToWrite[field];

                if (objValue != null && (this.ConvertFields?.ContainsKey(field) ?? false))
                {
                    if (objValue is JArray)
                    {
                        // The array inside objToWrite is changed in place. Its items are read as
                        // strings, the array is cleared, and it is refilled with the converted
                        // strings.
                        JArray jarray = ((JArray)objValue);
                        var arr = objValue.ToObject<List<string>>();
                        (jarray).RemoveAll();
                        arr.ForEach(v => { jarray.Add(this.TransformField(field, v)); });
                    }
                    else if (objValue is JValue)
                    {
                        var jvalue = objValue as Newtonsoft.Json.Linq.JValue;
                        // The value becomes the converter's string output, so a numeric value ends
                        // up as a string.
                        jvalue.Value = this.TransformField(field, jvalue.Value?.ToString());
                    }
                }
                formattedObj.Add(field, objValue);
            }

            return formattedObj;
        }

        /// <summary>
        /// For Solr cloud streaming, solr output will be directly added to new jObject 
        /// </summary>
        protected override bool Write(object obj)
        {
            var jsonObj = obj as JObject;

            // Single doc in each line
            return this.ReportWriter.WriteLine(this.FormatJson(jsonObj));
        }
    }
}
