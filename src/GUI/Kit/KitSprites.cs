/*
 * Builds white-on-transparent textures pixel by pixel on the CPU, wraps each in a sprite through
 * Make and caches it under a key built from the shape parameters, so a repeated request returns
 * the same sprite. Shadows and the open frame come from RoundedRectSdf, the gradient from Sample,
 * and the glow from plain radial distance. The stretchable sprites get 9-slice borders that leave
 * only a few centre texels to stretch. Colour comes from the tint of the Image that shows the
 * sprite.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Stitchwork.GUI.Kit;

/// <summary>
/// Sprites drawn in code: shadows, glows, gradients, dashes and open frames, built from a
/// rounded-rect signed distance and cached by shape so every panel shares one texture.
/// </summary>
internal static class KitSprites
{
    /// <summary>
    /// Never evicted; holds one entry per distinct key.
    /// </summary>
    private static readonly Dictionary<string, Sprite> _cache = new();

    /// <summary>Drop shadow: exponential falloff of the rounded-rect distance, white so a tinted Image colours it; 9-sliced so the frame can stretch without stretching the blur.</summary>
    public static Sprite SoftShadow(int radius, int blur)
    {
        radius = Mathf.Max(0, radius);
        blur = Mathf.Max(1, blur);
        // The key is built after clamping, so blur 0 and blur 1 share one sprite.
        string key = $"shadow:{radius}:{blur}";
        if (_cache.TryGetValue(key, out var cached)) return cached;

        int inner = radius * 2 + 4;              // keeps the sampling window comfortably off the corners
        // Example: radius 4 and blur 8 give inner 12, size 28, centre 13.5 and half-width 6;
        // offsets x - c then run symmetrically from -13.5 to 13.5.
        int size = inner + blur * 2;
        float c = (size - 1) * 0.5f;
        float hw = inner * 0.5f;
        var px = new Color[size * size];

        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float d = RoundedRectSdf(x - c, y - c, hw, hw, radius);
                // Outside the shape the alpha decays over `blur`; inside it reads 1.
                float t = Mathf.Clamp01(d / blur);
                // The curve reads 1 at the shape's edge (t 0) and exactly 0 at t 1; halfway out,
                // at t 0.5, it is about 0.47 x 0.5, roughly 0.24.
                float a = d <= 0f ? 1f : Mathf.Exp(-3f * t * t) * (1f - t);
                px[y * size + x] = new Color(1f, 1f, 1f, a);
            }

        // The border covers the corner radius plus the whole blur, so the stretched middle texels
        // lie on the straight edges, where the falloff does not change along the edge; in the
        // example it is 13 per side, leaving 2 texels.
        int border = radius + blur + 1;
        var s = Make(px, size, size, new Vector4(border, border, border, border), TextureWrapMode.Clamp, FilterMode.Bilinear);
        _cache[key] = s;
        return s;
    }

    /// <summary>Inner shadow (CSS inset): the edge of a rounded rect masked by the shape shrunk by <c>spread</c> and displaced by <c>offsetY</c>, fading over <c>blur</c>; 9-sliced like <see cref="SoftShadow"/>. Cached by shape like the rest.</summary>
    public static Sprite InnerShadow(int radius, int offsetY, int blur, int spread = 0)
    {
        radius = Mathf.Max(0, radius);
        blur = Mathf.Max(1, blur);
        string key = $"inset:{radius}:{offsetY}:{blur}:{spread}";
        if (_cache.TryGetValue(key, out var cached)) return cached;

        // Example: radius 6, offsetY 2, blur 4 and spread 0 give size 14 and a 30 x 30 texture
        // with half-width 15; because the half-width exceeds radius, offset, blur and spread
        // together, the 2 stretched centre texels sit deep inside the shifted shape, where the
        // shadow has faded to 0.
        int size = radius + Mathf.Abs(offsetY) + blur + Mathf.Abs(spread) + 2;
        int inner = size * 2 + 2;
        float c = (inner - 1) * 0.5f;
        float hw = inner * 0.5f;
        var px = new Color[inner * inner];

        for (int y = 0; y < inner; y++)
            for (int x = 0; x < inner; x++)
            {
                float p = x - c;
                float q = y - c;
                // mask is 1 inside the full rounded rect and has a one-pixel anti-aliased rim.
                float mask = Mathf.Clamp01(0.5f - RoundedRectSdf(p, q, hw, hw, radius));
                // Adding offsetY to q centres the cut-out shape at q = -offsetY; texture row 0 is
                // the bottom, so a positive offset moves the shape down and thickens the shadow
                // along the top edge, while a negative spread grows the shape.
                float inside = RoundedRectSdf(p, q + offsetY, hw - spread, hw - spread, radius);
                // fade is 0 where the point lies more than half a blur inside the cut-out shape
                // and rises to 1 half a blur outside it; alpha is the part of that band that stays
                // inside the mask.
                float fade = Mathf.Clamp01(0.5f + inside / blur);
                px[y * inner + x] = new Color(1f, 1f, 1f, mask * fade);
            }

        var s = Make(px, inner, inner, new Vector4(size, size, size, size), TextureWrapMode.Clamp, FilterMode.Bilinear);
        _cache[key] = s;
        return s;
    }

    /// <summary>Radial glow: white intensity falling off to the rim, tinted by its Image.</summary>
    public static Sprite Glow(int size)
    {
        size = Mathf.Max(4, size | 1);           // odd, so the centre is a texel
        string key = $"glow:{size}";
        if (_cache.TryGetValue(key, out var cached)) return cached;

        float c = (size - 1) * 0.5f;
        var px = new Color[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // d is the distance from the centre as a fraction of the radius c, clamped so the
                // corners beyond the inscribed circle end fully transparent. Example: size 65
                // gives c 32, and a texel 16 away has d 0.5 and alpha 0.25.
                float d = Mathf.Clamp01(Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c);
                float a = (1f - d) * (1f - d);   // quadratic falloff towards the rim
                px[y * size + x] = new Color(1f, 1f, 1f, a);
            }
        // Example: size 65 gives a margin of 31 per side, so a sliced Image stretches only the
        // middle 3 texels.
        int margin = Mathf.Max(1, (size - 2) / 2);
        var s = Make(px, size, size, new Vector4(margin, margin, margin, margin), TextureWrapMode.Clamp, FilterMode.Bilinear);
        _cache[key] = s;
        return s;
    }

    /// <summary>1D gradient strip. Stops are (position 0..1, colour), linearly interpolated.</summary>
    public static Sprite Gradient(string id, (float, Color)[] stops, bool vertical = true, int length = 256)
    {
        // The key holds the caller's id but not the stops, so one id returns the sprite built from
        // the stops of its first request; length enters the key before it is clamped.
        string key = $"grad:{id}:{(vertical ? 'v' : 'h')}:{length}";
        if (_cache.TryGetValue(key, out var cached)) return cached;

        length = Mathf.Max(2, length);
        var px = new Color[length];
        for (int i = 0; i < length; i++)
        {
            // Example: length 256 puts texel 0 at t 0 and texel 255 at t 1; vertical strips sample
            // at 1 - t because texture row 0 is the bottom.
            float t = i / (float)(length - 1);
            px[i] = Sample(stops, vertical ? 1f - t : t);    // vertical gradients start at the top
        }
        // No border is set, so a gradient stretches as a whole.
        Sprite s = vertical
            ? Make(px, 1, length, default, TextureWrapMode.Clamp, FilterMode.Bilinear)
            : Make(px, length, 1, default, TextureWrapMode.Clamp, FilterMode.Bilinear);
        _cache[key] = s;
        return s;
    }

    /// <summary>Dash on / gap off pattern for a tiled Image: one sprite per (dash, gap, thickness, direction). Point-filtered so it stays pixel-hard; repeat-wrapped.</summary>
    public static Sprite DashTile(int dash, int gap, int thickness, bool vertical = false)
    {
        dash = Mathf.Max(1, dash);
        gap = Mathf.Max(0, gap);
        thickness = Mathf.Max(1, thickness);
        string key = $"dash:{dash}:{gap}:{thickness}:{(vertical ? 'v' : 'h')}";
        if (_cache.TryGetValue(key, out var cached)) return cached;

        // Example: dash 4, gap 2 and thickness 1, horizontal, give a 6 x 1 tile with texels 0 to 3
        // opaque and 4 to 5 clear; gap 0 yields a solid tile.
        int period = dash + gap;
        int w = vertical ? thickness : period;
        int h = vertical ? period : thickness;
        var px = new Color[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int along = vertical ? y : x;
                px[y * w + x] = new Color(1f, 1f, 1f, along < dash ? 1f : 0f);
            }

        var s = Make(px, w, h, default, TextureWrapMode.Repeat, FilterMode.Point);
        _cache[key] = s;
        return s;
    }

    // ---- a frame with one side gone ----

    /// <summary>A rounded rim with the bottom or the top cut open; the open side's cut runs through the exact centre of the texture.</summary>
    public static Sprite OpenSide(int radius, int thickness, bool openBottom)
    {
        radius = Mathf.Max(1, radius);
        thickness = Mathf.Max(0, thickness);
        string key = $"open:{radius}:{thickness}:{(openBottom ? 'b' : 't')}";
        if (_cache.TryGetValue(key, out var cached)) return cached;

        // Example: radius 8, thickness 2 and an open bottom give size 9, a 20 x 20 texture, centre
        // 9.5, half-width 10 and a 9-texel border on each side, leaving 2 middle texels to
        // stretch.
        int size = Mathf.Max(radius, thickness) + 1;
        int inner = size * 2 + 2;            // keeps the sampling window comfortably off every corner
        float c = (inner - 1) * 0.5f;
        float hw = inner * 0.5f;
        var px = new Color[inner * inner];

        for (int y = 0; y < inner; y++)
            for (int x = 0; x < inner; x++)
            {
                float q = y - c;
                // The open side's half is projected onto the middle line, so the ring loses that edge
                // and nothing of the other three sides.
                if (openBottom ? q < 0f : q > 0f) q = 0f;

                // 0.5 - sdf gives a one-pixel anti-aliased edge.
                float outer = Mathf.Clamp01(0.5f - RoundedRectSdf(x - c, q, hw, hw, radius));
                // With thickness 0 nothing is subtracted, so the sprite is a filled shape open on
                // one side rather than a rim.
                float ring = outer;
                if (thickness > 0)
                    ring -= Mathf.Clamp01(0.5f - RoundedRectSdf(x - c, q, hw - thickness, hw - thickness, Mathf.Max(radius - thickness, 0)));
                px[y * inner + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(ring));
            }

        var s = Make(px, inner, inner, new Vector4(size, size, size, size), TextureWrapMode.Clamp, FilterMode.Bilinear);
        _cache[key] = s;
        return s;
    }

    // ---- shared ----

    /// <summary>Signed distance of (x,y) from a rounded rect centred at origin with half-extents hw,hh and corner radius r (inside negative).</summary>
    private static float RoundedRectSdf(float x, float y, float hw, float hh, float r)
    {
        // Example: with half-extents 10 and radius 2, the point (12, 0) gives dx 4 and dy -8, so
        // it lies 4 - 2 = 2 outside the right edge; the centre gives -8 - 2 = -10.
        float dx = Mathf.Abs(x) - (hw - r);
        float dy = Mathf.Abs(y) - (hh - r);
        float ax = Mathf.Max(dx, 0f), ay = Mathf.Max(dy, 0f);
        return Mathf.Sqrt(ax * ax + ay * ay) + Mathf.Min(Mathf.Max(dx, dy), 0f) - r;
    }

    /// <summary>
    /// Expects stops sorted by ascending position; a t before the first stop or after the last
    /// takes that end's colour, and with no stops the result is white, so the Image tint shows
    /// unchanged.
    /// </summary>
    private static Color Sample((float Pos, Color C)[] stops, float t)
    {
        if (stops == null || stops.Length == 0) return Color.white;
        if (t <= stops[0].Pos) return stops[0].C;
        for (int i = 1; i < stops.Length; i++)
            if (t <= stops[i].Pos)
            {
                float span = stops[i].Pos - stops[i - 1].Pos;
                // Example: stops (0, black) and (0.5, white) with t 0.25 give span 0.5 and a lerp
                // factor of 0.5, mid grey; two stops at one position jump straight to the later
                // colour.
                return Color.Lerp(stops[i - 1].C, stops[i].C, span <= 0f ? 1f : (t - stops[i - 1].Pos) / span);
            }
        return stops[stops.Length - 1].C;
    }

    private static Sprite Make(Color[] px, int w, int h, Vector4 border, TextureWrapMode wrap, FilterMode filter)
    {
        // The texture is RGBA32 without mipmaps; it and the sprite are flagged so that unloading
        // unused assets leaves them in place, since the cache hands them out again.
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontUnloadUnusedAsset };
        tex.wrapMode = wrap;
        tex.filterMode = filter;
        tex.SetPixels(px);
        tex.Apply();
        // The pivot sits at the centre at 100 pixels per unit; FullRect keeps the mesh a plain
        // quad over the whole texture, transparent texels included, and border sets the 9-slice
        // insets, which are zero for gradients and dashes.
        var sprite = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, border);
        sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return sprite;
    }
}
