/*
 * Drives the colors sub-tab of the graphics panel: a scene panel with scan counts and session-only
 * view switches, a sectioned list of color targets in three families (scene palette, Hornet
 * levers, effects), and an editor under the list that previews, writes, reverts and removes rules.
 * A selection is one int: values from 0 up index the scanned palette, and fixed negative constants
 * name the ambient, slash, poison and Hornet entries. RefreshColors rebuilds the rows and then
 * calls RefreshEditor. Edits only mark previews dirty, and PumpPreviews pushes them to the
 * handlers at most every 0.15 s per kind. The palette, its member lists, the root-rule caches and
 * the selection are shared statics, and ScanPalette resets selection, pick and outline together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Util;

namespace Stitchwork.GUI.Pillars {
    // The graphics pillar: its sub-tabs, and the scene panel and color editor of the colors tab.
    public static class GraphicsPillar {
        /// <summary>
        /// A world pick held for the source card and the outline. SelectColourFromWorldPick builds
        /// it; ScanPalette and ClearPick drop it by setting _pickSource to null.
        /// </summary>
        internal sealed class PickSource {
            /// <summary>
            /// The picked object's name, shown in the card sentence and as the sub line of the
            /// palette row it landed in.
            /// </summary>
            public string Label;
            /// <summary>
            /// The color resolved at pick time: the recorded vanilla color first, then the global
            /// rule's source, else the renderer's current color. It is shown as hex and handed out
            /// as the outline color.
            /// </summary>
            public Color Color;
            /// <summary>
            /// The renderer itself, returned as the picked one by OutlinesWanted.
            /// </summary>
            public SpriteRenderer Renderer;
            // The palette entry this color lives in, for reveal and outline.
            public int Index;
            // Other objects in the scene drawn with the same color, so the card can say a
            // rule there recolors them too.
            public int Others;
            /// <summary>
            /// Whether the object counts as part of the scene. When false the pick opens in
            /// every-scene scope and the card says the rule goes to every scene.
            /// </summary>
            public bool SceneOwned;
        }

        /// <summary>
        /// Null when no pick is held. The card shows only while this is set and the palette belongs
        /// to the active scene.
        /// </summary>
        static PickSource _pickSource;
        /// <summary>
        /// Unscaled time of the last manual rescan. Time starts at 0, so the start value of -99
        /// keeps the three-second "just now" hint off until the first rescan.
        /// </summary>
        static float _scRescanAt = -99f;
        /// <summary>
        /// Only the card's switch turns this on. A new pick, a scan or a cleared pick turns it off.
        /// </summary>
        static bool _outlineOn;
        /// <summary>
        /// Whether the neutral check is on. The three fields below hold what it replaced, so they
        /// can be restored when it goes off.
        /// </summary>
        static bool _neutral;
        static bool _ncGradeWas;
        /// <summary>
        /// Null means no saturation preview was set before the check, so turning it off clears the
        /// preview rather than setting one.
        /// </summary>
        static float? _ncSatWas;
        static Color? _ncAmbientWas;
        static Text _scName, _scFile, _scCount, _scHint, _scGradeHint;
        static KitSwitch _scGrade, _scNeutral;
        static CanvasGroup _scGradeGroup;
        /// <summary>
        /// Heights in unscaled units, passed through FabricUI.S. With the card showing, the list
        /// drops from 318 to 198, leaving 120 units for the card.
        /// </summary>
        const float RowSubH = 50f, RowH = 34f, CaptionH = 26f, ListH = 318f, ListHCard = 198f,
                   EffectsListH = 358f, ListMinH = 120f;
        /// <summary>
        /// Family ids, in the same order as the three tab labels in BuildColors.
        /// </summary>
        const int FamScene = 0, FamHornet = 1, FamEffects = 2;

        // Colors, one list.
        static KitTabs _cvTabs;
        /// <summary>
        /// Tops that swap with the family. The card sits inside the scene top, and the hint box
        /// shows only for Hornet.
        /// </summary>
        static GameObject _cvSceneTop, _cvHornetTop, _cvCard, _cvHintBox;
        static Text _cvCardBefore, _cvCardAfter, _cvCardReach, _cvHint;
        static Image _cvCardSwatch;
        static KitSwitch _cvOutline, _cvTiers;
        static KitList _cvList;
        static int _family = FamScene;
        /// <summary>
        /// Signature of the list layout. While it stays the same, RefreshColors only rebinds the
        /// rows; null forces a full SetItems on the next refresh.
        /// </summary>
        static string _cvSig;
        /// <summary>
        /// The rows of the current list, matched by index to the KitList items that BindTargetRow
        /// fills.
        /// </summary>
        static readonly List<Target> _cvRows = new List<Target>();
        /// <summary>
        /// The selection the editor last loaded into its controls. int.MinValue matches no
        /// selection, so the next RefreshEditor reloads them.
        /// </summary>
        static int _cvShownSel = int.MinValue;
        /// <summary>
        /// Set by a world pick so that the next RefreshColors scrolls to the selected row once.
        /// </summary>
        static bool _cvReveal;

        /// <summary>
        /// One list row. A caption row uses only Text, and any other row uses only Sel.
        /// </summary>
        struct Target {
            public bool Caption;
            public int Sel;
            public string Text;
        }

        /// <summary>
        /// Sub-tab ids. SetMode clamps into this range, and the colors list counts as visible only
        /// on TabMaterials.
        /// </summary>
        internal const int TabAnimation = 0, TabT2D = 1, TabT2DLog = 2, TabMaterials = 3;

        // The sub-tab in view.
        static int _tab;

        /// <summary>
        /// Reports what the world outline should draw. Every condition must hold: the switch is on,
        /// a pick is held, world pick mode is not active, the dev hub shows tab 1 on the materials
        /// sub-tab, the pick's index fits the palette, and the palette belongs to the active scene.
        /// The outs are reset first, so a false result leaves them null and default.
        /// </summary>
        internal static bool OutlinesWanted(out SpriteRenderer picked, out List<SpriteRenderer> members, out Color color) {
            picked = null; members = null; color = default;
            if (!_outlineOn || _pickSource == null || WorldPickMode.Active) return false;
            if (!Plugin.ShowDevHub || Plugin.DevHubTab != 1 || _tab != TabMaterials) return false;
            // The index check guards against a palette that changed since the pick. In that case
            // the members list at that index would belong to another color.
            if (_pickSource.Index < 0 || _pickSource.Index >= _members.Count || _paletteScene != ActiveScene) return false;
            // The palette group of the pick is returned whole, so the outline covers every
            // renderer the scan put with it, the pick included when it is there.
            picked = _pickSource.Renderer;
            members = _members[_pickSource.Index];
            color = _pickSource.Color;
            return true;
        }
        // True when a new scan just happened.
        internal static bool EnsureColorScan() {
            // A new scene gets a full scan, which reloads the root rules too. Otherwise the rule
            // caches reload only when they were read for another scene.
            string scene = ActiveScene;
            if (_paletteScene != scene) { ScanPalette(scene); return true; }
            if (_rootRulesScene != scene) RefreshRootRules(scene);
            return false;
        }

        static string ActiveScene => GUIHelper.ActiveSceneName;

        /// <summary>
        /// Turning on saves the current grade-off state, the hero saturation preview and the
        /// ambient preview, then applies the neutral set. Turning off puts the saved values back.
        /// The early return on an unchanged value keeps a second "on" from saving the neutral
        /// values over the real ones.
        /// </summary>
        internal static void SetNeutralCheck(bool on) {
            if (on == _neutral) return;
            _neutral = on;
            if (on) {
                _ncGradeWas = SceneGrade.GradeOff;
                _ncSatWas = HeroColourHandler.PreviewOf(HeroLever.Saturation);
                _ncAmbientWas = RecolourHandler.AmbientPreview;
                ApplyNeutral();
            } else {
                SceneGrade.SetGradeOff(_ncGradeWas);
                if (_ncSatWas != null) HeroColourHandler.SetPreview(HeroLever.Saturation, _ncSatWas.Value);
                else HeroColourHandler.ClearPreview(HeroLever.Saturation);
                if (_ncAmbientWas != null) RecolourHandler.SetAmbientPreview(_ncAmbientWas.Value);
                else RecolourHandler.ClearAmbientPreview();
            }
        }

        /// <summary>
        /// The neutral set: hero saturation 0, grade off and a white ambient, all as previews.
        /// ClearColourPreviews calls it again after wiping previews.
        /// </summary>
        static void ApplyNeutral() {
            HeroColourHandler.SetPreview(HeroLever.Saturation, 0f);
            SceneGrade.SetGradeOff(true);
            RecolourHandler.SetAmbientPreview(Color.white);
        }

        /// <summary>
        /// Builds the scene panel into col once and keeps its labels and switches in statics for
        /// RefreshScenePanel. The panel ends with that refresh, so it opens filled.
        /// </summary>
        internal static void BuildScenePanel(Transform col) {
            var root = FabricUI.CreateVerticalGroup(col, "Scene", 2f);
            _scName = KitParts.Label(root.transform, "", 16, GUIHelper.ColText);
            _scName.fontStyle = FontStyle.Bold;
            KitParts.Clip(_scName);
            _scFile = KitParts.Label(root.transform, "", 13, GUIHelper.ColFaint);
            // Lets pointer events reach the file label, which RefreshScenePanel gives a tooltip
            // with the full rule file path.
            _scFile.raycastTarget = true;
            KitParts.Clip(_scFile);

            var scan = FabricUI.CreateVerticalGroup(col, "Scan", 4f);
            var srow = KitParts.Row(scan.transform, "Row", 8f);
            _scCount = KitParts.Label(srow, "", 14, GUIHelper.ColMuted);
            FabricUI.AddLayout(_scCount.gameObject, 0f, flexibleWidth: 1f);
            KitButton.Create(srow, "Rescan", Loc.T("Rescan"), Rescan,
                KitVariant.Ghost, KitSize.Small, "refresh", Loc.T("Scan the scene again, for when the automatic scan missed something"));
            _scHint = KitParts.Label(scan.transform, "", 13, GUIHelper.ColFaint, true);

            FabricUI.CreateSeparator(col, "Separator");
            KitParts.QuietHeader(col, Loc.T("View · this session only"));
            var grade = FabricUI.CreateVerticalGroup(col, "Grade", 2f);
            // Toggling the switch applies grade-off, then refreshes the panel so the hint below
            // matches.
            _scGrade = KitSwitchRow.Create(grade.transform, Loc.T("Grade off"), SceneGrade.GradeOff,
                on => { SceneGrade.SetGradeOff(on); RefreshScenePanel(); });
            // A CanvasGroup on the switch row's parent lets RefreshScenePanel dim the row and
            // block clicks where the scene has no grade.
            _scGradeGroup = _scGrade.Root.transform.parent.gameObject.AddComponent<CanvasGroup>();
            _scGradeHint = KitParts.Label(grade.transform, "", 14, GUIHelper.ColFaint, true);

            var neutral = FabricUI.CreateVerticalGroup(col, "Neutral", 2f);
            // Starts from the current neutral state, so a rebuilt panel shows a check that is
            // still running.
            _scNeutral = KitSwitchRow.Create(neutral.transform, Loc.T("Neutral check"), _neutral,
                on => { SetNeutralCheck(on); RefreshScenePanel(); });
            KitParts.Label(neutral.transform, Loc.T("Previews Hornet saturation 0, grade off and a white ambient together, to check your art. Nothing is written."),
                14, GUIHelper.ColFaint, true);

            FabricUI.CreateSeparator(col, "Separator");
            KitParts.Label(col, Loc.T("Palette rules recolor scenery sprites and particles; characters ignore them (engine shader). Hornet has her own levers."),
                14, GUIHelper.ColFaint, true);

            // A flexible spacer takes the leftover height, so the content stays at the top of the
            // column.
            var spacer = new GameObject("Spacer", typeof(RectTransform));
            spacer.transform.SetParent(col, false);
            FabricUI.AddLayout(spacer, flexibleHeight: 1f);
            RefreshScenePanel();
        }

        /// <summary>
        /// A manual scan. ScanPalette sets the selection to -1, so the family's first entry is
        /// selected again before the list and panel refresh. The stored time drives the "just now"
        /// hint.
        /// </summary>
        static void Rescan() {
            ScanPalette(ActiveScene);
            _scRescanAt = Time.unscaledTime;
            SelectFamilyFirst();
            RefreshColors();
            RefreshScenePanel();
        }

        /// <summary>
        /// Returns early until BuildScenePanel has run. The color count reads 0 while the scanned
        /// palette belongs to another scene.
        /// </summary>
        internal static void RefreshScenePanel() {
            if (_scName == null) return;
            string scene = ActiveScene;
            // Before the first layout pass the width is 0, and FitOrSet then writes the full text.
            FitOrSet(_scName, scene, ((RectTransform)_scName.transform).rect.width);
            string rel = "Recolor/" + scene + ".txt";
            FitOrSet(_scFile, rel, ((RectTransform)_scFile.transform).rect.width);
            KitTip.Set(_scFile.gameObject, RecolourHandler.RootFileFor(scene));

            int palette = _paletteScene == scene ? _palette.Count : 0;
            _scCount.text = string.Format(Loc.T("{0} colors found · {1} recolored now"), palette, RecolourHandler.AppliedCount);
            // The "just now" wording lasts three seconds after a rescan, counted in unscaled time.
            string when = Time.unscaledTime - _scRescanAt < 3f
                ? Loc.T("Scanned again just now.")
                : Loc.T("Scanned when this opened; scans again when the scene changes.");
            _scHint.text = when + " " + Loc.T("A pick adds a color the scan missed.");

            bool avail = SceneGrade.Available;
            // The switches are synced only when they differ from the live state, which other code
            // can change, for example the neutral check switching grade off.
            if (_scGrade.On != SceneGrade.GradeOff) _scGrade.Set(SceneGrade.GradeOff);
            _scGradeGroup.alpha = avail ? 1f : 0.45f;
            _scGradeGroup.blocksRaycasts = avail;
            _scGradeHint.text = !avail ? Loc.T("No scene grade here.")
                : SceneGrade.GradeOff ? Loc.T("Color curves are off for this session.")
                : string.Format(Loc.T("Color curves on the whole frame, saturation {0}."),
                    SceneGrade.Saturation.ToString("0.00"));

            if (_scNeutral.On != _neutral) _scNeutral.Set(_neutral);
        }

        // Fits the text to the width once the layout has one.
        static void FitOrSet(Text t, string s, float w) {
            // A width of 1 or less means the layout has not measured the label yet.
            if (w > 1f) KitText.Fit(t, s, w); else t.text = s;
        }

        /// <summary>
        /// Resets the signature and the shown selection, so the first RefreshColors lays out every
        /// row and loads the editor.
        /// </summary>
        internal static void BuildColors(Transform col) {
            _cvSig = null; _cvShownSel = int.MinValue;
            _cvTabs = KitTabs.Create(col,
                new[] { Loc.T("Scene"), Loc.T("Hornet"), Loc.T("Effects") },
                _family, f => {
                    _family = f;
                    // Switching tabs keeps the selection if it already belongs to the new family;
                    // otherwise the family's first entry is selected.
                    if (FamilyOf(_selSwatch) != f) SelectFamilyFirst();
                    RefreshColors();
                });

            // One tall list, sectioned: the top changes with the family, everything below it
            // stays still.
            _cvSceneTop = FabricUI.CreateVerticalGroup(col, "SceneTop", 12f);

            // Enters world pick mode. The chosen renderer comes back through
            // SelectColourFromWorldPick.
            var find = KitButton.Create(_cvSceneTop.transform, "Find", Loc.T("Find a color in the world"), () => WorldPickMode.Enter(WorldPickMode.Preset.SceneColour),
                KitVariant.World, KitSize.Normal, "target", Loc.T("Finds the color an object in the world is drawn with, and everything else drawn with it"));
            find.FixedHeight = 40f;
            find.SetVariant(KitVariant.World, true);

            // The source card, tinted with the world fill color at 0.12 alpha and bordered at
            // 0.55.
            _cvCard = FabricUI.CreateVerticalGroup(_cvSceneTop.transform, "Source", 6f,
                new RectOffset(FabricUI.SI(10), FabricUI.SI(10), FabricUI.SI(8), FabricUI.SI(6)));
            var cardImg = _cvCard.AddComponent<Image>();
            cardImg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(6), FabricUI.SI(16));
            cardImg.type = Image.Type.Sliced;
            var w = GUIHelper.ColWorldFill;
            cardImg.color = new Color(w.r, w.g, w.b, 0.12f);
            FabricUI.AddBorder(_cvCard, new Color(w.r, w.g, w.b, 0.55f), 6);
            var head = KitParts.Row(_cvCard.transform, "Head", 8f);
            KitParts.QuietHeader(head, Loc.T("Source"));
            KitParts.Spacer(head);
            KitButton.Create(head, "Clear", "", ClearPick, KitVariant.Ghost, KitSize.IconSmall, "x", Loc.T("Clear the pick"));
            var drawn = KitParts.Row(_cvCard.transform, "Drawn", 6f);
            _cvCardBefore = KitParts.Label(drawn, "", 14, GUIHelper.ColText);
            KitParts.Clip(_cvCardBefore);
            // Starts at a preferred width of 0. RefreshCard sets the real width once it knows the
            // room left beside the hex.
            FabricUI.AddLayout(_cvCardBefore.gameObject, preferredWidth: 0f, flexibleWidth: 0f);
            _cvCardSwatch = Swatch(drawn, "Swatch", 14f, 14f);
            FabricUI.AddLayout(_cvCardSwatch.gameObject, FabricUI.S(14), FabricUI.S(14), FabricUI.S(14));
            _cvCardAfter = KitParts.Label(drawn, "", 14, GUIHelper.ColText);
            KitParts.Spacer(drawn);
            _cvCardReach = KitParts.Label(_cvCard.transform, "", 14, GUIHelper.ColMuted, true);
            // Turning the outline on also calls ColorOutlines.Ensure. Turning it off only clears
            // the flag that OutlinesWanted reads.
            _cvOutline = KitSwitchRow.Create(_cvCard.transform, Loc.T("Outline them in the world"), false, on => {
                _outlineOn = on;
                if (on) ColorOutlines.Ensure();
            });

            _cvHornetTop = FabricUI.CreateVerticalGroup(col, "HornetTop", 2f);
            var tierRow = KitParts.Row(_cvHornetTop.transform, "Tiers", 8f);
            var tierText = FabricUI.CreateVerticalGroup(tierRow, "Text", 0f);
            FabricUI.AddLayout(tierText, 0f, flexibleWidth: 1f);
            KitParts.Label(tierText.transform, Loc.T("Silk tiers"), 14, GUIHelper.ColText);
            KitParts.Label(tierText.transform, Loc.T("a rule per silk-skill count · saved at once"), 13, GUIHelper.ColFaint, true);
            // Tier switch: saves at once, and leaving tiers resets the chosen tier to Base. Hero
            // values reload through _heroInit, and the null signature forces a full list layout.
            _cvTiers = KitSwitch.Create(tierRow, HeroColourHandler.TiersOn, on => {
                HeroColourHandler.SetTiers(on);
                _edJust = on ? Loc.T("Silk tiers on · saved to _hero.txt") : Loc.T("Silk tiers off · saved to _hero.txt");
                if (!on) _heroTier = null;
                _heroInit = false;
                _cvSig = null;
                RefreshColors();
            });

            // MakeTargetRow builds a row for each kind, and BindTargetRow fills it for a row
            // index.
            _cvList = KitList.Create(col, "Targets", MakeTargetRow, BindTargetRow);
            // RefreshColors calls AddLayout again with a height chosen by family and card.
            FabricUI.AddLayout(_cvList.gameObject, -1f, FabricUI.S(ListH), -1f, FabricUI.S(ListMinH), -1f, 1f);

            _cvHintBox = FabricUI.CreateVerticalGroup(col, "Hint", 0f,
                new RectOffset(FabricUI.SI(8), FabricUI.SI(8), FabricUI.SI(10), FabricUI.SI(10)));
            _cvHint = KitParts.Label(_cvHintBox.transform, "", 14, GUIHelper.ColFaint, true);

            FabricUI.CreateSeparator(col, "Separator");
            BuildEditor(col);
            // Fills the list only when the colors sub-tab is in view. Otherwise the first
            // RefreshColors call does it.
            if (_tab == TabMaterials) RefreshColors();
        }

        // Turns the world outline off.
        internal static void ClearOutlines() => _outlineOn = false;

        /// <summary>
        /// Palette indexes and the ambient map to the scene family, the three levers to Hornet, and
        /// -3 down to -8 to effects. Anything else, such as the -1 a scan leaves, returns -1.
        /// Example: -6 (poison tint) is ≤ -3 and ≥ -8, so effects; -1 fails every test, so -1.
        /// </summary>
        static int FamilyOf(int sel) {
            if (sel >= 0 || sel == SelAmbient) return FamScene;
            if (IsHeroSel(sel)) return FamHornet;
            return sel <= SelSlashBase && sel >= SelPoisonHue ? FamEffects : -1;
        }

        // The top entry of the tab the user switched to, and its first entry in the list.
        static void SelectFamilyFirst() {
            // The scene family falls back to the ambient when the palette is empty or was scanned
            // for another scene.
            if (_family == FamHornet) SelectHero(SelHeroSat);
            else if (_family == FamEffects) SelectSlash(SelSlashBase);
            else if (_palette.Count > 0 && _paletteScene == ActiveScene) SelectSwatch(0, ActiveScene);
            else SelectAmbient();
            OnSelected();
        }

        // A list click selects the entry.
        static void Select(int sel) {
            // Reselect keeps the scope as it was. A palette row click then sets it to this scene,
            // so every-scene scope comes only from the scope switch or a pick outside the scene.
            Reselect(sel, ActiveScene);
            if (sel >= 0) _globalSel = false;
            OnSelected();
        }

        /// <summary>
        /// Dropping the pick also turns the outline off, and the refresh hides the card.
        /// </summary>
        static void ClearPick() {
            _pickSource = null;
            _outlineOn = false;
            RefreshColors();
        }

        /// <summary>
        /// The single refresh path: scan check, family sync, tops, card, tier switch, list height,
        /// hint, rows, layout or rebind, reveal, and finally the editor. Returns early until
        /// BuildColors has run.
        /// </summary>
        internal static void RefreshColors() {
            if (_cvList == null) return;
            string scene = ActiveScene;
            // A fresh scan or a selection outside every family starts at the tab's first entry.
            if (EnsureColorScan() || FamilyOf(_selSwatch) < 0) SelectFamilyFirst();
            int fam = FamilyOf(_selSwatch);
            // A selection made elsewhere, such as a pick or a reselect, pulls the family tab over
            // to it.
            if (fam >= 0 && fam != _family) _family = fam;
            if (_cvTabs.Selected != _family) _cvTabs.Select(_family);

            _cvSceneTop.SetActive(_family == FamScene);
            _cvHornetTop.SetActive(_family == FamHornet);
            // The card needs the scene family, a held pick and a palette from this scene.
            bool card = _family == FamScene && _pickSource != null && _paletteScene == scene;
            _cvCard.SetActive(card);
            if (card) RefreshCard();

            if (_cvTiers.On != HeroColourHandler.TiersOn) _cvTiers.Set(HeroColourHandler.TiersOn);
            // Effects get the tallest list, scene with the card the shortest, everything else 318.
            float listH = _family == FamEffects ? EffectsListH : card ? ListHCard : ListH;
            FabricUI.AddLayout(_cvList.gameObject, -1f, FabricUI.S(listH), -1f, FabricUI.S(ListMinH));
            _cvHintBox.SetActive(_family == FamHornet);
            if (_family == FamHornet) {
                // Null when tiers are off. Counts of 2 and above read "2+", so 3 ready skills show
                // "2+".
                var ready = HeroColourHandler.TiersOn ? HeroColourHandler.CastsReady() : (int?)null;
                _cvHint.text = ready == null ? Loc.T("One rule per lever, every scene.")
                    : string.Format(Loc.T("Silk skills ready: {0} · the tier in play shows its own rule."),
                        ready.Value < 2 ? ready.Value.ToString() : "2+");
            }

            // Rows are rebuilt on every refresh. Only the signature decides whether the list
            // re-lays them out.
            _cvRows.Clear();
            if (_family == FamScene) {
                _cvRows.Add(new Target { Sel = SelAmbient });
                // A stale palette from another scene shows no rows, and the ambient stays alone.
                if (_paletteScene == scene) {
                    _cvRows.Add(new Target { Caption = true, Text = string.Format(
                        Loc.T("Palette · {0} colors, most used first · scanned when this opened"), _palette.Count) });
                    for (int i = 0; i < _palette.Count; i++) _cvRows.Add(new Target { Sel = i });
                }
            } else if (_family == FamHornet) {
                _cvRows.Add(new Target { Sel = SelHeroSat });
                _cvRows.Add(new Target { Sel = SelHeroHue });
                _cvRows.Add(new Target { Sel = SelHeroBrightness });
            } else {
                _cvRows.Add(new Target { Caption = true, Text = Loc.T("Slash") });
                _cvRows.Add(new Target { Sel = SelSlashBase });
                _cvRows.Add(new Target { Sel = SelSlashFire });
                _cvRows.Add(new Target { Sel = SelSlashPoison });
                _cvRows.Add(new Target { Caption = true, Text = Loc.T("Poison") });
                _cvRows.Add(new Target { Sel = SelPoisonTint });
                _cvRows.Add(new Target { Sel = SelPoisonHero });
                _cvRows.Add(new Target { Sel = SelPoisonHue });
            }

            // Row kinds and heights depend only on family and palette size. Example: scene family,
            // 12 colors → "0|<scene>|12". A pick that inserts a color raises the count, so the
            // list lays out again.
            string sig = _family + "|" + _paletteScene + "|" + _palette.Count;
            if (sig != _cvSig) {
                _cvSig = sig;
                var kinds = new List<int>(_cvRows.Count);
                var heights = new List<float>(_cvRows.Count);
                foreach (var t in _cvRows) {
                    kinds.Add(t.Caption ? 1 : 0);
                    heights.Add(FabricUI.S(t.Caption ? CaptionH : HasSub(t.Sel) ? RowSubH : RowH));
                }
                _cvList.SetItems(kinds, heights);
            } else {
                _cvList.Rebind();
            }
            if (_cvReveal) {
                _cvReveal = false;
                // Captions are skipped, so the index is the list position of the selected entry.
                int at = _cvRows.FindIndex(r => !r.Caption && r.Sel == _selSwatch);
                if (at >= 0) _cvList.ScrollTo(at);
            }

            RefreshEditor();
        }

        /// <summary>
        /// The rows that bind a sub line: palette, ambient, the Hornet levers and the poison hue.
        /// This must agree with where BindTargetRow sets a voice, or rows get the wrong height.
        /// </summary>
        static bool HasSub(int sel) {
            return sel >= 0 || sel == SelAmbient || IsHeroSel(sel) || sel == SelPoisonHue;
        }

        // The held pick: what the object is drawn with, and what else a rule on it reaches.
        static void RefreshCard() {
            var p = _pickSource;
            string sent = Loc.T("{0} is drawn with {1}.");
            int cut = sent.IndexOf("{1}", StringComparison.Ordinal);
            string before = cut >= 0
                ? string.Format(sent.Substring(0, cut), p.Label).TrimEnd()
                : string.Format(sent, p.Label, "");
            string hx = RecolourHandler.ToHex(p.Color);
            // cut + 3 skips the three characters of "{1}".
            string after = cut >= 0 ? hx + sent.Substring(cut + 3) : hx;
            _cvCardAfter.text = after;
            // Room for the first part: the card width minus 52 scaled units and the width the hex
            // part wants.
            float room = _cvCard.GetComponent<RectTransform>().rect.width - FabricUI.S(52) - _cvCardAfter.preferredWidth;
            FitOrSet(_cvCardBefore, before, room);
            // Caps the first part at the room left, or leaves the width free (-1) while the card
            // has no width yet.
            FabricUI.AddLayout(_cvCardBefore.gameObject).preferredWidth =
                room > 1f ? Mathf.Min(_cvCardBefore.preferredWidth, room) : -1f;
            _cvCardSwatch.color = Opaque(p.Color);
            // Others counts the group without the pick, so 4 others reads "4 other objects…
            // recolors all 5".
            _cvCardReach.text = !p.SceneOwned
                ? Loc.T("It is not part of this scene: its rule goes to every scene.")
                : p.Others > 0 ? string.Format(Loc.T("So are {0} other objects in this scene: a rule on this color recolors all {1}."), p.Others, p.Others + 1)
                : Loc.T("Nothing else in this scene uses it.");
            if (_cvOutline.On != _outlineOn) _cvOutline.Set(_outlineOn, false);
        }

        // Two row shapes and one recycled pool. A recycled row keeps the colors a previous
        // binding set, so every bind writes each amount it shows.
        static RectTransform MakeTargetRow(int kind, Transform parent) {
            // The caption holds one label named "Text", the path BindTargetRow looks up.
            if (kind == 1) {
                var cap = FabricUI.CreateHorizontalGroup(parent, "Caption", 0f,
                    new RectOffset(FabricUI.SI(8), FabricUI.SI(8), FabricUI.SI(6), 0));
                var label = KitParts.Label(cap.transform, "", 13, GUIHelper.ColFaint);
                label.gameObject.name = "Text";
                return (RectTransform)cap.transform;
            }
            // BindTargetRow finds children by these names: Lead/Swatch, Lead/Icon, Text/Name,
            // Text/Sub, Rule/Value, Rule/RuleSwatch and Rule/Dots. Renaming one here without
            // renaming its lookup breaks binding.
            var row = FabricUI.CreateHorizontalGroup(parent, "Target", 10f,
                new RectOffset(FabricUI.SI(8), FabricUI.SI(8), FabricUI.SI(6), FabricUI.SI(6)));
            KitParts.SelectableRow(row);

            // The lead: a color swatch for real colors, a line glyph for levers, drawn at one
            // size either way.
            var lead = new GameObject("Lead", typeof(RectTransform));
            lead.transform.SetParent(row.transform, false);
            FabricUI.AddLayout(lead, FabricUI.S(22), FabricUI.S(22), FabricUI.S(22));
            var swatch = Swatch(lead.transform, "Swatch", 18f, 18f);
            swatch.rectTransform.anchoredPosition = Vector2.zero;
            var icon = KitParts.Icon(lead.transform, null, GUIHelper.ColMuted);
            icon.gameObject.name = "Icon";
            // The icon ignores layout and is centered, so it takes the swatch's place in the
            // 22-unit lead. Binding shows one or the other.
            FabricUI.AddLayout(icon.gameObject, ignoreLayout: true);
            icon.rectTransform.pivot = icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = new Vector2(.5f, .5f);
            icon.rectTransform.sizeDelta = new Vector2(FabricUI.S(18), FabricUI.S(18));

            var text = FabricUI.CreateVerticalGroup(row.transform, "Text", 1f);
            text.GetComponent<VerticalLayoutGroup>().childAlignment = TextAnchor.MiddleLeft;
            FabricUI.AddLayout(text, 0f, flexibleWidth: 1f);
            var name = KitParts.Label(text.transform, "", 16, GUIHelper.ColText);
            name.gameObject.name = "Name";
            KitParts.Clip(name);
            var sub = KitParts.Label(text.transform, "", 14, GUIHelper.ColMuted);
            sub.gameObject.name = "Sub";
            KitParts.Clip(sub);
            var rule = FabricUI.CreateHorizontalGroup(row.transform, "Rule", 4f);
            rule.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleRight;
            // The rule column is a fixed 104 units. BindTargetRow subtracts 104 + 14 + 44 from the
            // row width to get the text room.
            FabricUI.AddLayout(rule, FabricUI.S(104), -1f, FabricUI.S(104));
            var value = KitParts.Label(rule.transform, "", 13, GUIHelper.ColConfirmText);
            value.gameObject.name = "Value";
            var chip = Swatch(rule.transform, "RuleSwatch", 14f, 14f);
            FabricUI.AddLayout(chip.gameObject, FabricUI.S(14), FabricUI.S(14), FabricUI.S(14));
            var dots = FabricUI.CreateHorizontalGroup(rule.transform, "Dots", 3f);
            dots.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleRight;
            // Four dots for Base, 0, 1 and 2+. BindTargetRow lights them by child index.
            for (int i = 0; i < 4; i++) Dot(dots.transform);
            KitTip.Set(dots, Loc.T("Rules per silk tier: Base, 0, 1, 2+"));
            return (RectTransform)row.transform;
        }

        // Rounded edges and a faint rim.
        static Image Swatch(Transform parent, string name, float w, float h) {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var img = go.AddComponent<Image>();
            img.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(3), FabricUI.SI(8));
            img.type = Image.Type.Sliced;
            img.raycastTarget = false;
            FabricUI.AddBorder(go, new Color(1f, 1f, 1f, 0.18f), 3);
            var rt = (RectTransform)go.transform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f);
            rt.sizeDelta = new Vector2(FabricUI.S(w), FabricUI.S(h));
            return img;
        }

        /// <summary>
        /// A 7-unit dot with a border in the confirm color. Its fill is left for BindTargetRow to
        /// set to confirm or clear.
        /// </summary>
        static void Dot(Transform parent) {
            var go = new GameObject("Dot", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            FabricUI.AddLayout(go, FabricUI.S(7), FabricUI.S(7), FabricUI.S(7), FabricUI.S(7));
            var img = go.AddComponent<Image>();
            img.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(4), FabricUI.SI(8));
            img.type = Image.Type.Sliced;
            img.raycastTarget = false;
            FabricUI.AddBorder(go, GUIHelper.ColConfirm, 4, 2);
        }

        // Binds one list row. Writes everything the row shows (a recycled row keeps whatever
        // the previous binding set).
        static void BindTargetRow(RectTransform row, int i) {
            // Ignores indexes past the current rows.
            if (i >= _cvRows.Count) return;
            var t = _cvRows[i];
            if (t.Caption) {
                row.Find("Text").GetComponent<Text>().text = t.Text;
                return;
            }
            int sel = t.Sel;
            string scene = ActiveScene;
            var swatch = row.Find("Lead/Swatch").GetComponent<Image>();
            var icon = row.Find("Lead/Icon").GetComponent<Image>();
            var name = row.Find("Text/Name").GetComponent<Text>();
            var sub = row.Find("Text/Sub").GetComponent<Text>();
            var value = row.Find("Rule/Value").GetComponent<Text>();
            var chip = row.Find("Rule/RuleSwatch").GetComponent<Image>();
            var dots = row.Find("Rule/Dots");
            // The locals collect what the row shows. A null one hides its element further down.
            Color? leadColor = null;
            string leadIcon = null, title, voice = null;
            Color? ruleColor = null;
            string ruleExtra = null;
            var nameColor = GUIHelper.ColText;
            int nameSize = 16;
            bool tierDots = false;
            // The ambient row's chip shows this scene's root ambient rule, if any.
            if (sel == SelAmbient) {
                leadColor = RecolourHandler.CurrentAmbientVanilla;
                title = Loc.T("Scene ambient");
                voice = Loc.T("Whole scene, characters included");
                ruleColor = _rootAmbient;
            } else if (sel >= 0 && sel < _palette.Count) {
                var (oldC, count, sample) = _palette[sel];
                leadColor = oldC;
                bool white = RecolourHandler.ToHex(oldC) == "#FFFFFFFF";
                title = RecolourHandler.ToHex(oldC) + "  <color=#8F8F97>×" + count + "</color>";
                nameSize = 14;
                if (white) nameColor = GUIHelper.ColWarn;
                bool picked = _pickSource != null && _pickSource.Index == sel;
                voice = white ? Loc.T("untinted default — matches most of the scene") :
                    picked ? string.Format(Loc.T("{0} · picked"), _pickSource.Label) : sample;
                // Uses TryRootRule's 0.002 tolerance against the scene's rule sources.
                if (TryRootRule(oldC, out var ruled)) ruleColor = ruled;
            } else if (IsHeroSel(sel)) {
                // Levers have no swatch: an icon stands in and the rule value shows as text. Hue
                // is signed, e.g. 0.25 → "→ +0.25", -0.1 → "→ -0.10".
                var lever = HeroLeverOf(sel);
                leadIcon = lever == HeroLever.Brightness ? "sun" : lever == HeroLever.Hue ? "color-filter" : "droplet-half-2";
                title = lever == HeroLever.Brightness ? Loc.T("Brightness@hero", "Brightness") : lever == HeroLever.Hue ? Loc.T("Hue@hero", "Hue") : Loc.T("Saturation@hero", "Saturation");
                voice = lever == HeroLever.Brightness ? (HeroColourHandler.BrightnessAvailable ? Loc.T("1 = unchanged") : Loc.T("Not available"))
                    : lever == HeroLever.Hue ? Loc.T("0 = no shift")
                    : string.Format(Loc.T("The game uses {0} here"), HeroColourHandler.GameValue(lever).ToString("0.00"));
                var rule = HeroColourHandler.RootRule(lever);
                if (rule != null) ruleExtra = "→ " + (lever == HeroLever.Hue ? rule.Value.ToString("+0.00;-0.00;0.00") : rule.Value.ToString("0.00"));
                if (HeroColourHandler.TiersOn) {
                    // One dot per tier, lit when the file has a rule there.
                    tierDots = true;
                    // Slot 0 is the Base rule (tier null), and slots 1 to 3 are tiers 0, 1 and 2.
                    for (int slot = 0; slot < 4; slot++) {
                        int? tier = slot == 0 ? null : (int?)(slot - 1);
                        bool has = HeroColourHandler.RootRule(lever, tier) != null;
                        dots.GetChild(slot).GetComponent<Image>().color = has ? GUIHelper.ColConfirm : Color.clear;
                    }
                }
            } else if (IsSlash(sel)) {
                // Slash rows compare the game's color with the cached root rule for that slash.
                string key = SlashKeyFor(sel);
                leadColor = SlashColourHandler.VanillaFor(key);
                title = sel == SelSlashBase ? Loc.T("Base@slash", "Base") : sel == SelSlashFire ? Loc.T("Fire@slash", "Fire") : Loc.T("Poison@slash", "Poison");
                ruleColor = SlashRootRuleCached(key);
            } else if (IsPoisonColor(sel)) {
                // Poison tint and hero tint read the same way from their own cache.
                string key = PoisonKeyFor(sel);
                leadColor = PoisonTintHandler.VanillaFor(key);
                title = sel == SelPoisonTint ? Loc.T("Tint@poison", "Tint") : Loc.T("Hero@poison", "Hero");
                ruleColor = PoisonRootRuleCached(key);
            } else {
                // The poison-hue row has no single color, so it shows how many tools have a hue
                // rule, e.g. 1 → "→ 1 tool", 3 → "→ 3 tools".
                leadIcon = "flask";
                title = Loc.T("Hue@poison", "Hue");
                voice = Loc.T("Per tool");
                int n = _rootPoisonHue.Count;
                if (n > 0) ruleExtra = "→ " + (n == 1 ? string.Format(Loc.T("{0} tool"), n) : string.Format(Loc.T("{0} tools"), n));
            }
            // Swatches are drawn opaque, so a see-through color still shows its hue.
            swatch.gameObject.SetActive(leadColor != null);
            if (leadColor != null) { var c = leadColor.Value; c.a = 1f; swatch.color = c; }
            icon.gameObject.SetActive(leadIcon != null);
            if (leadIcon != null) icon.sprite = KitAssets.ButtonIcon(leadIcon);

            name.fontSize = FabricUI.FontSize(nameSize);
            name.color = nameColor;
            // The room the name and sub line share beside the lead and the rule column.
            float room = row.rect.width - FabricUI.S(104 + 14 + 44);
            // Palette titles, the only ones at size 14, hold a rich-text tag and are set whole
            // rather than fitted.
            if (nameSize == 14) name.text = title;
            else FitOrSet(name, title, room);
            sub.gameObject.SetActive(voice != null);
            if (voice != null) FitOrSet(sub, voice, room);
            // A color rule shows an arrow before its chip, and a lever or hue rule shows its text.
            value.text = ruleColor != null ? "→" : (ruleExtra ?? "");
            chip.gameObject.SetActive(ruleColor != null);
            if (ruleColor != null) { var c = ruleColor.Value; c.a = 1f; chip.color = c; }
            dots.gameObject.SetActive(tierDots);
            KitParts.MarkSelected(row, sel == _selSwatch);
            // Each bind replaces the click action, and the closure captures this row's selection.
            // A recycled row therefore selects what it shows now.
            row.GetComponent<KitClickable>().Click = () => { Select(sel); RefreshColors(); };
        }

        // The editor under the list: the preview follows the slider or the field as it changes.
        static Text _edTitle, _edWhere, _edNote, _edState;
        /// <summary>
        /// Groups that RefreshEditor shows or hides for the current selection.
        /// </summary>
        static GameObject _edWhereChip, _edScopeRow, _edTierRow, _edToolRow,
            _edColor, _edLeverBox, _edOwnRow;
        static KitSegmented _edScope, _edTier;
        static KitButton _edTool, _edRemove, _edRevert, _edWrite, _edOwn;
        static Image _edVanilla, _edPreview;
        static InputField _edHex;
        static Image _edHexEdge;
        /// <summary>
        /// R, G, B and A sliders on 0 to 255 in whole numbers, each paired with a number field.
        /// </summary>
        static readonly Slider[] _edCh = new Slider[4];
        static readonly InputField[] _edChField = new InputField[4];
        static CanvasGroup _edAlphaGroup;
        static KitLever _edLever;
        /// <summary>
        /// True from the first edit until a write, revert, remove or new selection. It enables
        /// Revert and Write.
        /// </summary>
        static bool _edPreviewing;
        /// <summary>
        /// Raised while ShowColor writes into the controls, so their change handlers ignore those
        /// writes.
        /// </summary>
        static bool _edQuiet;
        /// <summary>
        /// The message of the last action, shown in the state label until the next edit or
        /// selection.
        /// </summary>
        static string _edJust;

        /// <summary>
        /// Builds the editor card once: head, scope, tier and tool rows, color controls, lever box
        /// and footer. RefreshEditor decides which of them show.
        /// </summary>
        static void BuildEditor(Transform col) {
            var card = FabricUI.CreateColumn(col, "Editor", 10f);

            var head = KitParts.Row(card.transform, "Head", 8f);
            _edTitle = KitParts.Label(head, "", 16, GUIHelper.ColText);
            _edTitle.fontStyle = FontStyle.Bold;
            KitParts.Clip(_edTitle);
            FabricUI.AddLayout(_edTitle.gameObject, 0f, flexibleWidth: 1f);
            _edWhereChip = FabricUI.CreateHorizontalGroup(head, "Where", 0f,
                new RectOffset(FabricUI.SI(10), FabricUI.SI(10), FabricUI.SI(3), FabricUI.SI(3)));
            _edWhereChip.AddComponent<Image>().color = Color.clear;
            FabricUI.AddBorder(_edWhereChip, GUIHelper.ColBorderHi, 12);
            _edWhere = KitParts.Label(_edWhereChip.transform, "", 14, GUIHelper.ColMuted);
            _edNote = KitParts.Label(card.transform, "", 14, GUIHelper.ColFaint, true);

            _edScopeRow = ContextRow(card.transform, Loc.T("Scope"));
            _edScope = KitSegmented.Create(_edScopeRow.transform,
                new[] { Loc.T("This scene"), Loc.T("Every scene") }, 0,
                i => {
                    // Index 1 is every scene. The scope is stored before the previews clear.
                    _globalSel = i == 1;
                    // A scope flip changes which rule the row shows: drop old previews so
                    // nothing paints under a label that has moved on.
                    RecolourHandler.ClearPreview();
                    _edPreviewing = false; _edJust = null;
                    RefreshColors();
                });
            FabricUI.AddLayout(_edScope.Root, 0f, flexibleWidth: 1f);

            _edTierRow = ContextRow(card.transform, Loc.T("Tier"));
            _edTier = KitSegmented.Create(_edTierRow.transform,
                new[] { Loc.T("Base@tier", "Base"), "0", "1", "2+" }, 0,
                i => {
                    // Index 0 is Base (null), and 1 to 3 map to tiers 0 to 2. Clearing _heroInit
                    // makes OnSelected load that tier's value.
                    _heroTier = i == 0 ? null : (int?)(i - 1);
                    HeroColourHandler.ClearPreview();
                    _heroInit = false;
                    _edPreviewing = false; _edJust = null;
                    OnSelected();
                    RefreshColors();
                });
            FabricUI.AddLayout(_edTier.Root, 0f, flexibleWidth: 1f);

            _edToolRow = ContextRow(card.transform, Loc.T("Tool"));
            // The tool label is set by RefreshEditor, starting from "All tools" when no tool is
            // chosen.
            _edTool = KitButton.Create(_edToolRow.transform, "Tool", "", CycleTool, KitVariant.Default, KitSize.Small, "chevron-right",
                Loc.T("Tools whose poison hue the game read this session"));
            KitParts.Share(_edTool, 1f);

            // Vanilla left, preview right.
            _edColor = FabricUI.CreateVerticalGroup(card.transform, "Color", 8f);
            var swatches = KitParts.Row(_edColor.transform, "Swatches", 8f);
            _edVanilla = BodySwatch(swatches, Loc.T("Vanilla"));
            KitParts.Label(swatches, "→", 14, GUIHelper.ColFaint);
            _edPreview = BodySwatch(swatches, Loc.T("Preview"));
            KitParts.Spacer(swatches);
            var hexObj = FabricUI.CreateInputField(swatches, "Hex", "#RRGGBB");
            FabricUI.AddLayout(hexObj, FabricUI.S(110), FabricUI.S(28), FabricUI.S(110), FabricUI.S(28));
            _edHex = hexObj.GetComponent<InputField>();
            _edHex.textComponent.fontSize = FabricUI.FontSize(14);
            _edHexEdge = FabricUI.AddBorder(hexObj, Color.clear, 3);
            // The hex is parsed as it is typed. Ending the edit clears the red edge and rewrites
            // the controls from the working color, so text that did not parse is replaced by the
            // last good color.
            _edHex.onValueChanged.AddListener(OnHexTyped);
            _edHex.onEndEdit.AddListener(_ => { _edHexEdge.color = Color.clear; ShowColor(false, -1); });

            var chNames = new[] { "R", "G", "B", "A" };
            for (int ch = 0; ch < 4; ch++) {
                int c = ch;
                var row = KitParts.Row(_edColor.transform, "Channel" + chNames[ch], 10f);
                FabricUI.AddLayout(KitParts.Label(row, chNames[ch], 14, GUIHelper.ColMuted).gameObject,
                    FabricUI.S(16), -1f, FabricUI.S(16), -1f, -1f, -1f, false);
                // Slider moves come in as 0-255 values and go through OnChannel.
                _edCh[ch] = KitSlider.Create(row, 0f, 255f, 0f, v => OnChannel(c, v, false));
                _edCh[ch].wholeNumbers = true;
                var field = FabricUI.CreateInputField(row, "Value", "");
                FabricUI.AddLayout(field, FabricUI.S(56), FabricUI.S(CaptionH), FabricUI.S(56), FabricUI.S(CaptionH), -1f, -1f, false);
                _edChField[ch] = field.GetComponent<InputField>();
                _edChField[ch].textComponent.alignment = TextAnchor.MiddleRight;
                _edChField[ch].textComponent.fontSize = FabricUI.FontSize(13);
                _edChField[ch].contentType = InputField.ContentType.IntegerNumber;
                // Text that does not parse is ignored, and values are clamped to 0-255. Passing
                // the channel keeps ShowColor from rewriting the field being typed in.
                _edChField[ch].onValueChanged.AddListener(t => { if (int.TryParse(t, out int v)) OnChannel(c, Mathf.Clamp(v, 0, 255), true); });
                _edChField[ch].onEndEdit.AddListener(_ => ShowColor(false, -1));
                // The alpha row gets a CanvasGroup so RefreshEditor can dim and lock it for the
                // ambient.
                if (ch == 3) _edAlphaGroup = row.gameObject.AddComponent<CanvasGroup>();
            }

            _edLeverBox = FabricUI.CreateVerticalGroup(card.transform, "LeverBox", 8f);
            _edLever = KitLever.Create(_edLeverBox.transform);
            _edLever.Changed = OnLever;
            _edOwnRow = KitParts.Row(_edLeverBox.transform, "OwnRow", 0f).gameObject;
            // The Own button sets the lever to 0, which the saturation note calls Hornet showing
            // the art's own colors.
            _edOwn = KitButton.Create(_edOwnRow.transform, "Own", Loc.T("Your art's own colors · 0"),
                () => _edLever.Set(0f, true), KitVariant.Default, KitSize.Small);

            var spacer = new GameObject("Spacer", typeof(RectTransform));
            spacer.transform.SetParent(card.transform, false);
            FabricUI.AddLayout(spacer, flexibleHeight: 1f);

            var footer = KitParts.Row(card.transform, "Footer", 8f);
            _edRemove = KitButton.Create(footer, "Remove", Loc.T("Remove rule"), null, KitVariant.Danger, KitSize.Small, "trash");
            // The button's click action is null. RemoveHere runs through Arm with the label "Click
            // to remove" and 3 seconds.
            _edRemove.Arm(Loc.T("Click to remove"), 3f, RemoveHere);
            _edState = KitParts.Label(footer, "", 14, GUIHelper.ColFaint, true);
            FabricUI.AddLayout(_edState.gameObject, 0f, flexibleWidth: 1f);
            _edRevert = KitButton.Create(footer, "Revert", Loc.T("Revert"), RevertHere, KitVariant.Default, KitSize.Small);
            _edWrite = KitButton.Create(footer, "Write", Loc.T("Write rule"), WriteHere, KitVariant.Primary, KitSize.Normal);
            _edWrite.FixedHeight = 32f;
            _edWrite.SetVariant(KitVariant.Primary, true);
        }

        /// <summary>
        /// A row with a fixed 52-unit label, used for the scope, tier and tool rows.
        /// </summary>
        static GameObject ContextRow(Transform parent, string label) {
            var r = KitParts.Row(parent, label, 8f);
            FabricUI.AddLayout(KitParts.Label(r, label, 14, GUIHelper.ColMuted).gameObject,
                FabricUI.S(52), -1f, FabricUI.S(52), -1f, -1f, -1f, false);
            return r.gameObject;
        }

        // A swatch for the vanilla or the preview color.
        static Image BodySwatch(Transform parent, string tip) {
            var go = new GameObject("Swatch", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            FabricUI.AddLayout(go, FabricUI.S(44), FabricUI.S(28), FabricUI.S(44), FabricUI.S(28));
            var img = go.AddComponent<Image>();
            img.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(4), FabricUI.SI(10));
            img.type = Image.Type.Sliced;
            FabricUI.AddBorder(go, new Color(1f, 1f, 1f, 0.18f), 4);
            KitTip.Set(go, tip);
            return img;
        }

        // Everything the selection change shares, whichever way it was made.
        static void OnSelected() {
            _edPreviewing = false;
            _edJust = null;
            // On first open, or after a tier switch: the levers load the value in effect.
            if (IsHeroSel(_selSwatch) && !_heroInit) { _heroVal = HeroColourHandler.Effective(HeroLeverOf(_selSwatch), _heroTier); _heroInit = true; _heroDirty = false; }
            if (_selSwatch == SelPoisonHue && !_poisonHueInit) { _poisonHue = PoisonTintHandler.EffectiveHue(_poisonHueTool); _poisonHueInit = true; _poisonHueDirty = false; }
            // The remove armed state belongs to the previous selection: off, and the button
            // rebuilds its idle look on its own when it draws again.
            if (_edRemove != null) { _edRemove.Interactable = false; _edRemove.Interactable = true; }
            // Makes the next RefreshEditor reload the color or lever controls for the new
            // selection.
            _cvShownSel = int.MinValue;
        }

        /// <summary>
        /// Selections edited with the lever instead of the color controls.
        /// </summary>
        static bool LeverTarget => IsHeroSel(_selSwatch) || _selSwatch == SelPoisonHue;

        /// <summary>
        /// Syncs the editor with the selection: title, location chip, note, context rows, controls
        /// and footer. Returns early until BuildEditor has run.
        /// </summary>
        static void RefreshEditor() {
            if (_edTitle == null) return;
            string scene = ActiveScene;
            int sel = _selSwatch;
            bool lever = LeverTarget;
            bool palette = sel >= 0 && sel < _palette.Count && _paletteScene == scene;
            string title = sel == SelAmbient ? Loc.T("Scene ambient")
                : palette ? string.Format(Loc.T("Palette · {0}"), RecolourHandler.ToHex(_palette[sel].color))
                : IsSlash(sel) ? string.Format(Loc.T("Slash · {0}"),
                    sel == SelSlashBase ? Loc.T("Base@slash", "Base") : sel == SelSlashFire ? Loc.T("Fire@slash", "Fire") : Loc.T("Poison@slash", "Poison"))
                : IsPoisonColor(sel) ? string.Format(Loc.T("Poison · {0}"),
                    sel == SelPoisonTint ? Loc.T("Tint@poison", "Tint") : Loc.T("Hero@poison", "Hero"))
                : sel == SelPoisonHue ? string.Format(Loc.T("Poison · {0}"), Loc.T("Hue@poison", "Hue"))
                : IsHeroSel(sel) ? string.Format(Loc.T("Hornet · {0}"),
                    HeroLeverOf(sel) == HeroLever.Hue ? Loc.T("Hue@hero", "Hue")
                    : HeroLeverOf(sel) == HeroLever.Brightness ? Loc.T("Brightness@hero", "Brightness")
                    : Loc.T("Saturation@hero", "Saturation"))
                : "";
            FitOrSet(_edTitle, title, _edTitle.rectTransform.rect.width);
            // Only the ambient and a palette entry in scene scope live in the scene file. Every
            // other entry reads "Every scene".
            bool here = sel == SelAmbient || palette && !_globalSel;
            _edWhere.text = here ? Loc.T("This scene") : Loc.T("Every scene");
            KitTip.Set(_edWhereChip, RuleFileFor(sel, scene));
            _edNote.text = NoteFor(sel);

            _edScopeRow.SetActive(palette);
            // The scope control is synced only for palette entries, the only ones that show it.
            if (palette && _edScope.Selected != (_globalSel ? 1 : 0)) _edScope.Select(_globalSel ? 1 : 0);

            bool tiers = IsHeroSel(sel) && HeroColourHandler.TiersOn;
            _edTierRow.SetActive(tiers);
            if (tiers) {
                // Tier null maps to index 0, and tier 2 to index 3.
                int at = _heroTier == null ? 0 : _heroTier.Value + 1;
                if (_edTier.Selected != at) _edTier.Select(at);
                var heroLever = HeroLeverOf(sel);
                for (int n = 0; n < 4; n++) {
                    int? tier = n == 0 ? null : (int?)(n - 1);
                    string label = n == 0 ? Loc.T("Base@tier", "Base") : n == 3 ? "2+" : (n - 1).ToString();
                    // A tier that already has a rule on file gets a dot after its label.
                    _edTier.SetLabel(n, HeroColourHandler.RootRule(heroLever, tier) != null ? label + " •" : label);
                }
            }

            _edToolRow.SetActive(sel == SelPoisonHue);
            if (sel == SelPoisonHue) _edTool.SetLabel(_poisonHueTool ?? Loc.T("All tools"));

            _edColor.SetActive(!lever);
            _edLeverBox.SetActive(lever);
            // Controls reload only when the selection changes, so the refresh that follows each
            // edit does not overwrite what is being typed.
            if (sel != _cvShownSel) {
                _cvShownSel = sel;
                if (lever) ShowLever(sel);
                else ShowColor(false, -1);
            }
            if (!lever) {
                _edVanilla.color = Opaque(VanillaOf(sel));
                _edPreview.color = Opaque(_customC);
                // The ambient's alpha is forced to 1 on hex entry and on selection, so its alpha
                // row is dimmed and locked.
                _edAlphaGroup.alpha = sel == SelAmbient ? 0.45f : 1f;
                _edAlphaGroup.blocksRaycasts = sel != SelAmbient;
            } else if (sel == SelHeroSat) {
                // The Own button stays highlighted while the lever sits within 0.005 of 0.
                var want = Mathf.Abs(_edLever.Value) < 0.005f ? KitVariant.Selected : KitVariant.Default;
                if (_edOwn.Variant != want) _edOwn.SetVariant(want, true);
            }

            // Brightness without its pass still shows, but its lever and Write stay locked.
            bool unavailable = sel == SelHeroBrightness && !HeroColourHandler.BrightnessAvailable;
            _edLever.Interactable = !unavailable;
            // Remove follows the file, while Revert and Write follow the unwritten preview.
            bool hasRule = HasRuleFor(sel, scene);
            _edRemove.Interactable = hasRule;
            _edRevert.Interactable = _edPreviewing;
            _edWrite.Interactable = _edPreviewing && !unavailable;
            _edState.text = _edPreviewing ? Loc.T("Previewing · not written")
                : _edJust ?? (hasRule ? Loc.T("Rule on file") : Loc.T("Vanilla · no rule"));
            _edState.color = _edPreviewing ? GUIHelper.ColWarn
                : _edJust != null || hasRule ? GUIHelper.ColConfirmText : GUIHelper.ColFaint;
        }

        /// <summary>
        /// Returns a copy with alpha 1 for swatch display. The working color keeps its alpha.
        /// </summary>
        static Color Opaque(Color c) {
            c.a = 1f;
            return c;
        }

        /// <summary>
        /// Ambient, slash and poison ask their handlers. Palette entries return the stored color,
        /// the rule's source once a rule matched, and an index out of range returns white.
        /// </summary>
        static Color VanillaOf(int sel) {
            if (sel == SelAmbient) return RecolourHandler.CurrentAmbientVanilla;
            if (IsSlash(sel)) return SlashColourHandler.VanillaFor(SlashKeyFor(sel));
            if (IsPoisonColor(sel)) return PoisonTintHandler.VanillaFor(PoisonKeyFor(sel));
            if (sel < 0 || sel >= _palette.Count) return Color.white;
            return _palette[sel].color;
        }

        /// <summary>
        /// The note under the title, chosen by selection kind. Anything outside every kind gets an
        /// empty note.
        /// </summary>
        static string NoteFor(int sel) {
            if (sel == SelAmbient) return Loc.T("The whole scene, characters included.");
            if (sel >= 0 && sel < _palette.Count) {
                if (RecolourHandler.ToHex(_palette[sel].color) == "#FFFFFFFF")
                    return Loc.T("Untinted default: it matches most of the scene.");
                int count = _palette[sel].count;
                // A count of 1 gets the singular sentence, and any other count, 0 included, the
                // plural one.
                return count != 1
                    ? string.Format(Loc.T("Used by {0} objects in this scene: a rule recolors all of them."), count)
                    : Loc.T("Used by one object in this scene.");
            }
            if (IsSlash(sel)) return Loc.T("The base color shows on your next swing.");
            if (IsPoisonColor(sel)) return Loc.T("HUD and inventory update live; spawned tools on their next spawn.");
            if (sel == SelPoisonHue) {
                string note = Loc.T("Per tool. Tools appear here once the game reads their poison hue.");
                if (_poisonHueTool != null && PoisonTintHandler.TryVanillaHue(_poisonHueTool, out float vanilla))
                    note += " " + string.Format(Loc.T("Vanilla {0}."), vanilla.ToString("0.00"));
                return note;
            }
            if (!IsHeroSel(sel)) return "";
            var lever = HeroLeverOf(sel);
            if (lever == HeroLever.Hue) return Loc.T("0 = no shift. Her body sprite only.");
            if (lever == HeroLever.Brightness) {
                if (!HeroColourHandler.BrightnessAvailable) {
                    // Brightness fails for one of two reasons, and the note names the one that
                    // applies.
                    return !TexUtil.ChromaLightUnsupported
                        ? Loc.T("Not available: the stitchwork.assetbundle beside the DLL is older than this build.")
                        : string.Format(Loc.T("Not available: this graphics API ({0}) cannot run the pass."), SystemInfo.graphicsDeviceType);
                }
                return Loc.T("1 = unchanged. Only the colored parts: above 1 lightens toward white, below 1 darkens.");
            }
            return string.Format(Loc.T("The game uses {0} in this area. At 0 Hornet shows your art's own colors; lower fades toward gray."),
                HeroColourHandler.GameValue(lever).ToString("0.00"));
        }

        /// <summary>
        /// Sets the lever's range, home value, reset labels and last flag. Poison hue runs from -1
        /// to 1 with home 0, and saturation's home is the game's value. The lever then shows the
        /// loaded value without raising Changed.
        /// </summary>
        static void ShowLever(int sel) {
            if (sel == SelPoisonHue) {
                _edLever.Configure(-1f, 1f, 0f, string.Format(Loc.T("{0} · reset"), "0"), string.Format(Loc.T("Back to {0}"), "0"), false);
                _edLever.Set(_poisonHue, false);
                _edOwnRow.SetActive(false);
                return;
            }
            var lever = HeroLeverOf(sel);
            float game = HeroColourHandler.GameValue(lever);
            if (lever == HeroLever.Saturation) {
                _edLever.Configure(HeroColourHandler.Min(lever), HeroColourHandler.Max(lever), game, Loc.T("game · reset"),
                    string.Format(Loc.T("Back to the game's value, {0}"), game.ToString("0.00")), true);
            } else {
                string home = lever == HeroLever.Hue ? "0" : "1";
                _edLever.Configure(HeroColourHandler.Min(lever), HeroColourHandler.Max(lever), lever == HeroLever.Hue ? 0f : 1f,
                    string.Format(Loc.T("{0} · reset"), home), string.Format(Loc.T("Back to {0}"), home), false);
            }
            _edLever.Set(_heroVal, false);
            _edOwnRow.SetActive(lever == HeroLever.Saturation);
            if (lever == HeroLever.Saturation)
                KitTip.Set(_edOwn.gameObject, string.Format(Loc.T("No boost: Hornet shows your sprites' colors as drawn. The game's {0} is tuned for its own art, so on custom art it pushes the colors further."),
                    game.ToString("0.00")));
        }

        /// <summary>
        /// Writes the working color into the hex field and the four channels. The skip arguments
        /// leave the control being typed in alone. Example: a channel of 0.2 → RoundToInt(51) = 51
        /// on slider and field.
        /// </summary>
        static void ShowColor(bool skipHex, int skipChannel) {
            _edQuiet = true;
            if (!skipHex) {
                _edHex.SetTextWithoutNotify(HexOf(_customC));
                _edHexEdge.color = Color.clear;
            }
            var channels = new[] { _customC.r, _customC.g, _customC.b, _customC.a };
            for (int ch = 0; ch < 4; ch++) {
                int v = Mathf.RoundToInt(channels[ch] * 255f);
                _edCh[ch].SetValueWithoutNotify(v);
                if (ch != skipChannel) _edChField[ch].SetTextWithoutNotify(v.ToString());
            }
            _edQuiet = false;
        }

        /// <summary>
        /// Drops the alpha when it is full, so "#336699FF" shows as "#336699". Any other alpha
        /// keeps all nine characters.
        /// </summary>
        static string HexOf(Color c) {
            string hex = RecolourHandler.ToHex(c);
            return hex.Length == 9 && hex.EndsWith("FF", StringComparison.OrdinalIgnoreCase) ? hex.Substring(0, 7) : hex;
        }

        /// <summary>
        /// Text that does not parse marks the edge red and leaves the working color as it was.
        /// </summary>
        static void OnHexTyped(string t) {
            if (_edQuiet) return;
            if (!RecolourHandler.TryParseHex(t, out var c)) {
                _edHexEdge.color = GUIHelper.ColDanger;
                return;
            }
            _edHexEdge.color = Color.clear;
            // The ambient is forced opaque, matching its locked alpha row.
            if (_selSwatch == SelAmbient) c.a = 1f;
            Edit(c, true, -1);
        }

        /// <summary>
        /// Rebuilds the working color with one channel changed, turning the 0-255 value into 0-1.
        /// Example: 128 → 0.502.
        /// </summary>
        static void OnChannel(int ch, float v255, bool fromField) {
            if (_edQuiet) return;
            var c = _customC;
            float v = Mathf.Clamp(v255, 0f, 255f) / 255f;
            if (ch == 0) c.r = v;
            else if (ch == 1) c.g = v;
            else if (ch == 2) c.b = v;
            else c.a = v;
            Edit(c, false, fromField ? ch : -1);
        }

        /// <summary>
        /// The neutral check's white ambient and an ambient edit share one preview, so the check is
        /// turned off first and restores its saved state. The new color is then shown and marked
        /// for PumpPreviews.
        /// </summary>
        static void Edit(Color c, bool skipHex, int skipChannel) {
            if (_neutral && _selSwatch == SelAmbient) { SetNeutralCheck(false); RefreshScenePanel(); }
            _customC = c;
            _previewDirty = true;
            _edPreviewing = true;
            _edJust = null;
            ShowColor(skipHex, skipChannel);
            RefreshEditor();
        }

        /// <summary>
        /// Stores the lever value for the selection and marks it for PumpPreviews. A saturation
        /// edit ends the neutral check first, since the check also previews saturation.
        /// </summary>
        static void OnLever(float v) {
            if (_selSwatch == SelPoisonHue) {
                _poisonHue = v;
                _poisonHueDirty = true;
            } else if (IsHeroSel(_selSwatch)) {
                if (_neutral && _selSwatch == SelHeroSat) { SetNeutralCheck(false); RefreshScenePanel(); }
                _heroVal = v;
                _heroDirty = true;
            }
            _edPreviewing = true;
            _edJust = null;
            RefreshEditor();
        }

        // The tool the poison hue applies to, cycled through the tools this game reads.
        static void CycleTool() {
            // Steps through the seen tools and then back to null, meaning every tool. Example:
            // with A and B seen, null → A → B → null. A tool that is no longer listed gives -1 and
            // starts again at A.
            var tools = PoisonTintHandler.SeenTools;
            int i = _poisonHueTool == null ? -1 : tools.IndexOf(_poisonHueTool);
            _poisonHueTool = i + 1 < tools.Count ? tools[i + 1] : null;
            PoisonTintHandler.ClearPreview();
            _poisonHueInit = false;
            OnSelected();
            RefreshColors();
        }

        /// <summary>
        /// The sub-tab in view, as read by other panels.
        /// </summary>
        internal static int Mode => _tab;

        internal static void SetMode(int mode) => _tab = Mathf.Clamp(mode, 0, TabMaterials);

        // A Find finished: select the object's color and scroll to it; the outline stays off
        // until it is switched on.
        internal static void SelectColourFromWorldPick(SpriteRenderer sr) {
            _tab = TabMaterials;
            if (sr == null) return;
            string scene = SceneManager.GetActiveScene().name;
            bool owned = RecolourHandler.SceneOwned(sr.gameObject);
            int id = sr.GetInstanceID();
            // Prefers the recorded vanilla color, then the global rule's source, so a recolored
            // object still finds the color it started from.
            Color col = RecolourHandler.TryGetVanilla(id, out var v) ? v
                : RecolourHandler.TryGetGlobalFrom(id, out var g) ? g : sr.color;
            // The palette this pick lands in.
            if (_paletteScene != scene) ScanPalette(scene);
            // Matches within 0.05, the same tolerance the scan groups by.
            int i = _palette.FindIndex(p => RecolourHandler.Match(p.color, col, 0.05f));
            if (i < 0) {
                // A color no entry shows: add it, so the picked color is always one entry
                // even when the scan missed it.
                _palette.Insert(0, (col, 1, sr.name));
                _members.Insert(0, new List<SpriteRenderer> { sr });
                i = 0;
            }
            SelectSwatch(i, scene);
            // Objects outside the scene open in every-scene scope. This runs after SelectSwatch,
            // which sets scene scope.
            _globalSel = !owned;
            var group = _members[i];
            _pickSource = new PickSource { Label = sr.name, Color = col, Renderer = sr, Index = i,
                SceneOwned = owned, Others = group.Contains(sr) ? group.Count - 1 : group.Count };
            _outlineOn = false;
            _cvReveal = true;
            // If a global rule already covers the color, the editor opens on that rule instead
            // of the vanilla color.
            if (_globalSel && RecolourHandler.TryGetGlobalRule(col, out var gr)) _customC = gr;
        }

        /// <summary>
        /// Ignores indexes out of range. The editor starts from the scene's rule color when one
        /// matches, else from the vanilla color, and always in scene scope.
        /// </summary>
        static void SelectSwatch(int i, string scene) {
            if (i < 0 || i >= _palette.Count) return;
            ClearColourPreviews();
            _selSwatch = i;
            _globalSel = false;
            var oldC = _palette[i].color;
            _customC = TryRootRule(oldC, out var r) ? r : oldC;
            _previewDirty = false;
        }

        /// <summary>
        /// Returns the first root rule whose source is within 0.002. The scan snaps matching
        /// entries to the rule's source, so that tight match still hits.
        /// </summary>
        static bool TryRootRule(Color oldC, out Color newC) {
            foreach (var (from, to) in _rootRules) {
                if (RecolourHandler.Match(from, oldC, 0.002f)) { newC = to; return true; }
            }
            newC = default;
            return false;
        }

        // Every path into a color selection switches the others off first: a swatch previewing
        // under a selection that moved on would show a color the row list no longer implies.
        static void ClearColourPreviews() {
            RecolourHandler.ClearPreview();
            SlashColourHandler.ClearPreview();
            PoisonTintHandler.ClearPreview();
            HeroColourHandler.ClearPreview();
            // Neutral check only previews the hero saturation and the ambient; both just went.
            if (_neutral) { _ncSatWas = null; _ncAmbientWas = null; ApplyNeutral(); }
        }

        /// <summary>
        /// Starts from the root ambient rule or the current vanilla ambient, forced opaque.
        /// </summary>
        static void SelectAmbient() {
            ClearColourPreviews();
            _selSwatch = SelAmbient;
            _customC = _rootAmbient ?? RecolourHandler.CurrentAmbientVanilla;
            _customC.a = 1f;
            _previewDirty = false;
        }

        // Slash colors.
        static string SlashKeyFor(int sel) => sel == SelSlashBase ? "base" : sel == SelSlashFire ? "fire" : "poison";
        /// <summary>
        /// Any key other than "base" or "fire" reads the poison slash cache.
        /// </summary>
        static Color? SlashRootRuleCached(string key) => key == "base" ? _rootSlashBase : key == "fire" ? _rootSlashFire : _rootSlashPoison;

        /// <summary>
        /// Starts from the cached root rule, else the game's slash color, with nothing marked for
        /// preview.
        /// </summary>
        static void SelectSlash(int sel) {
            ClearColourPreviews();
            _selSwatch = sel;
            string key = SlashKeyFor(sel);
            var rule = SlashRootRuleCached(key);
            _customC = rule ?? SlashColourHandler.VanillaFor(key);
            _previewDirty = false;
        }

        // Hornet levers.
        static bool IsHeroSel(int sel) => sel == SelHeroSat || sel == SelHeroHue || sel == SelHeroBrightness;

        /// <summary>
        /// Any selection that is not hue or brightness maps to saturation.
        /// </summary>
        static HeroLever HeroLeverOf(int sel) => sel == SelHeroHue ? HeroLever.Hue
            : sel == SelHeroBrightness ? HeroLever.Brightness : HeroLever.Saturation;

        /// <summary>
        /// Unlike the color selections, this sets no working color. The lever value loads in
        /// OnSelected.
        /// </summary>
        static void SelectHero(int sel) {
            ClearColourPreviews();
            _selSwatch = sel;
            _heroInit = false;   // OnSelected loads the value for this lever and tier
        }

        // Poison tints: tint and herotint.
        const int SelPoisonTint = -6, SelPoisonHero = -7;
        /// <summary>
        /// Any selection other than the tint maps to "herotint".
        /// </summary>
        static string PoisonKeyFor(int sel) => sel == SelPoisonTint ? "tint" : "herotint";
        static Color? PoisonRootRuleCached(string key) => key == "tint" ? _rootPoisonTint : _rootPoisonHero;

        /// <summary>
        /// Starts from the cached root rule, else the game's tint.
        /// </summary>
        static void SelectPoison(int sel) {
            ClearColourPreviews();
            _selSwatch = sel;
            string key = PoisonKeyFor(sel);
            var rule = PoisonRootRuleCached(key);
            _customC = rule ?? PoisonTintHandler.VanillaFor(key);
            _previewDirty = false;
        }

        // The poison-hue lever, per tool.
        static void SelectPoisonHue() {
            ClearColourPreviews();
            _selSwatch = SelPoisonHue;
            _poisonHueInit = false;   // OnSelected picks up the current hue
        }

        /// <summary>
        /// The scene the root-rule caches were read for. EnsureColorScan reloads the caches when it
        /// differs from the active scene.
        /// </summary>
        static string _rootRulesScene;
        /// <summary>
        /// The scene's palette rules as source and target pairs, in the order the handler returns
        /// them.
        /// </summary>
        static readonly List<(Color from, Color to)> _rootRules = new List<(Color, Color)>();
        static Color? _rootAmbient;
        static Color? _rootSlashBase, _rootSlashFire, _rootSlashPoison;
        static Color? _rootPoisonTint, _rootPoisonHero;
        /// <summary>
        /// Starts empty and case-insensitive. Each refresh replaces it with the dictionary the
        /// handler returns.
        /// </summary>
        static Dictionary<string, float> _rootPoisonHue = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rereads every cached rule for the scene. Writes and removals call this, so rows and the
        /// editor show what is now on file.
        /// </summary>
        static void RefreshRootRules(string scene) {
            _rootRulesScene = scene;
            _rootRules.Clear();
            _rootRules.AddRange(RecolourHandler.GetRootRules(scene));
            _rootAmbient = RecolourHandler.TryGetRootAmbient(scene, out var amb) ? amb : (Color?)null;
            _rootSlashBase = SlashColourHandler.TryGetRootRule("base", out var sb) ? sb : (Color?)null;
            _rootSlashFire = SlashColourHandler.TryGetRootRule("fire", out var sf) ? sf : (Color?)null;
            _rootSlashPoison = SlashColourHandler.TryGetRootRule("poison", out var sp) ? sp : (Color?)null;
            _rootPoisonTint = PoisonTintHandler.TryGetRootRule("tint", out var pt) ? pt : (Color?)null;
            _rootPoisonHero = PoisonTintHandler.TryGetRootRule("herotint", out var ph) ? ph : (Color?)null;
            _rootPoisonHue = PoisonTintHandler.GetRootHueRules();
        }

        // The scene's own sprites grouped by color, most used first, at most 64 colors.
        static void ScanPalette(string scene) {
            // A scan clears previews, selection, pick and outline before reading, and loads the
            // rules for the scene first, since the snapping below needs them.
            ClearColourPreviews();
            _paletteScene = scene;
            _palette.Clear();
            _members.Clear();
            _selSwatch = -1;
            _pickSource = null;
            _outlineOn = false;
            RefreshRootRules(scene);
            var groups = new List<(Color color, List<SpriteRenderer> members, string sample)>();
            // Inactive renderers are included. Only objects RecolourHandler counts as scene-owned
            // are grouped.
            foreach (var sr in UnityEngine.Object.FindObjectsByType<SpriteRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None)) {
                if (sr == null || !RecolourHandler.SceneOwned(sr.gameObject)) continue;
                // The recorded vanilla color comes first, so renderers that are already recolored
                // group under the color they started from.
                Color c = RecolourHandler.TryGetVanilla(sr.GetInstanceID(), out var v) ? v : sr.color;
                // Colors with alpha 0.02 or less are skipped as invisible.
                if (c.a <= 0.02f) continue;
                // Each group keeps the color of its first renderer, and a renderer joins the first
                // group within 0.05.
                int at = groups.FindIndex(gr => RecolourHandler.Match(c, gr.color, 0.05f));
                if (at >= 0) groups[at].members.Add(sr);
                else groups.Add((c, new List<SpriteRenderer> { sr }, sr.name));
            }
            // Largest group first. List.Sort is not stable, so the order among equal counts is not
            // fixed.
            groups.Sort((a, b) => b.members.Count.CompareTo(a.members.Count));
            // Only the 64 largest groups stay; with 80 groups, the last 16 are dropped.
            if (groups.Count > 64) groups.RemoveRange(64, groups.Count - 64);
            foreach (var (color, members, sample) in groups) {
                _palette.Add((color, members.Count, sample));
                _members.Add(members);
            }
            // An entry a rule already covers shows the rule's own source color.
            for (int i = 0; i < _palette.Count; i++) {
                // An entry within 0.05 of a rule's source takes that source color, so later
                // TryRootRule, HasRuleFor and writes hit that exact rule.
                foreach (var (from, _) in _rootRules) {
                    if (RecolourHandler.Match(from, _palette[i].color, 0.05f)) {
                        _palette[i] = (from, _palette[i].count, _palette[i].sample);
                        break;
                    }
                }
            }
        }

        // Member lookup for the outline; index-parallel to _palette.
        static readonly List<List<SpriteRenderer>> _members = new List<List<SpriteRenderer>>();

        /// <summary>
        /// The current selection. -1 means nothing is selected and belongs to no family.
        /// </summary>
        static int _selSwatch = -1;
        /// <summary>
        /// The working color the editor previews and writes for color entries.
        /// </summary>
        static Color _customC = Color.white;
        /// <summary>
        /// The negative selection ids. They must stay apart from the palette indexes (0 and up) and
        /// from -1.
        /// </summary>
        const int SelAmbient = -2;
        const int SelSlashBase = -3, SelSlashFire = -4, SelSlashPoison = -5;
        const int SelPoisonHue = -8;
        const int SelHeroSat = -9, SelHeroHue = -10, SelHeroBrightness = -11;
        /// <summary>
        /// Covers -3 to -5: base, fire and poison slash.
        /// </summary>
        static bool IsSlash(int sel) => sel <= SelSlashBase && sel >= SelSlashPoison;
        static bool IsPoisonColor(int sel) => sel == SelPoisonTint || sel == SelPoisonHero;

        // Whether the entry has a rule on file.
        static bool HasRuleFor(int sel, string scene) {
            // Reads the cached rules. The poison hue checks the chosen tool's key, levers the
            // chosen tier, and palette entries the file for the current scope.
            if (sel == SelAmbient) return _rootAmbient != null;
            if (IsSlash(sel)) return SlashRootRuleCached(SlashKeyFor(sel)) != null;
            if (IsPoisonColor(sel)) return PoisonRootRuleCached(PoisonKeyFor(sel)) != null;
            if (sel == SelPoisonHue) return _rootPoisonHue.ContainsKey(PoisonTintHandler.HueKey(_poisonHueTool));
            if (IsHeroSel(sel)) return HeroColourHandler.RootRule(HeroLeverOf(sel), _heroTier) != null;
            if (sel < 0 || sel >= _palette.Count) return false;
            var oldC = _palette[sel].color;
            return _globalSel ? RecolourHandler.TryGetGlobalRule(oldC, out _)
                : TryRootRule(oldC, out _);
        }

        // The file the row's rule lives in, for the editor's location chip.
        static string RuleFileFor(int sel, string scene) {
            // Mirrors the scope logic in RefreshEditor: a palette entry points to the global file
            // only in every-scene scope.
            if (sel == SelAmbient) return RecolourHandler.RootFileFor(scene);
            if (IsSlash(sel)) return SlashColourHandler.RootFile;
            if (IsPoisonColor(sel) || sel == SelPoisonHue) return PoisonTintHandler.RootFile;
            if (IsHeroSel(sel)) return HeroColourHandler.RootFile;
            return _globalSel ? RecolourHandler.GlobalFile : RecolourHandler.RootFileFor(scene);
        }

        // Re-select by kind after the palette is rebuilt, so e.g. the ambient row survives.
        static void Reselect(int sel, string scene) {
            bool wasGlobal = _globalSel;   // SelectSwatch forces scene scope; keep the user's choice
            if (sel == SelAmbient) SelectAmbient();
            else if (IsSlash(sel)) SelectSlash(sel);
            else if (IsPoisonColor(sel)) SelectPoison(sel);
            else if (sel == SelPoisonHue) SelectPoisonHue();
            else if (IsHeroSel(sel)) SelectHero(sel);
            else SelectSwatch(sel, scene);
            _globalSel = wasGlobal;
        }

        // The active scene's palette, fixed until the scene changes or a rescan.
        static string _paletteScene;
        /// <summary>
        /// Color, use count and one sample object name for each entry, most used first, plus any
        /// pick inserted at the front.
        /// </summary>
        static readonly List<(Color color, int count, string sample)> _palette = new List<(Color, int, string)>();
        /// <summary>
        /// True when a palette entry's rule goes to the global file rather than the scene's.
        /// </summary>
        static bool _globalSel;

        /// <summary>
        /// A color preview waiting for PumpPreviews. Selecting or writing clears it.
        /// </summary>
        static bool _previewDirty;
        static float _lastPreviewApply;

        /// <summary>
        /// The hero lever's working value and its load, dirty and throttle state. _heroTier null
        /// means Base.
        /// </summary>
        static float _heroVal;
        static bool _heroInit;
        static bool _heroDirty;
        static float _heroLastApply;
        static int? _heroTier;

        // The tool the poison-hue lever applies to: null is every tool at once.
        static string _poisonHueTool;
        /// <summary>
        /// The working hue for the chosen tool, loaded once per selection through _poisonHueInit.
        /// </summary>
        static float _poisonHue;
        static bool _poisonHueInit;

        static bool _poisonHueDirty;
        static float _poisonHueLastApply;

        /// <summary>
        /// Called from outside, it pushes pending previews to the handlers at most every 0.15 s of
        /// real time per kind. Each kind also needs its own selection to still be current, so a
        /// value left from another selection is not applied.
        /// </summary>
        internal static void PumpPreviews() {
            if (_cvList == null) return;
            float now = Time.realtimeSinceStartup;
            int sel = _selSwatch;
            if (_previewDirty && now - _lastPreviewApply > 0.15f && !LeverTarget) {
                _previewDirty = false;
                _lastPreviewApply = now;
                Color old = VanillaOf(sel);
                if (sel == SelAmbient) RecolourHandler.SetAmbientPreview(_customC);
                else if (IsSlash(sel)) SlashColourHandler.SetPreview(SlashKeyFor(sel), _customC);
                else if (IsPoisonColor(sel)) PoisonTintHandler.SetPreview(PoisonKeyFor(sel), _customC);
                else if (sel >= 0 && sel < _palette.Count) {
                    // A palette preview maps the entry's color to the working color at 0.05
                    // tolerance, globally or for this scene by scope.
                    if (_globalSel) RecolourHandler.SetGlobalPreview(old, _customC, 0.05f);
                    else RecolourHandler.SetPreview(old, _customC, 0.05f);
                }
            }
            if (_heroDirty && now - _heroLastApply > 0.15f && IsHeroSel(sel)) {
                _heroDirty = false;
                _heroLastApply = now;
                HeroColourHandler.SetPreview(HeroLeverOf(sel), _heroVal);
            }
            if (_poisonHueDirty && now - _poisonHueLastApply > 0.15f && sel == SelPoisonHue) {
                _poisonHueDirty = false;
                _poisonHueLastApply = now;
                PoisonTintHandler.SetHuePreview(_poisonHueTool, _poisonHue);
            }
        }

        /// <summary>
        /// Writes the working value to the file for the selection's kind and scope. It then clears
        /// the pending previews, reloads the caches and shows the written file's name.
        /// </summary>
        static void WriteHere() {
            string scene = ActiveScene;
            int sel = _selSwatch;
            Color oldC = VanillaOf(sel);
            if (sel == SelAmbient) RecolourHandler.WriteAmbientRule(scene, _customC);
            else if (IsSlash(sel)) SlashColourHandler.WriteRule(SlashKeyFor(sel), _customC);
            else if (IsPoisonColor(sel)) PoisonTintHandler.WriteRule(PoisonKeyFor(sel), _customC);
            else if (sel == SelPoisonHue) PoisonTintHandler.WriteHueRule(_poisonHueTool, _poisonHue);
            else if (IsHeroSel(sel)) HeroColourHandler.WriteRule(HeroLeverOf(sel), _heroTier, _heroVal);
            else if (_globalSel) RecolourHandler.WriteGlobalRule(oldC, _customC);
            else RecolourHandler.WriteRule(scene, oldC, _customC);
            _previewDirty = false;
            _heroDirty = false;
            _poisonHueDirty = false;
            RefreshRootRules(scene);
            _edPreviewing = false;
            _edJust = string.Format(Loc.T("Written to {0}"), Path.GetFileName(RuleFileFor(sel, scene)));
            RefreshColors();
        }

        /// <summary>
        /// Drops the previews and reloads the selection's rule or vanilla value, with the scope
        /// kept. In every-scene scope a palette entry reloads the global rule, because SelectSwatch
        /// reads only scene rules.
        /// </summary>
        static void RevertHere() {
            int sel = _selSwatch;
            ClearColourPreviews();
            _heroInit = false;
            _poisonHueInit = false;
            Reselect(sel, ActiveScene);
            if (sel >= 0 && sel < _palette.Count && _globalSel && RecolourHandler.TryGetGlobalRule(_palette[sel].color, out var gr)) _customC = gr;
            OnSelected();
            RefreshColors();
        }

        /// <summary>
        /// Removes the rule for the selection's kind and scope, then reloads the caches before
        /// reselecting, so the editor falls back to the vanilla value.
        /// </summary>
        static void RemoveHere() {
            string scene = ActiveScene;
            int sel = _selSwatch;
            Color oldC = VanillaOf(sel);
            if (sel == SelAmbient) RecolourHandler.RemoveAmbientRule(scene);
            else if (IsSlash(sel)) SlashColourHandler.RemoveRule(SlashKeyFor(sel));
            else if (IsPoisonColor(sel)) PoisonTintHandler.RemoveRule(PoisonKeyFor(sel));
            else if (sel == SelPoisonHue) PoisonTintHandler.RemoveRule(PoisonTintHandler.HueKey(_poisonHueTool));
            else if (IsHeroSel(sel)) HeroColourHandler.RemoveRule(HeroLeverOf(sel), _heroTier);
            else if (_globalSel) RecolourHandler.RemoveGlobalRule(oldC);
            else RecolourHandler.RemoveRule(scene, oldC);
            RefreshRootRules(scene);
            _heroInit = false;
            _poisonHueInit = false;
            Reselect(sel, scene);
            OnSelected();
            _edJust = Loc.T("Rule removed");
            RefreshColors();
        }

        /// <summary>
        /// Used by other panels to jump to the T2D browser sub-tab.
        /// </summary>
        internal static void SwitchToT2DBrowser() => _tab = TabT2D;

        internal static void SwitchToAnimation() => _tab = TabAnimation;
    }
}
