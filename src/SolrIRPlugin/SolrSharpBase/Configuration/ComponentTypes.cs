/*
 * Builds single Solr Config API commands as JSON properties, with the command name as key and its
 * argument as value, for a caller to gather into one request body. Component commands take their
 * names from CommandName, which the delete command in SolrConfig also uses. Property commands take
 * theirs from PropertyCommand, which set and unset share.
 */
using CVInfoRetrievalService.DataContract;
using Newtonsoft.Json.Linq;

namespace SolrIRPlugin.SolrSharpBase.Configuration
{
    /// <summary>
    /// A Solr Config API command on a component, e.g. "add-requesthandler": { ... }.
    /// </summary>
    public abstract class BaseComponentType
    {
        private readonly string command;
        private readonly JObject componentJson;

        protected BaseComponentType(string operation, ConfigComponentName component, JObject componentJson)
        {
            command = CommandName(operation, component);
            this.componentJson = componentJson;
        }

        public JProperty GetJson()
        {
            return new JProperty(command, componentJson);
        }

        /// <summary>
        /// The Config API command of the operation on the component kind, e.g. add-updateprocessor.
        /// </summary>
        public static string CommandName(string operation, ConfigComponentName component)
        {
            // processor maps to updateprocessor; any other kind uses its enum name lower-cased
            // with the invariant culture, so the command does not depend on the current culture.
            return operation + "-" + (component == ConfigComponentName.processor ? "updateprocessor" : component.ToString().ToLowerInvariant());
        }
    }

    public class AddComponent : BaseComponentType
    {
        public AddComponent(ConfigComponentName component, JObject componentJson) : base("add", component, componentJson)
        {
        }
    }

    public class UpdateComponent : BaseComponentType
    {
        public UpdateComponent(ConfigComponentName component, JObject componentJson) : base("update", component, componentJson)
        {
        }
    }

    /// <summary>
    /// Config API command setting a property: "set-property" or "set-user-property": { name: value }.
    /// </summary>
    public class SetPropertyType
    {
        private readonly ConfigPropertyType propertyType;

        public SetPropertyType(ConfigPropertyType propertyType)
        {
            this.propertyType = propertyType;
        }

        public string Name { get; set; }

        public object Value { get; set; }

        public JProperty GetJson()
        {
            // Name must be set first, since a JProperty needs a name; e.g. a user property p with
            // Value 5 gives "set-user-property": {"p": 5}.
            return new JProperty(PropertyCommand("set", propertyType), new JObject(new JProperty(Name, Value)));
        }

        internal static string PropertyCommand(string operation, ConfigPropertyType propertyType)
        {
            // Only the user type picks the user-property command; every other type gives the plain
            // one.
            return operation + (propertyType == ConfigPropertyType.user ? "-user-property" : "-property");
        }
    }

    /// <summary>
    /// Config API command unsetting a property: "unset-property" or "unset-user-property": name.
    /// </summary>
    public class UnSetPropertyType
    {
        private readonly ConfigPropertyType propertyType;

        public UnSetPropertyType(ConfigPropertyType propertyType)
        {
            this.propertyType = propertyType;
        }

        public string Name { get; set; }

        public JProperty GetJson()
        {
            return new JProperty(SetPropertyType.PropertyCommand("unset", propertyType), Name);
        }
    }
}
