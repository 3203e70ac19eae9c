/*
 * Holds the Solr engine state of the query layer and turns client requests into Solr parameters.
 * Initialization pings the hosts, keeps those that answer and makes the first of them current in
 * solrSearcher; UpdateDynamicFieldsInIndexProfile then extends indexProfileMap from that core's
 * schema. The field list, sort, term facet, stats and export-map builders all map client field
 * names through GetDefaultSolrFieldName, so the map should be filled before they run. Export also
 * needs solrSearcher set, because it takes the core name and the /stream URL from it, and it hands
 * Solr's reply to SolrStreamExportHandler.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using databrowseMsg;
using DM2WebLib;
using Newtonsoft.Json.Linq;
using org.apache.solr.SolrSharp.Configuration;
using org.apache.solr.SolrSharp.Query;
using org.apache.solr.SolrSharp.Query.Parameters;
using Pelvevel.InfoRetrieval;
using Pelvevel.Utils;
using SolrIRPlugin.SolrQuery;
using SolrIRPlugin.SolrResults;

namespace SolrIRPlugin
{
    public partial class SolrQueryLayer
    {
        #region Engine and index profile
        /// <summary>
        /// Engine of the current host, replaced by each InitializeSolrEngine call; schema lookups
        /// and Export use its SOLR URL.
        /// </summary>
        protected SolrSearcher solrSearcher;

        /// <summary>
        /// Cores handed in by the service; InitializeSolrEngines narrows the list to those that
        /// answered, and with more than one SetMultiNodeParameters adds them as shards.
        /// </summary>
        protected List<HostInfo> hosts;

        /// <summary>
        /// Client field names to Solr field names (several comma separated); schema fields are added under their own names.
        /// </summary>
        protected Dictionary<string, string> indexProfileMap = new Dictionary<string, string>()
        {
            { "CONTENTID", "contentid" },
            { "MODIFIEDTIME", "mtm" },
            { "FILE_ACCESSEDTIME", "accesstime" },
            { "SIZEINKB", "szkb" }
        };

        /// <summary>
        /// When set, its text is added as an extra fq filter by SetSearchParameters.
        /// </summary>
        protected LocationQueryParameter _locationParameter;

        protected int handlerType;

        /// <summary>
        /// Facet names to their facet info; default facets from the registry are entered with a
        /// null value.
        /// </summary>
        protected Dictionary<string, object> facetData = new Dictionary<string, object>();

        protected bool populatedFacet;

        protected bool populatedStat;

        protected int facetIndex;

        protected bool enableOverallStats;

        protected bool enableDuplicateFilesStats;

        protected long maxSizeKB = long.MaxValue;

        private static readonly List<string> defaultStatFunctions = new List<string>() { "sum", "avg", "min", "max" };
        #endregion

        #region Properties
        /// <summary>
        /// Passed to the HTTP POST of Export; zero or a negative value means the request never
        /// times out.
        /// </summary>
        public int QueryTimeoutInMS { get; set; }

        /// <summary>
        /// Backed by queryLogLevel; Export logs its stream expression at this debug level.
        /// </summary>
        public int QueryLogLevel { get { return queryLogLevel; } set { queryLogLevel = value; } }

        public bool ValidateFields { get; set; }

        public bool IsPartialResultsAllowd { get; set; }

        public bool EnableFacetQuery { get; set; }

        public bool EnableDefaultFacets { get; set; }

        public bool EnableSpellCheck { get; set; }

        public bool EnableHighlighting { get; set; }

        public bool DisableSortByScore { get; set; }

        public bool MultiNodeSupport { get; set; }

        public bool UseDocValues { get; set; }

        public bool DisableTransformationRule { get; set; }

        public bool CacheSolrFilters { get; set; }

        public List<string> Languages { get; set; }

        /// <summary>Client names of the fields to return</summary>
        public List<string> Fields { get; set; }

        /// <summary>Client names of the sort fields and their order</summary>
        public Dictionary<string, Order> SortFields { get; set; }

        public Dictionary<string, List<string>> ExtendedSearchParameters { get { return extendedParameters; } set { extendedParameters = value; } }
        #endregion

        #region Initialization
        /// <summary>
        /// Resets the per-query facet and filter state; with withEngine true it also clears the
        /// list of hosts that failed to ping, so earlier failures do not linger into a new
        /// InitializeSolrEngines run.
        /// </summary>
        protected void InitializeDataStructures(bool withEngine)
        {
            InitializeJSONFacetDataStrctures();
            facetData = new Dictionary<string, object>();
            // Export turns each of these into an fq parameter of its stream expression, so a fresh
            // list drops the previous query's filters.
            queryFilters = new List<Query>();
            if (withEngine)
            {
                pingFailedSolrHosts.Clear();
            }
        }

        /// <summary>
        /// Uses the first host.
        /// </summary>
        protected bool InitializeSolrEngine()
        {
            // Precondition: hosts must hold at least one entry, or the index throws.
            return InitializeSolrEngine(hosts[0]);
        }

        /// <summary>
        /// Uses the host's core; true when it answers.
        /// </summary>
        protected bool InitializeSolrEngine(HostInfo host)
        {
            // The searcher is replaced before pinging, so it stays on this host even when the ping
            // fails.
            solrSearcher = new SolrSearcher(host.url) { IsCloudMode = host.isCloudMode, IsV2Schema = host.isV2Schema };
            return solrSearcher.Ping();
        }

        /// <summary>
        /// Keeps the hosts that answer, lists the others in pingFailedSolrHosts, and uses the first that answered.
        /// </summary>
        protected bool InitializeSolrEngines()
        {
            var answering = new List<HostInfo>();
            // Pinging each host leaves solrSearcher on the last one tried, whatever its answer.
            foreach (HostInfo host in hosts)
            {
                if (InitializeSolrEngine(host))
                {
                    answering.Add(host);
                }
                else
                {
                    pingFailedSolrHosts.Add(host.url);
                }
            }
            // Hosts that did not answer are dropped for good; with none answering the list becomes
            // empty and the method returns false.
            hosts = answering;
            // The first answering host is pinged once more to make it current again. Example:
            // hosts A, B, C with B failing gives hosts [A, C], B's URL in pingFailedSolrHosts, and
            // solrSearcher on A.
            return answering.Count > 0 && InitializeSolrEngine(answering[0]);
        }

        protected virtual void PopulateDefaultFacetFields()
        {
            // Each registry facet is entered with a null value, resetting any data already stored
            // under that name; when the registry gives nothing, nothing is added.
            GetRegistrySpecifiedFacets()?.ToList().ForEach(facet => facetData[facet] = null);
        }

        /// <summary>
        /// Adds the fields of the core's schema that the index profile lacks, under their own names.
        /// </summary>
        protected void UpdateDynamicFieldsInIndexProfile()
        {
            try
            {
                // Reads the name attribute of every field element of the core's schema.
                foreach (string name in solrSearcher.GetConfigurationFile(ConfigurationFile.Schema).Descendants("field").Select(f => (string)f.Attribute("name")))
                {
                    // Existing profile entries such as MODIFIEDTIME to mtm are kept; the Solr name
                    // mtm is added as mtm to mtm, so Solr names also work as client names.
                    if (!indexProfileMap.ContainsKey(name))
                    {
                        indexProfileMap[name] = name;
                    }
                }
            }
            catch (Exception e)
            {
                // A failed schema read is only logged, leaving the map with whatever entries it
                // already had.
                logger.logException("SolrQueryLayer:UpdateDynamicFieldsInIndexProfile", e);
            }
        }
        #endregion

        #region Field names
        protected internal virtual string GetDefaultSolrFieldName(string fieldName, bool searchMode = true)
        {
            // The first Solr name, or the name itself when neither profile nor schema knows it.
            // Example: MODIFIEDTIME gives mtm, an unknown foo gives foo.
            return GetSolrFieldName(fieldName)?[0] ?? fieldName;
        }

        protected internal virtual string GetClientFieldName(string solrFieldName)
        {
            // Reverse lookup over the comma lists; a Solr name no entry contains comes back
            // unchanged.
            return indexProfileMap.FirstOrDefault(f => f.Value.Split(',').Contains(solrFieldName)).Key ?? solrFieldName;
        }

        protected internal virtual string GetValueFromIndexProfileMap(string key)
        {
            string value;
            return indexProfileMap.TryGetValue(key, out value) ? value : null;
        }

        protected internal virtual string GetFacetQueryFieldName(string s)
        {
            string queryField;
            // Falls back to the given name when no mapping exists.
            return suggestionFacetFieldToQueryField.TryGetValue(s, out queryField) ? queryField : s;
        }

        /// <summary>
        /// The Solr names of the field after its first.
        /// </summary>
        protected internal virtual List<string> GetAdditionalSolrFieldNames(string inputFieldName)
        {
            // Example: a profile value a,b,c gives [b, c]; a field with one Solr name, or an
            // unknown field, gives an empty list.
            return GetSolrFieldName(inputFieldName)?.Skip(1).ToList() ?? new List<string>();
        }

        /// <summary>
        /// The Solr names of the field, or null when neither the index profile nor the schema knows it.
        /// </summary>
        protected List<string> GetSolrFieldName(string fieldName)
        {
            string solrNames = GetValueFromIndexProfileMap(fieldName);
            // Splits on commas only, so spaces around them stay part of the names.
            return solrNames?.Split(',').ToList();
        }

        /// <summary>
        /// The type of the schema's field: long, double, DateTime or string.
        /// </summary>
        protected Type GetSolrFieldType(string fieldName)
        {
            // Only field elements named after the field's first Solr name are matched; a field the
            // schema lacks gives an empty type and so string.
            string type = solrSearcher.GetConfigurationValue(ConfigurationFile.Schema, $"/schema/field[@name='{GetDefaultSolrFieldName(fieldName)}']/@type") ?? string.Empty;
            // The checks run in order and the first match wins. Example: plong gives long, pfloat
            // gives double, pdate gives DateTime, text_general gives string.
            return Regex.IsMatch(type, "long|int", RegexOptions.IgnoreCase) ? typeof(long)
                : Regex.IsMatch(type, "double|float", RegexOptions.IgnoreCase) ? typeof(double)
                : Regex.IsMatch(type, "date", RegexOptions.IgnoreCase) ? typeof(DateTime) : typeof(string);
        }

        protected string GetSortingFieldName(DM2SolrQueryBuilder queryBuilder, string fieldName)
        {
            return GetDefaultSolrFieldName(fieldName);
        }

        /// <summary>
        /// Solr names of the fields to export, to their client names.
        /// </summary>
        protected Dictionary<string, string> GetExportMap()
        {
            // Example: Fields [MODIFIEDTIME, foo] gives {mtm: MODIFIEDTIME, foo: foo}; when two
            // client names share a Solr name the later one is kept.
            var exportMap = new Dictionary<string, string>();
            Fields?.ForEach(f => exportMap[GetDefaultSolrFieldName(f)] = f);
            return exportMap;
        }

        private string SolrFieldList()
        {
            // Requires Fields to be non-null; example result: contentid,mtm.
            return string.Join(",", Fields.Select(f => GetDefaultSolrFieldName(f)));
        }

        private string SolrSortSpec(DM2SolrQueryBuilder queryBuilder)
        {
            // Each entry becomes the Solr name, a space and the text of its Order value, joined by
            // commas.
            return string.Join(",", SortFields.Select(s => GetSortingFieldName(queryBuilder, s.Key) + " " + s.Value));
        }
        #endregion

        #region Requests
        protected string EncodeStringInCDATA(string value, bool replaceXmlControlChars)
        {
            if (replaceXmlControlChars)
            {
                // Control characters that XML 1.0 does not allow are replaced by spaces; tab, line
                // feed and carriage return are kept.
                value = Regex.Replace(value, "[\x00-\x08\x0B\x0C\x0E-\x1F]", " ");
            }
            // Each ]]> inside the value is split across two sections so it cannot end the section
            // early. Example: a]]>b becomes <![CDATA[a]]]]><![CDATA[>b]]>.
            return "<![CDATA[" + value.Replace("]]>", "]]]]><![CDATA[>") + "]]>";
        }

        protected string EscapeXMLSpecialCharacters(string value)
        {
            // Replaces &, <, >, " and ' with their XML entities.
            return SecurityElement.Escape(value);
        }

        /// <summary>
        /// Inserts commit within a delay; transactions, updates and deletes commit at once.
        /// </summary>
        protected int GetHanlderType(SolrOperationType opType)
        {
            // Insert maps to INSERT (2); every other operation maps to UPDATE (3).
            return (int)(opType == SolrOperationType.Insert ? QueryFormat.INSERT : QueryFormat.UPDATE);
        }

        protected internal virtual void HandleExtraParameters(DM2SolrQueryBuilder queryBuilder, IEnumerable<KeyValuePair<string, string>> extraParams)
        {
            // A null sequence adds no parameters.
            foreach (var param in extraParams ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                queryBuilder.SetParameter(param.Key, param.Value);
            }
        }

        protected CVSearchResp CreateSearchResponse(DM2SolrQueryBuilder query, DM2SolrSearchResults results)
        {
            // A reply without a responseHeader status gives -1; a reply without an error gives a
            // null message.
            var response = new CVSearchResp()
            {
                status = (int?)results.Response["responseHeader"]?["status"] ?? -1,
                errorMsg = (string)results.Response["error"]?["msg"]
            };
            logger.DebugLvl("SolrQueryLayer:CreateSearchResponse", 3, "{0} returned status [{1}] error [{2}]", query.SOLR_SEARCH, response.status, response.errorMsg);
            return response;
        }

        /// <summary>
        /// Field list, sort, and the location filter.
        /// </summary>
        protected void SetSearchParameters(DM2SolrQueryBuilder queryBuilder)
        {
            // Without fields, fl is not sent and Solr returns its default field list.
            if (Fields?.Count > 0)
            {
                queryBuilder.SetParameter("fl", SolrFieldList());
            }
            if (SortFields?.Count > 0)
            {
                queryBuilder.SetParameter("sort", SolrSortSpec(queryBuilder));
            }
            if (_locationParameter != null)
            {
                queryBuilder.AddParameter("fq", _locationParameter.ToString());
            }
        }

        protected void SetPagingParameters(DM2SolrQueryBuilder queryBuilder, uint pageSize, ulong offset)
        {
            // A page size of zero sends neither start nor rows, so the offset is ignored. Example:
            // pageSize 50 and offset 100 give start=100 and rows=50.
            if (pageSize > 0)
            {
                queryBuilder.SetParameter("start", offset.ToString());
                queryBuilder.SetParameter("rows", pageSize.ToString());
            }
        }

        protected void SetFacetQuery(DM2SolrQueryBuilder queryBuilder)
        {
            SetJSONFacetQuery(queryBuilder);
        }

        protected void SetStatsQuery(DM2SolrQueryBuilder queryBuilder)
        {
            SetJSONStatsQuery(queryBuilder);
        }

        /// <summary>
        /// Searches the cores of all hosts.
        /// </summary>
        protected void SetMultiNodeParameters(DM2SolrQueryBuilder queryBuilder)
        {
            // A single host needs no shards parameter; with several, every host's core URL is
            // listed, comma separated.
            if (hosts?.Count > 1)
            {
                queryBuilder.SetParameter("shards", string.Join(",", hosts.Select(h => h.url)));
            }
        }

        /// <summary>
        /// Streaming export: sends search(core, q, fq, fl, sort, qt="/export") to the core's /stream handler and writes the tuples as CSV.
        /// </summary>
        public virtual Stream Export(string queryString, uint pageSize, ulong offset, ExportResultsInput expInput)
        {
            // Precondition: the fields come either from the export input or from Fields.
            if (expInput.fields == null && !(Fields?.Count > 0))
            {
                throw new Exception("Export handler cannot work without fields list (fl)");
            }
            // Fills the caller's input with Fields' Solr names; fields the caller gave are used as
            // they stand, without mapping.
            expInput.fields = expInput.fields ?? SolrFieldList().Split(',');
            // The core is the last path segment of the URL, e.g. core1 for a URL ending in
            // /solr/core1.
            string core = solrSearcher.SOLR.Substring(solrSearcher.SOLR.LastIndexOf('/') + 1);
            // Values go inside double-quoted expression parameters; backslashes are doubled first
            // so the ones added before quotes are not doubled again.
            Func<string, string> escape = s => s.Replace("\\", "\\\\").Replace("\"", "\\\"");
            // An empty query matches all documents.
            string query = string.IsNullOrEmpty(queryString) ? "*:*" : escape(queryString);
            // Each filter becomes its own ,fq="..." parameter of the search call.
            string filters = string.Concat(queryFilters.Select(f => $",fq=\"{escape(f.ToString())}\""));
            // The /export handler needs a sort, so contentid asc is used when SortFields is empty.
            // Example: search(core1,q="*:*",fl="contentid,mtm",sort="contentid asc",qt="/export").
            string expr = $"search({core},q=\"{query}\"{filters},fl=\"{string.Join(",", expInput.fields)}\",sort=\"{(SortFields?.Count > 0 ? SolrSortSpec(null) : "contentid asc")}\",qt=\"/export\")";
            logger.DebugLvl("SolrQueryLayer:Export", QueryLogLevel, "Submit stream query:[{0}/stream?expr={1}]", solrSearcher.SOLR, expr);
            // The expression is URL-encoded as the expr value of a form POST to the core's /stream
            // handler.
            var response = DM2SolrSearcher.GetResultStreamFromPost(solrSearcher.SOLR + "/stream", "expr=" + Uri.EscapeDataString(expr), QueryTimeoutInMS);
            return new SolrStreamExportHandler(this, expInput).ProcessSolrStream(response.GetResponseStream());
        }
        #endregion

        #region JSON facets and stats
        protected bool IsQueryFacet(FacetInfo facetInfo)
        {
            // A facet is a query facet when any of its date, range or string parameter lists is
            // non-empty; otherwise it becomes a term facet.
            return facetInfo.dateParameter?.Count > 0 || facetInfo.rangeParameter?.Count > 0 || facetInfo.stringParameter?.Count > 0;
        }

        /// <summary>
        /// Adds the facet's query facets, or its term facet with its sub-facets, to the JSON facet request.
        /// </summary>
        protected void BuildFacet(FacetInfo facetInfo)
        {
            foreach (var facet in FacetMaps(facetInfo))
            {
                // Only top-level keys are recorded, so each FacetN key of the request maps back to
                // the FacetInfo that produced it; sub-facet keys are not recorded.
                facetStructure.AddFields(facet.Key, facet.Value);
                facetInfoContainer[facet.Key] = facetInfo;
            }
        }

        /// <summary>
        /// Keys are Facet plus the shared facetIndex counter, which is not reset here, so keys stay
        /// unique across calls.
        /// </summary>
        private Dictionary<string, object> FacetMaps(FacetInfo facetInfo)
        {
            var maps = new Dictionary<string, object>();
            // Date bounds in Unix seconds become Solr date strings for the range query.
            facetInfo.dateParameter?.ForEach(d => maps["Facet" + (++facetIndex)] = BuildQueryMap(BuildRangeQuery(facetInfo.name,
                GetFormattedTimeFromUnixTime(d.startUnixDate.ToString()), GetFormattedTimeFromUnixTime(d.endUnixDate.ToString()))));
            facetInfo.rangeParameter?.ForEach(r => maps["Facet" + (++facetIndex)] = BuildQueryMap(BuildRangeQuery(facetInfo.name, r.start.ToString(), r.end.ToString())));
            // Quotes around string values are stripped before the query is built.
            facetInfo.stringParameter?.ForEach(s => maps["Facet" + (++facetIndex)] = BuildQueryMap(BuildQuery(facetInfo.name, ConvertToFacetValue(s.name))));
            if (!IsQueryFacet(facetInfo))
            {
                // Term facets use mincount 1 and no explicit sort.
                var termMap = BuildTermMap(facetInfo.name, facetInfo.count, facetInfo.offset, 1, null, null);
                var subFacets = new Dictionary<string, object>();
                // Sub-facets are built recursively and advance facetIndex first, so they are
                // numbered before their parent. Example: facetIndex 0 and one term sub-facet give
                // the sub-facet Facet1 and the parent Facet2. Sub-facets of a query facet are
                // never built.
                facetInfo.advOptions?.subFacets?.ForEach(sf => FacetMaps(sf).ToList().ForEach(m => subFacets[m.Key] = m.Value));
                if (subFacets.Count > 0)
                {
                    termMap["facet"] = subFacets;
                }
                maps["Facet" + (++facetIndex)] = termMap;
            }
            return maps;
        }

        protected void SetFacetData(string facetName, object facetInfo)
        {
            facetData[facetName] = facetInfo;
        }

        /// <summary>
        /// Unix time (seconds) as a Solr date.
        /// </summary>
        protected string GetFormattedTimeFromUnixTime(string unixTime)
        {
            // Throws on non-numeric input. Example: 86400 gives 1970-01-02T00:00:00Z.
            return Helpers.UnixTimeToDateTime(long.Parse(unixTime)).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The facet value without the quotes around it.
        /// </summary>
        protected string ConvertToFacetValue(string value)
        {
            // Removes every leading and trailing quote, e.g. "pdf" gives pdf; null stays null.
            return value?.Trim('"');
        }

        protected Dictionary<string, object> BuildQueryMap(string query)
        {
            return new Dictionary<string, object>() { { "type", "query" }, { "q", query } };
        }

        protected Dictionary<string, object> BuildTermMap(string field, int limit, int offset, int minCount, string sortField, string sortStyle)
        {
            var termMap = new Dictionary<string, object>()
            {
                { "type", "terms" }, { "field", GetDefaultSolrFieldName(field) }, { "limit", limit }, { "offset", offset }, { "mincount", minCount }
            };
            if (!string.IsNullOrEmpty(sortField))
            {
                // Trim drops the trailing space when sortStyle is null or empty, e.g. count
                // instead of count followed by a space.
                termMap["sort"] = $"{sortField} {sortStyle}".Trim();
            }
            return termMap;
        }

        protected Dictionary<string, object> BuildAllBucket(string field, int limit, int offset, int minCount, string sortField, string sortStyle)
        {
            var termMap = BuildTermMap(field, limit, offset, minCount, sortField, sortStyle);
            // Asks Solr for an extra bucket counting over all terms of the field.
            termMap["allBuckets"] = true;
            return termMap;
        }

        /// <summary>
        /// The stat functions (sum, avg, min, max when none are given) of the field, keyed function_field.
        /// </summary>
        protected Dictionary<string, object> GetStatQueryAttribute(string statsField, List<string> responseFields = null)
        {
            string field = GetDefaultSolrFieldName(statsField);
            // Duplicates are removed first, as ToDictionary would throw on a repeated key.
            // Example: SIZEINKB with no functions gives sum_szkb as sum(szkb), and likewise avg,
            // min and max.
            return (responseFields?.Count > 0 ? responseFields : defaultStatFunctions).Distinct()
                .ToDictionary(f => $"{f}_{field}", f => (object)$"{f}({field})");
        }

        protected DateParameter BuildDateParameter(DateTime from, DateTime to)
        {
            // Local and unspecified times are converted with the local offset, UTC times as they
            // are; gapInDays counts whole days only, e.g. 36 hours give 1.
            return new DateParameter()
            {
                startUnixDate = new DateTimeOffset(from).ToUnixTimeSeconds(),
                endUnixDate = new DateTimeOffset(to).ToUnixTimeSeconds(),
                gapInDays = (to - from).Days
            };
        }

        protected RangeParameter BuildRangeParameter(long start, long end)
        {
            return new RangeParameter() { start = start, end = end };
        }
        #endregion
    }
}
