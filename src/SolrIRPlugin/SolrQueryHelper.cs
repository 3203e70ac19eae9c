/*
 * Keeps streamed search results in the cache with an expiry under a key built from the results id,
 * and closes a stream reader when its entry is removed for any reason.
 */
using CVInfoRetrievalServiceNameSpace;
using DM2WebLib;
using DM2WebLib.Utils;
using DM2WebLib.DM2Cache;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using SolrIRPlugin.Streaming;
using SolrIRPlugin.Streaming.StreamResults;
using DM2WebLib.DM2Cache.CacheImpl;
using DM2WebLib.DM2Cache.CvCacheCallbackWrapper;
using Newtonsoft.Json;

namespace SolrIRPlugin
{
    internal class SolrQueryHelper
    {
        public static void AddSolrStreamToCache(string streamResultsId, object value)
        {
            CacheImpl.AddToCustomEntityWithExpiry($"StreamResultsId_{streamResultsId}", value, CacheImpl.CacheEntity.SolrSearchResponse, SolrStreamCacheCallBack);
        }

        private static void SolrStreamCacheCallBack(object key, object value, CvCacheRemovedReason reason)
        {
            LogUtil.getLogger().DebugLvl("SolrQueryLayer:CacheCallBack", 2, " Key - [{0}] removed with [{1}] . Closing SolrStream", key, reason.ToString());
            // Values of other types are left as they are when their entry is removed.
            if (value is SolrSearchResponseStreamReader streamResultsResponse)
            {
                streamResultsResponse.Close();
            }
        }
    }
}
