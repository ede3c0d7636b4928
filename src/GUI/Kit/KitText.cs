/*
 * Three helpers for uGUI Text. KitTextHeight feeds the wrapped preferred height into layout as a
 * minimum height. KitText.Fit shortens one-line text with an ellipsis by measuring candidate
 * strings on the Text itself. KitLetterSpacing rewrites the generated glyph mesh to add spacing
 * line by line, keeping each line's alignment.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit;

/// <summary>
/// A <see cref="Text"/> layout element that reports the wrapped text's preferred height as its
/// minimum height while vertical overflow is allowed, so a layout group leaves room for every line.
/// </summary>
[RequireComponent(typeof(Text))]
internal sealed class KitTextHeight : MonoBehaviour, ILayoutElement
{
    private Text _text;

    /// <summary>
    /// Text's own layout element has priority 0, so at priority 2 this value wins; returning -1, as
    /// every other property here does, defers to the Text's own values. preferredHeight wraps at
    /// the rect's current width.
    /// </summary>
    public float minHeight
    {
        get
        {
            if (_text == null) _text = GetComponent<Text>();
            return _text.verticalOverflow == VerticalWrapMode.Overflow ? _text.preferredHeight : -1f;
        }
    }

    public int layoutPriority => 2;
    public float minWidth => -1f;
    public float preferredWidth => -1f;
    public float flexibleWidth => -1f;
    public float preferredHeight => -1f;
    public float flexibleHeight => -1f;

    public void CalculateLayoutInputHorizontal() { }
    public void CalculateLayoutInputVertical() { }
}

/// <summary>One-line text that ends in "…" rather than running past its box. Measures with the text's own <c>preferredWidth</c>.</summary>
internal static class KitText
{
    /// <summary>Sets the longest prefix whose ellipsis form fits <paramref name="maxWidth"/>, found by binary search; the whole string when it fits.</summary>
    public static void Fit(Text text, string s, float maxWidth)
    {
        text.text = s;
        // Strings of 0 or 1 character are left whole even when they are too wide.
        if (s.Length < 2 || text.preferredWidth <= maxWidth) return;

        // Searches prefix lengths 1 to Length - 1, assuming a longer prefix is never narrower;
        // best stays 1 when nothing fits, so the first character and the ellipsis show regardless.
        int lo = 1, hi = s.Length - 1, best = 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            // Trailing spaces are dropped before the ellipsis. Example: for "Hello world", where
            // "Hello…" fits but "Hello w…" does not, mids 5, 8, 6 and 7 leave best 6, and "Hello "
            // trims to "Hello…".
            text.text = s.Substring(0, mid).TrimEnd() + "…";
            if (text.preferredWidth <= maxWidth) { best = mid; lo = mid + 1; }
            else hi = mid - 1;
        }
        text.text = s.Substring(0, best).TrimEnd() + "…";
    }
}

/// <summary>
/// Letter spacing for UGUI text: shifts each glyph quad along x by <c>Em x fontSize</c> per glyph.
/// Lines are detected by a quad's left edge jumping back, and each line is offset according to the
/// text's horizontal alignment.
/// </summary>
[RequireComponent(typeof(Text))]
internal class KitLetterSpacing : BaseMeshEffect
{
    public float Em;

    /// <summary>
    /// One buffer shared by every instance; each ModifyMesh call fills it and finishes with it
    /// within the call.
    /// </summary>
    private static readonly System.Collections.Generic.List<UIVertex> _verts = new();

    public static KitLetterSpacing Set(Text text, float em)
    {
        var effect = text.GetComponent<KitLetterSpacing>();
        if (effect == null) effect = text.gameObject.AddComponent<KitLetterSpacing>();
        effect.Em = em;
        // Marks the mesh for rebuild so ModifyMesh runs with the new spacing.
        text.SetVerticesDirty();
        return effect;
    }

    public override void ModifyMesh(VertexHelper vh)
    {
        if (!IsActive() || Em == 0f || vh.currentVertCount == 0) return;

        var text = GetComponent<Text>();
        // Example: Em 0.1 at font size 20 adds 2 units per glyph.
        float shift = Em * text.fontSize;
        var align = AlignFactor(text.alignment);

        _verts.Clear();
        // The stream is a triangle list of six vertices per glyph quad, which QuadLeft and Shift
        // index as q * 6.
        vh.GetUIVertexStream(_verts);

        int quads = _verts.Count / 6;
        int lineStart = 0;
        float prevLeft = float.MinValue;
        float leeway = text.fontSize * 0.5f;
        for (int q = 0; q < quads; q++)
        {
            float left = QuadLeft(q);
            // A quad whose left edge falls more than half the font size left of the previous one
            // starts a new line, and the earlier quads are shifted as one line; at size 20, a
            // glyph at x -100 after one at x 80 opens a line.
            if (q > lineStart && left < prevLeft - leeway)
            {
                Shift(lineStart, q, shift, align);
                lineStart = q;
            }
            prevLeft = left;
        }
        Shift(lineStart, quads, shift, align);

        // The modified stream replaces the whole mesh.
        vh.Clear();
        vh.AddUIVertexTriangleStream(_verts);
    }

    private static float QuadLeft(int q)
    {
        float x = float.MaxValue;
        for (int i = q * 6; i < q * 6 + 6; i++) x = Mathf.Min(x, _verts[i].position.x);
        return x;
    }

    private static void Shift(int from, int to, float step, float align)
    {
        // Glyph k of an n-glyph line moves by start + k x step, where start pulls the line back by
        // align times the added width. Example: step 2 and 5 glyphs give shifts of 0 to 8 when
        // left aligned, -4 to 4 when centred and -8 to 0 when right aligned.
        float start = -(to - from - 1) * step * align;
        for (int q = from; q < to; q++)
        {
            float dx = start + (q - from) * step;
            for (int i = q * 6; i < q * 6 + 6; i++)
            {
                var v = _verts[i];
                v.position.x += dx;
                _verts[i] = v;
            }
        }
    }

    /// <summary>
    /// Left alignments and any other anchor map to 0, which keeps a line's first glyph in place.
    /// </summary>
    private static float AlignFactor(TextAnchor a) => a switch
    {
        TextAnchor.UpperCenter or TextAnchor.MiddleCenter or TextAnchor.LowerCenter => 0.5f,
        TextAnchor.UpperRight or TextAnchor.MiddleRight or TextAnchor.LowerRight => 1f,
        _ => 0f,
    };
}
