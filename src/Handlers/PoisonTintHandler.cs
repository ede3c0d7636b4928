using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Reflection;
using HarmonyLib;
using Stitchwork.Packs;
using Stitchwork.Util;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Stitchwork.Handlers
{
    /// <summary>Per-tool rules: hueshift[ToolKey] overrides the blanket hueshift for one tool. Keyed by tool NAME, never ID — ids shift with other mods. The game hookup is Silksong-only.</summary>
    public static class PoisonTintHandler
    {
        // Each pack's _poison.txt is read in pack order; the ROOT file wins over all packs and is the
        // Dress UI's write target (it can't write into a pack folder reliably).
        public static string RootFile => Path.Combine(Plugin.BasePath, "Recolor", "_poison.txt");

        private static bool _loaded;
        private static Color? _tint, _heroTint;   // rules broadcast to every tool
        private static float? _hueShift;
        private static Color? _prevTint, _prevHeroTint;   // live preview (Dress UI)
        private static float? _prevHue;
        private static bool _bypass;
        private static readonly Dictionary<string, float> _hueByTool = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> _loggedTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, float> _vanillaHueByTool = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        public static void ApplyPatches(Harmony harmony)
        {
            if (!GameBridge.IsHK1) SilksongPatches(harmony);
        }

        // Keeps GameSettings' Mono.Cecil surgery off HK1's Assembly-CSharp (malforms its IL).
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SilksongPatches(Harmony harmony)
        {
            // These lookups may be null; SilksongPushLive skips a step whose method is missing.
            _updatePoison = AccessTools.Method(typeof(PoisonTintBase), nameof(PoisonTintBase.UpdatePoison), Type.EmptyTypes);
            _crestSlotUpdate = AccessTools.Method(typeof(InventoryToolCrestSlot), nameof(InventoryToolCrestSlot.UpdateSlotDisplay), new[] { typeof(bool) });

            harmony.Patch(AccessTools.PropertyGetter(typeof(ToolItem), nameof(ToolItem.PoisonHueShift)),
                postfix: new HarmonyMethod(typeof(PoisonTintHandler), nameof(ToolHueShiftPostfix)));
            harmony.Patch(AccessTools.PropertyGetter(typeof(GlobalSettings.Gameplay), nameof(GlobalSettings.Gameplay.PoisonPouchTintColour)),
                postfix: new HarmonyMethod(typeof(PoisonTintHandler), nameof(TintPostfix)));
            harmony.Patch(AccessTools.PropertyGetter(typeof(GlobalSettings.Gameplay), nameof(GlobalSettings.Gameplay.PoisonPouchHeroTintColour)),
                postfix: new HarmonyMethod(typeof(PoisonTintHandler), nameof(HeroTintPostfix)));
            // SetFloat HueShift lands after the component's own reads, so the blanket rule must win there.
            // `___doHueShift` is the component's own toggle, which gates the HueShift: nothing is written when it is off.
            foreach (Type c in new[] { typeof(PoisonTintSpriteRenderer), typeof(PoisonTintTk2dSprite) })
            {
                harmony.Patch(AccessTools.Method(c, nameof(PoisonTintBase.SetFloat), new[] { typeof(int), typeof(float) }),
                    prefix: new HarmonyMethod(typeof(PoisonTintHandler), nameof(ComponentSetFloatPrefix)));
            }
        }

        private static void ToolHueShiftPostfix(ToolItem __instance, ref float __result)
        {
            if (_bypass) return;   // Dress UI's reset-defaults path reads the vanilla hue through here
            EnsureLoaded();
            string tool = __instance != null ? __instance.name : null;
            float vanilla = __result;
            // __result still holds the game's own value here. It is recorded on every call, so
            // SeenTools, TryVanillaHue and the EffectiveHue fallback see the latest unmodified
            // hue.
            if (tool != null) _vanillaHueByTool[tool] = vanilla;
            // The order is per-tool preview, per-tool rule, blanket preview, blanket rule. A saved
            // per-tool rule therefore beats a blanket preview; EffectiveHue must keep the same
            // order.
            if (tool != null && _prevHueByTool.TryGetValue(tool, out float toolLive)) __result = toolLive;
            else if (tool != null && _hueByTool.TryGetValue(tool, out float rule)) __result = rule;
            else if (_prevHue.HasValue) __result = _prevHue.Value;
            else if (_hueShift.HasValue) __result = _hueShift.Value;
            // Add returns false for a tool already logged, so each tool logs once per load.
            // Invalidate clears the set, so tools log again after a reload.
            if (tool != null && _loggedTools.Add(tool))
            {
                Plugin.Logger.LogInfo($"[PoisonTint] tool '{tool}' poison hue {vanilla:F3}" +
                    (__result != vanilla ? $" → {__result:F3} (rule)" : ""));
            }
        }

        // Live preview (Dress UI) beats everything, then the loaded rule.
        private static void TintPostfix(ref Color __result) { if (_bypass) return; EnsureLoaded(); if (_prevTint.HasValue) __result = _prevTint.Value; else if (_tint.HasValue) __result = _tint.Value; }
        private static void HeroTintPostfix(ref Color __result) { if (_bypass) return; EnsureLoaded(); if (_prevHeroTint.HasValue) __result = _prevHeroTint.Value; else if (_heroTint.HasValue) __result = _heroTint.Value; }

        private static void ComponentSetFloatPrefix(int propId, ref float value, bool ___doHueShift)
        {
            // Writes to any other shader property pass through unchanged.
            if (_bypass || propId != (int)PoisonTintBase.HueShiftPropId) return;   // HueShift property id
            EnsureLoaded();
            float? hue = _prevHue ?? _hueShift;   // this component never knows its tool: only blanket values apply here
            if (!hue.HasValue) return;            // a per-tool preview is injected at ToolItem.PoisonHueShift instead
            if (!___doHueShift) return;
            value = hue.Value;
        }

        /// <summary>Drops the rule cache so the next poison query re-reads the rule files.</summary>
        public static void Invalidate() { _loaded = false; _loggedTools.Clear(); }

        /// <summary>Reload + re-apply to whatever poison visuals exist right now.</summary>
        public static void Reload()
        {
            Invalidate();
            EnsureLoaded();
            PushLive();
        }

        private static void PushLive()
        {
            if (!GameBridge.IsHK1) SilksongPushLive();
        }

        /// <summary>
        /// This is NoInlining for the same reason as SilksongPatches: the Silksong-only types stay
        /// in a method that HK1 never calls.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SilksongPushLive()
        {
            // Tool models (HUD + equipped): UpdatePoison recolours them at whatever settings the GLOBAL returns.
            if (_updatePoison != null)
            {
                // Only active objects are found, so inactive poison visuals are not refreshed
                // here.
                foreach (PoisonTintBase p in Object.FindObjectsByType<PoisonTintBase>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                {
                    if (p != null) _updatePoison.Invoke(p, null);
                }
            }
            // HUD icon: re-run its display update too.
            foreach (ToolHudIcon icon in Object.FindObjectsByType<ToolHudIcon>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (icon != null) icon.UpdateDisplayInstant();
            }
            // The crest slot keeps its own recolour step, so refresh its display as well.
            if (_crestSlotUpdate != null)
            {
                foreach (InventoryToolCrestSlot slot in Object.FindObjectsByType<InventoryToolCrestSlot>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                {
                    if (slot != null) _crestSlotUpdate.Invoke(slot, new object[] { true });
                }
            }
        }

        private static MethodInfo _updatePoison, _crestSlotUpdate;

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            // This is set before reading, so a lookup made while loading does not start a second
            // load. If reading throws, the cache stays marked loaded with whatever was read until
            // the next Invalidate.
            _loaded = true;
            ConflictTracker.ClearTypes("recolour-poison");
            // All rule state is cleared first so that a rule deleted from a file disappears on
            // reload.
            _tint = _heroTint = null;  _hueShift = null;
            _hueByTool.Clear();
            var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // one source per rule: among packs the first keeps it, the root file overrides
            int rules = 0;
            void LoadFile(string file, string source, bool rootWins)
            {
                if (!File.Exists(file)) return;
                foreach (string raw in File.ReadAllLines(IOUtil.LongSafe(file)))
                {
                    if (!TryParseLine(raw, out string key, out string val)) continue;
                    bool colourKey = key.ToLowerInvariant() is "tint" or "herotint";
                    if (seen.TryGetValue(key, out string prev))
                    {
                        // Among packs the first source keeps the key and the later one is skipped.
                        // In both branches the winner is passed before the loser, and the root's
                        // source is null.
                        if (!rootWins) { ConflictTracker.Record("recolour-poison", "_poison/" + key, prev, source); continue; }
                        ConflictTracker.Record("recolour-poison", "_poison/" + key, null, prev);
                    }
                    // The key is claimed before its value is parsed. A line whose hex or hue fails
                    // to parse still blocks the same key in later packs, although it sets nothing
                    // and is not counted.
                    seen[key] = source;
                    if (colourKey)
                    {
                        if (!RecolourHandler.TryParseHex(val, out Color c)) continue;
                        if (key.ToLowerInvariant() == "tint") _tint = c; else _heroTint = c;
                    }
                    else
                    {
                        if (!TryParseHue(val, out float h)) continue;
                        string tool = ToolOfHueKey(key);
                        if (tool == null) _hueShift = h; else _hueByTool[tool] = h;   // hueshift[ToolKey] — never a GetName() id
                    }
                    rules++;
                }
            }
            // Packs are read first and the root file last, because the root may only override keys
            // the packs have already claimed.
            foreach (string packDir in PackManager.ActivePackPaths) LoadFile(Path.Combine(RecolourHandler.PackFolder(packDir), "_poison.txt"), packDir, rootWins: false);
            LoadFile(RootFile, null, rootWins: true);   // always wins — Dress UI writes here
            if (rules > 0) Plugin.Logger.LogInfo($"[PoisonTint] {rules} poison rule(s) loaded" +
                (_hueByTool.Count > 0 ? $" ({_hueByTool.Count} per-tool)" : "") + ".");
        }

        // ---- text rules ----  "tint: #9B2EFF" / "herotint: #9B2EFF" / "hueshift: 0.15" / "hueshift[ToolKey]: 0.15"

        /// <summary>Splits "key: value"; true only for the known poison keys.</summary>
        private static bool TryParseLine(string raw, out string key, out string val)
        {
            key = val = null;
            string line = raw.Trim();
            int colon = line.IndexOf(':');
            // A line with no colon, or one starting with a colon, is rejected. The split is at the
            // first colon, so "hueshift[Dagger] : 0.15" gives key "hueshift[Dagger]" and value
            // "0.15".
            if (colon <= 0) return false;
            key = line.Substring(0, colon).Trim();
            val = line.Substring(colon + 1).Trim();
            string k = key.ToLowerInvariant();
            return k is "tint" or "herotint" or "hueshift" || (k.StartsWith("hueshift[") && k.EndsWith("]"));
        }

        private static bool TryParseHue(string val, out float h)
        {
            // Commas become dots, so "0,15" reads as 0.15. NaN is rejected.
            bool ok = float.TryParse(val.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out h) && !float.IsNaN(h);
            // The value is clamped to [-1, 1], so "2" becomes 1. On failure h is 0, but the caller
            // must check the return value.
            h = ok ? Mathf.Clamp(h, -1f, 1f) : 0f;
            return ok;
        }

        /// <summary>The tool key inside hueshift[…], or null for the blanket key. Case kept (FindToolItem is case-sensitive).</summary>
        private static string ToolOfHueKey(string key)
        {
            // "hueshift[" is nine characters, so "hueshift[Dagger]" (length 16) gives Substring(9,
            // 6) = "Dagger". Empty brackets ("hueshift[]", length 10) return null and are treated
            // as the blanket key.
            if (key.Length <= 10 || !key.StartsWith("hueshift[", StringComparison.OrdinalIgnoreCase)) return null;
            return key.Substring(9, key.Length - 10).Trim();
        }

        /// <summary>"hueshift[ToolKey]" for a specific tool, "hueshift" for the blanket key — the write/remove half of the per-tool syntax.</summary>
        public static string HueKey(string tool)
        {
            return tool != null ? "hueshift[" + tool + "]" : "hueshift";
        }

        /// <summary>Colour rule as written in the ROOT file.</summary>
        public static bool TryGetRootRule(string key, out Color c)
        {
            // When no valid root rule exists, c is left as default.
            c = default;
            return TryGetRootValue(key, out string val) && RecolourHandler.TryParseHex(val, out c);
        }

        /// <summary>Dress UI only: which tools the game ever polls, i.e. which per-tool hue rules are worth offering.</summary>
        public static List<string> SeenTools
        {
            get
            {
                // Keys only reach _vanillaHueByTool through ToolHueShiftPostfix.
                var l = new List<string>(_vanillaHueByTool.Keys);
                // The list is sorted so the Dress UI shows tools in a stable order regardless of
                // polling order.
                l.Sort(StringComparer.OrdinalIgnoreCase);
                return l;
            }
        }
        // The VANILLA poison colour the game holds, read with the rules bypassed: Dress UI reset-defaults picks it up
        // instead of a hardcoded default or the current theme. HK1: there is no poison tint, white is returned.
        public static Color VanillaFor(string key)
        {
            if (!GameBridge.IsHK1) return SilksongVanillaFor(key);
            return Color.white;
        }

        /// <summary>
        /// This is NoInlining for the same reason as SilksongPatches.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Color SilksongVanillaFor(string key)
        {
            // The flag makes every postfix return early, so the getter yields the game's own
            // colour. The finally block clears it even if the getter throws.
            _bypass = true;
            // Only the exact key "tint" reads the pouch tint; any other key reads the hero tint.
            try { return key == "tint" ? GlobalSettings.Gameplay.PoisonPouchTintColour : GlobalSettings.Gameplay.PoisonPouchHeroTintColour; }
            finally { _bypass = false; }
        }
        /// <summary>The VANILLA hue each tool reported through ToolHueShiftPostfix. False until that tool has been polled.</summary>
        public static bool TryVanillaHue(string tool, out float v) => _vanillaHueByTool.TryGetValue(tool ?? "", out v);

        /// <summary>Hue shown for a tool: live per-tool preview, per-tool rule, blanket preview, blanket rule, then the tool's vanilla hue (0 if unknown).</summary>
        public static float EffectiveHue(string tool)
        {
            EnsureLoaded();
            if (tool != null && _prevHueByTool.TryGetValue(tool, out float a)) return a;
            if (tool != null && _hueByTool.TryGetValue(tool, out float b)) return b;
            if (_prevHue.HasValue) return _prevHue.Value;
            if (_hueShift.HasValue) return _hueShift.Value;
            // A tool that was never polled, or a null tool, falls back to 0.
            return tool != null && _vanillaHueByTool.TryGetValue(tool, out float v) ? v : 0f;
        }

        // ---- Dress UI ----
        // Preview-before-save state only.

        public static void SetPreview(string key, Color c)
        {
            // Only the exact key "tint" sets the pouch preview; any other key goes to the hero
            // preview.
            if (key == "tint") _prevTint = c; else _prevHeroTint = c;
            PushLive();
        }

        public static void SetHuePreview(string tool, float v)
        {
            // This uses the same range as rules read from file, so a preview matches what a save
            // would store.
            v = Mathf.Clamp(v, -1f, 1f);
            if (tool == null) _prevHue = v; else _prevHueByTool[tool] = v;
            PushLive();
        }

        private static readonly Dictionary<string, float> _prevHueByTool = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        public static void ClearPreview()
        {
            // PushLive scans the scene, so it runs only if some preview was actually set.
            bool had = _prevTint.HasValue || _prevHeroTint.HasValue || _prevHue.HasValue || _prevHueByTool.Count > 0;
            _prevTint = _prevHeroTint = null; _prevHue = null;
            _prevHueByTool.Clear();
            if (had) PushLive();
        }

        public static Dictionary<string, float> GetRootHueRules()
        {
            var d = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(RootFile)) return d;
            foreach (string raw in File.ReadAllLines(IOUtil.LongSafe(RootFile)))
            {
                // The prefix test admits both the blanket key and the per-tool keys. Results are
                // keyed by the full raw key with its brackets, and a later duplicate line
                // overwrites an earlier one.
                if (TryParseLine(raw, out string key, out string val) && key.StartsWith("hueshift", StringComparison.OrdinalIgnoreCase)
                    && TryParseHue(val, out float h)) d[key] = h;
            }
            return d;
        }

        /// <summary>Raw value of the first line with that key in the ROOT file — "" counts as set.</summary>
        private static bool TryGetRootValue(string key, out string val)
        {
            val = null;
            if (!File.Exists(RootFile)) return false;
            foreach (string raw in File.ReadAllLines(IOUtil.LongSafe(RootFile)))
            {
                // The first matching line wins, compared without regard to case.
                if (TryParseLine(raw, out string k, out string v) && string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                { val = v; return true; }
            }
            return false;
        }

        /// <summary>A colour rule at the ROOT, which wins over every pack — raw hex.</summary>
        public static void WriteRule(string key, Color c) { WriteLine(key, RecolourHandler.ToHex(c)); }

        /// <summary>A hue rule at the ROOT: hueshift[ToolKey] for a tool NAME, the blanket "hueshift" for null.</summary>
        public static void WriteHueRule(string tool, float v)
        {
            // "0.###" with invariant culture always writes a dot: 0.15 becomes "0.15" and 0.12345
            // becomes "0.123".
            WriteLine(HueKey(tool), Mathf.Clamp(v, -1f, 1f).ToString("0.###", CultureInfo.InvariantCulture));
        }

        private static void WriteLine(string key, string value)
        {
            var lines = File.Exists(RootFile) ? new List<string>(File.ReadAllLines(IOUtil.LongSafe(RootFile))) : new List<string>();
            string written = key + ": " + value;   // always "key: value" whichever existing line it replaces
            // Only the first line with this key is replaced; other lines keep their text and
            // order.
            int i = lines.FindIndex(l => TryParseLine(l, out string k, out _) && string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) lines[i] = written; else lines.Add(written);
            // The Recolor folder may not exist before the first save.
            IOUtil.EnsureDirectoryExists(Path.GetDirectoryName(RootFile));
            File.WriteAllLines(IOUtil.LongSafe(RootFile), lines);
            // Reload refreshes the cache and repaints live visuals, so the saved rule shows at
            // once.
            Reload();
        }

        public static void RemoveRule(string key)
        {
            if (!File.Exists(RootFile)) return;
            var lines = new List<string>(File.ReadAllLines(IOUtil.LongSafe(RootFile)));
            // Every line with the key is removed. If none matched, the file is not rewritten and
            // nothing reloads.
            if (lines.RemoveAll(l => TryParseLine(l, out string k, out _) && string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) == 0) return;
            File.WriteAllLines(IOUtil.LongSafe(RootFile), lines);
            Reload();
        }
    }
}
