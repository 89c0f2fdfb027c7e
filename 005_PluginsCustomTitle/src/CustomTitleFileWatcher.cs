/*
 * Raises Changed when one file is changed, created, deleted or renamed, or when its directory is
 * renamed away or into place. Start builds two FileSystemWatcher instances rooted at the file's
 * grandparent directory: one filtered to the file name, and one that reports every rename. Stop
 * disposes both, and a shared lock keeps Start, Stop and file events apart.
 */
using Finkit.ManicTime.Shared.Logging;
using System;
using System.IO;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        private readonly object _lock = new object();

        /// <summary>
        /// Starts with an empty handler, so Changed can be invoked without a null check even when
        /// nothing has subscribed.
        /// </summary>
        public event EventHandler Changed = (sender, args) => { };

        private FileSystemWatcher _fileWatcher;

        private FileSystemWatcher _parentDirWatcher;

        private readonly string _file;
        private readonly string _fileName;
        private readonly string _dir;
        private readonly string _watchableDir;

        public CustomTitleFileWatcher(string path)
        {
            _file = path;
            _dir = Path.GetDirectoryName(path);
            // The watchers are rooted one level above the file's own directory so that renames of
            // that directory are seen; for C:\a\b\title.txt, _dir is C:\a\b and _watchableDir is
            // C:\a.
            _watchableDir = Path.GetDirectoryName(_dir);
            _fileName = Path.GetFileName(path);
        }

        public void Start()
        {
            lock (_lock)
            {
                // Disposes any earlier watchers, so calling Start twice does not leave two sets
                // raising Changed.
                Stop();

                try
                {
                    // Subdirectories are included, so a same-named file in any folder under
                    // _watchableDir also matches, and the handler filters these out by full path.
                    _fileWatcher = new FileSystemWatcher(_watchableDir, _fileName)
                    {
                        IncludeSubdirectories = true,
                        EnableRaisingEvents = true
                    };

                    _fileWatcher.Changed += FileAndParentDir_Changed;
                    _fileWatcher.Created += FileAndParentDir_Changed;
                    _fileWatcher.Renamed += FileAndParentDir_Changed;
                    _fileWatcher.Deleted += FileAndParentDir_Changed;

                    _parentDirWatcher = new FileSystemWatcher(_watchableDir)
                    {
                        IncludeSubdirectories = true,
                        EnableRaisingEvents = true
                    };

                    _parentDirWatcher.Renamed += _parentDirWatcher_Renamed;
                }
                catch (Exception e)
                {
                    // Failures are logged and not rethrown, so any watcher not yet created stays
                    // null.
                    ApplicationLog.WriteError(e);
                }
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                if (_fileWatcher != null)
                {
                    _fileWatcher.EnableRaisingEvents = false;

                    _fileWatcher.Changed -= FileAndParentDir_Changed;
                    _fileWatcher.Created -= FileAndParentDir_Changed;
                    _fileWatcher.Renamed -= FileAndParentDir_Changed;
                    _fileWatcher.Deleted -= FileAndParentDir_Changed;

                    _fileWatcher.Dispose();

                    _fileWatcher = null;
                }

                if (_parentDirWatcher != null)
                {
                    _parentDirWatcher.EnableRaisingEvents = false;

                    _parentDirWatcher.Renamed -= _parentDirWatcher_Renamed;

                    _parentDirWatcher.Dispose();

                    _parentDirWatcher = null;
                }
            }
        }

        private void FileAndParentDir_Changed(object sender, FileSystemEventArgs e)
        {
            lock (_lock)
            {
                // A null watcher means Stop has already run, so events that arrive afterwards are
                // dropped.
                if (_fileWatcher != null)
                {
                    // For a rename, FullPath is the new path, so renaming the file away does not
                    // match here.
                    if (string.Compare(e.FullPath, _file, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        OnChanged();
                    }
                }
            }
        }

        private void _parentDirWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            // Fires when _dir is renamed and the file sits under the new name, when some directory
            // is renamed to _dir and holds the file, or when the file itself is renamed away.
            // Unlike the other handler, this one runs without taking the lock.
            if ((string.Compare(e.OldFullPath, _dir, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _fileName))) ||
                (string.Compare(e.FullPath, _dir, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _fileName))) ||
                (string.Compare(e.OldFullPath, _file, StringComparison.OrdinalIgnoreCase) == 0))
            {
                OnChanged();
            }
        }

        private void OnChanged()
        {
            Changed(this, EventArgs.Empty);
        }
    }
}
