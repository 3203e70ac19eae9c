using System;
using System.Collections.Generic;
using System.IO;
using DM2WebLib;
using DM2WebLib.Utils;
using DM2WebLib.ValueConverter;

namespace Pelvevel.InfoRetrieval
{
    /// <summary>
    /// Query layer of a search engine plug-in, as the information-retrieval service loads it.
    /// </summary>
    public interface IQueryLayer
    {
    }

    /// <summary>
    /// A Solr core the service hands to the plug-in.
    /// </summary>
    public class HostInfo
    {
        /// <summary>URL of the core, e.g. http://127.0.0.1:8983/solr/core1</summary>
        public string url;
        public bool isCloudMode;
        public bool isV2Schema;
    }

    /// <summary>
    /// Response of an index write: Solr's status and its error message, if any.
    /// </summary>
    public class CVSearchResp
    {
        public int status;
        public string errorMsg;
    }

    public enum QueryOperator { AND, OR }

    public enum NullPolicy { None, Collapse, Expand, Ignore }

    public enum OperationType { Append, Set, Remove, SetAdd }

    public enum TransFormationType { IntegerToYesNo, Replace, ComputeFolderSize }

    /// <summary>
    /// Request handler of a query: /export, /select, or /update committing within a delay (INSERT) or at once (UPDATE).
    /// </summary>
    public enum QueryFormat { EXPORT, SELECT, INSERT, UPDATE }

    public enum CVExportSearchType { DISCOVERY }

    public class SolrSchemaIncorrectException : Exception
    {
        public SolrSchemaIncorrectException(string message, Exception inner, string host)
            : base($"Solr configuration of host {host} could not be read: {message}", inner)
        {
        }
    }

    /// <summary>
    /// Export settings, each from the environment variable of its name.
    /// </summary>
    public static class ExportConstants
    {
        public static long MaxParallelMerge { get { return dmConf.Get("MaxParallelMerge", 4L); } }
        public static bool OnePassMerge { get { return dmConf.Get("OnePassMerge", false); } }
        public static bool SyncMultiNodeMerge { get { return dmConf.Get("SyncMultiNodeMerge", false); } }
        public static bool SyncMultiNodeProcessing { get { return dmConf.Get("SyncMultiNodeProcessing", false); } }
    }

    public class ExportResultsInput
    {
        public CVExportSearchType exportType;
        public string outputType;
        public bool streamedMode;
        public string exportName;
        public string downloadGUID;
        public string downloadPath;
        public bool detailedStatisticsExport;
        public string[] fields;
        public string[] displayFieldNames;
        public Dictionary<string, ValueConverterInput> convertFields;
        public Dictionary<int, ValueConverterInput> transformFields;
        public ReportWriter reportWriter;
        public StreamWriter commentsWriterfile;
    }
}
