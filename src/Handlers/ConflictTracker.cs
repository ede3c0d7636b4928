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
        public sealed class Conflict
        {
            public string Type, Key, Winner, Loser, Detail, WinnerIdentityPath, LoserIdentityPath;
        }

        static readonly object _lock = new object();
        // One entry per kind and key: a reload that meets the same clash again replaces it.
        static readonly Dictionary<(string, string), Conflict> _conflicts = new Dictionary<(string, string), Conflict>();

        public static int Total { get { lock (_lock) return _conflicts.Count; } }

        public static void Record(string type, string key, string winner, string loser, string detail = null,
            string winnerIdentityPath = null, string loserIdentityPath = null)
        {
            var c = new Conflict { Type = type, Key = key, Winner = winner, Loser = loser, Detail = detail,
                WinnerIdentityPath = winnerIdentityPath, LoserIdentityPath = loserIdentityPath };
            lock (_lock) _conflicts[(type, key)] = c;
            Plugin.Logger.LogDebug($"[Conflict] {type} '{key}': {winner ?? "working folder"} wins over {loser ?? "working folder"}"
                + (detail != null ? " (" + detail + ")" : ""));
        }

        /// <summary>Drops every conflict of the given kinds, before their handler loads again.</summary>
        public static void ClearTypes(params string[] types)
        {
            lock (_lock)
            {
                var drop = new List<(string, string)>();
                foreach (var k in _conflicts.Keys)
                    if (System.Array.IndexOf(types, k.Item1) >= 0) drop.Add(k);
                foreach (var k in drop) _conflicts.Remove(k);
            }
        }
    }
}
