/*
 * Keeps a case-insensitive set of audio clip names the game has used, seeded lazily from a text
 * file under Plugin.BasePath and written back sorted, with a comment header, by Flush. Observe,
 * ObserveMany and ObservePlay add names after stripping a fixed prefix and mark the set dirty only
 * when a name is new; ObservePlay also records the realtime clock per name for the two play-time
 * queries, which are never persisted. EnsureLoaded runs on first use, Flush writes only when
 * dirty, and Rebase ends a session by flushing and making the next access reread the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Stitchwork.Handlers
{
    /// <summary>
    /// Persistent audio catalog — every clip name observed this session merged with every prior
    /// session, one name per line in <c>audio-catalog.txt</c>. Diagnostic only; plays nothing.
    /// </summary>
    public static class AudioCatalog
    {
        private static bool _loaded;
        private static bool _dirty;

        private static string CatalogPath => Path.Combine(Plugin.BasePath, "audio-catalog.txt");

        /// <summary>Every clip name seen this session or any prior one.</summary>
        public static IReadOnlyCollection<string> Names { get { EnsureLoaded(); return _names; } }

        /// <summary>
        /// Record a clip name observed at a clip-use hook. Only marks the catalog dirty;
        /// writing happens in <see cref="Flush"/>.
        /// </summary>
        public static void Observe(string clipName)
        {
            if (string.IsNullOrEmpty(clipName)) return;
            EnsureLoaded();
            // After Clean, "PATCHWORK_Jump" and "Jump" are one entry; adding a name already
            // present leaves _dirty unchanged.
            if (_names.Add(Clean(clipName)))
                _dirty = true;
        }

        /// <summary>
        /// Record a play — also timestamps it, so it can be told which clip played and how recently.
        /// </summary>
        public static void ObservePlay(string clipName)
        {
            if (string.IsNullOrEmpty(clipName)) return;
            Observe(clipName);
            // Stored in seconds of Time.realtimeSinceStartup, so the value ignores time scale and
            // is kept only for this run.
            _lastPlayed[Clean(clipName)] = Time.realtimeSinceStartup;
        }

        /// <summary>When this clip last played this session. False if it never has.</summary>
        public static bool TryLastPlayedAt(string clipName, out float at)
        {
            at = 0f;
            return !string.IsNullOrEmpty(clipName) && _lastPlayed.TryGetValue(Clean(clipName), out at);
        }

        /// <summary>Seconds since this clip last played. False if it never has.</summary>
        public static bool TrySecondsSincePlayed(string clipName, out float seconds)
        {
            seconds = 0f;
            if (string.IsNullOrEmpty(clipName) || !_lastPlayed.TryGetValue(Clean(clipName), out float at))
                return false;
            // A clip played at 120.0 and queried at 125.5 gives 5.5 seconds.
            seconds = Time.realtimeSinceStartup - at;
            return true;
        }

        /// <summary>Record a batch (e.g. every clip on a newly seen AudioSource's palette).</summary>
        public static void ObserveMany(IEnumerable<string> clipNames)
        {
            if (clipNames == null) return;
            EnsureLoaded();
            foreach (string name in clipNames)
                if (!string.IsNullOrEmpty(name) && _names.Add(Clean(name)))
                    _dirty = true;
        }

        /// <summary>
        /// Removes every occurrence of the prefix, not only a leading one.
        /// </summary>
        private static string Clean(string name) => name.Replace("PATCHWORK_", "");

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            // Marked loaded before reading, so a failed read logs once and is not attempted again
            // until Rebase clears the flag.
            _loaded = true;
            try
            {
                if (File.Exists(CatalogPath))
                    foreach (var line in File.ReadAllLines(CatalogPath))
                    {
                        string t = line.Trim();
                        // Blank lines and lines starting with '#' are skipped, so the header Flush
                        // writes is never read back as names; names from the file are added
                        // without Clean.
                        if (t.Length > 0 && t[0] != '#') _names.Add(t);
                    }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("[AudioCatalog] load failed: " + ex.Message);
            }
        }

        /// <summary>Persist names observed (merged with prior sessions; sorted, with a header).</summary>
        public static void Flush()
        {
            // Nothing new since the last successful write, so the file is left untouched.
            if (!_dirty) return;
            EnsureLoaded();
            try
            {
                var sorted = new List<string>(_names);
                sorted.Sort(StringComparer.OrdinalIgnoreCase);
                var sb = new StringBuilder(sorted.Count * 24 + 128);
                sb.AppendLine("# Stitchwork audio catalog — every clip name observed (loaded or played).");
                sb.AppendLine("# Auto-maintained, persisted across sessions. One clip name per line.");
                sb.AppendLine("# A name here that your pack doesn't cover is a replacement opportunity.");
                foreach (var name in sorted) sb.AppendLine(name);
                // The whole file is rewritten each time, and _dirty is cleared only after a
                // successful write, so a failed save is tried again on the next Flush.
                File.WriteAllText(CatalogPath, sb.ToString());
                _dirty = false;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("[AudioCatalog] save failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Session boundary: flush, then let the next access reload the file. Names already held
        /// stay and are marked dirty so the next flush writes them again.
        /// </summary>
        internal static void Rebase()
        {
            Flush();
            _loaded = false;
            // Names already held stay marked dirty, so the next Flush writes them merged with
            // whatever the reloaded file holds.
            _dirty = _names.Count > 0;
        }

        private static readonly HashSet<string> _names =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, float> _lastPlayed =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
    }
}
