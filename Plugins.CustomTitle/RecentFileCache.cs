using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System;

namespace Plugins.CustomTitle
{
    public class RecentFileCache
    {
        private WindowDocumentCache _recentFileCacheDocumentCache;

        public int _retryCount;

        public void Cache(ApplicationInfo applicationInfo, DocumentInfo documentInfo)
        {
            _recentFileCacheDocumentCache = new WindowDocumentCache(applicationInfo, documentInfo, DocumentCacheOption.AllowProcessAndFocusWindowChangesWithinSameProcess);
        }

        public DocumentInfo GetOrClearFromCache(ApplicationInfo applicationInfo)
        {
            if (_recentFileCacheDocumentCache == null)
            {
                return null;
            }

            if (_recentFileCacheDocumentCache.MatchesApplication(applicationInfo))
            {
                return _recentFileCacheDocumentCache.Document;
            }

            _recentFileCacheDocumentCache = null;
            _retryCount = 0;

            return null;
        }

        public bool CheckJumpListFileRetryExceeded(bool incrementCounter = true)
        {
            if (incrementCounter)
            {
                _recentFileCacheDocumentCache = null;
                _retryCount++;
            }

            return _retryCount > 7;
        }

        internal class WindowDocumentCache : DocumentCache
        {
            public IntPtr CachedWindowHandle { get; set; }

            public WindowDocumentCache(
                ApplicationInfo applicationInfo,
                DocumentInfo documentInfo,
                DocumentCacheOption cacheOption)
            : base(applicationInfo, documentInfo, cacheOption)
            {
                CachedWindowHandle = applicationInfo.WindowHandle;   
            }

            public bool MatchesApplication(ApplicationInfo applicationInfo)
            {
                if (IsUpToDate())
                {
                    if (applicationInfo.WindowHandle.Equals(CachedWindowHandle))
                    {
                        return IsMatch(applicationInfo);
                    }
                }
                return false;
            }
        }
    }
}
