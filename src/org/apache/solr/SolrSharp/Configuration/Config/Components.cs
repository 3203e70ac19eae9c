/*
 * Defines wrappers for four Solr config component kinds plus initParams, each built either from a
 * config JSON token or from a BaseComponentObject data contract. The BaseComponent constructor
 * fills the name and the parameter dictionaries first. Then each wrapper except InitParams runs
 * Init, which copies the "class" entry left in additionalParams into ClassName.
 */
using System.Web;
using CVInfoRetrievalService.DataContract;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;

namespace org.apache.solr.SolrSharp.Configuration.Config
{
	public class SearchComponent : BaseComponent
	{
		/// <summary>
		/// Stays null when additionalParams is null or has no "class" key.
		/// </summary>
		private string className;
		public SearchComponent(JToken inputObject) : base(inputObject)
		{
			Init();
		}
		public SearchComponent(CVInfoRetrievalService.DataContract.BaseComponentObject compObj) : base(compObj)
		{
			Init();
		}
		/// <summary>
		/// Works only because the base constructor has already filled additionalParams. It runs
		/// once, so later edits to additionalParams never change ClassName.
		/// </summary>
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

	public class Transformer : BaseComponent
	{
		private string className;
		public Transformer(JToken inputObject) : base(inputObject)
		{
			Init();
		}
		public Transformer(CVInfoRetrievalService.DataContract.BaseComponentObject compObj) : base(compObj)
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

	public class QueryParser : BaseComponent
	{
		private string className;
		public QueryParser(JToken inputObject) : base(inputObject)
		{
			Init();
		}
		public QueryParser(CVInfoRetrievalService.DataContract.BaseComponentObject compObj) : base(compObj)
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

	/// <summary>
	/// Has no class name of its own, so everything it holds lives in the base dictionaries.
	/// </summary>
	public class InitParams : BaseComponent
	{
		public InitParams(JToken inputObject) : base(inputObject)
		{
		}
		public InitParams(CVInfoRetrievalService.DataContract.BaseComponentObject compObj) : base(compObj)
		{
		}
	}

	public class RequestHandler : BaseComponent
	{
		private string className;
		public RequestHandler(JToken inputObject) : base(inputObject)
		{
			Init();
		}
		public RequestHandler(CVInfoRetrievalService.DataContract.BaseComponentObject compObj) : base(compObj)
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
