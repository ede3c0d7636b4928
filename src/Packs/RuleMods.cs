/*
 * Holds predicates that other mods register under an owner and a name, stored under the key
 * "owner:name" and compared without regard to case. Read looks the key up and returns false for a
 * missing or broken entry. Otherwise it runs the predicate at most once per Unity frame and keeps
 * the answer and the frame number on the Entry. Register, Unregister, Notify and RemoveAll raise
 * Changed with the owner and name, so listeners can check the affected rules again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Stitchwork.Packs
{
    // Rule Sets named by other mods. A mod registers a predicate under its owner and a name,
    // and a rule either holds or it does not by that predicate's answer.
    //
    // A predicate is read at most once per frame, and one that throws reads as false from then
    // on (logged once). Registering, unregistering and notifying raise Changed so that rules
    // reading the name can be checked again.
    internal static class RuleMods
    {
        /// <summary>
        /// RemoveAll raises this with a null name, standing for every name of that owner.
        /// </summary>
        public static event Action<string, string> Changed;

        private sealed class Entry
        {
            public Func<bool> Predicate;
            public bool Broken;
            /// <summary>
            /// Starts at -1, which Time.frameCount never equals, so the first Read always runs the
            /// predicate.
            /// </summary>
            public int Frame = -1;
            public bool Value;
            public bool SlowWarned;
        }

        private static readonly Dictionary<string, Entry> _byKey = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> _warnedMissing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static string Key(string owner, string name)
        {
            return owner + ":" + name;
        }

        public static bool Register(string owner, string name, Func<bool> predicate)
        {
            // Replaces any entry under the same key with a fresh one, which clears its Broken flag
            // and its cached frame. Always returns true.
            _byKey[Key(owner, name)] = new Entry { Predicate = predicate };
            Changed?.Invoke(owner, name);
            return true;
        }

        public static bool Unregister(string owner, string name)
        {
            // Changed is raised only when an entry was actually removed.
            bool had = _byKey.Remove(Key(owner, name));
            if (had)
            {
                Changed?.Invoke(owner, name);
            }
            return had;
        }

        // For a mod whose answer moved without the game touching a flag: a rule that reads a
        // name of yours is checked again.
        public static void Notify(string owner, string name)
        {
            Changed?.Invoke(owner, name);
        }

        public static bool IsRegistered(string owner, string name)
        {
            return _byKey.ContainsKey(Key(owner, name));
        }

        public static IEnumerable<string> Names
        {
            get { return _byKey.Keys; }
        }

        public static bool Read(string owner, string name)
        {
            string key = Key(owner, name);
            Entry e;
            if (!_byKey.TryGetValue(key, out e))
            {
                // _warnedMissing is never cleared, so a key that is registered later and then
                // removed again does not warn a second time.
                if (_warnedMissing.Add(key))
                {
                    Plugin.Logger.LogWarning("[RuleSets] no mod provides '" + key + "'; it reads as false");
                }
                return false;
            }

            if (e.Broken)
            {
                return false;
            }

            int now = UnityEngine.Time.frameCount;
            // Several rules reading the same name within one frame share the cached answer.
            if (e.Frame == now)
            {
                return e.Value;
            }

            // The frame is recorded before the call, so a predicate that throws has still used up
            // its one run for this frame.
            e.Frame = now;
            try
            {
                // A predicate runs inside the game's frame budget, so one that takes more than
                // a millisecond is worth a line in the log.
                long t0 = Stopwatch.GetTimestamp();
                e.Value = e.Predicate();
                long ticks = Stopwatch.GetTimestamp() - t0;
                // Frequency / 1000 is the number of ticks in a millisecond. Example: at a
                // frequency of 10,000,000 Hz, a run longer than 10,000 ticks warns. Each entry
                // warns only once.
                if (!e.SlowWarned && ticks > Stopwatch.Frequency / 1000)
                {
                    e.SlowWarned = true;
                    Plugin.Logger.LogWarning("[RuleSets] the predicate '" + key + "' of " + owner + " took " + string.Format("{0:F1} ms. Keep a predicate cheap.", ticks * 1000.0 / Stopwatch.Frequency));
                }
                return e.Value;
            }
            catch (Exception ex)
            {
                // Broken stays set until Register replaces the entry.
                e.Broken = true;
                e.Value = false;
                Plugin.Logger.LogError("[RuleSets] the predicate '" + key + "' of " + owner + " threw and is now off: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        // Drops every name the owner registered and raises Changed once if any went.
        public static int RemoveAll(string owner)
        {
            List<string> gone = new List<string>();
            foreach (string key in _byKey.Keys)
            {
                // Requiring the last colon to sit right after the owner keeps owner "mod" from
                // taking keys of owner "modx". It also skips any key whose name itself contains a
                // colon. Example: for "mod:boss" the last colon is at index 3, which equals
                // "mod".Length.
                int at = key.LastIndexOf(':');
                if (at == owner.Length && key.StartsWith(owner + ":", StringComparison.OrdinalIgnoreCase))
                {
                    gone.Add(key);
                }
            }
            // Keys are removed after the scan because a Dictionary cannot change while its keys
            // are being enumerated.
            foreach (string key in gone)
            {
                _byKey.Remove(key);
            }
            if (gone.Count > 0)
            {
                Changed?.Invoke(owner, null);
            }
            return gone.Count;
        }
    }
}
