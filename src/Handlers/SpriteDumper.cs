using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stitchwork.Util;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Stitchwork.Handlers
{
    /// <summary>
    /// Where dumps of the game's own assets are written: everything under the working folder's
    /// Dumps, sprites in Dumps/Sprites/&lt;collection&gt;/&lt;material&gt;. Older dumps kept their
    /// collections directly under Dumps, which is still read as a fallback. Sprites are cut from
    /// the vanilla atlas (or, for the conversion, from a sheet replacement) and turned upright.
    /// </summary>
    public static class SpriteDumper
    {
        public static string DumpPath => Path.Combine(Plugin.BasePath, "Dumps");

        public static string SpriteDumpPath => Path.Combine(DumpPath, "Sprites");

        /// <summary>Where sheet replacements are cut into loose files by the dev hub's conversion.</summary>
        public static string ConvertPath => Path.Combine(DumpPath, "Converted");

        /// <summary>The dumped file of a sprite, in the current layout or the older one; null when none.</summary>
        public static string FindSpriteDump(string collection, string material, string sprite)
        {
            foreach (string root in new[] { SpriteDumpPath, DumpPath })
            {
                string file = Path.Combine(root, collection, material, sprite + ".png");
                if (File.Exists(file)) return file;
            }
            return null;
        }

        /// <summary>Writes one sprite, cut from its vanilla atlas and upright, to Dumps/Sprites; false when nothing was written.</summary>
        public static bool DumpSingleSprite(tk2dSpriteDefinition def, tk2dSpriteCollectionData coll)
        {
            if (!SpriteLoader.TryGetVanilla(coll, def, out Texture atlas, out Vector2[] uvs, out _) || uvs == null || uvs.Length == 0) return false;
            Color32[] pixels = atlas == _heldAtlas ? _heldPixels : ReadPixels(atlas);
            if (_holdAtlas) (_heldAtlas, _heldPixels) = (atlas, pixels);
            Texture2D upright = Cut(pixels, atlas.width, atlas.height, SpriteUtil.GetSpriteRect(uvs, atlas), def.flipped);
            try
            {
                string file = Path.Combine(SpriteDumpPath, coll.name, MaterialFolder(coll, def), def.name + ".png");
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, upright.EncodeToPNG());
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Plugin.Logger.LogWarning($"[Dump] {coll.name}/{def.name}: {e.Message}");
                return false;
            }
            finally { Object.Destroy(upright); }
        }

        /// <summary>The folder a sprite's dump goes in: its material's name up to the first space.</summary>
        private static string MaterialFolder(tk2dSpriteCollectionData coll, tk2dSpriteDefinition def) =>
            coll.materials[def.materialId].name.Split(' ')[0];

        // While a scene is dumped, the atlas read last is kept, so its sprites do not read it again.
        private static bool _holdAtlas;
        private static Texture _heldAtlas;
        private static Color32[] _heldPixels;

        /// <summary>
        /// With sprites on scene load switched on: every sprite of the loaded collections that has
        /// no dump yet is written, and one line counts them.
        /// </summary>
        public static void DumpScene(string scene)
        {
            if (!Plugin.Config.DumpSprites) return;
            int written = 0, collections = 0;
            _holdAtlas = true;
            try
            {
                foreach (var coll in Object.FindObjectsOfType<tk2dSpriteCollectionData>(true))
                {
                    if (coll.spriteDefinitions == null || coll.materials == null) continue;
                    int before = written;
                    foreach (tk2dSpriteDefinition def in coll.spriteDefinitions)
                    {
                        if (def == null || string.IsNullOrEmpty(def.name) || def.materialId < 0 || def.materialId >= coll.materials.Length
                            || coll.materials[def.materialId] == null || FindSpriteDump(coll.name, MaterialFolder(coll, def), def.name) != null) continue;
                        if (DumpSingleSprite(def, coll)) written++;
                    }
                    if (written > before) collections++;
                }
            }
            finally { _holdAtlas = false; _heldAtlas = null; _heldPixels = null; }
            Plugin.Logger.LogInfo($"[Dump] {scene}: {written} sprite(s) written from {collections} collection(s).");
        }

        /// <summary>The materials of a collection that have a sheet replacement, with the sheet's atlas name.</summary>
        public static IEnumerable<(int Sheet, string MatName)> SheetMaterials(tk2dSpriteCollectionData coll)
        {
            for (int m = 0; m < coll.materials.Length; m++)
                if (SpriteLoader.SheetPath(coll, m) is string sheet)
                    yield return (m, Path.GetFileNameWithoutExtension(sheet));
        }

        /// <summary>
        /// Cuts material <paramref name="sheet"/>'s sheet replacement into loose files under
        /// Converted/&lt;collection&gt;/&lt;atlas&gt;/. A sprite equal to vanilla is not written
        /// (an earlier file of it is removed); with onlyChanged, a file already holding the same
        /// image is left; a sprite on a spot an earlier sprite took is counted as shared.
        /// </summary>
        public static (int Sheets, int Written, int Identical, int Removed, int Shared) ConvertCollectionSheets(
            tk2dSpriteCollectionData coll, bool onlyChanged, HashSet<string> reached, int sheet)
        {
            string path = SpriteLoader.SheetPath(coll, sheet);
            Texture vanilla = SpriteLoader.VanillaAtlas(coll, sheet);
            if (path == null || vanilla == null) return default;
            reached.Add(path);
            Texture2D art = SpriteLoader.Decode(path);
            if (art == null) return default;
            int written = 0, identical = 0, removed = 0, shared = 0;
            try
            {
                if (!SpriteLoader.SheetFits(art, vanilla))
                {
                    Plugin.Logger.LogWarning($"[Convert] {path} ({art.width}x{art.height}) does not fit the atlas ({vanilla.width}x{vanilla.height})");
                    return default;
                }
                Color32[] sheetPx = art.GetPixels32(), vanillaPx = ReadPixels(vanilla);
                float scale = (float)art.width / vanilla.width;
                string dir = Path.Combine(ConvertPath, coll.name, Path.GetFileNameWithoutExtension(path));
                var spots = new HashSet<Rect>();
                Material mat = coll.materials[sheet];
                foreach (tk2dSpriteDefinition def in coll.spriteDefinitions)
                {
                    if (def == null || def.materialId != sheet || string.IsNullOrEmpty(def.name)) continue;
                    Vector2[] uvs = SpriteLoader.VanillaUvs(mat, def);
                    if (uvs == null || uvs.Length == 0) continue;
                    Rect slot = SpriteUtil.GetSpriteRect(uvs, vanilla);
                    if (!spots.Add(slot)) { shared++; continue; }
                    Texture2D mine = Cut(sheetPx, art.width, art.height,
                        new Rect(slot.x * scale, slot.y * scale, slot.width * scale, slot.height * scale), def.flipped);
                    Texture2D theirs = Cut(vanillaPx, vanilla.width, vanilla.height, slot, def.flipped);
                    string file = Path.Combine(dir, def.name + ".png");
                    try
                    {
                        if (scale == 1f && mine.GetPixels32().SequenceEqual(theirs.GetPixels32()))
                        {
                            if (File.Exists(file)) { File.Delete(file); removed++; }
                            continue;
                        }
                        byte[] png = mine.EncodeToPNG();
                        if (onlyChanged && IOUtil.FileMatchesBytes(file, png)) { identical++; continue; }
                        Directory.CreateDirectory(dir);
                        File.WriteAllBytes(file, png);
                        written++;
                    }
                    finally
                    {
                        Object.Destroy(mine);
                        Object.Destroy(theirs);
                    }
                }
            }
            finally { Object.Destroy(art); }
            return (1, written, identical, removed, shared);
        }

        /// <summary>
        /// A sprite's atlas region turned the way it shows on screen: drawn through the dump basis
        /// of its flip mode, so that drawing it back through the composite basis gives the region.
        /// </summary>
        public static Texture2D RotateToScreen(Texture2D src, tk2dSpriteDefinition.FlipMode flip) =>
            Turn(src, SpriteUtil.DumpBasisFor(flip));

        /// <summary>A texture drawn through a basis, as TexUtil.DrawRotated draws it: each pixel at
        /// (u, v) takes the source's at (uB·(u, v), vB·(u, v)), shifted back into 0..1.</summary>
        internal static Texture2D Turn(Texture2D src, (Vector2 uB, Vector2 vB) basis)
        {
            var (uB, vB) = basis;
            bool turned = uB.x == 0f;
            int w = turned ? src.height : src.width, h = turned ? src.width : src.height;
            float uOff = uB.x + uB.y < 0f ? 1f : 0f, vOff = vB.x + vB.y < 0f ? 1f : 0f;
            Color32[] from = src.GetPixels32(), to = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w, v = (y + 0.5f) / h;
                    int sx = Mathf.Clamp((int)((uB.x * u + uB.y * v + uOff) * src.width), 0, src.width - 1);
                    int sy = Mathf.Clamp((int)((vB.x * u + vB.y * v + vOff) * src.height), 0, src.height - 1);
                    to[y * w + x] = from[sy * src.width + sx];
                }
            var result = new Texture2D(w, h, TextureFormat.RGBA32, false);
            result.SetPixels32(to);
            result.Apply();
            return result;
        }

        // Every pixel of a texture, through a render texture, so a GPU-only atlas reads too.
        private static Color32[] ReadPixels(Texture tex)
        {
            if (tex is Texture2D t2 && t2.isReadable) return t2.GetPixels32();
            RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            RenderTexture saved = RenderTexture.active;
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            var copy = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
            RenderTexture.active = saved;
            RenderTexture.ReleaseTemporary(rt);
            Color32[] px = copy.GetPixels32();
            Object.Destroy(copy);
            return px;
        }

        // The region of a pixel array (rows bottom up), upright.
        private static Texture2D Cut(Color32[] px, int width, int height, Rect r, tk2dSpriteDefinition.FlipMode flip)
        {
            int x0 = Mathf.Clamp(Mathf.RoundToInt(r.x), 0, width), y0 = Mathf.Clamp(Mathf.RoundToInt(r.y), 0, height);
            int w = Mathf.Clamp(Mathf.RoundToInt(r.width), 1, width - x0), h = Mathf.Clamp(Mathf.RoundToInt(r.height), 1, height - y0);
            var region = new Color32[w * h];
            for (int y = 0; y < h; y++) Array.Copy(px, (y0 + y) * width + x0, region, y * w, w);
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.SetPixels32(region);
            tex.Apply();
            if (flip == tk2dSpriteDefinition.FlipMode.None) return tex;
            Texture2D upright = RotateToScreen(tex, flip);
            Object.Destroy(tex);
            return upright;
        }
    }
}
