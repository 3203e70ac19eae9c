using System;
using System.Globalization;
using System.IO;

namespace DM2WebLib
{
    /// <summary>
    /// Web search server settings: each is read from the environment variable of its name, else its default.
    /// </summary>
    public static class dmConf
    {
        public static bool IsPartialResultAllowedInAnalytics()
        {
            return Get("IsPartialResultAllowedInAnalytics", false);
        }

        public static bool IsTermQuerySupported()
        {
            return Get("IsTermQuerySupported", false);
        }

        public static int getTimeoutInMS()
        {
            return Get("TimeoutInMS", 60000);
        }

        /// <summary>
        /// Comma separated default facet fields.
        /// </summary>
        public static string GetFacetsFromRegistry()
        {
            return Get("FacetsFromRegistry", string.Empty);
        }

        public static bool isDeleteFile()
        {
            return Get("IsDeleteFile", false);
        }

        public static long GetWebSearchServerRegistrySettingAsNumber(string name, int defaultValue)
        {
            return Get(name, (long)defaultValue);
        }

        public static int GetGenericIntValWithCache(string name, int defaultValue)
        {
            return Get(name, defaultValue);
        }

        /// <summary>
        /// Folder where exports write their files.
        /// </summary>
        public static string getRestoreFolderPath()
        {
            return Get("RestoreFolderPath", Path.Combine(Path.GetTempPath(), "SolrIRPlugin"));
        }

        internal static T Get<T>(string name, T defaultValue)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? defaultValue : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
