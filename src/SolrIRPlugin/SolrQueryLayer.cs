using databrowseMsg;
using DM2WebLib;
using DM2WebLib.Utils;
using org.apache.solr.SolrSharp.Configuration;
using org.apache.solr.SolrSharp.Query;
using org.apache.solr.SolrSharp.Query.Parameters;
using SolrIRPlugin.SolrQuery;
using SolrIRPlugin.SolrResults;
using System;
using System.Collections.Generic;
using System.Text;

using System.Text.RegularExpressions;
using DM2ContentIndexingMsg;
using System.Linq;
using Pelvevel.InfoRetrieval;

namespace SolrIRPlugin
{
    public partial class SolrQueryLayer : IQueryLayer
    {
        private Dictionary<string, string> _statAliasNames = new Dictionary<string, string>();

        private List<Type> allowedExportTypes = new List<Type>()
        {
            typeof(bool), typeof(string), typeof(short), typeof(int), typeof(float), typeof(double), typeof(DateTime)
        };

        /// <summary>
        /// Maps a suggestion facet field to the field that suggestion queries are run against.
        /// </summary>
        protected Dictionary<string, string> suggestionFacetFieldToQueryField = new Dictionary<string, string>()
        {
            { "EMAIL_FROM_STRING", "FROM_DISPLAY" },
            { "FOLDER_PATH", "FOLDER" },
            { "CUSTODIAN", "CUSTODIAN_NAME" }
        };

        /// <summary>
        /// The default number of values returned for each facet field.
        /// </summary>
        protected int defaultFacetCount = 4;
        // default count for number of results per facet field

        protected bool excludeFiltersForFaceting = true;
        //Facets will be calculated with post post search filter excluded

        protected EvDebugDM2Wrapper logger = LogUtil.getLogger();

        protected Dictionary<string, List<string>> extendedParameters = new Dictionary<string, List<string>>();

        protected List<Query> queryFilters = new List<Query>();

        protected List<string> pingFailedSolrHosts = new List<string>();

        #region Member Variables
        private int queryLogLevel = 1;

        public bool ReturnTotalHits = true;

        private JsonStructure facetStructure = new JsonStructure();

        private Dictionary<string, FacetInfo> facetInfoContainer = new Dictionary<string, FacetInfo>();

        Dictionary<string, FacetReqResp> facetReqRespMap = new Dictionary<string, FacetReqResp>();

        StringParameterComparer stringParameterComparer = new StringParameterComparer();
        DateParameterComparer dateParameterComparer = new DateParameterComparer();
        RangeParameterComparer rangeParameterComparer = new RangeParameterComparer();

        //Stats Filed Information- SOLR only supports primary stats as of now so making it a dictionary, not a list.
        private Dictionary<string, StatsInfo> StatInfoContainer = new Dictionary<string, StatsInfo>();

        //Primary stat filed to Group mapping.
        private Dictionary<string, string> StatGroupContainer = new Dictionary<string, string>();

        //Stat Paramenters and their values.
        private Dictionary<string, object> statParamContainer = new Dictionary<string, object>();

        #endregion
        #region Constructors
        public SolrQueryLayer()
        {
            // 600000 ms is ten minutes.
            this.QueryTimeoutInMS = 600000;
            this.ValidateFields = true;
            // Read once at construction. Initialize uses it to choose between one engine and
            // several.
            this.IsPartialResultsAllowd = DM2WebLib.dmConf.IsPartialResultAllowedInAnalytics();
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Maps the properties of the given result item to the index field names and values.
        /// </summary>
        /// <param name="item">Result item.</param>
        /// <returns>Index field names and values.</returns>
        public Dictionary<string, string> GetIndexingNameValues(GResultItem item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }
            IndexItemPropsBuilder propsBuilder = new IndexItemPropsBuilder(indexProfileMap);
            // documentId must not be null, because it is trimmed before it is stored as CONTENTID.
            propsBuilder.InsertFieldValue("CONTENTID", item.documentId.Trim());
            propsBuilder.InsertFieldValue("AFILEID", item.aFileId);
            propsBuilder.InsertFieldValue("AFILELENGTH", item.aFileLength);
            propsBuilder.InsertFieldValue("AFILEOFFSET", item.aFileOffset);
            propsBuilder.InsertFieldValue("COMMCELLNO", item.commcellNo);
            propsBuilder.InsertFieldValue("DATA_TYPE", item.dataType);
            propsBuilder.InsertFieldValue("CV_TURBO_GUID", item.turboGuid);
            propsBuilder.InsertFieldValue("FAST_VIEWSOURCEURL", item.viewsourceurl);
            propsBuilder.InsertFieldValue("APPTYPE", item.appType);
            propsBuilder.InsertFieldValue("APPID", item.appId);
            propsBuilder.InsertFieldValue("CLIENTID", item.clientId);
            propsBuilder.InsertFieldValue("SIZEINKB", item.sizeKB);
            propsBuilder.InsertDateValue("MODIFIEDTIME", item.modifiedTime);
            propsBuilder.InsertDateValue("FILE_ACCESSEDTIME", item.accessTime);
            propsBuilder.InsertDateValue("BACKUPENDTIME", item.backupEndTime);
            propsBuilder.InsertDateValue("BACKUPTIME", item.backupTime);
            propsBuilder.InsertFieldValue("JOBID", item.jobId);
            propsBuilder.InsertFieldValue("CIJOBID", item.ciJobId);
            propsBuilder.InsertFieldValue("ERRNO", item.pushError);
            propsBuilder.InsertFieldValue("FAST_MIME", item.MIMEType);
            propsBuilder.InsertFieldValue("docvector", item.docVector);
            propsBuilder.InsertFieldValue("FILE_FOLDER", item.folderPath);
            // The folder path is written to two fields. FOLDER is the query field for the
            // FOLDER_PATH facet in suggestionFacetFieldToQueryField.
            propsBuilder.InsertFieldValue("FOLDER", item.folderPath);

            if (item.appSpecific != null && item.appSpecific.eMail != null)
            {
                var eMail = item.appSpecific.eMail;
                propsBuilder.InsertFieldValue("EMAIL_FROM", eMail.from);
                propsBuilder.InsertFieldValue("EMAIL_SMTPFROM", eMail.smtpFrom);
                // FROM_DISPLAY, TO_DISPLAY, CC_DISPLAY and BCC_DISPLAY copy the raw address
                // fields. FROM_DISPLAY is the query field for the EMAIL_FROM_STRING suggestion
                // facet.
                propsBuilder.InsertFieldValue("FROM_DISPLAY", eMail.from);
                propsBuilder.InsertFieldValue("EMAIL_TO", eMail.to);
                propsBuilder.InsertFieldValue("EMAIL_SMTPTO", eMail.smtpTo);
                propsBuilder.InsertFieldValue("TO_DISPLAY", eMail.to);
                propsBuilder.InsertFieldValue("EMAIL_CC", eMail.cc);
                propsBuilder.InsertFieldValue("CC_DISPLAY", eMail.cc);
                propsBuilder.InsertFieldValue("EMAIL_SMTPCC", eMail.smtpCC);
                propsBuilder.InsertFieldValue("EMAIL_SUBJECT", eMail.subject);
                propsBuilder.InsertFieldValue("EMAIL_ATTACHMENTS", eMail.attachments);
                // Only the exact, case-sensitive value "HasAttach" gives "true"; null or any other
                // flag gives "false".
                propsBuilder.InsertFieldValue("HAS_ATTACHMENT", eMail.specialFlag == "HasAttach" ? "true" : "false");
                propsBuilder.InsertFieldValue("EMAIL_ATTACHMENTNAME", eMail.attachmentName);
                propsBuilder.InsertFieldValue("EMAIL_BCC", eMail.bcc);
                propsBuilder.InsertFieldValue("BCC_DISPLAY", eMail.bcc);
                propsBuilder.InsertFieldValue("EMAIL_SMTPBCC", eMail.smtpBCC);
                // The mailbox is written to CUSTODIAN, which maps to CUSTODIAN_NAME for suggestion
                // queries.
                propsBuilder.InsertFieldValue("CUSTODIAN", eMail.mailBox);
                propsBuilder.InsertFieldValue("LINKS", eMail.links);
                propsBuilder.InsertFieldValue("EMAIL_ATTACHEDTO", eMail.attachedTo);
                propsBuilder.InsertFieldValue("EMAIL_HEADER", eMail.header);
                propsBuilder.InsertFieldValue("EMAIL_CONVINDEX", eMail.convid);
                propsBuilder.InsertFieldValue("EMAIL_CONVTOPIC", eMail.convtopic);
                propsBuilder.InsertFieldValue("EMAIL_MSGFLAGS", eMail.messageFlags);
                propsBuilder.InsertFieldValue("EMAIL_CATEGORY", eMail.category);
                propsBuilder.InsertFieldValue("EMAIL_IMPORTANCE", eMail.importance);
            }

            // Zero or negative cloud IDs are left out rather than written as 0.
            if (item.cloudId > 0)
            {
                propsBuilder.InsertFieldValue("CLOUDID", item.cloudId);
            }
            // An added time of zero or less is left out.
            if (item.itemAddedTime > 0L)
            {
                propsBuilder.InsertFieldValue("ITEM_ADDED_TIME", item.itemAddedTime);
            }
            return propsBuilder.NamesValues;
        }

        /// <summary>
        /// Initializes the Solr Engine
        /// </summary>
        /// <param name="hosts">List of Solr Host Informations</param>
        /// <returns></returns>
        public virtual bool Initialize(List<HostInfo> hosts)
        {
            // Data structures are reset before the hosts are stored and the engines start, so
            // state from an earlier run is cleared first.
            InitializeDataStructures(true);
            this.hosts = hosts;
            bool IsInitialized;

            // With partial results allowed, the multi-engine setup is used; otherwise a single
            // engine is started.
            if (IsPartialResultsAllowd)
                IsInitialized = InitializeSolrEngines();
            else
                IsInitialized = InitializeSolrEngine();

            // Set default facet fields.
            // If derived class needs to add additional fields or remove fields, the derived class should implement it 
            // through the abstract method
            if (IsInitialized && this.EnableFacetQuery && this.EnableDefaultFacets)
            {
                PopulateDefaultFacetFields();
            }

            // Runs even when initialisation failed.
            UpdateDynamicFieldsInIndexProfile();
            return IsInitialized;
        }
        public virtual void Initialize()
        {
            InitializeDataStructures(false);
        }
        /// <summary>
        /// Both lat and lon has to be specified . For non geo filter, please use Diameter instead
        /// </summary>
        /// <param name="field"></param>
        /// <param name="lat"></param>
        /// <param name="lon"></param>
        /// <param name="diameter"></param>
        /// <param name="geoFilter"></param>
        public void SetLocationParameters(string field, string lat, string lon, int diameter = 0, bool geoFilter = true)
        {
            // Only one location parameter is kept, so each call replaces the last.
            _locationParameter = new LocationQueryParameter(GetDefaultSolrFieldName(field), lat, lon, diameter, geoFilter, true);
        }
        /// <summary>
        /// Builds the geo or non geo query string. Point of Reference is at (lat,lon) for geo and (x,y) for the non- geo respectively. Radius is controlled by diameter
        /// </summary>
        /// <param name="field">geo_point for geo or location_xy for non geo</param>
        /// <param name="lat">lat in case of geo, 'x' for non geo</param>
        /// <param name="lon">lon in case of geo, 'y' for non geo</param>
        /// <param name="diameter">Dimater of the circle with origen as (lat,lon) in miles for geo and  in number of units for non geo</param>
        /// <param name="geofilter">true for geo, false for non geo</param>
        /// <returns></returns>
        public string BuildLocationQuery(string field, string lat, string lon, int diameter = 0, bool geofilter = true)
        {
            // Unlike SetLocationParameters, this only returns the text and stores nothing.
            return new LocationQueryParameter(GetDefaultSolrFieldName(field), lat, lon, diameter, geofilter).ToString();
        }

        /// <summary>
        /// Builds the bounded box query for geo and non geo fields. In case of geo, the arguments are (minLat,minLon,maxLat,maxLon) and in case of Non geo (minX,minY,maxX,maxY)
        /// </summary>
        /// <param name="field">geo_point for geo or location_xy for non geo</param>
        /// <param name="minLat">minimum x in case of non geo,minLat in case of geo</param>
        /// <param name="maxLat">Maximum x in case of non geo,maxLat in case of geo</param>
        /// <param name="minLon">minimum y in case of non geo,minLon in case of geo</param>
        /// <param name="maxLon">Maximum y in case of non geo,maxLon in case of geo</param>
        /// <returns></returns>
        public string BuildLocationRangeQuery(string field, string minLat, string maxLat, string minLon, string maxLon)
        {
            return new LocationQueryParameter(GetDefaultSolrFieldName(field), minLat, maxLat, minLon, maxLon).ToString();
        }
        /// <summary>
        /// Builds query by concatenating list of query according to the operator specified
        /// </summary>
        /// <param name="querySubStrings"></param>
        /// <param name="op"></param>
        /// <returns></returns>
        public string BuildQuery(List<String> querySubStrings, QueryOperator op)
        {

            string queryString = string.Empty;
            List<string> partialQueryStrings = new List<string>();
            DM2RawQueryParameterCollection partialQueryParams = null;
            try
            {
                // A null or empty list returns string.Empty and builds no parameter collection.
                if (querySubStrings != null && querySubStrings.Count > 0)
                {
                    List<RawQueryParameter> partialQueryStringsList = new List<RawQueryParameter>();

                    foreach (string querySubString in querySubStrings)
                    {
                        // Null or empty parts are skipped and do not count toward the 1023 limit.
                        if (!string.IsNullOrEmpty(querySubString))
                        {
                            // If the query parameters added are more than 1023, SOLR throws out
                            // an NPE. Possible limitation of 1024

                            if (partialQueryStringsList.Count == 1023)
                            {
                                // Once 1023 non-empty parts have built up, they are joined into
                                // one sub-query string and the list starts over. The flush happens
                                // before the next part is added, so the tail is never empty after
                                // a flush. With exactly 1023 parts no flush happens. For example,
                                // 2500 parts give chunks of 1023, 1023 and 454.
                                partialQueryParams = new DM2RawQueryParameterCollection("Default", partialQueryStringsList, op);
                                partialQueryStrings.Add(partialQueryParams.ToString());
                                partialQueryStringsList.Clear();
                            }
                            partialQueryStringsList.Add(new RawQueryParameter(querySubString));
                        }
                    }

                    partialQueryParams = new DM2RawQueryParameterCollection("Default", partialQueryStringsList, op);

                    // When any chunk was flushed, the tail is added as the last chunk and the
                    // chunk strings are joined by the same operator through a recursive call. Each
                    // level cuts the count by a factor of 1023, so 2500 parts need one extra
                    // level.
                    if (partialQueryStrings.Count > 0)
                    {
                        partialQueryStrings.Add(partialQueryParams.ToString());
                        queryString = BuildQuery(partialQueryStrings, op);
                    }
                    else
                    {
                        queryString = partialQueryParams.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("SolrQueryLayer::BuildQuery", "Exception while building the SOLR query:[{0}]", e.Message);
                throw;
            }

            return queryString;
        }
        /// <summary>
        /// Builds query from the query string. Multiple word query string is phrase queried by default. Note that, quotations for phrase queries are added automatically from the query strings
        /// </summary>
        /// <param name="querySubString"></param>
        /// <param name="op"></param>
        /// <returns></returns>
        public string BuildQuery(string querySubString, QueryOperator op)
        {
            string query = string.Empty;
            try
            {
                List<string> querySubStrings = new List<string>();
                querySubStrings.Add(querySubString);

                query = BuildQuery(querySubStrings, op);

            }
            catch (Exception e)
            {
                logger.Error("SolrQueryLayer::BuildQuery", "Exception while building the SOLR query for query string:[{0}], exception:[{1}]"
                                  , querySubString, e.Message);
                // rethrow to propagate to the caller.
                 throw ;
            }
            return query;
        }

        /// <summary>
        /// This method decorates the given field name with the default suffix (_str) for string fields.
        /// </summary>
        /// <param name="field">Field name to be decorated.</param>
        /// <param name="exactMatch">If true, does not decorate the field nmae.</param>
        /// <returns>Decorated field name</returns>
        protected virtual string GetQueryFieldName(string field, bool exactMatch = false)
        {
            return field;
        }
        /// <summary>
        /// Builds query by concatenating values for fieldName according to the operator specified) 
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="fieldValues"></param>
        /// <param name="op"></param>
        /// <param name="exactMatch"></param>
        /// <param name="allowTermQuery"></param>
        /// <returns></returns>
        public string BuildQuery(string fieldName, List<string> fieldValues, QueryOperator op, bool exactMatch = false, bool allowTermQuery = false)
        {
            // Every value goes to DM2QueryParameter as a phrase query.
            bool IsPhraseQuery = true;
            string query = string.Empty;
            try
            {
                // A null value list returns string.Empty.
                if (fieldValues != null)
                {
                    // For KEYWORD, when the language list is null, empty or exactly "ENGLISH",
                    // each value is only wrapped in parentheses and joined with the operator. No
                    // field name is applied, so the values must already be valid query text. The
                    // language match is case-sensitive.
                    if (fieldName == "KEYWORD" && ((Languages != null && Languages.Count == 1 && Languages.Contains("ENGLISH")) || (Languages == null || Languages.Count == 0)))
                    {
                        fieldValues = fieldValues.Select(val => ("(" + val + ")")).ToList();
                        return BuildQuery(fieldValues, op);
                    }
                    else if ((fieldValues?.Count > 0 && op == QueryOperator.OR) && allowTermQuery && IsTermQueryNeeded(fieldName))
                    {
                        query = "{!terms f=" + GetDefaultSolrFieldName(fieldName) + "}" + string.Join(",", fieldValues);
                    }
                    else
                    {
                        List<string> querySubstrings = new List<string>();

                        foreach (string field in fieldValues)
                        {
                            if (!string.IsNullOrEmpty(field))
                            {
                                List<QueryParameter> queryParameters = new List<QueryParameter>();

                                // One logical field can map to several Solr fields. Each value
                                // becomes a group that matches any of them (joined with OR). The
                                // groups are then joined with op, e.g. with AND: (A:x OR B:x) AND
                                // (A:y OR B:y). If the mapping is null the value adds nothing, and
                                // when no value adds anything the result is string.Empty.
                                List<string> solrFieldNames = GetSolrFieldName(fieldName);

                                if (solrFieldNames != null)
                                {
                                    foreach (string solrField in solrFieldNames)
                                    {
                                        queryParameters.Add(new DM2QueryParameter(GetQueryFieldName(solrField, exactMatch), field, IsPhraseQuery));
                                    }
                                    DM2SolrQueryParamterCollection paramCollection = new DM2SolrQueryParamterCollection("Default", queryParameters, ParameterJoinEx.OR);
                                    querySubstrings.Add(paramCollection.ToString());
                                }
                            }
                        }
                        query = BuildQuery(querySubstrings, op);
                    }
                }

            }
            catch (Exception e)
            {
                logger.Error("SolrQueryLayer::BuildQuery", "Exception while building the SOLR query for field name:[{0}], exception:[{1}]"
                                 , fieldName, e.Message);
                throw;
            }
            return query;
        }

        /// <summary>
        /// This method check whether Terms Query is needed.
        /// </summary>
        /// <param name="fieldName">Field name.</param>
        /// <returns>Returns true if terms query is needed.</returns>
        protected virtual bool IsTermQueryNeeded(string fieldName)
        {
            // Terms queries need the global setting turned on, and apply only to APPID and
            // CLIENTID.
            bool IschecktermsQuerySupported = false;
            if (DM2WebLib.dmConf.IsTermQuerySupported())
            {
                if (fieldName == "APPID" || fieldName == "CLIENTID")
                {
                    IschecktermsQuerySupported = true;
                }
            }
            return IschecktermsQuerySupported;
        }
        /// <summary>
        /// Builds query by joining the field name and field value using SOLR field:value format
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="fieldValue"></param>
        /// <param name="op"></param>
        /// <param name="exactMatch">True for exact matching. CV primarly handles and treats string fields as multi valued strings. Unless this is set, this api appends _str for the string fields 
        /// to treat them as exact matches
        /// </param>
        /// <param name="allowTermQuery"></param>
        /// <returns></returns>
        public string BuildQuery(string fieldName, string fieldValue, QueryOperator op = QueryOperator.AND,
                                 bool exactMatch = false, bool allowTermQuery = false)
        {
            string query = string.Empty;
            try
            {
                List<string> fieldValues = new List<string>();
                fieldValues.Add(fieldValue);
                query = BuildQuery(fieldName, fieldValues, op, exactMatch, allowTermQuery);
            }
            catch (Exception e)
            {
                logger.Error("SolrQueryLayer::BuildQuery", "Exception while building the SOLR query for field name:[{0}] fieldValue:[{1}], exception:[{2}]"
                                 , fieldName, fieldValue, e.Message);
                throw;
            }
            return query;
        }



		/// <summary>
		/// Builds query by joining the field name and field value using SOLR field:value format
		/// </summary>
		/// <param name="fieldName"></param>
		/// <param name="startValue">Start range of the filed. If string empty or Int64 minvalue as 'string' , SOLR assumes * , which will retrieve documents from terminating value of the query</param>
		/// <param name="endValue">End range  of the filed. If string empty or Int64 maxvalue as 'string', SOLR assumes * , which will retrieve documents from terminating value of the query</param>
		/// <param name ="exclusiveStart">The values between the range is inclusive by default. Set to true to get exclusive start boundary</param>
		///  <param name ="exclusiveEnd">The value which the search terminates is inclusive by default. Set to true to get exclusive end boundary</param>
		/// <returns></returns>

		public string BuildRangeQuery(string fieldName, string startValue, string endValue, bool exclusiveStart = false
            , bool exclusiveEnd = false)
        {
            string query = string.Empty;
            try
            {

                // An empty bound, or the text of long.MinValue or long.MaxValue, becomes "*",
                // which leaves that end open. For example, start "" and end "100" gives a range
                // from * to 100.
                if (string.IsNullOrEmpty(startValue) || startValue == long.MinValue.ToString())
                    startValue = "*";
                if (string.IsNullOrEmpty(endValue) || endValue == long.MaxValue.ToString())
                    endValue = "*";

                List<String> querySubStrings = new List<string>();
                List<string> solrFieldNames = GetSolrFieldName(fieldName);
                if (solrFieldNames != null)
                {
                    // Each mapped Solr field gets its own parenthesised range, and the ranges are
                    // joined with OR, so a match on any mapped field is enough. A null mapping
                    // returns string.Empty.
                    foreach (string solrField in solrFieldNames)
                    {
                        RangeQueryParameter qp = new RangeQueryParameter(solrField, startValue, endValue, exclusiveStart, exclusiveEnd);
                        querySubStrings.Add($"({qp.ToString()})");
                    }
                    query = BuildQuery(querySubStrings, QueryOperator.OR);
                }
            }
            catch (Exception e)
            {
                logger.Error("SolrQueryLayer::BuildRangeQuery", "Exception while building the SOLR query for field name:[{0}], exception:[{1}]"
                                 , fieldName, e.Message);
                throw;
            }
            return query;
        }
        /// <summary>
        /// Buildsthe filter query for SOLR. QUery passed in this parameter is passes directly to SOLR as a filter query. 
        /// </summary>
        /// <param name="qFilter"></param>
        public virtual void BuildQueryFilter(string qFilter)
        {
            DM2SolrQueryBuilder queryFilter = new DM2SolrQueryBuilder(solrSearcher, qFilter, true);
            if (!CacheSolrFilters)
            {
                // With caching turned off, the filter gets the cache=false local parameter so Solr
                // does not keep it in its filter cache.
                queryFilter.Query.FunctionQuery = "{!cache=false}";
            }
            // Filters pile up in queryFilters and are also passed to the insert, update and delete
            // builders below.
            queryFilters.Add(queryFilter.Query);
        }

        public virtual void BuildQueryFilter(string qFilter, string functionQuery)
        {
            DM2SolrQueryBuilder queryFilter = new DM2SolrQueryBuilder(solrSearcher, qFilter, true);
            if (!CacheSolrFilters)
            {
                // TrimEnd removes every trailing '}' before the cache flag and a new closing brace
                // are appended. For example, "{!cvpostfilter}" becomes "{!cvpostfilter
                // cache=false}". functionQuery must not be null.
                functionQuery = functionQuery.TrimEnd('}') + " cache=false}";
            }
            queryFilter.Query.FunctionQuery = functionQuery;
            queryFilters.Add(queryFilter.Query);
        }
        /// <summary>
        /// Builds the query filter to be used in Post Query Filtering.
        /// </summary>
        /// <param name="field"></param>
        /// <param name="values"></param>
        /// <param name="op"></param>
        /// <returns></returns>
        public virtual string BuildPostQueryFilter(string field, List<string> values, QueryOperator op)
        {
            string query = BuildQuery(field, values, op);
            // Post filters go through the same filter list, but with the cvpostfilter local
            // parameter.
            BuildQueryFilter(query, "{!cvpostfilter}");
            return query;
        }

		/// <summary>
		/// Builds the query filter to be used in Post Query Filtering.
		/// </summary>
		/// <param name="queryString">Query String.</param>
		/// <returns>Query String.</returns>
		public virtual string BuildPostQueryFilter(string queryString)
        {
            BuildQueryFilter(queryString, "{!cvpostfilter}");
            return queryString;
        }
        
		/// <summary>
		/// Builds the collapse query filter.
		/// </summary>
		/// <param name="collapseFieldName">Collapse field name.</param>
		/// <param name="collapseSortSpec">Collapse sort spec.</param>
		/// <param name="nullPolicy">Null policy value.</param>
		/// <returns>Returns collapse query string.</returns>
		public virtual string BuildCollapseQueryFilter(string collapseFieldName, string collapseSortSpec, NullPolicy nullPolicy = NullPolicy.None)
        {
            DM2SolrQueryBuilder queryFilter = new DM2SolrQueryBuilder(solrSearcher);
            StringBuilder query = new StringBuilder();
            query.Append("{!collapse");

            query.AppendFormat(" field={0}", GetDefaultSolrFieldName(collapseFieldName));

            // collapseSortSpec must not be null. If no entry has two tokens, sort='' is still
            // emitted.
            if (collapseSortSpec.Length > 0)
            {
                string strSortField = string.Empty;
                if (collapseSortSpec.Contains(','))
                {
                    string[] multiSortFields = collapseSortSpec.Split(',');
                    StringBuilder multiSortString = new StringBuilder();
                    foreach (string multiSortField in multiSortFields)
                    {
                        // Only TrimStart is applied, so an entry must be exactly "field direction"
                        // with one space. "DATE desc " or "DATE  desc" splits into three tokens
                        // and is dropped without notice.
                        string[] fieldAndSortDirectionEntry = multiSortField.TrimStart().Split(' ');
                        if (fieldAndSortDirectionEntry.Length == 2)
                        {
                            if (multiSortString.Length > 0)
                            {
                                multiSortString.Append(",");
                            }
                            // Each sort field is mapped through GetSortingFieldName, while the
                            // direction token is copied as given.
                            multiSortString.AppendFormat("{0} {1}", GetSortingFieldName(queryFilter, fieldAndSortDirectionEntry[0]), fieldAndSortDirectionEntry[1]);
                        }
                    }
                    strSortField = multiSortString.ToString();
                }
                else
                {
                    string[] fieldAndSortDirectionEntry = collapseSortSpec.TrimStart().Split(' ');
                    if (fieldAndSortDirectionEntry.Length == 2)
                    {
                        strSortField = string.Format("{0} {1}", GetSortingFieldName(queryFilter, fieldAndSortDirectionEntry[0]), fieldAndSortDirectionEntry[1]);
                    }
                }
                query.AppendFormat(" sort='{0}'", strSortField);
            }

            // NullPolicy.None leaves out the nullPolicy parameter, so Solr applies its own
            // default.
            if (nullPolicy != NullPolicy.None)
            {
                string strNullPolicy = "";
                switch (nullPolicy)
                {
                    case NullPolicy.Collapse:
                        {
                            strNullPolicy = "collapse";
                            break;
                        }
                    case NullPolicy.Expand:
                        {
                            strNullPolicy = "expand";
                            break;
                        }
                    case NullPolicy.Ignore:
                        {
                            strNullPolicy = "ignore";
                            break;
                        }
                }
                query.AppendFormat(" nullPolicy={0}", strNullPolicy);
            }

            query.Append("}");
            // The collapse expression is registered as a filter and also returned to the caller.
            BuildQueryFilter(query.ToString());
            return query.ToString();
        }
        /// <summary>
        /// Builds the Solr update query
        /// </summary>
        /// <param name="values"></param>
        /// <returns></returns>
        public string BuildUpdateQuery(List<string> values)
        {
            // Values are joined with no separator, so each one must already be a complete field
            // element.
            string query = string.Join("", values);
            return $"<doc>{query}</doc>";

        }

        protected virtual bool replaceXMLControlChars(string field)
        {
            bool replaceXmlControlChars = true;
            // The comparison is case-sensitive. Only "body" and "content" keep their control
            // characters in CDATA; every other field has them replaced.
            if (string.Equals(field, "body") || string.Equals(field, "content"))
            {
                replaceXmlControlChars = false;
            }
            return replaceXmlControlChars;
        }
        /// <summary>
        /// Builds query for text extraction 
        /// </summary>
        /// <param name="field"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public string BuildUpdateQuery(string field, string value)
        {
            // The value is placed in CDATA, so markup in it is not read as XML.
            return $"<field name=\"{GetDefaultSolrFieldName(field,false)}\">{EncodeStringInCDATA(value, replaceXMLControlChars(field))}</field>";
        }



        /// <summary>
        /// Builds query prefix with local solr parametes in curly brackets - for example,
        /// {!cf=N_FILE_TYPE_STR df=AppDestinationPath q.op=AND} etc.
        /// </summary>
        /// <param name="typeValue"></param>
        /// <param name="prefixKeys"></param>
        /// <param name="prefixValues"></param>
        /// <returns></returns>
        public string BuildQueryPrefix(string typeValue, List<string> prefixKeys, List<string> prefixValues)
        {
            return new DM2LocalParameter(typeValue, prefixKeys, prefixValues).ToString();
        }
       
        public virtual string BuildRecursiveUpdateQuery(List<string> values, string query, string subQuery, string updateCondition, string mainQueryFetchFieldName, string subQueryQFieldName, bool softCommit, bool incrementTicks)
        {
            string fieldsSetToUpdate = string.Join("", values);
            char[] charsToTrim = { '(', ')' };
            // Trim removes every leading and trailing parenthesis, not just one matched pair. For
            // example, "((x))" becomes "x".
            query = query.Trim(charsToTrim);
            string updateConditionQuery = string.Empty;
            if (!string.IsNullOrEmpty(updateCondition))
            {
                updateCondition = updateCondition.Trim(charsToTrim);
                updateConditionQuery = $"<updateQuery condition=\"{EscapeXMLSpecialCharacters(updateCondition)}\"/>";
            }
            string subQueryLoop = string.Empty;
            // The softCommit attribute is written only when true, so false relies on the server
            // default.
            string softCommitQuery = softCommit ? $" softCommit=\"{softCommit.ToString().ToLower()}\"" : string.Empty;

            if (!string.IsNullOrWhiteSpace(subQuery))
            {
                subQueryLoop = $"<loopSubQuery>{subQuery}</loopSubQuery>";
            }
            string mainQueryFetchFieldQuery = string.Empty;
            string subQueryQFieldNameQuery = string.Empty;
            if (!string.IsNullOrEmpty(mainQueryFetchFieldName))
            {
                mainQueryFetchFieldQuery = $"<mainQueryFetchField>{GetDefaultSolrFieldName(mainQueryFetchFieldName)}</mainQueryFetchField>";
            }
            if (!string.IsNullOrEmpty(subQueryQFieldName))
            {
                subQueryQFieldNameQuery = $"<subQueryQField>{GetDefaultSolrFieldName(subQueryQFieldName)}</subQueryQField>";
            }
            // The elements are written in this order: fetch field, sub-query field, loop query,
            // condition, sub-query loop, then the field updates.
            fieldsSetToUpdate = $"<doc{softCommitQuery}>{mainQueryFetchFieldQuery}{subQueryQFieldNameQuery}" +
                   $"<loopDynamicQuery increaseTick=\"{incrementTicks.ToString().ToLower()}\">{query}</loopDynamicQuery>" +
                   $"{updateConditionQuery}{subQueryLoop}{fieldsSetToUpdate}</doc>";
            return fieldsSetToUpdate;
        }
        public string BuildRecursiveUpdateQuery(List<string> values, string query, string subQuery, bool softCommit, bool incrementTicks)
        {
            return BuildRecursiveUpdateQuery(values, query, subQuery, string.Empty, string.Empty, string.Empty, softCommit, incrementTicks);
        }

        public string BuildAtomicUpdateQuery(string field, string value, string matchQuery, OperationType opType)
        {
            string operationType = string.Empty;
            // A non-empty matchQuery forces the "replace" update whatever opType says.
            if (!string.IsNullOrEmpty(matchQuery))
            {
                operationType = "replace";
            }
            else
            {
                switch (opType)
                {
                    case OperationType.Append:
                        {
                            operationType = "add";
                            break;
                        }
                    case OperationType.Set:
                        {
                            operationType = "set";
                            break;
                        }
                    case OperationType.Remove:
                        {
                            operationType = "remove";
                            break;
                        }
                    case OperationType.SetAdd:
                        {
                            operationType = "set-add";
                            break;
                        }
                }
            }
            // An empty or null value writes null="true" with an empty body, so the update clears
            // the field instead of storing an empty string.
            string nullField = " null=\"true\"";

            string resultUpdateString = $"<field name=\"{GetDefaultSolrFieldName(field, false)}\" update=\"{operationType}\" {(string.IsNullOrEmpty(value) ? nullField : string.Empty)}";

            if (!string.IsNullOrWhiteSpace(matchQuery))
            {
                resultUpdateString = $"{resultUpdateString} match=\"{EscapeXMLSpecialCharacters(matchQuery)}\"";
            }
            resultUpdateString = $"{resultUpdateString}>{(string.IsNullOrEmpty(value) ? "" : EncodeStringInCDATA(value, replaceXMLControlChars(field)))}</field>";
            return resultUpdateString;
        }

        public string BuildAtomicUpdateQuery(string field, string value, string matchQuery, bool append)
        {
            // Append with an empty value falls back to Set, which together with null="true" clears
            // the field. For example, append=true and value "" gives update="set" null="true".
            OperationType operationType = (append && !string.IsNullOrEmpty(value)) ? OperationType.Append : OperationType.Set;
            return BuildAtomicUpdateQuery(field, value, matchQuery, operationType);
        }

        public string BuildAtomicUpdateQuery(List<string> values, string query, bool softCommit, bool increaseTick)
        {
            string fieldsSetToUpdate = string.Join("", values);
            string softCommitQuery = softCommit ? $" softCommit=\"{softCommit.ToString().ToLower()}\"" : string.Empty;
            string queryString = string.Empty;
            if (!string.IsNullOrEmpty(query))
            {
                // Here increaseTick is written only when false, unlike the recursive form, which
                // always writes it.
                string ticksValueQuery = increaseTick ? string.Empty : " increaseTick=\"false\"";
                // The match query is placed in CDATA with control-character replacement turned
                // off.
                queryString = $"<query{ticksValueQuery}>{EncodeStringInCDATA(query, false)}</query>";
            }
            fieldsSetToUpdate = $"<doc{softCommitQuery}>{queryString}{fieldsSetToUpdate}</doc>";
            return fieldsSetToUpdate;
        }

        public string BuildFinalAtomicUpdateQuery(List<string> values)
        {
            string fieldsSetToUpdate = string.Join("", values);
            // Here each value must already be a full doc element, as built by
            // BuildAtomicUpdateQuery(List).
            fieldsSetToUpdate = $"<add>{fieldsSetToUpdate}</add>";
            return fieldsSetToUpdate;
        }

        public string BuildFinalUpdateQuery(List<string> values)
        {
            string fieldsSetToUpdate = string.Join("", values);
            // The values are wrapped as the fields of a single document inside one add element.
            fieldsSetToUpdate = $"<add><doc>{fieldsSetToUpdate}</doc></add>";
            return fieldsSetToUpdate;
        }



        public string BuildFinalUpdateQuery(string value)
        {
            return $"<add>{value}</add>";
        }



        /// <summary>
        /// Builds delete query  
        /// </summary>
        /// <param name="selectionCriteria"></param>
        /// <returns></returns>
        public string BuildFinalDeleteQuery(IEnumerable<string> selectionCriteria)
        {
            // Each criterion becomes its own query element inside one delete. An empty sequence
            // gives an empty delete element.
            StringBuilder deleteQueryBuilder = new StringBuilder();

            deleteQueryBuilder.Append("<delete>");

            foreach (string query in selectionCriteria)
            {
                deleteQueryBuilder.AppendFormat("<query>{0}</query>", query);
            }

            deleteQueryBuilder.Append("</delete>");

            return deleteQueryBuilder.ToString();
        }
        /// <summary>
        /// Function that inserts to the indexer
        /// </summary>
        /// <param name="insertString"></param>
        public CVSearchResp InsertDocuments(string insertString, IEnumerable<KeyValuePair<string, string>> extraParams)
        {
            return Insert(insertString, extraParams, SolrOperationType.Insert);
        }

        /// <summary>
        /// Function that inserts to the indexer without delayed commit
        /// </summary>
        /// <param name="insertString"></param>
        public CVSearchResp SubmitTransaction(string insertString, IEnumerable<KeyValuePair<string, string>> extraParams)
        {
            return Insert(insertString, extraParams, SolrOperationType.Transaction);
        }


        /// <summary>
        /// Common method that services the incoming insert type requests
        /// </summary>
        /// <param name="insertString"></param>
        /// <param name="extraParams"></param>
        /// <param name="opType"></param>
        /// <returns></returns>
        protected virtual CVSearchResp Insert(string insertString, IEnumerable<KeyValuePair<string, string>> extraParams, SolrOperationType opType)
        {
            string HERE = "SolrQueryLayer:Insert";
            CVSearchResp response = null;
            DM2SolrQueryBuilder query = new DM2SolrQueryBuilder(solrSearcher, string.Empty, queryFilters, GetHanlderType(opType));
            query.TimeoutInMS = dmConf.getTimeoutInMS();
            // A blank insertString sends the request with no body, only the handler and the extra
            // parameters.
            if (!string.IsNullOrWhiteSpace(insertString))
            {
                query.SetBody(insertString, "application/xml");
            }
            HandleExtraParameters(query, extraParams);

            // When query logging is off, only the URL is logged and the body is left out.
            if (!query.DisableQueryLog)
            {
                logger.DebugLvl(HERE, 3, "Submitting Insert query:[{0}?{1}] with body [{2}]"
                               , query.SOLR_SEARCH, query.QueryForGETMethod, query.Body);
            }
            else
            {
                logger.DebugLvl(HERE, 3, "Submitting Insert query:[{0}?{1}] "
                						   , query.SOLR_SEARCH, query.QueryForGETMethod);             
            }

            DM2SolrSearchResults solrResults = new DM2SolrSearchResults(query);
            response = CreateSearchResponse(query, solrResults);
            return response;
        }

        /// <summary>
        /// Function that update documents using <<doc><field></field></doc>> syntax
        /// </summary>
        /// <param name="updateString"></param>
        public CVSearchResp UpdateDocuments(string updateString, IEnumerable<KeyValuePair<string, string>> extraParams)
        {
            string HERE = "SolrQueryLayer:UpdateDocuments";
            CVSearchResp response = null;
            DM2SolrQueryBuilder query = new DM2SolrQueryBuilder(solrSearcher, string.Empty, queryFilters, GetHanlderType(SolrOperationType.Update));            
            query.TimeoutInMS = DM2WebLib.dmConf.getTimeoutInMS();
			// Updates get six times the configured timeout. For example, 60000 ms becomes 360000
			// ms. This value replaces the one set on the previous line.
			query.TimeoutInMS = 6 * dmConf.getTimeoutInMS();
			query.SetBody(updateString, "application/xml");
            HandleExtraParameters(query, extraParams);
            if (!query.DisableQueryLog)
            {
                logger.DebugLvl(HERE, 3, "Submitting update query:[{0}?{1}] with body [{2}]"
                                   , query.SOLR_SEARCH, query.QueryForGETMethod, query.Body);
            }
            DM2SolrSearchResults solrResults = new DM2SolrSearchResults(query);
            response = CreateSearchResponse(query, solrResults);
            return response;
        }

        public CVSearchResp DeleteDocuments(string query, IEnumerable<KeyValuePair<string, string>> extraParams)
        {
            string HERE = "SolrQueryLayer:DeleteDocuments";
            CVSearchResp response = null;

            string deleteString = $"<delete><query>{query}</query></delete>";
            DM2SolrQueryBuilder deleteQuery = new DM2SolrQueryBuilder(solrSearcher, string.Empty, queryFilters, GetHanlderType(SolrOperationType.Delete));
            deleteQuery.TimeoutInMS = DM2WebLib.dmConf.getTimeoutInMS();

            if (!string.IsNullOrWhiteSpace(deleteString))
            {
                deleteQuery.SetBody(deleteString, "application/xml");
            }

            HandleExtraParameters(deleteQuery, extraParams);

            // Delete requests always log their body, whatever DisableQueryLog says.
            logger.DebugLvl(HERE, 3, "Submitting delete query:[{0}?{1}] with body [{2}]"
                               , deleteQuery.SOLR_SEARCH, deleteQuery.QueryForGETMethod, deleteQuery.Body);

            DM2SolrSearchResults solrResults = new DM2SolrSearchResults(deleteQuery);
            response = CreateSearchResponse(deleteQuery, solrResults);
            return response;
        }
        #endregion
    }
}
