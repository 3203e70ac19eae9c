namespace DM2WebLib.DM2Cache.CvCacheCallbackWrapper
{
    /// <summary>
    /// Why a cache entry was removed, as System.Runtime.Caching gives it.
    /// </summary>
    public enum CvCacheRemovedReason { Removed, Expired, Evicted, ChangeMonitorChanged, CacheSpecificEviction }
}
