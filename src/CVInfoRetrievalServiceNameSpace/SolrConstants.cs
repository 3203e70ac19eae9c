namespace CVInfoRetrievalServiceNameSpace
{
    /// <summary>
    /// Names of Solr fields that the service's own schema defines; their values are not known to the plug-in.
    /// </summary>
    public static class SolrConstants
    {
        public static class SolrField
        {
            public static readonly string Id;
            public static readonly string DMCCN;
        }

        public static class Keywords
        {
            public static readonly string AMID;
            public static readonly string AMOF;
            public static readonly string ContentId;
        }
    }
}
