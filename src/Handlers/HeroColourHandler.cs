/*
 * Recolours the hero every frame from three levers, each resolved in one order: live preview, else
 * the tier or rule value with disco added, else the game's own value. EnsureLoaded lazily reads
 * the rule keys, the tiers switch and the disco BPM from each active pack's _hero.txt, where the
 * first pack wins, and then from the root file, which overrides them. Reload, SetTiers, WriteRule
 * and RemoveRule only clear the loaded flag, so the next Tick or reader re-reads. Tick resolves
 * the current HeroController and updates the beat clock, then writes saturation through a shared
 * MaterialPropertyBlock, hue through a sprite keyword and float, and brightness through a child
 * overlay mesh kept in step with the hero both in Tick and in a camera pre-cull callback. Static
 * caches remember the hero and what was last applied, so saturation and hue write only when their
 * value or target changes.
 */
using System.Globalization;
using System.IO;
using Stitchwork.GUI.Kit;
using Stitchwork.Packs;
using Stitchwork.Util;
using UnityEngine;

namespace Stitchwork.Handlers
{
    /// <summary>
    /// Hero recolour levers: saturation, hue and brightness. Each lever keeps a rule (from the active packs' and the
    /// root folder's <c>_hero.txt</c>), the root file's own rule, one rule per casts tier, and a live preview; every
    /// reader goes through Effective().
    /// <para>Saturation writes <c>_HeroDesaturation</c> through a MaterialPropertyBlock on the hero renderer. Hue
    /// enables <c>CAN_HUESHIFT</c> and sets <c>_HueShift</c> on the hero sprite. Brightness draws a child mesh with the
    /// chroma light shader over the hero: below 1 it darkens, above 1 it whitens, and it fades out while the hero
    /// flashes.</para>
    /// <para>Rule keys are <c>saturation</c>, <c>hue</c> and <c>brightness</c>; with tiers on, <c>key@casts0-2</c>
    /// apply per silk-cast count.</para>
    /// </summary>
    internal static class HeroColourHandler
    {
        private const string HueKeyword = "CAN_HUESHIFT";
        /// <summary>
        /// While false, EnsureLoaded re-reads every rule file on its next call; the writers and
        /// Reload only clear it and do no loading themselves.
        /// </summary>
        private static bool _loaded;
        /// <summary>
        /// Compared by reference in ResolveHero to decide when the sprite and renderer caches must
        /// be fetched again; a null hero also turns disco off and makes CastsReady return null.
        /// </summary>
        private static HeroController? _hero;

        // cached hero sprite and renderer, shared by every lever
        private static tk2dSprite? _heroSprite;
        private static Renderer? _heroRenderer;

        // the renderer saturation was last written to
        private static Renderer? _satRenderer;
        private const float ChromaGain = 4f;
        /// <summary>
        /// Derived as the distance from 1: a want of 0.6 gives 0.4 and a want of 1.5 gives 0.5.
        /// SyncChroma scales it down by the hero's flash amount before sending it.
        /// </summary>
        private static float _chromaAmount; // strength of the brightness pass
        /// <summary>
        /// Created on first need and kept through DetachChroma; its creation is also where
        /// OnPreCull gets subscribed, so that subscription happens once.
        /// </summary>
        private static Material? _chromaMat;
        /// <summary>
        /// The hero renderer the overlay belongs to; TickBrightness detaches as soon as this
        /// differs from the current hero renderer.
        /// </summary>
        private static Renderer? _chromaHero;
        private static MeshFilter? _chromaHeroFilter;
        /// <summary>
        /// The overlay child object; null means detached, which makes TickBrightness try to attach
        /// and OnPreCull skip its work.
        /// </summary>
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
        /// <summary>
        /// Used when a disco line reads "on" or "true" instead of a number.
        /// </summary>
        private const float DiscoDefaultBpm = 165f;
        /// <summary>
        /// Multiplied by the beat count and reduced to its fraction: on beat 3 the offset is
        /// 1.14589803375 mod 1 = 0.14589803375 of the hue wheel.
        /// </summary>
        private const double DiscoHueStep = 0.38196601125;
        private const float DiscoSaturation = 0.25f;
        /// <summary>
        /// Scaled by the decaying kick: on the beat brightness rises by 0.25, half a beat later by
        /// 0.25 × e^-2.5 ≈ 0.02.
        /// </summary>
        private const float DiscoKick = 0.25f;
        /// <summary>
        /// Null means disco is off; LoadDisco stores only positive values here.
        /// </summary>
        private static float? _discoBpm;

        /// <summary>
        /// Any enum value other than Hue and Saturation, including undefined ones, maps to the
        /// brightness lever.
        /// </summary>
        private static Lever Of(HeroLever l) =>
            l switch
            {
                HeroLever.Hue => HueLever,
                HeroLever.Saturation => Sat,
                _ => Bright,
            };

        /// <summary>The user's root rule file.</summary>
        public static string RootFile => Path.Combine(Plugin.BasePath, "Recolor", "_hero.txt");

        /// <summary>The lever's clamp range.</summary>
        public static float Min(HeroLever l) => Of(l).Min;

        public static float Max(HeroLever l) => Of(l).Max;

        /// <summary>
        /// Returns only what the root file itself sets for the key or tier key, ignoring packs;
        /// tier has to be 0, 1 or 2 because it indexes a three-slot array.
        /// </summary>
        public static System.Nullable<float> RootRule(HeroLever l, System.Nullable<int> tier = null)
        {
            EnsureLoaded();
            Lever v = Of(l);
            return tier is null ? v.RootRule : v.TierRootRule[tier.Value];
        }

        /// <summary>
        /// The game's own value of a lever: hue 0, brightness 1, saturation the negated global desaturation.
        /// </summary>
        public static float GameValue(HeroLever l) =>
            l switch
            {
                HeroLever.Hue => 0f,
                HeroLever.Brightness => 1f,
                _ => Shader.GetGlobalFloat(SatPropId) is var global && global != 0f ? -global : 0f,
            };

        /// <summary>
        /// Rule already holds the root value when there is one, so the game value is used only when
        /// no pack and no root file sets the key.
        /// </summary>
        private static float BaseValue(Lever v) => v.Rule ?? GameValue(v.Id);

        /// <summary>What the hero currently carries for a lever: the preview, else the tier's value when
        /// <paramref name="tier"/> is set and has one, else the rule, else the game value.
        /// </summary>
        public static float Effective(HeroLever l, System.Nullable<int> tier = null)
        {
            EnsureLoaded();
            Lever v = Of(l);
            // A preview wins over everything, including tiers and files.
            if (v.Preview is float p)
            {
                return p;
            }
            // With a tier given, an explicit tiered rule or the built-in saturation and hue
            // fallbacks win over the base value. Disco is not added here, so while disco runs this
            // can differ from what Tick pushes.
            if (tier is not null && TierValue(v, tier.Value) is float t)
            {
                return t;
            }
            return BaseValue(v);
        }

        /// <summary>
        /// Clamped to the lever's range, so SetPreview(Hue, 1.4) stores 1. The preview survives
        /// Reload and stays until it is cleared or until WriteRule or RemoveRule touches the same
        /// lever.
        /// </summary>
        public static void SetPreview(HeroLever l, float value)
        {
            Lever v = Of(l);
            v.Preview = Mathf.Clamp(value, v.Min, v.Max);
        }

        /// <summary>Drop every preview so the hero goes back to its rule file.</summary>
        public static void ClearPreview()
        {
            Sat.Preview = null;
            HueLever.Preview = null;
            Bright.Preview = null;
        }

        public static System.Nullable<float> PreviewOf(HeroLever l) => Of(l).Preview;

        /// <summary>Drop one lever's preview; the others keep theirs.</summary>
        public static void ClearPreview(HeroLever l) => Of(l).Preview = null;

        /// <summary>Re-read the rule files on the next use.</summary>
        public static void Reload() => _loaded = false;

        /// <summary>
        /// Push the current lever values onto the current hero.
        /// </summary>
        public static void Tick()
        {
            // Loading comes first so the levers hold current rules; ResolveHero refreshes the
            // caches the lever steps read, and TickDisco has to run before them because DiscoWant
            // reads the beat state it sets.
            EnsureLoaded();
            ResolveHero();
            TickDisco();
            TickSaturation();
            TickHue();
            TickBrightness();
        }

        private static void ResolveHero()
        {
            HeroController? controller = HeroController.UnsafeInstance;
            // With no controller every cache is dropped, so each lever step sees no hero and
            // resets its own tracking.
            if (controller == null)
            {
                _hero = null;
                _heroSprite = null;
                _heroRenderer = null;
                return;
            }
            // Components are fetched again only when the controller object changes, so a new hero
            // gets fresh sprite and renderer references.
            if (!ReferenceEquals(controller, _hero))
            {
                _hero = controller;
                _heroSprite = controller.GetComponent<tk2dSprite>();
                // The renderer comes from the sprite's object and stays null when the controller
                // has no tk2dSprite, which disables saturation and brightness for that hero.
                _heroRenderer = _heroSprite != null ? _heroSprite.GetComponent<Renderer>() : null;
            }
        }

        // ---- saturation ---------------------------------------------------------------------------------

        private static void TickSaturation()
        {
            Renderer? hero = _heroRenderer;
            if (hero == null)
            {
                _satRenderer = null;
                return;
            }

            float desat;
            // Saturation is written negated, as desaturation: a want of 0.5 writes -0.5 and a want
            // of -1 writes 1.
            if (
                (Sat.Preview
                ?? DiscoWant(
                    Sat,
                    TierWant(Sat) ?? Sat.Rule
                )) is float want
            )
            {
                desat = -want;
            }
            else if (ReferenceEquals(hero, _satRenderer))
            {
                // No value now, but this renderer was overridden before, so the global
                // desaturation is written back and the hero matches the game again.
                desat = Shader.GetGlobalFloat(SatPropId);
            }
            else
            {
                // A renderer this code never wrote to is left with whatever block it already has.
                return;
            }

            // Filling _block from the renderer first keeps its other overrides when the block is
            // written back; the write is skipped when the value already matches.
            hero.GetPropertyBlock(_block);
            if (!_block.HasFloat(SatPropId) || _block.GetFloat(SatPropId) != desat)
            {
                _block.SetFloat(SatPropId, desat);
                hero.SetPropertyBlock(_block);
            }
            // Marks the renderer as carrying an override, so a later missing value resets this one
            // only.
            _satRenderer = hero;
        }

        // ---- brightness ---------------------------------------------------------------------------------

        /// <summary>Whether the brightness pass has a shader on this build.</summary>
        public static bool BrightnessAvailable => TexUtil.ChromaLightShader != null;

        private static void TickBrightness()
        {
            Renderer? hero = _heroRenderer;
            // A hero change or loss tears down the overlay on the old renderer before anything
            // else.
            if (!ReferenceEquals(hero, _chromaHero))
            {
                DetachChroma();
            }

            if (hero == null)
            {
                return;
            }

            // The overlay exists only for a value away from 1 and only when the shader is present;
            // if any check fails, the overlay is removed.
            if (
                (Bright.Preview
                ?? DiscoWant(
                    Bright,
                    TierWant(Bright) ?? Bright.Rule
                )) is not float want
                || Mathf.Approximately(want, 1f)
                || TexUtil.ChromaLightShader == null
            )
            {
                DetachChroma();
                return;
            }

            // DontUnloadUnusedAsset keeps Unity's unused-asset sweep from unloading the material
            // while it has no renderer.
            if (_chromaMat == null)
            {
                _chromaMat = new Material(TexUtil.ChromaLightShader)
                {
                    name = "Stitchwork ChromaLight",
                };
                _chromaMat.hideFlags = HideFlags.DontUnloadUnusedAsset;
                Camera.onPreCull += OnPreCull;
            }

            // Example: a want of 0.7 darkens with amount 0.3 and the BlendMode pair DstColor and
            // Zero; a want of 1.4 whitens with amount 0.4 and the pair OneMinusDstColor and One.
            bool darken = want < 1f;
            _chromaAmount = darken ? 1f - want : want - 1f;
            _chromaMat.SetFloat(ChromaDarkenId, darken ? 1f : 0f);
            _chromaMat.SetFloat(ChromaGainId, ChromaGain);
            _chromaMat.SetFloat(
                ChromaSrcId,
                (float)(darken ? UnityEngine.Rendering.BlendMode.DstColor : UnityEngine.Rendering.BlendMode.OneMinusDstColor)
            );
            _chromaMat.SetFloat(
                ChromaDstId,
                (float)(darken ? UnityEngine.Rendering.BlendMode.Zero : UnityEngine.Rendering.BlendMode.One)
            );

            // Attaches only when no overlay exists. If AttachChroma finds no MeshFilter, _chromaGo
            // stays null, SyncChroma returns early, and the next tick tries again.
            if (_chromaGo == null)
            {
                AttachChroma(hero);
            }

            SyncChroma();
        }

        /// <summary>
        /// The overlay reuses the hero's own mesh, so a hero without a MeshFilter gets none. The
        /// child takes the hero's layer, so the same cameras see it, and is parented with local
        /// coordinates kept, so it sits on the hero and moves with it.
        /// </summary>
        private static void AttachChroma(Renderer rend)
        {
            var filter = rend.GetComponent<MeshFilter>();
            if (filter == null)
            {
                return;
            }
            _chromaHero = rend;
            _chromaHeroFilter = filter;

            _chromaGo = new GameObject("Stitchwork ChromaLight");
            _chromaGo.layer = rend.gameObject.layer;
            _chromaGo.transform.SetParent(rend.transform, false);
            _chromaFilter = _chromaGo.AddComponent<MeshFilter>();
            _chromaRend = _chromaGo.AddComponent<MeshRenderer>();
            _chromaRend.sharedMaterial = _chromaMat!;
            _chromaRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _chromaRend.receiveShadows = false;
            Plugin.Logger.LogInfo(
                $"[HeroColour] brightness pass attached to '{rend.name}' (amount {_chromaAmount:0.###})."
            );
        }

        /// <summary>
        /// Unity raises onPreCull once per camera, so the frame counter limits the resync to the
        /// first camera of each frame; this picks up sprite and mesh changes made after Tick in
        /// that frame.
        /// </summary>
        private static void OnPreCull(Camera cam)
        {
            if (_chromaGo == null || Time.frameCount == _preCullFrame)
            {
                return;
            }
            _preCullFrame = Time.frameCount;
            SyncChroma();
        }

        /// <summary>
        /// Starts at -1 so the first frame's count always differs.
        /// </summary>
        private static int _preCullFrame = -1;

        /// <summary>
        /// Copies what the hero draws with onto the overlay: texture, render queue, mesh, sorting
        /// layer and order, and enabled state, each written only when it differs.
        /// </summary>
        private static void SyncChroma()
        {
            if (
                _chromaHero == null
                || _chromaHeroFilter == null
                || _chromaRend == null
                || _chromaFilter == null
            )
            {
                return;
            }
            Material? src = _chromaHero.sharedMaterial;
            // Without _MainTex on the hero material there is no texture to match, so the overlay
            // keeps its last state for this pass.
            if (src == null || !src.HasProperty(MainTexId))
            {
                return;
            }
            // Puts the chroma material back if something else replaced it on the overlay renderer.
            if (!ReferenceEquals(_chromaRend.sharedMaterial, _chromaMat))
            {
                _chromaRend.sharedMaterial = _chromaMat;
            }
            Texture? tex = src.mainTexture;
            if (!ReferenceEquals(_chromaMat!.mainTexture, tex))
            {
                _chromaMat.mainTexture = tex;
            }
            if (_chromaMat.renderQueue != src.renderQueue)
            {
                _chromaMat.renderQueue = src.renderQueue;
            }
            Mesh? mesh = _chromaHeroFilter.sharedMesh;
            if (!ReferenceEquals(_chromaFilter.sharedMesh, mesh))
            {
                _chromaFilter.sharedMesh = mesh;
            }
            int layer = _chromaHero.sortingLayerID;
            // One above the hero within the same sorting layer: a hero at order 5 gets an overlay
            // at 6, so the overlay sorts after it.
            int order = _chromaHero.sortingOrder + 1;
            if (_chromaRend.sortingLayerID != layer)
            {
                _chromaRend.sortingLayerID = layer;
            }
            if (_chromaRend.sortingOrder != order)
            {
                _chromaRend.sortingOrder = order;
            }
            // Hiding the hero renderer hides the overlay too.
            bool visible = _chromaHero.enabled;
            if (_chromaRend.enabled != visible)
            {
                _chromaRend.enabled = visible;
            }

            // Flash is read from the hero's own property block and clamped to 0..1: flash 0.5
            // halves the amount and flash 1 zeroes it, so the tint fades while the hero flashes.
            _chromaHero.GetPropertyBlock(_block);
            float flash = _block.HasFloat(FlashAmountId)
                ? Mathf.Clamp01(_block.GetFloat(FlashAmountId))
                : 0f;
            _chromaMat.SetFloat(ChromaAmountId, _chromaAmount * (1f - flash));
        }

        /// <summary>
        /// Only the child object is destroyed; the material and the OnPreCull subscription stay for
        /// reuse. Clearing every reference lets TickBrightness attach again when brightness is next
        /// needed.
        /// </summary>
        private static void DetachChroma()
        {
            if (_chromaGo != null)
            {
                Object.Destroy(_chromaGo);
            }
            _chromaGo = null;
            _chromaRend = null;
            _chromaFilter = null;
            _chromaHero = null;
            _chromaHeroFilter = null;
        }

        // ---- hue ----------------------------------------------------------------------------------------

        private static tk2dSprite? _hueSprite;
        /// <summary>
        /// The value last written to _hueSprite; null means this code has not set the keyword on
        /// the current sprite.
        /// </summary>
        private static System.Nullable<float> _hueApplied;

        private static void TickHue()
        {
            tk2dSprite? sprite = _heroSprite;
            if (sprite == null)
            {
                _hueApplied = null;
                _hueSprite = null;
                return;
            }

            if (
                (HueLever.Preview
                ?? DiscoWant(
                    HueLever,
                    TierWant(HueLever) ?? HueLever.Rule
                )) is not float want
            )
            {
                // Without a value, only a sprite this code changed is reset, with the keyword off
                // and the shift at 0; any other sprite is left untouched.
                if (_hueApplied is not null && ReferenceEquals(sprite, _hueSprite))
                {
                    sprite.DisableKeyword(HueKeyword);
                    sprite.SetFloat(HuePropId, 0f);
                }
                _hueApplied = null;
                _hueSprite = null;
                return;
            }

            // Skips when the same sprite already carries this value and the keyword; the keyword
            // check rewrites both if something else turned the keyword off.
            if (ReferenceEquals(sprite, _hueSprite) && _hueApplied == want && sprite.HasKeyword(HueKeyword))
            {
                return;
            }
            sprite.EnableKeyword(HueKeyword);
            sprite.SetFloat(HuePropId, want);
            _hueSprite = sprite;
            _hueApplied = want;
        }

        // ---- disco --------------------------------------------------------------------------------------
        // While disco is on, saturation sits DiscoSaturation higher, hue steps DiscoHueStep round the wheel every
        // beat, and brightness kicks up on each beat and decays until the next. The beat runs on the real clock.
        // `disco: on` means 165 BPM; numbers below 30 are raised to 30 and numbers above 180 are halved until they fit.

        /// <summary>Set by TickDisco: on only with a BPM, a hero, and reduced motion off.</summary>
        private static bool _discoOn;

        /// <summary>Set by TickDisco: floor(beats) since startup.</summary>
        private static long _discoBeat;

        /// <summary>Set by TickDisco: e^(-5·beatFraction), exactly 1 on the beat.</summary>
        private static float _discoKick;

        /// <summary>
        /// Example: at 120 BPM and 10.25 s, beats = 20.5, so the beat is 20, the fraction is 0.5
        /// and the kick is e^-2.5 ≈ 0.082.
        /// </summary>
        private static void TickDisco()
        {
            // Reduced motion turns disco off, and every lever then falls back to its plain value.
            _discoOn = _discoBpm != null && _hero != null && !KitTween.ReducedMotion;
            if (!_discoOn)
            {
                return;
            }
            double beats = Time.realtimeSinceStartupAsDouble * _discoBpm!.Value / 60.0;
            _discoBeat = (long)System.Math.Floor(beats);
            _discoKick = Mathf.Exp(-5f * (float)(beats - _discoBeat));
        }

        /// <summary>This value with the dance added: saturation sits DiscoSaturation higher (up to its maximum),
        /// hue moves a step further round the wheel every beat, and brightness rises by the kick up to its maximum.</summary>
        private static System.Nullable<float> DiscoWant(Lever v, System.Nullable<float> want)
        {
            // With disco off the value passes through unchanged, null included.
            if (!_discoOn)
            {
                return want;
            }
            // With disco on, a lever without a value starts from the game value, so disco animates
            // the hero even when no file sets a rule.
            float w = want ?? GameValue(v.Id);
            if (ReferenceEquals(v, Sat))
            {
                // Example: 1.9 + 0.25 = 2.15, capped at 2.
                return Mathf.Min(w + DiscoSaturation, Sat.Max);
            }
            if (ReferenceEquals(v, HueLever))
            {
                // Example: on beat 3 with hue 0.9, 0.9 + 0.14589803375 = 1.0459, which Repeat
                // wraps to 0.0459. The result always lands in 0..1, never in the lever's negative
                // half.
                return Mathf.Repeat(w + (float)((_discoBeat * DiscoHueStep) % 1.0), 1f);
            }
            // Example: a brightness of 1 on the beat becomes 1.25 and decays back toward 1 before
            // the next beat.
            float kicked = Mathf.Min(w + DiscoKick * _discoKick, Bright.Max);
            // a reading of about 1.0 steps to 1.01 so the brightness pass stays attached through the beat
            return Mathf.Abs(kicked - 1f) < 0.01f ? 1.01f : kicked;
        }

        /// <summary>disco: from the first pack that sets it, overridden by the root file. Zero or less is off.</summary>
        private static void LoadDisco()
        {
            // The first pack with a readable disco line wins even when it says off; a root line
            // then replaces it. A null bpm fails the > 0 test just like zero, so both leave disco
            // off.
            float? bpm = null;
            foreach (string path in PackManager.ActivePackPaths)
            {
                if (ReadDisco(Path.Combine(RecolourHandler.PackFolder(path), "_hero.txt")) is float p)
                {
                    bpm = p;
                    break;
                }
            }
            if (ReadDisco(RootFile) is float hero)
            {
                bpm = hero;
            }
            _discoBpm = bpm > 0f ? bpm : null;
            if (_discoBpm != null)
            {
                Plugin.Logger.LogInfo($"[HeroColour] disco on at {_discoBpm.Value:0.#} BPM.");
            }
        }

        /// <summary>
        /// Only the first readable disco line in a file counts; lines whose value can't be parsed
        /// are skipped.
        /// </summary>
        private static float? ReadDisco(string file)
        {
            if (!File.Exists(file))
            {
                return null;
            }
            foreach (string raw in File.ReadAllLines(file.LongSafe()))
            {
                if (ParseDisco(raw) is float bpm)
                {
                    return bpm;
                }
            }
            return null;
        }

        /// <summary>
        /// Examples: "Disco : 120,5" gives 120.5, "disco: 12" gives 30, "disco: 400" halves twice
        /// to 100, "disco: 181" gives 90.5, and "disco: -5" gives 0.
        /// </summary>
        private static float? ParseDisco(string raw)
        {
            string line = raw.Trim();
            int colon = line.IndexOf(':');
            if (
                colon <= 0
                || !string.Equals(line.Substring(0, colon).Trim(), "disco", System.StringComparison.OrdinalIgnoreCase)
            )
            {
                return null;
            }
            string tail = line.Substring(colon + 1).Trim().ToLowerInvariant();
            if (tail is "on" or "true")
            {
                return DiscoDefaultBpm;
            }
            if (tail is "off" or "false")
            {
                return 0f;
            }
            // A comma becomes a decimal point, so "1,234" reads as 1.234 and not 1234.
            if (!float.TryParse(tail.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float bpm)
                || float.IsNaN(bpm))
            {
                return null;
            }
            if (bpm <= 0f)
            {
                return 0f;
            }
            bpm = Mathf.Max(bpm, 30f);
            while (bpm > 180f)
            {
                bpm *= 0.5f;
            }
            return bpm;
        }

        // ---- casts state + tiered rules -----------------------------------------------------------------
        // With `tiers: on`, each lever reads its `key@casts<n>` rule, n being the number of silk skills the current
        // silk can pay for (0-2). Without a tiered rule, saturation falls back to a low value at tier 0 and a boost at
        // tier 2, and hue to a small shift at tier 2.

        private const float TierLowSaturation = 0.1f;
        /// <summary>
        /// Added to the base saturation on tier 2, with the sum capped at the lever maximum.
        /// </summary>
        private const float TierHighSaturationBoost = 0.2f;
        private const float TierHighHue = 0.05f;
        /// <summary>
        /// Null when no file sets tiers, which counts as off.
        /// </summary>
        private static bool? _tiers;

        /// <summary>
        /// An explicit key@castsN rule wins. Otherwise saturation tier 0 is fixed at 0.1,
        /// saturation tier 2 is the base plus 0.2 capped at 2 (a base of 1.9 gives 2), hue tier 2
        /// is the base plus 0.05 clamped, and every other case returns null so the caller falls
        /// back to the rule.
        /// </summary>
        private static System.Nullable<float> TierValue(Lever v, int tier)
        {
            if (v.TierRule[tier] is float rule)
            {
                return rule;
            }
            if (ReferenceEquals(v, Sat))
            {
                return tier switch
                {
                    2 => Mathf.Min(BaseValue(Sat) + TierHighSaturationBoost, Sat.Max),
                    0 => TierLowSaturation,
                    _ => (float?)null,
                };
            }
            if (!ReferenceEquals(v, HueLever) || tier != 2)
            {
                return null;
            }
            return Mathf.Clamp(BaseValue(HueLever) + TierHighHue, HueLever.Min, HueLever.Max);
        }

        private static System.Nullable<float> TierWant(Lever v)
        {
            if (_tiers != true)
            {
                return null;
            }
            // The tier comes from the current silk, not from a caller, so it changes as silk is
            // gained or spent.
            return CastsReady() is int tier ? TierValue(v, tier) : null;
        }

        /// <summary>True while tiers are on.</summary>
        public static bool TiersOn
        {
            get
            {
                EnsureLoaded();
                return _tiers == true;
            }
        }

        /// <summary>Silk skills the current silk can pay for, capped at 2; null without a hero, on Hollow Knight,
        /// or when no silk skill cost is known.</summary>
        public static System.Nullable<int> CastsReady()
        {
            // The PlayerData access sits in a separate non-inlined method, so the JIT resolves
            // those members only when this branch runs.
            if (_hero == null || GameBridge.IsHK1)
            {
                return null;
            }
            return SilksongCastsReady();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static System.Nullable<int> SilksongCastsReady()
        {
            if (!PlayerData.HasInstance)
            {
                return null;
            }
            PlayerData playerData = PlayerData.instance;
            int spoolCost = playerData.SilkSkillCost;
            // Examples: silk 7 at cost 3 gives 2, silk 5 at cost 9 gives 0, and silk 20 at cost 3
            // gives 6, capped to 2. A cost of zero or less returns null before the division.
            return spoolCost <= 0 ? null : Mathf.Min(playerData.silk / spoolCost, 2);
        }

        /// <summary>
        /// Write «tiers: on|off» into the root file, preserving the rest of its content, and reload.
        /// </summary>
        public static void SetTiers(bool on)
        {
            // The first readable tiers line is replaced, otherwise one is appended. A line such as
            // "tiers: maybe" doesn't match, so a new line is appended after it; since readers take
            // the first readable line, the written one decides.
            var lines = File.Exists(RootFile)
                ? new System.Collections.Generic.List<string>(File.ReadAllLines(RootFile.LongSafe()))
                : new System.Collections.Generic.List<string>();
            string content = "tiers: " + (on ? "on" : "off");
            int index = lines.FindIndex(line => ParseTiers(line) is not null);
            if (index >= 0)
            {
                lines[index] = content;
            }
            else
            {
                lines.Add(content);
            }
            // Creates the root folder when it is missing, so the write also works on a fresh
            // install.
            IOUtil.EnsureDirectoryExists(Path.GetDirectoryName(RootFile)!);
            File.WriteAllLines(RootFile.LongSafe(), lines);
            _loaded = false;
        }

        /// <summary>tiers: from the first pack that sets it, overridden by the root file. Null means off.</summary>
        private static void LoadTiers()
        {
            // Reset first so a removed tiers line reads as off after a reload. The first pack with
            // a readable line wins even when it says off, and a root line then overrides it.
            _tiers = null;
            foreach (string path in PackManager.ActivePackPaths)
            {
                if (ReadTiers(Path.Combine(RecolourHandler.PackFolder(path), "_hero.txt")) is bool p)
                {
                    _tiers = p;
                    break;
                }
            }
            if (ReadTiers(RootFile) is bool hero)
            {
                _tiers = hero;
            }
            if (_tiers == true)
            {
                Plugin.Logger.LogInfo("[HeroColour] silk tiers on.");
            }
        }

        private static bool? ReadTiers(string file)
        {
            if (!File.Exists(file))
            {
                return null;
            }
            foreach (string raw in File.ReadAllLines(file.LongSafe()))
            {
                if (ParseTiers(raw) is bool on)
                {
                    return on;
                }
            }
            return null;
        }

        /// <summary>
        /// Only on/1/true and off/0/false are accepted; any other value returns null and the line
        /// is ignored.
        /// </summary>
        private static bool? ParseTiers(string raw)
        {
            string line = raw.Trim();
            int colon = line.IndexOf(':');
            if (
                colon <= 0
                || !string.Equals(line.Substring(0, colon).Trim(), "tiers", System.StringComparison.OrdinalIgnoreCase)
            )
            {
                return null;
            }
            string tail = line.Substring(colon + 1).Trim().ToLowerInvariant();
            return tail is "on" or "1" or "true" ? true
                : tail is "off" or "0" or "false" ? false
                : null;
        }

        // ---- writing ------------------------------------------------------------------------------------

        /// <summary>Write the lever's key (the tiered key when <paramref name="tier"/> is set) into the root file,
        /// clamped to the lever's range, preserving the rest of its content, and reload.</summary>
        public static void WriteRule(HeroLever l, System.Nullable<int> tier, float value)
        {
            // The key gets its tier suffix, so tier 1 on saturation writes "saturation@casts1".
            Lever v = Of(l);
            string key = v.KeyFor(tier);
            value = Mathf.Clamp(value, v.Min, v.Max);

            var lines = File.Exists(RootFile)
                ? new System.Collections.Generic.List<string>(File.ReadAllLines(RootFile.LongSafe()))
                : new System.Collections.Generic.List<string>();
            // Formatted with the invariant culture and at most three decimals: 0.12345 becomes
            // "0.123".
            string content = key + ": " + value.ToString("0.###", CultureInfo.InvariantCulture);
            // Replaces the first line whose key matches case-insensitively and whose value parses;
            // a same-key line with an unreadable value is left in place, and readers skip it
            // anyway.
            int index = lines.FindIndex(line => TryParseLine(line, v, key, out _));
            if (index >= 0)
            {
                lines[index] = content;
            }
            else
            {
                lines.Add(content);
            }

            IOUtil.EnsureDirectoryExists(Path.GetDirectoryName(RootFile)!);
            File.WriteAllLines(RootFile.LongSafe(), lines);
            // The preview is cleared so the hero shows the value just written.
            v.Preview = null;
            _loaded = false;
        }

        /// <summary>Remove this mod's key and reload.</summary>
        public static void RemoveRule(HeroLever l, System.Nullable<int> tier)
        {
            // Every readable line for the key is removed, not just the first. Nothing is written
            // when the root file is missing or no line matched, and pack rules for the key still
            // apply after the reload.
            if (!File.Exists(RootFile))
            {
                return;
            }
            Lever v = Of(l);
            string key = v.KeyFor(tier);
            var lines = new System.Collections.Generic.List<string>(
                File.ReadAllLines(RootFile.LongSafe())
            );
            if (lines.RemoveAll(line => TryParseLine(line, v, key, out _)) == 0)
            {
                return;
            }
            File.WriteAllLines(RootFile.LongSafe(), lines);
            v.Preview = null;
            _loaded = false;
        }

        private static void EnsureLoaded()
        {
            if (_loaded)
            {
                return;
            }
            // Set before loading, so an exception partway through leaves the flag true and later
            // calls do not retry until something clears it.
            _loaded = true;
            ConflictTracker.ClearTypes("recolour-hero");

            Load(Sat);
            Load(HueLever);
            Load(Bright);
            LoadTiers();
            LoadDisco();
        }

        /// <summary>
        /// Loads the base key and the three tiered keys; only the base rule is logged.
        /// </summary>
        private static void Load(Lever v)
        {
            (v.Rule, v.RootRule) = LoadKey(v);
            for (int t = 0; t < 3; t++)
            {
                (v.TierRule[t], v.TierRootRule[t]) = LoadKey(v, t);
            }
            if (v.Rule != null)
            {
                Plugin.Logger.LogInfo($"[HeroColour] {v.Key} {v.Rule:0.###} in every scene.");
            }
        }

        /// <summary>
        /// Returns the winning value and, separately, the root file's own value. A later pack
        /// setting the key is recorded as a conflict with the first, and a root value with the pack
        /// it overrides. Example: pack A 0.5, pack B 0.8, root 1.2 gives (1.2, 1.2) with two
        /// records.
        /// </summary>
        private static (System.Nullable<float> Rule, System.Nullable<float> Root) LoadKey(
            Lever v,
            System.Nullable<int> tier = null
        )
        {
            string key = v.KeyFor(tier);
            // Among packs the first one wins; the root file overrides them all.
            System.Nullable<float> value = null;
            string? provider = null;
            foreach (string path in PackManager.ActivePackPaths)
            {
                if (ReadFile(Path.Combine(RecolourHandler.PackFolder(path), "_hero.txt"), v, key) is float overridden)
                {
                    if (value is null)
                    {
                        value = overridden;
                        provider = path;
                    }
                    else
                    {
                        ConflictTracker.Record("recolour-hero", "_hero/" + key, provider, path, null, null, null);
                    }
                }
            }
            System.Nullable<float> hero = ReadFile(RootFile, v, key);
            if (hero != null)
            {
                if (value != null)
                {
                    ConflictTracker.Record("recolour-hero", "_hero/" + key, null, provider, null, null, null);
                }
                value = hero;
            }
            return (value, hero);
        }

        /// <summary>
        /// Returns the first readable line for the key, so later duplicates in the same file are
        /// ignored.
        /// </summary>
        private static System.Nullable<float> ReadFile(string file, Lever v, string key)
        {
            if (!File.Exists(file))
            {
                return null;
            }
            foreach (string raw in File.ReadAllLines(file.LongSafe()))
            {
                if (TryParseLine(raw, v, key, out float value))
                {
                    return value;
                }
            }
            return null;
        }

        /// <summary>
        /// Keys are trimmed and compared case-insensitively, so " Hue : 0,25 " matches "hue" and
        /// gives 0.25; "hue" does not match "hue@casts1". Values are clamped, so "brightness: 5"
        /// gives 2. A missing colon or one at the start means there is no key.
        /// </summary>
        private static bool TryParseLine(string raw, Lever v, string key, out float value)
        {
            value = 0f;
            string line = raw.Trim();
            int colon = line.IndexOf(':');
            if (colon <= 0)
            {
                return false;
            }
            if (!string.Equals(line.Substring(0, colon).Trim(), key, System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string tail = line.Substring(colon + 1).Trim().Replace(',', '.');
            if (
                !float.TryParse(
                    tail,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out value
                )
                || float.IsNaN(value)
            )
            {
                return false;
            }
            value = Mathf.Clamp(value, v.Min, v.Max);
            return true;
        }

        // ---- state --------------------------------------------------------------------------------------

        private sealed class Lever
        {
            public readonly HeroLever Id;
            public readonly string Key;
            public readonly float Min;
            public readonly float Max;
            /// <summary>
            /// Rule is the winning value from packs and root, RootRule is the root file's value
            /// alone, and Preview is never read from or saved to a file.
            /// </summary>
            public System.Nullable<float> Rule;
            public System.Nullable<float> RootRule;
            public System.Nullable<float> Preview;
            /// <summary>
            /// Indexed by the casts tier, 0 to 2.
            /// </summary>
            public readonly System.Nullable<float>[] TierRule = new System.Nullable<float>[3];
            public readonly System.Nullable<float>[] TierRootRule = new System.Nullable<float>[3];

            public Lever(HeroLever id, string key, float min, float max)
            {
                Id = id;
                Key = key;
                Min = min;
                Max = max;
            }

            /// <summary>
            /// Tier 2 on hue gives "hue@casts2".
            /// </summary>
            public string KeyFor(System.Nullable<int> tier) => tier is null ? Key : Key + "@casts" + tier;
        }

        /// <summary>
        /// Clamp ranges for previews, file values and writes.
        /// </summary>
        private static readonly Lever Sat = new Lever(HeroLever.Saturation, "saturation", -1f, 2f);
        private static readonly Lever HueLever = new Lever(HeroLever.Hue, "hue", -1f, 1f);
        private static readonly Lever Bright = new Lever(HeroLever.Brightness, "brightness", 0f, 2f);
        private static readonly int SatPropId = Shader.PropertyToID("_HeroDesaturation");
        private static readonly int HuePropId = Shader.PropertyToID("_HueShift");
        /// <summary>
        /// Shared by the saturation write and the flash read; each use first refills it with
        /// GetPropertyBlock, so values from one renderer don't carry over to another.
        /// </summary>
        private static readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
    }
}
