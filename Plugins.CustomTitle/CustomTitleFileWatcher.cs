/*
 * Raises Changed when one file path is created, deleted, modified or renamed, or when a directory
 * rename moves it into or out of the watched location. Start builds two recursive watchers on the
 * file's grandparent directory: one filtered by file name for direct file events, and one
 * unfiltered that only handles renames so directory moves are seen. The handlers narrow these
 * broad events down to the exact path before raising. Watcher fields are guarded by lockObject,
 * and Start always tears down earlier watchers through Stop.
 */
using System;
using System.IO;
using System.Threading;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        readonly object lockObject = new object();
        /// <summary>
        /// Starts as a no-op delegate that no caller can remove, so OnChanged can invoke it without
        /// a null check.
        /// </summary>
        EventHandler changed = (o, e) => { };
        FileSystemWatcher innerFileSystemWatcher;
        FileSystemWatcher secondInnerFileSystemWatcher;
        readonly string path;
        readonly string directory;
        readonly string file;
        readonly string parentDirectory;

        public event EventHandler Changed
        {
            add
            {
                EventHandler initial;
                var current = changed;

                // CompareExchange returns the value it found, so if another thread swapped the
                // list between read and write, the loop retries with that newer list instead of
                // losing its update.
                do
                {
                    initial = current;
                    current = Interlocked.CompareExchange(ref changed, initial + value, initial);
                } while (current != initial);
            }
            remove
            {
                EventHandler initial;
                var current = changed;

                do
                {
                    initial = current;
                    current = Interlocked.CompareExchange(ref changed, initial - value, initial);
                } while (current != initial);
            }
        }

        public CustomTitleFileWatcher(string path)
        {
            this.path = path;
            this.directory = Path.GetDirectoryName(path);
            // Example: path C:\a\b\t.txt gives directory C:\a\b, parentDirectory C:\a and file
            // t.txt.
            this.parentDirectory = Path.GetDirectoryName(directory);
            this.file = Path.GetFileName(path);
        }

        public void Start()
        {
            lock (lockObject)
            {
                // Disposes any previous watchers first, so calling Start twice does not leave
                // duplicate watchers; Monitor locks are reentrant, so the nested lock in Stop does
                // not block.
                Stop();
                try
                {
                    // The name filter combined with IncludeSubdirectories matches t.txt in any
                    // folder below the grandparent, which is why OnFileSystemWatcherEvent compares
                    // the full path.
                    innerFileSystemWatcher = new FileSystemWatcher(parentDirectory, file);
                    innerFileSystemWatcher.Created += OnFileSystemWatcherEvent;
                    innerFileSystemWatcher.Deleted += OnFileSystemWatcherEvent;
                    innerFileSystemWatcher.Renamed += OnFileSystemWatcherEvent;
                    innerFileSystemWatcher.Changed += OnFileSystemWatcherEvent;
                    innerFileSystemWatcher.IncludeSubdirectories = true;
                    innerFileSystemWatcher.EnableRaisingEvents = true;

                    // No filter here, because a renamed directory's name would not match the file
                    // filter.
                    secondInnerFileSystemWatcher = new FileSystemWatcher(parentDirectory);
                    secondInnerFileSystemWatcher.Renamed += SecondOnFileSystemWatcherRenamed;
                    secondInnerFileSystemWatcher.IncludeSubdirectories = true;
                    secondInnerFileSystemWatcher.EnableRaisingEvents = true;
                }
                catch (Exception e)
                {
                    // Errors such as a missing directory are logged and not rethrown, so Start
                    // returns normally.
                    ApplicationLog.WriteError(e);
                }
            }
        }

        public void Stop()
        {
            lock (lockObject)
            {
                if (innerFileSystemWatcher != null)
                {
                    innerFileSystemWatcher.EnableRaisingEvents = false;
                    innerFileSystemWatcher.Created -= OnFileSystemWatcherEvent;
                    innerFileSystemWatcher.Deleted -= OnFileSystemWatcherEvent;
                    innerFileSystemWatcher.Renamed -= OnFileSystemWatcherEvent;
                    innerFileSystemWatcher.Changed -= OnFileSystemWatcherEvent;
                    innerFileSystemWatcher.Dispose();
                    innerFileSystemWatcher = null;
                }

                if (secondInnerFileSystemWatcher != null)
                {
                    secondInnerFileSystemWatcher.EnableRaisingEvents = false;
                    secondInnerFileSystemWatcher.Renamed -= SecondOnFileSystemWatcherRenamed;
                    secondInnerFileSystemWatcher.Dispose();
                    secondInnerFileSystemWatcher = null;
                }
            }
        }

        void OnFileSystemWatcherEvent(object sender, FileSystemEventArgs e)
        {
            bool isWatchedFile;
            lock (lockObject)
            {
                // The null check drops events still being delivered after Stop; the comparison
                // ignores case.
                isWatchedFile = innerFileSystemWatcher != null
                    && String.Compare(e.FullPath, path, StringComparison.OrdinalIgnoreCase) == 0;
            }

            // raised outside the lock: a subscriber may hold its own lock while it stops this watcher
            if (isWatchedFile)
            {
                OnChanged();
            }
        }

        void SecondOnFileSystemWatcherRenamed(object sender, RenamedEventArgs e)
        {
            // Fires in three cases: the watched directory was renamed away and its new location
            // holds the file, a directory was renamed to the watched name and holds the file, or
            // the watched file itself was renamed away.
            if ((String.Compare(e.OldFullPath, directory, StringComparison.OrdinalIgnoreCase) == 0 &&
                    File.Exists(Path.Combine(e.FullPath, file))) ||
                (String.Compare(e.FullPath, directory, StringComparison.OrdinalIgnoreCase) == 0 &&
                File.Exists(Path.Combine(e.FullPath, file))) ||
                String.Compare(e.OldFullPath, path, StringComparison.OrdinalIgnoreCase) == 0)
            {
                OnChanged();
            }
        }

        void OnChanged()
        {
            // Runs synchronously on whichever thread the FileSystemWatcher uses to deliver its
            // event.
            changed(this, EventArgs.Empty);
        }
    }
}
