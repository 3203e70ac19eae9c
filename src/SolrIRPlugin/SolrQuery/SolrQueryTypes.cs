/*
 * Enumerations of sort directions and Solr operation kinds.
 */
namespace SolrIRPlugin.SolrQuery
{
    public enum Order { asc, desc }

    public enum SolrOperationType { Insert, Transaction, Update, Delete }
}
