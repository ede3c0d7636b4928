/*
 * Serves the panel's sprites and cursor texture from PNGs embedded in the assembly under the
 * "Stitchwork.Kit." resource prefix. Every sprite accessor goes through Slice, which cuts a rect
 * from a texture and caches the Sprite under a prefixed key. Slice in turn goes through Load,
 * which decodes each file once and caches the Texture2D by file name. Glyphs come from fixed rect
 * tables into shared sheets, while frames, patterns, stitches and the needle pin use a whole
 * texture. A missing or undecodable file yields null and logs at most one warning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Stitchwork.GUI.Kit
{
    /// <summary>
    /// The panel's sprites, cut from @3x PNGs embedded in the DLL and cached.
    /// </summary>
    public static class KitAssets
    {
        /// <summary>Sprite for a tab: tab-icons.png is a strip of equal 64px cels.</summary>
        public static Sprite TabIcon(int tab) => Slice("tab-icons@3x.png", "icon:" + tab,
            new Rect(2 + 64 * tab, 2, 60, 60));

        /// <summary>A panel glyph by its name, or null for one the set lacks.</summary>
        public static Sprite PanelIcon(string name) =>
            PanelIconRects.TryGetValue(name, out Rect r) ? Slice("panel-icons@3x.png", "picon:" + name, r) : null;

        /// <summary>A button glyph by its name, falling back to the panel set.</summary>
        public static Sprite ButtonIcon(string name) =>
            ButtonIconRects.TryGetValue(name, out Rect r) ? Slice("button-icons@3x.png", "bicon:" + name, r)
            // Without its own slot, the panel set's glyph is used.
            : PanelIcon(name);

        // The node frames' nine-slice borders, in @3x pixels.
        private static readonly Dictionary<string, int> FrameBorders =
            new() { ["seam-frame"] = 27, ["ghost-frame"] = 36, ["gap-frame"] = 30, ["stitch-frame"] = 15 };

        // The node-frame nine-slices.
        public static Sprite Frame(string name)
        {
            // An unknown name returns null before any file is read, so only the four names in
            // FrameBorders have frames.
            if (!FrameBorders.TryGetValue(name, out int border)) return null;
            string file = name + "@3x.png";
            // The texture is loaded here only for its size; Slice's own Load then finds it in the
            // cache.
            Texture2D dims = Load(file);
            if (dims == null) return null;
            // The border is the same on all four sides and is measured in the source's @3x pixels,
            // so seam-frame keeps a 27-pixel edge unstretched on each side.
            return Slice(file, "frame:" + name, new Rect(0, 0, dims.width, dims.height),
                new Vector4(border, border, border, border));
        }

        // The larger background textures (full sheet, not sliced).
        public static Sprite Pattern(string name)
        {
            // Frame and Pattern read the same file name for a given name; the "pattern:" and
            // "frame:" key prefixes keep a bordered and an unbordered sprite of one file apart in
            // the cache.
            string file = name + "@3x.png";
            Texture2D tex = Load(file);
            return tex == null ? null
                : Slice(file, "pattern:" + name, new Rect(0, 0, tex.width, tex.height));
        }

        /// <summary>Sizes the @3x glyph so it shows at 1x scale and then scales with the UI.</summary>
        public static float FrameMultiplier => 3f / GUIHelper.Scale;

        // A stitch pattern, the whole texture as one sprite.
        public static Sprite Stitch(string pattern)
        {
            // Here the file name itself is the sprite key.
            string file = "stitch-" + pattern + "@3x.png";
            Texture2D tex = Load(file);
            return tex == null ? null
                : Slice(file, file, new Rect(0, 0, tex.width, tex.height));
        }

        /// <summary>
        /// Built on first read and served from the sprite cache after that.
        /// </summary>
        public static Sprite NeedlePin
        {
            get
            {
                const string file = "needle-pin@3x.png";
                Texture2D tex = Load(file);
                return tex == null ? null : Slice(file, file, new Rect(0, 0, tex.width, tex.height));
            }
        }

        /// <summary>
        /// Returns the raw texture rather than a sprite, sharing Load's cache and its null on a
        /// missing file.
        /// </summary>
        public static Texture2D CursorArrow => Load("cursor-arrow@3x.png");

        /// <summary>
        /// In the glyph tables, a smaller glyph's rect sits higher in y so it stays centred in its
        /// sheet's band, 58 pixels tall in the panel sheet and 64 in the button sheet. TabIcon's
        /// rect for tab 2 starts at x = 2 + 64 × 2 = 130, a 60-pixel square inset 2 pixels inside
        /// its 64-pixel cel.
        /// </summary>
        private static Sprite Slice(string file, string key, Rect rect, Vector4 border = default)
        {
            // Unity's bool check is false for a destroyed sprite, so one destroyed elsewhere is
            // rebuilt rather than returned.
            if (_sprites.TryGetValue(key, out Sprite cached) && cached) return cached;
            Texture2D tex = Load(file);
            // Nothing is cached on failure, so the next call tries again.
            if (tex == null) return null;
            // The rect is in texture pixels from the bottom-left corner; the pivot is the centre
            // at 100 pixels per unit, and the border runs left, bottom, right, top and only
            // matters for the nine-slice frames.
            Sprite sprite = Sprite.Create(tex, rect, new Vector2(0.5f, 0.5f), 100f,
                0u, SpriteMeshType.FullRect, border);
            // Keeps Resources.UnloadUnusedAssets from dropping a sprite that only this static
            // cache refers to.
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return _sprites[key] = sprite;
        }

        /// <summary>
        /// Decoded textures, keyed by file name.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _textures = new();
        /// <summary>
        /// Cut sprites, keyed by the prefixed names the accessors build.
        /// </summary>
        private static readonly Dictionary<string, Sprite> _sprites = new();
        /// <summary>
        /// Files already warned about, shared by the missing and the decode-failure paths, so each
        /// file warns at most once whichever way it fails.
        /// </summary>
        private static readonly HashSet<string> _missingWarned = new();

        private static Texture2D Load(string file)
        {
            // As in Slice, a destroyed cached texture is reloaded.
            if (_textures.TryGetValue(file, out Texture2D cached) && cached) return cached;
            using Stream stream = typeof(KitAssets).Assembly.GetManifestResourceStream("Stitchwork.Kit." + file);
            if (stream == null)
            {
                if (_missingWarned.Add(file))
                    Plugin.Logger.LogWarning($"[KitAssets] '{file}' is not embedded in the DLL.");
                return null;
            }
            // LoadImage takes a byte array, so the whole stream is buffered first.
            using var mem = new MemoryStream();
            stream.CopyTo(mem);
            // The 2x2 size is only a start, since LoadImage resizes the texture to the PNG. The
            // true argument gives it mipmaps, which trilinear filtering blends between when a
            // glyph is drawn below its @3x size.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true)
            {
                filterMode = FilterMode.Trilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            Texture2D loaded = tex;
            // markNonReadable frees the CPU-side copy of the pixels after upload, so pixel reads
            // such as GetPixels are unavailable on these textures.
            if (!ImageConversion.LoadImage(loaded, mem.ToArray(), markNonReadable: true))
            {
                // The placeholder is destroyed so a failed decode leaves no texture behind.
                UnityEngine.Object.Destroy(tex);
                if (_missingWarned.Add(file)) Plugin.Logger.LogWarning($"[KitAssets] '{file}' did not decode.");
                return null;
            }
            // Only a decoded texture is cached; a missing or broken file is read again on every
            // call.
            return _textures[file] = tex;
        }

        // Source rects in panel-icons@3x.png.
        private static readonly Dictionary<string, Rect> PanelIconRects = new()
        {
            ["grip-vertical"] = new Rect(2, 5, 48, 48),
            ["chevron-down"] = new Rect(54, 5, 48, 48),
            ["chevron-up"] = new Rect(106, 5, 48, 48),
            ["chevron-left"] = new Rect(158, 5, 48, 48),
            ["chevron-right"] = new Rect(210, 5, 48, 48),
            ["layers-intersect"] = new Rect(262, 8, 42, 42),
            ["refresh"] = new Rect(308, 5, 48, 48),
            ["folder"] = new Rect(360, 5, 48, 48),
            ["package"] = new Rect(412, 5, 48, 48),
            ["adjustments-horizontal"] = new Rect(464, 2, 54, 54),
            ["x"] = new Rect(522, 5, 48, 48),
            ["alert-triangle"] = new Rect(574, 8, 42, 42),
            ["eye"] = new Rect(620, 5, 48, 48),
            ["eye-off"] = new Rect(672, 5, 48, 48)
        };

        // Source rects in button-icons@3x.png.
        private static readonly Dictionary<string, Rect> ButtonIconRects = new()
        {
            ["target"] = new Rect(2, 8, 48, 48),
            ["target-20"] = new Rect(54, 2, 60, 60),
            ["pencil"] = new Rect(118, 8, 48, 48),
            ["trash"] = new Rect(170, 8, 48, 48),
            ["player-play"] = new Rect(222, 8, 48, 48),
            ["external-link"] = new Rect(274, 8, 48, 48),
            ["world"] = new Rect(326, 8, 48, 48),
            ["file-import"] = new Rect(378, 8, 48, 48),
            ["file-export"] = new Rect(430, 8, 48, 48),
            ["box"] = new Rect(482, 8, 48, 48),
            ["git-compare"] = new Rect(534, 8, 48, 48),
            ["flag"] = new Rect(586, 5, 54, 54),
            ["player-skip-back"] = new Rect(644, 2, 60, 60),
            ["player-pause"] = new Rect(708, 2, 60, 60),
            ["player-skip-forward"] = new Rect(772, 2, 60, 60),
            ["snowflake"] = new Rect(836, 2, 60, 60),
            ["repeat"] = new Rect(900, 2, 60, 60),
            ["layout-align-top"] = new Rect(964, 5, 54, 54),
            ["layout-align-bottom"] = new Rect(1022, 5, 54, 54),
            ["layout-align-left"] = new Rect(1080, 5, 54, 54),
            ["layout-align-right"] = new Rect(1138, 5, 54, 54),
            ["focus-centered"] = new Rect(1196, 5, 54, 54),
            ["droplet-half-2"] = new Rect(1254, 5, 54, 54),
            ["color-filter"] = new Rect(1312, 5, 54, 54),
            ["sun"] = new Rect(1370, 5, 54, 54),
            ["flask"] = new Rect(1428, 5, 54, 54),
            ["check"] = new Rect(1486, 11, 42, 42),
            ["x-sm"] = new Rect(1532, 11, 42, 42),
            ["refresh-16"] = new Rect(1578, 8, 48, 48),
            ["arrow-back-up"] = new Rect(1632, 11, 42, 42),
            ["arrow-back-up-16"] = new Rect(1678, 8, 48, 48),
            ["mark-draft"] = new Rect(1730, 11, 42, 42),
            ["mark-ring"] = new Rect(1776, 11, 42, 42),
            ["language"] = new Rect(1824, 8, 48, 48),
            ["plus"] = new Rect(1876, 8, 48, 48),
            ["shirt"] = new Rect(1928, 8, 48, 48),
            ["map-pin"] = new Rect(1982, 11, 42, 42),
            ["stethoscope"] = new Rect(2028, 5, 54, 54),
            ["mouse-left"] = new Rect(2086, 11, 42, 42),
            ["mouse-right"] = new Rect(2132, 11, 42, 42),
            ["mouse-wheel"] = new Rect(2178, 11, 42, 42),
            ["arrows-move"] = new Rect(2224, 14, 36, 36),
            ["file-settings"] = new Rect(2264, 8, 48, 48),
            ["player-stop"] = new Rect(2316, 8, 48, 48),
            ["arrow-bar-left"] = new Rect(2368, 5, 54, 54),
            ["arrow-bar-right"] = new Rect(2426, 5, 54, 54),
            ["arrow-bar-to-left"] = new Rect(2484, 5, 54, 54),
            ["arrow-bar-to-right"] = new Rect(2542, 5, 54, 54),
            ["arrow-left"] = new Rect(2600, 8, 48, 48),
            ["arrow-right"] = new Rect(2652, 8, 48, 48)
        };
    }
}
