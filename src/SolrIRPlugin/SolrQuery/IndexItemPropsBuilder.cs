using System.Collections.Generic;
using System.Globalization;
using Pelvevel.Utils;

namespace SolrIRPlugin.SolrQuery
{
    /// <summary>
    /// Collects an item's values under the Solr names that the index profile gives its client field names.
    /// </summary>
    public class IndexItemPropsBuilder
    {
        private readonly Dictionary<string, string> indexProfileMap;

        public IndexItemPropsBuilder(Dictionary<string, string> indexProfileMap)
        {
            this.indexProfileMap = indexProfileMap;
            NamesValues = new Dictionary<string, string>();
        }

        public Dictionary<string, string> NamesValues { get; set; }

        /// <summary>
        /// Sets the value under each Solr name of the field (the field's own name when the profile lacks it); a null value is left out.
        /// </summary>
        public void InsertFieldValue(string field, string value)
        {
            if (value == null)
            {
                return;
            }
            string solrNames;
            // A profile value may hold several Solr names separated by commas, and each receives
            // the same value; for "a,b", both a and b are set. A later insert under the same name
            // replaces the earlier value.
            foreach (string name in (indexProfileMap.TryGetValue(field, out solrNames) ? solrNames : field).Split(','))
            {
                NamesValues[name] = value;
            }
        }

        public void InsertFieldValue(string field, long value)
        {
            InsertFieldValue(field, value.ToString());
        }

        /// <summary>
        /// Sets the Unix time as a Solr date.
        /// </summary>
        public void InsertDateValue(string field, long unixTime)
        {
            // The format writes a literal Z; the DateTime returned by the helper is formatted as
            // it is, without conversion.
            InsertFieldValue(field, Helpers.UnixTimeToDateTime(unixTime).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
        }
    }
}
