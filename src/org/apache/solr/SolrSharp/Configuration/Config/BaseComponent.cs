using System;
using System.Collections.Generic;
using System.Web;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CVInfoRetrievalService.DataContract;
namespace org.apache.solr.SolrSharp.Configuration.Config
{
	/// <summary>
	/// Holds one Solr config component: its name, the defaults, invariants and appends sections,
	/// and every other top-level key in additionalParams. GetJson rebuilds the single object.
	/// </summary>
	public abstract class BaseComponent : CVInfoRetrievalService.DataContract.BaseComponentObject
	{
		public BaseComponent(CVInfoRetrievalService.DataContract.BaseComponentObject compObj)
		{
			this.name = compObj.name;
			this.defaultParams = compObj.defaultParams;
			this.invariantsParams = compObj.invariantsParams;
			this.appendsParams = compObj.appendsParams;
			this.additionalParams = compObj.additionalParams;
		}

		/// <summary>
		/// Example: {"name":"n","class":"c","defaults":{"a":1}} gives name "n", defaultParams
		/// {"a":1} and additionalParams {"class":"c"}.
		/// </summary>
		public BaseComponent(JToken inputComponentObj)
		{
			this.name = inputComponentObj.Value<string>("name");
			// Sections missing from the input are not assigned here.
			if (inputComponentObj["defaults"] != null)
			{
				this.defaultParams = inputComponentObj["defaults"].ToObject < Dictionary<string, object> >();
			}

			if (inputComponentObj["invariants"] != null)
			{
				this.invariantsParams = inputComponentObj["invariants"].ToObject<Dictionary<string, object>>();
			}

			if (inputComponentObj["appends"] != null)
			{
				this.appendsParams = inputComponentObj["appends"].ToObject<Dictionary<string, object>>();
			}

			// The whole object is converted first, and the reserved keys are removed next, so that
			// no section is stored twice.
			this.additionalParams = inputComponentObj.ToObject<Dictionary<string, object>>();
			if (this.additionalParams != null && this.additionalParams.Count > 0)
			{
				// Removing a key that is not present has no effect.
				new List<string> { "name", "defaults", "appends", "invariants" }.ForEach(i => this.additionalParams.Remove(i));
			}
		}

		/// <summary>
		/// Fetches the value of property
		/// </summary>
		/// <param name="propertyName">name of the property for which the value is fetched</param>
		/// <returns>value of the property</returns>
		public string GetPropertyValue(string propertyName)
		{
			string propertyValue = null;

			// Returns null when there are no extra keys or the key is absent.
			if (additionalParams != null && additionalParams.ContainsKey(propertyName))
			{
				propertyValue = additionalParams[propertyName].ToString();
			}
			return propertyValue;
		}

		/// <summary>
		/// Fetches the value of a parameter
		/// </summary>
		/// <param name="propertyName">name of the default parameter for which the value is fetched</param>
		/// <returns>value of the property</returns>
		public string GetDefaultParamValue(string propertyName)
		{
			string propertyValue = null;

			if (defaultParams != null && defaultParams.ContainsKey(propertyName))
			{
				propertyValue = Convert.ToString(defaultParams[propertyName]);
			}
			return propertyValue;
		}

		/// <summary>
		/// builds JSon object to be consumed by Solr out of the component
		/// </summary>
		/// <returns>Json object corresponding to the component. Format of the
		/// JSON object is specific to solr and should be consumed accordingly.
		/// The format is defined as below:
		/// "{name of the property}" : {
		///  "name": "{name of the property}"
		///  "class": "{class associated with the properprty}"
		///  "defaults":{
		///    "{default param 1}":"{value for param 1}"
		///    }
		/// }</returns>
		public JObject GetJson()
		{
			JObject additionalObject = null;
			// The extra keys are written first, so the name and the sections written after them
			// replace any keys of the same name.
			if (additionalParams != null && additionalParams.Count > 0)
			{
				additionalObject = JObject.FromObject(additionalParams);

			}
			else
			{
				additionalObject = new JObject();
			}


			if (name != null)
			{
				additionalObject["name"] = name;
			}

			// Empty or null sections are left out of the output rather than written as {}.
			if (defaultParams != null && defaultParams.Count > 0)
			{
				JObject defaultObj = JObject.FromObject(defaultParams);
				additionalObject["defaults"] = defaultObj;
			}
			if (appendsParams != null && appendsParams.Count > 0)
			{
				JObject appendsObj = JObject.FromObject(appendsParams);
				additionalObject["appends"] = appendsObj;
			}
			if (invariantsParams != null && invariantsParams.Count > 0)
			{
				JObject invariantsObj = JObject.FromObject(invariantsParams);
				additionalObject["invariants"] = invariantsObj;
			}

			//for processor we have parameters inside "defaults"
			if (defaultParams != null && defaultParams.Count > 0)
			{
				JObject defaultObj = JObject.FromObject(defaultParams);
				additionalObject["defaults"] = defaultObj;
			}
			return additionalObject;
		}
	}
}
