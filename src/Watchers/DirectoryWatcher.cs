using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using Stitchwork.Util;

namespace Stitchwork.Watchers
{
    /// <summary>
    /// A drop-in for System.IO.FileSystemWatcher that, on Windows, finds file
    /// changes by folder polling instead.
    /// </summary>
    /// <remarks>
    /// Each watched folder keeps a signature over the names, write stamps and
    /// sizes of its entries. A pass reads every signature, and only a folder
    /// whose signature moved is listed again and compared file by file. The
    /// first scan reports nothing; later passes raise Created, Changed and
    /// Deleted for the matching files.
    /// </remarks>
    public sealed class DirectoryWatcher : IDisposable
    {
        // Under Linux and macOS this remains a thin wrapper around the
        // platform watcher.
        private static readonly bool UsePoller =
            System.Environment.OSVersion.Platform == System.PlatformID.Win32NT;

        /// <summary>
        /// Keys are case-insensitive, like Windows paths. The map holds every tracked folder,
        /// including the root while it is missing.
        /// </summary>
        private readonly Dictionary<string, Folder> _dirs =
            new Dictionary<string, Folder>(Paths);
        /// <summary>
        /// Holds the last seen stamp of each matching file, across all folders.
        /// </summary>
        private readonly Dictionary<string, long> _files =
            new Dictionary<string, long>(Paths);

        private sealed class Folder
        {
            public string Pattern;

            /// <summary>
            /// The folder's last signature: Gone when the path was missing,
            /// Unread when its listing could not be read.
            /// </summary>
            public long Signature;

            /// <summary>
            /// Its listing failed during the silent first scan, so its first good listing raises
            /// nothing.
            /// </summary>
            public bool Silent;

            public readonly HashSet<string> Files = new HashSet<string>(Paths);
            public readonly HashSet<string> Subdirs = new HashSet<string>(Paths);
        }

        private struct Entry
        {
            public string Name;
            public string FullPath;
            public bool IsDir;
            /// <summary>
            /// Write time times 31 plus size, so a change to either moves it.
            /// </summary>
            public long Stamp;
        }

        private static readonly object _gate = new object();
        private static readonly List<DirectoryWatcher> _active = new List<DirectoryWatcher>();
        private static readonly List<DirectoryWatcher> _batch = new List<DirectoryWatcher>();
        private static readonly StringComparer Paths = StringComparer.OrdinalIgnoreCase;

        // INVALID_HANDLE_VALUE, returned by FindFirstFileW on a failed call.
        private static readonly IntPtr InvalidHandle = new IntPtr(-1);
        [DllImport("kernel32.dll", EntryPoint = "FindFirstFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindFirstFileW(string pattern, out FindData data);

        [DllImport("kernel32.dll", EntryPoint = "FindNextFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool FindNextFileW(IntPtr handle, out FindData data);

        [DllImport("kernel32.dll", EntryPoint = "FindClose", SetLastError = true)]
        private static extern bool FindClose(IntPtr handle);

        // FILE_ATTRIBUTE_DIRECTORY.
        private const uint DirectoryAttribute = 0x10;

        // ERROR_FILE_NOT_FOUND, ERROR_PATH_NOT_FOUND and ERROR_DIRECTORY: the
        // folder is gone, or never was a folder.
        private const int ErrorFileNotFound = 2;
        private const int ErrorPathNotFound = 3;
        private const int ErrorDirectory = 267;

        // A folder that is missing or not a folder.
        private const long Gone = 0L;

        // A folder whose listing could not be read this time.
        private const long Unread = 1L;

        // struct _WIN32_FIND_DATAW.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private unsafe struct FindData
        {
            /// <summary>
            /// Field order follows the Win32 struct, which puts the size's high half before its low
            /// half.
            /// </summary>
            public uint Attributes;
            public uint CreationLow, CreationHigh;
            public uint AccessLow, AccessHigh;
            public uint WriteLow, WriteHigh;
            public uint SizeHigh, SizeLow;
            public uint Reserved0, Reserved1;
            public fixed char FileName[260];
            public fixed char AlternateFileName[14];
        }

        public string Path { get; set; }
        public string Filter { get; set; } = "*";
        public bool IncludeSubdirectories { get; set; }

        public NotifyFilters NotifyFilter { get; set; } =
            NotifyFilters.DirectoryName | NotifyFilters.FileName | NotifyFilters.LastWrite;

        /// <summary>
        /// Passed only to the platform watcher; the poller has no buffer.
        /// </summary>
        public int InternalBufferSize { get; set; } = 8192;

        public event FileSystemEventHandler Changed;
        public event FileSystemEventHandler Created;
        public event FileSystemEventHandler Deleted;
        public event RenamedEventHandler Renamed;
        public event ErrorEventHandler Error;

        public bool EnableRaisingEvents
        {
            get { return _enabled; }
            set
            {
                if (value == _enabled)
                    return;
                if (value) Start();
                else Stop();
            }
        }

        private bool _enabled;
        private bool _scanned;
        private bool _failed;
        private FileSystemWatcher _fsw;
        private readonly List<KeyValuePair<string, long>> _work = new List<KeyValuePair<string, long>>();

        public void Dispose()
        {
            EnableRaisingEvents = false;
        }

        // --- start / stop ---------------------------------------------------

        private void Start()
        {
            // This throws before _enabled is set, so a failed start leaves the watcher off.
            if (!Directory.Exists(Path))
                throw new DirectoryNotFoundException(Path);
            _enabled = true;

            if (UsePoller)
            {
                Register(this);
                return;
            }

            _fsw = new FileSystemWatcher
            {
                Path = Path,
                IncludeSubdirectories = IncludeSubdirectories,
                Filter = Filter,
                NotifyFilter = NotifyFilter,
                InternalBufferSize = InternalBufferSize,
            };
            _fsw.Changed += (s, e) => Changed?.Invoke(this, e);
            _fsw.Created += (s, e) => Created?.Invoke(this, e);
            _fsw.Deleted += (s, e) => Deleted?.Invoke(this, e);
            _fsw.Renamed += (s, e) => Renamed?.Invoke(this, e);
            _fsw.Error   += (s, e) => Error?.Invoke(this, e);
            _fsw.EnableRaisingEvents = true;
        }

        private void Stop()
        {
            // This is cleared first, so a pass that already holds this watcher in its batch skips
            // it.
            _enabled = false;
            if (UsePoller)
            {
                Unregister(this);
                return;
            }
            if (_fsw != null)
            {
                _fsw.EnableRaisingEvents = false;
                _fsw.Dispose();
                _fsw = null;
            }
        }

        // --- the shared thread ----------------------------------------------

        private static void Register(DirectoryWatcher w)
        {
            lock (_gate)
            {
                // Always start from a full scan: a watcher being restarted must
                // not be told about the contents it saw before.
                w._scanned = false;
                _active.Add(w);
                _wake = true;
                Monitor.Pulse(_gate); // out of the idle wait, with the new watcher registered
                // A running loop picks the new watcher up. A loop that has decided to exit already
                // cleared _thread under this lock, so a new thread is started and no registration
                // is left without one.
                if (_thread != null)
                    return;
                // Once, not per watcher.
                if (!_announced)
                {
                    _announced = true;
                    Plugin.Logger.LogInfo("[DirectoryWatcher] Windows: file changes found by folder polling, not Mono's FileSystemWatcher.");
                }
                _thread = new Thread(PollLoop) { IsBackground = true, Name = "Stitchwork file poll" };
                _thread.Start();
            }
        }

        private static void Unregister(DirectoryWatcher w)
        {
            lock (_gate)
                _active.Remove(w);
            // The thread notices at its next pass and exits when none remain.
        }

        // A pass waits this many times as long as the one before it took, at
        // least the first figure and at most the second.
        private const int MinIntervalMs = 500;
        private const int MaxIntervalMs = 3000;
        private const int IdleFactor = 20;

        private static Thread _thread;

        /// <summary>
        /// Pokes the loop when a watcher registers, so the first look at a
        /// folder is not paid for a full idle wait; the loop clears it and goes
        /// back to waiting.
        /// </summary>
        private static bool _wake;

        private static void PollLoop()
        {
            // One loop for every watcher; it ends when none remain.
            while (true)
            {
                lock (_gate)
                {
                    if (_active.Count == 0)
                    {
                        _thread = null;
                        break;
                    }
                    _batch.Clear();
                    // The list is copied under the lock so watchers can register or leave while
                    // the pass runs outside it.
                    _batch.AddRange(_active);
                }

                long poll = 0;
                foreach (var w in _batch)
                    if (w._enabled)
                        try
                        {
                            poll += w.Poll();
                            // A success re-arms the error log, so each run of failures is logged
                            // once.
                            w._failed = false;
                        }
                        catch (Exception e) when (!(e is ThreadAbortException))
                        {
                            // One watcher's folder must not kill the loop for
                            // every other watch.
                            if (!w._failed)
                                Plugin.Logger.LogError($"[DirectoryWatcher] poll failed for {w.Path}; the next pass reads it again: {e}");
                            // This forces a silent full rescan next pass, so changes made in
                            // between are not reported.
                            w._failed = true;
                            w._scanned = false;
                        }

                // This pass's cost gives the next one its interval.
                long ms = poll * 1000 / Stopwatch.Frequency;
                // Example: a 40 ms pass gives 800 ms. A 10 ms pass gives 200, which is raised to
                // 500. A 200 ms pass gives 4000, which is capped at 3000. A first scan counts as 0
                // and so waits 500.
                int wait = (int)Math.Min(MaxIntervalMs,
                    Math.Max(MinIntervalMs, ms * IdleFactor));
                lock (_gate)
                {
                    // A registration made while the pass ran has already set _wake, so the wait is
                    // skipped and its pulse is not missed.
                    if (!_wake)
                        Monitor.Wait(_gate, wait);
                    _wake = false;
                }
            }
        }

        private static bool _announced;

        // --- polling ---------------------------------------------------------

        private long Poll()
        {
            if (!_scanned)
            {
                _dirs.Clear();
                _files.Clear();
                AddTree(Path, emit: false);
                _scanned = true;
                return 0;
            }

            long t0 = Stopwatch.GetTimestamp();

            // Only a folder whose signature moved gets the full listing; a
            // folder that could not be read is left for the next pass.
            _work.Clear();
            foreach (var kv in _dirs)
            {
                long signature = Signature(kv.Value.Pattern);
                // A stored Unread never equals a fresh read, so a folder whose listing failed is
                // relisted at its next good read.
                if (signature != Unread && signature != kv.Value.Signature)
                    _work.Add(new KeyValuePair<string, long>(kv.Key, signature));
            }
            // Only the signature reads are timed; relisting changed folders does not count toward
            // the interval.
            long poll = Stopwatch.GetTimestamp() - t0;
            // Relisting waits until here because it adds and removes _dirs entries, which the loop
            // above enumerates. A folder queued here may already be gone, dropped by an earlier
            // RemoveTree in this loop.
            foreach (var kv in _work)
                if (_dirs.ContainsKey(kv.Key))
                    Relist(kv.Key, kv.Value);
            return poll;
        }

        private void AddTree(string dir, bool emit)
        {
            var folder = new Folder { Pattern = IOUtil.LongSafe(dir) + @"\*" };
            folder.Signature = Signature(folder.Pattern);
            if (folder.Signature == Gone)
            {
                // A missing root stays watched, so it is read again each pass
                // and picked up once it appears.
                if (Paths.Equals(dir, Path))
                    _dirs[dir] = folder;
                return;
            }
            _dirs[dir] = folder;

            var entries = List(dir, folder.Pattern);
            if (entries == null)
            {
                // Unread differs from any real signature, so a later pass relists this folder; one
                // that failed during the silent first scan is then listed silently too.
                folder.Signature = Unread;
                folder.Silent = !emit;
                return;
            }
            foreach (var e in entries)
            {
                if (e.IsDir)
                    continue;
                if (!Matches(e.Name))
                    continue;
                folder.Files.Add(e.FullPath);
                _files[e.FullPath] = e.Stamp;
                // This is off for the first scan and on for a folder that appears later, so that
                // folder's files come as Created.
                if (emit)
                    Raise(WatcherChangeTypes.Created, e.FullPath);
            }
            if (!IncludeSubdirectories)
                return;
            foreach (var e in entries)
            {
                if (!e.IsDir)
                    continue;
                folder.Subdirs.Add(e.FullPath);
                AddTree(e.FullPath, emit);
            }
        }

        private void RemoveTree(string dir)
        {
            Folder folder;
            if (!_dirs.TryGetValue(dir, out folder))
                return;
            foreach (var sub in new List<string>(folder.Subdirs))
                RemoveTree(sub);
            // Every known file under a removed folder is reported as Deleted, with subfolders'
            // files before the folder's own.
            foreach (var f in folder.Files)
            {
                _files.Remove(f);
                Raise(WatcherChangeTypes.Deleted, f);
            }
            _dirs.Remove(dir);
        }

        private void Relist(string dir, long signature)
        {
            var folder = _dirs[dir];
            if (signature == Gone)
            {
                RemoveTree(dir);
                // Keep the root watched even when it's gone: a folder that is
                // recreated later is picked up again.
                if (Paths.Equals(dir, Path))
                {
                    // With a Gone signature, the root's reappearance reads as a change. Its file
                    // set is empty then, so every file comes as Created.
                    _dirs[dir] = new Folder { Pattern = folder.Pattern, Signature = Gone };
                }
                else
                {
                    var parent = System.IO.Path.GetDirectoryName(dir);
                    Folder pf;
                    // The folder is dropped from its parent so that, if it returns, the parent's
                    // relist adds it again through AddTree.
                    if (parent != null && _dirs.TryGetValue(parent, out pf))
                        pf.Subdirs.Remove(dir);
                }
                return;
            }
            var entries = List(dir, folder.Pattern);
            if (entries == null)
                return; // enumeration failed this pass; the signature stays stale, so the next pass retries
            folder.Signature = signature;
            bool emit = !folder.Silent;
            folder.Silent = false;

            var before = folder.Files;
            var now = new HashSet<string>(Paths);
            foreach (var e in entries)
                if (!e.IsDir && Matches(e.Name))
                    now.Add(e.FullPath);

            // Deleted events are raised before Created ones. Under the poller a rename shows up as
            // a Deleted and a Created, never as Renamed.
            foreach (var gone in new List<string>(before))
            {
                if (now.Contains(gone))
                    continue;
                before.Remove(gone);
                _files.Remove(gone);
                Raise(WatcherChangeTypes.Deleted, gone);
            }
            foreach (var e in entries)
            {
                if (e.IsDir || !Matches(e.Name))
                    continue;
                if (before.Add(e.FullPath))
                {
                    _files[e.FullPath] = e.Stamp;
                    if (emit)
                        Raise(WatcherChangeTypes.Created, e.FullPath);
                }
                else if (_files.TryGetValue(e.FullPath, out var old) && old != e.Stamp)
                {
                    // A known file counts as Changed when its write time or size moved.
                    _files[e.FullPath] = e.Stamp;
                    Raise(WatcherChangeTypes.Changed, e.FullPath);
                }
            }

            if (!IncludeSubdirectories)
                return;
            var keep = folder.Subdirs;
            var nowDirs = new HashSet<string>(Paths);
            foreach (var e in entries)
                if (e.IsDir)
                    nowDirs.Add(e.FullPath);

            foreach (var gone in new List<string>(keep))
            {
                if (nowDirs.Contains(gone))
                    continue;
                keep.Remove(gone);
                // Report whatever was inside it that we knew.
                RemoveTree(gone);
            }
            foreach (var d in nowDirs)
                if (keep.Add(d))
                    AddTree(d, emit);
        }

        private bool Matches(string name)
        {
            var f = Filter;
            if (string.IsNullOrEmpty(f) || f == "*" || f == "*.*")
                return true;
            // A plain "*.ext" pattern.
            if (f.StartsWith("*.", StringComparison.Ordinal)
                && f.IndexOf('*', 1) < 0 && f.IndexOf('?') < 0)
                return name.EndsWith(f.Substring(1), StringComparison.OrdinalIgnoreCase);
            // Anything else, wildcards included, is compared as a literal name. By the branch
            // above, "*.ttf" matches "A.TTF" but not "a.ttf.bak".
            return string.Equals(name, f, StringComparison.OrdinalIgnoreCase);
        }

        private void Raise(WatcherChangeTypes type, string fullPath)
        {
            // The name is relative to Path, which FileSystemEventArgs combines back. Example: Path
            // C:\g and C:\g\sub\a.ttf give sub\a.ttf.
            string name = fullPath.Length > Path.Length
                ? fullPath.Substring(Path.Length).TrimStart('\\', '/')
                : fullPath;
            FileSystemEventHandler h;
            switch (type)
            {
                case WatcherChangeTypes.Deleted:  h = Deleted; break;
                case WatcherChangeTypes.Created:  h = Created; break;
                // Changed is the only other type raised here.
                default:                          h = Changed; break;
            }
            if (h == null)
                return;
            try
            {
                h(this, new FileSystemEventArgs(type, Path, name));
            }
            catch (Exception e)
            {
                // A throwing handler must not stop the pass.
                Plugin.Logger.LogError($"[DirectoryWatcher] handler failed for {fullPath}: {e}");
            }
        }

        // --- folder signatures -----------------------------------------------

        /// <summary>
        /// Returns the folder's signature: Gone when the path is missing or is
        /// not a folder, Unread when the listing failed for another reason.
        /// A sum that lands on either of those values is returned as 2 instead.
        /// </summary>
        /// <remarks>
        /// The fold is FNV-1a per entry over its upper-cased name, mixed with
        /// the entry's write clock and size, and the folder's signature adds
        /// those per entry — so reordering the entries does not change it.
        /// </remarks>
        private static unsafe long Signature(string pattern)
        {
            IntPtr handle = FindFirstFileW(pattern, out FindData data);
            if (handle == InvalidHandle)
            {
                int error = Marshal.GetLastWin32Error();
                // Any other failure is Unread rather than Gone, so a folder that cannot be read
                // for now is not reported as deleted.
                if (error != ErrorFileNotFound
                    && error != ErrorPathNotFound
                    && error != ErrorDirectory)
                    return Unread;
                return Gone;
            }

            // The sum starts at 1, so a folder holding nothing but dot entries sums to 1. That
            // equals Unread, so it comes out as 2.
            ulong sum = 1;
            do
            {
                char* name = data.FileName;
                if (!IsDotEntry(name))
                {
                    const ulong Offset = 14695981039346656037UL;
                    const ulong Prime = 1099511628211UL;
                    ulong name_hash = Offset;
                    // The loop is bounded by the buffer's 260 chars in case no terminator is
                    // found.
                    for (int i = 0; i < 260 && name[i] != '\0'; i++)
                        name_hash = (name_hash ^ char.ToUpperInvariant(name[i])) * Prime;

                    ulong stamp   = ((ulong)data.WriteHigh << 32) | data.WriteLow;
                    ulong length  = ((ulong)data.SizeHigh << 32) | data.SizeLow;
                    sum += (name_hash ^ stamp) * 31UL + length;
                }
            } while (FindNextFileW(handle, out data));
            FindClose(handle);

            long signature = unchecked((long)sum);
            // A read signature must not be mistaken for Gone or Unread.
            return signature == Gone || signature == Unread ? 2L : signature;
        }

        /// <summary>
        /// Reads a folder's signature from outside the polling thread's pass.
        /// Only the Windows poller has one.
        /// </summary>
        internal static bool TryFolderSignature(string dir, out long signature)
        {
            signature = Gone;
            if (!UsePoller || string.IsNullOrEmpty(dir))
                return false;
            signature = Signature(IOUtil.LongSafe(dir) + "\\*");
            // Returns false on other platforms, for an empty path, or when the folder is gone or
            // unreadable; the out value is then not a real signature.
            return signature != Gone && signature != Unread;
        }

        private static unsafe bool IsDotEntry(char* n)
        {
            return n[0] == '.' && (n[1] == '\0' || (n[1] == '.' && n[2] == '\0'));
        }

        private static unsafe List<Entry> List(string dir, string pattern)
        {
            IntPtr h = FindFirstFileW(pattern, out FindData data);
            if (h == InvalidHandle)
                return null;
            var result = new List<Entry>();
            do
            {
                char* c = data.FileName;
                // In a do-while, continue goes to the condition, so the next entry is still
                // fetched.
                if (IsDotEntry(c))
                    continue;
                var name = new string(c);
                ulong stamp = ((ulong)data.WriteHigh << 32) | data.WriteLow;
                ulong length = ((ulong)data.SizeHigh << 32) | data.SizeLow;
                // Stamp mixes write time and size like Signature's per-entry term, without the
                // name.
                result.Add(new Entry
                {
                    Name = name,
                    FullPath = System.IO.Path.Combine(dir, name),
                    IsDir = (data.Attributes & DirectoryAttribute) != 0,
                    Stamp = (long)stamp * 31 + (long)length,
                });
            } while (FindNextFileW(h, out data));
            FindClose(h);
            return result;
        }
    }
}
