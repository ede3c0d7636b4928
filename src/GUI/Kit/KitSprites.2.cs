/*
 * Builds white sprites in code whose alpha alone carries the shape: soft drop shadows, inset
 * shadows, radial glows, one-pixel gradients, repeating dash tiles and frames with one side left
 * open. Each public builder clamps its inputs and looks up a key made from them in a shared cache.
 * On a miss it fills a Color array pixel by pixel, using RoundedRectSdf for the shaped sprites and
 * Sample for gradients, then hands it to Make. Make uploads the texture and wraps it in a sprite
 * with nine-slice borders. The shown code only ever adds to the cache, so each distinct parameter
 * set builds its texture once.
 */
using UnityEngine;

namespace Stitchwork.GUI.Kit
{
    public static class KitSprites
    {
        /// <summary>
        /// Shared by every builder; each key starts with its kind ("shadow:", "inset:", ...) so
        /// entries from different builders can't collide.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, Sprite> _cache = new System.Collections.Generic.Dictionary<string, Sprite>();

        public static Sprite SoftShadow(int radius, int blur)
        {
            radius = Mathf.Max(0, radius);
            blur = Mathf.Max(1, blur);
            // The key is built after clamping, so radius -3 and radius 0 share one entry.
            string key = "shadow:" + radius + ":" + blur;
            Sprite cached;
            if (_cache.TryGetValue(key, out cached))
                return cached;

            // span is the solid rectangle: two corner radii plus a 4px straight run; size adds
            // blur on each side, e.g. radius 6, blur 8 gives span 16, size 32, half 15.5, halfSpan
            // 8.
            int span = radius * 2 + 4;
            int size = span + blur * 2;
            float half = (size - 1) * 0.5f;
            float halfSpan = span * 0.5f;
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float d = RoundedRectSdf(x - half, y - half, halfSpan, halfSpan, radius);
                    float t = Mathf.Clamp01(d / blur);
                    // Pixels inside the shape are opaque; outside, alpha decays as exp(-3t²)(1-t)
                    // and reaches 0 at distance blur, e.g. d 4, blur 8 gives t 0.5 and alpha about
                    // 0.24.
                    float alpha = d <= 0f ? 1f : Mathf.Exp(-3f * t * t) * (1f - t);
                    pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
                }
            }

            // Slices must cover the corner curve and the whole falloff; radius 6, blur 8 gives
            // border 15 on a 32px texture, leaving a 2px stretchable centre.
            int border = radius + blur + 1;
            return _cache[key] = Make(pixels, size, size, new Vector4(border, border, border, border), TextureWrapMode.Clamp, FilterMode.Bilinear);
        }

        public static Sprite InnerShadow(int radius, int offsetY, int blur, int spread)
        {
            radius = Mathf.Max(0, radius);
            blur = Mathf.Max(1, blur);
            string key = "inset:" + radius + ":" + offsetY + ":" + blur + ":" + spread;
            Sprite cached;
            if (_cache.TryGetValue(key, out cached))
                return cached;

            // slack is large enough for the corner, the hole's offset, its spread and its
            // feathering, so the 2*slack+2 texture has a flat middle to stretch.
            int slack = radius + Mathf.Abs(offsetY) + blur + Mathf.Abs(spread) + 2;
            int size = slack * 2 + 2;
            float half = (size - 1) * 0.5f;
            float halfSpan = size * 0.5f;
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float px = x - half;
                    float py = y - half;
                    // The outer rectangle fills the whole texture, with half a pixel of
                    // antialiasing at its edge.
                    float outside = Mathf.Clamp01(0.5f - RoundedRectSdf(px, py, halfSpan, halfSpan, radius));
                    // The hole is the same rectangle shrunk by spread on each side (a negative
                    // spread grows it) and sampled at py+offsetY, so it is displaced by -offsetY.
                    float holeD = RoundedRectSdf(px, py + offsetY, halfSpan - spread, halfSpan - spread, radius);
                    // Alpha is 0.5 on the hole's edge, 1 half a blur outside it and 0 half a blur
                    // inside it, so the result is a feathered band between the frame and the hole.
                    float inner = Mathf.Clamp01(0.5f + holeD / blur);
                    pixels[y * size + x] = new Color(1f, 1f, 1f, outside * inner);
                }
            }
            return _cache[key] = Make(pixels, size, size, new Vector4(slack, slack, slack, slack), TextureWrapMode.Clamp, FilterMode.Bilinear);
        }

        public static Sprite Glow(int size)
        {
            // OR-ing with 1 makes the size odd so the centre lands on a pixel, e.g. 10 becomes 11;
            // anything that ends up below 4 becomes 4.
            size = Mathf.Max(4, size | 1);
            string key = "glow:" + size;
            Sprite cached;
            if (_cache.TryGetValue(key, out cached))
                return cached;

            float c = (size - 1) * 0.5f;
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Distance from the centre, normalised so the radius c maps to 1; with size
                    // 11, c is 5, and a pixel 2.5 away gets d 0.5 and alpha 0.25.
                    float d = Mathf.Clamp01(Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c);
                    float a = (1f - d) * (1f - d);
                    pixels[y * size + x] = new Color(1f, 1f, 1f, a);
                }
            }
            // With size 11 the border is 4, leaving a 3px centre; the minimum of 1 covers the
            // smallest sizes.
            int border = Mathf.Max(1, (size - 2) / 2);
            return _cache[key] = Make(pixels, size, size, new Vector4(border, border, border, border), TextureWrapMode.Clamp,
                FilterMode.Bilinear);
        }

        public static Sprite Gradient(string id, (float pos, Color color)[] stops, bool vertical, int length = 256)
        {
            // The stops are not in the key: a later call with the same id, orientation and length
            // gets the sprite built from the first call's stops.
            string key = "grad:" + id + ":" + (vertical ? 'v' : 'h') + ":" + length;
            Sprite cached;
            if (_cache.TryGetValue(key, out cached))
                return cached;

            length = Mathf.Max(2, length);
            Color[] pixels = new Color[length];
            for (int i = 0; i < length; i++)
            {
                float t = (float)i / (length - 1);
                // Texture row 0 is the bottom, so vertical gradients run t backwards and a stop at
                // 0 appears at the top.
                pixels[i] = Sample(stops, vertical ? 1f - t : t);
            }
            return _cache[key] = vertical
                ? Make(pixels, 1, length, Vector4.zero, TextureWrapMode.Clamp, FilterMode.Bilinear)
                : Make(pixels, length, 1, Vector4.zero, TextureWrapMode.Clamp, FilterMode.Bilinear);
        }

        public static Sprite DashTile(int dash, int gap, int thickness, bool vertical = false)
        {
            dash = Mathf.Max(1, dash);
            gap = Mathf.Max(0, gap);
            thickness = Mathf.Max(1, thickness);
            string key = "dash:" + dash + ":" + gap + ":" + thickness + ":" + (vertical ? 'v' : 'h');
            Sprite cached;
            if (_cache.TryGetValue(key, out cached))
                return cached;

            // One period is a single dash followed by its gap; with Repeat wrap and Point
            // filtering, tiling gives hard-edged dashes, e.g. dash 4, gap 2 gives a 6px tile with
            // 4 opaque pixels, and gap 0 gives a solid line.
            int period = dash + gap;
            int w = vertical ? thickness : period;
            int h = vertical ? period : thickness;
            Color[] pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int along = vertical ? y : x;
                    pixels[y * w + x] = new Color(1f, 1f, 1f, along < dash ? 1f : 0f);
                }
            return _cache[key] = Make(pixels, w, h, Vector4.zero, TextureWrapMode.Repeat, FilterMode.Point);
        }

        public static Sprite OpenSide(int radius, int thickness, bool openBottom)
        {
            radius = Mathf.Max(1, radius);
            thickness = Mathf.Max(0, thickness);
            string key = "open:" + radius + ":" + thickness + ":" + (openBottom ? 'b' : 't');
            Sprite cached;
            if (_cache.TryGetValue(key, out cached))
                return cached;

            int border = Mathf.Max(radius, thickness) + 1;
            int size = border * 2 + 2;
            float half = (size - 1) * 0.5f;
            float halfSpan = size * 0.5f;
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float px = x - half;
                    float py = y - half;
                    // Flattening one half onto the centre row removes that side's corners and
                    // edge, so the sides run straight to the open edge.
                    if (openBottom ? py < 0f : py > 0f)
                        py = 0f;
                    float a = Mathf.Clamp01(0.5f - RoundedRectSdf(px, py, halfSpan, halfSpan, radius));
                    // Subtracting the inset rectangle leaves a ring of the given thickness; with
                    // thickness 0 the shape stays filled.
                    if (thickness > 0)
                        a -= Mathf.Clamp01(0.5f - RoundedRectSdf(px, py, halfSpan - thickness, halfSpan - thickness,
                            Mathf.Max(radius - thickness, 0)));
                    pixels[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(a));
                }
            }
            return _cache[key] = Make(pixels, size, size, new Vector4(border, border, border, border), TextureWrapMode.Clamp, FilterMode.Bilinear);
        }

        /// <summary>
        /// Signed distance to a rectangle with half extents hw, hh and corner radius r: negative
        /// inside, 0 on the edge, positive outside; e.g. x 10, y 0, hw 8, hh 8, r 2 gives qx 4, qy
        /// -6 and a result of 2.
        /// </summary>
        static float RoundedRectSdf(float x, float y, float hw, float hh, float r)
        {
            float qx = Mathf.Abs(x) - (hw - r);
            float qy = Mathf.Abs(y) - (hh - r);
            float dx = Mathf.Max(qx, 0f);
            float dy = Mathf.Max(qy, 0f);
            return Mathf.Sqrt(dx * dx + dy * dy) + Mathf.Min(Mathf.Max(qx, qy), 0f) - r;
        }

        /// <summary>
        /// Expects stops in ascending pos order. Null or empty gives white, t before the first stop
        /// gives the first colour, and t after the last gives the last; a zero-width pair gives the
        /// later colour.
        /// </summary>
        static Color Sample((float pos, Color color)[] stops, float t)
        {
            if (stops == null || stops.Length == 0)
                return Color.white;
            if (t <= stops[0].pos)
                return stops[0].color;
            for (int i = 1; i < stops.Length; i++)
            {
                if (t <= stops[i].pos)
                {
                    float span = stops[i].pos - stops[i - 1].pos;
                    // With stops (0, black) and (1, white), t 0.25 gives 25% grey.
                    return Color.Lerp(stops[i - 1].color, stops[i].color, span <= 0f ? 1f : (t - stops[i - 1].pos) / span);
                }
            }
            return stops[stops.Length - 1].color;
        }

        /// <summary>
        /// Makes an RGBA32 texture without mipmaps and a centre-pivot, 100-units-per-pixel FullRect
        /// sprite whose border drives nine-slicing; both objects are flagged DontUnloadUnusedAsset
        /// so unloading unused assets leaves the cached entries intact.
        /// </summary>
        static Sprite Make(Color[] px, int w, int h, Vector4 border, TextureWrapMode wrap, FilterMode filter)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            tex.wrapMode = wrap;
            tex.filterMode = filter;
            tex.SetPixels(px);
            // Apply uploads the pixels; without it the texture would not show what SetPixels
            // wrote.
            tex.Apply();
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, border);
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }
    }
}
