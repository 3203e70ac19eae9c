namespace CVInfoRetrievalServiceNameSpace
{
    /// <summary>
    /// Names of Solr fields that the service's own schema defines.
    /// </summary>
    public static class SolrConstants
    {
        public static class SolrField
        {
            public static readonly string Id = "id";
            public static readonly string DMCCN = "DMCCN";
        }

        public static class Keywords
        {
            public static readonly string AMID = "AMID";
            public static readonly string AMOF = "AMOF";
            public static readonly string ContentId = "contentid";
        }
    }
}
