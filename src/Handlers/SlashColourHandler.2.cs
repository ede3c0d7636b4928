using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Stitchwork.Packs;
using Stitchwork.Util;

namespace Stitchwork.Handlers;

/// <summary>
/// Recolours the slash — rules merged across the active packs and the root
/// file (root file wins). Three independent slots: <c>base:</c> tints the
/// plain slash and the extra slashes while no imbuement is active;
/// <c>fire:</c> and <c>poison:</c> drive the fire and poison imbuement
/// configs. A key absent from every file restores that slot's vanilla tint.
/// </summary>
public static partial class SlashColourHandler
{
    /// <summary>Root-file slash-colour path — the editor's save target.</summary>
    public static string RootFile => Path.Combine(Plugin.BasePath, "Recolor", "_slash.txt");

    /// <summary>
    /// File colours come from the merged rules; preview colours take precedence over them in the
    /// Effective properties.
    /// </summary>
    private static Color? _fileBase, _fileFire, _filePoison;
    private static Color? _prevBase, _prevFire, _prevPoison;
    private static bool _loaded;

    /// <summary>
    /// Every read loads the rules lazily, so the first swing after Invalidate re-reads all the
    /// files.
    /// </summary>
    public static Color? EffectiveBase { get { EnsureLoaded(); return _prevBase ?? _fileBase; } }
    public static Color? EffectiveFire { get { EnsureLoaded(); return _prevFire ?? _fileFire; } }
    public static Color? EffectivePoison { get { EnsureLoaded(); return _prevPoison ?? _filePoison; } }

    public static void ApplyPatches(HarmonyLib.Harmony harmony)
    {
        if (!GameBridge.IsHK1) SilksongPatches(harmony);
    }

    /// <summary>
    /// Loads and merges the slash rules from every active pack, then the root
    /// file, recording conflicts between differing colours.
    /// </summary>
    private static void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;
        // Drops the slash conflicts from the last load, so old entries don't linger after a
        // reload.
        ConflictTracker.ClearTypes("recolour-slash");

        // path is a pack for packs and null for the root file. The root file
        // always wins per key.
        var merged = new Dictionary<string, (Color c, string path)>();

        void LoadFile(string file, string source, bool rootWins)
        {
            if (!File.Exists(file)) return;
            foreach (var line in File.ReadAllLines(IOUtil.LongSafe(file)))
            {
                var t = line.Trim();
                int colon = t.IndexOf(':');
                // Skips lines with no colon, and lines whose key would be empty.
                if (colon <= 0) continue;
                string key = t.Substring(0, colon).Trim().ToLowerInvariant();
                if (key != "base" && key != "fire" && key != "poison") continue;
                // If a value doesn't parse, the line is skipped and any earlier colour for the key
                // stays.
                if (!RecolourHandler.TryParseHex(t.Substring(colon + 1).Trim(), out Color c)) continue;
                // Among packs the first one to set a key keeps it. For example, if pack A has
                // fire: red and pack B has fire: blue, red stays and the conflict is recorded as
                // (A, B). Within the root file, a later line for the same key replaces an earlier
                // one.
                if (!merged.TryGetValue(key, out var prev))
                    merged[key] = (c, source);
                else if (rootWins)
                {
                    if (prev.c != c)
                        ConflictTracker.Record("recolour-slash", "_slash/" + key,
                            null, prev.path);
                    merged[key] = (c, source);
                }
                else if (prev.c != c)
                    ConflictTracker.Record("recolour-slash", "_slash/" + key,
                        prev.path, source);
            }
        }

        // Pack order decides which pack wins a key.
        foreach (var pack in PackManager.ActivePackPaths)
            LoadFile(Path.Combine(RecolourHandler.PackFolder(pack), "_slash.txt"), pack, false);
        // Loaded last so its colours override every pack.
        LoadFile(RootFile, null, true);

        _fileBase = merged.TryGetValue("base", out var b) ? b.c : null;
        _fileFire = merged.TryGetValue("fire", out var f) ? f.c : null;
        _filePoison = merged.TryGetValue("poison", out var p) ? p.c : null;
        if (merged.Count > 0)
            Plugin.Logger.LogInfo($"[Recolour] Slash: {merged.Count} colour rule(s) loaded.");
    }

    /// <summary>Called by the shared registry when recolour files change.</summary>
    public static void Invalidate() => _loaded = false;

    /// <summary>
    /// Edit-menu reload: drop cached rules and push the colours to the
    /// imbuement configs.
    /// </summary>
    public static void Reload()
    {
        Invalidate();
        ApplyToConfigs();
    }

    /// <summary>The game's untinted slot colour, for the picker reset.</summary>
    public static Color VanillaFor(string key)
    {
        // Base, and every key on HK1, is white.
        if (key != "base" && !GameBridge.IsHK1) return SilksongVanillaFor(key);
        return Color.white;
    }

    /// <summary>
    /// Edit-mode preview: colour this slot until the preview is cleared,
    /// without touching the file.
    /// </summary>
    public static void SetPreview(string key, Color c)
    {
        switch (key)
        {
            case "base": _prevBase = c; break;
            case "fire": _prevFire = c; break;
            case "poison": _prevPoison = c; break;
        }
        // Only fire and poison are pushed here; the base colour is read on the next swing.
        ApplyToConfigs();
    }

    /// <summary>
    /// Edit-mode restore: drop every preview colour and fall back to the file rules.
    /// </summary>
    public static void ClearPreview()
    {
        _prevPoison = _prevFire = _prevBase = null;
        ApplyToConfigs();
    }

    /// <summary>
    /// Root-file rule for a key.
    /// </summary>
    public static bool TryGetRootRule(string key, out Color c)
    {
        c = default;
        if (!File.Exists(RootFile)) return false;
        foreach (var line in File.ReadAllLines(IOUtil.LongSafe(RootFile)))
        {
            var t = line.Trim();
            int colon = t.IndexOf(':');
            if (colon <= 0) continue;
            // Keys match case-insensitively. The first matching line decides, so a bad value
            // returns false without checking later lines.
            if (!string.Equals(t.Substring(0, colon).Trim(), key, StringComparison.OrdinalIgnoreCase)) continue;
            return RecolourHandler.TryParseHex(t.Substring(colon + 1).Trim(), out c);
        }
        return false;
    }

    /// <summary>
    /// Save a slot's rule to the root file: rewrite its line, or add one.
    /// </summary>
    public static void WriteRule(string key, Color c)
    {
        var lines = File.Exists(RootFile)
            ? new List<string>(File.ReadAllLines(IOUtil.LongSafe(RootFile))) : new List<string>();
        string rule = $"{key}: {RecolourHandler.ToHex(c)}";
        // Only the first line for the key is rewritten; any later duplicates stay.
        int idx = lines.FindIndex(l => l.TrimStart().StartsWith(key + ":", StringComparison.OrdinalIgnoreCase));
        if (idx >= 0) lines[idx] = rule; else lines.Add(rule);
        IOUtil.EnsureDirectoryExists(Path.GetDirectoryName(RootFile));
        File.WriteAllLines(IOUtil.LongSafe(RootFile), lines);
        Reload();
    }

    /// <summary>Delete a slot's rule; it returns to vanilla.</summary>
    public static void RemoveRule(string key)
    {
        if (!File.Exists(RootFile)) return;
        var lines = new List<string>(File.ReadAllLines(IOUtil.LongSafe(RootFile)));
        // Removes every line for the key. If none are found, the file is not written and nothing
        // is reloaded.
        if (lines.RemoveAll(l => l.IndexOf(':') > 0
                && string.Equals(l.Substring(0, l.IndexOf(':')).Trim(), key, StringComparison.OrdinalIgnoreCase)) == 0)
            return;
        File.WriteAllLines(IOUtil.LongSafe(RootFile), lines);
        Reload();
    }
}
