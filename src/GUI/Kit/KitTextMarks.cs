/*
 * Draws coloured rectangles behind string-index ranges of a Text, and can also outline rich-text
 * tag ranges. Attach lays the graphic over an existing Text, and Create builds a wrapping
 * plain-text line that holds its own Text. SetMarks or Set store the ranges and dirty the
 * vertices. OnPopulateMesh then lays the target's string out again, turns each range into one
 * rectangle per line it crosses, and emits quads.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit;

/// <summary>
/// Coloured backing spans drawn behind a Text's glyphs. Overlays ranges of the *resolved string* the target's TextGenerator reports — so marks live in string indices.
/// </summary>
public sealed class KitTextMarks : MaskableGraphic
{
    /// <summary>
    /// Default mark fill, translucent so the glyphs stay readable above it.
    /// </summary>
    private static readonly Color Wash = new(1f, 0.749f, 0.2f, 0.22f);

    public Text Target { get; private set; }
    public Color MarkColor = Wash;
    public float MarkPadX;

    /// <summary>
    /// Also outline rich-text tag ranges; a tag that overlaps a mark is outlined in the warning colour.
    /// </summary>
    public bool OutlineTags = true;

    private readonly List<Vector2Int> _marks = new();
    private readonly List<Vector2Int> _tags = new();
    /// <summary>
    /// Created on first draw and reused for every later mesh rebuild.
    /// </summary>
    private TextGenerator _gen;
    /// <summary>
    /// Static, so the character-count warning is logged once across all instances.
    /// </summary>
    private static bool _warned;

    public static KitTextMarks Attach(Text target, Color color, float padX)
    {
        var go = new GameObject("Marks", typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(target.transform.parent, false);
        // Taking the target's sibling index moves the target one place later, so the marks draw
        // before it and sit beneath its glyphs.
        rt.SetSiblingIndex(target.transform.GetSiblingIndex());

        // Copying the anchors, pivot and offsets gives the marks the same rect as the target under
        // their shared parent.
        var src = target.rectTransform;
        rt.anchorMin = src.anchorMin;
        rt.anchorMax = src.anchorMax;
        rt.pivot = src.pivot;
        rt.offsetMin = src.offsetMin;
        rt.offsetMax = src.offsetMax;

        var m = go.AddComponent<KitTextMarks>();
        m.raycastTarget = false;
        m.Target = target;
        m.MarkColor = color;
        m.MarkPadX = padX;
        // Attached marks start without tag outlines, unlike the field's default.
        m.OutlineTags = false;
        return m;
    }

    /// <summary>
    /// Marks as resolved-string index ranges, padded outward by MarkPadX.
    /// </summary>
    public void SetMarks(List<Vector2Int> marks)
    {
        // The ranges are copied, so later edits to the caller's list have no effect. Null clears
        // the marks, and tags from the last Set are kept.
        _marks.Clear();
        if (marks != null) _marks.AddRange(marks);
        SetVerticesDirty();
    }

    /// <summary>
    /// A wrapping, plain-text line with its own marks layer, laid out in a vertical group.
    /// </summary>
    /// <param name="parent">Layout parent.</param>
    /// <param name="name">Hierarchy handle.</param>
    /// <param name="size">Font size.</param>
    /// <param name="color">Text colour.</param>
    public static KitTextMarks Create(Transform parent, string name, int size, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);

        // The target is stretched to the full width but keeps its preferred height.
        var cs = go.AddComponent<VerticalLayoutGroup>();
        cs.childControlWidth = cs.childControlHeight = true;
        cs.childForceExpandWidth = true;
        cs.childForceExpandHeight = false;

        var km = go.AddComponent<KitTextMarks>();
        km.raycastTarget = false;

        var text = FabricUI.CreateText(go.transform, "Text", "", size, color, TextAnchor.MiddleLeft).GetComponent<Text>();
        text.alignment = TextAnchor.UpperLeft;
        text.horizontalOverflow = HorizontalWrapMode.Wrap;

        text.gameObject.AddComponent<KitTextHeight>();
        text.supportRichText = false;

        km.Target = text;
        return km;
    }

    public void Set(string text, List<Vector2Int> marks = null)
    {
        // Null becomes empty, which OnPopulateMesh treats as nothing to draw.
        Target.text = text ?? "";

        _marks.Clear();
        if (marks != null) _marks.AddRange(marks);

        _tags.Clear();
        // With outlining off the scan runs over an empty string, so no tags are recorded.
        var raw = OutlineTags ? Target.text : "";
        for (int i = 0; i < raw.Length; i++)
            if (raw[i] == '<')
            {
                int end = raw.IndexOf('>', i);
                // A tag is a '<' whose next '>' lies at most 40 characters on. Its range ends past
                // the '>', so in "a<b>c" the tag spans 1..4, and scanning resumes after it.
                if (end >= 0 && end - i <= 40) { _tags.Add(new Vector2Int(i, end + 1)); i = end; }
            }
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        if (Target == null || string.IsNullOrEmpty(Target.text) || (_marks.Count == 0 && _tags.Count == 0)) return;

        var trt = Target.rectTransform;
        var width = trt.rect.width;
        if (width <= 1f) return;               // unsized

        _gen ??= new TextGenerator();
        // The target's own generation settings at its current rect size make the line breaks match
        // what the Text shows.
        _gen.Populate(Target.text, Target.GetGenerationSettings(trt.rect.size));
        // Fewer generated characters than string indices would misplace the ranges, so all drawing
        // is skipped.
        if (_gen.characterCount < Target.text.Length)
        {
            if (!_warned) { _warned = true; Plugin.Logger.LogWarning($"[KitTextMarks] {_gen.characterCount} characters for {Target.text.Length}; marks skipped."); }
            return;
        }

        var chars = _gen.characters;
        var lines = _gen.lines;
        float ppu = Target.pixelsPerUnit;
        // Generator positions are divided by pixelsPerUnit and shifted by this origin, the
        // target's position in this graphic's local space.
        var origin = (Vector2)transform.InverseTransformPoint(trt.position);

        foreach (var sp in _marks)
            Spans(vh, chars, lines, ppu, origin, sp, MarkColor, FabricUI.S(MarkPadX), 0f, false);

        float ol = FabricUI.S(2f);
        foreach (var sp in _tags)
        {
            bool flagged = false;
            foreach (var m in _marks)
                if (m.x < sp.y && sp.x < m.y) { flagged = true; break; }
            Spans(vh, chars, lines, ppu, origin, sp, flagged ? GUIHelper.ColWarn : GUIHelper.ColBorderHi, ol, ol, true);
        }
    }

    /// <summary>
    /// Cuts range r at line breaks and draws one filled or outlined rectangle per line segment.
    /// </summary>
    private static void Spans(VertexHelper vh, IList<UICharInfo> chars, IList<UILineInfo> lines,
        float ppu, Vector2 o, Vector2Int r, Color c, float padX, float padY, bool outline)
    {
        // The end is clamped to one below the character count, so a range running past the text is
        // cut there.
        int end = Mathf.Min(r.y, chars.Count - 1);
        int li = Mathf.Max(0, r.x);
        while (li < end)
        {
            int l = LineOf(lines, li);
            // A line ends where the next one starts, and the last line runs to the clamp.
            int lineEnd = l + 1 < lines.Count ? lines[l + 1].startCharIdx : chars.Count - 1;
            int stop = Mathf.Min(end, lineEnd);

            float x0 = chars[li].cursorPos.x;       // cursorPos is the glyph's left edge
            float x1 = x0;
            // x1 takes the furthest right edge among this line's glyphs, not just the last one's.
            for (int i = li; i < stop; i++) x1 = Mathf.Max(x1, chars[i].cursorPos.x + chars[i].charWidth);

            float top = lines[l].topY, bot = top - lines[l].height;
            var rc = new Rect(x0 / ppu + o.x - padX, bot / ppu + o.y - padY,
                              (x1 - x0) / ppu + 2 * padX, (top - bot) / ppu + 2 * padY);

            // Rectangles half a unit wide or narrower are not drawn.
            if (rc.width > 0.5f)
            {
                if (!outline) Quad(vh, rc, c);
                else
                {
                    // An outline is four edge quads of thickness t, drawn inside the padded
                    // rectangle.
                    float t = Mathf.Max(1f, FabricUI.S(1f));               // 1px, unpadded
                    Quad(vh, new Rect(rc.xMin, rc.yMax - t, rc.width, t), c);
                    Quad(vh, new Rect(rc.xMin, rc.yMin, rc.width, t), c);
                    Quad(vh, new Rect(rc.xMin, rc.yMin, t, rc.height), c);
                    Quad(vh, new Rect(rc.xMax - t, rc.yMin, t, rc.height), c);
                }
            }
            li = Mathf.Max(stop, li + 1);                               // always advance at least one character
        }
    }

    private static int LineOf(IList<UILineInfo> lines, int charIdx)
    {
        int best = 0;
        for (int i = 0; i < lines.Count; i++) if (lines[i].startCharIdx <= charIdx) best = i;
        return best;
    }

    private static void Quad(VertexHelper vh, Rect r, Color c)
    {
        // Indices start at the current vertex count, so the two triangles use only this quad's
        // corners: bottom-left, top-left, top-right, bottom-right.
        int v = vh.currentVertCount;
        vh.AddVert(new Vector3(r.xMin, r.yMin), c, Vector2.zero);
        vh.AddVert(new Vector3(r.xMin, r.yMax), c, Vector2.zero);
        vh.AddVert(new Vector3(r.xMax, r.yMax), c, Vector2.zero);
        vh.AddVert(new Vector3(r.xMax, r.yMin), c, Vector2.zero);
        vh.AddTriangle(v, v + 1, v + 2);
        vh.AddTriangle(v + 2, v + 3, v);
    }
}
