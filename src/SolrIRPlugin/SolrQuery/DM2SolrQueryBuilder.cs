/*
 * Collects a Solr request: the query, filter queries and an ordered list of named parameters that
 * may repeat. The constructor chooses the export, select or update handler URL from handlerType,
 * adds wt=json, and for updates adds commit settings. QueryUrl puts it all together on each read:
 * the query as q or fq, each filter as fq, the stored parameters, then timeAllowed for select, all
 * form-encoded. SetParameter replaces all values of a name and AddParameter adds one more; Body
 * and ContentType are kept apart from the parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DM2WebLib;
using org.apache.solr.SolrSharp.Configuration;
using org.apache.solr.SolrSharp.Query;
using Pelvevel.InfoRetrieval;

namespace SolrIRPlugin.SolrQuery
{
    /// <summary>
    /// Builds the parameters of a Solr request (q, one fq per filter, fl, sort, paging, json.facet, ...) and the URL of its handler.
    /// </summary>
    public class DM2SolrQueryBuilder
    {
        public enum QueryResponseWriter { json }

        /// <summary>
        /// The caller's list is kept as given, so later changes to it show up in QueryUrl.
        /// </summary>
        private readonly List<Query> filters;
        /// <summary>
        /// A QueryFormat value stored as an int.
        /// </summary>
        private readonly int handlerType;
        /// <summary>
        /// When true, the query goes out as fq instead of q.
        /// </summary>
        private readonly bool isFilter;
        private readonly List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// An empty query that is not a filter adds no q parameter.
        /// </summary>
        public DM2SolrQueryBuilder(SolrSearcher solrSearcher) : this(solrSearcher, string.Empty, false)
        {
        }

        /// <summary>
        /// Request of the query, or with isFilter of all documents filtered by it.
        /// </summary>
        public DM2SolrQueryBuilder(SolrSearcher solrSearcher, string query, bool isFilter)
            : this(solrSearcher, query, new List<Query>(), (int)QueryFormat.SELECT)
        {
            // Set after the chained constructor, which leaves it false.
            this.isFilter = isFilter;
        }

        public DM2SolrQueryBuilder(SolrSearcher solrSearcher, string query, List<Query> filters, int handlerType)
        {
            Query = new Query(query);
            this.filters = filters;
            this.handlerType = handlerType;
            // INSERT and UPDATE both use /update; a null searcher leaves just the path, e.g.
            // "/select".
            SOLR_SEARCH = solrSearcher?.SOLR + (handlerType == (int)QueryFormat.EXPORT ? "/export"
                : handlerType == (int)QueryFormat.SELECT ? "/select" : "/update");
            SetResponseWriterType(QueryResponseWriter.json);
            if (handlerType == (int)QueryFormat.INSERT)
            {
                // Defaults to 1000 ms when CommitWithinInMS is unset.
                SetParameter("commitWithin", dmConf.Get("CommitWithinInMS", 1000).ToString());
            }
            else if (handlerType == (int)QueryFormat.UPDATE)
            {
                SetParameter("commit", "true");
            }
        }

        public Query Query { get; set; }

        public int TimeoutInMS { get; set; }

        public bool DisableQueryLog { get; set; }

        public bool DisableSortByScore { get; set; }

        /// <summary>URL of the request handler</summary>
        public string SOLR_SEARCH { get; set; }

        public string Body { get; private set; }

        public string ContentType { get; private set; }

        /// <summary>
        /// The parameters, form-encoded; the select handler's time limit is TimeoutInMS.
        /// </summary>
        public string QueryUrl
        {
            get
            {
                var all = new List<KeyValuePair<string, string>>();
                string query = Query.ToString();
                // A filter query is sent even when empty, while an empty query adds no q; with
                // isFilter, "type:doc" gives "fq=type%3Adoc".
                if (isFilter || !string.IsNullOrEmpty(query))
                {
                    all.Add(new KeyValuePair<string, string>(isFilter ? "fq" : "q", query));
                }
                all.AddRange(filters.Select(f => new KeyValuePair<string, string>("fq", f.ToString())));
                all.AddRange(parameters);
                // Added only while building the string, so reading QueryUrl again never repeats
                // it; select only, and only when TimeoutInMS is positive.
                if (TimeoutInMS > 0 && handlerType == (int)QueryFormat.SELECT)
                {
                    all.Add(new KeyValuePair<string, string>("timeAllowed", TimeoutInMS.ToString()));
                }
                // Values are escaped and names are not; sort "date desc" gives "sort=date%20desc".
                return string.Join("&", all.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)));
            }
        }

        public string QueryForGETMethod { get { return QueryUrl; } }

        public void SetBody(string body, string contentType)
        {
            Body = body;
            ContentType = contentType;
        }

        public void SetResponseWriterType(QueryResponseWriter writer)
        {
            SetParameter("wt", writer.ToString());
        }

        public void AddJSONFacet(string jsonFacet)
        {
            SetParameter("json.facet", jsonFacet);
        }

        public void AddSort(Sort sort)
        {
            string sortSpec = GetParameter("sort");
            // Each new sort is added after a comma, so "date desc" then "id asc" gives "date
            // desc,id asc".
            SetParameter("sort", string.IsNullOrEmpty(sortSpec) ? sort.ToString() : sortSpec + "," + sort);
        }

        /// <summary>
        /// The fields of the field list (fl).
        /// </summary>
        public string[] GetFieldNamesToExport(bool statsOnly)
        {
            // Null when no fl is set; names are not trimmed, so "a, b" gives "a" and " b".
            return GetParameter("fl")?.Split(',');
        }

        /// <summary>
        /// Sets the parameter, replacing its values.
        /// </summary>
        public void SetParameter(string name, string value)
        {
            // The name moves to the end of the list, after all other parameters.
            parameters.RemoveAll(p => p.Key == name);
            AddParameter(name, value);
        }

        /// <summary>
        /// Adds a value of the parameter.
        /// </summary>
        public void AddParameter(string name, string value)
        {
            parameters.Add(new KeyValuePair<string, string>(name, value));
        }

        private string GetParameter(string name)
        {
            // Returns the first value of a repeated name, and null when the name is missing, since
            // the default pair's Value is null.
            return parameters.FirstOrDefault(p => p.Key == name).Value;
        }
    }
}
