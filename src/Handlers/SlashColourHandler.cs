/*
 * Recolours the hero's slash from `_slash.txt` rules that are read lazily into three nullable
 * buckets: each active pack's file first, then the user's root file. A menu preview can override
 * each bucket without touching disk. Harmony postfixes paint the base colour onto slashes that are
 * not imbued, both when a slash starts and when the extra slashes are enabled. Fire and poison are
 * written into the imbuement config array instead, and the game's tints are remembered so they can
 * be restored. Reflective members are bound in the patching step; until then, config writes and
 * imbued checks do nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Stitchwork.Packs;
using Stitchwork.Util;
using UnityEngine;

namespace Stitchwork.Handlers;

/// <summary>
/// Recolours the hero's nail slash effect.
/// </summary>
/// <remarks>
/// The base colour tints slashes that are not imbued. The fire and poison colours are written
/// into the game's own imbuement configs, so imbued slashes keep being tinted by the game.
/// </remarks>
internal static class SlashColourHandler
{
    // ---- Loaded colours ---------------------------------------------------------------------
    //
    // null means "no `_slash.txt` rule was found" for that bucket.

    private static Color? _fileBase;
    private static Color? _fileFire;
    private static Color? _filePoison;

    // ---- LIVE PREVIEW -----------------------------------------------------------------------
    //
    // The swatches send a colour while the picker is still open. It wins over the file, but it
    // is never written to disk. Only COMMITTING writes the file.

    private static Color? _prevBase;
    private static Color? _prevFire;
    private static Color? _prevPoison;

    /// <summary>
    /// Preview wins over the file, and null from both means the game's colour is kept. Reading this
    /// triggers the lazy load, so the first read after Invalidate rereads the files.
    /// </summary>
    public static Color? EffectiveBase
    {
        get
        {
            EnsureLoaded();
            return _prevBase ?? _fileBase;
        }
    }

    public static Color? EffectiveFire
    {
        get
        {
            EnsureLoaded();
            return _prevFire ?? _fileFire;
        }
    }

    public static Color? EffectivePoison
    {
        get
        {
            EnsureLoaded();
            return _prevPoison ?? _filePoison;
        }
    }

    /// <summary>
    /// Cleared by Invalidate. It is set before any file is read, so one load happens per
    /// invalidation even when no file exists.
    /// </summary>
    private static bool _loaded;

    // ---- Reflective members -----------------------------------------------------------------
    //
    // The imbuement API differs between game builds, so these are bound by name.

    /// <summary>
    /// The config array on the imbuement.
    /// </summary>
    [AllowNull]
    private static FieldInfo _nailConfigs;

    /// <summary>
    /// Fallback for builds without <c>GetCurrentElement</c> and <c>GetConfig</c>: the getter of
    /// the <c>CurrentImbuement</c> property.
    /// </summary>
    [AllowNull]
    private static MethodInfo _currentImbuement;

    /// <summary>
    /// Picks the live element; its argument says whether the slash belongs to a nail art.
    /// </summary>
    [AllowNull]
    private static MethodInfo _getCurrentElement;

    /// <summary>
    /// Maps the element chosen by _getCurrentElement to its config. It is bound only together with
    /// that method: if either is missing, both are nulled.
    /// </summary>
    [AllowNull]
    private static MethodInfo _getConfig;

    /// <summary>
    /// The user's file. WriteRule and RemoveRule only ever change this file, never a pack's.
    /// </summary>
    public static string RootFile => Path.Combine(Plugin.BasePath, "Recolor", "_slash.txt");

    // ---- Patching ---------------------------------------------------------------------------

    public static void ApplyPatches(Harmony harmony)
    {
        // HK1 has none of the types patched here.
        if (!GameBridge.IsHK1)
        {
            SilksongPatches(harmony);
        }
    }

    /// <summary>
    /// Kept out of line so that the game types it references are only touched when the method
    /// actually runs, which is never on HK1.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SilksongPatches(Harmony harmony)
    {
        // Bound whichever read path exists, so the fire and poison config writes don't depend on
        // the patches below being installed.
        _nailConfigs = AccessTools.Field(typeof(HeroNailImbuement), "nailConfigs");

        _getCurrentElement = typeof(HeroNailImbuement)
            .GetMethod("GetCurrentElement", new[] { typeof(bool) });
        _getConfig = typeof(HeroNailImbuement)
            .GetMethod("GetConfig", new[] { typeof(NailElements) });

        // One half of the pair is useless alone, so a partial match is dropped and the property
        // getter is tried instead.
        if (_getCurrentElement is null || _getConfig is null)
        {
            _getConfig = null;
            _getCurrentElement = null;

            var currentImbuement = typeof(HeroNailImbuement).GetProperty("CurrentImbuement");
            _currentImbuement = currentImbuement is null ? null : currentImbuement.GetGetMethod();
        }

        // Without a way to tell imbued slashes apart, the base tint would paint over them, so
        // neither patch is installed.
        if (_getCurrentElement is null && _currentImbuement is null)
        {
            Plugin.Logger.LogWarning(
                "[Recolour] Slash: this game build has no known way to read the live imbuement. " +
                "The base slash color is off; the fire and poison colors still apply.");

            return;
        }

        // The game sets the slash colour on every swing, so it is overwritten after the original.
        harmony.Patch(
            AccessTools.Method(typeof(NailAttackBase), "OnSlashStarting"),
            postfix: new HarmonyMethod(typeof(SlashColourHandler), nameof(OnSlashStartingPostfix)));

        // The extra nail slashes are tinted when they are enabled.
        harmony.Patch(
            AccessTools.Method(typeof(HeroExtraNailSlash), "OnEnable"),
            postfix: new HarmonyMethod(typeof(SlashColourHandler), nameof(ExtraSlashOnEnablePostfix)));
    }

    /// <summary>
    /// Tints a slash that is not imbued with the base colour.
    /// </summary>
    private static void OnSlashStartingPostfix(HeroController ___hc, tk2dSprite ___slashSprite)
    {
        // The first swing after Invalidate pays for the file load here.
        var eff = EffectiveBase;

        if (eff is not { } c)
        {
            // No base colour: leave the game's own colour alone.
            return;
        }

        // ___hc is the attack's own hero field, injected by Harmony by name.
        var hc = ___hc;
        if (hc == null || hc.NailImbuement == null)
        {
            return;
        }

        // Imbued swings keep their config's own tint.
        if (Imbued(hc.NailImbuement, false))
        {
            return;
        }

        if (___slashSprite != null)
        {
            ___slashSprite.color = c;
        }
    }

    /// <summary>
    /// Tints the extra nail slashes with the base colour when they are enabled.
    /// </summary>
    private static void ExtraSlashOnEnablePostfix(
        SpriteRenderer[] ___tintSprites, tk2dSprite[] ___tintTk2dSprites)
    {
        var eff = EffectiveBase;

        if (eff is not { } c)
        {
            return;
        }

        // No hero field is injected for the extra slash, so the hero comes from GameBridge.Hero.
        var hc = GameBridge.Hero;
        if (hc == null || hc.NailImbuement == null)
        {
            return;
        }

        // Same rule as above: imbued swings keep their config's own tint.
        if (Imbued(hc.NailImbuement, true))
        {
            return;
        }

        // Both renderer kinds are tinted, and null arrays and null entries are skipped.
        if (___tintSprites != null)
        {
            foreach (var s in ___tintSprites)
            {
                if (s != null)
                {
                    s.color = c;
                }
            }
        }

        if (___tintTk2dSprites != null)
        {
            foreach (var s in ___tintTk2dSprites)
            {
                if (s != null)
                {
                    s.color = c;
                }
            }
        }
    }

    /// <summary>
    /// Whether <paramref name="imbuement"/> is drawing an imbued slash right now, read the way the
    /// game itself does.
    /// </summary>
    private static bool Imbued(object imbuement, bool nailArt)
    {
        UnityEngine.Object config;

        // The patches are only installed when one path was bound, so whenever this runs either
        // this pair or _currentImbuement is set.
        if (_getCurrentElement is not null)
        {
            // The static argument arrays avoid an allocation on every swing; _element is refilled
            // before each GetConfig call.
            _element[0] = _getCurrentElement.Invoke(imbuement, nailArt ? _withNailArt : _withoutNailArt);
            config = _getConfig.Invoke(imbuement, _element) as UnityEngine.Object;
        }
        else
        {
            config = _currentImbuement.Invoke(imbuement, null) as UnityEngine.Object;
        }

        // Unity's overloaded comparison also counts a destroyed config as null. No config means
        // the slash is not imbued.
        return config != null;
    }

    // ---- Loading ----------------------------------------------------------------------------

    public static void Invalidate() => _loaded = false;

    /// <summary>
    /// Reused argument arrays for the reflective calls in Imbued.
    /// </summary>
    private static readonly object[] _withNailArt = { true };

    private static readonly object[] _withoutNailArt = { false };

    private static readonly object[] _element = new object[1];

    /// <summary>
    /// Reads the slash files once: each active pack's, then the root file. Among packs the first
    /// rule for a key wins; the root file always wins. Differing rules are recorded as conflicts.
    /// </summary>
    /// <remarks>
    /// <b>Every key is optional</b>, and each resolves on its own.
    /// </remarks>
    private static void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }

        _loaded = true;

        // Drops earlier records of this kind, so a reload does not keep conflicts from rules that
        // no longer exist.
        ConflictTracker.ClearTypes("recolour-slash");

        // Maps a key to its colour and the path it came from; the root file's source is null.
        var merged = new Dictionary<string, (Color Color, string Source)>();

        void LoadFile(string file, string source, bool rootWins)
        {
            if (!File.Exists(file))
            {
                return;
            }

            foreach (var raw in File.ReadAllLines(file.LongSafe()))
            {
                var line = raw.Trim();
                var colon = line.IndexOf(':');

                // Skips lines with no colon or with nothing before it. For example, ": #fff" has
                // its colon at 0 and is skipped.
                if (colon <= 0)
                {
                    continue;
                }

                // Keys are case-insensitive, so "Base : x" yields "base". Any other key is
                // ignored.
                var key = line.Substring(0, colon).Trim().ToLowerInvariant();
                if (key != "base" && key != "fire" && key != "poison")
                {
                    continue;
                }

                // An unparsable value is dropped here, before it can displace an earlier good
                // rule.
                if (!RecolourHandler.TryParseHex(line.Substring(colon + 1).Trim(), out var c))
                {
                    continue;
                }

                // The first valid value for a key is taken whatever its source.
                if (!merged.TryGetValue(key, out var prior))
                {
                    merged[key] = (c, source);
                    continue;
                }

                // The root file is the user's explicit choice, so it always wins regardless of
                // load order.
                if (rootWins)
                {
                    // Only differing colours are recorded; a repeat of the same colour is silent.
                    if (prior.Color != c)
                    {
                        ConflictTracker.Record(
                            "recolour-slash", $"_slash/{key}", null, prior.Source, null, null, null);
                    }

                    // The root file overrides on every line. Two "fire" lines in the root file
                    // therefore leave the later one in effect.
                    merged[key] = (c, source);
                }
                else if (prior.Color != c)
                {
                    // The earlier pack's colour stays in merged. The later pack's rule is only
                    // recorded, never applied.
                    ConflictTracker.Record(
                        "recolour-slash", $"_slash/{key}", loser: source, winner: prior.Source,
                        winnerIdentityPath: null, loserIdentityPath: null);
                }
            }
        }

        // The order of ActivePackPaths decides which pack's rule survives.
        foreach (var path in PackManager.ActivePackPaths)
        {
            LoadFile(Path.Combine(RecolourHandler.PackFolder(path), "_slash.txt"), path, rootWins: false);
        }

        // Loaded last, so its rules replace any pack's.
        LoadFile(RootFile, null, rootWins: true);

        // A key with no rule becomes null, so that bucket falls back to the game's colour.
        _fileBase = merged.TryGetValue("base", out var b) ? b.Color : default(Color?);
        _fileFire = merged.TryGetValue("fire", out var f) ? f.Color : default(Color?);
        _filePoison = merged.TryGetValue("poison", out var p) ? p.Color : default(Color?);

        // At most three rules can be counted: base, fire and poison.
        if (merged.Count > 0)
        {
            Plugin.Logger.LogInfo($"[Recolour] Slash: {merged.Count} colour rule(s) loaded.");
        }
    }

    // ---- Applying & preview -----------------------------------------------------------------

    /// <summary>
    /// Writes the fire/poison colours into the live configs, restoring the game's own tint where
    /// no colour is set.
    /// </summary>
    public static void ApplyToConfigs()
    {
        // HK1 has no imbuement configs to write.
        if (!GameBridge.IsHK1)
        {
            SilksongApplyToConfigs();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SilksongApplyToConfigs()
    {
        var hc = GameBridge.Hero;

        if (hc == null || hc.NailImbuement == null || _nailConfigs is null)
        {
            return;
        }

        // Nothing happens unless the field holds the expected config array.
        if (_nailConfigs.GetValue(hc.NailImbuement) is not NailImbuementConfig[] configs)
        {
            return;
        }

        // Index 1 is fire and 2 is poison. SilksongVanillaFor uses the same mapping, so the two
        // must change together.
        ApplyOne(configs, 1, EffectiveFire);
        ApplyOne(configs, 2, EffectivePoison);
    }

    private static void ApplyOne(NailImbuementConfig[] configs, int i, Color? c)
    {
        // Guards against a config array shorter than the index.
        if (i < 0 || i >= configs.Length)
        {
            return;
        }

        var config = configs[i];
        if (config == null)
        {
            return;
        }

        if (c is { } colour)
        {
            // Remember the game's own colour the first time we take it over, so clearing the last
            // rule can put it back instead of leaving the recolour welded on. Without this there
            // is no way off, and a stale colour that survives its rule being deleted reads as the
            // mod ignoring the file. Each index is asked once and only ever changed here, so the
            // value seen on first use is the unmodified one.
            if (!_vanillaTint.ContainsKey(i))
            {
                _vanillaTint[i] = config.NailTintColor;
            }

            config.NailTintColor = colour;

            return;
        }

        // With no colour, a taken-over config gets its remembered tint back. The entry is then
        // forgotten, so a later rule captures the tint afresh. A config never taken over is left
        // untouched.
        if (_vanillaTint.TryGetValue(i, out var original))
        {
            config.NailTintColor = original;
            _vanillaTint.Remove(i);
        }
    }

    /// <summary>
    /// The game's own tint per config index, remembered the first time a rule takes it over.
    /// </summary>
    private static readonly Dictionary<int, Color> _vanillaTint = new Dictionary<int, Color>();

    /// <summary>
    /// Rereads the slash files on next use and reapplies the colours to the configs.
    /// </summary>
    public static void Reload()
    {
        // Invalidating first makes the Effective reads inside ApplyToConfigs reload the files.
        Invalidate();
        ApplyToConfigs();
    }

    /// <summary>
    /// The game's own colour for a recolour entry, for the menu's RESET. Base is white, imbued
    /// ones are the config's own tint.
    /// </summary>
    public static Color VanillaFor(string key)
    {
        // Base always resets to white, and on HK1 so does every key.
        if (key == "base" || GameBridge.IsHK1)
        {
            return Color.white;
        }

        return SilksongVanillaFor(key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Color SilksongVanillaFor(string key)
    {
        // Any key other than "fire", not only "poison", maps to index 2.
        var index = key == "fire" ? 1 : 2;

        // The remembered tint comes first, because a taken-over config now holds the mod's colour.
        if (_vanillaTint.TryGetValue(index, out var original))
        {
            return original;
        }

        // A config that was never taken over still holds the game's own tint.
        var hc = GameBridge.Hero;
        if (hc != null && hc.NailImbuement != null && _nailConfigs is not null &&
            _nailConfigs.GetValue(hc.NailImbuement) is NailImbuementConfig[] configs &&
            index < configs.Length && configs[index] is { } config && config != null)
        {
            return config.NailTintColor;
        }

        // White is the result when no hero, configs or index are available.
        return Color.white;
    }

    /// <summary>
    /// The menu's live preview: overrides one bucket without touching disk.
    /// </summary>
    public static void SetPreview(string key, Color c)
    {
        // Unknown keys set nothing, but the configs are still reapplied.
        switch (key)
        {
            case "base": _prevBase = c; break;
            case "fire": _prevFire = c; break;
            case "poison": _prevPoison = c; break;
        }

        // A base preview shows on the next swing through the postfix, but fire and poison live in
        // the configs and must be written now.
        ApplyToConfigs();
    }

    /// <summary>
    /// Drops every live preview, so the file (or the game) takes over again.
    /// </summary>
    public static void ClearPreview()
    {
        // With the previews gone, the file's colours, or the remembered tints, are restored to the
        // configs.
        _prevBase = _prevFire = _prevPoison = null;
        ApplyToConfigs();
    }

    // ---- _slash.txt writes for the swatch -----------------------------------------------------

    public static bool TryGetRootRule(string key, out Color c)
    {
        c = default;

        if (!File.Exists(RootFile))
        {
            return false;
        }

        // Reads only the root file, with no key whitelist. The first line whose key matches
        // decides the result: if its value fails to parse, false is returned and later lines are
        // not read.
        foreach (var raw in File.ReadAllLines(RootFile.LongSafe()))
        {
            var line = raw.Trim();
            var colon = line.IndexOf(':');

            if (colon <= 0)
            {
                continue;
            }

            if (!string.Equals(
                line.Substring(0, colon).Trim(), key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return RecolourHandler.TryParseHex(line.Substring(colon + 1).Trim(), out c);
        }

        return false;
    }

    public static void WriteRule(string key, Color c)
    {
        var lines = File.Exists(RootFile)
            ? new List<string>(File.ReadAllLines(RootFile.LongSafe()))
            : new List<string>();

        // Written in the "key: hex" form that EnsureLoaded parses.
        var entry = $"{key}: {RecolourHandler.ToHex(c)}";

        // Matches "key:" after leading whitespace only, so "fire : x" is not found and a new line
        // is appended. Because later root lines win in EnsureLoaded, the appended line takes
        // effect.
        var i = lines.FindIndex(
            l => l.TrimStart().StartsWith($"{key}:", StringComparison.OrdinalIgnoreCase));

        // Only the first matching line is replaced, which keeps the rest of the user's file as it
        // was.
        if (i >= 0)
        {
            lines[i] = entry;
        }
        else
        {
            lines.Add(entry);
        }

        // Creates the folder before the first write.
        IOUtil.EnsureDirectoryExists(Path.GetDirectoryName(RootFile));
        File.WriteAllLines(RootFile.LongSafe(), lines);

        // Pushes the new rule to the cached buckets and the configs. A live preview for the key
        // still wins until it is cleared.
        Reload();
    }

    public static void RemoveRule(string key)
    {
        if (!File.Exists(RootFile))
        {
            return;
        }

        var lines = new List<string>(File.ReadAllLines(RootFile.LongSafe()));

        // Removes every line whose key matches, duplicates included.
        var removed = lines.RemoveAll(l =>
        {
            var colon = l.IndexOf(':');
            return colon > 0 && string.Equals(
                l.Substring(0, colon).Trim(), key, StringComparison.OrdinalIgnoreCase);
        });

        // When nothing matched, the file is not rewritten and nothing is reloaded.
        if (removed == 0)
        {
            return;
        }

        File.WriteAllLines(RootFile.LongSafe(), lines);

        // Reloading lets a pack's rule, or the remembered game tint, take over the removed key.
        Reload();
    }
}
