using CVInfoRetrievalService.DataContract;
using Newtonsoft.Json.Linq;
using SolrIRPlugin.SolrSharpBase.Configuration;

namespace org.apache.solr.SolrSharp.Configuration.Config
{
    public partial class SolrConfig
    {
        /// <summary>
        /// Config API command deleting the named component, e.g. "delete-requesthandler": "/select".
        /// </summary>
        private JProperty DeleteComponent(ComponentRequestWrapper obj)
        {
            return new JProperty(BaseComponentType.CommandName("delete", obj.configComponent), obj.componentInfo.name);
        }
    }
}
