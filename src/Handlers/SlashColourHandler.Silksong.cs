using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyX = HarmonyLib.Harmony;
using HarmonyLib;
using UnityEngine;
using Stitchwork.Packs;
using Stitchwork.Util;

namespace Stitchwork.Handlers;

/// <summary>
/// Slash-colour recolour. Silksong half: Silksong's Harmony patches and game calls
/// (SilksongPatches, OnSlashStartingPostfix, ExtraSlashOnEnablePostfix,
/// SilksongApplyToConfigs, SilksongVanillaFor).
/// </summary>
public static partial class SlashColourHandler
{
    /// <summary>
    /// Bound by SilksongPatches and stays null until then; the config code below returns early or
    /// falls back to white while it is null.
    /// </summary>
    private static FieldInfo _nailConfigs;

    /// <summary>
    /// Keyed by config index (1 fire, 2 poison). Holds the tint from before the first override, and
    /// has an entry only while an override is in place.
    /// </summary>
    private static readonly Dictionary<int, Color> _vanillaTint = new();

    /// <summary>Installs the Silksong slash postfixes and binds the imbuement config field.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SilksongPatches(HarmonyX harmony)
    {
        _nailConfigs = AccessTools.Field(typeof(HeroNailImbuement), "nailConfigs");
        harmony.Patch(
            AccessTools.Method(typeof(NailAttackBase), "OnSlashStarting"), null,
            new HarmonyMethod(typeof(SlashColourHandler), nameof(OnSlashStartingPostfix)));
        harmony.Patch(
            AccessTools.Method(typeof(HeroExtraNailSlash), "OnEnable"), null,
            new HarmonyMethod(typeof(SlashColourHandler), nameof(ExtraSlashOnEnablePostfix)));
    }

    /// <summary>Harmony postfix: the base slash on each swing.</summary>
    private static void OnSlashStartingPostfix(HeroController ___hc, tk2dSprite ___slashSprite)
    {
        Color? c = EffectiveBase;
        if (c == null) return;
        if (___hc == null || ___hc.NailImbuement == null) return;
        // While an imbuement is active, the slash keeps the imbuement's tint; fire and poison
        // colours go through the configs instead.
        if (___hc.NailImbuement.CurrentImbuement != null) return;
        if (___slashSprite != null) ___slashSprite.color = c.Value;
    }

    /// <summary>
    /// Harmony postfix: the extra slashes. They take the base colour while no
    /// imbuement is active.
    /// </summary>
    private static void ExtraSlashOnEnablePostfix(SpriteRenderer[] ___tintSprites,
                                                  tk2dSprite[] ___tintTk2dSprites)
    {
        Color? c = EffectiveBase;
        if (c == null) return;
        // The hero comes from GameBridge here, not from a field on the patched slash.
        var hero = GameBridge.Hero;
        if (hero == null || hero.NailImbuement == null) return;
        if (hero.NailImbuement.CurrentImbuement != null) return;

        if (___tintSprites != null)
            foreach (SpriteRenderer sr in ___tintSprites)
                if (sr != null) sr.color = c.Value;
        if (___tintTk2dSprites != null)
            foreach (tk2dSprite sr in ___tintTk2dSprites)
                if (sr != null) sr.color = c.Value;
    }

    /// <summary>
    /// Push the current fire/poison colour (preview over file) into the
    /// hero's nail imbuement configs.
    /// </summary>
    public static void ApplyToConfigs()
    {
        if (!GameBridge.IsHK1) SilksongApplyToConfigs();
    }

    /// <summary>
    /// The hero's nail imbuement holds NailImbuementConfig arrays; index 1 is
    /// fire and 2 is poison. The vanilla tint is snapshotted on first touch so
    /// it can be restored when the colour goes away.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SilksongApplyToConfigs()
    {
        var hero = GameBridge.Hero;
        if (hero == null || hero.NailImbuement == null || _nailConfigs == null)
            return;
        if (_nailConfigs.GetValue(hero.NailImbuement) is not NailImbuementConfig[] configs)
            return;
        ApplyOne(configs, 1, EffectiveFire);
        ApplyOne(configs, 2, EffectivePoison);
    }

    private static void ApplyOne(NailImbuementConfig[] configs, int i, Color? c)
    {
        // If the array is too short for this slot, the slot is left untouched.
        if (i < 0 || i >= configs.Length) return;
        var cfg = configs[i];
        if (cfg == null) return;
        if (c != null)
        {
            // Snapshot only once, so a second preview or rule never overwrites the saved vanilla
            // tint with an earlier override.
            if (!_vanillaTint.ContainsKey(i)) _vanillaTint[i] = cfg.NailTintColor;
            cfg.NailTintColor = c.Value;
        }
        else if (_vanillaTint.TryGetValue(i, out var orig))
        {
            cfg.NailTintColor = orig;
            // Dropping the snapshot after restoring lets the next override capture the vanilla
            // tint again.
            _vanillaTint.Remove(i);
        }
    }

    /// <summary>The vanilla fire/poison tint: the snapshot if taken, else the live config.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Color SilksongVanillaFor(string key)
    {
        // Any key other than "fire" maps to the poison slot.
        int i = key == "fire" ? 1 : 2;
        if (_vanillaTint.TryGetValue(i, out var orig)) return orig;
        var hero = GameBridge.Hero;
        if (hero != null && hero.NailImbuement != null && _nailConfigs != null
            && _nailConfigs.GetValue(hero.NailImbuement) is NailImbuementConfig[] configs
            && i < configs.Length && configs[i] != null)
            return configs[i].NailTintColor;
        // With no hero or configs to read, the fallback is white.
        return Color.white;
    }
}
