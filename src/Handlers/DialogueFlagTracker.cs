/*
 * Logs each value change made through PlayerData's bool, int and string setters and its increment
 * and decrement methods: a Harmony prefix reads the value before the write, and the postfix
 * compares it with the new one and passes real changes to Record. Record keeps one entry per flag
 * name. The entry holds the value seen before the first change, and later changes update it.
 * DialogueHandler.OnTextAccessed stamps the time of the last dialogue text, and Record compares
 * each write against that time to set the near-dialogue mark. TrySet writes through the same
 * patched setters, and the revert methods send stored originals back through TrySet.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Stitchwork.Util;
using UnityEngine;

namespace Stitchwork.Handlers;

/// <summary>
/// Logs the save flags the game writes, so the ones that drive an NPC's dialogue can be
/// found, set again, or put back.
///
/// Every write through PlayerData's setters is recorded together with the value the flag
/// held before its first recorded change. A write that happens shortly after dialogue text
/// was shown is marked as near dialogue, and flags whose name or type looks like a story
/// flag are marked as likely dialogue flags.
/// </summary>
internal static class DialogueFlagTracker
{
    /// <summary>
    /// Seconds of unscaled time after the last dialogue text access during which a write counts as
    /// near dialogue. For example, with text at 10.0, a write at 15.5 (5.5 later) is near, but one
    /// at 16.1 is not.
    /// </summary>
    public const float DialogueWindow = 6f;

    /// <summary>
    /// Entries are always updated by reading, changing and storing back under the same key.
    /// </summary>
    private static readonly Dictionary<string, FlagChange> _changes = new(256);
    /// <summary>
    /// Misses are cached as null too, so a name with no public instance field on PlayerData is
    /// looked up only once.
    /// </summary>
    private static readonly Dictionary<string, FieldInfo> _fieldCache = new(256);
    /// <summary>
    /// Starts far in the past so no write counts as near dialogue until some text has been
    /// accessed.
    /// </summary>
    private static float _lastDialogueActivity = -999f;

    /// <summary>
    /// Matched case-insensitively anywhere in the flag name, so a stem like "giv" also matches
    /// longer words containing it.
    /// </summary>
    private static readonly string[] NameStems =
    {
        "convo", "met", "encounter", "quest", "talk", "dlg", "location", "greet",
        "spoke", "heard", "npc", "intro", "offered", "giv", "asked", "defeated"
    };

    /// <summary>Proper nouns that index this game's flags (sherma_*, mapper_*, ...).</summary>
    private static readonly string[] NpcTokens =
    {
        "sherma", "mapper", "garmond", "nuu", "pilby", "lace", "seth", "caravan",
        "flea", "druid", "gilly", "ballow", "grindle", "farmer", "architect"
    };

    /// <summary>
    /// Matched against the field's type name, not the flag name.
    /// </summary>
    private static readonly string[] TypeTokens = { "location", "encounter", "npc" };

    // ------------------------------------------------------------------
    // Log
    // ------------------------------------------------------------------

    public static IReadOnlyDictionary<string, FlagChange> Changes => _changes;
    public static int Count => _changes.Count;

    /// <summary>
    /// True if the flag's name or field type suggests it could steer dialogue. Every change
    /// is logged regardless; this only marks a flag as likely.
    /// </summary>
    public static bool IsLikelyDialogueFlag(string name, Type fieldType)
    {
        // A null or empty name skips the name checks, but the field type can still make the flag
        // likely.
        if (!string.IsNullOrEmpty(name))
        {
            foreach (var s in NameStems)
                if (name.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            foreach (var s in NpcTokens)
                if (name.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        // The type is null when Record found no public field with this name, so such flags are
        // judged by name alone.
        if (fieldType != null)
        {
            var tn = fieldType.Name;
            foreach (var s in TypeTokens)
                if (tn.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        return false;
    }

    // ------------------------------------------------------------------
    // Patching
    // ------------------------------------------------------------------

    public static void ApplyPatches(Harmony harmony)
    {
        DialogueHandler.OnTextAccessed += OnTextAccessed;

        // Each prefix stores the value before the write in Harmony's __state, and the matching
        // postfix receives it for comparison.
        Patch(harmony, nameof(PlayerData.SetBool), new[] { typeof(string), typeof(bool) },
            prefix: nameof(SetBoolPrefix), postfix: nameof(SetBoolPostfix));
        Patch(harmony, nameof(PlayerData.SetInt), new[] { typeof(string), typeof(int) },
            prefix: nameof(SetIntPrefix), postfix: nameof(SetIntPostfix));
        Patch(harmony, nameof(PlayerData.SetString), new[] { typeof(string), typeof(string) },
            prefix: nameof(SetStringPrefix), postfix: nameof(SetStringPostfix));
        // Increment and decrement share handlers: they take no value argument, so the postfix
        // reads the result back from the instance.
        Patch(harmony, nameof(PlayerData.IncrementInt), new[] { typeof(string) },
            prefix: nameof(IntNamePrefix), postfix: nameof(IntNamePostfix));
        Patch(harmony, nameof(PlayerData.DecrementInt), new[] { typeof(string) },
            prefix: nameof(IntNamePrefix), postfix: nameof(IntNamePostfix));

        // OnUpdatedVariable is patched only when GameBridge.IsHK1 is false.
        if (!GameBridge.IsHK1)
            Patch(harmony, nameof(PlayerData.OnUpdatedVariable), new[] { typeof(string) },
                postfix: nameof(OnUpdatedVariablePostfix));
    }

    private static void Patch(Harmony h, string method, Type[] args,
        string prefix = null, string postfix = null)
    {
        // The lookup matches by name and exact parameter types. A missing method only logs a
        // warning, so the other patches still apply.
        var target = AccessTools.Method(typeof(PlayerData), method, args);
        if (target == null)
        {
            Log.Warn($"[DialogueFlagTracker] PlayerData.{method} not found; skipped.");
            return;
        }
        // A null HarmonyMethod means no patch of that kind is installed.
        h.Patch(target,
            prefix == null ? null : new HarmonyMethod(typeof(DialogueFlagTracker), prefix),
            postfix == null ? null : new HarmonyMethod(typeof(DialogueFlagTracker), postfix));
    }

    // ------------------------------------------------------------------
    // Dialogue activity
    // ------------------------------------------------------------------

    private static void OnTextAccessed(string sheet, string key, string text)
        => _lastDialogueActivity = Time.unscaledTime;

    // ------------------------------------------------------------------
    // Set* patches
    // ------------------------------------------------------------------

    private static void SetBoolPrefix(PlayerData __instance, string boolName, out bool __state)
        => __state = __instance.GetBool(boolName);

    private static void SetBoolPostfix(string boolName, bool value, bool __state)
    {
        // Writing the value a flag already holds is not logged, so it creates no entry.
        if (__state == value) return;
        Record(boolName, FlagKind.Bool, __state, value);
    }

    private static void SetIntPrefix(PlayerData __instance, string intName, out int __state)
        => __state = __instance.GetInt(intName);

    private static void SetIntPostfix(string intName, int value, int __state)
    {
        if (__state == value) return;
        Record(intName, FlagKind.Int, __state, value);
    }

    private static void SetStringPrefix(PlayerData __instance, string stringName, out string __state)
        => __state = __instance.GetString(stringName);

    private static void SetStringPostfix(string stringName, string value, string __state)
    {
        // Static string.Equals handles null on either side, so a write of null over null is
        // treated as unchanged.
        if (string.Equals(__state, value)) return;
        Record(stringName, FlagKind.String, __state, value);
    }

    private static void IntNamePrefix(PlayerData __instance, string intName, out int __state)
        => __state = __instance.GetInt(intName);

    private static void IntNamePostfix(PlayerData __instance, string intName, int __state)
    {
        // For example, IncrementInt on a flag holding 3 records 3 as the old value and 4 as the
        // new one.
        var now = __instance.GetInt(intName);
        if (__state == now) return;
        Record(intName, FlagKind.Int, __state, now);
    }

    /// <summary>
    /// OnUpdatedVariable names a flag that was just written. Its current value is recorded;
    /// a flag not logged yet starts with that value as its original. Not patched on HK1.
    /// </summary>
    private static void OnUpdatedVariablePostfix(PlayerData __instance, string variableName)
    {
        // Names that aren't public instance fields of PlayerData are dropped here.
        var field = Field(variableName);
        if (field == null) return;

        var kind = KindOf(field.FieldType);
        // Field types other than bool, int, string or an enum are not logged.
        if (kind == null) return;

        var now = field.GetValue(__instance);
        // The prior value is unknown here, so the current value is passed as both old and new. A
        // flag logged for the first time therefore gets its current value as its original.
        Record(variableName, kind.Value, now, now);
    }

    private static FieldInfo Field(string name)
    {
        if (!_fieldCache.TryGetValue(name, out var f))
        {
            f = typeof(PlayerData).GetField(name, BindingFlags.Public | BindingFlags.Instance);
            _fieldCache[name] = f;
        }
        return f;
    }

    private static FlagKind? KindOf(Type t)
    {
        if (t == typeof(bool)) return FlagKind.Bool;
        if (t == typeof(int)) return FlagKind.Int;
        if (t == typeof(string)) return FlagKind.String;
        // Checked after the exact matches, so any enum type maps to Enum.
        if (t.IsEnum) return FlagKind.Enum;
        return null;
    }

    // ------------------------------------------------------------------
    // Recording
    // ------------------------------------------------------------------

    private static void Record(string name, FlagKind kind, object oldVal, object newVal)
    {
        var type = Field(name)?.FieldType;
        var story = IsLikelyDialogueFlag(name, type);
        // Set when the time since the last dialogue text is at most DialogueWindow.
        var near = Time.unscaledTime - _lastDialogueActivity <= DialogueWindow;

        // An existing entry keeps the Kind and Original from its first record. NearDialogue only
        // ever turns on, while Story is recomputed on every change.
        if (_changes.TryGetValue(name, out var prev))
        {
            prev.Current = newVal;
            prev.LastChange = Time.unscaledTime;
            prev.NearDialogue |= near;
            prev.Story = story;
            _changes[name] = prev;
            return;
        }

        // On a first change, Original is the value from before this write.
        _changes[name] = new FlagChange
        {
            Name = name,
            Kind = kind,
            Original = oldVal,
            Current = newVal,
            LastChange = Time.unscaledTime,
            NearDialogue = near,
            Story = story,
        };
    }

    // ------------------------------------------------------------------
    // Setting
    // ------------------------------------------------------------------

    public static bool TrySet(string name, FlagKind kind, object value)
    {
        var pd = PlayerData.instance;
        // Returns false when no PlayerData instance exists, so nothing is written or logged.
        if (pd == null) return false;

        switch (kind)
        {
            // The casts throw if the boxed value doesn't match the kind, for example an int passed
            // with Bool. These three go through the patched setters, so Record logs them, adding
            // an entry if the flag is new.
            case FlagKind.Bool: pd.SetBool(name, (bool)value); break;
            case FlagKind.Int: pd.SetInt(name, (int)value); break;
            case FlagKind.String: pd.SetString(name, (string)value); break;
            // Enum flags are written by reflection and bypass every patched setter, so only the
            // update below reaches the log.
            case FlagKind.Enum:
                var f = Field(name);
                if (f == null) return false;
                f.SetValue(pd, value);
                break;
            default:
                return false;
        }

        // Reflect the new value in the log so later reads see it.
        if (_changes.TryGetValue(name, out var ch))
        {
            // Only flags already in the log are updated. An enum flag set before it was ever
            // logged stays out of it.
            ch.Current = value;
            ch.LastChange = Time.unscaledTime;
            _changes[name] = ch;
        }
        return true;
    }

    public static void RevertToOriginal(string name)
    {
        // Unknown names do nothing.
        if (_changes.TryGetValue(name, out var ch))
            TrySet(ch.Name, ch.Kind, ch.Original);
    }

    /// <summary>
    /// Puts every logged flag back to the value it held before its first recorded change.
    /// </summary>
    public static void RevertAll()
    {
        // The values are copied to a list first because TrySet and the setter patches write into
        // _changes during the loop. Reverted flags stay in the log with Current equal to Original.
        foreach (var ch in new List<FlagChange>(_changes.Values))
            TrySet(ch.Name, ch.Kind, ch.Original);
    }

    /// <summary>
    /// Clearing discards the originals, so the next change to a flag records a fresh original from
    /// that moment.
    /// </summary>
    public static void ClearLog() => _changes.Clear();
}
