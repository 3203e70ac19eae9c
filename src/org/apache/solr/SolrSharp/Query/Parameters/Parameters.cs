using System.Globalization;

namespace org.apache.solr.SolrSharp.Query.Parameters
{
    /// <summary>
    /// A part of a Solr query; ToString() gives its syntax.
    /// </summary>
    public class QueryParameter
    {
    }

    /// <summary>
    /// A query string used as it is.
    /// </summary>
    public class RawQueryParameter : QueryParameter
    {
        private readonly string query;

        public RawQueryParameter(string query)
        {
            this.query = query;
        }

        public override string ToString()
        {
            return query;
        }
    }

    /// <summary>
    /// field:[start TO end], with curly brackets at an exclusive end.
    /// </summary>
    public class RangeQueryParameter : QueryParameter
    {
        private readonly string query;

        public RangeQueryParameter(string field, string startValue, string endValue, bool exclusiveStart, bool exclusiveEnd)
        {
            query = $"{field}:{(exclusiveStart ? "{" : "[")}{startValue} TO {endValue}{(exclusiveEnd ? "}" : "]")}";
        }

        public override string ToString()
        {
            return query;
        }
    }

    /// <summary>
    /// Location query: the circle of the diameter around (lat,lon) - miles on a geo field, units on an x,y field -
    /// or the box from (minLat,minLon) to (maxLat,maxLon).
    /// </summary>
    public class LocationQueryParameter : QueryParameter
    {
        private const double KmPerMile = 1.609344;
        private readonly string query;

        public LocationQueryParameter(string field, string lat, string lon, int diameter, bool geoFilter, bool isFilter = false)
        {
            if (geoFilter)
            {
                query = string.Format(CultureInfo.InvariantCulture, "{{!geofilt sfield={0} pt={1},{2} d={3}}}", field, lat, lon, diameter * KmPerMile / 2);
            }
            else
            {
                double x = double.Parse(lat, CultureInfo.InvariantCulture), y = double.Parse(lon, CultureInfo.InvariantCulture), radius = diameter / 2.0;
                query = string.Format(CultureInfo.InvariantCulture, "{0}:[{1},{2} TO {3},{4}]", field, x - radius, y - radius, x + radius, y + radius);
            }
        }

        public LocationQueryParameter(string field, string minLat, string maxLat, string minLon, string maxLon)
        {
            query = $"{field}:[{minLat},{minLon} TO {maxLat},{maxLon}]";
        }

        public override string ToString()
        {
            return query;
        }
    }

    public enum ParameterJoinEx { OR }
}
