/*
 * Renders Solr query syntax from its parts. Each class builds its whole string once, in its
 * constructor, and ToString returns that string unchanged. The collections join the ToString of
 * any QueryParameter, so they also nest other collections' output.
 */
using System.Collections.Generic;
using System.Linq;
using org.apache.solr.SolrSharp.Query.Parameters;
using Pelvevel.InfoRetrieval;

namespace SolrIRPlugin.SolrQuery
{
    /// <summary>
    /// field:value, or field:"value" for a phrase.
    /// </summary>
    public class DM2QueryParameter : QueryParameter
    {
        private readonly string query;

        public DM2QueryParameter(string field, string value, bool isPhraseQuery)
        {
            // Only a phrase is escaped, backslashes before quotes so the backslashes added for
            // quotes are not doubled again: title with a"b gives title:"a\"b", while a non-phrase
            // value goes in raw.
            query = field + ":" + (isPhraseQuery ? "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"" : value);
        }

        public override string ToString()
        {
            return query;
        }
    }

    /// <summary>
    /// The parameters joined by the operator, in parentheses when more than one.
    /// </summary>
    public class DM2SolrQueryParamterCollection
    {
        private readonly string query;

        public DM2SolrQueryParamterCollection(string name, List<QueryParameter> parameters, ParameterJoinEx join)
            : this(parameters, join.ToString())
        {
        }

        protected DM2SolrQueryParamterCollection(IEnumerable<QueryParameter> parameters, string op)
        {
            var parts = parameters.Select(p => p.ToString()).ToList();
            // One part stands alone and none gives an empty string; more are wrapped, e.g. a:1 and
            // b:2 joined by OR give (a:1 OR b:2).
            query = parts.Count == 1 ? parts[0] : parts.Count == 0 ? string.Empty : "(" + string.Join($" {op} ", parts) + ")";
        }

        public override string ToString()
        {
            return query;
        }
    }

    public class DM2RawQueryParameterCollection : DM2SolrQueryParamterCollection
    {
        public DM2RawQueryParameterCollection(string name, List<RawQueryParameter> parameters, QueryOperator op)
            : base(parameters, op.ToString())
        {
        }
    }

    /// <summary>
    /// Local parameters: {!type key=value ...}
    /// </summary>
    public class DM2LocalParameter
    {
        private readonly string query;

        public DM2LocalParameter(string typeValue, List<string> prefixKeys, List<string> prefixValues)
        {
            var parts = new List<string> { typeValue };
            // Zip pairs keys and values by position and stops at the shorter list; a value with a
            // space is single-quoted, so sfield and my field give sfield='my field', and empty
            // entries such as an empty type are dropped below.
            parts.AddRange(prefixKeys.Zip(prefixValues, (k, v) => k + "=" + (v.Contains(' ') ? "'" + v + "'" : v)));
            query = "{!" + string.Join(" ", parts.Where(p => !string.IsNullOrEmpty(p))) + "}";
        }

        public override string ToString()
        {
            return query;
        }
    }
}
