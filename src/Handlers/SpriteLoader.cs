/*
 * Replaces tk2d sprites with PNG files. The working folder's Sprites folder and each enabled
 * pack's are indexed (Sprites/<collection>/<folder>/<sprite>.png, where the folder is the vanilla
 * atlas's name or its material's name; whole sheets as Spritesheets/<collection>/<atlas>.png).
 * The working folder wins over packs and an earlier pack over a later one. Reload redraws the
 * atlas of every loaded collection that has a replacement: a render texture filled from the
 * sheet or the vanilla atlas, with each sprite file drawn into its definition's slot, set on the
 * material in place of the vanilla texture, which is kept and put back when nothing replaces it.
 * Written from its callers; the atlas expansion and the sliced reload are not part of it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stitchwork.Packs;
using Stitchwork.Util;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Stitchwork.Handlers
{
    internal static class SpriteLoader
    {
        internal sealed class AtlasExpansionPlan { }

        internal enum ReplacementSource { None, Workspace, Pack }

        /// <summary>One indexed file: its path, the folder that holds it (the working folder or a
        /// pack) and whether it is a whole sheet.</summary>
        private sealed class Source
        {
            public string Path, Root;
            public bool Sheet, FromPack;
        }

        public static string LoadPath => Path.Combine(Plugin.BasePath, "Sprites");
        /// <summary>Whole sheets: Spritesheets/&lt;collection&gt;/&lt;atlas&gt;.png, and Spritesheets/T2D/ for Unity sprites.</summary>
        public static string AtlasLoadPath => Path.Combine(Plugin.BasePath, "Spritesheets");

        /// <summary>The progress of the reload asked for by RequestSlicedReload: files drawn of all, the one last drawn, its start.</summary>
        public static int SlicedFilesDone { get; private set; }
        public static int SlicedFilesTotal { get; private set; }
        public static string SlicedCurrent { get; private set; } = "";
        public static float SlicedStartedAt { get; private set; }

        /// <summary>Bumped each time the files are indexed again, so caches keyed on it retire.</summary>
        public static int FileIndexVersion { get; private set; }
        public static bool IsReloadingSliced { get; private set; }
        public static int LoadedSpriteCount { get; private set; }
        public static int LoadedCollectionCount { get; private set; }
        public static int AtlasRTCount => _atlases.Count;
        public static long AtlasVramBytes => _atlases.Values.Sum(rt => rt != null ? (long)rt.width * rt.height * 4 : 0);

        // "<collection>\n<folder>\n<sprite>" and "<collection>\n<atlas>" to the winning file.
        private static readonly Dictionary<string, Source> _sprites = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Source> _sheets = new(StringComparer.OrdinalIgnoreCase);
        // The vanilla atlas and the compiled one of each (material, slot) we replaced.
        private static readonly Dictionary<Material, Texture> _vanilla = new();
        private static readonly Dictionary<Material, RenderTexture> _atlases = new();
        private static readonly Dictionary<tk2dSpriteDefinition, (Vector2[] Uvs, Vector3[] Positions)> _vanillaGeometry = new();
        private static readonly HashSet<string> _drawn = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Indexes the files again and redraws the atlas of every loaded collection.</summary>
        public static void Reload()
        {
            IsReloadingSliced = true;
            try
            {
                _sprites.Clear();
                _sheets.Clear();
                Index(Plugin.BasePath, false);
                foreach (string pack in PackManager.ActivePackPaths) Index(pack, true);
                FileIndexVersion++;
                _drawn.Clear();
                LoadedSpriteCount = LoadedCollectionCount = 0;
                foreach (var coll in Object.FindObjectsOfType<tk2dSpriteCollectionData>(true)) Apply(coll);
                Plugin.Logger.LogInfo($"[Sprites] {_sprites.Count} sprite file(s), {_sheets.Count} sheet(s); " +
                                      $"{LoadedSpriteCount} sprite(s) drawn in {LoadedCollectionCount} collection(s).");
            }
            finally { IsReloadingSliced = false; }
        }

        /// <summary>A reload that reports its progress; it runs within the call, so it is done when this returns.</summary>
        public static void RequestSlicedReload()
        {
            SlicedStartedAt = UnityEngine.Time.realtimeSinceStartup;
            Reload();
            SlicedFilesTotal = SlicedFilesDone = _sprites.Count + _sheets.Count;
            SlicedCurrent = "";
        }

        public static void ResetSlicedProgress()
        {
            SlicedFilesDone = SlicedFilesTotal = 0;
            SlicedCurrent = "";
        }

        /// <summary>Sheets are decoded on each pass and not kept, so after a rewrite of their files there is no copy to drop.</summary>
        public static void ClearSheetCache() { }

        /// <summary>No decoded sheets are kept between passes, so there is nothing to trim.</summary>
        public static void TrimSheetCache() { }

        public static string VramReport() => $"sprites: {AtlasRTCount} atlas RT(s) ~{AtlasVramBytes >> 20} MB";

        private static void Index(string root, bool fromPack)
        {
            string sprites = Path.Combine(root, "Sprites"), sheets = Path.Combine(root, "Spritesheets");
            if (Directory.Exists(sprites))
                foreach (string file in Sorted(sprites, SearchOption.AllDirectories))
                {
                    string[] segs = Path.GetRelativePath(sprites, file).Split(Path.DirectorySeparatorChar);
                    if (segs.Length != 3) continue;
                    string name = IOUtil.ParseAnchorTag(Path.GetFileNameWithoutExtension(file)).Name;
                    _sprites.TryAdd(segs[0] + "\n" + segs[1] + "\n" + name, new Source { Path = file, Root = root, FromPack = fromPack });
                }
            if (Directory.Exists(sheets))
                foreach (string dir in Directory.GetDirectories(sheets))
                    foreach (string file in Sorted(dir, SearchOption.TopDirectoryOnly))
                        _sheets.TryAdd(Path.GetFileName(dir) + "\n" + Path.GetFileNameWithoutExtension(file),
                            new Source { Path = file, Root = root, Sheet = true, FromPack = fromPack });
        }

        private static IEnumerable<string> Sorted(string dir, SearchOption option) =>
            Directory.GetFiles(dir, "*.png", option).OrderBy(f => f, StringComparer.OrdinalIgnoreCase);

        // The folder names a material's files may sit under: the vanilla texture's name first,
        // then the material's name up to the first space.
        private static IEnumerable<string> Folders(tk2dSpriteCollectionData coll, int m)
        {
            string vanilla = VanillaTextureName(coll, m);
            if (!string.IsNullOrEmpty(vanilla)) yield return vanilla;
            Material mat = coll.materials[m];
            if (mat != null) yield return mat.name.Split(' ')[0];
        }

        private static Source SpriteFile(tk2dSpriteCollectionData coll, tk2dSpriteDefinition def)
        {
            if (def == null || string.IsNullOrEmpty(def.name) || def.materialId < 0 || def.materialId >= coll.materials.Length) return null;
            foreach (string folder in Folders(coll, def.materialId))
                if (_sprites.TryGetValue(coll.name + "\n" + folder + "\n" + def.name, out var s)) return s;
            return null;
        }

        private static Source SheetFile(tk2dSpriteCollectionData coll, int m)
        {
            foreach (string folder in Folders(coll, m))
                if (_sheets.TryGetValue(coll.name + "\n" + folder, out var s)) return s;
            return null;
        }

        private static void Apply(tk2dSpriteCollectionData coll)
        {
            bool any = false;
            for (int m = 0; m < coll.materials.Length; m++)
            {
                Material mat = coll.materials[m];
                if (mat == null) continue;
                Texture vanilla = VanillaAtlas(coll, m);
                Source sheetFile = SheetFile(coll, m);
                var defs = coll.spriteDefinitions.Where(d => d != null && d.materialId == m)
                    .Select(d => (Def: d, File: SpriteFile(coll, d))).Where(p => p.File != null).ToList();
                if (vanilla == null || (sheetFile == null && defs.Count == 0))
                {
                    Restore(mat);
                    continue;
                }
                Texture2D sheet = sheetFile != null ? Decode(sheetFile.Path) : null;
                if (sheet != null && !SheetFits(sheet, vanilla))
                {
                    Plugin.Logger.LogWarning($"[Sprites] {sheetFile.Path} ({sheet.width}x{sheet.height}) does not fit the atlas ({vanilla.width}x{vanilla.height})");
                    Object.Destroy(sheet);
                    sheet = null;
                }
                Texture from = sheet != null ? sheet : vanilla;
                if (!_atlases.TryGetValue(mat, out var rt) || rt.width != from.width || rt.height != from.height)
                {
                    rt = new RenderTexture(from.width, from.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
                    { name = $"{coll.name} {mat.name.Split(' ')[0]} (replaced)" };
                    _atlases[mat] = rt;
                }
                RenderTexture saved = RenderTexture.active;
                FillAtlas(rt, from, false);
                if (sheet != null) Object.Destroy(sheet);
                RenderTexture.active = rt;
                GL.PushMatrix();
                GL.LoadPixelMatrix(0f, rt.width, rt.height, 0f);
                foreach (var (def, file) in defs)
                {
                    Texture2D art = Decode(file.Path);
                    if (art == null) continue;
                    DrawReplacement(rt, VanillaUvs(mat, def), def.flipped, art);
                    Object.Destroy(art);
                    _drawn.Add(def.name);
                    LoadedSpriteCount++;
                }
                GL.PopMatrix();
                RenderTexture.active = saved;
                mat.mainTexture = rt;
                any = true;
            }
            if (any) LoadedCollectionCount++;
        }

        private static void Restore(Material mat)
        {
            if (_vanilla.TryGetValue(mat, out var vanilla)) mat.mainTexture = vanilla;
            if (_atlases.Remove(mat, out var rt) && rt != null) { rt.Release(); Object.Destroy(rt); }
        }

        /// <summary>A PNG file decoded into a new texture; null, with a warning, when it cannot be read or decoded.</summary>
        internal static Texture2D Decode(string path)
        {
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try { if (t.LoadImage(File.ReadAllBytes(path))) return t; }
            catch (IOException e) { Plugin.Logger.LogWarning($"[Sprites] {path}: {e.Message}"); }
            Plugin.Logger.LogWarning($"[Sprites] {path} does not decode");
            Object.Destroy(t);
            return null;
        }

        /// <summary>The texture material m showed before any replacement.</summary>
        public static Texture VanillaAtlas(tk2dSpriteCollectionData coll, int m)
        {
            if (coll == null || m < 0 || m >= coll.materials.Length || coll.materials[m] == null) return null;
            Material mat = coll.materials[m];
            if (_vanilla.TryGetValue(mat, out var t)) return t;
            t = mat.mainTexture ?? (m < coll.textures.Length ? coll.textures[m] : null);
            if (t != null) _vanilla[mat] = t;
            return t;
        }

        public static string VanillaTextureName(tk2dSpriteCollectionData coll, int m) => VanillaAtlas(coll, m)?.name;

        private static (Vector2[] Uvs, Vector3[] Positions) Geometry(tk2dSpriteDefinition def)
        {
            if (!_vanillaGeometry.TryGetValue(def, out var g))
                _vanillaGeometry[def] = g = ((Vector2[])def.uvs.Clone(), (Vector3[])def.positions.Clone());
            return g;
        }

        public static Vector2[] VanillaUvs(Material mat, tk2dSpriteDefinition def) => def == null ? null : Geometry(def).Uvs;
        public static Vector3[] VanillaPositions(Material mat, tk2dSpriteDefinition def) => def == null ? null : Geometry(def).Positions;

        public static bool TryGetVanilla(tk2dSpriteCollectionData coll, tk2dSpriteDefinition def,
            out Texture atlas, out Vector2[] uvs, out Vector3[] positions)
        {
            atlas = coll != null && def != null ? VanillaAtlas(coll, def.materialId) : null;
            uvs = atlas != null ? VanillaUvs(coll.materials[def.materialId], def) : null;
            positions = atlas != null ? VanillaPositions(coll.materials[def.materialId], def) : null;
            return atlas != null;
        }

        /// <summary>A sheet fits an atlas of the same shape that it does not shrink: the vanilla
        /// size or an upscale of it.</summary>
        public static bool SheetFits(int sheetW, int sheetH, int atlasW, int atlasH) =>
            sheetW >= atlasW && sheetH >= atlasH && (long)sheetW * atlasH == (long)sheetH * atlasW;

        public static bool SheetFits(Texture sheet, Texture vanilla) =>
            sheet != null && vanilla != null && SheetFits(sheet.width, sheet.height, vanilla.width, vanilla.height);

        /// <summary>Fills the atlas from a texture: scaled to it, or at its own size in the corner of
        /// an expanded atlas.</summary>
        public static void FillAtlas(RenderTexture rt, Texture texture, bool expanded)
        {
            if (!expanded) { Graphics.Blit(texture, rt); return; }
            RenderTexture saved = RenderTexture.active;
            RenderTexture.active = rt;
            GL.Clear(true, true, Color.clear);
            GL.PushMatrix();
            GL.LoadPixelMatrix(0f, rt.width, rt.height, 0f);
            Graphics.DrawTexture(new Rect(0, rt.height - texture.height, texture.width, texture.height), texture);
            GL.PopMatrix();
            RenderTexture.active = saved;
        }

        /// <summary>Draws one sprite's art into its slot of the active atlas, under a top-down pixel
        /// matrix; a flipped definition lies transposed in the atlas.</summary>
        public static void DrawReplacement(RenderTexture rt, Vector2[] uvs, tk2dSpriteDefinition.FlipMode flipped, Texture2D art)
        {
            if (uvs == null || uvs.Length == 0 || art == null) return;
            float u0 = uvs.Min(v => v.x), u1 = uvs.Max(v => v.x), v0 = uvs.Min(v => v.y), v1 = uvs.Max(v => v.y);
            Texture2D src = art;
            if (flipped != tk2dSpriteDefinition.FlipMode.None)
            {
                src = new Texture2D(art.height, art.width, TextureFormat.RGBA32, false);
                Color32[] from = art.GetPixels32(), to = new Color32[from.Length];
                for (int y = 0; y < art.height; y++)
                    for (int x = 0; x < art.width; x++) to[x * art.height + y] = from[y * art.width + x];
                src.SetPixels32(to);
                src.Apply();
            }
            Graphics.DrawTexture(new Rect(Mathf.Round(u0 * rt.width), Mathf.Round((1f - v1) * rt.height),
                Mathf.Round((u1 - u0) * rt.width), Mathf.Round((v1 - v0) * rt.height)), src);
            if (src != art) Object.Destroy(src);
        }

        /// <summary>Whether a file for this sprite name was drawn into an atlas in the last reload.</summary>
        public static bool WasSpriteDrawnThisCycle(string sprite) => sprite != null && _drawn.Contains(sprite);

        /// <summary>The folder (working folder or pack) whose file wins for this sprite, and whether
        /// it comes from a whole sheet. A sprite file wins over a sheet.</summary>
        public static bool TryWinningSource(tk2dSpriteCollectionData coll, tk2dSpriteDefinition def, out string source, out bool onSheet)
        {
            Source s = Winner(coll, def);
            source = s?.Root;
            onSheet = s != null && s.Sheet;
            return s != null;
        }

        private static Source Winner(tk2dSpriteCollectionData coll, tk2dSpriteDefinition def) =>
            coll != null ? SpriteFile(coll, def) ?? (def != null ? SheetFile(coll, def.materialId) : null) : null;

        public static ReplacementSource GetSpriteProvenance(tk2dSpriteCollectionData coll, tk2dSpriteDefinition def) =>
            Winner(coll, def) is not Source s ? ReplacementSource.None
            : s.FromPack ? ReplacementSource.Pack : ReplacementSource.Workspace;

        /// <summary>A sheet from a pack that outranks the sprite's own pack covers the whole atlas,
        /// so the sprite's file does not show.</summary>
        public static bool SheetHides(tk2dSpriteCollectionData coll, tk2dSpriteDefinition def, string sourcePack, out (string Tag, string Pack) sheet)
        {
            sheet = default;
            if (coll == null || def == null || def.materialId < 0 || def.materialId >= coll.materials.Length) return false;
            Source s = SheetFile(coll, def.materialId);
            if (s == null || (sourcePack != null && string.Equals(Path.GetFileName(s.Root), sourcePack, StringComparison.OrdinalIgnoreCase))) return false;
            sheet = (Path.GetFileNameWithoutExtension(s.Path), Path.GetFileName(s.Root));
            return true;
        }

        /// <summary>Files of other sprites on the same slot of the atlas that draw after this one.</summary>
        public static IEnumerable<(string File, string Spot)> LaterFilesOnSpot(tk2dSpriteCollectionData coll, int spriteId)
        {
            if (coll == null || !coll.IsValidSpriteId(spriteId)) yield break;
            tk2dSpriteDefinition mine = coll.spriteDefinitions[spriteId];
            Material mat = mine.materialId >= 0 && mine.materialId < coll.materials.Length ? coll.materials[mine.materialId] : null;
            Vector2[] spot = VanillaUvs(mat, mine);
            for (int d = spriteId + 1; d < coll.spriteDefinitions.Length; d++)
            {
                tk2dSpriteDefinition other = coll.spriteDefinitions[d];
                if (other == null || other.materialId != mine.materialId || other.name == mine.name) continue;
                Source file = SpriteFile(coll, other);
                if (file != null && VanillaUvs(mat, other).SequenceEqual(spot))
                    yield return (Path.GetFileName(file.Path), file.Path);
            }
        }

        /// <summary>The key a collection's cached results are filed under.</summary>
        public static string AssetKeyOf(tk2dSpriteCollectionData coll) =>
            coll == null ? "" : string.IsNullOrEmpty(coll.assetName) ? coll.name : coll.assetName;
    }
}
