/*
 * Builds and drives the graphics page's Scene panel and Colors screens. It scans the active
 * scene's sprite renderers and particle systems into colour palettes, lists them with the ambient,
 * slash, poison and Hornet lever targets, and lets the selected target be edited, previewed,
 * written or removed through the handler classes. Every target is one integer in _selSwatch, and
 * most methods branch on its ranges: -2 ambient, -3 to -8 effects, -9 to -11 levers, 0 and up
 * palette rows, ParticleBase and up particle rows. RefreshColors rebuilds or rebinds the list and
 * then calls RefreshEditor. Edits only mark previews dirty, and PumpPreviews pushes them to the
 * handlers at most every 0.15 seconds per kind. Root rules are cached per scene by
 * RefreshRootRules and read by the list, the editor and the selection code.
 */
using System;
using System.Collections.Generic;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Stitchwork.GUI.Pillars
{
    // Graphics page: the scene's colour layer. Scene is the whole-scene part: scene
    // info, the rescan, and the session-only view switches. Colors is one colour family
    // per screen behind the family buttons: Scene (ambient and the palette), Hornet's
    // levers, Effects (slash, poison). Each shows one list at a time with its editor beneath.
    internal static class GraphicsPillar
    {
        // Colour the world picker read, and the renderer it came from.
        internal sealed class PickSource
        {
            /// <summary>
            /// Name of the picked renderer's GameObject, shown on the card and in the picked row's
            /// sub-line.
            /// </summary>
            public string Label;
            /// <summary>
            /// The colour the pick keys on: the handler's stored vanilla colour, else the global
            /// rule's source, else the live colour.
            /// </summary>
            public Color Color;
            /// <summary>
            /// Read by OutlinesWanted as the renderer to outline.
            /// </summary>
            public SpriteRenderer Renderer;
            // Palette row that holds it.
            public int Index;
            // Other objects in the scene drawn with the same colour.
            public int Others;
            // False for a renderer that belongs to another scene (menu, credits): its
            // rule goes to every scene, and the card says so.
            public bool SceneOwned;
        }

        /// <summary>
        /// Null when nothing is picked; ScanPalette, ClearPick and particle picks reset it to null.
        /// </summary>
        private static PickSource _pickSource;
        /// <summary>
        /// The card's outline switch; OutlinesWanted returns false while this is off.
        /// </summary>
        private static bool _outlineOn;

        // Neutral check: hero saturation, the scene grade and the ambient preview switch
        // together; the _nc fields hold what they were before it was turned on.
        private static bool _neutral, _ncGradeWas;
        /// <summary>
        /// Null means the saturation lever had no preview before the check, so turning the check
        /// off clears the preview instead of restoring a value.
        /// </summary>
        private static float? _ncSatWas;
        /// <summary>
        /// Null means no ambient preview was active before the check, so turning it off clears the
        /// ambient preview.
        /// </summary>
        private static Color? _ncAmbientWas;
        /// <summary>
        /// Starts far in the past so the "scanned again just now" hint, which needs less than 3
        /// seconds since this time, stays off until a real rescan.
        /// </summary>
        private static float _scRescanAt = -99f;
        /// <summary>
        /// Scene panel widgets, null until BuildScenePanel runs; RefreshScenePanel returns early
        /// while they are null.
        /// </summary>
        private static Text _scName, _scFile, _scCount, _scHint, _scGradeHint;
        private static KitSwitch _scGrade, _scNeutral;
        /// <summary>
        /// Dims and blocks the grade switch row where the scene has no grade.
        /// </summary>
        private static CanvasGroup _scGradeGroup;

        // List geometry, unscaled. Entry heights: a row with a sub-line, one without,
        // and a caption; then the list heights per screen.
        private const float RowSubH = 50f, RowH = 34f, CaptionH = 26f;
        /// <summary>
        /// The pick card takes the difference from the scene list: 318 minus 198 leaves the card
        /// 120 units.
        /// </summary>
        private const float ListH = 318f, ListHCard = 198f;
        /// <summary>
        /// Taller than ListH because the effects screen has neither the pick card nor the tier row
        /// above its list.
        /// </summary>
        private const float EffectsListH = 358f;
        /// <summary>
        /// Lower bound the layout keeps for the list whatever height is chosen.
        /// </summary>
        private const float ListMinH = 120f;
        // Colors is one colour family per screen, behind these buttons.
        private const int FamScene = 0, FamHornet = 1, FamEffects = 2;
        /// <summary>
        /// Family whose screen is shown; RefreshColors overrides it with the family of the current
        /// selection when that differs.
        /// </summary>
        private static int _family = FamScene;
        // Drawn list. Rows carry either a selection or a caption.
        private struct Target { public bool Caption; public int Sel; public string Text; }
        /// <summary>
        /// Rows in the order drawn: a caption carries only Text, a target row only Sel.
        /// BindTargetRow reads it by list index.
        /// </summary>
        private static readonly List<Target> _cvRows = new List<Target>();
        /// <summary>
        /// No selection equals int.MinValue, so setting it here forces the next RefreshEditor to
        /// reseed the hex, channel or lever fields.
        /// </summary>
        private static int _cvShownSel = int.MinValue;
        private static KitTabs _cvTabs;
        private static GameObject _cvSceneTop, _cvHornetTop;
        /// <summary>
        /// The pick card and the hint box under the Hornet list, shown or hidden per family by
        /// RefreshColors.
        /// </summary>
        private static GameObject _cvCard, _cvHintBox;
        private static Text _cvCardBefore, _cvCardAfter, _cvCardReach, _cvHint;
        private static Image _cvCardSwatch;
        private static KitSwitch _cvOutline, _cvTiers;
        /// <summary>
        /// Pooled list whose rows MakeTargetRow creates and BindTargetRow fills from _cvRows.
        /// </summary>
        private static KitList _cvList;
        /// <summary>
        /// Signature of the row set last passed to SetItems; null forces the next RefreshColors to
        /// rebuild instead of rebinding.
        /// </summary>
        private static string _cvSig;
        /// <summary>
        /// Set by world picks so the next RefreshColors scrolls the list to the selected row once.
        /// </summary>
        private static bool _cvReveal;

        // Editor.
        private static Text _edTitle, _edWhere, _edNote, _edState;
        /// <summary>
        /// Rows and boxes of the editor that RefreshEditor shows or hides per selection kind.
        /// </summary>
        private static GameObject _edWhereChip, _edScopeRow, _edTierRow, _edToolRow, _edColor, _edLeverBox, _edOwnRow;
        private static KitSegmented _edScope, _edTier;
        private static KitButton _edTool, _edRemove, _edRevert, _edWrite, _edOwn;
        private static Image _edVanilla, _edPreview;
        private static InputField _edHex;
        private static Image _edHexEdge;
        /// <summary>
        /// One slider per channel, R, G, B and A, each ranging over 0 to 255.
        /// </summary>
        private static readonly Slider[] _edCh = new Slider[4];
        /// <summary>
        /// Number fields beside the sliders, index-aligned with _edCh.
        /// </summary>
        private static readonly InputField[] _edChField = new InputField[4];
        /// <summary>
        /// Alpha row's group, dimmed and made unclickable while the ambient, which has no alpha, is
        /// selected.
        /// </summary>
        private static CanvasGroup _edAlphaGroup;
        private static KitLever _edLever;
        /// <summary>
        /// _edPreviewing is true from the first edit until a write, revert or new selection;
        /// _edQuiet is true while ShowColor writes fields so the field listeners ignore those
        /// writes.
        /// </summary>
        private static bool _edPreviewing, _edQuiet;
        /// <summary>
        /// One-shot status line after a write, a removal or a tier toggle; any edit or new
        /// selection clears it.
        /// </summary>
        private static string _edJust;

        // Outer tabs (no icons).
        internal const int TabAnimation = 0;
        /// <summary>
        /// Index values for _tab; SetMode clamps into TabAnimation through TabMaterials.
        /// </summary>
        internal const int TabT2D = 1;
        internal const int TabT2DLog = 2;
        internal const int TabMaterials = 3;
        /// <summary>
        /// Outlines and the Colors refresh on build only act when this equals TabMaterials.
        /// </summary>
        private static int _tab = TabAnimation;

        // Scan and rule state. Particle rows sit at ParticleBase + index.
        private const int ParticleBase = 10000;
        /// <summary>
        /// Scanned sprite colours with their renderer count and one sample object name, most used
        /// first; index-aligned with _members.
        /// </summary>
        private static readonly List<(Color Color, int Count, string Sub)> _palette = new List<(Color Color, int Count, string Sub)>();
        /// <summary>
        /// The renderers behind each palette row, used for outlines and a pick's count of other
        /// objects.
        /// </summary>
        private static readonly List<List<SpriteRenderer>> _members = new List<List<SpriteRenderer>>();
        /// <summary>
        /// Scanned particle colours and their system counts, index-aligned with _pMembers; row i is
        /// selection ParticleBase plus i.
        /// </summary>
        private static readonly List<(Color Color, int Count, string Sub)> _pPalette = new List<(Color Color, int Count, string Sub)>();
        private static readonly List<List<ParticleSystem>> _pMembers = new List<List<ParticleSystem>>();
        /// <summary>
        /// Old-to-new colour pairs of the scene's root file, refilled by RefreshRootRules.
        /// </summary>
        private static readonly List<(Color, Color)> _rootRules = new List<(Color, Color)>();
        private static readonly List<(Color, Color)> _rootParticleRules = new List<(Color, Color)>();
        /// <summary>
        /// _rootRulesScene is the scene the rule caches were loaded for; _paletteScene the scene
        /// the palettes were scanned from, and palette rows are shown only while it equals the
        /// active scene.
        /// </summary>
        private static string _rootRulesScene, _paletteScene;
        /// <summary>
        /// -1 means nothing is selected; FamilyOf maps it to -1, which makes RefreshColors select
        /// the family's first row.
        /// </summary>
        private static int _selSwatch = -1;
        /// <summary>
        /// Colour being edited for every colour target; the preview and the written rule both use
        /// it.
        /// </summary>
        private static Color _customC = Color.white;
        /// <summary>
        /// _globalSel puts a palette row's edits in the every-scene rule; _previewDirty marks a
        /// colour edit PumpPreviews has not yet applied.
        /// </summary>
        private static bool _globalSel, _previewDirty;
        private static float _lastPreviewApply;
        /// <summary>
        /// Cached root rules for the ambient and the effect colours; null means no rule on file.
        /// </summary>
        private static Color? _rootAmbient;
        private static Color? _rootSlashBase, _rootSlashFire, _rootSlashPoison;
        private static Color? _rootPoisonTint, _rootPoisonHero;
        /// <summary>
        /// Per-tool poison hue rules keyed by the handler's hue key; RefreshRootRules replaces this
        /// dictionary with the handler's result.
        /// </summary>
        private static Dictionary<string, float> _rootPoisonHue = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Lever value being edited for the selected Hornet lever and tier, seeded once from the
        /// handler while _heroInit is false.
        /// </summary>
        private static float _heroVal;
        private static bool _heroInit, _heroDirty;
        private static float _heroLastApply;
        /// <summary>
        /// Silk tier being edited: null is the Base rule, 0 and 1 their tiers, 2 the "2+" tier.
        /// </summary>
        private static int? _heroTier;
        /// <summary>
        /// Tool whose poison hue is edited; null stands for all tools.
        /// </summary>
        private static string _poisonHueTool;
        /// <summary>
        /// Hue lever value being edited, seeded from the handler while _poisonHueInit is false.
        /// </summary>
        private static float _poisonHue;
        private static bool _poisonHueInit, _poisonHueDirty;
        private static float _poisonHueLastApply;

        /// <summary>
        /// Active scene name used for every scan and rule lookup on this page.
        /// </summary>
        private static string ActiveScene => GUIHelper.ActiveSceneName;

        /// <summary>
        /// A repeated call with the current state does nothing, so the saved values are taken only
        /// on the off-to-on switch.
        /// </summary>
        internal static void SetNeutralCheck(bool on)
        {
            if (on == _neutral) return;
            _neutral = on;
            if (on)
            {
                // Captured before ApplyNeutral overwrites them, so turning the check off can put
                // back what the artist had.
                _ncGradeWas = SceneGrade.GradeOff;
                _ncSatWas = HeroColourHandler.PreviewOf(HeroLever.Saturation);
                _ncAmbientWas = RecolourHandler.AmbientPreview;
                ApplyNeutral();
            }
            else
            {
                SceneGrade.SetGradeOff(_ncGradeWas);
                // Restores the saved saturation preview, or clears the preview when none was
                // active.
                if (_ncSatWas != null) HeroColourHandler.SetPreview(HeroLever.Saturation, _ncSatWas.Value);
                else HeroColourHandler.ClearPreview(HeroLever.Saturation);
                if (_ncAmbientWas != null) RecolourHandler.SetAmbientPreview(_ncAmbientWas.Value);
                else RecolourHandler.ClearAmbientPreview();
            }
        }

        /// <summary>
        /// Applies the three neutral previews together; ClearColourPreviews calls this again while
        /// the check is on, since the handlers' clears wipe these previews too.
        /// </summary>
        private static void ApplyNeutral()
        {
            HeroColourHandler.SetPreview(HeroLever.Saturation, 0f);
            SceneGrade.SetGradeOff(true);
            RecolourHandler.SetAmbientPreview(Color.white);
        }

        /// <summary>
        /// Returns true, with the picked renderer, its palette group and colour, only while
        /// outlines are on, no world pick is in progress, the hub shows DevHubTab 1 on the
        /// Materials tab, and the pick's row still indexes a palette scanned for the active scene.
        /// </summary>
        internal static bool OutlinesWanted(out SpriteRenderer picked, out List<SpriteRenderer> members, out Color color)
        {
            picked = null;
            members = null;
            color = default;
            if (!_outlineOn || _pickSource == null || WorldPickMode.Active) return false;
            if (!Plugin.ShowDevHub || Plugin.DevHubTab != 1 || _tab != TabMaterials) return false;
            // A stale index or a palette scanned for another scene would outline the wrong group,
            // so both cancel the outlines.
            if (_pickSource.Index < 0 || _pickSource.Index >= _members.Count || _paletteScene != ActiveScene) return false;
            picked = _pickSource.Renderer;
            members = _members[_pickSource.Index];
            color = _pickSource.Color;
            return true;
        }

        // Scans when the scene changed; true if it did.
        internal static bool EnsureColorScan()
        {
            // Returns false without rescanning when the palette already belongs to this scene, but
            // reloads the rule caches if they were loaded for another scene.
            var scene = ActiveScene;
            if (_paletteScene == scene)
            {
                if (_rootRulesScene != scene) RefreshRootRules(scene);
                return false;
            }
            // A rescan resets the selection to -1, which is why callers select a family's first
            // row when this returns true.
            ScanPalette(scene);
            return true;
        }

        /// <summary>
        /// Slash targets are -3 base, -4 fire and -5 poison.
        /// </summary>
        private static bool IsSlash(int sel) => sel <= -3 && sel >= -5;
        /// <summary>
        /// Poison colour targets are -6 tint and -7 hero tint; -8, the hue, is a lever and is
        /// tested apart.
        /// </summary>
        private static bool IsPoisonColor(int sel) => sel == -6 || sel == -7;

        /// <summary>
        /// Answers from the cached root rules for every kind except Hornet's levers and
        /// global-scope palette rows, which ask the handlers. Particle row 10002, for example,
        /// looks up _pPalette[2]. Out-of-range palette indices and -1 return false.
        /// </summary>
        private static bool HasRuleFor(int sel, string scene)
        {
            if (sel == -2) return _rootAmbient != null;
            if (IsSlash(sel)) return SlashRootRuleCached(SlashKeyFor(sel)) != null;
            if (IsPoisonColor(sel)) return PoisonRootRuleCached(PoisonKeyFor(sel)) != null;
            // The hue rule is looked up under the current tool's key, so the answer changes when
            // CycleTool steps to another tool.
            if (sel == -8) return _rootPoisonHue.ContainsKey(PoisonTintHandler.HueKey(_poisonHueTool));
            if (IsHeroSel(sel)) return HeroColourHandler.RootRule(HeroLeverOf(sel), _heroTier) != null;
            if (IsParticleSel(sel)) return TryRootParticleRule(_pPalette[sel - ParticleBase].Color, out _);
            if (sel < 0 || sel >= _palette.Count) return false;
            var old = _palette[sel].Color;
            // The palette row's scope decides the lookup: the global rule table, or this scene's
            // cached root rules.
            return _globalSel ? RecolourHandler.TryGetGlobalRule(old, out _) : TryRootRule(old, out _);
        }

        /// <summary>
        /// File a rule for this selection lives in, used for the editor's scope chip tooltip and
        /// the "Written to" status after a write.
        /// </summary>
        private static string RuleFileFor(int sel, string scene)
        {
            if (sel == -2) return RecolourHandler.RootFileFor(scene);
            if (IsSlash(sel)) return SlashColourHandler.RootFile;
            if (IsPoisonColor(sel) || sel == -8) return PoisonTintHandler.RootFile;
            if (IsHeroSel(sel)) return HeroColourHandler.RootFile;
            if (IsParticleSel(sel)) return RecolourHandler.RootFileFor(scene);
            return _globalSel ? RecolourHandler.GlobalFile : RecolourHandler.RootFileFor(scene);
        }

        // Selects again with fresh values; a palette row keeps its scope.
        private static void Reselect(int sel, string scene)
        {
            // SelectSwatch resets _globalSel to false, so the scope is saved first and put back
            // after it; the other kinds return before this matters.
            bool global = _globalSel;
            if (sel == -2) { SelectAmbient(); return; }
            if (IsSlash(sel)) { SelectSlash(sel); return; }
            if (IsPoisonColor(sel)) { SelectPoison(sel); return; }
            if (sel == -8) { SelectPoisonHue(); return; }
            if (IsHeroSel(sel)) { SelectHero(sel); return; }
            if (IsParticleSel(sel)) { SelectParticle(sel); return; }
            // Reloads the row's root rule or vanilla colour into _customC; an index no longer in
            // the palette is ignored.
            SelectSwatch(sel, scene);
            _globalSel = global;
        }

        // ----- Scene -----
        // Scene name, rule file, scan count and the session-only view switches.
        internal static void BuildScenePanel(Transform col)
        {
            // Creates the Scene panel widgets into the static fields and fills them through
            // RefreshScenePanel at the end.
            var scene = FabricUI.CreateVerticalGroup(col, "Scene", 2f, null);
            _scName = KitParts.Label(scene.transform, "", 16, GUIHelper.ColText);
            _scName.fontStyle = FontStyle.Bold;
            KitParts.Clip(_scName);
            _scFile = KitParts.Label(scene.transform, "", 13, GUIHelper.ColFaint);
            // Makes the file label receive pointer events, so the tooltip holding the full rule
            // path can show on hover.
            _scFile.raycastTarget = true;
            KitParts.Clip(_scFile);
            var scan = FabricUI.CreateVerticalGroup(col, "Scan", 4f, null);
            var scanRow = KitParts.Row(scan.transform, "Row", 8f);
            _scCount = KitParts.Label(scanRow, "", 14, GUIHelper.ColMuted);
            // Preferred width 0 with flexible width 1 lets the count take all spare width and
            // pushes the Rescan button to the row's end.
            FabricUI.AddLayout(_scCount.gameObject, 0f, -1f, -1f, -1f, 1f, -1f);
            KitRefreshKey.Mark(KitButton.Create(scanRow, "Rescan", Loc.T("Rescan"), () => Rescan(),
                KitVariant.Ghost, KitSize.Small, "refresh", Loc.T("Scan the scene again, for when the automatic scan missed something")));
            _scHint = KitParts.Label(scan.transform, "", 13, GUIHelper.ColFaint, true);

            FabricUI.CreateSeparator(col, "Separator");
            KitParts.QuietHeader(col, Loc.T("View · this session only"));
            var gradeStack = FabricUI.CreateVerticalGroup(col, "Grade", 2f, null);
            // The switch starts from the grade's current state and refreshes the panel so the hint
            // beneath follows it.
            _scGrade = KitSwitchRow.Create(gradeStack.transform, Loc.T("Grade off"), SceneGrade.GradeOff, on =>
            {
                SceneGrade.SetGradeOff(on);
                RefreshScenePanel();
            });
            // The group sits on the switch row's parent so RefreshScenePanel can dim the whole row
            // and block clicks where the scene has no grade.
            _scGradeGroup = _scGrade.Root.transform.parent.gameObject.AddComponent<CanvasGroup>();
            _scGradeHint = KitParts.Label(gradeStack.transform, "", 14, GUIHelper.ColFaint, true);

            var neutralStack = FabricUI.CreateVerticalGroup(col, "Neutral", 2f, null);
            // Goes through SetNeutralCheck so the previous previews are saved before the neutral
            // ones replace them.
            _scNeutral = KitSwitchRow.Create(neutralStack.transform, Loc.T("Neutral check"), _neutral, on =>
            {
                SetNeutralCheck(on);
                RefreshScenePanel();
            });
            KitParts.Label(neutralStack.transform, Loc.T("Previews Hornet saturation 0, grade off and a white ambient together, to check your art. Nothing is written."), 14, GUIHelper.ColFaint, true);

            FabricUI.CreateSeparator(col, "Separator");
            KitParts.Label(col, Loc.T("Palette rules recolor scenery sprites and particles; characters ignore them (engine shader). Hornet has her own levers."), 14, GUIHelper.ColFaint, true);
            // Flexible height makes the spacer absorb leftover room, keeping the panel's contents
            // at the top.
            var colSpacer = new GameObject("Spacer", typeof(RectTransform));
            colSpacer.transform.SetParent(col, false);
            FabricUI.AddLayout(colSpacer, flexibleWidth: -1, flexibleHeight: 1f);
            RefreshScenePanel();
        }

        /// <summary>
        /// Scans even when the scene has not changed, for objects the automatic scan missed.
        /// </summary>
        private static void Rescan()
        {
            ScanPalette(ActiveScene);
            // Read by RefreshScenePanel: for 3 seconds after this the hint says the scan just ran.
            _scRescanAt = Time.unscaledTime;
            // A rescan puts different rows at some indices, so the old selection points at the wrong one.
            SelectFamilyFirst();
            RefreshColors();
            RefreshScenePanel();
        }

        internal static void RefreshScenePanel()
        {
            // Nothing to fill until BuildScenePanel has created the labels.
            if (_scName == null) return;
            var scene = ActiveScene;
            FitOrSet(_scName, scene, _scName.rectTransform.rect.width);
            // The label shows the short relative path; the tooltip set below carries the full path
            // from the handler.
            var relative = "Recolor/" + scene + ".txt";
            FitOrSet(_scFile, relative, _scFile.rectTransform.rect.width);
            KitTip.Set(_scFile.gameObject, RecolourHandler.RootFileFor(scene));
            // A palette left from another scene counts as 0 colours rather than showing stale
            // numbers.
            int colors = _paletteScene == scene ? _palette.Count + _pPalette.Count : 0;
            _scCount.text = string.Format(Loc.T("{0} colors found · {1} recolored now"), colors, RecolourHandler.AppliedCount);
            // Example: a rescan at 10.0 seconds of unscaled time and a refresh at 12.5 shows "just
            // now", since 2.5 is under 3; a refresh at 13.5 shows the default text.
            _scHint.text = (Time.unscaledTime - _scRescanAt < 3f ? Loc.T("Scanned again just now.") : Loc.T("Scanned when this opened; scans again when the scene changes."))
                + " " + Loc.T("A pick adds a color the scan missed.");
            // Reflect the actual grade state if something else changed it.
            bool avail = SceneGrade.Available;
            // Another caller can change the grade, so the switch is set to match the actual state
            // on each refresh.
            if (_scGrade.On != SceneGrade.GradeOff) _scGrade.Set(SceneGrade.GradeOff);
            _scGradeGroup.alpha = avail ? 1f : 0.45f;
            _scGradeGroup.blocksRaycasts = avail;
            // Three states: no grade in this scene, grade off for the session, or grade on with
            // its saturation shown to two decimals.
            _scGradeHint.text = !avail ? Loc.T("No scene grade here.")
                : SceneGrade.GradeOff ? Loc.T("Color curves are off for this session.")
                : string.Format(Loc.T("Color curves on the whole frame, saturation {0}."),
                    SceneGrade.Saturation.ToString("0.00"));
            // Keeps the neutral switch in step when an edit turned the check off through
            // SetNeutralCheck.
            if (_scNeutral.On != _neutral) _scNeutral.Set(_neutral);
        }

        /// <summary>
        /// A width of 1 or less means layout has not sized the label yet, so the text is set as is
        /// instead of being fitted to a zero width.
        /// </summary>
        private static void FitOrSet(Text t, string s, float w)
        {
            if (w > 1f) KitText.Fit(t, s, w); else t.text = s;
        }

        // ----- Colors · the scene's colour family, one list at a time -----
        // Family buttons share the page: each family is one list with its editor beneath.
        // The pick card and the silk tiers ride only on their own family's screen.
        internal static void BuildColors(Transform col)
        {
            // The widgets are new, so the row signature and shown selection are reset to force a
            // full rebuild and a fresh editor on the next refresh.
            _cvSig = null;
            _cvShownSel = int.MinValue;

            // Switching family keeps the current selection if it already belongs to that family,
            // otherwise selects the family's first row, then refreshes.
            _cvTabs = KitTabs.Create(col, new[]
            {
                Loc.T("Scene"),
                Loc.T("Hornet"),
                Loc.T("Effects"),
            }, _family, f =>
            {
                _family = f;
                if (FamilyOf(_selSwatch) != f) SelectFamilyFirst();
                RefreshColors();
            });
            _cvSceneTop = FabricUI.CreateVerticalGroup(col, "SceneTop", 12f);
            // Enters world pick mode; the pick comes back through SelectColourFromWorldPick.
            var findBtn = KitButton.Create(_cvSceneTop.transform, "Find", Loc.T("Find a color in the world"), () => WorldPickMode.Enter(WorldPickMode.Preset.SceneColour), KitVariant.World, KitSize.Normal, "target",
                Loc.T("Finds the color an object in the world is drawn with, and everything else drawn with it"));
            findBtn.FixedHeight = 40f;
            findBtn.SetVariant(KitVariant.World, true);
            // The pick card, shown by RefreshColors only on the Scene family while a pick exists
            // for the scanned scene.
            _cvCard = FabricUI.CreateVerticalGroup(_cvSceneTop.transform, "Source", 6f,
                new RectOffset(FabricUI.SI(10f), FabricUI.SI(10f), FabricUI.SI(8f), FabricUI.SI(6f)));
            var cardImage = _cvCard.AddComponent<Image>();
            cardImage.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(6), FabricUI.SI(16));
            cardImage.type = Image.Type.Sliced;
            var fill = GUIHelper.ColWorldFill;
            // The card uses the world-fill colour at 12% alpha for its body and 55% for its
            // border.
            cardImage.color = new Color(fill.r, fill.g, fill.b, 0.12f);
            FabricUI.AddBorder(_cvCard, new Color(fill.r, fill.g, fill.b, 0.55f), 6, 1);
            var cardHead = KitParts.Row(_cvCard.transform, "Head", 8f);
            KitParts.QuietHeader(cardHead, Loc.T("Source"));
            KitParts.Spacer(cardHead);
            KitButton.Create(cardHead, "Clear", "", ClearPick, KitVariant.Ghost, KitSize.IconSmall, "x", Loc.T("Clear the pick"));
            var cardRow = KitParts.Row(_cvCard.transform, "Drawn", 6f);
            _cvCardBefore = KitParts.Label(cardRow, "", 14, GUIHelper.ColText);
            KitParts.Clip(_cvCardBefore);
            FabricUI.AddLayout(_cvCardBefore.gameObject, -1f, -1f, 0f, -1f, 0f);

            _cvCardSwatch = Swatch(cardRow, "Swatch", 14, 14);
            FabricUI.AddLayout(_cvCardSwatch.gameObject, FabricUI.S(14), FabricUI.S(14), FabricUI.S(14), -1f, -1f);
            _cvCardAfter = KitParts.Label(cardRow, "", 14, GUIHelper.ColText);
            KitParts.Spacer(cardRow);
            _cvCardReach = KitParts.Label(_cvCard.transform, "", 14, GUIHelper.ColMuted, true);
            // Turning outlines on makes sure the outline drawer exists; OutlinesWanted decides
            // each time whether anything is drawn.
            _cvOutline = KitSwitchRow.Create(_cvCard.transform, Loc.T("Outline them in the world"), false, on =>
            {
                _outlineOn = on;
                if (on) ColorOutlines.Ensure();
            });

            _cvHornetTop = FabricUI.CreateVerticalGroup(col, "HornetTop", 2f);
            var tiersRow = KitParts.Row(_cvHornetTop.transform, "Tiers", 8f);
            var tiersText = FabricUI.CreateVerticalGroup(tiersRow, "Text", 0f);
            FabricUI.AddLayout(tiersText, 0f, -1f, -1f, -1f, 1f, -1f);
            KitParts.Label(tiersText.transform, Loc.T("Silk tiers"), 14, GUIHelper.ColText);
            KitParts.Label(tiersText.transform, Loc.T("a rule per silk-skill count · saved at once"), 13, GUIHelper.ColFaint, true);
            // The switch writes the tier setting at once, then clears the chosen tier when turning
            // off, reseeds the lever value and forces a list rebuild.
            _cvTiers = KitSwitch.Create(tiersRow, HeroColourHandler.TiersOn, on =>
            {
                HeroColourHandler.SetTiers(on);
                _edJust = on ? Loc.T("Silk tiers on · saved to _hero.txt") : Loc.T("Silk tiers off · saved to _hero.txt");
                // Falling back to one list keeps showing that list's own tier, so the stale choice must go.
                if (!on) _heroTier = null;
                // The lever value came from the previous tier setting, so OnSelected must read it
                // again.
                _heroInit = false;
                _cvSig = null;
                RefreshColors();
            });

            // Rows are pooled: MakeTargetRow builds one per kind and BindTargetRow fills it for a
            // given row index.
            _cvList = KitList.Create(col, "Targets", MakeTargetRow, BindTargetRow);
            FabricUI.AddLayout(_cvList.gameObject, flexibleWidth: -1f,
                preferredHeight: FabricUI.S(ListH), minHeight: FabricUI.S(ListMinH), flexibleHeight: 1f);

            // Holds the Hornet hint text; shown only on the Hornet family.
            _cvHintBox = FabricUI.CreateVerticalGroup(col, "Hint", 0f,
                new RectOffset(FabricUI.SI(8f), FabricUI.SI(8f), FabricUI.SI(10f), FabricUI.SI(10f)));
            _cvHint = KitParts.Label(_cvHintBox.transform, "", 14, GUIHelper.ColFaint, true);

            FabricUI.CreateSeparator(col, "Separator");
            // The editor sits under the list and is shared by all three families.
            BuildEditor(col);
            // Only fills the screen now when the Materials tab is active; otherwise the first
            // refresh happens later.
            if (_tab == TabMaterials) RefreshColors();
        }

        // Turns the world outlines off.
        internal static void ClearOutlines() => _outlineOn = false;

        // ----- Color list -----
        private static int FamilyOf(int sel)
        {
            // Ambient and every non-negative selection, particle rows included, belong to the
            // Scene family.
            if (sel == -2 || sel >= 0) return FamScene;
            if (IsHeroSel(sel)) return FamHornet;
            // After the hero check, -3 to -8 are the slash and poison targets; anything else, such
            // as -1, has no family.
            if (sel <= -3 && sel >= -8) return FamEffects;
            return -1; // nothing selected
        }

        // Selects the family's first row, so a family never inherits another's selection.
        private static void SelectFamilyFirst()
        {
            // Hornet starts at -9, saturation; Effects at -3, the base slash; Scene at the first
            // palette row when the palette is current, else at the ambient.
            if (_family == FamHornet) SelectHero(-9);
            else if (_family == FamEffects) SelectSlash(-3);
            else if (_palette.Count > 0 && _paletteScene == ActiveScene) SelectSwatch(0, ActiveScene);
            else SelectAmbient();
            // Resets the editor state and seeds lever values for the newly chosen row.
            OnSelected();
        }

        private static void Select(int sel)
        {
            // Reselect keeps a palette row's previous scope; the next line overrides that so a row
            // clicked in the list always starts in this-scene scope.
            Reselect(sel, ActiveScene);
            if (sel >= 0) _globalSel = false;
            OnSelected();
        }

        /// <summary>
        /// Dropping the pick also turns outlines off, and the refresh hides the card.
        /// </summary>
        private static void ClearPick()
        {
            _pickSource = null;
            _outlineOn = false;
            RefreshColors();
        }

        internal static void RefreshColors()
        {
            // Does nothing before BuildColors has created the list.
            if (_cvList == null) return;
            var scene = ActiveScene;
            // A scan resets the selection to -1, and -1 has no family, so both cases select the
            // shown family's first row.
            if (EnsureColorScan() || FamilyOf(_selSwatch) < 0) SelectFamilyFirst();
            int fam = FamilyOf(_selSwatch);
            // A selection made elsewhere, such as a world pick of a palette colour while Effects
            // is shown, switches the screen to the selection's family.
            if (fam >= 0 && fam != _family) _family = fam;
            if (_cvTabs.Selected != _family) _cvTabs.Select(_family);
            _cvSceneTop.SetActive(_family == FamScene);
            _cvHornetTop.SetActive(_family == FamHornet);
            // The card needs the Scene family, a pick, and a palette scanned for this scene, since
            // the pick's row index refers to that palette.
            bool cardOn = _family == FamScene && _pickSource != null && _paletteScene == scene;
            _cvCard.SetActive(cardOn);
            if (cardOn) RefreshCard();
            if (_cvTiers.On != HeroColourHandler.TiersOn) _cvTiers.Set(HeroColourHandler.TiersOn);

            // The effects screen has no top section, so its list is taller; the pick card
            // takes room from the scene list.
            float listH = _family == FamEffects ? EffectsListH
                        : cardOn ? ListHCard : ListH;
            // Flexible height is dropped here so the list keeps the chosen preferred height
            // instead of stretching.
            FabricUI.AddLayout(_cvList.gameObject, flexibleWidth: -1f,
                preferredHeight: FabricUI.S(listH), minHeight: FabricUI.S(ListMinH), flexibleHeight: -1f);
            _cvHintBox.SetActive(_family == FamHornet);
            if (_family == FamHornet)
            {
                // Null while tiers are off; with tiers on, a count of 3 reads "2+" since 2 and
                // above share the last tier.
                int? ready = HeroColourHandler.TiersOn ? (int?)HeroColourHandler.CastsReady() : null;
                _cvHint.text = ready == null
                    ? Loc.T("One rule per lever, every scene.")
                    : string.Format(Loc.T("Silk skills ready: {0} · the tier in play shows its own rule."), ready >= 2 ? "2+" : ready.ToString());
            }

            // Row order per family is fixed here; BindTargetRow and the reveal scroll both index
            // into this list.
            _cvRows.Clear();
            if (_family == FamScene)
            {
                // The ambient row always leads the Scene family, even when no palette has been
                // scanned for this scene.
                _cvRows.Add(new Target { Sel = -2 });
                if (_paletteScene == scene)
                {
                    _cvRows.Add(new Target { Caption = true, Text = string.Format(Loc.T("Palette · {0} colors, most used first · scanned when this opened"), _palette.Count) });
                    for (int i = 0; i < _palette.Count; i++) _cvRows.Add(new Target { Sel = i });
                    if (_pPalette.Count > 0)
                    {
                        _cvRows.Add(new Target { Caption = true, Text = string.Format(Loc.T("Particles · {0} colors, most used first"), _pPalette.Count) });
                        for (int i = 0; i < _pPalette.Count; i++) _cvRows.Add(new Target { Sel = ParticleBase + i });
                    }
                }
            }
            else if (_family == FamHornet)
            {
                // Hornet rows in order: -9 saturation, -10 hue, -11 brightness.
                foreach (int sel in new[] { -9, -10, -11 }) _cvRows.Add(new Target { Sel = sel });
            }
            else
            {
                _cvRows.Add(new Target { Caption = true, Text = Loc.T("Slash") });
                foreach (int sel in new[] { -3, -4, -5 }) _cvRows.Add(new Target { Sel = sel });
                _cvRows.Add(new Target { Caption = true, Text = Loc.T("Poison") });
                foreach (int sel in new[] { -6, -7, -8 }) _cvRows.Add(new Target { Sel = sel });
            }
            // The rows are rebuilt only when the family, the scene or a palette size changes.
            string sig = _family + "|" + _paletteScene + "|" + _palette.Count + "|" + _pPalette.Count;
            if (sig != _cvSig)
            {
                _cvSig = sig;
                // Kind 1 marks caption rows and 0 target rows, matching MakeTargetRow.
                var kinds = new List<int>(_cvRows.Count);
                var sizes = new List<float>(_cvRows.Count);
                foreach (var t in _cvRows)
                {
                    kinds.Add(t.Caption ? 1 : 0);
                    // Heights per row: 26 for captions, 50 for rows with a sub-line, 34 for the
                    // rest, each scaled.
                    sizes.Add(FabricUI.S(t.Caption ? CaptionH : HasSub(t.Sel) ? RowSubH : RowH));
                }
                _cvList.SetItems(kinds, sizes);
            }
            else _cvList.Rebind();

            // One-shot: scroll to a selection made from a world pick.
            if (_cvReveal)
            {
                _cvReveal = false;
                // Captions carry no selection, so they are skipped when finding the row to scroll
                // to.
                int at = _cvRows.FindIndex(r => !r.Caption && r.Sel == _selSwatch);
                if (at >= 0) _cvList.ScrollTo(at);
            }
            // The editor is refreshed last, after the selection and family have settled.
            RefreshEditor();
        }

        // Entries with a second line.
        private static bool HasSub(int sel) => sel >= 0 || sel == -2 || IsHeroSel(sel) || sel == -8;

        /// <summary>
        /// Splits the localized sentence at "{1}" so the hex and swatch can follow the label on one
        /// row. With "{0} is drawn with {1}." and label Rock, the label reads "Rock is drawn with"
        /// and the hex label "#4A6B8CFF." A translation without "{1}" keeps the whole sentence
        /// before and shows only the hex after.
        /// </summary>
        private static void RefreshCard()
        {
            var s = _pickSource;
            string suffix = Loc.T("{0} is drawn with {1}.");
            int token = suffix.IndexOf("{1}", StringComparison.Ordinal);
            string before = token >= 0
                ? string.Format(suffix.Substring(0, token), s.Label).TrimEnd()
                : string.Format(suffix, s.Label, "");
            string after = token >= 0
                ? RecolourHandler.ToHex(s.Color) + suffix.Substring(token + 3)
                : RecolourHandler.ToHex(s.Color);
            // The swatch and hex are the last thing on the row, and both report the
            // pick, so they stay and the label is what gives way, fit or clipped.
            _cvCardAfter.text = after;
            // Example: a 300-unit card, 52 units for padding and the swatch, and a 90-unit hex
            // label leave 158 for the label.
            float room = _cvCard.GetComponent<RectTransform>().rect.width
                       - FabricUI.S(52f) - _cvCardAfter.preferredWidth;
            FitOrSet(_cvCardBefore, before, room);
            // Caps the label's preferred width at the room, or leaves it to layout when the card
            // has no width yet.
            FabricUI.AddLayout(_cvCardBefore.gameObject).preferredWidth = room > 1f
                ? Mathf.Min(_cvCardBefore.preferredWidth, room) : -1f;
            _cvCardSwatch.color = Opaque(s.Color);
            // A pick from another scene explains its global rule; otherwise Others 3 reads "3
            // other objects" and "all 4".
            _cvCardReach.text = !s.SceneOwned
                ? Loc.T("It is not part of this scene: its rule goes to every scene.")
                : s.Others > 0
                    ? string.Format(Loc.T("So are {0} other objects in this scene: a rule on this color recolors all {1}."), s.Others, s.Others + 1)
                    : Loc.T("Nothing else in this scene uses it.");
            // Keeps the switch in step with _outlineOn, which ClearPick, a rescan and a new pick
            // turn off.
            if (_cvOutline.On != _outlineOn) _cvOutline.Set(_outlineOn);
        }

        // Row kinds: 1 is a caption naming the section, 0 a selectable target.
        private static RectTransform MakeTargetRow(int kind, Transform parent)
        {
            // Both kinds are built once and reused; BindTargetRow finds children by the names set
            // here, such as Text, Lead/Swatch and Rule/Dots, so renaming them breaks binding.
            if (kind == 1)
            {
                var h = FabricUI.CreateHorizontalGroup(parent, "Caption", 0f,
                    new RectOffset(FabricUI.SI(8f), FabricUI.SI(8f), FabricUI.SI(6f), 0));
                KitParts.Label(h.transform, "", 13, GUIHelper.ColFaint).name = "Text";
                return (RectTransform)h.transform;
            }

            var row = FabricUI.CreateHorizontalGroup(parent, "Target", 10f,
                new RectOffset(FabricUI.SI(8f), FabricUI.SI(8f), FabricUI.SI(6f), FabricUI.SI(6f)));
            // Makes the row show the selected state that BindTargetRow sets through MarkSelected.
            KitParts.SelectableRow(row);

            // A lever has no colour, so it shows an icon in the swatch slot. One lead slot
            // keeps names on the same x.
            var lead = new GameObject("Lead", typeof(RectTransform));
            lead.transform.SetParent(row.transform, false);
            FabricUI.AddLayout(lead, FabricUI.S(22), FabricUI.S(22), FabricUI.S(22), -1f, -1f);
            var sw = Swatch(lead.transform, "Swatch", 18, 18);
            sw.rectTransform.anchoredPosition = Vector2.zero;
            var lIcon = KitParts.Icon(lead.transform, null, GUIHelper.ColMuted, 18);
            lIcon.name = "Icon";
            // The icon ignores layout and is centred by its anchors, so it overlays the swatch's
            // place instead of adding width.
            FabricUI.AddLayout(lIcon.gameObject, preferredWidth: -1f, preferredHeight: -1f,
                minWidth: -1f, minHeight: -1f, flexibleWidth: -1f, flexibleHeight: -1f, ignoreLayout: true);
            lIcon.rectTransform.anchorMin = lIcon.rectTransform.anchorMax = lIcon.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            lIcon.rectTransform.sizeDelta = new Vector2(FabricUI.S(18), FabricUI.S(18));

            var texts = FabricUI.CreateVerticalGroup(row.transform, "Text", 1f);
            // Centered vertically, left-aligned, so one- and two-line rows start at the same x.
            ((VerticalLayoutGroup)texts.GetComponent<LayoutGroup>()).childAlignment = TextAnchor.MiddleLeft;
            FabricUI.AddLayout(texts, 0f, -1f, -1f, -1f, 1f, -1f);
            var name = KitParts.Label(texts.transform, "", 16, GUIHelper.ColText);
            name.name = "Name";
            KitParts.Clip(name);
            var sub = KitParts.Label(texts.transform, "", 14, GUIHelper.ColMuted);
            sub.name = "Sub";
            KitParts.Clip(sub);
            var rule = FabricUI.CreateHorizontalGroup(row.transform, "Rule", 4f);
            ((HorizontalLayoutGroup)rule.GetComponent<LayoutGroup>()).childAlignment = TextAnchor.MiddleRight;
            // Fixed 104-unit rule column holding the arrow, the rule swatch and the tier dots.
            FabricUI.AddLayout(rule, FabricUI.S(104), -1f, FabricUI.S(104), -1f, -1f, -1f);
            var ruleValue = KitParts.Label(rule.transform, "", 13, GUIHelper.ColConfirmText);
            ruleValue.name = "Value";
            var ruleSw = Swatch(rule.transform, "RuleSwatch", 14, 14);
            FabricUI.AddLayout(ruleSw.gameObject, FabricUI.S(14), FabricUI.S(14), FabricUI.S(14), -1f, -1f);
            var dots = FabricUI.CreateHorizontalGroup(rule.transform, "Dots", 3f);
            ((HorizontalLayoutGroup)dots.GetComponent<LayoutGroup>()).childAlignment = TextAnchor.MiddleRight;
            // Four dots, in order Base, tier 0, tier 1 and tier 2+.
            for (int d = 0; d < 4; d++) Dot(dots.transform);
            KitTip.Set(dots, Loc.T("Rules per silk tier: Base, 0, 1, 2+"));
            return (RectTransform)row.transform;
        }

        /// <summary>
        /// Small rounded colour well with a faint border; it takes no raycasts, so clicks reach the
        /// row.
        /// </summary>
        private static Image Swatch(Transform parent, string name, float w, float h)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var sw = go.AddComponent<Image>();
            sw.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(3), FabricUI.SI(8));
            sw.type = Image.Type.Sliced;
            sw.raycastTarget = false;
            FabricUI.AddBorder(go, new Color(1f, 1f, 1f, 0.18f), 3, 1);
            var rt = (RectTransform)go.transform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(FabricUI.S(w), FabricUI.S(h));
            return sw;
        }

        // One dot per silk tier, filled when that tier has a filed rule.
        private static void Dot(Transform parent)
        {
            // Fill starts unset; BindTargetRow colours a dot for a tier with a rule and clears it
            // otherwise, so only the border shows.
            var go = new GameObject("Dot", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            FabricUI.AddLayout(go, FabricUI.S(7), FabricUI.S(7), FabricUI.S(7), FabricUI.S(7), -1f, -1f);
            var img = go.AddComponent<Image>();
            img.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(4), FabricUI.SI(8));
            img.type = Image.Type.Sliced;
            img.raycastTarget = false;
            FabricUI.AddBorder(go, GUIHelper.ColConfirm, 4, 2);
        }

        private static void BindTargetRow(RectTransform row, int i)
        {
            // Ignores an index past the current rows.
            if (i >= _cvRows.Count) return;
            // Each branch below fills the locals, then the shared code after the chain applies
            // them to the row.
            var target = _cvRows[i];
            if (target.Caption)
            {
                row.Find("Text").GetComponent<Text>().text = target.Text;
                return;
            }
            int sel = target.Sel;
            var sw = row.Find("Lead/Swatch").GetComponent<Image>();
            var icon = row.Find("Lead/Icon").GetComponent<Image>();
            var nameText = row.Find("Text/Name").GetComponent<Text>();
            var subText = row.Find("Text/Sub").GetComponent<Text>();
            var ruleValue = row.Find("Rule/Value").GetComponent<Text>();
            var ruleSw = row.Find("Rule/RuleSwatch").GetComponent<Image>();
            var dots = row.Find("Rule/Dots");
            // well fills the lead swatch, ruleWell the rule swatch; icn names a lead icon; value
            // is rule text for lever rows.
            Color? well = null, ruleWell = null;
            string icn = null, name, sub = null, value = null;
            Color nameCol = GUIHelper.ColText;
            int nameSize = 16;
            bool tierDots = false;
            if (sel == -2)
            {
                // Shows the ambient the scene starts with; its rule, if any, appears in the rule
                // swatch.
                well = RecolourHandler.CurrentAmbientVanilla;
                name = Loc.T("Scene ambient");
                sub = Loc.T("Whole scene, characters included");
                ruleWell = _rootAmbient;
            }
            else if (sel >= 0 && sel < _palette.Count)
            {
                var e = _palette[sel];
                well = e.Color;
                // Compared through the hex text, so only a colour that rounds to full white and
                // full alpha counts as untinted.
                bool untinted = RecolourHandler.ToHex(e.Color) == "#FFFFFFFF";
                name = $"{RecolourHandler.ToHex(e.Color)}  <color=#8F8F97>×{e.Count}</color>";
                nameSize = 14;
                // Untinted isn't a source colour to recolour; nudge the eye and explain.
                if (untinted) nameCol = GUIHelper.ColWarn;
                // The picked row's sub-line names the picked object instead of the scan's sample
                // name.
                bool pickedRow = _pickSource != null && _pickSource.Index == sel;
                sub = untinted ? Loc.T("untinted default — matches most of the scene")
                    : pickedRow ? string.Format(Loc.T("{0} · picked"), _pickSource.Label) : e.Sub;
                // The rule swatch shows the scene root rule for this colour; a global rule is not
                // shown here.
                if (TryRootRule(e.Color, out var oldRule)) ruleWell = oldRule;
            }
            else if (IsParticleSel(sel))
            {
                var e = _pPalette[sel - ParticleBase];
                well = e.Color;
                name = $"{RecolourHandler.ToHex(e.Color)}  <color=#8F8F97>×{e.Count}</color>";
                nameSize = 14;
                sub = e.Sub;
                if (TryRootParticleRule(e.Color, out var oldPRule)) ruleWell = oldPRule;
            }
            else if (IsHeroSel(sel))
            {
                var lever = HeroLeverOf(sel);
                icn = lever == HeroLever.Hue ? "color-filter"
                    : lever == HeroLever.Brightness ? "sun" : "droplet-half-2";
                name = lever == HeroLever.Hue ? Loc.T("Hue@hero", "Hue")
                    : lever == HeroLever.Brightness ? Loc.T("Brightness@hero", "Brightness") : Loc.T("Saturation@hero", "Saturation");
                sub = lever == HeroLever.Hue ? Loc.T("0 = no shift")
                    : lever == HeroLever.Brightness
                        ? (HeroColourHandler.BrightnessAvailable ? Loc.T("1 = unchanged") : Loc.T("Not available"))
                        : string.Format(Loc.T("The game uses {0} here"), HeroColourHandler.GameValue(lever).ToString("0.00"));
                // The value column shows the rule from the lever-only lookup; the tier dots below
                // check each tier.
                var rule = HeroColourHandler.RootRule(lever);
                if (rule != null)
                {
                    // Hue shows a sign: 0.25 as "+0.25", -0.1 as "-0.10", 0 as "0.00"; the other
                    // levers show two decimals.
                    value = "→ " + (lever == HeroLever.Hue
                        ? rule.Value.ToString("+0.00;-0.00;0.00")
                        : rule.Value.ToString("0.00"));
                }

                if (HeroColourHandler.TiersOn)
                {
                    tierDots = true;
                    // Dot t maps to tier null for Base, then 0, 1 and 2 for the "2+" dot.
                    for (int t = 0; t < 4; t++)
                    {
                        int? tier = t == 0 ? (int?)null : t - 1;
                        bool filed = HeroColourHandler.RootRule(lever, tier) != null;
                        dots.GetChild(t).GetComponent<Image>().color = filed ? GUIHelper.ColConfirm : Color.clear;
                    }
                }
            }
            else if (IsSlash(sel))
            {
                var key = SlashKeyFor(sel);
                well = SlashColourHandler.VanillaFor(key);
                name = sel == -3 ? Loc.T("Base@slash", "Base") : sel == -4 ? Loc.T("Fire@slash", "Fire") : Loc.T("Poison@slash", "Poison");
                ruleWell = SlashRootRuleCached(key);
            }
            else if (IsPoisonColor(sel))
            {
                var key = PoisonKeyFor(sel);
                well = PoisonTintHandler.VanillaFor(key);
                name = sel == -6 ? Loc.T("Tint@poison", "Tint") : Loc.T("Hero@poison", "Hero");
                ruleWell = PoisonRootRuleCached(key);
            }
            else // -8 poison hue
            {
                icn = "flask";
                name = Loc.T("Hue@poison", "Hue");
                sub = Loc.T("Per tool");
                // The hue row counts tools with a hue rule: one reads "1 tool", three "3 tools",
                // none leaves the column empty.
                int n = _rootPoisonHue.Count;
                if (n > 0) value = "→ " + (n == 1 ? string.Format(Loc.T("{0} tool"), 1)
                    : string.Format(Loc.T("{0} tools"), n));
            }
            // Swatches are drawn opaque so a low-alpha colour is still visible as a colour.
            sw.gameObject.SetActive(well != null); if (well != null) sw.color = Opaque(well.Value);
            icon.gameObject.SetActive(icn != null); if (icn != null) icon.sprite = KitAssets.ButtonIcon(icn);

            nameText.fontSize = FabricUI.FontSize(nameSize);
            nameText.color = nameCol;
            // Room for the name is the row width minus 162: 16 padding, the 22 lead slot, the 104
            // rule column and two 10-unit gaps.
            float room = row.rect.width - FabricUI.S(162f);
            // Palette and particle names, the only size-14 names, are set as is; other names are
            // fitted to the room.
            if (nameSize == 14) nameText.text = name; else FitOrSet(nameText, name, room);
            subText.gameObject.SetActive(sub != null);
            if (sub != null) FitOrSet(subText, sub, room);
            // A rule colour shows an arrow beside its swatch; lever rows show their value text;
            // otherwise the column is empty.
            ruleValue.text = ruleWell != null ? "→" : value ?? "";
            ruleSw.gameObject.SetActive(ruleWell != null); if (ruleWell != null) ruleSw.color = Opaque(ruleWell.Value);
            dots.gameObject.SetActive(tierDots);
            KitParts.MarkSelected(row, sel == _selSwatch);
            // The handler is replaced on every bind, so a pooled row always selects the target it
            // currently shows.
            row.GetComponent<KitClickable>().Click = () => { Select(sel); RefreshColors(); };
        }

        // ----- Editor -----
        private static void BuildEditor(Transform col)
        {
            // Builds the editor shared by all families; RefreshEditor shows the parts that fit the
            // selection.
            var editor = FabricUI.CreateColumn(col, "Editor", 10f, null);
            var head = KitParts.Row(editor.transform, "Head", 8f);
            _edTitle = KitParts.Label(head, "", 16, GUIHelper.ColText);
            _edTitle.fontStyle = FontStyle.Bold;
            KitParts.Clip(_edTitle);
            FabricUI.AddLayout(_edTitle.gameObject, 0f, -1f, -1f, -1f, 1f, -1f);
            _edWhereChip = FabricUI.CreateHorizontalGroup(head, "Where", 0f,
                new RectOffset(FabricUI.SI(10f), FabricUI.SI(10f), FabricUI.SI(3f), FabricUI.SI(3f)));
            _edWhereChip.AddComponent<Image>().color = Color.clear;
            FabricUI.AddBorder(_edWhereChip, GUIHelper.ColBorderHi, 12, 1);
            _edWhere = KitParts.Label(_edWhereChip.transform, "", 14, GUIHelper.ColMuted);
            _edNote = KitParts.Label(editor.transform, "", 14, GUIHelper.ColFaint, true);

            _edScopeRow = ContextRow(editor.transform, Loc.T("Scope"));
            // Switching scope clears the live preview, which was applied under the other scope,
            // and ends previewing.
            _edScope = KitSegmented.Create(_edScopeRow.transform, new[] { Loc.T("This scene"), Loc.T("Every scene") }, 0, i =>
            {
                _globalSel = i == 1;
                RecolourHandler.ClearPreview();
                _edPreviewing = false;
                _edJust = null;
                RefreshColors();
            });
            FabricUI.AddLayout(_edScope.Root, 0f, -1f, -1f, -1f, 1f, -1f);

            _edTierRow = ContextRow(editor.transform, Loc.T("Tier"));
            // Segment 0 is Base, stored as null; segments 1 to 3 store tiers 0, 1 and 2. The lever
            // value is reseeded for the new tier.
            _edTier = KitSegmented.Create(_edTierRow.transform, new[] { Loc.T("Base@tier", "Base"), "0", "1", "2+" }, 0, i =>
            {
                _heroTier = i == 0 ? (int?)null : i - 1;
                HeroColourHandler.ClearPreview();
                _heroInit = false;
                _edPreviewing = false;
                _edJust = null;
                OnSelected();
                RefreshColors();
            });
            FabricUI.AddLayout(_edTier.Root, 0f, -1f, -1f, -1f, 1f, -1f);

            _edToolRow = ContextRow(editor.transform, Loc.T("Tool"));
            // Steps through the tools seen this session via CycleTool.
            _edTool = KitButton.Create(_edToolRow.transform, "Tool", "", CycleTool, KitVariant.Default, KitSize.Small, "chevron-right",
                Loc.T("Tools whose poison hue the game read this session"));
            KitParts.Share(_edTool, 1f);

            _edColor = FabricUI.CreateVerticalGroup(editor.transform, "Color", 8f, null);
            var swatches = KitParts.Row(_edColor.transform, "Swatches", 8f);
            _edVanilla = BodySwatch(swatches, Loc.T("Vanilla"));
            KitParts.Label(swatches, "→", 14, GUIHelper.ColFaint);
            _edPreview = BodySwatch(swatches, Loc.T("Preview"));
            KitParts.Spacer(swatches);
            // Accepts the hex text as it is typed; OnHexTyped applies it when it parses.
            var hex = FabricUI.CreateInputField(swatches, "Hex", "#RRGGBB", null);
            FabricUI.AddLayout(hex, FabricUI.S(110f), FabricUI.S(28f), FabricUI.S(110f), FabricUI.S(28f), -1f, -1f);
            _edHex = hex.GetComponent<InputField>();
            _edHex.textComponent.fontSize = FabricUI.FontSize(14);
            _edHexEdge = FabricUI.AddBorder(hex, Color.clear, 3, 1);
            _edHex.onValueChanged.AddListener(OnHexTyped);
            // Leaving the field clears the error edge and rewrites all fields from _customC, so
            // unparsed text gives way to the last valid colour.
            _edHex.onEndEdit.AddListener(_ =>
            {
                _edHexEdge.color = Color.clear;
                ShowColor(false, -1);
            });

            var channels = new[] { "R", "G", "B", "A" };
            for (int c = 0; c < 4; c++)
            {
                int ch = c;
                var chRow = KitParts.Row(_edColor.transform, "Channel" + channels[c], 10f);
                FabricUI.AddLayout(KitParts.Label(chRow, channels[c], 14, GUIHelper.ColMuted).gameObject,
                    FabricUI.S(16f), -1f, FabricUI.S(16f), -1f, -1f, -1f);
                // Slider moves report whole values from 0 to 255 to OnChannel.
                _edCh[c] = KitSlider.Create(chRow, 0f, 255f, 0f, v => OnChannel(ch, v, false));
                _edCh[c].wholeNumbers = true;
                var field = FabricUI.CreateInputField(chRow, "Value", "", null);
                FabricUI.AddLayout(field, FabricUI.S(56f), FabricUI.S(CaptionH), FabricUI.S(56f), FabricUI.S(CaptionH), -1f, -1f);
                _edChField[c] = field.GetComponent<InputField>();
                _edChField[c].textComponent.alignment = TextAnchor.MiddleRight;
                _edChField[c].textComponent.fontSize = FabricUI.FontSize(13);
                _edChField[c].contentType = InputField.ContentType.IntegerNumber;
                // Typed text is parsed and clamped, so 300 becomes 255; text that does not parse,
                // such as an empty field, is ignored until editing ends.
                _edChField[c].onValueChanged.AddListener(t =>
                {
                    if (int.TryParse(t, out var typed)) OnChannel(ch, Mathf.Clamp(typed, 0, 255), true);
                });
                // Leaving a channel field rewrites every field, replacing unparsed or clamped text
                // with the real value.
                _edChField[c].onEndEdit.AddListener(_ => ShowColor(false, -1));
                if (c == 3) _edAlphaGroup = chRow.gameObject.AddComponent<CanvasGroup>();
            }

            _edLeverBox = FabricUI.CreateVerticalGroup(editor.transform, "LeverBox", 8f, null);
            _edLever = KitLever.Create(_edLeverBox.transform);
            _edLever.Changed = OnLever;
            _edOwnRow = KitParts.Row(_edLeverBox.transform, "OwnRow", 0f).gameObject;
            // Sets the saturation lever to 0, the value at which the notes say Hornet shows the
            // art's own colours.
            _edOwn = KitButton.Create(_edOwnRow.transform, "Own", Loc.T("Your art's own colors · 0"), () => _edLever.Set(0f, true),
                KitVariant.Default, KitSize.Small, null, null);

            // Flexible spacer keeps the footer at the editor's bottom.
            var spacer = new GameObject("Spacer", typeof(RectTransform));
            spacer.transform.SetParent(editor.transform, false);
            FabricUI.AddLayout(spacer, flexibleWidth: -1, flexibleHeight: 1f);

            var footer = KitParts.Row(editor.transform, "Footer", 8f);
            _edRemove = KitButton.Create(footer, "Remove", Loc.T("Remove rule"), null, KitVariant.Danger, KitSize.Small, "trash", null);
            // Removal runs through the button's armed step, with its own label and 3-second value,
            // rather than a plain click handler.
            _edRemove.Arm(Loc.T("Click to remove"), 3f, RemoveHere);
            _edState = KitParts.Label(footer, "", 14, GUIHelper.ColFaint, true);
            FabricUI.AddLayout(_edState.gameObject, 0f, -1f, -1f, -1f, 1f, -1f);
            _edRevert = KitButton.Create(footer, "Revert", Loc.T("Revert"), RevertHere, KitVariant.Default, KitSize.Small, null, null);
            // Writing is enabled only while previewing, by RefreshEditor.
            _edWrite = KitButton.Create(footer, "Write", Loc.T("Write rule"), WriteHere, KitVariant.Primary, KitSize.Normal, null, null);
            _edWrite.FixedHeight = 32f;
            _edWrite.SetVariant(KitVariant.Primary, true);
        }

        /// <summary>
        /// A row with a fixed 52-unit muted label, so the Scope, Tier and Tool controls start at
        /// the same x.
        /// </summary>
        private static GameObject ContextRow(Transform parent, string label)
        {
            var row = KitParts.Row(parent, label, 8f);
            FabricUI.AddLayout(KitParts.Label(row, label, 14, GUIHelper.ColMuted).gameObject,
                FabricUI.S(52f), -1f, FabricUI.S(52f), -1f, -1f, -1f);
            return row.gameObject;
        }

        /// <summary>
        /// The editor's larger before and after swatches, 44 by 28 units, each with a tooltip
        /// naming it.
        /// </summary>
        private static Image BodySwatch(Transform parent, string tip)
        {
            var go = new GameObject("Swatch", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            FabricUI.AddLayout(go, FabricUI.S(44f), FabricUI.S(28f), FabricUI.S(44f), FabricUI.S(28f), -1f, -1f);
            var img = go.AddComponent<Image>();
            img.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(4), FabricUI.SI(10));
            img.type = Image.Type.Sliced;
            FabricUI.AddBorder(go, new Color(1f, 1f, 1f, 0.18f), 4, 1);
            KitTip.Set(go, tip);
            return img;
        }

        /// <summary>
        /// Ends previewing and clears the status line, then seeds the lever value for a Hornet
        /// lever or the poison hue, once per selection while its init flag is false.
        /// </summary>
        private static void OnSelected()
        {
            _edPreviewing = false;
            _edJust = null;
            if (IsHeroSel(_selSwatch) && !_heroInit)
            {
                // Reads the value in effect for this lever and tier, so the lever starts where
                // Hornet currently looks.
                _heroVal = HeroColourHandler.Effective(HeroLeverOf(_selSwatch), _heroTier);
                _heroInit = true;
                _heroDirty = false;
            }
            if (_selSwatch == -8 && !_poisonHueInit)
            {
                // Reads the hue in effect for the current tool, or for all tools when none is
                // chosen.
                _poisonHue = PoisonTintHandler.EffectiveHue(_poisonHueTool);
                _poisonHueInit = true;
                _poisonHueDirty = false;
            }
            if (_edRemove != null)
            {
                _edRemove.Interactable = false;
                _edRemove.Interactable = true;
            }
            // Forces RefreshEditor to reseed the fields for the new selection.
            _cvShownSel = int.MinValue;
        }

        // Hornet's levers and the poison hue are edited with a lever, not a colour.
        private static bool LeverTarget => IsHeroSel(_selSwatch) || _selSwatch == -8;

        /// <summary>
        /// Titles, scope, tier and tool rows, the colour or lever editor and the footer are all
        /// derived from _selSwatch here; fields are reseeded only when the selection changed, so
        /// typing is not overwritten by each refresh.
        /// </summary>
        private static void RefreshEditor()
        {
            if (_edTitle == null) return;
            var scene = ActiveScene;
            int sel = _selSwatch;
            bool lever = LeverTarget;
            // Palette and particle rows count only while the palette belongs to the active scene,
            // since their indices point into it.
            bool palette = sel >= 0 && sel < _palette.Count && _paletteScene == scene;
            bool particle = IsParticleSel(sel) && _paletteScene == scene;
            string title = sel == -2 ? Loc.T("Scene ambient")
                : palette ? string.Format(Loc.T("Palette · {0}"), RecolourHandler.ToHex(_palette[sel].Color))
                : particle ? string.Format(Loc.T("Particles · {0}"), RecolourHandler.ToHex(_pPalette[sel - ParticleBase].Color))
                : IsSlash(sel) ? string.Format(Loc.T("Slash · {0}"),
                    sel == -3 ? Loc.T("Base@slash", "Base") : sel == -4 ? Loc.T("Fire@slash", "Fire") : Loc.T("Poison@slash", "Poison"))
                : IsPoisonColor(sel) ? string.Format(Loc.T("Poison · {0}"),
                    sel == -6 ? Loc.T("Tint@poison", "Tint") : Loc.T("Hero@poison", "Hero"))
                : sel == -8 ? string.Format(Loc.T("Poison · {0}"), Loc.T("Hue@poison", "Hue"))
                : IsHeroSel(sel) ? string.Format(Loc.T("Hornet · {0}"),
                    HeroLeverOf(sel) == HeroLever.Hue ? Loc.T("Hue@hero", "Hue")
                    : HeroLeverOf(sel) == HeroLever.Brightness ? Loc.T("Brightness@hero", "Brightness")
                    : Loc.T("Saturation@hero", "Saturation"))
                : "";
            FitOrSet(_edTitle, title, _edTitle.rectTransform.rect.width);
            // Ambient, scene-scoped palette rows and particle rows are per scene; every other
            // target, and global palette rows, apply to every scene.
            bool thisScene = sel == -2 || palette && !_globalSel || particle;
            _edWhere.text = thisScene ? Loc.T("This scene") : Loc.T("Every scene");
            KitTip.Set(_edWhereChip, RuleFileFor(sel, scene));
            _edNote.text = NoteFor(sel);
            // Scope choice exists only for palette rows; particles have no every-scene scope.
            _edScopeRow.SetActive(palette);
            if (palette && _edScope.Selected != (_globalSel ? 1 : 0)) _edScope.Select(_globalSel ? 1 : 0);

            bool tiers = IsHeroSel(sel) && HeroColourHandler.TiersOn;
            _edTierRow.SetActive(tiers);
            if (tiers)
            {
                // Tier null shows segment 0; tier 0, 1 and 2 show segments 1, 2 and 3.
                int shown = _heroTier == null ? 0 : _heroTier.Value + 1;
                if (_edTier.Selected != shown) _edTier.Select(shown);
                var heroLever = HeroLeverOf(sel);
                for (int t = 0; t < 4; t++)
                {
                    int? tier = t == 0 ? (int?)null : t - 1;
                    string label = t == 0 ? Loc.T("Base@tier", "Base") : t == 3 ? "2+" : (t - 1).ToString();
                    // A bullet after a segment label marks a tier that already has a rule on file.
                    _edTier.SetLabel(t, HeroColourHandler.RootRule(heroLever, tier) != null ? label + " •" : label);
                }
            }
            _edToolRow.SetActive(sel == -8);
            // Without a chosen tool the button reads "All tools".
            if (sel == -8) _edTool.SetLabel(_poisonHueTool ?? Loc.T("All tools"));

            _edColor.SetActive(!lever);
            _edLeverBox.SetActive(lever);
            // Reseeding only on a selection change keeps the fields steady while the artist edits.
            if (sel != _cvShownSel)
            {
                _cvShownSel = sel;
                if (lever) ShowLever(sel); else ShowColor(false, -1);
            }
            if (!lever)
            {
                // Vanilla swatch from VanillaOf; the preview swatch from the colour being edited,
                // both opaque.
                _edVanilla.color = Opaque(VanillaOf(sel));
                _edPreview.color = Opaque(_customC);
                // The ambient has no alpha.
                _edAlphaGroup.alpha = sel == -2 ? 0.45f : 1f;
                _edAlphaGroup.blocksRaycasts = sel != -2;
            }
            else if (sel == -9)
            {
                // The Own button is highlighted while the saturation lever sits within 0.005 of 0.
                var variant = Mathf.Abs(_edLever.Value) < 0.005f ? KitVariant.Confirm : KitVariant.Default;
                if (_edOwn.Variant != variant) _edOwn.SetVariant(variant, true);
            }

            // The brightness lever, -11, is locked where the handler reports it unavailable, and
            // writing is blocked with it.
            bool unavailable = sel == -11 && !HeroColourHandler.BrightnessAvailable;
            _edLever.Interactable = !unavailable;
            bool hasRule = HasRuleFor(sel, scene);
            _edRemove.Interactable = hasRule;
            _edRevert.Interactable = _edPreviewing;
            _edWrite.Interactable = _edPreviewing && !unavailable;
            // Previewing outranks the one-shot status, which outranks the rule-on-file state.
            _edState.text = _edPreviewing ? Loc.T("Previewing · not written")
                : _edJust ?? (hasRule ? Loc.T("Rule on file") : Loc.T("Vanilla · no rule"));
            _edState.color = _edPreviewing ? GUIHelper.ColWarn
                : _edJust != null || hasRule ? GUIHelper.ColConfirmText : GUIHelper.ColFaint;
        }

        /// <summary>
        /// Color is a struct, so the caller's colour keeps its alpha.
        /// </summary>
        private static Color Opaque(Color c)
        {
            c.a = 1f;
            return c;
        }

        /// <summary>
        /// The colour a rule replaces: ambient, effect vanilla, particle or palette colour. Lever
        /// targets and out-of-range rows give white.
        /// </summary>
        private static Color VanillaOf(int sel)
        {
            if (sel == -2) return RecolourHandler.CurrentAmbientVanilla;
            if (IsSlash(sel)) return SlashColourHandler.VanillaFor(SlashKeyFor(sel));
            if (IsPoisonColor(sel)) return PoisonTintHandler.VanillaFor(PoisonKeyFor(sel));
            if (IsParticleSel(sel)) return _pPalette[sel - ParticleBase].Color;
            if (sel < 0 || sel >= _palette.Count) return Color.white;
            return _palette[sel].Color;
        }

        /// <summary>
        /// Explains each target's reach in the editor's note line; lever rows get their neutral
        /// value and limits.
        /// </summary>
        private static string NoteFor(int sel)
        {
            if (sel == -2) return Loc.T("The whole scene, characters included.");
            if (IsParticleSel(sel))
            {
                int count = _pPalette[sel - ParticleBase].Count;
                // One user reads as a singular sentence; more give the count and say a rule
                // recolours them all.
                return (count == 1 ? Loc.T("Used by one particle effect in this scene.")
                        : string.Format(Loc.T("Used by {0} particle effects in this scene: a rule recolors all of them."), count))
                    + " " + Loc.T("New particles show the change; the material's own tint stays.");
            }
            if (sel >= 0 && sel < _palette.Count)
            {
                if (RecolourHandler.ToHex(_palette[sel].Color) == "#FFFFFFFF")
                    return Loc.T("Untinted default: it matches most of the scene.");
                int count = _palette[sel].Count;
                return count == 1 ? Loc.T("Used by one object in this scene.")
                    : string.Format(Loc.T("Used by {0} objects in this scene: a rule recolors all of them."), count);
            }
            if (IsSlash(sel)) return Loc.T("The base color shows on your next swing.");
            if (IsPoisonColor(sel)) return Loc.T("HUD and inventory update live; spawned tools on their next spawn.");
            if (sel == -8)
            {
                string note = Loc.T("Per tool. Tools appear here once the game reads their poison hue.");
                // Adds the tool's vanilla hue when a tool is chosen and the handler knows its hue.
                if (_poisonHueTool != null && PoisonTintHandler.TryVanillaHue(_poisonHueTool, out var vanillaHue))
                    note += " " + string.Format(Loc.T("Vanilla {0}."), vanillaHue.ToString("0.00"));
                return note;
            }
            if (!IsHeroSel(sel)) return "";
            var lever = HeroLeverOf(sel);
            if (lever == HeroLever.Hue) return Loc.T("0 = no shift. Her body sprite only.");
            if (lever == HeroLever.Brightness)
            {
                if (HeroColourHandler.BrightnessAvailable)
                    return Loc.T("1 = unchanged. Only the colored parts: above 1 lightens toward white, below 1 darkens.");
                // Brightness has two reasons for being unavailable: a graphics API that cannot run
                // the pass, or an asset bundle older than this build.
                return TexUtil.ChromaLightUnsupported
                    ? string.Format(Loc.T("Not available: this graphics API ({0}) cannot run the pass."), SystemInfo.graphicsDeviceType)
                    : Loc.T("Not available: the stitchwork.assetbundle beside the DLL is older than this build.");
            }
            return string.Format(Loc.T("The game uses {0} in this area. At 0 Hornet shows your art's own colors; lower fades toward gray."),
                HeroColourHandler.GameValue(lever).ToString("0.00"));
        }

        /// <summary>
        /// Configures the lever's range, reset value and reset labels per target, then places it at
        /// the seeded value.
        /// </summary>
        private static void ShowLever(int sel)
        {
            if (sel == -8)
            {
                // Poison hue ranges from -1 to 1 and resets to 0.
                _edLever.Configure(-1f, 1f, 0f, string.Format(Loc.T("{0} · reset"), "0"), string.Format(Loc.T("Back to {0}"), "0"), false);
                _edLever.Set(_poisonHue, false);
                _edOwnRow.SetActive(false);
                return;
            }
            var lever = HeroLeverOf(sel);
            float game = HeroColourHandler.GameValue(lever);
            // Saturation resets to the game's current value for this area; hue resets to 0 and
            // brightness to 1.
            if (lever == HeroLever.Saturation)
            {
                _edLever.Configure(HeroColourHandler.Min(lever), HeroColourHandler.Max(lever), game, Loc.T("game · reset"),
                    string.Format(Loc.T("Back to the game's value, {0}"), game.ToString("0.00")), true);
            }
            else
            {
                string neutral = lever == HeroLever.Hue ? "0" : "1";
                _edLever.Configure(HeroColourHandler.Min(lever), HeroColourHandler.Max(lever), lever == HeroLever.Hue ? 0f : 1f,
                    string.Format(Loc.T("{0} · reset"), neutral), string.Format(Loc.T("Back to {0}"), neutral), false);
            }
            _edLever.Set(_heroVal, false);
            // Only saturation shows the Own button, with a tooltip naming the game's value.
            _edOwnRow.SetActive(lever == HeroLever.Saturation);
            if (lever == HeroLever.Saturation)
            {
                KitTip.Set(_edOwn.gameObject, string.Format(Loc.T("No boost: Hornet shows your sprites' colors as drawn. The game's {0} is tuned for its own art, so on custom art it pushes the colors further."),
                    game.ToString("0.00")));
            }
        }

        // Writes _customC into the hex field and channel rows, skipping the one being typed in.
        private static void ShowColor(bool skipHex, int skipChannel)
        {
            // Quiet mode makes OnHexTyped and OnChannel ignore the writes below, so showing a
            // colour does not count as an edit.
            _edQuiet = true;
            if (!skipHex)
            {
                _edHex.SetTextWithoutNotify(HexOf(_customC));
                _edHexEdge.color = Color.clear;
            }
            var values = new[] { _customC.r, _customC.g, _customC.b, _customC.a };
            for (int c = 0; c < 4; c++)
            {
                // Example: a channel of 0.2 shows 51, since 0.2 times 255 rounds to 51.
                int v = Mathf.RoundToInt(values[c] * 255f);
                _edCh[c].SetValueWithoutNotify(v);
                // The field being typed in keeps its text so the caret is not disturbed; its
                // slider still moves.
                if (c != skipChannel) _edChField[c].SetTextWithoutNotify(v.ToString());
            }
            _edQuiet = false;
        }

        // Drops an opaque alpha from the hex.
        private static string HexOf(Color c)
        {
            // Example: "#336699FF" becomes "#336699", while "#33669980" keeps its alpha; anything
            // not nine characters long is returned unchanged.
            string hex = RecolourHandler.ToHex(c);
            if (hex.Length != 9 || !hex.EndsWith("FF", StringComparison.OrdinalIgnoreCase)) return hex;
            return hex.Substring(0, 7);
        }

        private static void OnHexTyped(string t)
        {
            // Ignores the text ShowColor writes.
            if (_edQuiet) return;
            // Text that does not parse turns the edge red and leaves the colour as it was.
            if (!RecolourHandler.TryParseHex(t, out var c))
            {
                _edHexEdge.color = GUIHelper.ColDanger;
                return;
            }
            _edHexEdge.color = Color.clear;
            // The ambient has no alpha, so a typed alpha is dropped.
            if (_selSwatch == -2) c.a = 1f;
            // The hex field is skipped so typing is not rewritten mid-edit.
            Edit(c, true, -1);
        }

        /// <summary>
        /// v255 comes from a slider or a typed field; the field's index is passed on so its own
        /// text is not rewritten.
        /// </summary>
        private static void OnChannel(int ch, float v255, bool fromField)
        {
            if (_edQuiet) return;
            var c = _customC;
            // Example: a value of 128 becomes about 0.502 in the channel.
            float v = Mathf.Clamp(v255, 0f, 255f) / 255f;
            if (ch == 0) c.r = v;
            else if (ch == 1) c.g = v;
            else if (ch == 2) c.b = v;
            else c.a = v;
            Edit(c, false, fromField ? ch : -1);
        }

        /// <summary>
        /// Every colour edit passes through here: it stores the colour, marks the preview pending
        /// for PumpPreviews and starts previewing.
        /// </summary>
        private static void Edit(Color c, bool skipHex, int skipChannel)
        {
            // Editing the ambient would fight the neutral check's white ambient.
            if (_neutral && _selSwatch == -2)
            {
                // Turning the check off restores the previous ambient preview; the pending edit
                // then replaces it on the next pump.
                SetNeutralCheck(false);
                RefreshScenePanel();
            }
            _customC = c;
            _previewDirty = true;
            _edPreviewing = true;
            _edJust = null;
            ShowColor(skipHex, skipChannel);
            RefreshEditor();
        }

        private static void OnLever(float v)
        {
            // The hue and the hero value each keep their own dirty flag, so PumpPreviews applies
            // only the one that changed.
            if (_selSwatch == -8)
            {
                _poisonHue = v;
                _poisonHueDirty = true;
            }
            else if (IsHeroSel(_selSwatch))
            {
                // Editing saturation would fight the neutral check's saturation 0.
                if (_neutral && _selSwatch == -9)
                {
                    SetNeutralCheck(false);
                    RefreshScenePanel();
                }
                _heroVal = v;
                _heroDirty = true;
            }
            _edPreviewing = true;
            _edJust = null;
            RefreshEditor();
        }

        // Steps through the tools seen this session, then back to all tools.
        private static void CycleTool()
        {
            // Example with seen tools A and B: all tools, then A, then B, then all tools again. A
            // tool no longer listed gives -1, so the cycle restarts at A.
            var tools = PoisonTintHandler.SeenTools;
            int at = _poisonHueTool == null ? -1 : tools.IndexOf(_poisonHueTool);
            _poisonHueTool = at + 1 < tools.Count ? tools[at + 1] : null;
            // The old tool's hue preview is cleared before the new tool's value is seeded.
            PoisonTintHandler.ClearPreview();
            _poisonHueInit = false;
            OnSelected();
            RefreshColors();
        }

        // Applies pending previews, at most every 0.15 seconds each.
        internal static void PumpPreviews()
        {
            // Nothing to pump before the Colors screen exists.
            if (_cvList == null) return;
            float now = Time.realtimeSinceStartup;
            int sel = _selSwatch;
            // A colour edit waits while a lever target is selected; each kind keeps its own
            // 0.15-second timer.
            if (_previewDirty && now - _lastPreviewApply > 0.15f && !LeverTarget)
            {
                _previewDirty = false;
                _lastPreviewApply = now;
                // The vanilla colour is the key the handlers match to find the renderers or
                // particles to recolour.
                var old = VanillaOf(sel);
                if (sel == -2) RecolourHandler.SetAmbientPreview(_customC);
                else if (IsSlash(sel)) SlashColourHandler.SetPreview(SlashKeyFor(sel), _customC);
                else if (IsPoisonColor(sel)) PoisonTintHandler.SetPreview(PoisonKeyFor(sel), _customC);
                else if (IsParticleSel(sel)) RecolourHandler.SetParticlePreview(old, _customC, 0.05f);
                else if (sel >= 0 && sel < _palette.Count)
                {
                    if (_globalSel) RecolourHandler.SetGlobalPreview(old, _customC, 0.05f);
                    else RecolourHandler.SetPreview(old, _customC, 0.05f);
                }
            }
            // Hero previews go to the selected lever only; the tier is not passed to the preview.
            if (_heroDirty && now - _heroLastApply > 0.15f && IsHeroSel(sel))
            {
                _heroDirty = false;
                _heroLastApply = now;
                HeroColourHandler.SetPreview(HeroLeverOf(sel), _heroVal);
            }
            if (_poisonHueDirty && now - _poisonHueLastApply > 0.15f && sel == -8)
            {
                _poisonHueDirty = false;
                _poisonHueLastApply = now;
                PoisonTintHandler.SetHuePreview(_poisonHueTool, _poisonHue);
            }
        }

        /// <summary>
        /// Writes the edited value under the selection's key; for palette and particle rows the
        /// vanilla colour is the rule's old side.
        /// </summary>
        private static void WriteHere()
        {
            var scene = ActiveScene;
            int sel = _selSwatch;
            var old = VanillaOf(sel);
            if (sel == -2) RecolourHandler.WriteAmbientRule(scene, _customC);
            else if (IsSlash(sel)) SlashColourHandler.WriteRule(SlashKeyFor(sel), _customC);
            else if (IsPoisonColor(sel)) PoisonTintHandler.WriteRule(PoisonKeyFor(sel), _customC);
            else if (sel == -8) PoisonTintHandler.WriteHueRule(_poisonHueTool, _poisonHue);
            else if (IsHeroSel(sel)) HeroColourHandler.WriteRule(HeroLeverOf(sel), _heroTier, _heroVal);
            else if (IsParticleSel(sel)) RecolourHandler.WriteParticleRule(scene, old, _customC);
            else if (_globalSel) RecolourHandler.WriteGlobalRule(old, _customC);
            else RecolourHandler.WriteRule(scene, old, _customC);
            // Clearing the dirty flags keeps a pending throttled preview from being applied after
            // the write.
            _previewDirty = false;
            _heroDirty = false;
            _poisonHueDirty = false;
            // The caches are reloaded so the list, rule swatches and Remove button see the new
            // rule.
            RefreshRootRules(scene);
            _edPreviewing = false;
            _edJust = string.Format(Loc.T("Written to {0}"), System.IO.Path.GetFileName(RuleFileFor(sel, scene)));
            RefreshColors();
        }

        /// <summary>
        /// Clearing the init flags makes OnSelected read the lever values again, and Reselect
        /// reloads the rule or vanilla colour into _customC.
        /// </summary>
        private static void RevertHere()
        {
            int sel = _selSwatch;
            ClearColourPreviews();
            _heroInit = false;
            _poisonHueInit = false;
            Reselect(sel, ActiveScene);
            if (sel >= 0 && sel < _palette.Count && _globalSel && RecolourHandler.TryGetGlobalRule(_palette[sel].Color, out var gRule))
                _customC = gRule;
            OnSelected();
            RefreshColors();
        }

        /// <summary>
        /// Removes the rule under the same key WriteHere would use, then reloads the caches and
        /// reseeds the editor from what remains.
        /// </summary>
        private static void RemoveHere()
        {
            var scene = ActiveScene;
            int sel = _selSwatch;
            var old = VanillaOf(sel);
            if (sel == -2) RecolourHandler.RemoveAmbientRule(scene);
            else if (IsSlash(sel)) SlashColourHandler.RemoveRule(SlashKeyFor(sel));
            else if (IsPoisonColor(sel)) PoisonTintHandler.RemoveRule(PoisonKeyFor(sel));
            else if (sel == -8) PoisonTintHandler.RemoveRule(PoisonTintHandler.HueKey(_poisonHueTool));
            else if (IsHeroSel(sel)) HeroColourHandler.RemoveRule(HeroLeverOf(sel), _heroTier);
            else if (IsParticleSel(sel)) RecolourHandler.RemoveParticleRule(scene, old);
            else if (_globalSel) RecolourHandler.RemoveGlobalRule(old);
            else RecolourHandler.RemoveRule(scene, old);
            // Cache reloaded before Reselect so the selection reads the state after removal.
            RefreshRootRules(scene);
            _heroInit = false;
            _poisonHueInit = false;
            Reselect(sel, scene);
            OnSelected();
            _edJust = Loc.T("Rule removed");
            RefreshColors();
        }

        // Outer tab of the graphics page.
        internal static int Mode => _tab;
        /// <summary>
        /// Out-of-range modes clamp, so 7 becomes TabMaterials and -1 TabAnimation.
        /// </summary>
        internal static void SetMode(int mode) => _tab = Mathf.Clamp(mode, TabAnimation, TabMaterials);
        internal static void SwitchToT2DBrowser() => _tab = TabT2D;
        internal static void SwitchToAnimation() => _tab = TabAnimation;

        // Called after a world pick with a visible renderer. Joins _palette so the
        // list highlights it, and becomes the active swatch with its root rule (if
        // any) loaded.
        internal static void SelectColourFromWorldPick(SpriteRenderer sr)
        {
            // The Materials tab is chosen even when the renderer is null.
            _tab = TabMaterials;
            if (sr == null) return;
            var scene = SceneManager.GetActiveScene().name;
            bool sceneOwned = RecolourHandler.SceneOwned(sr.gameObject);
            int id = sr.GetInstanceID();
            // The live colour can already be another tool's preview; the vanilla
            // one for this renderer is what every scan and lookup keys on.
            Color col = RecolourHandler.TryGetVanilla(id, out var v) ? v
                      : RecolourHandler.TryGetGlobalFrom(id, out var g) ? g : sr.color;

            // A pick in a scene not yet scanned scans first, so the pick's row index refers to
            // this scene's palette.
            if (_paletteScene != scene) ScanPalette(scene);
            // The scan may have left this colour out; the pick adds it at the top.
            int i = _palette.FindIndex(p => RecolourHandler.Match(p.Color, col, tol: 0.05f));
            if (i < 0)
            {
                // Inserting at 0 moves every existing row down one; _members gets the same insert
                // so both lists stay aligned.
                _palette.Insert(0, (col, 1, sr.name));
                _members.Insert(0, new List<SpriteRenderer> { sr });
                i = 0;
            }
            SelectSwatch(i, scene);
            // A renderer outside the scene gets the every-scene scope, since a scene rule would
            // not reach it.
            _globalSel = !sceneOwned;

            var members = _members[i];
            _pickSource = new PickSource
            {
                Label = sr.name,
                Color = col,
                Renderer = sr,
                Index = i,
                SceneOwned = sceneOwned,
                Others = members.Contains(sr) ? members.Count - 1 : members.Count,
            };
            // Outlines start off and _cvReveal makes the next refresh scroll to the row.
            _outlineOn = false;
            _cvReveal = true;

            // SelectSwatch loaded only the scene root rule, so a global rule for this colour
            // replaces it in the editor.
            if (_globalSel && RecolourHandler.TryGetGlobalRule(col, out var gRule))
                _customC = gRule;
        }

        // Ignores an index outside the palette.
        private static void SelectSwatch(int i, string scene)
        {
            // An index outside the palette leaves the selection and editor state as they were.
            if (i < 0 || i >= _palette.Count) return;
            ClearColourPreviews();
            _selSwatch = i;
            _globalSel = false;
            var old = _palette[i].Color;
            // The editor starts from the root rule's new colour when one exists, else from the
            // row's vanilla colour.
            _customC = TryRootRule(old, out var rule) ? rule : old;
            _previewDirty = false;
        }

        // Near-exact root lookup; the tolerance absorbs 8-bit hex round-trip noise.
        private static bool TryRootRule(Color oldC, out Color newC)
        {
            // One 8-bit step is 1/255, about 0.0039, so a tolerance of 0.002 accepts colours
            // within about half a step; the first matching rule wins.
            foreach (var (oc, nc) in _rootRules)
            {
                if (!RecolourHandler.Match(oc, oldC, tol: 0.002f)) continue;
                newC = nc;
                return true;
            }
            newC = default;
            return false;
        }

        // Reverts every editor preview. The handlers' clears also drop the neutral
        // check's previews, so while it is on it is applied again.
        private static void ClearColourPreviews()
        {
            // Clears all four handlers' previews, whichever kind is selected.
            RecolourHandler.ClearPreview();
            SlashColourHandler.ClearPreview();
            PoisonTintHandler.ClearPreview();
            HeroColourHandler.ClearPreview();
            if (_neutral)
            {
                // The saved values are dropped: turning the check off afterwards clears the
                // previews instead of restoring ones just cleared.
                _ncSatWas = null; _ncAmbientWas = null;
                ApplyNeutral();
            }
        }

        /// <summary>
        /// Loads the ambient's root rule or current vanilla ambient, forced opaque since the
        /// ambient has no alpha.
        /// </summary>
        private static void SelectAmbient()
        {
            ClearColourPreviews();
            _selSwatch = -2;
            _customC = _rootAmbient ?? RecolourHandler.CurrentAmbientVanilla;
            _customC.a = 1f;
            _previewDirty = false;
        }

        /// <summary>
        /// Maps -3, -4 and -5 to the handler keys "base", "fire" and "poison"; any other value also
        /// gives "poison".
        /// </summary>
        private static string SlashKeyFor(int sel) => sel == -3 ? "base" : sel == -4 ? "fire" : "poison";
        /// <summary>
        /// Reads the cached rule for a slash key; null when none is on file.
        /// </summary>
        private static Color? SlashRootRuleCached(string key) => key == "base" ? _rootSlashBase : key == "fire" ? _rootSlashFire : _rootSlashPoison;

        /// <summary>
        /// Starts the editor from the cached slash rule, else the vanilla slash colour.
        /// </summary>
        private static void SelectSlash(int sel)
        {
            ClearColourPreviews();
            _selSwatch = sel;
            string key = SlashKeyFor(sel);
            var rule = SlashRootRuleCached(key);
            _customC = rule ?? SlashColourHandler.VanillaFor(key);
            _previewDirty = false;
        }

        /// <summary>
        /// Hornet's three levers: -9 saturation, -10 hue, -11 brightness.
        /// </summary>
        private static bool IsHeroSel(int sel) => sel == -9 || sel == -10 || sel == -11;

        /// <summary>
        /// Any value other than -10 and -11 maps to saturation.
        /// </summary>
        private static HeroLever HeroLeverOf(int sel) => sel == -10 ? HeroLever.Hue
            : sel == -11 ? HeroLever.Brightness : HeroLever.Saturation;

        /// <summary>
        /// No colour to load: the lever value is read in OnSelected once _heroInit is false.
        /// </summary>
        private static void SelectHero(int sel)
        {
            ClearColourPreviews();
            _selSwatch = sel;
            _heroInit = false; // the edit value syncs from the lever in OnSelected
        }

        /// <summary>
        /// -6 maps to "tint"; any other value to "herotint".
        /// </summary>
        private static string PoisonKeyFor(int sel) => sel == -6 ? "tint" : "herotint";
        /// <summary>
        /// Reads the cached rule for a poison key; null when none is on file.
        /// </summary>
        private static Color? PoisonRootRuleCached(string key) => key == "tint" ? _rootPoisonTint : _rootPoisonHero;

        /// <summary>
        /// Starts the editor from the cached poison rule, else the vanilla poison colour.
        /// </summary>
        private static void SelectPoison(int sel)
        {
            ClearColourPreviews();
            _selSwatch = sel;
            string key = PoisonKeyFor(sel);
            var rule = PoisonRootRuleCached(key);
            _customC = rule ?? PoisonTintHandler.VanillaFor(key);
            _previewDirty = false;
        }

        /// <summary>
        /// The hue is read again for the current tool in OnSelected.
        /// </summary>
        private static void SelectPoisonHue()
        {
            ClearColourPreviews();
            _selSwatch = -8;
            _poisonHueInit = false;
        }

        // ----- Particle colours -----
        // Particle rows sit at ParticleBase + index, clear of the negative selections.
        private static bool IsParticleSel(int sel) => sel >= ParticleBase
            && sel - ParticleBase < _pPalette.Count;

        // Near-exact root lookup over the particle rules.
        private static bool TryRootParticleRule(Color oldC, out Color newC)
        {
            // Same 0.002 tolerance and first-match rule as TryRootRule, over the particle rules.
            foreach (var (oc, nc) in _rootParticleRules)
            {
                if (!RecolourHandler.Match(oc, oldC, tol: 0.002f)) continue;
                newC = nc;
                return true;
            }
            newC = default;
            return false;
        }

        /// <summary>
        /// An index outside the particle palette leaves the state as it was.
        /// </summary>
        private static void SelectParticle(int sel)
        {
            if (!IsParticleSel(sel)) return;
            ClearColourPreviews();
            _selSwatch = sel;
            // The every-scene scope is turned off so RefreshEditor and WriteHere treat it as a
            // scene rule.
            _globalSel = false; // particles have no every-scene scope
            var old = _pPalette[sel - ParticleBase].Color;
            _customC = TryRootParticleRule(old, out var rule) ? rule : old;
            _previewDirty = false;
        }

        // Why a particle system carries no pickable color; null when the pick should succeed.
        internal static string ParticleRefusal(ParticleSystem ps)
        {
            // Refuses null, a system outside the scene, and a system with no matchable colour, in
            // that order; null means the pick can go ahead.
            if (ps == null) return Loc.T("No pickable object there");
            if (!RecolourHandler.SceneOwned(ps.gameObject))
                return Loc.T("This particle effect stays across scenes: scene rules do not reach it.");
            if (RecolourHandler.ParticleColours(ps).Count == 0)
                return Loc.T("This particle effect has no color that a rule can match.");
            return null;
        }

        // The particle counterpart of SelectColourFromWorldPick.
        internal static void SelectParticleFromWorldPick(ParticleSystem ps)
        {
            // Refused picks still switch to the Materials tab but change no selection.
            _tab = TabMaterials;
            if (ParticleRefusal(ps) != null) return;
            var scene = SceneManager.GetActiveScene().name;
            if (_paletteScene != scene) ScanPalette(scene);
            // A system already in a scanned group selects that group, whichever of its colours
            // formed it.
            int i = _pMembers.FindIndex(m => m.Contains(ps));
            if (i < 0)
            {
                // Not in the scan: fold it in by color, or add a row of its own at the top.
                var col = RecolourHandler.ParticleColours(ps)[0];
                i = _pPalette.FindIndex(p => RecolourHandler.Match(p.Color, col, tol: 0.05f));
                if (i < 0)
                {
                    // Inserting at 0 moves every particle row down one, with _pMembers kept
                    // aligned.
                    _pPalette.Insert(0, (col, 1, ps.name));
                    _pMembers.Insert(0, new List<ParticleSystem> { ps });
                    i = 0;
                }
            }
            SelectParticle(ParticleBase + i);
            // Particle picks leave no PickSource, so no card or outline is shown.
            _pickSource = null; // no renderer to outline; the card stays hidden too
            _outlineOn = false;
            _cvReveal = true;
        }

        // ----- Scan + rules -----
        private static void RefreshRootRules(string scene)
        {
            // Reloads every cached rule for the scene, including the effect and hue rules, which
            // do not depend on it.
            _rootRulesScene = scene;
            _rootRules.Clear();
            _rootRules.AddRange(RecolourHandler.GetRootRules(scene));
            _rootParticleRules.Clear();
            _rootParticleRules.AddRange(RecolourHandler.GetRootParticleRules(scene));
            _rootAmbient = RecolourHandler.TryGetRootAmbient(scene, out var a) ? a : (Color?)null;
            _rootSlashBase = SlashColourHandler.TryGetRootRule("base", out var sb) ? sb : (Color?)null;
            _rootSlashFire = SlashColourHandler.TryGetRootRule("fire", out var sf) ? sf : (Color?)null;
            _rootSlashPoison = SlashColourHandler.TryGetRootRule("poison", out var sp) ? sp : (Color?)null;
            _rootPoisonTint = PoisonTintHandler.TryGetRootRule("tint", out var pt) ? pt : (Color?)null;
            _rootPoisonHero = PoisonTintHandler.TryGetRootRule("herotint", out var ph) ? ph : (Color?)null;
            // Replaces the dictionary outright rather than copying into it.
            _rootPoisonHue = PoisonTintHandler.GetRootHueRules();
        }

        private static void ScanPalette(string scene)
        {
            // Clears previews and all scan state first; the selection becomes -1 so callers choose
            // a new first row.
            ClearColourPreviews();
            _paletteScene = scene;
            _palette.Clear();
            _members.Clear();
            _pPalette.Clear();
            _pMembers.Clear();
            _selSwatch = -1;
            _pickSource = null;
            _outlineOn = false;
            // Rules load before the scan so palette rows can be snapped to a matching rule's old
            // colour below.
            RefreshRootRules(scene);

            // Each group: (color, renderers, sample name). Order becomes palette rows.
            var groups = new List<(Color Color, List<SpriteRenderer> R, string Sub)>();
            // Renderers outside the scene are skipped: a scene rule would never reach them.
            foreach (var sr in UnityEngine.Object.FindObjectsByType<SpriteRenderer>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (sr == null || !RecolourHandler.SceneOwned(sr.gameObject)) continue;
                // The stored vanilla colour is used where known, so a renderer under a live
                // preview groups by its original colour.
                var orig = RecolourHandler.TryGetVanilla(sr.GetInstanceID(), out var o) ? o : sr.color;
                // Colours with alpha 0.02 or below are skipped as near invisible.
                if (orig.a <= 0.02f) continue;
                // Fold almost-identical colours so jittered runs don't produce dozens of rows.
                int idx = -1;
                for (int i = 0; i < groups.Count; i++)
                {
                    // The first renderer of a group sets its colour and later ones join within
                    // 0.05 tolerance; with unsorted find results, which colour leads a group can
                    // vary.
                    if (RecolourHandler.Match(orig, groups[i].Color, tol: 0.05f)) { idx = i; break; }
                }
                if (idx >= 0) groups[idx].R.Add(sr);
                else groups.Add((orig, new List<SpriteRenderer> { sr }, sr.name));
            }
            // Most used first, capped at 64 rows.
            groups.Sort((a, b) => b.R.Count.CompareTo(a.R.Count));
            // Example: 80 groups are cut to the 64 most used; the remaining 16 can still be added
            // by a world pick.
            if (groups.Count > 64) groups.RemoveRange(64, groups.Count - 64);
            foreach (var (col, r, sub) in groups)
            {
                _palette.Add((col, r.Count, sub));
                _members.Add(r);
            }

            // A row that matches a root rule shows the rule's old colour, so the
            // near-exact lookups find it.
            for (int i = 0; i < _palette.Count; i++)
            {
                foreach (var (oldC, newC) in _rootRules)
                {
                    // A row within 0.05 of a rule's old colour takes that exact colour, so
                    // TryRootRule's 0.002 lookup finds the rule.
                    if (!RecolourHandler.Match(oldC, _palette[i].Color, tol: 0.05f)) continue;
                    _palette[i] = (oldC, _palette[i].Count, _palette[i].Sub);
                    break;
                }
            }

            // Particle colours, grouped the same way and capped at 32 rows.
            var pGroups = new List<(Color Color, List<ParticleSystem> P, string Sub)>();
            foreach (var ps in UnityEngine.Object.FindObjectsByType<ParticleSystem>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (ps == null || !RecolourHandler.SceneOwned(ps.gameObject)) continue;
                // A system can contribute several colours, each grouped on its own.
                foreach (var c0 in RecolourHandler.ParticleColours(ps))
                {
                    if (c0.a <= 0.02f) continue;
                    int pIdx = pGroups.FindIndex(p => RecolourHandler.Match(c0, p.Color, tol: 0.05f));
                    if (pIdx >= 0)
                    {
                        // A system is counted once per group even when several of its colours fold
                        // into the same row.
                        if (!pGroups[pIdx].P.Contains(ps)) pGroups[pIdx].P.Add(ps);
                    }
                    else pGroups.Add((c0, new List<ParticleSystem> { ps }, ps.name));
                }
            }
            pGroups.Sort((a, b) => b.P.Count.CompareTo(a.P.Count));
            // Example: 40 particle groups are cut to the 32 most used.
            if (pGroups.Count > 32) pGroups.RemoveRange(32, pGroups.Count - 32);
            foreach (var (col, members, sub) in pGroups)
            {
                // Like the palette rows, a particle row near a rule's old colour shows that colour
                // so TryRootParticleRule finds it.
                var shown = col;
                foreach (var (oldC, newC) in _rootParticleRules)
                {
                    if (!RecolourHandler.Match(oldC, col, tol: 0.05f)) continue;
                    shown = oldC; // the root rule shows its old side, like the renderer rows
                    break;
                }
                _pPalette.Add((shown, members.Count, sub));
                _pMembers.Add(members);
            }
        }
    }
}
