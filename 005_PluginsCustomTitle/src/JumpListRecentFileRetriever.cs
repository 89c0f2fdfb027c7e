/*
 * Finds the most recently used jump-list entry lying directly inside a given folder path. Files
 * from the per-user AutomaticDestinations folder are parsed with the JumpList library and cached
 * by app ID. A file is reparsed only when its write time is newer than the cached copy, and
 * entries older than the seven-day retention window are dropped after every refresh. A lookup
 * either refreshes everything or starts with one known destination and falls back to a full scan,
 * and SetIsEnabled(true) registers the code-page encodings once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Logging;
using JumpList;
using JumpList.Automatic;

namespace Plugins.CustomTitle;

public class JumpListRecentFileRetriever {
    private readonly TimeSpan retentionPeriod = TimeSpan.FromDays(7);
    private readonly TimeSpan cacheValidity = TimeSpan.FromHours(7);
    /// <summary>
    /// Jump-list files whose app ID (the file name without extension) is in this list are never
    /// loaded.
    /// </summary>
    private readonly string[] excludedAppIds = ["F01B4D095CFDCC53", "5d6638f6b4979284"];

    /// <summary>
    /// Parsed jump lists keyed by app ID, each with the file write time it was loaded from.
    /// </summary>
    private readonly Dictionary<string, AutomaticDestinationWithTimestamp> _cachedAutomaticDestinations = [];
    private readonly LruCache<int, string> _cachedAppIds = new(11, TimeSpan.FromHours(1));
    private readonly object _lock = new object();
    private bool _encodingRegistered;

    public bool IsEnabled { get; private set; }

    public void SetIsEnabled(bool enabled) {
        IsEnabled = enabled;
        if (enabled) {
            EnsureEncodingIsRegistered();
        }
    }

    /// <summary>
    /// The newest jump-list file directly inside the folder, starting with the jump list that answered last for this
    /// process. A failed look-up is logged and gives (null, false).
    /// </summary>
    public (string? path, bool success) GetRecentFilePathDocument(string folderPath, int processId) {
        try {
            var cachedDestination = GetCachedAutomaticDestination(processId);
            var result = cachedDestination is not null
                ? GetNewestAutomaticDestination(cachedDestination, folderPath)
                : GetNewestAutomaticDestination(folderPath);
            if (!result.IsNull()) {
                _cachedAppIds[processId] = result.appId!;
            }
            return (result.filePath, true);
        } catch (Exception e) {
            ApplicationLog.WriteError(e);
            return (null, false);
        }
    }

    /// <summary>
    /// Refreshes all relevant files, then searches every cached jump list.
    /// </summary>
    private (string? appId, string? filePath, DateTimeOffset? lastVisited) GetNewestAutomaticDestination(string folderPath) {
        CacheFileIfNeeded();
        return GetDocumentPath(folderPath, [.. _cachedAutomaticDestinations.Values]);
    }

    /// <summary>
    /// Refreshes and searches only the given destination's source file first, and when that finds
    /// nothing falls back to the full refresh and search.
    /// </summary>
    private (string? appId, string? filePath, DateTimeOffset? lastVisited) GetNewestAutomaticDestination(
        AutomaticDestinationWithTimestamp? destination, string folderPath) {
        CacheFileIfNeeded(destination);
        var result = GetDocumentPath(folderPath, destination);
        if (!result.IsNull()) {
            return result;
        }
        return GetNewestAutomaticDestination(folderPath);
    }

    /// <summary>
    /// The app ID stored under the process id is used as the key into the jump-list cache, and an
    /// unknown process id or app ID yields null.
    /// </summary>
    private AutomaticDestinationWithTimestamp? GetCachedAutomaticDestination(int processId) {
        var appId = _cachedAppIds.GetValueOrDefault(processId);
        if (appId is null) {
            return null;
        }
        return _cachedAutomaticDestinations.GetValueOrDefault(appId);
    }

    /// <summary>
    /// Flattens all entries with their app ID and keeps those whose path contains folderPath
    /// case-insensitively. It orders them newest LastModified first and takes the first whose path
    /// passes IsDirectChildPath. When nothing matches, all three parts are null.
    /// </summary>
    private (string? appId, string? filePath, DateTimeOffset? lastVisited) GetDocumentPath(string folderPath,
        params AutomaticDestinationWithTimestamp[] destinations) {
        var newest = destinations
            .SelectMany(destination => destination.AutomaticDestination.DestListEntries
                .Select(entry => new { Entry = entry, AppId = destination.AutomaticDestination.AppId.AppId })
            )
            .Where(entry => entry.Entry.Path.Contains(folderPath, StringComparison.OrdinalIgnoreCase))
            .Select(entry => {
                // If building the projection throws, the entry becomes null and the next Where
                // drops it, so the search continues.
                try {
                    return new {
                        entry.Entry.Path,
                        FileName = Path.GetFileName(entry.Entry.Path),
                        entry.Entry.LastModified,
                        entry.AppId
                    };
                } catch (Exception) {
                    return null;
                }
            })
            .Where(entry => entry is not null)
            .OrderByDescending(entry => entry.LastModified)
            .ToArray()
            .FirstOrDefault(entry => IsDirectChildPath(entry.Path, folderPath));
        var appId = newest?.AppId;
        var path = newest?.Path;
        DateTimeOffset? lastViewed = newest is not null ? newest.LastModified : null;
        return new(appId, path, lastViewed);
    }

    /// <summary>
    /// With filter C:\Docs, C:\Docs\a.txt leaves \a.txt with one backslash and passes, while
    /// C:\Docs\sub\a.txt leaves \sub\a.txt with two and fails. An exact match leaves an empty rest
    /// and passes, and null or empty input fails.
    /// </summary>
    internal static bool IsDirectChildPath(string? fullPath, string filterFilePath) {
        if (string.IsNullOrEmpty(fullPath)) {
            return false;
        }
        if(!fullPath.StartsWith(filterFilePath, StringComparison.OrdinalIgnoreCase)) {
            return false;
        }
        var childPath = fullPath[filterFilePath.Length..];
        return (childPath.StartsWith(@"\") && childPath.LastIndexOf('\\') == childPath.IndexOf('\\')) ||
               childPath == string.Empty;
    }

    /// <summary>
    /// The cutoff is midnight today minus seven days, so age is counted from the start of today.
    /// </summary>
    private bool IsOlderThanCachePeriod(AutomaticDestinationWithTimestamp destination) {
        return destination.Timestamp < DateTime.Today.Subtract(retentionPeriod);
    }

    private void CacheFileIfNeeded(AutomaticDestinationWithTimestamp? destination = null) {
        foreach (var currentFile in GetAutomaticDestinationFiles(
                     destination is not null ? destination.AutomaticDestination.SourceFile : null)) {
            // Store the loaded file to the cache if it was not added before or it is newer than the one cached.
            var cachedFile = _cachedAutomaticDestinations.GetValueOrDefault(currentFile.AppId);
            // Skips reparsing when the cached copy came from a file at least as new, so an
            // unchanged file is parsed once.
            if (cachedFile is not null && currentFile.Timestamp <= cachedFile.Timestamp) {
                continue;
            }
            var automaticDestination = JumpList.JumpList.LoadAutoJumplist(currentFile.FilePath);
            _cachedAutomaticDestinations[currentFile.AppId] =
                new AutomaticDestinationWithTimestamp(automaticDestination, currentFile.Timestamp);
        }
        // clean up
        var appIdsToRemove = _cachedAutomaticDestinations.Values.Where(IsOlderThanCachePeriod).Select(dest => dest.AutomaticDestination.AppId.AppId).ToArray();
        // Stale app IDs are collected into an array first because the dictionary can't be changed
        // while its Values are being enumerated.
        foreach (var appId in appIdsToRemove) {
            _cachedAutomaticDestinations.Remove(appId);
        }
    }

    internal class CandidateFile {
        public string FilePath { get; }
        public string AppId { get; }
        public DateTime Timestamp { get; }

        public CandidateFile(string filePath, string appId, DateTime timestamp) {
            FilePath = filePath;
            AppId = appId;
            Timestamp = timestamp;
        }

        /// <summary>
        /// The app ID is the file name without extension, the same key the cache and the exclusion
        /// list use.
        /// </summary>
        public static CandidateFile Create(string filePath, DateTime timestamp) {
            var appId = Path.GetFileNameWithoutExtension(filePath);
            return new CandidateFile(filePath, appId, timestamp);
        }
    }

    /// <summary>
    /// A single given file is taken as is, without the age or exclusion filter.
    /// </summary>
    private CandidateFile[] GetAutomaticDestinationFiles(string? singleFile = null) {
        if (singleFile is not null) {
            var file = new FileInfo(singleFile);
            var relevantFile = CandidateFile.Create(singleFile, file.LastWriteTime);
            return [relevantFile];
        } else {
            return new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    @"Microsoft\Windows\Recent\AutomaticDestinations")).GetFiles("*.automaticDestinations-ms")
                .Select(file => CandidateFile.Create(file.FullName, file.LastWriteTime))
                .Where(currentFile => IsRelevantFile(currentFile))
                .ToArray();
        }
    }

    private bool IsRelevantFile(CandidateFile currentFile) {
        return currentFile.Timestamp > DateTime.Today.Subtract(retentionPeriod) &&
               excludedAppIds.Contains(currentFile.AppId) == false;
    }

    /// <summary>
    /// ManicTime's date fails for incompatible code pages. This needs to get fixed while this issue isn't fixed in
    /// ManicTime.
    /// </summary>
    private void EnsureEncodingIsRegistered() {
        // The lock together with the flag makes registration happen once, even if several threads
        // enable the retriever at the same time.
        lock (_lock) {
            if (_encodingRegistered) {
                return;
            }
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            _encodingRegistered = true;
        }
    }
}

internal static class AutomaticDestinationSearchResult {
    /// <summary>True when the search found nothing: all three parts are null.</summary>
    internal static bool IsNull(this (string? appId, string? filePath, DateTimeOffset? lastVisited) result) =>
        result.appId is null && result.filePath is null && result.lastVisited is null;
}
