using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Stitchwork.Packs;
using Stitchwork.Util;
using UnityEngine;
using Path = System.IO.Path;

namespace Stitchwork.Handlers;
/// <summary>
/// Applies the hero's saturation, hue and brightness rules. Rules come from the enabled
/// packs' <c>_hero.txt</c> and the root file, which wins. With <c>tiers: on</c>, a rule keyed
/// <c>@casts N</c> applies while the hero can afford N silk skill casts (capped at 2).
/// </summary>
public static class HeroColourHandler
{
    private const string HueKeyword = "CAN_HUESHIFT";

    private static bool _loaded;
    private static HeroController? _hero;
    private static tk2dSprite? _heroSprite;
    private static Renderer? _heroRenderer;
    private static Renderer? _satRenderer;

    // Brightness is drawn by an overlay that renders the hero's own mesh with a blend
    // material: brightening adds, darkening multiplies the destination down.
    private const float ChromaGain = 4f;

    private static float _chromaAmount;
    private static Material? _chromaMat;
    private static Renderer? _chromaHero;
    private static MeshFilter? _chromaHeroFilter;
    private static GameObject? _chromaGo;
    private static MeshRenderer? _chromaRend;
    private static MeshFilter? _chromaFilter;

    private static readonly int ChromaAmountId = Shader.PropertyToID("_StitchAmount");
    private static readonly int ChromaDarkenId = Shader.PropertyToID("_StitchDarken");
    private static readonly int ChromaSrcId = Shader.PropertyToID("_StitchSrc");
    private static readonly int ChromaDstId = Shader.PropertyToID("_StitchDst");
    private static readonly int ChromaGainId = Shader.PropertyToID("_StitchGain");
    private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
    private static readonly int FlashAmountId = Shader.PropertyToID("_FlashAmount");
    private static int _preCullFrame = -1;

    private static tk2dSprite? _hueSprite;
    private static float? _hueApplied;

    /// <summary>
    /// Shared between the renderers and always refilled with GetPropertyBlock before it is read.
    /// </summary>
    private static readonly MaterialPropertyBlock _block = new();

    /// <summary>One lever: its range, the loaded whole-hero and per-tier rules, and a
    /// live preview value.</summary>
    private sealed class Lever
    {
        public readonly HeroLever Id;
        public readonly string Key;
        public readonly float Min;
        public readonly float Max;
        public float? Rule;
        public float? RootRule; // The root file's value alone.
        /// <summary>
        /// Indexed by cast count, 0 to 2.
        /// </summary>
        public readonly float?[] TierRule = new float?[3];
        public readonly float?[] TierRootRule = new float?[3];

        /// <summary>A live value that beats every rule while set.</summary>
        public float? Preview;

        public Lever(HeroLever id, string key, float min, float max)
        {
            Id = id;
            Key = key;
            Min = min;
            Max = max;
        }

        /// <summary>
        /// For example "saturation@casts2"; null gives the plain key.
        /// </summary>
        public string KeyFor(int? tier) => tier == null ? Key : $"{Key}@casts{tier.Value}";
    }

    private static readonly Lever Sat = new(HeroLever.Saturation, "saturation", -1f, 2f);

    private static readonly int SatPropId = Shader.PropertyToID("_HeroDesaturation");

    private static readonly Lever HueLever = new(HeroLever.Hue, "hue", -1f, 1f);
    private static readonly int HuePropId = Shader.PropertyToID("_HueShift");

    private static readonly Lever Bright = new(HeroLever.Brightness, "brightness", 0f, 2f);

    private static HeroColourHandler.Lever Of(HeroLever l) =>
        l == HeroLever.Hue ? HueLever : l == HeroLever.Saturation ? Sat : Bright;

    public static string RootFile => Path.Combine(Plugin.BasePath, "Recolor", "_hero.txt");

    public static float Min(HeroLever l) => Of(l).Min;

    public static float Max(HeroLever l) => Of(l).Max;

    /// <summary>The root file's rule for a lever — the whole-hero rule, or the
    /// <c>@casts N</c> rule when <paramref name="tier"/> names one. Null = absent.</summary>
    public static float? RootRule(HeroLever l, int? tier = null)
    {
        EnsureLoaded();
        Lever v = Of(l);
        // A tier must be 0 to 2 to index the array.
        return tier == null ? v.RootRule : v.TierRootRule[tier.Value];
    }

    /// <summary>The value the game itself gives a lever when no rule applies.</summary>
    public static float GameValue(HeroLever l)
    {
        if (l == HeroLever.Hue) return 0f;
        if (l == HeroLever.Brightness) return 1f;
        float v = Shader.GetGlobalFloat(SatPropId);
        // The global float holds desaturation, the negation of the saturation lever, so a global
        // 0.3 reads as -0.3; zero is returned as plain 0 rather than -0.
        return v == 0f ? 0f : -v;
    }

    /// <summary>The value currently in force — a preview beats every rule, a tier rule
    /// beats the whole-hero rule, and that falls back to <see cref="GameValue"/>.</summary>
    public static float Effective(HeroLever l, int? tier = null)
    {
        EnsureLoaded();
        Lever v = Of(l);
        if (v.Preview != null) return v.Preview.Value;
        return tier == null ? BaseValue(v) : TierValue(v, tier.Value) ?? BaseValue(v);
    }

    private static float BaseValue(Lever v) => v.Rule ?? GameValue(v.Id);

    /// <summary>Sets a live preview value for a lever, clamped to its range.</summary>
    public static void SetPreview(HeroLever l, float value)
    {
        Lever v = Of(l);
        v.Preview = Mathf.Clamp(value, v.Min, v.Max);
    }

    /// <summary>Clears every lever's preview, handing them back to their rules.</summary>
    public static void ClearPreview()
    {
        Sat.Preview = null;
        HueLever.Preview = null;
        Bright.Preview = null;
    }

    public static float? PreviewOf(HeroLever l) => Of(l).Preview;

    public static void ClearPreview(HeroLever l) => Of(l).Preview = null;

    public static void Reload() => _loaded = false;

    /// <summary>Per frame: resolves the hero and applies saturation, hue and brightness.</summary>
    public static void Tick()
    {
        EnsureLoaded();
        ResolveHero();
        TickSaturation();
        TickHue();
        TickBrightness();
    }

    private static void ResolveHero()
    {
        HeroController hero = HeroController.UnsafeInstance;
        if (hero == null)
        {
            _hero = null;
            _heroSprite = null;
            _heroRenderer = null;
            return;
        }
        // Components are fetched again only when the hero instance changes.
        if (ReferenceEquals(hero, _hero))
            return;
        _hero = hero;
        _heroSprite = hero.GetComponent<tk2dSprite>();
        _heroRenderer = _heroSprite != null ? _heroSprite.GetComponent<Renderer>() : null;
    }

    private static void TickSaturation()
    {
        Renderer? rend = _heroRenderer;
        if (rend == null)
        {
            _satRenderer = null;
            return;
        }
        // Order: preview, then tier rule, then whole-hero rule.
        float? pct = Sat.Preview ?? TierWant(Sat) ?? Sat.Rule;
        float val;
        if (pct != null)
            val = -pct.Value;
        else if (ReferenceEquals(rend, _satRenderer))
            val = Shader.GetGlobalFloat(SatPropId);
        else
            return; // No rule, and nothing to undo.
        rend.GetPropertyBlock(_block);
        // The block is written only when the value differs.
        if (!_block.HasFloat(SatPropId) || _block.GetFloat(SatPropId) != val)
        {
            _block.SetFloat(SatPropId, val);
            rend.SetPropertyBlock(_block);
        }
        _satRenderer = rend;
    }

    /// <summary>Whether the overlay shader is available for the brightness lever.</summary>
    public static bool BrightnessAvailable => Stitchwork.Util.TexUtil.ChromaLightShader != null;

    private static void TickBrightness()
    {
        Renderer? rend = _heroRenderer;
        // A hero whose renderer changed drops the overlay.
        if (!ReferenceEquals(rend, _chromaHero))
            DetachChroma();
        if (rend == null)
            return;

        float? pct = Bright.Preview ?? TierWant(Bright) ?? Bright.Rule;
        // A value of about 1 changes nothing, so the overlay is dropped instead of drawn at zero.
        if (pct == null || Mathf.Approximately(pct.Value, 1f)
                        || Stitchwork.Util.TexUtil.ChromaLightShader == null)
        {
            DetachChroma();
            return;
        }

        if (_chromaMat == null)
        {
            _chromaMat = new Material(Stitchwork.Util.TexUtil.ChromaLightShader)
            {
                name = "Stitchwork ChromaLight",
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            // Subscribed only when the material is first created, so the handler is added once per
            // material.
            Camera.onPreCull += OnPreCull;
        }

        // Below 1 darkens, above 1 brightens; the amount is the distance from 1.
        bool darken = pct.Value < 1f;
        // 0.7 gives a darkening amount of 0.3; 1.4 gives a brightening amount of 0.4.
        _chromaAmount = darken ? 1f - pct.Value : pct.Value - 1f;
        _chromaMat.SetFloat(ChromaDarkenId, darken ? 1f : 0f);
        _chromaMat.SetFloat(ChromaGainId, ChromaGain);
        // Darken: src×DstColor + dst×Zero multiplies the destination down. Brighten:
        // src×(1−DstColor) + dst×One adds on top, easing off where the destination is already
        // light.
        _chromaMat.SetFloat(ChromaSrcId, darken ? (float)UnityEngine.Rendering.BlendMode.DstColor : (float)UnityEngine.Rendering.BlendMode.OneMinusDstColor);
        _chromaMat.SetFloat(ChromaDstId, darken ? (float)UnityEngine.Rendering.BlendMode.Zero : (float)UnityEngine.Rendering.BlendMode.One);

        if (_chromaGo == null)
            AttachChroma(rend);
        SyncChroma();
    }

    private static void AttachChroma(Renderer rend)
    {
        // The overlay renders the hero's own mesh, so the hero needs a MeshFilter.
        MeshFilter? filter = rend.GetComponent<MeshFilter>();
        // Without a MeshFilter nothing is attached and _chromaHero stays null, so every later tick
        // detaches and tries again.
        if (filter == null)
            return;
        _chromaHero = rend;
        _chromaHeroFilter = filter;

        _chromaGo = new GameObject("Stitchwork ChromaLight");
        // The same layer keeps the overlay visible to the cameras that draw the hero; parenting
        // without keeping world position lines the mesh up with the hero.
        _chromaGo.layer = rend.gameObject.layer;
        _chromaGo.transform.SetParent(rend.transform, false);
        _chromaFilter = _chromaGo.AddComponent<MeshFilter>();
        _chromaRend = _chromaGo.AddComponent<MeshRenderer>();
        _chromaRend.sharedMaterial = _chromaMat!;
        _chromaRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _chromaRend.receiveShadows = false;
    }

    private static void OnPreCull(Camera cam)
    {
        // Pre-cull fires once per camera; the frame check syncs only once per frame, so changes
        // made after Tick still reach the overlay before it draws.
        if (_chromaGo == null || Time.frameCount == _preCullFrame)
            return;
        _preCullFrame = Time.frameCount;
        SyncChroma();
    }

    /// <summary>
    /// Copies the hero's texture, render queue, mesh, sorting and visibility onto the
    /// overlay, and scales the overlay's amount down by the hero's current flash.
    /// </summary>
    private static void SyncChroma()
    {
        if (_chromaHero == null || _chromaHeroFilter == null || _chromaRend == null || _chromaFilter == null)
            return;
        Material? mat = _chromaHero.sharedMaterial;
        // A hero material without _MainTex leaves the overlay as it was.
        if (mat == null || !mat.HasProperty(MainTexId))
            return;

        // Puts the blend material back if something replaced it.
        if (!ReferenceEquals(_chromaRend.sharedMaterial, _chromaMat))
            _chromaRend.sharedMaterial = _chromaMat!;
        Texture tex = mat.mainTexture;
        if (!ReferenceEquals(_chromaMat!.mainTexture, tex))
            _chromaMat.mainTexture = tex;
        if (_chromaMat.renderQueue != mat.renderQueue)
            _chromaMat.renderQueue = mat.renderQueue;

        Mesh mesh = _chromaHeroFilter.sharedMesh;
        if (!ReferenceEquals(_chromaFilter.sharedMesh, mesh))
            _chromaFilter.sharedMesh = mesh;

        int layer = _chromaHero.sortingLayerID;
        // One order above the hero, so the overlay draws right after it.
        int order = _chromaHero.sortingOrder + 1;
        if (_chromaRend.sortingLayerID != layer)
            _chromaRend.sortingLayerID = layer;
        if (_chromaRend.sortingOrder != order)
            _chromaRend.sortingOrder = order;

        // The overlay shows only while the hero's renderer is enabled.
        bool active = _chromaHero.enabled;
        if (_chromaRend.enabled != active)
            _chromaRend.enabled = active;

        _chromaHero.GetPropertyBlock(_block);
        float flashAmt = _block.HasFloat(FlashAmountId) ? Mathf.Clamp01(_block.GetFloat(FlashAmountId)) : 0f;
        // The overlay fades as the hero flashes: amount 0.4 with flash 0.5 draws 0.2, and a full
        // flash draws nothing.
        _chromaMat!.SetFloat(ChromaAmountId, _chromaAmount * (1f - flashAmt));
    }

    private static void DetachChroma()
    {
        if (_chromaGo != null)
            UnityEngine.Object.Destroy(_chromaGo);
        _chromaGo = null;
        _chromaRend = null;
        _chromaFilter = null;
        _chromaHero = null;
        _chromaHeroFilter = null;
    }

    private static void TickHue()
    {
        tk2dSprite? sprite = _heroSprite;
        if (sprite == null)
        {
            _hueApplied = null;
            _hueSprite = null;
            return;
        }

        float? deg = HueLever.Preview ?? TierWant(HueLever) ?? HueLever.Rule;
        if (deg == null)
        {
            // Only undone on the sprite this handler changed; a sprite it never touched is left
            // alone.
            if (_hueApplied != null && ReferenceEquals(sprite, _hueSprite))
            {
                sprite.DisableKeyword(HueKeyword);
                sprite.SetFloat(HuePropId, 0f);
            }
            _hueApplied = null;
            _hueSprite = null;
            return;
        }
        // Skipped when nothing changed, but reapplied if the keyword was cleared from the sprite.
        if (ReferenceEquals(sprite, _hueSprite) && _hueApplied == deg && sprite.HasKeyword(HueKeyword))
            return;
        sprite.EnableKeyword(HueKeyword);
        sprite.SetFloat(HuePropId, deg.Value);
        _hueSprite = sprite;
        _hueApplied = deg;
    }

    /// <summary>The tier rule for the casts the hero can currently afford, when tiers are on.</summary>
    private static float? TierWant(Lever v) => _tiers == true ? CastsReady() is { } r ? TierValue(v, r) : null : null;

    /// <summary>Whether the per-cast tier rules are switched on.</summary>
    public static bool TiersOn
    {
        get
        {
            EnsureLoaded();
            return _tiers == true;
        }
    }

    /// <summary>How many silk skill casts the hero's silk can pay for, capped at 2.
    /// Null when there is no hero, in the first game, or when no cost is known.</summary>
    public static int? CastsReady()
    {
        if (_hero == null || GameBridge.IsHK1)
            return null;
        return SilksongCastsReady();
    }

    /// <summary>
    /// Kept out of line so the PlayerData silk members are only resolved when this runs, which
    /// CastsReady skips in the first game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int? SilksongCastsReady()
    {
        if (!PlayerData.HasInstance)
            return null;
        PlayerData data = PlayerData.instance;
        int cost = data.SilkSkillCost;
        // A zero or negative cost gives no tier and avoids dividing by zero.
        if (cost <= 0)
            return null;
        // Integer division: silk 7 at cost 3 gives 2; silk 10 gives 3, capped to 2.
        return Mathf.Min(data.silk / cost, 2);
    }

    /// <summary>A lever's tier rule, falling back to the built-in tier defaults.</summary>
    private static float? TierValue(Lever v, int tier)
    {
        // A written tier rule beats the built-in defaults below.
        if (v.TierRule[tier] != null)
            return v.TierRule[tier];
        if (ReferenceEquals(v, Sat))
            return tier switch { 2 => Mathf.Min(BaseValue(v) + TierHighSaturationBoost, v.Max), 0 => TierLowSaturation, _ => null };
        // Hue: only the highest tier shifts the base value further.
        if (ReferenceEquals(v, HueLever) && tier == 2)
            return Mathf.Clamp(BaseValue(v) + TierHighHue, v.Min, v.Max);
        return null;
    }

    private const float TierLowSaturation = 0.1f;
    private const float TierHighSaturationBoost = 0.2f;
    private const float TierHighHue = 0.05f;
    private static bool? _tiers;

    /// <summary>Writes a root-file key, preserving every other line. <paramref name="tier"/>
    /// null is the whole-hero rule; otherwise its <c>@casts N</c> form.</summary>
    public static void WriteRule(HeroLever l, int? tier, float value)
    {
        Lever v = Of(l);
        string key = v.KeyFor(tier);
        value = Mathf.Clamp(value, v.Min, v.Max);
        List<string> lines = File.Exists(RootFile)
            ? new List<string>(File.ReadAllLines(RootFile.LongSafe()))
            : new List<string>();
        // Invariant format keeps a dot decimal and up to three places: 0.12345 is written as
        // "0.123".
        string line = key + ": " + value.ToString("0.###", CultureInfo.InvariantCulture);
        // Only lines whose value parses count as this key. A line with the key but an unreadable
        // value is left, and the new line is appended; ReadFile takes the first parseable line.
        int idx = lines.FindIndex(l => TryParseLine(l, v, key, out _));
        if (idx >= 0)
            lines[idx] = line;
        else
            lines.Add(line);
        IOUtil.EnsureDirectoryExists(Path.GetDirectoryName(RootFile));
        File.WriteAllLines(RootFile.LongSafe(), lines);
        v.Preview = null; // Once written, the file is the source again.
        // Rules are read again on the next access.
        _loaded = false;
    }

    /// <summary>Removes one key's lines from the root file.</summary>
    public static void RemoveRule(HeroLever l, int? tier)
    {
        if (!File.Exists(RootFile))
            return;
        Lever v = Of(l);
        string key = v.KeyFor(tier);
        List<string> lines = new(File.ReadAllLines(RootFile.LongSafe()));
        // Every line for the key is removed, duplicates included; nothing is written when none
        // matched.
        if (lines.RemoveAll(l => TryParseLine(l, v, key, out _)) == 0)
            return;
        File.WriteAllLines(RootFile.LongSafe(), lines);
        v.Preview = null;
        _loaded = false;
    }

    /// <summary>Writes the tier switch into the root file, preserving every other line.</summary>
    public static void SetTiers(bool on)
    {
        List<string> lines = File.Exists(RootFile)
            ? new List<string>(File.ReadAllLines(RootFile.LongSafe()))
            : new List<string>();
        string line = "tiers: " + (on ? "on" : "off");
        // Only a line with a recognised tiers value counts and is replaced.
        int idx = lines.FindIndex(line => ParseTiers(line) != null);
        if (idx >= 0)
            lines[idx] = line;
        else
            lines.Add(line);
        IOUtil.EnsureDirectoryExists(Path.GetDirectoryName(RootFile));
        File.WriteAllLines(RootFile.LongSafe(), lines);
        _loaded = false;
    }

    private static void LoadTiers()
    {
        // No tiers line anywhere leaves null, which counts as off.
        _tiers = null;
        // The first pack with a tiers line wins among packs.
        foreach (string pack in PackManager.ActivePackPaths)
            if (ReadTiers(Path.Combine(RecolourHandler.PackFolder(pack), "_hero.txt")) is { } pt)
            { _tiers = pt; break; }
        // The root file overrides the packs.
        if (ReadTiers(RootFile) is { } root)
            _tiers = root;
        if (_tiers == true)
            Plugin.Logger.LogInfo("[HeroColour] silk tiers on.");
    }

    private static bool? ReadTiers(string file)
    {
        if (!File.Exists(file))
            return null;
        foreach (string raw in File.ReadAllLines(file.LongSafe()))
            if (ParseTiers(raw) is { } on)
                return on;
        return null;
    }

    private static bool? ParseTiers(string raw)
    {
        string line = raw.Trim();
        int colon = line.IndexOf(':');
        if (colon <= 0 || !string.Equals(line[..colon].Trim(), "tiers", StringComparison.OrdinalIgnoreCase))
            return null;
        string value = line[(colon + 1)..].Trim().ToLowerInvariant();
        if (value == "on" || value == "1" || value == "true")
            return true;
        if (value == "off" || value == "0" || value == "false")
            return false;
        return null;
    }

    private static void EnsureLoaded()
    {
        if (_loaded)
            return;
        _loaded = true;

        // Old clashes are cleared so a reload does not record them twice.
        ConflictTracker.ClearTypes("recolour-hero");
        Load(Sat);
        Load(HueLever);
        Load(Bright);
        LoadTiers();
    }

    private static void Load(Lever v)
    {
        (v.Rule, v.RootRule) = LoadKey(v, null);
        // Tiers 0 to 2 match the cast count, which CastsReady caps at 2.
        for (int t = 0; t < 3; t++)
            (v.TierRule[t], v.TierRootRule[t]) = LoadKey(v, t);

        if (v.Rule != null)
            Plugin.Logger.LogInfo($"[HeroColour] {v.Key} {v.Rule.Value:0.###} in every scene.");
    }

    /// <summary>One rule key across every enabled pack and the root file. The first pack
    /// with the key wins among packs, the root file overrides them, and every clash is
    /// recorded with the conflict tracker. Returns the winning value and the root file's.</summary>
    private static (float?, float?) LoadKey(Lever v, int? tier)
    {
        string key = v.KeyFor(tier);
        float? value = null;
        string? winningPack = null;
        foreach (string pack in PackManager.ActivePackPaths)
        {
            string file = Path.Combine(RecolourHandler.PackFolder(pack), "_hero.txt");
            if (ReadFile(file, v, key) is not { } current)
                continue;
            if (value == null)
            {
                value = current;
                winningPack = pack;
            }
            else
                ConflictTracker.Record("recolour-hero", $"_hero/{key}", winningPack!, pack);
        }

        float? rootValue = ReadFile(RootFile, v, key);

        if (rootValue is { } rv)
        {
            if (value != null)
                ConflictTracker.Record("recolour-hero", $"_hero/{key}", null, winningPack!);
            value = rv;
        }

        // The root value is also returned alone, so callers can tell what the root file sets
        // itself.
        return (value, rootValue);
    }

    /// <summary>The first parseable value for a key in a file. Unparseable values are absent.</summary>
    private static float? ReadFile(string file, Lever v, string key)
    {
        if (!File.Exists(file))
            return null;
        foreach (string raw in File.ReadAllLines(file.LongSafe()))
            if (TryParseLine(raw, v, key, out float result))
                return result;
        return null;
    }

    /// <summary>Parses a "key: value" line for the given key, clamping to the lever's range.</summary>
    private static bool TryParseLine(string raw, Lever v, string key, out float value)
    {
        value = 0f;
        string line = raw.Trim();
        int colon = line.IndexOf(':');
        // A colon at the very start means there is no key.
        if (colon <= 0)
            return false;
        if (!string.Equals(line[..colon].Trim(), key, StringComparison.OrdinalIgnoreCase))
            return false;
        // A comma is read as a decimal point, so "0,5" parses as 0.5. NaN is rejected because
        // Clamp would pass it through.
        if (!float.TryParse(line[(colon + 1)..].Trim().Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out value) || float.IsNaN(value))
            return false;
        value = Mathf.Clamp(value, v.Min, v.Max);
        return true;
    }
}
