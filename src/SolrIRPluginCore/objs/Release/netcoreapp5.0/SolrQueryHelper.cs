using CVInfoRetrievalServiceNameSpace;
using CVIRConstantsNameSpace;
using DM2WebLib;
using DM2WebLib.Protocol;
using DM2WebLib.Utils;
using DM2WebLib.Retrieval;
using CVInfoRetrievalServiceNameSpace.QueryUtils;
using DM2WebLib.DM2Cache;
using SolrIRPlugin.Routing;
using DM2WebLib.Protocol.Action;
using DM2WebLib.WSServer;
using DM2WebLib.Protocol.ObjectPk;
using Newtonsoft.Json.Linq;
using DM2WebLib.Authorization;
using DM2WebLib.Indexing;
using System.Collections.Concurrent;
using SolrIRPlugin.Streaming;
using SolrIRPlugin.Streaming.Datasets;
using SolrIRPlugin.Streaming.StreamResults;
using DM2WebLib.DM2Cache.CacheImpl;
using DM2WebLib.DM2Cache.CvCacheCallbackWrapper;
using Newtonsoft.Json;
using SolrIRPlugin.Routing.Search;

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
            if (value is SolrSearchResponseStreamReader streamResultsResponse)
            {
                streamResultsResponse.Close();
            }
        }
    }
}
