/*
 * Draws the element picker's surround on the root canvas: a top-centre stack holding the hint row
 * with key legends, a row of four filter chips and an optional row of three layer chips, plus a
 * full-screen layer of outline boxes beneath it. Ensure creates the single overlay once a root
 * canvas exists. Each LateUpdate reads visibility from WorldPickMode and, while shown, pulls hint
 * text, chip state and box specs from it, rewriting text only when it changed. Click and Covers
 * hit-test the same chips and rows, so a toggle reaches WorldPickMode before a click could fall
 * through. PickBoxes turns the box specs into one mesh per 800 boxes and rebuilds a mesh only when
 * its slice differs.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Stitchwork.GUI.Kit;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Stitchwork.GUI
{
    /// <summary>
    /// The world-pick surround: the hint row with its key legends, the filter
    /// chips and layer bands under it, and the recorded element boxes drawn over
    /// the game world.
    /// </summary>
    internal sealed class PickOverlay : MonoBehaviour
    {
        /// <summary>
        /// The single overlay. The static entry points return false or do nothing while it is null.
        /// </summary>
        private static PickOverlay _inst;

        private RectTransform _boxRoot;
        private RectTransform _rows;
        private RectTransform _hint;
        private RectTransform _hintShadow;
        private Image _hintEdge;
        private Image _lampGlow;
        private Image _lampCore;
        private Text _hintText;
        private GameObject _divider;
        private GameObject _pickLegends;
        private GameObject _colourLegends;
        private GameObject _cameraLegends;
        private Transform _legends;
        private KeyCode _legendKey;
        private GameObject _bandRow;
        /// <summary>
        /// GUIHelper.Scale at build time. LateUpdate compares it with the live value and rebuilds
        /// the whole hierarchy when they differ.
        /// </summary>
        private float _builtScale;

        /// <summary>
        /// The array index is the chip or band index passed to WorldPickMode's ToggleChip,
        /// ChipLabel, BandName and related calls.
        /// </summary>
        private readonly Chip[] _chips = new Chip[4];
        private readonly Chip[] _bands = new Chip[3];

        internal static void Ensure()
        {
            // Repeated calls are harmless: it returns at once if the overlay exists, and does
            // nothing until FabricUI has a root canvas.
            if (_inst != null || FabricUI.RootCanvas == null) return;
            var go = new GameObject("PickOverlay", typeof(RectTransform));
            go.transform.SetParent(FabricUI.RootCanvas.transform, false);
            FabricUI.SetStretch((RectTransform)go.transform, 0, 0, 0, 0);
            _inst = go.AddComponent<PickOverlay>();
            _inst.Build();
        }

        // ---- pick-target rows (a click hit-test) -------------------------------

        internal static bool Click(Vector2 screenPoint)
        {
            // Returns true when the click lands on overlay UI and must not reach the world, and
            // nothing is hit while the rows are hidden. Filter chips are checked first, then layer
            // chips only if their row is active, then the hint row as a plain blocker. For
            // example, a point over chip 2 toggles chip 2 and stops there.
            if (_inst == null || !_inst._rows.gameObject.activeInHierarchy)
            {
                return false;
            }
            for (int i = 0; i < _inst._chips.Length; i++)
                if (Over(_inst._chips[i].Rt, screenPoint))
                {
                    WorldPickMode.ToggleChip(i);
                    return true;
                }
            if (_inst._bandRow.activeInHierarchy)
            {
                for (int b = 0; b < _inst._bands.Length; b++)
                    if (Over(_inst._bands[b].Rt, screenPoint))
                    {
                        WorldPickMode.ToggleBand(b);
                        return true;
                    }
            }
            return Over(_inst._hint, screenPoint); // the hint holds no control but still swallows the click
        }

        /// <summary>
        /// Tests the whole stack (hint, chips and bands as sized by the fitter) rather than each
        /// part, and toggles nothing. It is false while the stack is hidden, because Over requires
        /// an active object.
        /// </summary>
        internal static bool Covers(Vector2 screenPoint) =>
            _inst != null && Over(_inst._rows, screenPoint);

        /// <summary>
        /// Inactive objects never count as hit, so a hidden band row cannot swallow clicks at its
        /// old position.
        /// </summary>
        private static bool Over(RectTransform rt, Vector2 p) =>
            rt.gameObject.activeInHierarchy
            && RectTransformUtility.RectangleContainsScreenPoint(rt, p);

        // ---- build (once) ------------------------------------------------------

        private readonly List<PickBoxes> _boxes = new List<PickBoxes>();
        /// <summary>
        /// _specs is refilled from WorldPickMode each shown frame and split across _boxes in slices
        /// of PickBoxes.PerMesh. Both lists are kept and reused between frames.
        /// </summary>
        private readonly List<WorldPickMode.BoxSpec> _specs = new List<WorldPickMode.BoxSpec>();

        private void Build()
        {
            // Runs once from Ensure and again after a scale change, while the old children are
            // still being destroyed, so every stored reference is overwritten here.
            _builtScale = GUIHelper.Scale;

            // Created before the rows stack, so as the earlier sibling it draws beneath it.
            var rootGo = new GameObject("Boxes", typeof(RectTransform));
            rootGo.transform.SetParent(transform, false);
            FabricUI.SetStretch((RectTransform)rootGo.transform, 0, 0, 0, 0);
            _boxRoot = (RectTransform)rootGo.transform;

            // Any old PickBoxes live under the box root being destroyed, so the list starts empty
            // and RefreshBoxes creates fresh meshes.
            _boxes.Clear();

            var rows = FabricUI.CreateVerticalGroup(transform, "Rows", 8f);
            _rows = (RectTransform)rows.transform;
            // Top-centre anchor and pivot, 24 scaled pixels below the canvas top. The size fitter
            // makes the stack exactly as large as its content.
            _rows.anchorMin = _rows.anchorMax = _rows.pivot = new Vector2(0.5f, 1f);
            _rows.anchoredPosition = new Vector2(0, -FabricUI.S(24));
            var vlg = rows.GetComponent<VerticalLayoutGroup>();
            vlg.childAlignment = TextAnchor.UpperCenter;
            vlg.childForceExpandWidth = false;
            var fit = rows.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            BuildHint(_rows);

            var chips = KitParts.Row(_rows, "Chips", 7f);
            for (int i = 0; i < _chips.Length; i++)
                _chips[i] = MakeChip(chips, 30f, 6f, 14, dot: true);

            _bandRow = KitParts.Row(_rows, "Bands", 6f).gameObject;
            for (int i = 0; i < _bands.Length; i++)
                _bands[i] = MakeChip(_bandRow.transform, 26f, 6f, 13, dot: false);
            // Built hidden. LateUpdate's activeSelf check switches rows and boxes on together when
            // WorldPickMode.OverlayShown is true, on the same frame as a rebuild too.
            rows.SetActive(false);

            // Off until the mode has the overlay shown.
            rootGo.SetActive(false);
        }

        /// <summary>
        /// Grows the mesh list until it can hold every spec: 1,700 specs at 800 per mesh need three
        /// meshes. Meshes are never removed; a surplus one gets a start past the end, so Show
        /// clamps its count to zero and it draws nothing.
        /// </summary>
        private void RefreshBoxes()
        {
            WorldPickMode.FillBoxes(_specs);
            while (_boxes.Count * PickBoxes.PerMesh < _specs.Count)
                _boxes.Add(PickBoxes.Create(_boxRoot));
            for (int i = 0; i < _boxes.Count; i++)
                _boxes[i].Show(_specs, i * PickBoxes.PerMesh);
        }

        // ---- per-frame ---------------------------------------------------------

        private void LateUpdate()
        {
            // Approximately absorbs float noise, so only a real scale change triggers the rebuild.
            if (!Mathf.Approximately(_builtScale, GUIHelper.Scale))
            {
                // Scale changed: rebuild rather than patching every stored size.
                foreach (Transform child in transform) Destroy(child.gameObject);
                // Destroy only takes effect at the end of the frame, so the old children still
                // exist while Build adds new ones, and all fields now point at the new ones.
                Build();
            }

            bool show = WorldPickMode.OverlayShown;
            // Rows and boxes are switched together, keyed on the rows' own flag, so SetActive is
            // called only on a change.
            if (_rows.gameObject.activeSelf != show)
            {
                _rows.gameObject.SetActive(show);
                _boxRoot.gameObject.SetActive(show);
            }
            // While hidden nothing is repainted; chips, text and boxes catch up on the next shown
            // frame.
            if (!show) return;

            KitOrder.KeepOnTop(transform);
            PickCard.Front(transform);
            RefreshBoxes();

            // Mouse position in screen pixels, used only for the chip hover tests through Over.
            Vector2 mouse = (Vector2)Input.mousePosition;
            bool invalid = WorldPickMode.InvalidFlash;
            string text = WorldPickMode.HintText;
            // Assigning Text.text marks the label for a rebuild, so it is written only when the
            // hint changed.
            if (_hintText.text != text) _hintText.text = text;

            // The legends follow the key and live language, so a remap shows at once.
            if (_legendGen != Loc.Generation || _legendKey != Plugin.Config.WorldPickKey
                || _cameraGen != CameraTracker.ControlStarts)
            {
                BuildLegends();
            }
            // An invalid target hides the divider and every legend, leaving only the red hint text
            // beside the lamp.
            _divider.SetActive(!invalid);
            _legends.gameObject.SetActive(!invalid);
            // While the camera is under control its legends replace the pick ones.
            bool camera = CameraTracker.Control;
            // Exactly one legend group is visible: camera while the camera is controlled,
            // otherwise colour or pick depending on ColourMode.
            _cameraLegends.SetActive(camera);
            _colourLegends.SetActive(!camera && WorldPickMode.ColourMode);
            _pickLegends.SetActive(!camera && !WorldPickMode.ColourMode);

            _hintText.color = invalid ? GUIHelper.ColDangerText : GUIHelper.ColText;
            _hintEdge.color = invalid
                ? new Color(GUIHelper.ColDanger.r, GUIHelper.ColDanger.g, GUIHelper.ColDanger.b, 0.8f)
                : GUIHelper.ColBorderHi;
            // The accent is danger text when invalid, otherwise the first colour of
            // TabIdentity[2]. The lamp core sits 35% of the way from the accent to ColLampCore,
            // and the glow is the accent at half alpha.
            Color accent = invalid ? GUIHelper.ColDangerText : GUIHelper.TabIdentity[2].Item1;
            _lampCore.color = Color.Lerp(accent, GUIHelper.ColLampCore, 0.35f);
            _lampGlow.color = new Color(accent.r, accent.g, accent.b, 0.5f);

            // The drop shadow follows the hint row, grown by the shadow sprite's
            // soft border on every side and offset 8px down.
            float off = FabricUI.S(24f); // keep in step with SoftShadow's SI(24)
            // The shadow shares the hint's anchors and pivot, so its grown size spreads around
            // that pivot. The pivot shift recentres it: with pivot (0, 1) and off 24, x moves by
            // −24 and y by 24 − 8 = 16, leaving 24 of shadow on each side and the whole shadow 8
            // lower.
            _hintShadow.anchorMin = _hint.anchorMin;
            _hintShadow.anchorMax = _hint.anchorMax;
            _hintShadow.pivot = _hint.pivot;
            _hintShadow.sizeDelta = _hint.rect.size + new Vector2(2 * off, 2 * off);
            _hintShadow.anchoredPosition = _hint.anchoredPosition
                + new Vector2((2 * _hint.pivot.x - 1) * off, (2 * _hint.pivot.y - 1) * off - FabricUI.S(8f));

            // Painted every shown frame. Paint writes label and count text only when they differ
            // from what it last wrote.
            for (int i = 0; i < _chips.Length; i++)
                Paint(_chips[i], WorldPickMode.ChipLabel(i), WorldPickMode.ChipCandidates(i),
                     WorldPickMode.ChipOn(i), WorldPickMode.ChipColor(i), Over(_chips[i].Rt, mouse));

            bool bands = WorldPickMode.BandsShown;
            // All layer chips share ColPackBlue as their accent, and they are painted only while
            // their row is shown.
            if (_bandRow.activeSelf != bands) _bandRow.SetActive(bands);
            if (bands)
            {
                for (int i = 0; i < _bands.Length; i++)
                    Paint(_bands[i], WorldPickMode.BandName(i), WorldPickMode.BandCandidates(i),
                         WorldPickMode.BandOn(i), GUIHelper.ColPackBlue, Over(_bands[i].Rt, mouse));
            }
        }

        // ---- chips and the hint row ----------------------------------------------

        private int _legendGen = -1;
        private int _cameraGen = -1;

        private void BuildLegends()
        {
            // Records the three inputs it depends on first, so LateUpdate's check stays false
            // until one of them changes again.
            _legendGen = Loc.Generation;
            _legendKey = Plugin.Config.WorldPickKey;
            _cameraGen = CameraTracker.ControlStarts;

            // One legend group per state ("Pick something" / "Find its color" /
            // camera), rebuilt on change, never per frame.
            foreach (Transform t in _legends)
            {
                // Hidden at once because Destroy is deferred to the end of the frame; otherwise
                // old and new groups would both lay out in the legends row this frame.
                t.gameObject.SetActive(false);
                Destroy(t.gameObject);
            }
            // All three groups are rebuilt on every call. LateUpdate chooses which one is visible.
            _pickLegends = FabricUI.CreateHorizontalGroup(_legends, "Pick", 12f);
            KitLegend.Inline(_pickLegends.transform, new KitHint(Loc.T("Pick"), KitInput.Click),
                13, GUIHelper.ColMuted, 6f, 4f);
            KitLegend.Inline(_pickLegends.transform, new KitHint(Loc.T("Scroll to change layer"), KitInput.Wheel),
                13, GUIHelper.ColMuted, 6f, 4f);
            KitLegend.Inline(_pickLegends.transform, CancelHint(), 13, GUIHelper.ColMuted, 6f, 4f);

            _colourLegends = FabricUI.CreateHorizontalGroup(_legends, "Colour", 12f);
            KitLegend.Inline(_colourLegends.transform, new KitHint(Loc.T("Find its color"), KitInput.Click),
                13, GUIHelper.ColMuted, 6f, 4f);
            KitLegend.Inline(_colourLegends.transform, CancelHint(), 13, GUIHelper.ColMuted, 6f, 4f);

            _cameraLegends = FabricUI.CreateHorizontalGroup(_legends, "Camera", 12f);
            BuildCameraLegends(_cameraLegends.transform);
        }

        // Right click cancels, and the pick key too when one is bound.
        private KitHint CancelHint()
        {
            // With no pick key bound only right click is listed; otherwise the key cap follows it
            // in the same hint.
            return _legendKey == KeyCode.None
                ? new KitHint(Loc.T("Cancel"), KitInput.RightClick)
                : new KitHint(Loc.T("Cancel"), KitInput.RightClick, KitInput.Key(_legendKey));
        }

        // The game's movement keys move the camera. Listed up / left / down / right.
        private static void BuildCameraLegends(Transform row)
        {
            var gk = CameraTracker.Keys;
            // Without the game's key bindings the camera group stays empty.
            if (gk == null) return;
            var c = Plugin.Config;

            void Add(string verb, KitInput[] caps)
            {
                KitLegend.Inline(row, new KitHint(verb, caps), 13, GUIHelper.ColMuted, 6f, 4f);
            }

            // Reads index 0 of each direction's bindings, so every one of those lists must hold at
            // least one key.
            Add(Loc.T("Move@camera", "Move"), new[]
            {
                KitInput.Key(gk.Up[0]), KitInput.Key(gk.Left[0]), KitInput.Key(gk.Down[0]), KitInput.Key(gk.Right[0]),
            });
            // The Faster hint appears only when a fast key is configured.
            if (c.CameraFastKey != KeyCode.None)
                Add(Loc.T("Faster@camera", "Faster"), new[] { KitInput.Key(c.CameraFastKey) });
        }

        private static Chip MakeChip(Transform parent, float h, float radius, int font, bool dot)
        {
            // h and radius are unscaled pixels and are scaled here. Chips with a dot get 10 left
            // padding instead of 12.
            GameObject go = FabricUI.CreateHorizontalGroup(parent, "Chip", 7f,
                new RectOffset(FabricUI.SI(dot ? 10f : 12f), FabricUI.SI(12f), 0, 0));
            go.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleCenter;
            FabricUI.AddLayout(go, -1f, FabricUI.S(h), -1f, FabricUI.S(h), -1f, -1f, false);
            var c = new Chip { Rt = (RectTransform)go.transform };
            c.Fill = go.AddComponent<Image>();
            // The sprite is radius*2+4 across: with radius 6 the corners take 12 of its 16 units,
            // leaving 4 to stretch when sliced.
            c.Fill.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(radius), FabricUI.SI(radius * 2 + 4));
            c.Fill.type = Image.Type.Sliced;
            // Clicks are resolved by Click's rect tests, so the chip images take no raycasts.
            c.Fill.raycastTarget = false;
            c.Edge = FabricUI.AddBorder(go, Color.white, Mathf.RoundToInt(radius), 1);
            if (dot)
            {
                var d = new GameObject("Dot", typeof(RectTransform));
                d.transform.SetParent(go.transform, false);
                FabricUI.AddLayout(d, FabricUI.S(8), FabricUI.S(8), FabricUI.S(8), FabricUI.S(8), -1f, -1f, false);
                c.Dot = d.AddComponent<Image>();
                c.Dot.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(4), FabricUI.SI(8));
                c.Dot.raycastTarget = false;
            }
            // Both labels start empty. The first Paint always fills them, because ShownLabel
            // starts null and ShownCount starts at −1.
            c.Label = KitParts.Label(go.transform, "", font, GUIHelper.ColFaint);
            c.Count = KitParts.Label(go.transform, "", 12, GUIHelper.ColFaint);
            return c;
        }

        /// <summary>
        /// Off chips use ColSurface2 at 0.88 alpha. For an on chip, red (1, 0, 0) over a 0.1 grey
        /// surface gives (0.244, 0.084, 0.084, 0.94). Hover then replaces the colour with a fixed
        /// grey but keeps that alpha.
        /// </summary>
        private static void Paint(Chip c, string label, int count, bool on, Color cc, bool hot)
        {
            if (c.ShownLabel != label)
            {
                c.ShownLabel = label;
                c.Label.text = label;
            }
            if (c.ShownCount != count)
            {
                c.ShownCount = count;
                c.Count.text = count.ToString();
            }
            // An on chip is tinted 16% toward its colour over the surface.
            Color surfCol = GUIHelper.ColSurface;
            Color fill = on
                ? new Color(cc.r * 0.16f + surfCol.r * 0.84f, cc.g * 0.16f + surfCol.g * 0.84f,
                    cc.b * 0.16f + surfCol.b * 0.84f, 0.94f)
                : new Color(GUIHelper.ColSurface2.r, GUIHelper.ColSurface2.g, GUIHelper.ColSurface2.b, 0.88f);
            // A hovered chip brightens.
            if (hot) fill = new Color(0.204f, 0.204f, 0.220f, fill.a);
            c.Fill.color = fill;
            c.Edge.color = on
                ? new Color(cc.r, cc.g, cc.b, 0.8f)
                : new Color(GUIHelper.ColBorderHi.r, GUIHelper.ColBorderHi.g, GUIHelper.ColBorderHi.b, 0.85f);
            // Lifted toward white so the hue stays readable on the surface.
            Color ink = on ? Color.Lerp(cc, Color.white, 0.35f) : GUIHelper.ColFaint;
            c.Label.color = ink;
            // When on, the count shows at 75% alpha under the full-strength label; when off, both
            // use ColFaint at full alpha.
            c.Count.color = new Color(ink.r, ink.g, ink.b, on ? 0.75f : 1f);
            // Only filter chips carry a dot, so band chips skip this. The dot dims to 45% when
            // off.
            if (c.Dot != null) c.Dot.color = new Color(cc.r, cc.g, cc.b, on ? 1f : 0.45f);
        }

        private sealed class Chip
        {
            public RectTransform Rt;
            public Image Fill, Dot, Edge;
            public Text Label, Count;
            public string ShownLabel;
            /// <summary>
            /// −1 so that a first count of 0 still differs and gets written.
            /// </summary>
            public int ShownCount = -1;
        }

        // ---- the hint line -------------------------------------------------------

        private void BuildHint(Transform parent)
        {
            // Padding is 12 left, 16 right and 7 top and bottom, all scaled.
            GameObject go = FabricUI.CreateHorizontalGroup(parent, "Hint", 10f,
                new RectOffset(FabricUI.SI(12), FabricUI.SI(16), FabricUI.SI(7), FabricUI.SI(7)));
            _hint = (RectTransform)go.transform;
            go.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleLeft;

            // The soft drop shadow behind the hint row; LateUpdate keeps it in place.
            var shadowGo = KitParts.Layer(parent, "HintShadow",
                KitSprites.SoftShadow(FabricUI.SI(10), FabricUI.SI(24)), new Color(0f, 0f, 0f, 0.45f));
            _hintShadow = shadowGo.rectTransform;
            // Taking the hint's index makes the shadow the earlier sibling, so it draws under the
            // hint.
            _hintShadow.SetSiblingIndex(_hint.GetSiblingIndex());

            var bg = go.AddComponent<Image>();
            bg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(10), FabricUI.SI(24));
            bg.type = Image.Type.Sliced;
            bg.color = new Color(GUIHelper.ColSurface.r, GUIHelper.ColSurface.g, GUIHelper.ColSurface.b, 0.94f);
            bg.raycastTarget = false;
            _hintEdge = FabricUI.AddBorder(go, GUIHelper.ColBorderHi, 10, 1);

            var lamp = new GameObject("Lamp", typeof(RectTransform));
            lamp.transform.SetParent(_hint, false);
            FabricUI.AddLayout(lamp, FabricUI.S(14), FabricUI.S(5), FabricUI.S(14), FabricUI.S(5), -1f, -1f, false);
            _lampGlow = KitParts.Layer(lamp.transform, "Glow",
                KitSprites.SoftShadow(FabricUI.SI(4), FabricUI.SI(6)), Color.clear);
            float bias = FabricUI.S(6f);
            // Negative insets let the glow overhang the lamp by 6 scaled pixels on every side.
            FabricUI.SetStretch(_lampGlow.rectTransform, -bias, -bias, -bias, -bias);
            _lampCore = KitParts.Layer(lamp.transform, "Core", FabricUI.CreateRoundedSprite(FabricUI.SI(3), FabricUI.SI(8)), Color.white);

            _hintText = KitParts.Label(_hint, "", 14, GUIHelper.ColText);
            // With rich text off, the hint from WorldPickMode shows literally, including any
            // angle-bracket tags.
            _hintText.supportRichText = false;

            // A hairline seam between the lamp's state and its key hints.
            _divider = new GameObject("Divider", typeof(RectTransform));
            _divider.transform.SetParent(_hint, false);
            var div = _divider.AddComponent<Image>();
            div.color = GUIHelper.ColBorder;
            div.raycastTarget = false;
            // Floored at 1 so the seam never drops out at small scales.
            float divW = Mathf.Max(1f, FabricUI.S(1f));
            FabricUI.AddLayout(_divider, divW, FabricUI.S(16f), divW, FabricUI.S(16f), -1f, -1f, false);

            _legends = FabricUI.CreateHorizontalGroup(_hint, "Legends", 12f).transform;
            _legendGen = -1; // forces one build on the first frame
        }

        public PickOverlay() { }
    }

    /// <summary>
    /// The recorded element boxes: one mesh, one draw call for up to
    /// <see cref="PerMesh"/> boxes.
    /// </summary>
    internal sealed class PickBoxes : MaskableGraphic
    {
        /// <summary>
        /// The costliest box, unhovered, takes 20 quads (4 frame, 8 shadow marks, 8 marks), which
        /// is 80 vertices, so 800 boxes make at most 64,000 vertices.
        /// </summary>
        internal const int PerMesh = 800; // keeps a mesh's vertices under the 16-bit index limit

        /// <summary>
        /// Created on the first geometry update and destroyed with this graphic.
        /// </summary>
        private UnityEngine.Mesh _mesh;

        internal static PickBoxes Create(Transform parent)
        {
            var go = new GameObject("Mesh", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            FabricUI.SetStretch((RectTransform)go.transform, 0, 0, 0, 0);
            var g = go.AddComponent<PickBoxes>();
            g.raycastTarget = false; // the cursor must reach the game world
            return g;
        }

        public void Show(List<WorldPickMode.BoxSpec> specs, int start)
        {
            // Takes the slice starting at start, clamped to 0..PerMesh. With 1,000 specs, start
            // 800 gives 200 and start 1,600 gives 0. Only a change in count or in any spec copies
            // the slice and calls SetVerticesDirty, which leads Unity UI to run UpdateGeometry.
            int n = Mathf.Clamp(specs.Count - start, 0, PerMesh);
            bool same = n == _shown.Count;
            for (int i = 0; same && i < n; i++) same = specs[start + i].Equals(_shown[i]);
            if (same) return; // the mesh stands until the boxes change
            _shown.Clear();
            for (int i = 0; i < n; i++) _shown.Add(specs[start + i]);
            SetVerticesDirty();
        }

        /// <summary>
        /// This mesh's own copy of its slice, because the caller's list is reused every frame.
        /// </summary>
        private readonly List<WorldPickMode.BoxSpec> _shown = new List<WorldPickMode.BoxSpec>();
        private readonly List<Vector3> _verts = new List<Vector3>();
        private readonly List<Color32> _colors = new List<Color32>();

        private static readonly Color Bone = new Color(0.867f, 0.847f, 0.816f, 1f);
        /// <summary>
        /// Shared by every PickBoxes and only ever grown; each mesh uses a prefix sized to its own
        /// vertex count.
        /// </summary>
        private static readonly List<int> Indices = new List<int>();
        private static readonly List<Vector2> Uvs = new List<Vector2>();

        protected override void UpdateGeometry()
        {
            if (_mesh == null)
            {
                // Hidden and not saved, and marked dynamic since its contents are replaced
                // whenever the boxes change.
                _mesh = new UnityEngine.Mesh { name = "PickBoxes", hideFlags = HideFlags.HideAndDontSave };
                _mesh.MarkDynamic();
            }
            _verts.Clear();
            _colors.Clear();

            Rect r = rectTransform.rect;
            // Guards the divisions below. With a zero-size screen no quads are added and the mesh
            // is cleared to empty.
            if (Screen.width > 0 && Screen.height > 0)
            {
                // Converts screen pixels to canvas units: a 1920-pixel-wide screen under a
                // 960-unit rect gives 0.5.
                float scale = r.width / Screen.width;
                float yScale = r.height / Screen.height;
                float mm = GUIHelper.Scale * scale; // one scaled pixel in this canvas
                foreach (var b in _shown)
                {
                    WorldPickMode.BoxSpec s = b;
                    // Gui rects have y growing down from the screen top, while canvas y grows up.
                    // With yScale 1, yMax 540, Gui y 100 and height 50, the box's bottom is 540 −
                    // 150 = 390.
                    Rect box = new Rect(r.xMin + s.Gui.x * scale,
                        r.yMax - (s.Gui.y + s.Gui.height) * yScale,
                        s.Gui.width * scale, s.Gui.height * yScale);
                    if (s.Hovered)
                    {
                        // The hovered element: the one the click would resolve to.
                        // A 10% tint, a 2px border in its colour with a 55% black
                        // cut around it, and L marks 12px long, 3px thick, 3px out.
                        float bd = 2f * mm;
                        // Floored at one canvas unit so the black cut stays visible at small
                        // scales.
                        float th = Mathf.Max(1f, mm);
                        Quad(box, new Color(s.Color.r, s.Color.g, s.Color.b, 0.1f));
                        // Later quads draw over earlier ones. The black cut frames the box grown
                        // by the border width, so it sits just outside the colour border.
                        Frame(Grow(box, bd), th, new Color(0f, 0f, 0f, 0.55f));
                        Frame(box, bd, s.Color);
                        Corners(box, 3f * mm, 5f * mm, 12f * mm, 3f * mm,
                            s.Teal ? GUIHelper.ColConfirmText : Bone, shadow: false, mm);
                    }
                    else
                    {
                        // Other candidates get a thin frame at 28% alpha and shadowed corner
                        // marks.
                        Frame(box, Mathf.Max(1f, mm),
                            new Color(s.Color.r, s.Color.g, s.Color.b, 0.28f));
                        Corners(box, 2f * mm, 4f * mm, 10f * mm, 3f * mm,
                            s.Teal ? GUIHelper.ColConfirmText : s.Color, shadow: true, mm);
                    }
                }
            }

            // Extends the shared index list to this mesh's quad count with two triangles per quad,
            // (0, 1, 2) and (2, 3, 0), matching Quad's vertex order.
            int verts = _verts.Count;
            int quads = Indices.Count / 6;
            for (int q = quads; q < verts / 4; q++)
            {
                Indices.Add(q * 4); Indices.Add(q * 4 + 1); Indices.Add(q * 4 + 2);
                Indices.Add(q * 4 + 2); Indices.Add(q * 4 + 3); Indices.Add(q * 4);
            }
            while (Uvs.Count < verts) Uvs.Add(Vector2.zero);

            _mesh.Clear();
            _mesh.SetVertices(_verts);
            _mesh.SetColors(_colors);
            // Uses the first verts entries of the shared all-zero UV list.
            _mesh.SetUVs(0, Uvs, 0, verts);
            // Uses only the first verts/4*6 indices and recalculates bounds, so a mesh can use
            // fewer indices than the shared list holds.
            _mesh.SetTriangles(Indices, 0, verts / 4 * 6, 0, true, 0);
            canvasRenderer.SetMesh(_mesh);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // The mesh was created by this graphic, so it is freed with it.
            if (_mesh != null) Destroy(_mesh);
        }

        private static Rect Grow(Rect r, float d) =>
            new Rect(r.xMin - d, r.yMin - d, r.width + 2 * d, r.height + 2 * d);

        private void Frame(Rect r, float t, Color c)
        {
            // All four strips lie outside r, so the border grows outward and never covers the
            // element. The top and bottom strips run t past each side to fill the corners.
            Quad(new Rect(r.xMin - t, r.yMax, r.width + 2 * t, t), c);
            Quad(new Rect(r.xMin - t, r.yMin - t, r.width + 2 * t, t), c);
            Quad(new Rect(r.xMin - t, r.yMin, t, r.height), c);
            Quad(new Rect(r.xMax, r.yMin, t, r.height), c);
        }

        /// <summary>
        /// Corner marks: <paramref name="t"/> thick, 25% of the edge long clamped to
        /// [min, max], set <paramref name="out"/> outside so the element is never
        /// covered; an optional black shadow pass sits one pixel below.
        /// </summary>
        private void Corners(Rect r, float t, float min, float max, float @out, Color c, bool shadow, float s)
        {
            // Example with mm 1 and the unhovered limits 4 and 10: a width of 100 gives 25,
            // clamped to 10; a width of 8 gives 2, raised to 4.
            float ax = Mathf.Clamp(r.width * 0.25f, min, max);
            float ay = Mathf.Clamp(r.height * 0.25f, min, max);
            float x0 = r.xMin - @out, x1 = r.xMax + @out, y0 = r.yMin - @out, y1 = r.yMax + @out;
            if (shadow)
            {
                // The shadow pass sits at least one canvas unit below the marks and is drawn
                // first, so the marks cover it.
                float o = Mathf.Max(1f, s);
                L(x0, x1, y0 - o, y1 - o, ax, ay, t, new Color(0f, 0f, 0f, 0.5f));
            }
            L(x0, x1, y0, y1, ax, ay, t, c);
        }

        private void L(float x0, float x1, float y0, float y1, float ax, float ay, float t, Color c)
        {
            // Each corner gets a horizontal arm ax long and a vertical arm ay long, both t thick,
            // meeting at the outset corner. y1 is the top edge and y0 the bottom.
            Quad(new Rect(x0, y1 - t, ax, t), c); Quad(new Rect(x0, y1 - ay, t, ay), c);
            Quad(new Rect(x1 - ax, y1 - t, ax, t), c); Quad(new Rect(x1 - t, y1 - ay, t, ay), c);
            Quad(new Rect(x0, y0, ax, t), c); Quad(new Rect(x0, y0, t, ay), c);
            Quad(new Rect(x1 - ax, y0, ax, t), c); Quad(new Rect(x1 - t, y0, t, ay), c);
        }

        private void Quad(Rect r, Color c)
        {
            Color32 col = c;
            // Vertices go bottom-left, top-left, top-right, bottom-right, the order the shared
            // index pattern expects.
            _verts.Add(new Vector3(r.xMin, r.yMin));
            _verts.Add(new Vector3(r.xMin, r.yMax));
            _verts.Add(new Vector3(r.xMax, r.yMax));
            _verts.Add(new Vector3(r.xMax, r.yMin));
            _colors.Add(col); _colors.Add(col); _colors.Add(col); _colors.Add(col);
        }
    }
}
