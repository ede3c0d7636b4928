/*
 * Builds a custom UI mesh for a bracket-shaped frame with bars along the top, left and bottom
 * edges and no right edge. Create builds the object and fixes the thickness, dash, gap and glow
 * sizes once. For the sewn style, Drawn sets how much of the stroke shows, and each change dirties
 * the vertices so OnPopulateMesh rebuilds them. OnPopulateMesh snaps the rect to whole units and
 * passes it to Sew or Baste, which emit geometry through the shared Quad, Strip and Corner
 * helpers.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit;

/// <summary>
/// A frame line, either sewn (a solid stroke drawn along the top, left and
/// bottom edges as far as <see cref="Drawn"/> reaches) or basted (evenly
/// spread dashes along the left, top and bottom edges).
/// </summary>
public sealed class KitBracket : MaskableGraphic
{
    /// <summary>
    /// These defaults are overwritten by Create with scaled values that are rounded and at least 1.
    /// </summary>
    float _line = 2f, _dash = 6f, _gap = 4f;
    /// <summary>
    /// Fraction of the sewn path that is shown, from 0 to 1; the basted style ignores it.
    /// </summary>
    float _drawn = 1f;
    bool _sewn;

    public static KitBracket Create(Transform parent, Color color, bool sewn = false, float glow = 0f)
    {
        var go = new GameObject(sewn ? "Sewn" : "Basted", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var bracket = go.AddComponent<KitBracket>();
        bracket._sewn = sewn;
        bracket._line = Mathf.Max(1f, Mathf.Round(FabricUI.S(2f)));
        bracket._dash = Mathf.Max(1f, Mathf.Round(FabricUI.S(6f)));
        bracket._gap = Mathf.Max(1f, Mathf.Round(FabricUI.S(4f)));
        // Glow is forced to zero for basted brackets, so only sewn strokes get the fading edges.
        bracket._glow = sewn ? Mathf.Round(FabricUI.S(glow)) : 0f;
        bracket.color = color;
        // The frame is decoration only, so it does not take raycasts from pointer input.
        bracket.raycastTarget = false;
        return bracket;
    }

    /// <summary>
    /// Width of the band that fades out from half alpha to zero on the outside of a sewn stroke.
    /// </summary>
    float _glow;

    public float Drawn
    {
        get => _drawn;
        set
        {
            value = Mathf.Clamp01(value);
            // Skips the mesh rebuild when the clamped value has not changed.
            if (Mathf.Approximately(value, _drawn)) return;
            _drawn = value;
            SetVerticesDirty();
        }
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        var r = GetPixelAdjustedRect();
        float x0 = Mathf.Round(r.xMin), x1 = Mathf.Round(r.xMax);
        float y0 = Mathf.Round(r.yMin), y1 = Mathf.Round(r.yMax);
        float t = _line;
        // Too small to fit the left bar between the top and bottom bars, so the mesh stays empty
        // after the Clear above.
        if (x1 - x0 < t || y1 - y0 < 2 * t) return;

        if (_sewn) Sew(vh, x0, x1, y0, y1, t);
        else Baste(vh, x0, x1, y0, y1, t);
    }

    // ─── Sewn stroke ───────────────────────────────────────────────────────────

    void Sew(VertexHelper vh, float x0, float x1, float y0, float y1, float t)
    {
        // The left bar only covers the height between the two horizontal bars, so the path length
        // is width, that reduced height, then width again.
        float w = x1 - x0, hh = Mathf.Max(0f, y1 - y0 - 2 * t), c = x1 - x0;
        float len = w + hh + c;
        // For example, with a 100 by 50 rect, t of 2 and Drawn of 0.5, the path is 246 and 123
        // remains. That gives a full top bar of 100, 23 down the left bar and no bottom bar.
        float remaining = _drawn * len;
        float top = Mathf.Min(remaining, w);
        float left = Mathf.Clamp(remaining - w, 0f, hh);
        float bottom = Mathf.Clamp(remaining - w - hh, 0f, c);
        // The top bar starts at the right corner and runs left, then the left
        // bar runs down, then the bottom bar runs right.
        if (top > 0f) Sew4(vh, new Rect(x1 - top, y1 - t, top, t), true);
        if (left > 0f) Sew4(vh, new Rect(x0, y1 - t - left, t, left), false);
        if (bottom > 0f) Sew4(vh, new Rect(x0, y0, bottom, t), true);

        // Glow: fill the ends and corners where the stroke turns.
        if (_glow <= 0f) return;
        Color dim = color;
        dim.a *= 0.5f;
        Color fade = dim;
        fade.a = 0f;
        float ring = _glow;
        // The left-end glow of the top bar only appears once the stroke has turned that corner.
        if (top >= w)
        {
            // The right ends of the bars get no end glow.
            Strip(vh, new Vector2(x0, y1 - t), new Vector2(x0, y1), new Vector2(-ring, 0f), dim, fade);
            Corner(vh, new Vector2(x0, y1), new Vector2(-ring, 0f), new Vector2(0f, ring), dim, fade);
        }
        if (bottom > 0f)
        {
            Strip(vh, new Vector2(x0, y0), new Vector2(x0, y0 + t), new Vector2(-ring, 0f), dim, fade);
            Corner(vh, new Vector2(x0, y0), new Vector2(-ring, 0f), new Vector2(0f, -ring), dim, fade);
        }
    }

    void Sew4(VertexHelper vh, Rect r, bool horizontal)
    {
        Quad(vh, r, color);
        if (_glow <= 0f) return;
        Color dim = color;
        dim.a *= 0.5f;
        Color fade = dim;
        fade.a = 0f;
        float ring = _glow;
        if (horizontal)
        {
            Strip(vh, new Vector2(r.xMin, r.yMax), new Vector2(r.xMax, r.yMax), new Vector2(0f, ring), dim, fade);
            Strip(vh, new Vector2(r.xMin, r.yMin), new Vector2(r.xMax, r.yMin), new Vector2(0f, -ring), dim, fade);
            return;
        }
        Strip(vh, new Vector2(r.xMin, r.yMin), new Vector2(r.xMin, r.yMax), new Vector2(-ring, 0f), dim, fade);
        Strip(vh, new Vector2(r.xMax, r.yMin), new Vector2(r.xMax, r.yMax), new Vector2(ring, 0f), dim, fade);
    }

    /// <summary>
    /// Fills the outer square at a corner, fading from the inner color at the corner point to the
    /// outer color at the other three vertices.
    /// </summary>
    static void Corner(VertexHelper vh, Vector2 at, Vector2 across, Vector2 along, Color inner, Color outer)
    {
        int i = vh.currentVertCount;
        vh.AddVert(at, inner, Vector2.zero);
        vh.AddVert(at + across, outer, Vector2.zero);
        vh.AddVert(at + across + along, outer, Vector2.zero);
        vh.AddVert(at + along, outer, Vector2.zero);
        vh.AddTriangle(i, i + 1, i + 2);
        vh.AddTriangle(i + 2, i + 3, i);
    }

    /// <summary>
    /// Draws a gradient band from the edge a to b, pushed out by outward, with alpha fading from
    /// inner to outer.
    /// </summary>
    static void Strip(VertexHelper vh, Vector2 a, Vector2 b, Vector2 outward, Color inner, Color outer)
    {
        int i = vh.currentVertCount;
        vh.AddVert(a, inner, Vector2.zero);
        vh.AddVert(b, inner, Vector2.zero);
        vh.AddVert(b + outward, outer, Vector2.zero);
        vh.AddVert(a + outward, outer, Vector2.zero);
        vh.AddTriangle(i, i + 1, i + 2);
        vh.AddTriangle(i + 2, i + 3, i);
    }

    static void Quad(VertexHelper vh, Rect q, Color c)
    {
        int i = vh.currentVertCount;
        // The UVs are zero for every vertex, so only vertex colors shape the look.
        vh.AddVert(new Vector3(q.xMin, q.yMin), c, Vector2.zero);
        vh.AddVert(new Vector3(q.xMin, q.yMax), c, Vector2.zero);
        vh.AddVert(new Vector3(q.xMax, q.yMax), c, Vector2.zero);
        vh.AddVert(new Vector3(q.xMax, q.yMin), c, Vector2.zero);
        vh.AddTriangle(i, i + 1, i + 2);
        vh.AddTriangle(i + 2, i + 3, i);
    }

    // ─── Basted stroke — evenly spread dashes ──────────────────────────────────

    void Baste(VertexHelper vh, float x0, float x1, float y0, float y1, float t)
    {
        Run(vh, y0, y1, along => new Rect(x0, along.x, t, along.y - along.x));    // left thread
        // The top and bottom runs start after the left bar's thickness so they do not overlap it.
        Run(vh, x0 + t, x1, along => new Rect(along.x, y1 - t, along.y - along.x, t));   // top
        Run(vh, x0 + t, x1, along => new Rect(along.x, y0, along.y - along.x, t));       // bottom
    }

    void Run(VertexHelper vh, float start, float end, Func<Vector2, Rect> quad)
    {
        float span = end - start;
        if (span <= 0) return;
        float pitch = _dash + _gap;
        // Whole dashes only, spread so the run ends flush.
        int n = Mathf.Max(1, Mathf.FloorToInt((span + _gap) / pitch + 0.25f));
        // A span of 8 gives a count of 1, so one dash fills the whole run.
        if (n == 1) { Quad(vh, quad(new Vector2(start, end)), color); return; }   // one dash over the whole run

        float dash = Mathf.Min(_dash, span / n);
        // This spreads the dash starts so the last dash ends at end. With a span of 100 and 10
        // dashes, starts fall every 94/9 ≈ 10.44 units.
        float pitch2 = (span - dash) / (n - 1);
        for (int i = 0; i < n; i++)
        {
            // Dash starts are snapped to whole units, and the end is clamped so rounding cannot
            // push a dash past the run.
            float s = Mathf.Round(start + i * pitch2);
            Quad(vh, quad(new Vector2(s, Mathf.Min(end, s + dash))), color);
        }
    }
}
