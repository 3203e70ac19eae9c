/*
 * Holds a Solr query string with an optional local-parameter prefix, and a sort clause, each
 * turned into Solr syntax by ToString.
 */
namespace org.apache.solr.SolrSharp.Query
{
    /// <summary>
    /// A Solr query, with the local parameters (e.g. {!cache=false}) put before it.
    /// </summary>
    public class Query
    {
        private readonly string query;

        public Query(string query)
        {
            this.query = query;
        }

        public string FunctionQuery { get; set; }

        public override string ToString()
        {
            // A null FunctionQuery concatenates as empty, giving the bare query; nothing is put
            // between the two parts.
            return FunctionQuery + query;
        }
    }

    public enum SortOrder { Ascending, Descending }

    public class Sort
    {
        private readonly string sortField;
        private readonly SortOrder sortOrder;

        public Sort(string sortField, SortOrder sortOrder)
        {
            this.sortField = sortField;
            this.sortOrder = sortOrder;
        }

        public override string ToString()
        {
            // Sort("SIZEINKB", Descending) yields "SIZEINKB desc".
            return sortField + (sortOrder == SortOrder.Ascending ? " asc" : " desc");
        }
    }
}
