/*
 * Remembers one document for one window so a title lookup can be reused while that window stays
 * active, and counts failed jump-list lookups. A mismatch drops the entry and resets the count,
 * and a counted retry also drops it.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

public class RecentFileCache {
    private ApplicationDocumentCache? _cached;
    public int _retryCount = 0;

    public void Cache(ApplicationInfo applicationInfo, DocumentInfo documentInfo) {
        _cached = new ApplicationDocumentCache(applicationInfo, documentInfo, DocumentCacheOption.MatchAll);
    }

    public DocumentInfo? GetOrClearFromCache(ApplicationInfo applicationInfo) {
        if (_cached == null) {
            return null;
        }
        if (_cached.MatchesApplication(applicationInfo)) {
            return _cached.Document;
        }
        _cached = null;
        _retryCount = 0;
        return null;
    }

    /// <summary>
    /// Each counted call clears the cache and adds one, and the result is true once the count
    /// passes 7, so the eighth counted call is the first to return true. Passing false only reads
    /// the state.
    /// </summary>
    public bool CheckJumpListFileRetryExceeded(bool incrementCounter = true) {
        if (incrementCounter) {
            _cached = null;
            _retryCount++;
        }
        return _retryCount > 7;
    }

    internal class ApplicationDocumentCache : DocumentCache {
        public nint WindowHandle { get; set; }

        public ApplicationDocumentCache(ApplicationInfo applicationInfo, DocumentInfo documentInfo,
            DocumentCacheOption option) : base(applicationInfo, documentInfo, option) {
            WindowHandle = applicationInfo.WindowHandle;
        }

        /// <summary>
        /// Requires IsUpToDate, then the exact same window handle, before deferring to the base
        /// IsMatch.
        /// </summary>
        public bool MatchesApplication(ApplicationInfo applicationInfo) {
            if (IsUpToDate()) {
                if (applicationInfo.WindowHandle.Equals(WindowHandle)) {
                    return base.IsMatch(applicationInfo);
                }
            }
            return false;
        }
    }
}
