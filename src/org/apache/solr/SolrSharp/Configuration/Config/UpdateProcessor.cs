/*
 * Wraps an update processor entry: the base constructor fills the name and parameter dictionaries
 * from JSON or a BaseComponentObject, then Init copies "class" into ClassName, which is null if
 * that key is absent.
 */
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace org.apache.solr.SolrSharp.Configuration.Config
{
	public class UpdateProcessor : BaseComponent
	{
		private string className;
		public UpdateProcessor(JToken inputObject) : base(inputObject)
		{
			Init();
		}
		public UpdateProcessor(CVInfoRetrievalService.DataContract.BaseComponentObject compObj) : base(compObj)
		{
			Init();
		}
		private void Init()
		{
			this.className = this.GetPropertyValue("class");
		}
		public string ClassName
		{
			get
			{
				return className;
			}
		}
	}
}
