using System.Collections.Generic;

namespace Stitchwork.Handlers
{
    /// <summary>
    /// Keeps the places where two sources give the same thing (a sprite, a colour rule, a font slot)
    /// and only one can win. Each handler records its own kind and clears it when it loads again;
    /// the status badge shows the total. A null source stands for the working folder.
    /// </summary>
    public static class ConflictTracker
    {
        static readonly object _lock = new object();
        // One entry per kind and key: a reload that meets the same clash again counts it once.
        static readonly HashSet<(string Type, string Key)> _conflicts = new HashSet<(string, string)>();

        public static int Total { get { lock (_lock) return _conflicts.Count; } }

        /// <summary>Counts the clash and logs who won. The identity paths are taken as callers pass
        /// them; nothing reads them yet.</summary>
        public static void Record(string type, string key, string winner, string loser, string detail = null,
            string winnerIdentityPath = null, string loserIdentityPath = null)
        {
            lock (_lock) _conflicts.Add((type, key));
            Plugin.Logger.LogDebug($"[Conflict] {type} '{key}': {winner ?? "working folder"} wins over {loser ?? "working folder"}"
                + (detail != null ? " (" + detail + ")" : ""));
        }

        /// <summary>Drops every conflict of the given kinds, before their handler loads again.</summary>
        public static void ClearTypes(params string[] types)
        {
            lock (_lock) _conflicts.RemoveWhere(k => System.Array.IndexOf(types, k.Type) >= 0);
        }
    }
}
