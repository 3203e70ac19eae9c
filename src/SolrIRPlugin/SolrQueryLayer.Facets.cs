/*
 * Builds the Solr request pieces this query layer needs: field transformation sub-queries, the
 * facet list read from the registry, error text taken from schema responses, and the JSON facet
 * and stats request. Facet and stats requests build up in shared state: facetStructure, the
 * running facetIndex counter, StatGroupContainer, statParamContainer and StatInfoContainer.
 * InitializeJSONFacetDataStrctures resets that state, and AddJSONFacet and AddJSONStats add
 * entries keyed "FacetN". SetJSONFacetQuery and SetJSONStatsQuery then serialize facetStructure
 * into the query builder. Each of the two does this at most once until the next reset, guarded by
 * the populatedFacet and populatedStat flags. The three virtual Populate hooks return false here.
 */
using Pelvevel.InfoRetrieval;
using Pelvevel.InfoRetrieval.Constants;
using Pelvevel.Utils;
using CVInfoRetrievalService.DataContract;
using DM2ContentIndexingMsg;
using DM2WebLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolrIRPlugin.SolrQuery;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Web;
using System.Xml;

namespace SolrIRPlugin
{
    public partial class SolrQueryLayer : IQueryLayer
    {
        #region utility methods
        /// <summary>
        /// Gets the transformation sub query.
        /// </summary>
        /// <param name="commaSeparatedFields">The comma separated fields.</param>
        /// <param name="type">The type.</param>
        /// <param name="firstTransformValue">The first transform value.</param>
        /// <param name="secondTransformValue">The second transform value.</param>
        /// <returns></returns>
        string GetTransformationSubQuery(string commaSeparatedFields, TransFormationType type, string firstTransformValue, string secondTransformValue)
        {
            // Stays empty when none of the requested fields is known in Fields, so callers get an
            // empty sub-query rather than one with an empty fields list.
            string subQuery = string.Empty;
            string[] fields = commaSeparatedFields.Split(',');
            // Matching is tried twice: once with the names exactly as passed, then mapped to their
            // default Solr names. In both cases only names present in Fields survive, and the
            // Solr-mapped form is what goes into the query.
            List<string> tFields = Fields.Intersect(fields).Select(fl => { return GetDefaultSolrFieldName(fl); }).ToList();
            tFields.AddRange(Fields.Intersect(fields.Select(fl => { return GetDefaultSolrFieldName(fl); })).ToList());

            if (tFields.Count > 0)
            {
                string transFuncName = string.Empty;
                string extraFields = string.Empty;
                // Only these three types set a function name. IntegerToYesNo with values "Yes" and
                // "No" on field f gives "[bool fields=f true='Yes' false='No']". ComputeFolderSize
                // has no extra attributes, giving "[computeFolderSize fields=f ]".
                switch (type)
                {
                    case TransFormationType.IntegerToYesNo:
                        extraFields = string.Format("true='{0}' false='{1}'", firstTransformValue, secondTransformValue);
                        transFuncName = "bool";
                        break;
                    case TransFormationType.Replace:
                        extraFields = string.Format("first='{0}' with='{1}'", firstTransformValue, secondTransformValue);
                        transFuncName = "replace";
                        break;
                    case TransFormationType.ComputeFolderSize:
                        transFuncName = "computeFolderSize";
                        break;
                }
                subQuery = string.Format("[{0} fields={1} {2}]", transFuncName, string.Join(",", tFields), extraFields);
            }
            return subQuery;
        }

        /// <summary>
        /// Gets the registry specified facets.
        /// </summary>
        /// <returns></returns>
        string[] GetRegistrySpecifiedFacets()
        {
            // Returns null, not an empty array, when the registry value is null or empty, so
            // callers must check for null. A value of "a, b" yields ["a","b"], because each entry
            // is trimmed.
            string sChoice = dmConf.GetFacetsFromRegistry();
            string[] registryFacets = null;

            if (!string.IsNullOrEmpty(sChoice))
            {
                registryFacets = sChoice.Split(',').Select((sfacet) => { return sfacet.Trim(); }).ToArray();
                logger.DebugLvl("SolrQueryLayer::GetRegistrySpecifiedFacets", 4,
                    string.Format("{0} {1} : Key [{2}] Value[{3}]", "SolrQueryLayer::GetRegistrySpecifiedFacets"
                    , "Registry driven facets", "sFacetChoice", string.Join(",", registryFacets)));
            }
            return registryFacets;
        }

        /// <summary>
        /// Gets the schema error.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <param name="schError">The sch error.</param>
        void GetSchemaError(string response, ref SchemaOperationResponse schError)
        {
            // JObject.Parse throws on text that is not a JSON object. When neither "errors" nor
            // "errorMessages" is present, schError is left exactly as it came in.
            JObject jResponse = JObject.Parse(response);
            if (jResponse["errors"] != null)
            {
                //late-binding to avoid take a hard lib binding 
                schError.custom = ((JArray)jResponse["errors"]).Where(item => item["errorMessages"] != null).SelectMany(item => { return ((JArray)item["errorMessages"]).ToObject<List<string>>(); }).ToList();
                // The error code and message are set whenever the key exists, even if no message
                // text was collected.
                schError.error = new ErrorObj() { errorCode = (int)AdminErrors.PluginOperationErrors, errorMsg = "Error during config operation." };
            }
            else if (jResponse["errorMessages"] != null)
            {
                schError.custom = ((JArray)jResponse["errorMessages"]).Where(item => item["errorMessages"] != null).SelectMany(item => { return ((JArray)item["errorMessages"]).ToObject<List<string>>(); }).ToList();
                schError.error = new ErrorObj() { errorCode = (int)AdminErrors.PluginOperationErrors, errorMsg = "Error during config operation." };
            }
        }
        #endregion

        #region virtual methods
        /// <summary>
        /// Populates the AD items.
        /// </summary>
        /// <param name="childNode">The child node.</param>
        /// <param name="propName">Name of the prop.</param>
        /// <param name="propValue">The prop value.</param>
        /// <param name="resultItem">The result item.</param>
        /// <returns></returns>
        protected virtual bool PopulateADItems(XmlNode childNode, string propName, string propValue, GResultItem resultItem)
        {
            // The base query layer handles no properties of this kind and returns false;
            // subclasses override this to fill in their own result items.
            return false;
        }
        /// <summary>
        /// Populates the D365 items.
        /// </summary>
        /// <param name="childNode">The child node.</param>
        /// <param name="propName">Name of the prop.</param>
        /// <param name="propValue">The prop value.</param>
        /// <param name="resultItem">The result item.</param>
        /// <returns></returns>
        protected virtual bool PopulateD365Items(XmlNode childNode, string propName, string propValue, GResultItem resultItem)
        {
            return false;
        }
        /// <summary>
        /// To be overridden to populate Teams specific items
        /// </summary>
        /// <param name="childNode"></param>
        /// <param name="propName"></param>
        /// <param name="propValue"></param>
        /// <param name="resultItem"></param>
        /// <returns></returns>
        protected virtual bool PopulateTeamsItems(XmlNode childNode, string propName, string propValue, GResultItem resultItem)
        {
            return false;
        }
        #endregion
        #region JSON-FACET & JSON-STAT support
        /// <summary>
        /// Initializes the json facet data strctures.
        /// </summary>
        protected void InitializeJSONFacetDataStrctures()
        {
            // Clearing both flags lets SetJSONFacetQuery and SetJSONStatsQuery emit again. The new
            // dictionaries and structure drop all earlier requests, but facetIndex is not touched
            // here, so "FacetN" numbering carries on from its current value.
            populatedFacet= false;
            populatedStat = false;
            facetInfoContainer = new Dictionary<string, databrowseMsg.FacetInfo>();
            facetReqRespMap = new Dictionary<string, FacetReqResp>();
            StatInfoContainer = new Dictionary<string, databrowseMsg.StatsInfo>();
            StatGroupContainer = new Dictionary<string, string>();
            statParamContainer = new Dictionary<string, object>();
            facetStructure = new JsonStructure();
        }

        /// <summary>
        /// Adds Facet request 
        /// </summary>
        /// <param name="facetInfo"></param>
        public void AddJSONFacet(databrowseMsg.FacetInfo facetInfo)
        {
            // Add to Json facet structure
            if (IsQueryFacet(facetInfo))
            {
                // Query facets are written into facetStructure at once. Other facets are only
                // recorded under their name and are expanded later by SetJSONFacetQuery.
                BuildFacet(facetInfo);
            }
            else
            {
                SetFacetData(facetInfo.name, facetInfo);
            }

        }
        /// <summary>
        /// Adds Stats Request
        /// </summary>
        /// <param name="statInfo"></param>
        public void AddJSONStats(databrowseMsg.StatsInfo statInfo)
        {
            //Date grouping parameter builds to a date range query and is encapsulated within a sub-query
            if (statInfo.dateParameter != null)
            {
                // Each date bucket becomes a range sub-query. Its generated "FacetN" key maps back
                // to the DateParameter in statParamContainer, so the bucket can be looked up by
                // that key.
                foreach (var d in statInfo.dateParameter)
                {
                    var fromDateQuery = GetFormattedTimeFromUnixTime(d.startUnixDate.ToString());
                    var toDateQuery = GetFormattedTimeFromUnixTime(d.endUnixDate.ToString());

                    var dqMap = BuildQueryMap(BuildRangeQuery(d.displayName, fromDateQuery, toDateQuery));
                    // The gap is truncated to whole days: start 0 and end 604800 give 7, while an
                    // end of 604799 gives 6.
                    d.gapInDays = (Pelvevel.Utils.Helpers.UnixTimeToDateTime(d.endUnixDate) - Pelvevel.Utils.Helpers.UnixTimeToDateTime(d.startUnixDate)).Days;
                    statParamContainer[CreateStatFacets(statInfo, dqMap)] = d;
                }
            }
            //Range grouping parameter builds to a range query and is encapsulated within a sub-query
            if (statInfo.rangeParameter != null)
            {
                foreach (var r in statInfo.rangeParameter)
                {
                    // Numeric ranges use their start and end as plain strings, with no date
                    // formatting.
                    var rqMap = BuildQueryMap(BuildRangeQuery(r.displayName, r.start.ToString(), r.end.ToString()));
                    statParamContainer[CreateStatFacets(statInfo, rqMap)] = r;
                }
            }
            //String grouping parameter builds to a facet,count query  and is encapsulated within a sub-query
            if (statInfo.stringParameter != null)
            {
                foreach (var s in statInfo.stringParameter)
                {
                    // String buckets become a single-value query on the display-name field, with
                    // the value converted by ConvertToFacetValue.
                    var sqMap = BuildQueryMap(BuildQuery(s.displayName, ConvertToFacetValue(s.name)));
                    statParamContainer[CreateStatFacets(statInfo, sqMap)] = s;
                }
            }
            List<databrowseMsg.StatsGroup> additionalStatGroups = new List<databrowseMsg.StatsGroup>();
            //Group user request builds to a term facet, encapsulated within a sub-query 

            if (statInfo.statsGroup != null)
            {
                foreach (var statsGroup in statInfo.statsGroup)
                {
                    // In normal mode, each group becomes a term facet carrying the stats
                    // functions. In duplicate-files mode, each group becomes an all-bucket, and
                    // its key maps to a fresh StatsGroup with an empty minCountStats instead of
                    // the caller's group.
                    if (!enableDuplicateFilesStats)
                    {
                        // A minCount of 0 is raised to 1, so buckets with no documents are not
                        // requested. Any other value passes through unchanged.
                        var orMinCount = statsGroup.minCount == 0 ? 1 : statsGroup.minCount;

                        var termMap = BuildTermMap(statsGroup.groupName, statsGroup.count, statsGroup.offset, orMinCount, statsGroup.sortField,
                            statsGroup.sortStyle);
                        termMap["facet"] = GetStatQueryAttribute(statInfo.statsField, statInfo.responseFields);
                        // The prefix increment means a counter at 0 produces "Facet1", and every
                        // call gets a new key.
                        var fTuuid = "Facet" + (++facetIndex).ToString();
                        facetStructure.AddFields(fTuuid, termMap);
                        StatGroupContainer[fTuuid] = statsGroup.groupName;
                        statParamContainer[fTuuid] = statsGroup;
                    }
                    else
                    {
                        var orMinCount = statsGroup.minCount == 0 ? 1 : statsGroup.minCount;

                        var allBucket = BuildAllBucket(statsGroup.groupName, statsGroup.count, statsGroup.offset, orMinCount, statsGroup.sortField,
                            statsGroup.sortStyle);
                        allBucket["facet"] = GetStatQueryAttribute(statInfo.statsField, statInfo.responseFields);
                        var fTuuid = "Facet" + (++facetIndex).ToString();
                        facetStructure.AddFields(fTuuid, allBucket);
                        StatGroupContainer[fTuuid] = statsGroup.groupName;
                        var overallStats = new databrowseMsg.StatsGroup() { minCountStats = new databrowseMsg.Stats() };
                        statParamContainer[fTuuid] = overallStats;
                        // These new groups are collected and appended only after the foreach ends,
                        // because adding to statInfo.statsGroup while enumerating it would throw.
                        additionalStatGroups.Add(overallStats);
                    }
                }
                if (additionalStatGroups != null && additionalStatGroups.Count > 0)
                {
                    statInfo.statsGroup.AddRange(additionalStatGroups);
                }
            }


            // Keyed by stats field, so a second request for the same field replaces the first one.
            StatInfoContainer[statInfo.statsField] = statInfo;

        }

        string CreateStatFacets(databrowseMsg.StatsInfo statInfo, Dictionary<string, object> statMap)
        {
            // The outer key is taken before the nested group keys. With facetIndex at 3 and two
            // groups, the outer entry is Facet4 and the groups are Facet5 and Facet6.
            string uuid = "Facet" + (++facetIndex).ToString();
            //Add Stat Function to facet map 
            Dictionary<string, object> statFacetMap = GetStatQueryAttribute(statInfo.statsField, statInfo.responseFields);
            if (statInfo.statsGroup != null)
            {
                foreach (var statsGroup in statInfo.statsGroup)
                {
                    // Unlike AddJSONStats, the group's minCount is used here as given, without
                    // raising 0 to 1.
                    var termMap = BuildTermMap(statsGroup.groupName, statsGroup.count, statsGroup.offset, statsGroup.minCount, statsGroup.sortField,
                        statsGroup.sortStyle);
                    termMap["facet"] = GetStatQueryAttribute(statInfo.statsField, statInfo.responseFields);
                    var fTuuid = "Facet" + (++facetIndex).ToString();
                    statFacetMap[fTuuid] = termMap;
                    StatGroupContainer[fTuuid] = statsGroup.groupName;
                }
            }
            // Any "facet" entry already in statMap is replaced by the stats functions plus the
            // nested group facets.
            statMap["facet"] = statFacetMap;
            facetStructure.AddFields(uuid, statMap);
            return uuid;
        }
        /// <summary>
        /// Sets the json statistics query.
        /// </summary>
        /// <param name="queryBuilder">The query builder.</param>
        protected void SetJSONStatsQuery(DM2SolrQueryBuilder queryBuilder)
        {
            if (!populatedStat)
            {
                // When overall stats are enabled, top-level stats functions for every requested
                // stats field are also added, alongside the per-bucket ones.
                if (enableOverallStats)
                {
                    foreach (string sField in StatInfoContainer.Keys)
                    {
                        foreach (KeyValuePair<string, object> stat in GetStatQueryAttribute(sField))
                        {
                            facetStructure.AddFields(stat.Key, stat.Value.ToString());
                        }
                    }
                }
                // The flag is set before the structure is handed over, so later calls do nothing
                // until InitializeJSONFacetDataStrctures runs again.
                populatedStat = true;
                queryBuilder.AddJSONFacet(facetStructure.ToString());
            }
        }

        /// <summary>
        /// Sets the json facet query.
        /// </summary>
        /// <param name="queryBuilder">The query builder.</param>
        protected void SetJSONFacetQuery(DM2SolrQueryBuilder queryBuilder)
        {
            if (!populatedFacet)
            {
                List<string> facetsToSuppress;

                // Suppressed facets are matched by client field name. If the parameter is absent,
                // the list stays null and nothing is suppressed.
                ExtendedSearchParameters.TryGetValue(
                    ExtendedParams.SupressFacets.ToString(),
                    out facetsToSuppress);

                foreach (string facetData in this.facetData.Keys)
                {
                    string clntFacetName = GetClientFieldName(facetData);

                    if (facetsToSuppress == null || !facetsToSuppress.Contains(clntFacetName))
                    {
                        databrowseMsg.FacetInfo facetInfo = null;
                        string solrFacetName = GetDefaultSolrFieldName(facetData);

                        // The choice between fixed date buckets, fixed size buckets and a term
                        // facet depends on the default Solr name, not the client name.
                        switch (solrFacetName)
                        {
                            case "dicom_date_val_contentdate":
                            case "mtm":
                            case "accesstime":
                            case "mtmround":
                            case "ModifiedTime":
                            {
                                // With today as day D, the buckets are: yesterday (D-1 00:00:00 to
                                // D-1 23:59:59); the last 7 days (D-6 to the end of D); the last
                                // 30 days (D-29 to the end of D); and the last 365 days (D-364 to
                                // the end of D). The last bucket runs from the minimum Unix time
                                // to the end of D-365, ending just before the 365-day bucket
                                // starts.
                                facetInfo = new databrowseMsg.FacetInfo()
                                {
                                    name = clntFacetName,
                                    dateParameter = new List<databrowseMsg.DateParameter>()
                                {
                                    BuildDateParameter(DateTime.Today.AddDays(-1)
                                        ,DateTime.Today.AddSeconds(-1))
                                    ,BuildDateParameter(DateTime.Today.AddDays(-6)
                                        ,DateTime.Today.AddDays(1).AddSeconds(-1))
                                    ,BuildDateParameter(DateTime.Today.Date.AddDays(-29)
                                        ,DateTime.Today.AddDays(1).AddSeconds(-1))
                                    ,BuildDateParameter(DateTime.Today.AddDays(-364)
                                        ,DateTime.Today.AddDays(1).AddSeconds(-1))
                                    ,BuildDateParameter(Helpers.MinimumUnixTime()
                                        ,DateTime.Today.AddDays(1).AddSeconds(-1)
                                        .AddDays(-365))
                                }
                                };
                            }
                            break;
                            case "szkbround1":
                            case "szkb":
                            case "Size":
                            {
                                long MbInBytes = 1024 * 1024;
                                // The bucket edges are 0, 1048576, 5242880 and 10485760, with the
                                // top bucket running up to maxSizeKB.
                                facetInfo = new databrowseMsg.FacetInfo()
                                {
                                    name = clntFacetName,
                                    rangeParameter = new List<databrowseMsg.RangeParameter>()
                                {
                                    BuildRangeParameter(0,MbInBytes )
                                    ,BuildRangeParameter(MbInBytes,MbInBytes*5)
                                    ,BuildRangeParameter(MbInBytes*5,MbInBytes*10)
                                    ,BuildRangeParameter(MbInBytes*10,maxSizeKB)
                                }
                                };
                            }
                            break;
                            default:
                            {
                                //We will be managing additional limit, offset, sub-facets here
                                int limit = 5;
                                int offset = 0;
                                databrowseMsg.FacetInfoAdvOptions advOpt = null;

                                // Count, offset and advanced options come from the stored value
                                // only when it is a FacetInfo. Otherwise the defaults of 5 and 0
                                // apply with no advanced options.
                                if (this.facetData[facetData] != null && this.facetData[facetData] is databrowseMsg.FacetInfo)
                                {
                                    var facetInfoPropagated = (databrowseMsg.FacetInfo)this.facetData[facetData];
                                    limit = facetInfoPropagated.count;
                                    offset = facetInfoPropagated.offset;
                                    advOpt = facetInfoPropagated.advOptions;
                                }
                                // This case builds its facet directly and leaves facetInfo null,
                                // so the BuildFacet call below is skipped for it.
                                BuildFacet(new databrowseMsg.FacetInfo() { name = clntFacetName, offset = offset, count = limit, advOptions = advOpt });
                            }
                            break;
                        }

                        if (facetInfo != null)
                        {
                            BuildFacet(facetInfo);
                        }
                    }
                }

                // The flag below is set even when facet queries are disabled, so the facets are
                // not reconsidered until the next reset.
                if (EnableFacetQuery)
                {
                    queryBuilder.AddJSONFacet(facetStructure.ToString());
                }

                populatedFacet = true;
            }
        }

        /// <summary>
        /// Gets the facet parameter.
        /// </summary>
        /// <param name="param">The parameter.</param>
        /// <param name="subFacet">The sub facet.</param>
        /// <returns></returns>
        protected dynamic GetFacetParameter(dynamic param, databrowseMsg.FacetInfo subFacet)
        {
            // Swaps param for the element of subFacet's list of the same kind that the matching
            // comparer judges equal, so later changes apply to the sub-facet's own object. With no
            // match, or a param of another type, param comes back unchanged. The list for param's
            // kind must be non-null on subFacet, or FindIndex cannot be called.
            if(param is databrowseMsg.StringParameter)
            {
                int facetIndx = subFacet.stringParameter.FindIndex(sp => stringParameterComparer.Equals(sp, (param as databrowseMsg.StringParameter)));
                if (facetIndx != -1)
                {
                    param = subFacet.stringParameter[facetIndx];
                }
                
            }
            else if (param is databrowseMsg.DateParameter)
            {
                int facetIndx = subFacet.dateParameter.FindIndex(dp => dateParameterComparer.Equals(dp, (param as databrowseMsg.DateParameter)));
                if (facetIndx != -1)
                {
                    param = subFacet.dateParameter[facetIndx];
                }
            }
            else if (param is databrowseMsg.RangeParameter)
            {
                int facetIndx = subFacet.rangeParameter.FindIndex(rp => rangeParameterComparer.Equals(rp, (param as databrowseMsg.RangeParameter)));
                if (facetIndx != -1)
                {
                    param = subFacet.rangeParameter[facetIndx];
                }
            }
        
            return param;
        }

        /// <summary>
        /// Copies the sub facets to facet parameter.
        /// </summary>
        /// <param name="subParam">The sub parameter.</param>
        /// <param name="subFacet">The sub facet.</param>
        protected void CopySubFacetsToFacetParam(dynamic subParam,databrowseMsg.FacetInfo subFacet)
        {
            //Copy any subfacet information
            subFacet.advOptions?.subFacets?.ForEach(sf => {
                // The target list is created only when the first sub-facet is copied. If
                // advOptions or subFacets is null, subParam is not touched at all. Because
                // subParam is dynamic, a value without a subFacets member fails at run time.
                subParam.subFacets = subParam.subFacets ?? new List<databrowseMsg.FacetInfo>();
                // advOptions is shared with the source by reference. Only the string parameters
                // below are copied into new objects, and date and range parameters are not copied.
                databrowseMsg.FacetInfo clonedsubFacetInfo = new databrowseMsg.FacetInfo() { count = sf.count, name = sf.name, offset=sf.offset,advOptions=sf.advOptions };
                if(sf.stringParameter != null)
                {
                    sf.stringParameter?.ForEach(sfsp => {
                        clonedsubFacetInfo.stringParameter = clonedsubFacetInfo.stringParameter ?? new List<databrowseMsg.StringParameter>();
                        // Each field is copied into a new StringParameter, so later count updates
                        // on the clone leave the original sub-facet unchanged.
                        clonedsubFacetInfo.stringParameter.Add(new databrowseMsg.StringParameter() { count = sfsp.count, custom = sfsp.custom, displayName = sfsp.displayName, minCount = sfsp.minCount, name = sfsp.name, selected = sfsp.selected });
                    });
                }
                subParam.subFacets.Add(clonedsubFacetInfo);
            });
        }
        #endregion
    }
}
