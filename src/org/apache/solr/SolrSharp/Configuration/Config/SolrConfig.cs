/*
 * Loads a Solr core's configuration and keeps its components in dictionaries keyed by name. In
 * cloud or V2-schema mode it reads the config as JSON; otherwise it only reads the highlight
 * markers by XPath. CustomConfigInfo copies the dictionaries into a ConfigInfo data contract on
 * first read and keeps that copy. BuildComponentRequest and BuildPropertyRequest work the other
 * way: they turn a request wrapper into a JProperty command, built from the component wrappers'
 * GetJson output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Newtonsoft.Json;
using System.Xml.XPath;
using DM2WebLib.Utils;
using CVInfoRetrievalService.DataContract;
using Newtonsoft.Json.Linq;
using SolrIRPlugin.SolrSharpBase.Configuration;

namespace org.apache.solr.SolrSharp.Configuration.Config
{
	public partial class SolrConfig
	{
		/// <summary>
		/// Only CloudMode fills these. Every other kind is keyed by its JSON property name, while
		/// initParams is keyed by each entry's "name" field.
		/// </summary>
		private Dictionary<string, RequestHandler> requestHandlers = new Dictionary<string, RequestHandler>();
        private Dictionary<string, InitParams> initParams = new Dictionary<string, InitParams>();
        private Dictionary<string, UpdateProcessor> updateProcessor = new Dictionary<string, UpdateProcessor>();
        private Dictionary<string, SearchComponent> searchComponents = new Dictionary<string, SearchComponent>();
        private Dictionary<string, Transformer> transformer = new Dictionary<string, Transformer>();
        private Dictionary<string, QueryParser> queryParser = new Dictionary<string, QueryParser>();
        /// <summary>
        /// Set only for a cloud-mode searcher. A V2-schema searcher loads the same JSON but leaves
        /// this false, so RequestHandlers and InitParams return null for it.
        /// </summary>
        private bool IsCloudMode;

        /// <summary>
        /// The getter hides the dictionary outside cloud mode even when it holds entries; the
        /// setter always stores the value.
        /// </summary>
        public Dictionary<string, RequestHandler> RequestHandlers
        {
            get
            {
                if (!IsCloudMode)
                {
                    return null;
                }
                return requestHandlers;
            }
            set
            {
                requestHandlers = value;
            }
        }

        public Dictionary<string, InitParams> InitParams
        {
            get
            {
                if (!IsCloudMode)
                {
                    return null;
                }
                return initParams;
            }
            set
            {
                initParams = value;
            }
        }

        /** Below 2 custom implementation is a solution (not a good one but not the worst) to support following use case:
         * CCPartnerModel calls an API to get configuration (This API router is in CS).
         * This API router inside Commserv (CS) makes an API call to SolrBaseClass (Plugin) (static method: GetConfigInfo)
         * and Solr Base class fetches the configuration parses it in CustomConfigInfo (Dictionary) and return it back to CS.
         * This dictionary is not int json format and has to be converted into it. To do that, we added constructor in CS which
         * takes this dictionary and converts into JSON. But we also need to maintain its format with wire. Wire has the implementation
         * available.
         * But WireContract objects cannot be passed to CS. So we need a intermediate DataContract.
         * So we created custom implementation which populates this internal dictionary i.e. (are exposed as dictionaries) into same
         * non-generic class object: BaseComponentObject. Now as this object is not generic, we are able to pass it to CS.
         * And now we have constructor in CS which takes this input and populates it correctly.
        **/ 
		private CVInfoRetrievalService.DataContract.ConfigInfo customConfigInfo;
        /// <summary>
        /// The first read builds the ConfigInfo and caches it, so later changes to the
        /// dictionaries, for example through the setters, are not reflected.
        /// </summary>
        public CVInfoRetrievalService.DataContract.ConfigInfo CustomConfigInfo
        {
            get
            {
                if(customConfigInfo == null)
                { 
                    PopulateConfigInfo();
                }
                return customConfigInfo;
            }
        }

        /// <summary>
        /// Selects the hl.simple.pre string of the html formatter inside the HighlightComponent;
        /// only the non-cloud path uses these two paths.
        /// </summary>
        private const string XPATH_HIGHLIGHT_PRETEXT = "/config/searchComponent[@class='solr.HighlightComponent']/highlighting/formatter[@name='html']/lst/str[@name='hl.simple.pre']";
		private const string XPATH_HIGHLIGHT_POSTTEXT = "/config/searchComponent[@class='solr.HighlightComponent']/highlighting/formatter[@name='html']/lst/str[@name='hl.simple.post']";
		/// <summary>
		/// Stays null unless both markers are found and non-empty, and stays null if reading them
		/// fails.
		/// </summary>
		private Tuple<string, string> _highlightText;
		public Tuple<string, string> HighlightText { get { return _highlightText; } }
		

        /// <summary>
        /// The cloud check comes first, so a searcher that is both cloud and V2 takes the cloud
        /// branch and sets the flag.
        /// </summary>
        public SolrConfig(SolrSearcher solrSearcher)
        {
            if (solrSearcher.IsCloudMode)
            {
                // The flag is set only after CloudMode returns, because a failure there throws out
                // of the constructor.
                this.CloudMode(solrSearcher);
                this.IsCloudMode = true;
            }
            else if (solrSearcher.IsV2Schema)
            {
                this.CloudMode(solrSearcher);
            }
            else
            {
                this.NonCloudMode(solrSearcher);
            }
        }

        private void CloudMode(SolrSearcher solrSearcher)
        {
            try
            {
                // If the response has no "config" member, the next indexing throws and the catch
                // below turns it into a schema exception.
                var configurationNode = solrSearcher.GetConfigurationJSON(ConfigurationFile.Config);
                var configValue = configurationNode["config"];

                var inputInitParams = configValue["initParams"];
                // initParams arrives as an array. Entries with a blank name are dropped, and a
                // repeated name makes ToDictionary throw, which the catch converts. This also
                // replaces the dictionary instance.
                if (inputInitParams != null && (inputInitParams is JArray))
                {
                    initParams = (from a in configValue["initParams"] select new InitParams(a))
                        .Where(a => !String.IsNullOrWhiteSpace(a.name)
                        ).ToDictionary(item => item.name, item => item);
                }

                var inputRequestHandlers = configValue["requestHandler"];
                // The remaining sections are JSON objects keyed by component name; a section of
                // any other shape is skipped without error.
                if (inputRequestHandlers != null && (inputRequestHandlers is JObject))
                {
                    foreach (KeyValuePair<string, JToken> item in (inputRequestHandlers as JObject))
                    {
                        requestHandlers[item.Key] = new RequestHandler(item.Value);
                    }
                }
                var inputUpdateProcessors = configValue["updateProcessor"];
                if (inputUpdateProcessors != null && (inputUpdateProcessors is JObject))
                {
                    foreach (KeyValuePair<string, JToken> item in (inputUpdateProcessors as JObject))
                    {
                        this.updateProcessor[item.Key] = new UpdateProcessor(item.Value);
                    }
                }
                var inputSearchComponents = configValue["searchComponent"];
                if (inputSearchComponents != null && (inputSearchComponents is JObject))
                {
                    foreach (KeyValuePair<string, JToken> item in (inputSearchComponents as JObject))
                    {
                        this.searchComponents[item.Key] = new SearchComponent(item.Value);
                    }
                }
                var inputTransformer = configValue["transformer"];
                if (inputTransformer != null && (inputTransformer is JObject))
                {
                    foreach (KeyValuePair<string, JToken> item in (inputTransformer as JObject))
                    {
                        this.transformer[item.Key] = new Transformer(item.Value);
                    }
                }

                // The section is looked up under the lowercase key "queryparser".
                var inputQueryParser = configValue["queryparser"];
                if (inputQueryParser != null && (inputQueryParser is JObject))
                {
                    foreach (KeyValuePair<string, JToken> item in (inputQueryParser as JObject))
                    {
                        this.queryParser[item.Key] = new QueryParser(item.Value);
                    }
                }

                // Runs inside the try, but its own catch logs and swallows errors, so a highlight
                // problem never aborts loading.
                PopulateHighlightTextInCloud();

            }
            catch (Exception e)
            {
                // Every failure is rethrown as SolrSchemaIncorrectException carrying the message,
                // the original exception and the host part of the searcher's SOLR address.
                throw new Pelvevel.InfoRetrieval.SolrSchemaIncorrectException(e.Message, e, new Uri(solrSearcher.SOLR).Host);
            }
        }

        private void PopulateHighlightTextInCloud()
        {
            try
            {
                if (searchComponents != null && searchComponents.ContainsKey("highlight"))
                {
                    // GetJson merges the "highlight" component's extra params with its name and
                    // defaults. The lookups below walk the property with an empty name, then
                    // "html", its first element, "defaults" and the marker key.
                    var inputObj = searchComponents["highlight"]?.GetJson();
                    if (inputObj != null) {
                        // A missing level before the last key makes the whole chain null. If
                        // "defaults" exists but lacks the key, ToString is called on null and
                        // throws, and the catch logs it.
                        var preText = inputObj[""]?["html"]?[0]?["defaults"]?["hl.simple.pre"].ToString();
                        var postText = inputObj[""]?["html"]?[0]?["defaults"]?["hl.simple.post"].ToString();
                        // Both markers are needed; a present pre marker with an empty post marker
                        // leaves HighlightText null.
                        if (!String.IsNullOrEmpty(preText) && !String.IsNullOrEmpty(postText))
                        {
                            _highlightText = new Tuple<string, string>(preText, postText);
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // Logged and swallowed, so the object is still built without highlight markers.
                LogUtil.getLogger().logException("SolrConfig:PopulateHighlightTextInCloud", e);
            }
        }


        /// <summary>
        /// Only the highlight markers are read here, so every component dictionary stays empty and
        /// CustomConfigInfo holds empty dictionaries.
        /// </summary>
        private void NonCloudMode(SolrSearcher solrSearcher)
        {
            this.PopulateHighlightTextInNonCloud(solrSearcher);
        }

        private void PopulateHighlightTextInNonCloud(SolrSearcher solrSearcher)
        {
            try
            {
                // Two separate XPath lookups against the config file; either result may be null or
                // empty.
                var preText = solrSearcher.GetConfigurationValue(ConfigurationFile.Config, XPATH_HIGHLIGHT_PRETEXT);
                var postText = solrSearcher.GetConfigurationValue(ConfigurationFile.Config, XPATH_HIGHLIGHT_POSTTEXT);

                if (!String.IsNullOrEmpty(preText) && !String.IsNullOrEmpty(postText))
                {
                    _highlightText = new Tuple<string, string>(preText, postText);
                }
            }
            catch (Exception e)
            {
                LogUtil.getLogger().logException("SolrConfig:PopulateHighlightTextInNonCloud", e);
            }
        }


        /**Explanation above **/
		private CVInfoRetrievalService.DataContract.ConfigInfo PopulateConfigInfo()
        {
            // Reads the fields rather than the properties, so handlers and initParams are copied
            // even outside cloud mode. Each copy is a new dictionary whose values are the same
            // wrapper objects upcast to BaseComponentObject. A field set to null through a setter
            // leaves the matching ConfigInfo member unassigned.
            if(customConfigInfo == null)
            {
				customConfigInfo = new CVInfoRetrievalService.DataContract.ConfigInfo();
				if (this.initParams != null)
				{
					customConfigInfo.initParams = this.initParams.ToDictionary(i => i.Key, i => (CVInfoRetrievalService.DataContract.BaseComponentObject)i.Value);
				}

				if (this.requestHandlers != null)
				{
					customConfigInfo.requestHandlers = this.requestHandlers.ToDictionary(i => i.Key, i => (CVInfoRetrievalService.DataContract.BaseComponentObject)i.Value);
				}

				if (this.updateProcessor != null)
				{
					customConfigInfo.updateProcessor = this.updateProcessor.ToDictionary(i => i.Key, i => (CVInfoRetrievalService.DataContract.BaseComponentObject)i.Value);
				}

				if (this.searchComponents != null)
				{
					customConfigInfo.searchComponents = this.searchComponents.ToDictionary(i => i.Key, i => (CVInfoRetrievalService.DataContract.BaseComponentObject)i.Value);
				}

				if (this.transformer != null)
				{
					customConfigInfo.transformer = this.transformer.ToDictionary(i => i.Key, i => (CVInfoRetrievalService.DataContract.BaseComponentObject)i.Value);
				}

				if (this.queryParser != null)
				{
					customConfigInfo.queryParser = this.queryParser.ToDictionary(i => i.Key, i => (CVInfoRetrievalService.DataContract.BaseComponentObject)i.Value);
				}
			}
			return customConfigInfo;
        }

        /// <summary>
        /// Used to build a JSON object out of DataContract passed to this API.
        /// Solr will consume this JSON object.
        /// </summary>
        /// <param name="obj">DataContract containing the specific to be changed</param>
        /// <returns>JSON object to be consumed by solr corressponding to passed to this API</returns>
        public JProperty BuildComponentRequest(ComponentRequestWrapper obj)
        {
            JProperty result = null;
            // Add and Update share one path, Delete has its own, and any other operation type
            // returns null.
            if ((obj.operationType == ApiOperationType.Add) || (obj.operationType == ApiOperationType.Update))
            {
                result = UpdateComponent(obj, obj.operationType);
            }
            else if (obj.operationType == ApiOperationType.Delete)
            {
                result = DeleteComponent(obj);
            }
            return result;
        }

        /// <summary>
        /// Add or Update sends a set command with the name and value, Delete sends an unset command
        /// with the name only, and any other type returns null.
        /// </summary>
        public JProperty BuildPropertyRequest(PropertyRequestWrapper obj)
        {
            JProperty result = null;
            if ((obj.operationType == ApiOperationType.Add) || (obj.operationType == ApiOperationType.Update))
            {
                result = new SetPropertyType(obj.configPropertyType)
                {
                    Name = obj.componentInfo.name,
                    Value = obj.componentInfo.value
                }.GetJson();
            }
            else if (obj.operationType == ApiOperationType.Delete)
            {
                result = new UnSetPropertyType(obj.configPropertyType)
                {
                    Name = obj.componentInfo.name
                }.GetJson();
            }
            return result;
        }

        private JProperty UpdateComponent(ComponentRequestWrapper obj, ApiOperationType apiOperationType)
        {
            JObject componentJson = null;
            // Wraps the data contract in the class that matches the component name and takes its
            // Solr JSON. A name with no case here leaves componentJson null, and it is passed on
            // as is.
            switch (obj.configComponent)
            {
                case (ConfigComponentName.processor):
                    {
                        componentJson = new UpdateProcessor(obj.componentInfo).GetJson();
                        break;
                    }
                case (ConfigComponentName.requestHandler):
                    {
                        componentJson = new RequestHandler(obj.componentInfo).GetJson();
                        break;
                    }
                case (ConfigComponentName.initParams):
                    {
                        componentJson = new InitParams(obj.componentInfo).GetJson();
                        break;
                    }
                case (ConfigComponentName.searchComponent):
                    {
                        componentJson = new SearchComponent(obj.componentInfo).GetJson();
                        break;
                    }
                case (ConfigComponentName.transformer):
                    {
                        componentJson = new Transformer(obj.componentInfo).GetJson();
                        break;
                    }
                case (ConfigComponentName.queryParser):
                    {
                        componentJson = new QueryParser(obj.componentInfo).GetJson();
                        break;
                    }
                default:
                    break;
            }

            BaseComponentType componentCommand = null;
            // Only Add maps to AddComponent; every other value, which from BuildComponentRequest
            // means Update, produces UpdateComponent.
            if (apiOperationType == ApiOperationType.Add)
            {
                componentCommand = new AddComponent(obj.configComponent, componentJson);
            }
            else
            {
                componentCommand = new UpdateComponent(obj.configComponent, componentJson);
            }
            return componentCommand.GetJson();
        }
    }
}
