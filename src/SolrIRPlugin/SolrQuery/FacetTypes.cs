/*
 * Builds compact JSON objects that keep their keys in the order they were added. It also compares
 * facet parameters by value: string parameters by name, and date and range parameters by both
 * bounds. Two null parameters compare equal, and display names are never compared.
 */
using databrowseMsg;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolrIRPlugin.SolrQuery
{
    /// <summary>
    /// JSON object whose fields keep the order they were added in; ToString() gives its JSON text.
    /// </summary>
    public class JsonStructure
    {
        private readonly JObject fields = new JObject();

        public void AddFields(string key, object value)
        {
            // Setting a key that is already present replaces its value where it stands, so the key
            // keeps its first position instead of moving to the end.
            fields[key] = JToken.FromObject(value);
        }

        public override string ToString()
        {
            return fields.ToString(Formatting.None);
        }
    }

    public class FacetReqResp
    {
    }

    public class StringParameterComparer
    {
        public bool Equals(StringParameter x, StringParameter y)
        {
            return x?.name == y?.name;
        }
    }

    public class DateParameterComparer
    {
        public bool Equals(DateParameter x, DateParameter y)
        {
            return x?.startUnixDate == y?.startUnixDate && x?.endUnixDate == y?.endUnixDate;
        }
    }

    public class RangeParameterComparer
    {
        public bool Equals(RangeParameter x, RangeParameter y)
        {
            return x?.start == y?.start && x?.end == y?.end;
        }
    }
}
