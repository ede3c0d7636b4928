using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Stitchwork.Util;

namespace Stitchwork.Handlers
{
    // Records PlayerData variables the game changes, stamped with whether dialogue text was
    // recently on screen. Used to ask "did this convo change state, and what".
    public static class DialogueFlagTracker
    {
        // Changes within this many seconds of dialogue text showing count as dialogue.
        public const float DialogueWindow = 6f;

        public static IReadOnlyDictionary<string, FlagChange> Changes => _changes;
        public static int Count => _changes.Count;

        static readonly Dictionary<string, FlagChange> _changes = new Dictionary<string, FlagChange>(256);
        static readonly Dictionary<string, FieldInfo> _fieldCache = new Dictionary<string, FieldInfo>(256);
        static float _lastDialogueActivity = -999f;

        // Name and type patterns that mark a flag as likely dialogue-related.
        static readonly string[] NameStems = { "convo", "met", "encounter", "quest", "talk", "dlg",
            "location", "greet", "spoke", "heard", "npc", "intro", "offered", "giv", "asked", "defeated" };
        static readonly string[] NpcTokens = { "sherma", "mapper", "garmond", "nuu", "pilby", "lace",
            "seth", "caravan", "flea", "druid", "gilly", "ballow", "grindle", "farmer", "architect" };
        static readonly string[] TypeTokens = { "location", "encounter", "npc" };

        public static bool IsLikelyDialogueFlag(string name, Type fieldType)
        {
            if (!string.IsNullOrEmpty(name))
            {
                foreach (var stem in NameStems)
                {
                    // Stems match anywhere in the name and ignore case, so a hit means likely, not
                    // certain.
                    if (name.IndexOf(stem, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
                foreach (var npc in NpcTokens)
                {
                    if (name.IndexOf(npc, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            if (fieldType != null)
            {
                // Checked even when the name is null or empty, so the field's type name alone can
                // mark a flag.
                var tn = fieldType.Name;
                foreach (var token in TypeTokens)
                {
                    if (tn.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            return false;
        }

        public static void ApplyPatches(Harmony harmony)
        {
            DialogueHandler.OnTextAccessed += OnTextAccessed;

            Patch(harmony, "SetBool", new[] { typeof(string), typeof(bool) },
                nameof(SetBoolPrefix), nameof(SetBoolPostfix));
            Patch(harmony, "SetInt", new[] { typeof(string), typeof(int) },
                nameof(SetIntPrefix), nameof(SetIntPostfix));
            Patch(harmony, "SetString", new[] { typeof(string), typeof(string) },
                nameof(SetStringPrefix), nameof(SetStringPostfix));
            Patch(harmony, "IncrementInt", new[] { typeof(string) },
                nameof(IntNamePrefix), nameof(IntNamePostfix));
            Patch(harmony, "DecrementInt", new[] { typeof(string) },
                nameof(IntNamePrefix), nameof(IntNamePostfix));

            // One postfix covers every called variable, not just setters.
            Patch(harmony, "OnUpdatedVariable", new[] { typeof(string) },
                null, nameof(OnUpdatedVariablePostfix));
        }

        static void Patch(Harmony h, string method, Type[] args, string pre, string post)
        {
            var m = AccessTools.Method(typeof(PlayerData), method, args);
            // A missing method only skips its own patch; the others stay active.
            if (m == null)
            {
                Log.Warn($"[DialogueFlagTracker] PlayerData.{method} not found; skipped.");
                return;
            }
            h.Patch(m,
                prefix: pre == null ? null : new HarmonyMethod(typeof(DialogueFlagTracker), pre),
                postfix: post == null ? null : new HarmonyMethod(typeof(DialogueFlagTracker), post));
        }

        static void OnTextAccessed(string sheet, string key, string text)
        {
            // Unscaled time, so pausing or slowing the game doesn't stretch the window.
            _lastDialogueActivity = UnityEngine.Time.unscaledTime;
        }

        // Prefix/postfix for setters: read the old value first, then compare after.

        static void SetBoolPrefix(PlayerData __instance, string boolName, out bool __state)
        { __state = __instance.GetBool(boolName); }
        static void SetBoolPostfix(string boolName, bool value, bool __state)
        { if (__state != value) Record(boolName, FlagKind.Bool, __state, value); }

        static void SetIntPrefix(PlayerData __instance, string intName, out int __state)
        { __state = __instance.GetInt(intName); }
        static void SetIntPostfix(string intName, int value, int __state)
        { if (__state != value) Record(intName, FlagKind.Int, __state, value); }

        static void SetStringPrefix(PlayerData __instance, string stringName, out string __state)
        { __state = __instance.GetString(stringName); }
        static void SetStringPostfix(string stringName, string value, string __state)
        { if (!string.Equals(__state, value)) Record(stringName, FlagKind.String, __state, value); }

        // Increment and decrement take only the name, so get-before/get-after.

        static void IntNamePrefix(PlayerData __instance, string intName, out int __state)
        { __state = __instance.GetInt(intName); }
        static void IntNamePostfix(PlayerData __instance, string intName, int __state)
        {
            // Reads the value again instead of assuming a step of one.
            int now = __instance.GetInt(intName);
            if (now != __state) Record(intName, FlagKind.Int, __state, now);
        }

        // Catches a direct field assignment the setters above would miss. The field is read after
        // the update fires, so oldVal == newVal here.
        static void OnUpdatedVariablePostfix(PlayerData __instance, string variableName)
        {
            var f = Field(variableName);
            if (f == null) return; // not every call is a PlayerData field
            var kind = KindOf(f.FieldType);
            if (kind == null) return;
            var v = f.GetValue(__instance);
            // Records on every call, even when nothing changed. If this is the first sighting,
            // Original already holds the new value, so reverting that entry restores nothing.
            Record(variableName, kind.Value, v, v);
        }

        static FieldInfo Field(string name)
        {
            if (!_fieldCache.TryGetValue(name, out var f))
            {
                f = typeof(PlayerData).GetField(name, BindingFlags.Instance | BindingFlags.Public);
                // Misses are cached as null too, so names that aren't fields aren't looked up
                // again. Only public instance fields count.
                _fieldCache[name] = f;
            }
            return f;
        }

        static FlagKind? KindOf(Type t)
        {
            if (t == typeof(bool)) return FlagKind.Bool;
            if (t == typeof(int)) return FlagKind.Int;
            if (t == typeof(string)) return FlagKind.String;
            return t.IsEnum ? FlagKind.Enum : (FlagKind?)null;
        }

        static void Record(string name, FlagKind kind, object oldVal, object newVal)
        {
            var fieldType = Field(name)?.FieldType;
            bool story = IsLikelyDialogueFlag(name, fieldType);
            // Example: text shown at 10.0s and a change at 15.5s gives 5.5, inside the window; at
            // 16.1s it is outside. The -999 start keeps early changes outside it.
            bool near = (UnityEngine.Time.unscaledTime - _lastDialogueActivity) <= DialogueWindow;

            // Original is kept from the first sighting only, so a revert goes back to the value
            // before the first logged change. NearDialogue stays true once any change lands in the
            // window.
            if (_changes.TryGetValue(name, out var ch))
            {
                ch.Current = newVal;
                ch.LastChange = UnityEngine.Time.unscaledTime;
                ch.NearDialogue |= near;
                ch.Story = story;
                // Stored back so the edit holds whether FlagChange is a struct or a class.
                _changes[name] = ch;
            }
            else
            {
                _changes[name] = new FlagChange
                {
                    Name = name,
                    Kind = kind,
                    Original = oldVal,
                    Current = newVal,
                    LastChange = UnityEngine.Time.unscaledTime,
                    NearDialogue = near,
                    Story = story,
                };
            }
        }

        // Sets a flag on the live PlayerData and updates its logged value.
        public static bool TrySet(string name, FlagKind kind, object value)
        {
            var pd = PlayerData.instance;
            if (pd == null) return false;
            // value must box exactly the kind's type; a boxed long for Int or a null for Bool
            // throws on the cast.
            switch (kind)
            {
                // For Bool, Int and String the patched setters also call Record when the value
                // differs. The Enum path writes the field directly, so only the update below logs
                // it, and only if the flag is already logged.
                case FlagKind.Bool: pd.SetBool(name, (bool)value); break;
                case FlagKind.Int: pd.SetInt(name, (int)value); break;
                case FlagKind.String: pd.SetString(name, (string)value); break;
                case FlagKind.Enum:
                {
                    var f = Field(name);
                    if (f == null) return false;
                    f.SetValue(pd, value);
                    break;
                }
                default: return false;
            }
            if (_changes.TryGetValue(name, out var ch))
            {
                ch.Current = value;
                ch.LastChange = UnityEngine.Time.unscaledTime;
                _changes[name] = ch;
            }
            return true;
        }

        public static void RevertToOriginal(string name)
        {
            if (!_changes.TryGetValue(name, out var ch)) return;
            TrySet(ch.Name, ch.Kind, ch.Original);
        }

        public static void RevertAll()
        {
            // Iterates a copy because each TrySet stores entries back into _changes, and changing
            // the live dictionary while enumerating it throws.
            foreach (var ch in new List<FlagChange>(_changes.Values)) TrySet(ch.Name, ch.Kind, ch.Original);
        }

        /// <summary>
        /// Drops the Original baselines too, so later reverts use values seen after the clear. The
        /// field cache is kept.
        /// </summary>
        public static void ClearLog() => _changes.Clear();
    }
}
