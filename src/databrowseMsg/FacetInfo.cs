using System.Collections.Generic;

namespace databrowseMsg
{
    /// <summary>
    /// A facet asked for: a term facet on name, or query facets from its date, range and string parameters.
    /// </summary>
    public class FacetInfo
    {
        public string name;
        public int count;
        public int offset;
        public List<DateParameter> dateParameter;
        public List<RangeParameter> rangeParameter;
        public List<StringParameter> stringParameter;
        public FacetInfoAdvOptions advOptions;
    }

    public class FacetInfoAdvOptions
    {
        public List<FacetInfo> subFacets;
    }

    /// <summary>
    /// Statistics asked for on statsField: the stat functions in responseFields, grouped by the parameters and groups.
    /// </summary>
    public class StatsInfo
    {
        public string statsField;
        public List<string> responseFields;
        public List<DateParameter> dateParameter;
        public List<RangeParameter> rangeParameter;
        public List<StringParameter> stringParameter;
        public List<StatsGroup> statsGroup;
    }

    public class StatsGroup
    {
        public string groupName;
        public int count;
        public int offset;
        public int minCount;
        public string sortField;
        public string sortStyle;
        public Stats minCountStats;
    }

    public class Stats
    {
    }

    public class DateParameter
    {
        public string displayName;
        public long startUnixDate;
        public long endUnixDate;
        public int gapInDays;
    }

    public class RangeParameter
    {
        public string displayName;
        public long start;
        public long end;
    }

    public class StringParameter
    {
        public string name;
        public string displayName;
        public int count;
        public int minCount;
        public string custom;
        public bool selected;
    }
}
