using System;
using System.Collections.Generic;

namespace Stitchwork.Packs;

// Flags mods register as rule variables: '<owner>:<name>' reads the predicate a mod registered,
// evaluated at most once per frame. A name nobody registered reads as false.
internal static class RuleMods
{
    private sealed class Entry
    {
        public Func<bool> Predicate;
        public bool Broken;
        public int Frame = -1;
        public bool Value;
    }

    /// <summary>
    /// Keys are 'owner:name', compared ignoring case.
    /// </summary>
    private static readonly Dictionary<string, Entry> _byKey = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each missing key warns once for the life of the process.
    /// </summary>
    private static readonly HashSet<string> _warnedMissing = new(StringComparer.OrdinalIgnoreCase);

    // Raised with owner and name when a flag is registered, removed or notified; the name is null
    // when all of an owner's flags were removed at once.
    public static event Action<string, string> Changed;

    private static string Key(string owner, string name) => $"{owner}:{name}";

    public static bool Register(string owner, string name, Func<bool> predicate)
    {
        // Registering again replaces the entry, which clears Broken and the cached value.
        _byKey[Key(owner, name)] = new Entry { Predicate = predicate };
        Changed?.Invoke(owner, name);
        return true;
    }

    public static bool Unregister(string owner, string name)
    {
        bool ok = _byKey.Remove(Key(owner, name));
        // Changed is raised only when something was removed.
        if (ok) Changed?.Invoke(owner, name);
        return ok;
    }

    // A flag's value changed without it being registered or removed.
    public static void Notify(string owner, string name) => Changed?.Invoke(owner, name);

    public static bool IsRegistered(string owner, string name) => _byKey.ContainsKey(Key(owner, name));

    public static IEnumerable<string> Names => _byKey.Keys;

    public static bool Read(string owner, string name)
    {
        var key = Key(owner, name);
        if (!_byKey.TryGetValue(key, out var entry))
        {
            if (_warnedMissing.Add(key))
                Plugin.Logger.LogWarning($"[RuleSets] no mod provides '{key}'; it reads as false");
            return false;
        }
        if (entry.Broken) return false; // a throwing predicate never runs again

        int frame = UnityEngine.Time.frameCount;
        // Later reads in the same frame get the cached value without calling the predicate.
        if (entry.Frame == frame) return entry.Value;

        // Stamped before the call, so a read of this key from inside its own predicate returns the
        // previous value.
        entry.Frame = frame;
        try { return entry.Value = entry.Predicate(); }
        catch (Exception e)
        {
            entry.Broken = true;
            entry.Value = false;
            Plugin.Logger.LogError($"[RuleSets] the predicate '{key}' of {owner} threw and is now off: {e.GetType().Name}: {e.Message}");
            return false;
        }
    }

    // Removes every flag of the owner and returns how many there were.
    public static int RemoveAll(string owner)
    {
        var owned = new List<string>();
        foreach (var key in _byKey.Keys)
            // The owner's own flags only: '{owner}:' and no further colon in the remainder.
            if (key.StartsWith(owner + ":", StringComparison.OrdinalIgnoreCase) && key.LastIndexOf(':') == owner.Length)
                owned.Add(key);
        foreach (var key in owned) _byKey.Remove(key);

        // One owner-wide notice, so watchers learn the owner's flags are gone.
        if (owned.Count > 0) Changed?.Invoke(owner, null);
        return owned.Count;
    }
}
