using System;
using System.Collections.Generic;
using System.IO;

namespace Stitchwork.Util
{
    /// <summary>
    /// One read per file per Dev Hub scan cycle (1.3.14). BeginCycle/EndCycle bracket a
    /// pass: a file already read inside the cycle is served from this cache without
    /// touching the disk again. Otherwise cached bytes are served while the file's
    /// last-write time still matches, and the file is re-read when it does not. Keyed
    /// by path, case-insensitive. A file rewritten while a cycle is open is dropped with
    /// EvictUnderRoots.
    /// </summary>
    public static class FileCache
    {
        private static readonly Dictionary<string, (DateTime Age, byte[] Bytes)> _cache =
            new(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> _readThisCycle =
            new(StringComparer.OrdinalIgnoreCase);
        private static bool _inCycle;

        /// <summary>Begin a scan cycle: nothing read so far.</summary>
        public static void BeginCycle()
        {
            _readThisCycle.Clear();
            _inCycle = true;
        }

        /// <summary>End the cycle.</summary>
        public static void EndCycle()
        {
            _inCycle = false;
        }

        /// <summary>
        /// The file's bytes, served from the cache when the file was already read inside
        /// this cycle or when its last-write time is unchanged. Null when the file cannot
        /// be read ( same contract as the File.ReadAllBytes it replaces ).
        /// </summary>
        public static byte[] ReadBytes(string path)
        {
            try
            {
                // Within a cycle, a path already read skips even the last-write check. A rewrite
                // during the cycle stays unseen until EvictUnderRoots drops it.
                if (_inCycle && _readThisCycle.Contains(path)
                    && _cache.TryGetValue(path, out var hit))
                    return hit.Bytes;
                DateTime age = File.GetLastWriteTimeUtc(path);
                if (_cache.TryGetValue(path, out var cached) && cached.Age == age)
                {
                    if (_inCycle)
                        _readThisCycle.Add(path);
                    return cached.Bytes;
                }
                // The cache key is the path as given; LongSafe only shapes the disk read. Two
                // spellings of one file are cached apart.
                byte[] b = File.ReadAllBytes(IOUtil.LongSafe(path));
                // The age was taken before the read. A write landing in between gets a newer time,
                // which will not match next time, so it is re-read.
                _cache[path] = (age, b);
                if (_inCycle)
                    _readThisCycle.Add(path);
                return b;
            }
            catch (Exception ex)
            {
                // Any failure, a missing file included, leaves the cache as it was.
                Plugin.Logger.LogWarning($"[FileCache] Could not read '{path}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Drop every cached driver that lives under one of the given pack roots (the
        /// pack's root folder and its drivers sub-folder). The Pin Editor rewrites driver
        /// files in place - Save/Reload/Use This - while the Dev Hub scan cycle around them
        /// is open, so the cycle's own cache would serve DumpAll and the name re-derive the
        /// old bytes until the NEXT cycle.
        /// </summary>
        public static int EvictUnderRoots(IEnumerable<string> roots)
        {
            var pre = new List<string>();
            foreach (string r in roots)
                if (!string.IsNullOrEmpty(r))
                    pre.Add(r.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                        + Path.DirectorySeparatorChar);
            // Null and empty roots are ignored. With none left, nothing is evicted and 0 is
            // returned.
            if (pre.Count == 0)
                return 0;
            // Collected first, because a Dictionary cannot be changed while its keys are
            // enumerated.
            var doomed = new List<string>();
            foreach (string path in _cache.Keys)
                foreach (string r in pre)
                    if (path.StartsWith(r, StringComparison.OrdinalIgnoreCase))
                    {
                        doomed.Add(path);
                        break;
                    }
            foreach (string path in doomed)
            {
                _cache.Remove(path);
                // Also forgotten for this cycle, so the next read goes back to the disk.
                _readThisCycle.Remove(path);
            }
            return doomed.Count;
        }

        /// <summary>Cached drivers held right now ( diagnostics only ).</summary>
        public static int Count => _cache.Count;

        /// <summary>Bytes held by the cache right now ( diagnostics only ).</summary>
        public static long TotalBytes
        {
            get
            {
                long n = 0;
                foreach (var v in _cache.Values)
                    n += v.Bytes?.Length ?? 0;
                return n;
            }
        }
    }
}
