/*
 * Draws the screen overlay for a world-picking mode: candidate boxes, and a top-centred strip with
 * a hint line, input legends, four filter chips and an optional row of three bands. PickOverlay is
 * created once under the root canvas by Ensure and builds its hierarchy hidden. Each LateUpdate it
 * reads WorldPickMode to show or hide itself, repaint the hint and chips, and refresh the boxes.
 * Box specs are sliced into windows of PerMesh, and each PickBoxes graphic turns its window into
 * quads in one mesh. Click lets the caller test whether a screen point hit the strip, and clicks
 * on chips or bands toggle them in WorldPickMode.
 */
using System.Collections.Generic;
using Stitchwork.GUI.Kit;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI;

/// <summary>
/// The free-aim finder's display: one box per candidate, plus the hint and filter strip.
/// The boxes are drawn as meshes (PickBoxes), not one component each.
/// </summary>
internal sealed class PickOverlay : MonoBehaviour
{
    /// <summary>
    /// The single instance, read by the static Ensure and Click.
    /// </summary>
    private static PickOverlay _inst;

    private RectTransform _boxRoot;
    private RectTransform _rows;
    private RectTransform _hint;
    private RectTransform _hintShadow;
    private Image _hintEdge, _lampGlow, _lampCore;
    private Text _hintText;
    private GameObject _divider;
    private GameObject _pickLegends, _colourLegends;
    private Transform _legends;
    private KeyCode _legendKey;
    private GameObject _bandRow;
    /// <summary>
    /// GUIHelper.Scale at build time; sizes are baked in, so LateUpdate rebuilds everything when
    /// the scale no longer matches.
    /// </summary>
    private float _builtScale;

    /// <summary>
    /// Grows as needed but is only emptied by Build; surplus meshes from a larger earlier frame
    /// stay and are handed empty windows.
    /// </summary>
    private readonly List<PickBoxes> _boxes = new();
    private readonly List<WorldPickMode.BoxSpec> _specs = new();
    /// <summary>
    /// -1 marks the legends as not built for the current hint, so the next open frame calls
    /// BuildLegends.
    /// </summary>
    private int _legendGen = -1;

    /// <summary>
    /// ShownLabel and ShownCount cache what the Text components hold, so Paint rewrites text only
    /// on change; ShownCount starts at -1 so the first Paint writes any nonnegative count.
    /// </summary>
    private sealed class Chip
    {
        public RectTransform Rt;
        public Image Fill, Dot, Edge;
        public Text Label, Count;
        public string ShownLabel;
        public int ShownCount = -1;
    }
    /// <summary>
    /// Index i of each array is the index passed to WorldPickMode's chip or band queries and
    /// toggles.
    /// </summary>
    private readonly Chip[] _chips = new Chip[4];
    private readonly Chip[] _bands = new Chip[3];

    /// <summary>
    /// Safe to call repeatedly: it does nothing once an instance exists, or while there is no root
    /// canvas to attach to.
    /// </summary>
    internal static void Ensure()
    {
        if (_inst != null || FabricUI.RootCanvas == null) return;
        var go = new GameObject("PickOverlay", typeof(RectTransform));
        go.transform.SetParent(FabricUI.RootCanvas.transform, false);
        FabricUI.SetStretch((RectTransform)go.transform, 0, 0, 0, 0);
        _inst = go.AddComponent<PickOverlay>();
        _inst.Build();
    }

    /// <summary>
    /// Returns true when the point lies on the strip, meaning the overlay took the click; a hit on
    /// the hint itself takes the click without toggling anything, and false is returned while the
    /// overlay is hidden.
    /// </summary>
    internal static bool Click(Vector2 screenPoint)
    {
        if (_inst == null || !_inst._rows.gameObject.activeInHierarchy) return false;
        for (var i = 0; i < _inst._chips.Length; i++)
            if (Over(_inst._chips[i].Rt, screenPoint)) { WorldPickMode.ToggleChip(i); return true; }
        if (_inst._bandRow.activeInHierarchy)
            for (var i = 0; i < _inst._bands.Length; i++)
                if (Over(_inst._bands[i].Rt, screenPoint)) { WorldPickMode.ToggleBand(i); return true; }
        return Over(_inst._hint, screenPoint);
    }

    /// <summary>
    /// Inactive objects never count as hit; the null camera treats the point as plain screen
    /// pixels.
    /// </summary>
    private static bool Over(RectTransform rt, Vector2 p)
        => rt.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(rt, p, null);

    /// <summary>
    /// The box root is created first, so as an earlier sibling it draws beneath the rows.
    /// </summary>
    private void Build()
    {
        _builtScale = GUIHelper.Scale;

        var br = new GameObject("Boxes", typeof(RectTransform));
        br.transform.SetParent(transform, false);
        FabricUI.SetStretch((RectTransform)br.transform, 0, 0, 0, 0);
        _boxRoot = (RectTransform)br.transform;
        // The old meshes were destroyed with the other children before a rebuild, so their
        // references are dropped here.
        _boxes.Clear();

        var rowsGo = FabricUI.CreateVerticalGroup(transform, "Rows", 8f);
        _rows = (RectTransform)rowsGo.transform;
        _rows.anchorMin = _rows.anchorMax = _rows.pivot = new Vector2(0.5f, 1f);
        _rows.anchoredPosition = new Vector2(0f, -FabricUI.S(24f));
        var rowsLayout = rowsGo.GetComponent<VerticalLayoutGroup>();
        rowsLayout.childAlignment = TextAnchor.UpperCenter;
        rowsLayout.childForceExpandWidth = false;
        var fit = rowsGo.AddComponent<ContentSizeFitter>();
        fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        BuildHint(_rows);

        var chips = KitParts.Row(_rows, "Chips", 7f).transform;
        for (var i = 0; i < _chips.Length; i++) _chips[i] = MakeChip(chips, 30f, 6f, 14, true);

        _bandRow = KitParts.Row(_rows, "Bands", 6f).gameObject;
        for (var i = 0; i < _bands.Length; i++) _bands[i] = MakeChip(_bandRow.transform, 26f, 6f, 13, false);

        // Both stay hidden until LateUpdate sees WorldPickMode.OverlayShown.
        rowsGo.SetActive(false);
        br.SetActive(false);
    }

    /// <summary>
    /// Mesh s shows specs from s*PerMesh onward; for example 1700 specs need three meshes with
    /// windows at 0, 800 and 1600, the last holding 100, and any extra mesh gets a start past the
    /// end and clears itself.
    /// </summary>
    private void RefreshBoxes()
    {
        WorldPickMode.FillBoxes(_specs);
        while (_boxes.Count * PickBoxes.PerMesh < _specs.Count) _boxes.Add(PickBoxes.Create(_boxRoot));
        for (var s = 0; s < _boxes.Count; s++) _boxes[s].Show(_specs, s * PickBoxes.PerMesh);
    }

    private void BuildHint(Transform parent)
    {
        var go = FabricUI.CreateHorizontalGroup(parent, "Hint", 10f, new RectOffset(FabricUI.SI(12), FabricUI.SI(16), FabricUI.SI(7), FabricUI.SI(7)));
        _hint = (RectTransform)go.transform;
        go.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleLeft;
        _hintShadow = KitParts.Layer(parent, "HintShadow", KitSprites.SoftShadow(FabricUI.SI(10), FabricUI.SI(24)),
            new Color(0f, 0f, 0f, 0.45f)).rectTransform;
        // Moving the shadow to the hint's index puts it just before the hint, so it draws behind
        // it; its rect is re-pinned every frame in LateUpdate.
        _hintShadow.SetSiblingIndex(_hint.GetSiblingIndex());
        var bg = go.AddComponent<Image>();
        bg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(10), FabricUI.SI(24));
        bg.type = Image.Type.Sliced;
        bg.color = new Color(GUIHelper.ColSurface.r, GUIHelper.ColSurface.g, GUIHelper.ColSurface.b, 0.94f);
        // Raycasts are off here; hits are found by Click comparing rectangles instead.
        bg.raycastTarget = false;
        _hintEdge = FabricUI.AddBorder(go, GUIHelper.ColBorderHi, 10, 1);

        var lamp = new GameObject("Lamp", typeof(RectTransform));
        lamp.transform.SetParent(_hint, false);
        FabricUI.AddLayout(lamp, preferredWidth: FabricUI.S(14), preferredHeight: FabricUI.S(5),
            minWidth: FabricUI.S(14), minHeight: FabricUI.S(5));
        _lampGlow = KitParts.Layer(lamp.transform, "Glow", KitSprites.SoftShadow(FabricUI.SI(4), FabricUI.SI(6)), Color.clear);
        var grow = FabricUI.S(6f);
        FabricUI.SetStretch(_lampGlow.rectTransform, -grow, -grow, -grow, -grow);
        _lampCore = KitParts.Layer(lamp.transform, "Core", FabricUI.CreateRoundedSprite(FabricUI.SI(3), FabricUI.SI(8)), Color.white);

        _hintText = KitParts.Label(_hint, "", 14, GUIHelper.ColText);
        // Rich text is off so hint text is shown literally, angle brackets included.
        _hintText.supportRichText = false;

        _divider = new GameObject("Divider", typeof(RectTransform));
        _divider.transform.SetParent(_hint, false);
        var dv = _divider.AddComponent<Image>();
        dv.color = GUIHelper.ColBorder;
        dv.raycastTarget = false;
        // Keeps the divider at least one unit wide when the scale is small.
        var dvh = Mathf.Max(1f, FabricUI.S(1f));
        FabricUI.AddLayout(_divider, minWidth: dvh, preferredWidth: dvh, minHeight: FabricUI.S(16), preferredHeight: FabricUI.S(16));

        _legends = FabricUI.CreateHorizontalGroup(_hint, "Legends", 12f).transform;
        // A rebuilt hint has an empty legend group, so this forces BuildLegends to fill it.
        _legendGen = -1;
    }

    /// <summary>
    /// Records the locale generation and the bound key these legends were built for, which
    /// LateUpdate compares to decide on a rebuild.
    /// </summary>
    private void BuildLegends()
    {
        _legendGen = Loc.Generation;
        _legendKey = Plugin.Config.WorldPickKey;
        // Destroy takes effect at the end of the frame, so old legends are deactivated first to
        // keep them from showing beside the new ones meanwhile.
        foreach (Transform child in _legends) { child.gameObject.SetActive(false); Destroy(child.gameObject); }

        _pickLegends = FabricUI.CreateHorizontalGroup(_legends, "Pick", 12f);
        KitLegend.Inline(_pickLegends.transform, new KitHint(Loc.T("Pick"), KitInput.Click), 13, GUIHelper.ColMuted);
        KitLegend.Inline(_pickLegends.transform, new KitHint(Loc.T("Scroll to change layer"), KitInput.Wheel), 13, GUIHelper.ColMuted);
        KitLegend.Inline(_pickLegends.transform, CancelHint(), 13, GUIHelper.ColMuted);

        _colourLegends = FabricUI.CreateHorizontalGroup(_legends, "Colour", 12f);
        KitLegend.Inline(_colourLegends.transform, new KitHint(Loc.T("Find its color"), KitInput.Click), 13, GUIHelper.ColMuted);
        KitLegend.Inline(_colourLegends.transform, CancelHint(), 13, GUIHelper.ColMuted);
    }

    /// <summary>
    /// With no key bound, only right-click is listed for cancelling.
    /// </summary>
    private KitHint CancelHint()
        => _legendKey == KeyCode.None
            ? new KitHint(Loc.T("Cancel"), KitInput.RightClick)
            : new KitHint(Loc.T("Cancel"), KitInput.RightClick, KitInput.Key(_legendKey));

    /// <summary>
    /// Height, radius and font are in unscaled units and pass through FabricUI's scaling; chips
    /// with a dot get less left padding.
    /// </summary>
    private static Chip MakeChip(Transform parent, float h, float radius, int font, bool dot)
    {
        var go = FabricUI.CreateHorizontalGroup(parent, "Chip", 7f, new RectOffset(FabricUI.SI(dot ? 10 : 12), FabricUI.SI(12), 0, 0));
        go.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleCenter;
        FabricUI.AddLayout(go, minHeight: FabricUI.S(h), preferredHeight: FabricUI.S(h));
        var c = new Chip { Rt = (RectTransform)go.transform };
        c.Fill = go.AddComponent<Image>();
        c.Fill.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(radius), FabricUI.SI(radius * 2 + 4));
        c.Fill.type = Image.Type.Sliced;
        c.Fill.raycastTarget = false;
        c.Edge = FabricUI.AddBorder(go, Color.white, Mathf.RoundToInt(radius), 1);
        if (dot)
        {
            var d = new GameObject("Dot", typeof(RectTransform));
            d.transform.SetParent(go.transform, false);
            FabricUI.AddLayout(d, preferredWidth: FabricUI.S(8), preferredHeight: FabricUI.S(8), minWidth: FabricUI.S(8), minHeight: FabricUI.S(8));
            c.Dot = d.AddComponent<Image>();
            c.Dot.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(4), FabricUI.SI(8));
            c.Dot.raycastTarget = false;
        }
        c.Label = KitParts.Label(go.transform, "", font, GUIHelper.ColFaint);
        c.Count = KitParts.Label(go.transform, "", 12, GUIHelper.ColFaint);
        return c;
    }

    /// <summary>
    /// Each frame: rebuild on rescale, sync visibility, then, only while open, refresh boxes, hint,
    /// legends, shadow, chips and bands.
    /// </summary>
    private void LateUpdate()
    {
        if (!Mathf.Approximately(_builtScale, GUIHelper.Scale))
        {
            foreach (Transform child in transform) Destroy(child.gameObject);
            Build();
        }

        var open = WorldPickMode.OverlayShown;
        // Visibility is toggled only when it differs, not set every frame.
        if (_rows.gameObject.activeSelf != open)
        {
            _rows.gameObject.SetActive(open);
            _boxRoot.gameObject.SetActive(open);
        }
        // While hidden nothing below runs, so the meshes keep their last geometry until the
        // overlay reopens.
        if (!open) return;

        KitOrder.KeepOnTop(transform);
        PickCard.Front(transform);
        RefreshBoxes();

        var mouse = (Vector2)Input.mousePosition;
        var invalid = WorldPickMode.InvalidFlash;

        var text = WorldPickMode.HintText;
        if (_hintText.text != text) _hintText.text = text;

        // Legends are rebuilt when the language changes or the pick key is rebound.
        if (_legendGen != Loc.Generation || _legendKey != Plugin.Config.WorldPickKey) BuildLegends();
        // During an invalid flash the legends and divider hide and the hint and lamp switch to
        // danger colours.
        _divider.SetActive(!invalid);
        _legends.gameObject.SetActive(!invalid);
        _colourLegends.SetActive(WorldPickMode.ColourMode);
        _pickLegends.SetActive(!WorldPickMode.ColourMode);

        _hintText.color = invalid ? GUIHelper.ColDangerText : GUIHelper.ColText;
        _hintEdge.color = invalid
            ? new Color(GUIHelper.ColDanger.r, GUIHelper.ColDanger.g, GUIHelper.ColDanger.b, 0.8f)
            : GUIHelper.ColBorderHi;
        var lamp = invalid ? GUIHelper.ColDangerText : GUIHelper.TabIdentity[2].Item1;
        // The lamp core is the lamp colour moved 35% toward ColLampCore; the glow is the same
        // colour at half alpha.
        _lampCore.color = Color.Lerp(lamp, GUIHelper.ColLampCore, 0.35f);
        _lampGlow.color = new Color(lamp.r, lamp.g, lamp.b, 0.5f);

        // Re-pinned every frame: the hint's size and position change as the rows' layout settles.
        var grow = FabricUI.S(24f);
        _hintShadow.anchorMin = _hint.anchorMin;
        _hintShadow.anchorMax = _hint.anchorMax;
        _hintShadow.pivot = _hint.pivot;
        _hintShadow.sizeDelta = _hint.rect.size + new Vector2(2f * grow, 2f * grow);
        // The offset (2*pivot-1)*grow keeps the enlarged shadow sticking out by grow on every side
        // whatever the pivot: pivot x 0 gives -grow, 0.5 gives 0, 1 gives +grow; the shadow then
        // drops by S(8).
        _hintShadow.anchoredPosition = _hint.anchoredPosition
            + new Vector2((2f * _hint.pivot.x - 1f) * grow, (2f * _hint.pivot.y - 1f) * grow - FabricUI.S(8f));

        for (var i = 0; i < _chips.Length; i++)
            Paint(_chips[i], WorldPickMode.ChipLabel(i), WorldPickMode.ChipCandidates(i),
                  WorldPickMode.ChipOn(i), WorldPickMode.ChipColor(i), Over(_chips[i].Rt, mouse));

        // Bands always use ColPackBlue as their colour.
        var showBands = WorldPickMode.BandsShown;
        if (_bandRow.activeSelf != showBands) _bandRow.SetActive(showBands);
        if (showBands)
            for (var i = 0; i < _bands.Length; i++)
                Paint(_bands[i], WorldPickMode.BandName(i), WorldPickMode.BandCandidates(i),
                      WorldPickMode.BandOn(i), GUIHelper.ColPackBlue, Over(_bands[i].Rt, mouse));
    }

    /// <summary>
    /// An on chip's fill is 16% chip colour over 84% surface; with cc.r 1 and surface r 0.1 that
    /// gives 0.244. Hovering replaces the RGB with a fixed grey but keeps the alpha.
    /// </summary>
    private static void Paint(Chip c, string label, int count, bool on, Color cc, bool hot)
    {
        if (c.ShownLabel != label) { c.ShownLabel = label; c.Label.text = label; }
        if (c.ShownCount != count) { c.ShownCount = count; c.Count.text = count.ToString(); }
        var s = GUIHelper.ColSurface;
        var fill = on
            ? new Color(cc.r * .16f + s.r * .84f, cc.g * .16f + s.g * .84f, cc.b * .16f + s.b * .84f, .94f)
            : new Color(GUIHelper.ColSurface2.r, GUIHelper.ColSurface2.g, GUIHelper.ColSurface2.b, .88f);
        if (hot) fill = new Color(0.204f, 0.204f, 0.22f, fill.a);
        c.Fill.color = fill;
        c.Edge.color = on
            ? new Color(cc.r, cc.g, cc.b, 0.8f)
            : new Color(GUIHelper.ColBorderHi.r, GUIHelper.ColBorderHi.g, GUIHelper.ColBorderHi.b, 0.85f);
        var tc = on ? Color.Lerp(cc, Color.white, 0.35f) : GUIHelper.ColFaint;
        c.Label.color = tc;
        // The count is drawn slightly fainter than the label while the chip is on.
        c.Count.color = new Color(tc.r, tc.g, tc.b, on ? 0.75f : 1f);
        if (c.Dot != null) c.Dot.color = new Color(cc.r, cc.g, cc.b, on ? 1f : 0.45f);
    }
}

/// <summary>
/// A batch of the picker's boxes, drawn as ONE mesh.
/// </summary>
internal sealed class PickBoxes : MaskableGraphic
{
    /// <summary>One mesh per this many boxes.</summary>
    internal const int PerMesh = 800;

    /// <summary>
    /// Stretched over the box root with raycasts off, so clicks are never blocked by the boxes.
    /// </summary>
    internal static PickBoxes Create(Transform parent)
    {
        var go = new GameObject("Mesh", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        FabricUI.SetStretch((RectTransform)go.transform, 0, 0, 0, 0);
        var r = go.AddComponent<PickBoxes>();
        r.raycastTarget = false;
        return r;
    }

    /// <summary>
    /// Copy of the window last drawn; Show compares against it to skip rebuilding unchanged
    /// geometry.
    /// </summary>
    private readonly List<WorldPickMode.BoxSpec> _shown = new();

    public void Show(List<WorldPickMode.BoxSpec> specs, int start)
    {
        var n = Mathf.Clamp(specs.Count - start, 0, PerMesh);
        var same = n == _shown.Count;
        // Comparison stops at the first spec that differs.
        for (var i = 0; same && i < n; i++) same = specs[start + i].Equals(_shown[i]);
        if (same) return;
        _shown.Clear();
        for (var i = 0; i < n; i++) _shown.Add(specs[start + i]);
        // Marks the graphic so the canvas calls UpdateGeometry on its next rebuild.
        SetVerticesDirty();
    }

    /// <summary>
    /// Corner colour for hovered boxes that are not Teal.
    /// </summary>
    private static readonly Color Bone = new Color(.867f, .847f, .816f, 1f);

    private readonly List<Vector3> _verts = new();
    private readonly List<Color32> _colors = new();
    /// <summary>
    /// Static and shared by every PickBoxes: the index pattern and zero UVs are the same for any
    /// mesh, so each list only grows and each mesh uses a prefix of it.
    /// </summary>
    private static readonly List<int> Indices = new();
    private static readonly List<Vector2> Uvs = new();
    private Mesh _mesh;

    /// <summary>
    /// Builds a private Mesh directly instead of going through a vertex helper.
    /// </summary>
    protected override void UpdateGeometry()
    {
        if (_mesh == null)
        {
            _mesh = new Mesh { name = "PickBoxes", hideFlags = HideFlags.HideAndDontSave };
            _mesh.MarkDynamic();
        }

        _verts.Clear();
        _colors.Clear();

        var r = rectTransform.rect;
        // Guards the divisions below; with a zero screen size the mesh is left empty.
        if (Screen.width > 0 && Screen.height > 0)
        {
            var sx = r.width / Screen.width;
            var sy = r.height / Screen.height;
            var s = GUIHelper.Scale * sx;
            foreach (var b in _shown)
            {
                // Gui is in screen pixels with y pointing down, so y is flipped against yMax; with
                // screen 1920 by 1080, rect width 960, xMin -480, yMax 270, Gui (100,50,40,20)
                // maps to x -430, y 235, size 20 by 10.
                var box = new Rect(r.xMin + b.Gui.x * sx,
                                   r.yMax - (b.Gui.y + b.Gui.height) * sy,
                                   b.Gui.width * sx, b.Gui.height * sy);
                // A hovered box gets a faint fill, a dark outline, a thick frame in its colour and
                // larger corner marks; others get a faint thin frame and corner marks with a drop
                // shadow.
                if (b.Hovered)
                {
                    var o = 2f * s; var l = Mathf.Max(1f, s);
                    Quad(box, new Color(b.Color.r, b.Color.g, b.Color.b, .1f));
                    Frame(Grow(box, o), l, new Color(0, 0, 0, .55f));
                    Frame(box, o, b.Color);
                    Corners(box, 3f * s, 5f * s, 12f * s, s * 3f, b.Teal ? GUIHelper.ColConfirmText : Bone, false, s);
                }
                else
                {
                    Frame(box, Mathf.Max(1f, s), new Color(b.Color.r, b.Color.g, b.Color.b, .28f));
                    Corners(box, 2f * s, 4f * s, 10f * s, s * 3f,
                            b.Teal ? GUIHelper.ColConfirmText : b.Color, true, s);
                }
            }
        }

        // Holds the vertex count, four per quad, which sets how many indices and UVs are needed.
        var wantQuads = _verts.Count;
        for (var q = Indices.Count / 6; q < wantQuads / 4; q++)
        {
            var b = q * 4;
            // Two triangles per quad, matching the vertex order Quad writes.
            Indices.Add(b); Indices.Add(b + 1); Indices.Add(b + 2);
            Indices.Add(b + 2); Indices.Add(b + 3); Indices.Add(b);
        }
        while (Uvs.Count < wantQuads) Uvs.Add(Vector2.zero);

        _mesh.Clear();
        _mesh.SetVertices(_verts);
        _mesh.SetColors(_colors);
        _mesh.SetUVs(0, Uvs, 0, wantQuads);  // Canvas batching requires all vertex streams match
        // Only the first wantQuads/4*6 indices of the shared list are used, and bounds are
        // recalculated.
        _mesh.SetTriangles(Indices, 0, wantQuads / 4 * 6, 0, true);
        canvasRenderer.SetMesh(_mesh);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // The mesh belongs to no GameObject, so it is destroyed here along with this graphic.
        if (_mesh != null) Destroy(_mesh);
    }

    private static Rect Grow(Rect r, float d)
        => new Rect(r.xMin - d, r.yMin - d, r.width + 2 * d, r.height + 2 * d);

    /// <summary>
    /// Draws four strips of thickness t just outside r; top and bottom span the corners, the sides
    /// only r's height, so strips never overlap.
    /// </summary>
    private void Frame(Rect r, float t, Color c)
    {
        Quad(new Rect(r.xMin - t, r.yMax, r.width + 2 * t, t), c);
        Quad(new Rect(r.xMin - t, r.yMin - t, r.width + 2 * t, t), c);
        Quad(new Rect(r.xMin - t, r.yMin, t, r.height), c);
        Quad(new Rect(r.xMax, r.yMin, t, r.height), c);
    }

    private void Corners(Rect r, float t, float min, float max, float @out, Color c, bool shadow, float s)
    {
        var ax = Mathf.Clamp(r.width * .25f, min, max);
        var ay = Mathf.Clamp(r.height * .25f, min, max);
        var x0 = r.xMin - @out; var x1 = r.xMax + @out;
        var y0 = r.yMin - @out; var y1 = r.yMax + @out;
        if (shadow)
        {
            var d = Mathf.Max(1f, s);
            L(x0, x1, y0 - d, y1 - d, ax, ay, t, new Color(0, 0, 0, .5f));
        }
        L(x0, x1, y0, y1, ax, ay, t, c);
    }

    /// <summary>
    /// Eight quads, two per corner, forming L shapes of thickness t, arms ax wide and ay tall.
    /// </summary>
    private void L(float x0, float x1, float y0, float y1, float ax, float ay, float t, Color c)
    {
        Quad(new Rect(x0, y1 - t, ax, t), c);
        Quad(new Rect(x0, y1 - ay, t, ay), c);
        Quad(new Rect(x1 - ax, y1 - t, ax, t), c);
        Quad(new Rect(x1 - t, y1 - ay, t, ay), c);
        Quad(new Rect(x0, y0, ax, t), c);
        Quad(new Rect(x0, y0, t, ay), c);
        Quad(new Rect(x1 - ax, y0, ax, t), c);
        Quad(new Rect(x1 - t, y0, t, ay), c);
    }

    /// <summary>
    /// Adds one quad as four local-space vertices of one colour, in the order the shared index
    /// pattern expects.
    /// </summary>
    private void Quad(Rect r, Color c)
    {
        var o = (Color32)c;
        _verts.Add(new Vector3(r.xMin, r.yMin));
        _verts.Add(new Vector3(r.xMin, r.yMax));
        _verts.Add(new Vector3(r.xMax, r.yMax));
        _verts.Add(new Vector3(r.xMax, r.yMin));
        _colors.Add(o); _colors.Add(o); _colors.Add(o); _colors.Add(o);
    }
}
