/*
 * Runs a modal "pick from the world" mode: while Active, Update rebuilds a candidate list from the
 * scene's SpriteRenderers, ParticleSystemRenderers and MeshRenderers (tk2d sprites through their
 * MeshRenderer) every quarter second, projects each candidate's bounds to a GUI rect every frame,
 * and resolves which one sits under the mouse. Category chips and depth-band chips decide which
 * renderers become candidates; those filtered out are still counted so the chips can show how many
 * they would add. A left click arms a pending pick that Complete routes to the animation, sprite,
 * T2D or colour editors once the button is released, while right-click or Cancel ends the mode and
 * reopens the panels Enter hid. FillBoxes, TryCard and DrawCrosshair read this shared static state
 * to draw the overlay, the hover card and the cursor.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Stitchwork.GUI.Pillars;
using Stitchwork.Handlers;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Stitchwork.GUI
{
    /// <summary>
    /// "Edit this" — enter pick mode (the panel's PICK button, or a rebindable hotkey),
    /// hover anything in the world and the thing under the crosshair wears a box: teal if
    /// it's the object the camera tracker follows, coloured by kind otherwise.
    /// Click a highlighted object → pick mode ends once the button is released and the
    /// pick opens in the editor: tk2d animators in the animation page, static tk2d sprites
    /// for sprite editing, world sprites, particle systems and meshes in the T2D browser —
    /// or, in colour mode, the sprite's colour. Ctrl-click tracks the object instead.
    /// Scrolling cycles through overlapping candidates; right-click cancels.
    ///
    /// What counts: tk2d sprites (animated, or static with a named sprite), every enabled
    /// Sprite Renderer with a textured sprite (T2D), particle system renderers with a
    /// named texture, and plain meshes with a texture (grass tufts use their own sprite).
    /// </summary>
    internal static class WorldPickMode
    {
        /// Which category chips Enter turns on.
        public enum Preset
        {
            /// <summary>
            /// Tk2d turns on only the tk2d anim chip, T2D only the T2D chip, Any turns on both, and
            /// SceneColour turns on the T2D chip and switches to colour mode; Enter turns particles
            /// and meshes off for every preset.
            /// </summary>
            Tk2d,
            T2D,
            SceneColour,
            Any,
        }
        /// <summary>
        /// Set true only by Enter and false by Cancel or Complete; Update, FillBoxes' callers and
        /// TryCard all do nothing while it is false.
        /// </summary>
        public static bool Active { get; private set; }

        /// <summary>
        /// The numeric values index _filterOn and _catCount directly, and ChipLabel, ChipColor and
        /// ChipOn cast a chip index straight to Cat, so the member order must match the arrays and
        /// CatCount.
        /// </summary>
        private enum Cat
        {
            Tk2dAnim,
            T2DWorld,
            Particle,
            Mesh,
        }

        /// <summary>
        /// Must equal the number of Cat members; the count loops in RebuildCandidates and
        /// ProjectRects run to it.
        /// </summary>
        private const int CatCount = 4;

        // The category chips, in display order (ChipLabel reads the same order) — a filter
        // that narrows what picks AND what lights up. Starts with tk2d animators on, the
        // rest off.
        private static readonly bool[] _filterOn = { true, false, false, false };
        /// <summary>
        /// Per category, how many on-screen, non-furniture renderers it holds. Chips that are on
        /// are recounted every frame by ProjectRects from the candidate list; chips that are off
        /// are recounted at each rescan by RebuildCandidates through CountsOnScreen. Each of the
        /// two zeroes only its own half, so a chip's badge stays meaningful whether it is on or
        /// off.
        /// </summary>
        private static readonly int[] _catCount = new int[CatCount];
        internal const int ChipCount = 4;
        /// <summary>
        /// Set by Enter from the preset and cleared when a colour pick completes; it changes what
        /// Complete does, the hint text, the card chip and the card swatch.
        /// </summary>
        private static bool _colourMode;

        // The band chips under the category chips — picks only match in bands that are on.
        // The band count row counts what each band holds even while the band is off.
        private static readonly bool[] _bandOn = { true, true, true };
        /// <summary>
        /// Indexed by DepthBandOf's result, which is always 0, 1 or 2, hence three entries.
        /// </summary>
        private static readonly int[] _bandCount = new int[BandChips];
        internal const int BandChips = 3;
        // Per layer, the camera that sees it: the main camera if its mask covers the layer,
        // else the first enabled camera whose mask does.
        private static readonly Dictionary<int, Camera> _layerCam = new Dictionary<int, Camera>();
        /// <summary>
        /// Refreshed from Camera.allCameras at every rescan and every projection, so CameraForLayer
        /// never searches a stale camera set.
        /// </summary>
        private static Camera[] _allCams = Array.Empty<Camera>();

        /// <summary>
        /// Rebuilt at each rescan; the per-frame fields of each entry (GuiRect, OnScreen,
        /// Furniture) are rewritten by ProjectRects every frame in between.
        /// </summary>
        private static readonly List<Candidate> _candidates = new List<Candidate>();
        /// <summary>
        /// Double buffer for sprite candidates keyed by renderer: _srLast holds the previous
        /// rescan's entries so a renderer whose sprite and material are unchanged reuses its
        /// Candidate and preview, and _srNow collects this rescan's entries before the two swap.
        /// </summary>
        private static Dictionary<SpriteRenderer, Candidate> _srLast = new Dictionary<SpriteRenderer, Candidate>();
        private static Dictionary<SpriteRenderer, Candidate> _srNow = new Dictionary<SpriteRenderer, Candidate>();
        // The candidates under the cursor, smallest first (furniture last).
        private static readonly List<Candidate> _stack = new List<Candidate>();
        /// <summary>
        /// -1 means the hovered entry is chosen automatically by AutoIndex; any other value is a
        /// scroll-chosen index into _stack, anchored at _manualAnchor.
        /// </summary>
        private static int _manualIndex = -1;
        /// <summary>
        /// Mouse position where scroll cycling began; ResolveHover drops back to automatic choice
        /// once the mouse moves more than 24 px from it.
        /// </summary>
        private static Vector2 _manualAnchor;

        /// <summary>
        /// Real-time deadline for the next rescan; writing 0 (Enter, ToggleChip, ToggleBand) forces
        /// a rebuild on the very next Update.
        /// </summary>
        private static float _nextRescan;
        private static Candidate _hover;
        /// <summary>
        /// Real time until which InvalidFlash is true, set 1.2 s ahead when a click lands on
        /// nothing pickable.
        /// </summary>
        private static float _invalidClickUntil;
        /// <summary>
        /// The candidate armed by a left click. While it is set Update only waits for the button to
        /// be released, the overlay is hidden and TryCard returns false.
        /// </summary>
        private static Candidate _pendingComplete;

        /// <summary>
        /// 1x1 white texture created lazily by EnsureWhite and tinted through GUI.color to draw the
        /// crosshair segments.
        /// </summary>
        private static Texture2D _white;
        /// <summary>
        /// Cached tile map roots and the scene key they were built for; TileRoots rebuilds them
        /// when the key changes, a root is destroyed, or Enter has nulled the cache.
        /// </summary>
        private static HashSet<Transform> _tileRoots;
        private static int _tileRootsScenes;
        /// <summary>
        /// The private "sprite" field of the GrassSprite component, found once by reflection;
        /// _grassSpriteLooked stops the lookup from repeating even when it found nothing.
        /// </summary>
        private static FieldInfo _grassSpriteField;
        private static bool _grassSpriteLooked;

        /// <summary>
        /// One pickable thing found by a rescan: its identity and preview are fixed at creation,
        /// while its screen rect and visibility are recomputed each frame.
        /// </summary>
        private sealed class Candidate
        {
            public Cat Category;
            public Component Target; // what the tracker follows
            public Renderer Renderer;
            public string Label;
            public string RawTex; // texture name (T2D / particle / mesh picks)
            public string SpriteName; // the sprite the pick applies — a grass tuft's
            // sprite, a world sprite's own name
            /// A box nearly as wide or tall as the screen (meshes, and sprites outside the
            /// Default sorting layer): it only shows while hovered and sorts last.
            public bool Furniture;
            // The face for the preview square (nothing when empty → no icon):
            public Texture PrevTex;
            public Rect PrevUV;
            /// <summary>
            /// For tk2d picks, the collection and sprite id TryCard uses to fetch an upright
            /// texture and the definition name for the card.
            /// </summary>
            public tk2dSpriteCollectionData Tk2dColl; // the pick identity: collection + id
            public int Tk2dSpriteId;
            // Recomputed every frame:
            public Rect GuiRect;
            public bool OnScreen;
            // Per-candidate cache for the T2D path, reused while sprite and material stay:
            public Sprite Sprite;
            public Material Mat;
        }

        /// <summary>
        /// One rectangle for the overlay to draw; Equals compares all four fields so callers can
        /// tell whether a frame's box list changed.
        /// </summary>
        internal struct BoxSpec : IEquatable<BoxSpec>
        {
            public Rect Gui;
            public Color Color;
            public bool Hovered;
            public bool Teal;
            public bool Equals(BoxSpec o) => Gui == o.Gui && Color == o.Color && Hovered == o.Hovered && Teal == o.Teal;
        }

        /// <summary>Every rectangle the overlay should draw; the hovered one goes last. The
        /// tracker's own target is teal, as is the hovered box while Ctrl is held.</summary>
        internal static void FillBoxes(List<BoxSpec> into)
        {
            // Skips off-screen entries, furniture that is not hovered, and entries whose target
            // was destroyed; the hovered box is held aside and appended last so it draws over the
            // rest.
            into.Clear();
            Transform track = CameraTracker.Target;
            bool ctrl = CtrlHeld;
            BoxSpec? hover = null;
            foreach (Candidate c in _candidates)
            {
                if (!c.OnScreen || (c.Furniture && c != _hover)) continue;
                if (c.Target == null) continue;
                // Teal marks either the object the camera tracker follows now, or the hovered
                // object while Ctrl would make a click track it instead of picking it.
                bool teal = (track != null && c.Target.transform == track) || (c == _hover && ctrl);
                var b = new BoxSpec
                {
                    Gui = c.GuiRect,
                    Color = CatColor(c.Category),
                    Hovered = c == _hover,
                    Teal = teal,
                };
                if (b.Hovered) hover = b; else into.Add(b);
            }
            if (hover.HasValue) into.Add(hover.Value);
        }

        /// <summary>
        /// Chip index i is cast straight to Cat, so chip 0 is tk2d anim, 1 T2D, 2 particles, 3
        /// meshes.
        /// </summary>
        internal static string ChipLabel(int i) => CatLabel((Cat)i);
        internal static Color ChipColor(int i) => CatColor((Cat)i);
        internal static bool ChipOn(int i) => _filterOn[i];
        internal static int ChipCandidates(int i) => _catCount[i];
        internal static void ToggleChip(int i)
        {
            _filterOn[i] = !_filterOn[i];
            _nextRescan = 0f; // the list follows at the next tick
        }

        /// True when the T2D chip is on — the band rows only exist then; the band list
        /// still COUNTS while they're hidden.
        internal static bool BandsShown => _filterOn[(int)Cat.T2DWorld];
        internal static string BandName(int i) => BandLabel(i);
        internal static int BandCandidates(int i) => _bandCount[i];
        internal static bool BandOn(int i) => _bandOn[i];
        internal static void ToggleBand(int i)
        {
            // Forces a rescan because band filtering happens while candidates are built, not while
            // they are projected.
            _bandOn[i] = !_bandOn[i];
            _nextRescan = 0f;
        }

        internal static bool InvalidFlash => Time.realtimeSinceStartup < _invalidClickUntil;
        /// True while this pick resolves to colour, not scenery.
        internal static bool ColourMode => _colourMode;

        internal static string HintText
        {
            get
            {
                if (InvalidFlash) return Loc.T("No pickable object there");
                return _colourMode ? Loc.T("Find a color · characters ignore palette rules")
                    : Loc.T("Pick an object · the chips filter");
            }
        }

        // Index of the entry AutoIndex would take under the current mouse position.
        private static int AutoIndexForChip()
        {
            // Input.mousePosition has its origin at the bottom left; subtracting y from the screen
            // height gives GUI coordinates with the origin at the top left, e.g. y 100 on a 1080
            // px screen becomes 980.
            var mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            return AutoIndex(mouse);
        }

        // Panels hidden while the mode owns the screen, restored on cancel.
        private static bool _devHubWasOpen, _packsWereOpen, _settingsWereOpen;

        /// <summary>
        /// Splits world z into three bands: z ≤ -1 is foreground (0), -1 &lt; z &lt; 1 is playfield
        /// (1), z ≥ 1 is background (2); for example z = -1 gives 0, z = 0.99 gives 1 and z = 1
        /// gives 2.
        /// </summary>
        private static int DepthBandOf(float z)
        {
            if (z <= -1f) return 0;
            if (z < 1f) return 1;
            return 2;
        }

        private static string BandLabel(int band)
        {
            switch (band)
            {
                case 0: return Loc.T("Foreground@pick", "foreground");
                case 1: return Loc.T("Playfield@pick", "playfield");
                default: return Loc.T("Background@pick", "background");
            }
        }

        /// <summary>
        /// A second Enter while active is ignored, which also keeps HidePanels from overwriting the
        /// saved panel state. It resets hover, manual cycling, the pending pick, the candidates,
        /// the sprite cache and the tile-root cache, and zeroes _nextRescan so the first Update
        /// builds a fresh list.
        /// </summary>
        public static void Enter(Preset preset)
        {
            if (Active) return;
            Active = true;
            CameraTracker.OnPick();
            HidePanels();
            _colourMode = preset == Preset.SceneColour;
            _filterOn[(int)Cat.Tk2dAnim] = preset == Preset.Tk2d || preset == Preset.Any;
            _filterOn[(int)Cat.T2DWorld] = preset == Preset.T2D || preset == Preset.Any || _colourMode;
            _filterOn[(int)Cat.Particle] = false;
            _filterOn[(int)Cat.Mesh] = false;
            _hover = null;
            _manualIndex = -1;
            _pendingComplete = null;
            _candidates.Clear();
            _srLast.Clear();
            _tileRoots = null;
            _nextRescan = 0f;
            Plugin.Logger.LogInfo("[WorldPick] Entered — click a highlighted object; chips filter categories, scroll cycles overlaps, right-click or any Stitchwork hotkey cancels.");
        }

        /// The button's hover card carries the binding when one is set; without a
        /// binding no hint.
        internal static void KeyTip(GameObject button)
        {
            // Reads the configured pick key as an int; 0 (KeyCode.None) or a missing config both
            // count as unbound and clear the hint.
            var k = (KeyCode)(Plugin.Config != null ? (int)Plugin.Config.WorldPickKey : 0);
            if ((int)k == 0)
            {
                Kit.KitTip.Set(button, null, Array.Empty<Kit.KitHint>());
                return;
            }
            Kit.KitTip.Set(button, null,
                new Kit.KitHint(Util.Loc.T("Picks from anywhere, panel open or not"), Kit.KitInput.Key(k)));
        }

        /// End pick mode without picking — right-click, or the caller's reason.
        public static void Cancel(string reason)
        {
            // Leaves the chip and band settings as they are; the next Enter sets the category
            // chips again from its preset.
            if (!Active) return;
            Active = false;
            RestorePanels();
            _hover = null;
            _pendingComplete = null;
            _candidates.Clear();
            _srLast.Clear();
            Plugin.Logger.LogInfo("[WorldPick] Cancelled (" + reason + ").");
        }
        /// <summary>
        /// Records each panel's visibility before hiding it, so RestorePanels reopens only the
        /// panels that were open and puts the DevHub flag back to its saved value.
        /// </summary>
        private static void HidePanels()
        {
            _devHubWasOpen = Plugin.ShowDevHub; _packsWereOpen = CanvasPackManager.IsVisible;
            _settingsWereOpen = SettingsWindow.IsVisible;
            Plugin.ShowDevHub = false;
            if (_packsWereOpen) CanvasPackManager.Hide();
            if (_settingsWereOpen) SettingsWindow.Hide();
        }
        private static void RestorePanels()
        {
            Plugin.ShowDevHub = _devHubWasOpen;
            if (_packsWereOpen) CanvasPackManager.Show();
            if (_settingsWereOpen) SettingsWindow.Show();
        }

        /// <summary>
        /// Any category not listed, which is T2DWorld, falls through to the pack blue colour;
        /// CatLabel follows the same pattern.
        /// </summary>
        private static Color CatColor(Cat c)
        {
            switch (c)
            {
                case Cat.Mesh: return GUIHelper.ColPickMesh;
                case Cat.Particle: return GUIHelper.ColAccent;
                case Cat.Tk2dAnim: return GUIHelper.ColConfirm;
            }
            return GUIHelper.ColPackBlue;
        }

        private static string CatLabel(Cat c)
        {
            switch (c)
            {
                case Cat.Mesh: return Loc.T("meshes@pick", "meshes");
                case Cat.Particle: return Loc.T("particles@pick", "particles");
                case Cat.Tk2dAnim: return Loc.T("tk2d anim@pick", "tk2d anim");
            }
            return Loc.T("T2D@pick", "T2D");
        }

        // A box at least this fraction of the screen on either axis counts as furniture.
        private const float FurnitureAxisFrac = 0.96f;

        /// <summary>
        /// Ends the mode before opening any editor. Colour mode sends particle renderers to the
        /// particle colour selector and everything else to the sprite colour selector. Otherwise
        /// the target decides: an animator opens the animation page, a static tk2d sprite reopens
        /// the hidden panels and opens the sprite for edit, and all other picks select RawTex and
        /// SpriteName in the T2D browser.
        /// </summary>
        private static void Complete(Candidate pick)
        {
            Active = false;
            _hover = null;
            _candidates.Clear();
            _srLast.Clear();
            if (_colourMode)
            {
                _colourMode = false;
                if (pick.Renderer is ParticleSystemRenderer pr) GraphicsPillar.SelectParticleFromWorldPick(pr.GetComponent<ParticleSystem>());
                else GraphicsPillar.SelectColourFromWorldPick(pick.Renderer as SpriteRenderer);
                DevHub.OpenAt(1);
                Plugin.Logger.LogInfo("[WorldPick] Colour-picked '" + pick.Label + "'.");
                return;
            }
            // Runs before dispatch while _stack still holds everything that was under the cursor
            // at the click, so the log can compare the pick with its neighbours.
            LogDrawOrder(pick);
            if (pick.Target is tk2dSpriteAnimator anim)
            {
                AnimationController.RegisterAnimator(anim);
                AnimationController.SelectFromWorldPick(anim.gameObject.name);
                GraphicsPillar.SwitchToAnimation();
                DevHub.OpenAt(1);
                Plugin.Logger.LogInfo("[WorldPick] Selected '" + anim.gameObject.name + "' (clip '" + anim.CurrentClip?.name + "').");
                return;
            }
            if (pick.Target is tk2dBaseSprite sprite)
            {
                RestorePanels();
                AnimationController.OpenSpriteForEdit(sprite.Collection, sprite.CurrentSprite);
                Plugin.Logger.LogInfo("[WorldPick] Selected static tk2d '" + sprite.gameObject.name + "' (" + sprite.Collection.name + "/" + sprite.CurrentSprite.name + ") — opened for edit.");
                return;
            }
            T2DTextureController.SelectEntry(pick.RawTex, pick.SpriteName);
            GraphicsPillar.SwitchToT2DBrowser();
            DevHub.OpenAt(1);
            string message;
            if (pick.Category == Cat.Particle)
                message = "[WorldPick] Selected particle system '" + pick.Label + "' (tex '" + pick.RawTex + "').";
            else if (pick.Category == Cat.Mesh)
                message = "[WorldPick] Selected mesh '" + pick.Label + "' (tex '" + pick.RawTex + "'"
                    + (pick.SpriteName != null ? ", sprite '" + pick.SpriteName + "')." : ").");
            else
                message = "[WorldPick] Selected T2D '" + (pick.SpriteName ?? pick.Label) + "' (tex '" + pick.RawTex + "').";
            Plugin.Logger.LogInfo(message);
        }

        // Re-scan four times a second, project every target every frame, resolve the
        // hover off the mouse position. A click arms the pick; it completes on release.
        public static void Update()
        {
            // Per-frame order matters: a pending pick is finished first, then right-click cancels,
            // then the list is rescanned if due, projected and hovered, and only then is a new
            // left click handled.
            if (!Active) return;
            if (_pendingComplete != null)
            {
                // Completes on the first frame the left button is no longer held; until then every
                // other branch, right-click cancel included, is skipped.
                if (!Input.GetMouseButton(0))
                {
                    Candidate pick = _pendingComplete;
                    _pendingComplete = null;
                    Complete(pick);
                }
                return;
            }
            if (Input.GetMouseButtonDown(1))
            {
                Cancel("right-click");
                return;
            }
            Camera cam = Camera.main;
            // Falls back to the first camera when there is no main camera; if cam stays null,
            // ScreenRect rejects every candidate and nothing can be hovered.
            if (cam == null && Camera.allCameras.Length != 0) cam = Camera.allCameras[0];
            if (Time.realtimeSinceStartup >= _nextRescan)
            {
                FrameSections.Mark(15);
                RebuildCandidates(cam);
                FrameSections.Mark(16);
                // Uses real time, so the 0.25 s rescan interval holds even when the game's time
                // scale is zero.
                _nextRescan = Time.realtimeSinceStartup + 0.25f;
            }
            ProjectRects(cam);
            ResolveHover(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y));
            PickOverlay.Ensure();
            PickCard.Ensure();
            if (!Input.GetMouseButtonDown(0)) return;
            // Clicks on the overlay's own controls or on the tracking plate are consumed before
            // any pick logic; both receive the raw bottom-left-origin mouse position, unlike
            // ResolveHover.
            if (PickOverlay.Click((Vector2)Input.mousePosition)) return;
            if (TrackingPlate.Covers((Vector2)Input.mousePosition)) return;
            // Ctrl-click hands the hovered target to the camera tracker and stays in pick mode.
            if (_hover != null && CtrlHeld)
            {
                CameraTracker.Track(_hover.Target, _hover.Label);
                return;
            }
            if (_hover != null)
            {
                _pendingComplete = _hover;
                return;
            }
            // A click that hits nothing starts the 1.2 s "No pickable object there" hint.
            _invalidClickUntil = Time.realtimeSinceStartup + 1.2f;
        }

        /// <summary>
        /// Writes diagnostic log lines about how the picked renderer is drawn: sorting layer,
        /// order, z, material and texture, then for sprite renderers the sprite and the texture a
        /// property block actually shows, then each other candidate under the cursor and whether it
        /// draws in front.
        /// </summary>
        private static void LogDrawOrder(Candidate pick)
        {
            Renderer r = pick.Renderer;
            if (r == null) return;
            Material mat = r.sharedMaterial;
            Texture tex = mat != null && mat.HasProperty("_MainTex") ? mat.mainTexture : null;
            Plugin.Logger.LogInfo(string.Format("[WorldPick/Order] '{0}' layer='{1}'({2}) ", pick.Label, r.sortingLayerName, r.sortingLayerID)
                + string.Format("order={0} z={1:F4} ", r.sortingOrder, r.transform.position.z)
                + "mat=" + (mat != null ? mat.name + "#" + mat.GetInstanceID() : "(none)")
                + " tex=" + (tex != null ? tex.name + " " + tex.GetType().Name : "(none)"));
            if (r is SpriteRenderer sr && sr.sprite != null && sr.sprite.texture != null)
            {
                Sprite sp = sr.sprite;
                string shownTex = "(none)";
                // A MaterialPropertyBlock can override _MainTex per renderer, so the texture read
                // from it can differ from the sprite's own texture.
                if (sr.HasPropertyBlock())
                {
                    var block = new MaterialPropertyBlock();
                    sr.GetPropertyBlock(block);
                    Texture shown = block.GetTexture("_MainTex");
                    if (shown != null)
                        shownTex = string.Format("{0} {1}x{2}#{3}", shown.name, shown.width, shown.height, shown.GetInstanceID());
                }
                Plugin.Logger.LogInfo(string.Format("[WorldPick/Shown] '{0}' sprite#{1} ", sp.name, sp.GetInstanceID())
                    + (T2DLoader.IsOurSprite(sp) ? "OURS" : "vanilla") + " "
                    + string.Format("tex={0}x{1}#{2} ", sp.texture.width, sp.texture.height, sp.texture.GetInstanceID())
                    + string.Format("rect={0}x{1} drawMode={2} ", sp.rect.width, sp.rect.height, sr.drawMode)
                    + string.Format("enabled={0} active={1} color={2} ", sr.enabled, sr.gameObject.activeInHierarchy, sr.color)
                    + "mpb._MainTex=" + shownTex);
                Plugin.Logger.LogInfo(T2DLoader.DescribeRendererState(sr));
            }
            if (_stack.Count > 1)
            {
                var others = new StringBuilder();
                foreach (Candidate other in _stack)
                {
                    if (other == pick || other.Renderer == null) continue;
                    Renderer o = other.Renderer;
                    // Side is judged by DrawsInFront's rule: sorting layer, then sorting order,
                    // then z.
                    string side = pick.Renderer != null && DrawsInFront(o, pick.Renderer) ? "IN FRONT" : "behind";
                    others.Append(string.Format("  '{0}' {1} layer={2} order={3} z={4:F4};",
                        other.Label, side, o.sortingLayerName, o.sortingOrder, o.transform.position.z));
                }
                if (others.Length > 0)
                    Plugin.Logger.LogInfo(string.Format("[WorldPick/Under] {0} other candidate(s) under the cursor:{1}", _stack.Count - 1, others));
            }
        }

        /// <summary>
        /// Three passes in a fixed order: sprite renderers, particle renderers, then mesh renderers
        /// (which also catch tk2d sprites). Renderers in a category whose chip is off are only
        /// counted, never added.
        /// </summary>
        private static void RebuildCandidates(Camera cam)
        {
            _candidates.Clear();
            for (int i = 0; i < CatCount; i++)
            {
                // Only chips that are off are zeroed here, because this pass is what counts them;
                // chips that are on are counted by ProjectRects.
                if (!_filterOn[i]) _catCount[i] = 0;
            }
            _layerCam.Clear();
            _allCams = Camera.allCameras;

            bool spritesOn = _filterOn[(int)Cat.T2DWorld];
            _bandCount[0] = _bandCount[1] = _bandCount[2] = 0;
            foreach (SpriteRenderer sr in UnityEngine.Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None))
            {
                if (sr == null || !sr.enabled || !sr.gameObject.activeInHierarchy) continue;
                Sprite sp = sr.sprite;
                if (sp == null || sp.texture == null) continue;
                // The band is counted before the band filter, so _bandCount reports what each band
                // holds even while the band is off; disabled renderers and sprites without a
                // texture are not counted at all.
                int band = DepthBandOf(sr.bounds.center.z);
                _bandCount[band]++;
                if (!_bandOn[band]) continue;
                // With the T2D chip off, the renderer still passes the band filter first, so the
                // T2D badge counts only sprites in enabled bands.
                if (!spritesOn)
                {
                    if (CountsOnScreen(sr, Cat.T2DWorld, cam)) _catCount[(int)Cat.T2DWorld]++;
                    continue;
                }
                Material mat = sr.sharedMaterial;
                // A new candidate is built only when this renderer had none last time or its
                // sprite or shared material changed; otherwise the old one, with its preview, is
                // reused.
                if (!_srLast.TryGetValue(sr, out Candidate cached) || cached.Sprite != sp || cached.Mat != mat)
                    cached = SpriteCandidate(sr, sp, mat);
                _srNow[sr] = cached;
                _candidates.Add(cached);
            }
            // Swapping makes this rescan's entries the cache for the next one; clearing the old
            // dictionary drops renderers that were not seen this time.
            var previous = _srLast;
            _srLast = _srNow;
            _srNow = previous;
            _srNow.Clear();

            bool particlesOn = _filterOn[(int)Cat.Particle];
            // A particle renderer needs a material whose main texture has a name and bounds of at
            // least 0.01 on both x and y.
            foreach (ParticleSystemRenderer pr in UnityEngine.Object.FindObjectsByType<ParticleSystemRenderer>(FindObjectsSortMode.None))
            {
                if (pr == null || !pr.enabled || !pr.gameObject.activeInHierarchy) continue;
                Material mat = pr.sharedMaterial;
                if (mat == null) continue;
                Texture tex = mat.mainTexture;
                if (tex == null || string.IsNullOrEmpty(tex.name)) continue;
                Bounds bounds = pr.bounds;
                if (bounds.size.x < 0.01f || bounds.size.y < 0.01f) continue;
                if (!particlesOn)
                {
                    if (CountsOnScreen(pr, Cat.Particle, cam)) _catCount[(int)Cat.Particle]++;
                    continue;
                }
                _candidates.Add(new Candidate
                {
                    Category = Cat.Particle,
                    Target = pr,
                    Renderer = pr,
                    RawTex = tex.name,
                    SpriteName = null,
                    Label = pr.gameObject.name + "  ·  " + T2DUtil.CleanTextureName(tex.name),
                    PrevTex = tex,
                    PrevUV = new Rect(0f, 0f, 1f, 1f),
                });
            }

            bool tk2dOn = _filterOn[(int)Cat.Tk2dAnim];
            bool meshesOn = _filterOn[(int)Cat.Mesh];
            HashSet<Transform> tileRoots = TileRoots();
            foreach (MeshRenderer mr in UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
            {
                if (mr == null || !mr.enabled || !mr.gameObject.activeInHierarchy) continue;
                // Any mesh carrying a tk2d sprite goes to AddTk2d whatever the tk2d chip says, and
                // is never considered as a plain mesh.
                tk2dBaseSprite tk = mr.GetComponent<tk2dBaseSprite>();
                if (tk != null)
                {
                    AddTk2d(tk, mr, tk2dOn, cam);
                    continue;
                }
                // A null texture from PlainMeshTexture means the mesh is not pickable; the cached
                // tile roots are passed in for that decision.
                Texture2D tex = T2DLoader.PlainMeshTexture(mr, tileRoots);
                if (tex == null) continue;
                if (!meshesOn)
                {
                    if (CountsOnScreen(mr, Cat.Mesh, cam)) _catCount[(int)Cat.Mesh]++;
                    continue;
                }
                var c = new Candidate
                {
                    Category = Cat.Mesh,
                    Target = mr,
                    Renderer = mr,
                    RawTex = tex.name,
                    SpriteName = null,
                    Label = mr.gameObject.name + "  ·  " + T2DUtil.CleanTextureName(tex.name),
                    PrevTex = tex,
                    PrevUV = new Rect(0f, 0f, 1f, 1f),
                };
                // A grass tuft keeps the mesh as target and renderer but takes its identity and
                // preview from its own sprite.
                Sprite grass = GrassSpriteOf(mr);
                if (grass != null && grass.texture != null)
                {
                    c.RawTex = grass.texture.name;
                    c.SpriteName = grass.name;
                    FillSpritePreview(c, grass);
                }
                _candidates.Add(c);
            }
        }

        /// <summary>
        /// Builds a T2D candidate from the sprite; when the material yields a scroll texture, the
        /// pick becomes that texture alone (no sprite name, label from the object name,
        /// full-texture preview) instead of the sprite.
        /// </summary>
        private static Candidate SpriteCandidate(SpriteRenderer sr, Sprite sp, Material mat)
        {
            var c = new Candidate
            {
                Category = Cat.T2DWorld,
                Target = sr,
                Renderer = sr,
                Sprite = sp,
                Mat = mat,
                RawTex = sp.texture.name,
                SpriteName = sp.name,
                Label = sp.name + "  ·  " + T2DUtil.CleanTextureName(sp.texture.name),
            };
            Texture2D scroll = T2DLoader.ScrollTexture(mat);
            if (scroll != null)
            {
                c.RawTex = scroll.name;
                c.SpriteName = null;
                c.Label = sr.gameObject.name + "  ·  " + T2DUtil.CleanTextureName(scroll.name);
                c.PrevTex = scroll;
                c.PrevUV = new Rect(0f, 0f, 1f, 1f);
            }
            else
            {
                FillSpritePreview(c, sp);
            }
            return c;
        }

        private static void AddTk2d(tk2dBaseSprite sprite, Renderer renderer, bool on, Camera cam)
        {
            // A static tk2d sprite needs a non-empty sprite name to count; an animated one only
            // needs a collection and a current sprite.
            if (sprite.Collection == null || sprite.CurrentSprite == null) return;
            tk2dSpriteAnimator anim = sprite.GetComponent<tk2dSpriteAnimator>();
            if (anim == null && string.IsNullOrEmpty(sprite.CurrentSprite.name)) return;
            if (!on)
            {
                if (CountsOnScreen(renderer, Cat.Tk2dAnim, cam)) _catCount[(int)Cat.Tk2dAnim]++;
                return;
            }
            var c = new Candidate
            {
                Category = Cat.Tk2dAnim,
                Target = anim != null ? (Component)anim : sprite,
                Renderer = renderer,
                Label = anim != null
                    ? anim.gameObject.name + "  ·  " + (anim.CurrentClip?.name ?? "?")
                    : sprite.gameObject.name + "  ·  " + sprite.CurrentSprite.name,
                Tk2dColl = sprite.Collection,
                Tk2dSpriteId = sprite.spriteId,
            };
            FillTk2dPreview(c, sprite.CurrentSprite);
            _candidates.Add(c);
        }

        // Tile map roots, recomputed when the loaded scenes change or a root was destroyed.
        private static HashSet<Transform> TileRoots()
        {
            // Key mixes the scene count with each loaded scene's handle; with two scenes of
            // handles h1 and h2 it is (2·31 + h1)·31 + h2, and int overflow simply wraps.
            int key = SceneManager.sceneCount;
            for (int i = 0; i < SceneManager.sceneCount; i++)
                key = key * 31 + SceneManager.GetSceneAt(i).handle;
            bool stale = _tileRoots == null || key != _tileRootsScenes;
            if (!stale)
            {
                foreach (Transform root in _tileRoots)
                {
                    // Unity's null check is also true for destroyed objects, so any destroyed root
                    // forces a rebuild.
                    if (root == null)
                    {
                        stale = true;
                        break;
                    }
                }
            }
            if (stale)
            {
                _tileRoots = T2DLoader.TileMapRenderRoots();
                _tileRootsScenes = key;
            }
            return _tileRoots;
        }

        /// <summary>
        /// The preview rect is the bounding box of the sprite's UVs, e.g. UVs spanning (0.25, 0.5)
        /// to (0.5, 0.75) give Rect(0.25, 0.5, 0.25, 0.25); each side is kept at least 1e-5 wide.
        /// </summary>
        private static void FillSpritePreview(Candidate c, Sprite sp)
        {
            Vector2[] uv = sp.uv;
            // Without UVs the whole texture is used as the preview.
            if (uv == null || uv.Length == 0)
            {
                c.PrevTex = sp.texture;
                c.PrevUV = new Rect(0f, 0f, 1f, 1f);
                return;
            }
            float minX = uv[0].x, maxX = minX, minY = uv[0].y, maxY = minY;
            for (int i = 1; i < uv.Length; i++)
            {
                minX = Mathf.Min(minX, uv[i].x);
                maxX = Mathf.Max(maxX, uv[i].x);
                minY = Mathf.Min(minY, uv[i].y);
                maxY = Mathf.Max(maxY, uv[i].y);
            }
            c.PrevTex = sp.texture;
            c.PrevUV = new Rect(minX, minY, Mathf.Max(1e-05f, maxX - minX), Mathf.Max(1e-05f, maxY - minY));
        }

        /// <summary>
        /// Prefers the definition's instance material over its shared one; with no texture or fewer
        /// than four UVs it leaves the preview unset, so the card shows no icon.
        /// </summary>
        private static void FillTk2dPreview(Candidate c, tk2dSpriteDefinition def)
        {
            Material mat = def?.materialInst != null ? def.materialInst : def?.material;
            Texture tex = mat != null ? mat.mainTexture : null;
            Vector2[] uvs = def?.uvs;
            if (tex == null || uvs == null || uvs.Length < 4) return;
            float minX = uvs[0].x, maxX = minX, minY = uvs[0].y, maxY = minY;
            for (int i = 1; i < uvs.Length; i++)
            {
                minX = Mathf.Min(minX, uvs[i].x);
                maxX = Mathf.Max(maxX, uvs[i].x);
                minY = Mathf.Min(minY, uvs[i].y);
                maxY = Mathf.Max(maxY, uvs[i].y);
            }
            c.PrevTex = tex;
            c.PrevUV = new Rect(minX, minY, maxX - minX, maxY - minY);
        }

        /// <summary>
        /// Same rule as LayerCamera, cached per layer in _layerCam until the next projection or
        /// rescan clears it. Layer 8 tests mask bit 1 &lt;&lt; 8 = 256; when no enabled camera
        /// covers the layer, the fallback is stored and returned anyway.
        /// </summary>
        private static Camera CameraForLayer(int layer, Camera fallback)
        {
            if (_layerCam.TryGetValue(layer, out Camera known)) return known;
            Camera found = fallback != null && (fallback.cullingMask & 1 << layer) != 0 ? fallback : null;
            if (found == null)
            {
                foreach (Camera cam in _allCams)
                {
                    if (cam != null && cam.enabled && (cam.cullingMask & 1 << layer) != 0)
                    {
                        found = cam;
                        break;
                    }
                }
            }
            _layerCam[layer] = found ?? fallback;
            return _layerCam[layer];
        }

        private static void ProjectRects(Camera cam)
        {
            // Clearing per frame lets the layer-to-camera map follow cameras being enabled,
            // disabled or re-masked.
            _layerCam.Clear();
            _allCams = Camera.allCameras;
            for (int i = 0; i < CatCount; i++)
            {
                if (_filterOn[i]) _catCount[i] = 0;
            }
            for (int i = 0; i < _candidates.Count; i++)
            {
                Candidate c = _candidates[i];
                c.OnScreen = false;
                c.Furniture = false;
                // Entries whose target or renderer was destroyed since the rescan stay in the list
                // but stay hidden.
                if (c.Target == null || c.Renderer == null) continue;
                c.OnScreen = ScreenRect(c.Renderer, c.Category, cam, out c.GuiRect, out c.Furniture);
                if (c.OnScreen && !c.Furniture) _catCount[(int)c.Category]++;
            }
        }

        /// One renderer's screen rect from its own bounds, against whichever camera sees
        /// its layer. Off-screen and tiny rects are rejected; small ones grow to 8 px.
        private static bool ScreenRect(Renderer renderer, Cat cat, Camera cam, out Rect r, out bool furniture)
        {
            r = default(Rect);
            furniture = false;
            if (cam == null) return false;
            Camera layerCam = CameraForLayer(renderer.gameObject.layer, cam);
            if (layerCam == null) return false;
            r = WorldBoundsToGuiRect(layerCam, renderer.bounds);
            // Rects below 8 px on both axes are dropped; a thin one keeps its centre and grows on
            // the short axis, e.g. 4 px wide becomes 8 px with x moved 2 px left.
            if (r.width < 8f && r.height < 8f) return false;
            // The off-screen test runs in GUI coordinates and rejects only rects lying entirely
            // outside the screen.
            if (r.xMax < 0f || r.yMax < 0f || r.x > Screen.width || r.y > Screen.height) return false;
            if (r.width < 8f)
            {
                r.x -= (8f - r.width) * 0.5f;
                r.width = 8f;
            }
            if (r.height < 8f)
            {
                r.y -= (8f - r.height) * 0.5f;
                r.height = 8f;
            }
            bool huge = r.width >= Screen.width * FurnitureAxisFrac || r.height >= Screen.height * FurnitureAxisFrac;
            // Only meshes and T2D sprites outside the Default sorting layer can be furniture; a
            // huge tk2d sprite or particle system stays an ordinary candidate.
            furniture = huge && (cat == Cat.Mesh
                || (cat == Cat.T2DWorld && !string.Equals(renderer.sortingLayerName, "Default", StringComparison.Ordinal)));
            return true;
        }

        private static bool CountsOnScreen(Renderer renderer, Cat cat, Camera cam)
        {
            // Used for categories whose chip is off, so their badge uses the same visibility and
            // furniture rules as the candidates counted by ProjectRects.
            return ScreenRect(renderer, cat, cam, out Rect _, out bool furniture) && !furniture;
        }

        private static Sprite GrassSpriteOf(MeshRenderer mr)
        {
            // The component is looked up by type name, and the field is taken from the first
            // instance's runtime type and reused for all later ones.
            Component grass = mr.GetComponent("GrassSprite");
            if (grass == null) return null;
            if (!_grassSpriteLooked)
            {
                _grassSpriteLooked = true;
                _grassSpriteField = grass.GetType().GetField("sprite", BindingFlags.Instance | BindingFlags.NonPublic);
            }
            if (_grassSpriteField == null) return null;
            return _grassSpriteField.GetValue(grass) as Sprite;
        }

        /// <summary>
        /// Returns main when its culling mask covers the layer, else the first enabled camera that
        /// does, else main; uncached, for callers outside this class.
        /// </summary>
        internal static Camera LayerCamera(int layer, Camera main, Camera[] all)
        {
            if (main != null && (main.cullingMask & 1 << layer) != 0) return main;
            foreach (Camera cam in all)
            {
                if (cam != null && cam.enabled && (cam.cullingMask & 1 << layer) != 0) return cam;
            }
            return main;
        }

        internal static Rect GuiRectOf(Camera cam, Bounds b) => WorldBoundsToGuiRect(cam, b);

        private static Rect WorldBoundsToGuiRect(Camera cam, Bounds b)
        {
            // Projects the two extreme corners of the world box and keeps their min and max, then
            // flips y from screen to GUI space: on a 1080 px screen a rect at y 100 with height 50
            // moves to y 930.
            Vector2 min = cam.WorldToScreenPoint(b.min);
            Vector2 max = cam.WorldToScreenPoint(b.max);
            Rect r = Rect.MinMaxRect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y), Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
            r.y = Screen.height - r.y - r.height;
            return r;
        }

        // Collects what's under the cursor (smallest first, furniture last); the scroll
        // wheel steps a manual cursor through that stack until the mouse moves away.
        private static void ResolveHover(Vector2 mouse)
        {
            _stack.Clear();
            foreach (Candidate c in _candidates)
            {
                if (c.OnScreen && c.GuiRect.Contains(mouse)) _stack.Add(c);
            }
            // Non-furniture entries sort before furniture; within each group, smaller area comes
            // first, so the tightest box under the cursor is entry 0.
            _stack.Sort((a, b) =>
            {
                if (a.Furniture == b.Furniture)
                    return (a.GuiRect.width * a.GuiRect.height).CompareTo(b.GuiRect.width * b.GuiRect.height);
                return a.Furniture ? 1 : -1;
            });
            if (_stack.Count == 0)
            {
                _hover = null;
                _manualIndex = -1;
                return;
            }
            int auto = AutoIndex(mouse);
            float scroll = Input.mouseScrollDelta.y;
            // Scrolling only cycles when there is something to choose between: more than one
            // entry, or only furniture so auto gives none.
            if (scroll != 0f && (_stack.Count > 1 || auto < 0))
            {
                if (_manualIndex < 0)
                {
                    // The start index is chosen so the first step lands sensibly: auto's entry
                    // when there is one, otherwise -1 before a scroll down (stepping to 0) or 0
                    // before a scroll up (wrapping to the last entry).
                    _manualIndex = auto >= 0 ? auto : scroll < 0f ? -1 : 0;
                    _manualAnchor = mouse;
                }
                // Scroll down adds one, up subtracts one, and the double modulo wraps negatives:
                // with 3 entries, 0 - 1 gives ((-1 % 3) + 3) % 3 = 2.
                _manualIndex = ((_manualIndex + (scroll < 0f ? 1 : -1)) % _stack.Count + _stack.Count) % _stack.Count;
            }
            if (_manualIndex >= 0 && Vector2.Distance(mouse, _manualAnchor) > 24f) _manualIndex = -1;
            // The manual index is clamped because the stack can shrink between frames while the
            // cursor stays put.
            int index = _manualIndex >= 0 ? Mathf.Min(_manualIndex, _stack.Count - 1) : auto;
            _hover = index >= 0 ? _stack[index] : null;
        }

        /// <summary>
        /// True when a draws over b: a higher sorting layer value wins, then a higher sorting
        /// order, then the smaller z.
        /// </summary>
        private static bool DrawsInFront(Renderer a, Renderer b)
        {
            int layerA = SortingLayer.GetLayerValueFromID(a.sortingLayerID);
            int layerB = SortingLayer.GetLayerValueFromID(b.sortingLayerID);
            if (layerA != layerB) return layerA > layerB;
            if (a.sortingOrder != b.sortingOrder) return a.sortingOrder > b.sortingOrder;
            return a.transform.position.z < b.transform.position.z;
        }

        // The first non-furniture entry whose centre is near the cursor, else the smallest
        // non-furniture one; -1 when only furniture is there.
        private static int AutoIndex(Vector2 mouse)
        {
            // The loop stops at the first furniture entry, which is safe because the sort puts all
            // furniture last. Reach is 15% of the rect's shorter side but at least 8 px, so a
            // 200x100 rect catches the cursor within 15 px of its centre.
            for (int i = 0; i < _stack.Count && !_stack[i].Furniture; i++)
            {
                Rect r = _stack[i].GuiRect;
                float reach = Mathf.Max(8f, 0.15f * Mathf.Min(r.width, r.height));
                if (Vector2.Distance(mouse, r.center) <= reach) return i;
            }
            if (_stack.Count <= 0 || _stack[0].Furniture) return -1;
            return 0;
        }

        /// True while the overlay should draw — Active without a pick pending.
        internal static bool OverlayShown => Active && _pendingComplete == null;

        /// A crosshair at the mouse position, drawn while the system cursor is hidden.
        /// Colour by state: bone idle, the category colour on a hover, the confirm colour
        /// while Ctrl is held.
        public static void DrawCrosshair()
        {
            // Draws only on Repaint events and only while the overlay is shown and the system
            // cursor is hidden.
            if (!OverlayShown || Cursor.visible || Event.current.type != EventType.Repaint)
                return;
            EnsureWhite();
            var mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            const float arm = 7f, gap = 4f;
            Color col = CtrlHeld ? GUIHelper.ColConfirmText
                : _hover != null ? CatColor(_hover.Category)
                : GUIHelper.ColBone;
            // Every size is scaled by the GUI scale; at scale 1 each arm is 7 px long, 2 px thick
            // and starts 4 px from the mouse, so the left arm spans mouse.x - 11 to mouse.x - 4.
            float th = GUIHelper.Scaled(2f), a = GUIHelper.Scaled(arm), g = GUIHelper.Scaled(gap), o = GUIHelper.Scaled(1f);
            for (int i = 0; i < 4; i++)
            {
                Rect seg;
                switch (i)
                {
                    case 0: seg = new Rect(mouse.x - g - a, mouse.y - th * 0.5f, a, th); break;
                    case 1: seg = new Rect(mouse.x + g, mouse.y - th * 0.5f, a, th); break;
                    case 2: seg = new Rect(mouse.x - th * 0.5f, mouse.y - g - a, th, a); break;
                    default: seg = new Rect(mouse.x - th * 0.5f, mouse.y + g, th, a); break;
                }
                // A 60% black rect 1 scaled px larger on each side is drawn under every arm as an
                // outline.
                UnityEngine.GUI.color = new Color(0f, 0f, 0f, 0.6f);
                UnityEngine.GUI.DrawTexture(new Rect(seg.x - o, seg.y - o, seg.width + o * 2f, seg.height + o * 2f), _white);
                UnityEngine.GUI.color = col;
                UnityEngine.GUI.DrawTexture(seg, _white);
            }
            // GUI.color is global IMGUI state, so it is set back to white for whatever draws next.
            UnityEngine.GUI.color = Color.white;
        }

        private static bool CtrlHeld => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

        // What the pick card shows for the hovered candidate.
        internal struct CardInfo
        {
            public Rect Target;
            public Vector2 Pointer;
            public Color Color;
            public string Label, Chip, Raw;
            public Texture Tex;
            public Rect UV;
            public Color? Swatch;
            public int Index, Count;
            public bool ColourMode;
        }

        /// <summary>
        /// Returns false while inactive, with nothing hovered, with a pick pending, or when the
        /// hovered entry is off-screen; otherwise fills info from the hovered candidate.
        /// </summary>
        internal static bool TryCard(out CardInfo info)
        {
            info = default(CardInfo);
            var c = _hover;
            if (!Active || c == null || _pendingComplete != null || !c.OnScreen) return false;
            Texture tex = c.PrevTex;
            Rect uv = c.PrevUV;
            string rt = c.RawTex;
            if (c.Category == Cat.Tk2dAnim && c.Tk2dColl != null)
            {
                // The sprite's upright texture when one is available, and its definition name.
                var pinned = AnimationController.GetUprightSpriteTexShared(c.Tk2dColl, c.Tk2dSpriteId);
                if (pinned != null) { tex = pinned; uv = new Rect(0f, 0f, 1f, 1f); }
                var defs = c.Tk2dColl.spriteDefinitions;
                // Raw becomes the sprite definition's name when the id is within the collection's
                // definitions, otherwise null.
                rt = c.Tk2dColl != null && defs != null && c.Tk2dSpriteId >= 0 && c.Tk2dSpriteId < defs.Length
                    ? defs[c.Tk2dSpriteId].name : null;
            }
            string chip = _colourMode ? Loc.T("scenery@pick", "scenery") : CatLabel(c.Category);
            if (!_colourMode && c.Category == Cat.T2DWorld && c.Renderer != null)
            {
                // The T2D chip's band facet, from the renderer's own centre z.
                float z = c.Renderer.bounds.center.z;
                // The band comes from the renderer's current bounds centre, so it follows the
                // object if it has moved since the rescan.
                chip += " · " + BandLabel(DepthBandOf(z));
            }
            Color? swatch = null;
            if (_colourMode)
            {
                var sr = c.Renderer as SpriteRenderer;
                if (sr != null) swatch = sr.color;
            }
            info = new CardInfo
            {
                Target = c.GuiRect,
                Pointer = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y),
                Color = _colourMode
                    ? GUIHelper.ColConfirm
                    : CatColor(c.Category),
                Label = c.Label,
                Chip = chip,
                // The raw name travels only when it's NOT the label.
                Raw = string.Equals(rt, c.Label, StringComparison.Ordinal) ? null : rt,
                Tex = tex,
                UV = uv,
                Swatch = swatch,
                // "n / N" — only when there IS more than one entry under the cursor.
                Index = _stack.Count > 1 ? (_manualIndex >= 0 ? Mathf.Min(_manualIndex, _stack.Count - 1) : AutoIndexForChip()) + 1 : 0,
                Count = _stack.Count,
                ColourMode = _colourMode,
            };
            return true;
        }

        /// <summary>
        /// The texture is kept across calls; HideFlags.DontUnloadUnusedAsset stops
        /// Resources.UnloadUnusedAssets from destroying it while the static field still points at
        /// it.
        /// </summary>
        private static void EnsureWhite()
        {
            if (_white != null) return;
            _white = new Texture2D(1, 1, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
            _white.SetPixel(0, 0, Color.white);
            _white.Apply(false, false);
        }
    }
}
