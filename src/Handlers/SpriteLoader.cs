/*
 * Replaces tk2d sprites with PNG files. The working folder's Sprites folder and each enabled
 * pack's are indexed (Sprites/<collection>/<folder>/<sprite>.png, where the folder is the vanilla
 * atlas's name or its material's name; whole sheets as Spritesheets/<collection>/<atlas>.png).
 * The working folder wins over packs and an earlier pack over a later one. Reload redraws the
 * atlas of every loaded collection that has a replacement: a render texture filled from the
 * sheet or the vanilla atlas, with each sprite file drawn into its definition's slot, set on the
 * material in place of the vanilla texture, which is kept and put back when nothing replaces it.
 * Written from its callers. The atlas expansion (a plan that gives enlarged sprites their own
 * rectangles beside the vanilla atlas) serves the collection compiler and the pack portraits;
 * sprites that share one spot on the atlas (equal vanilla UVs) are drawn in order, the last file wins.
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
        /// <summary>An atlas grown to hold enlarged sprites: the vanilla atlas stays at its own size in
        /// the bottom-left corner, each enlarged sprite gets its own rectangle (pixels, y up) above it.</summary>
        internal sealed class AtlasExpansionPlan
        {
            public int Width, Height, VanillaWidth, VanillaHeight;
            public readonly Dictionary<string, RectInt> AllocatedRects = new(StringComparer.Ordinal);
            // Per enlarged sprite: its replacement's upright size over its vanilla slot's, and its anchor tag.
            public readonly Dictionary<string, (float X, float Y, string Anchor, int PixelWidth)> Growth = new(StringComparer.Ordinal);
        }

        /// <summary>The size of sprite d's replacement, false where it has none.</summary>
        internal delegate bool ReplacementSize(int d, out int width, out int height);

        /// <summary>What a spot merge did: sets left with one file, files moved, the backup folder,
        /// sets whose files differ, sets left alone (a pack's file or a tagged file).</summary>
        internal struct SpotMerge
        {
            public int Sets, Moved, Differ, Skipped;
            public string Backup;
        }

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
        private static readonly Dictionary<Material, string> _atlasOwners = new();
        // Files the index passed over because another file already supplies the same sprite.
        private static readonly List<(string Kept, string Dropped)> _duplicates = new();
        private static bool _duplicatesDue, _spotReportDue;

        /// <summary>Indexes the files again and redraws the atlas of every loaded collection.</summary>
        public static void Reload()
        {
            IsReloadingSliced = true;
            try
            {
                _sprites.Clear();
                _sheets.Clear();
                _duplicates.Clear();
                AppliqueLoader.ClearIndex();
                Index(Plugin.BasePath, false);
                foreach (string pack in PackManager.ActivePackPaths) Index(pack, true);
                FileIndexVersion++;
                _duplicatesDue = _spotReportDue = true;
                _drawn.Clear();
                LoadedSpriteCount = LoadedCollectionCount = 0;
                foreach (var coll in Object.FindObjectsOfType<tk2dSpriteCollectionData>(true)) Apply(coll);
                AppliqueLoader.Apply();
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
                    // Per-clip files (<collection>/Clips/<clip>/<sprite>.png) go to the applique loader.
                    if (segs.Length > 2 && string.Equals(segs[1], "Clips", StringComparison.OrdinalIgnoreCase))
                    {
                        AppliqueLoader.IndexFile(string.Join("/", segs), file, fromPack ? Path.GetFileName(root) : null);
                        continue;
                    }
                    if (segs.Length != 3) continue;
                    string name = IOUtil.ParseAnchorTag(Path.GetFileNameWithoutExtension(file)).Name;
                    string key = segs[0] + "\n" + segs[1] + "\n" + name;
                    if (!_sprites.TryAdd(key, new Source { Path = file, Root = root, FromPack = fromPack }) && _sprites[key].Root == root)
                        _duplicates.Add((_sprites[key].Path, file));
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
                _atlasOwners[mat] = coll.name;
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
        /// matrix; a flipped definition lies turned in the atlas.</summary>
        public static void DrawReplacement(RenderTexture rt, Vector2[] uvs, tk2dSpriteDefinition.FlipMode flipped, Texture2D art)
        {
            if (uvs == null || uvs.Length == 0 || art == null) return;
            float u0 = uvs.Min(v => v.x), u1 = uvs.Max(v => v.x), v0 = uvs.Min(v => v.y), v1 = uvs.Max(v => v.y);
            // A flipped sprite lies turned in the atlas: the upright art goes in through the
            // composite basis, the inverse of the dump's.
            Texture2D src = flipped == tk2dSpriteDefinition.FlipMode.None ? art
                : SpriteDumper.Turn(art, Util.SpriteUtil.CompositeBasisFor(flipped));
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

        // ── Spots: sprites of one material whose vanilla UVs are equal draw into one place ──

        private static List<int> Spot(tk2dSpriteCollectionData coll, int spriteId)
        {
            var ids = new List<int>();
            if (coll == null || !coll.IsValidSpriteId(spriteId)) return ids;
            tk2dSpriteDefinition mine = coll.spriteDefinitions[spriteId];
            Material mat = mine.materialId >= 0 && mine.materialId < coll.materials.Length ? coll.materials[mine.materialId] : null;
            Vector2[] spot = VanillaUvs(mat, mine);
            for (int d = 0; d < coll.spriteDefinitions.Length; d++)
            {
                tk2dSpriteDefinition other = coll.spriteDefinitions[d];
                if (other != null && other.materialId == mine.materialId && !string.IsNullOrEmpty(other.name) && VanillaUvs(mat, other).SequenceEqual(spot))
                    ids.Add(d);
            }
            return ids;
        }

        /// <summary>The other sprites at this sprite's spot, by name.</summary>
        public static List<(string Name, int SpriteId)> SpotMates(tk2dSpriteCollectionData coll, int spriteId) =>
            Spot(coll, spriteId).Where(d => d != spriteId && coll.spriteDefinitions[d].name != coll.spriteDefinitions[spriteId].name)
                .Select(d => (coll.spriteDefinitions[d].name, d)).ToList();

        // The sprites at this spot that have a file, with it, in the order they draw.
        private static List<(tk2dSpriteDefinition Def, Source File)> SpotSources(tk2dSpriteCollectionData coll, int spriteId) =>
            Spot(coll, spriteId).Select(d => (Def: coll.spriteDefinitions[d], File: SpriteFile(coll, coll.spriteDefinitions[d])))
                .Where(p => p.File != null).ToList();

        /// <summary>The files of the sprites at this spot, in the order they draw.</summary>
        public static List<(string Sprite, string File)> SpotFiles(tk2dSpriteCollectionData coll, int spriteId) =>
            SpotSources(coll, spriteId).Select(p => (p.Def.name, p.File.Path)).ToList();

        /// <summary>The file that shows at this spot: the one drawn last. Nulls when none.</summary>
        public static (string Sprite, string File) ShownFile(tk2dSpriteCollectionData coll, int spriteId)
        {
            var files = SpotFiles(coll, spriteId);
            return files.Count > 0 ? files[files.Count - 1] : (null, null);
        }

        /// <summary>The working folder's file that shows at this spot, null when the spot shows
        /// vanilla art or a pack's file.</summary>
        public static string WorkspaceFileShown(tk2dSpriteCollectionData coll, int spriteId)
        {
            var files = SpotSources(coll, spriteId);
            return files.Count > 0 && !files[files.Count - 1].File.FromPack ? files[files.Count - 1].File.Path : null;
        }

        /// <summary>The sprite's own file in the working folder, plain or anchor-tagged, under
        /// either folder name of its material.</summary>
        public static string FindWorkspaceSpriteFile(tk2dSpriteCollectionData coll, tk2dSpriteDefinition def)
        {
            if (coll == null || def == null || def.materialId < 0 || def.materialId >= coll.materials.Length) return null;
            foreach (string folder in Folders(coll, def.materialId))
                if (WorkspaceFileIn(Path.Combine(LoadPath, coll.name, folder), def.name) is string file) return file;
            return null;
        }

        /// <summary>The file for a sprite in one folder: sprite.png, else sprite@tag.png.</summary>
        public static string WorkspaceFileIn(string dir, string spriteName)
        {
            if (!Directory.Exists(dir)) return null;
            string plain = Path.Combine(dir, spriteName + ".png");
            if (File.Exists(plain)) return plain;
            return Sorted(dir, SearchOption.TopDirectoryOnly).FirstOrDefault(f =>
                string.Equals(IOUtil.ParseAnchorTag(Path.GetFileNameWithoutExtension(f)).Name, spriteName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Every indexed sheet: "collection/atlas.png", its file, and the folder it came from.</summary>
        public static IEnumerable<(string Name, string File, string Root)> SheetFiles() =>
            _sheets.Select(kv => (kv.Key.Replace('\n', '/') + ".png", kv.Value.Path, kv.Value.Root)).ToList();

        /// <summary>The winning sheet file for material m, null when none.</summary>
        internal static string SheetPath(tk2dSpriteCollectionData coll, int m) => SheetFile(coll, m)?.Path;

        /// <summary>Where a spot's working-folder files are all equal, keeps the one that draws and
        /// moves the others to a backup folder under Sprites/. Sets with a pack's or a tagged file stay.</summary>
        public static SpotMerge MergeEqualSpotFiles()
        {
            var result = new SpotMerge { Backup = "_merged-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") };
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var coll in Object.FindObjectsOfType<tk2dSpriteCollectionData>(true))
                for (int d = 0; d < coll.spriteDefinitions.Length; d++)
                {
                    var sources = SpotSources(coll, d);
                    if (sources.Count < 2 || !seen.Add(sources[sources.Count - 1].File.Path)) continue;
                    var files = sources.Select(p => (Sprite: p.Def.name, File: p.File.Path)).ToList();
                    if (sources.Any(p => p.File.FromPack || IOUtil.ParseAnchorTag(Path.GetFileNameWithoutExtension(p.File.Path)).Anchor != null))
                    {
                        result.Skipped++;
                        continue;
                    }
                    byte[] kept = File.ReadAllBytes(files[files.Count - 1].File);
                    if (files.Any(f => !File.ReadAllBytes(f.File).AsSpan().SequenceEqual(kept)))
                    {
                        result.Differ++;
                        continue;
                    }
                    foreach (var f in files.Take(files.Count - 1))
                    {
                        string dest = Path.Combine(LoadPath, result.Backup, Path.GetRelativePath(LoadPath, f.File));
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        File.Move(f.File, dest);
                        result.Moved++;
                    }
                    result.Sets++;
                }
            if (result.Moved > 0) Reload();
            return result;
        }

        /// <summary>After a reload, names the files the index passed over for a file of the same sprite.</summary>
        public static void PollDuplicateTest()
        {
            if (!_duplicatesDue) return;
            _duplicatesDue = false;
            foreach (var (kept, dropped) in _duplicates)
                Plugin.Logger.LogWarning($"[Sprites] Two files for one sprite: {dropped} is not used, {kept} is. Remove one of them.");
        }

        /// <summary>After a reload, names the files another sprite's file covers at a shared spot.</summary>
        public static void PollSpotReport()
        {
            if (!_spotReportDue) return;
            _spotReportDue = false;
            var told = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var coll in Object.FindObjectsOfType<tk2dSpriteCollectionData>(true))
                for (int d = 0; d < coll.spriteDefinitions.Length; d++)
                {
                    var files = SpotFiles(coll, d);
                    for (int i = 0; i < files.Count - 1; i++)
                        if (told.Add(files[i].File))
                            Plugin.Logger.LogInfo($"[Sprites] COVERED: {files[i].File} does not show, {Path.GetFileName(files[files.Count - 1].File)} draws later at the same spot.");
                }
        }

        /// <summary>Each replaced atlas with the vanilla texture it stands for.</summary>
        public static List<(string Collection, string Atlas, Texture Composite, Texture Backup)> GetCompositePairsForDiagnostics() =>
            _atlases.Where(kv => kv.Value != null && _vanilla.ContainsKey(kv.Key))
                .Select(kv => (_atlasOwners.TryGetValue(kv.Key, out var c) ? c : "", kv.Key.name.Split(' ')[0], (Texture)kv.Value, _vanilla[kv.Key]))
                .ToList();

        // ── Atlas expansion ──

        /// <summary>Plans an expanded atlas for material m when some replacement is larger than its
        /// vanilla slot: null when none is. Only sizes are read, no image.</summary>
        public static AtlasExpansionPlan PlanExpansion(tk2dSpriteDefinition[] defs, int m, Texture vanilla,
            Func<int, Vector2[]> uvsOf, ReplacementSize sizeOf, Func<int, string> anchorOf, string label)
        {
            if (defs == null || vanilla == null) return null;
            var plan = new AtlasExpansionPlan { VanillaWidth = vanilla.width, VanillaHeight = vanilla.height };
            var wanted = new List<(string Name, int W, int H)>();
            for (int d = 0; d < defs.Length; d++)
            {
                tk2dSpriteDefinition def = defs[d];
                if (def == null || def.materialId != m || string.IsNullOrEmpty(def.name) || plan.Growth.ContainsKey(def.name)) continue;
                Vector2[] uvs = uvsOf(d);
                if (uvs == null || uvs.Length == 0 || !sizeOf(d, out int w, out int h)) continue;
                Rect slot = Util.SpriteUtil.GetSpriteRect(uvs, vanilla);
                bool turned = def.flipped != tk2dSpriteDefinition.FlipMode.None;
                // The slot lies transposed in the atlas for a flipped sprite; the file is upright.
                float slotW = turned ? slot.height : slot.width, slotH = turned ? slot.width : slot.height;
                if (slotW < 1f || slotH < 1f || (w <= slotW && h <= slotH)) continue;
                plan.Growth[def.name] = (w / slotW, h / slotH, anchorOf(d), w);
                wanted.Add((def.name, turned ? h : w, turned ? w : h));
            }
            if (wanted.Count == 0) return null;
            // Shelves above the vanilla atlas, tallest first, as wide as the vanilla atlas or the widest sprite.
            const int Gap = 2;
            int shelfW = Math.Max(plan.VanillaWidth, wanted.Max(r => r.W));
            int x = 0, y = plan.VanillaHeight + Gap, shelfH = 0;
            foreach (var r in wanted.OrderByDescending(r => r.H))
            {
                if (x > 0 && x + r.W > shelfW) { x = 0; y += shelfH + Gap; shelfH = 0; }
                plan.AllocatedRects[r.Name] = new RectInt(x, y, r.W, r.H);
                x += r.W + Gap;
                shelfH = Math.Max(shelfH, r.H);
            }
            plan.Width = shelfW;
            plan.Height = y + shelfH;
            Plugin.Logger.LogInfo($"[Sprites] {label}: {wanted.Count} enlarged sprite(s), atlas {plan.VanillaWidth}x{plan.VanillaHeight} -> {plan.Width}x{plan.Height}");
            return plan;
        }

        /// <summary>Whether an expansion can be used on this atlas: not beside an upscaled sheet,
        /// and not past the largest texture. Else why not.</summary>
        public static bool PlanUsable(AtlasExpansionPlan plan, int sheetW, int sheetH, int vanillaW, int vanillaH, out string denial)
        {
            denial = null;
            if (sheetW > 0 && (sheetW != vanillaW || sheetH != vanillaH))
                denial = $"an upscaled sheet ({sheetW}x{sheetH}) and enlarged sprites cannot share one atlas.";
            else if (plan.Width > SystemInfo.maxTextureSize || plan.Height > SystemInfo.maxTextureSize)
                denial = $"the expanded atlas ({plan.Width}x{plan.Height}) is larger than {SystemInfo.maxTextureSize} px.";
            return denial == null;
        }

        /// <summary>A sprite's UVs in the expanded atlas: its own rectangle when it has one, else its
        /// vanilla place, which keeps its pixel position in the bottom-left corner.</summary>
        public static void ExpandedUvs(Vector2[] vanillaUvs, Vector2[] uvs, AtlasExpansionPlan plan, string name, int width, int height)
        {
            if (!plan.AllocatedRects.TryGetValue(name, out RectInt r))
            {
                for (int i = 0; i < vanillaUvs.Length; i++)
                    uvs[i] = new Vector2(vanillaUvs[i].x * plan.VanillaWidth / width, vanillaUvs[i].y * plan.VanillaHeight / height);
                return;
            }
            float u0 = vanillaUvs.Min(v => v.x), u1 = vanillaUvs.Max(v => v.x), v0 = vanillaUvs.Min(v => v.y), v1 = vanillaUvs.Max(v => v.y);
            for (int i = 0; i < vanillaUvs.Length; i++)
            {
                float fu = u1 > u0 ? (vanillaUvs[i].x - u0) / (u1 - u0) : 0f, fv = v1 > v0 ? (vanillaUvs[i].y - v0) / (v1 - v0) : 0f;
                uvs[i] = new Vector2((r.x + fu * r.width) / width, (r.y + fv * r.height) / height);
            }
        }

        /// <summary>An enlarged sprite's corners, grown by its replacement's size about its anchor
        /// (bottom centre unless tagged). False when it was not enlarged or its quad is flat.</summary>
        public static bool ExpandedPositions(Vector3[] vanilla, Vector3[] positions, AtlasExpansionPlan plan, string name, bool flipped)
        {
            if (!plan.Growth.TryGetValue(name, out var g)) return false;
            float x0 = vanilla.Min(p => p.x), x1 = vanilla.Max(p => p.x), y0 = vanilla.Min(p => p.y), y1 = vanilla.Max(p => p.y);
            if (x1 <= x0 || y1 <= y0) return false;
            float w = (x1 - x0) * g.X, h = (y1 - y0) * g.Y, cx = (x0 + x1) / 2f, cy = (y0 + y1) / 2f;
            float nx0, ny0;
            if (IOUtil.TryParsePivotAnchor(g.Anchor, out int px, out int py))
            {
                // The tag names the pixel of the file the sprite's origin sits on, from its top left.
                float perPixel = w / g.PixelWidth;
                nx0 = -px * perPixel;
                ny0 = py * perPixel - h;
            }
            else switch (g.Anchor)
            {
                case "top-center": nx0 = cx - w / 2f; ny0 = y1 - h; break;
                case "left-center": nx0 = x0; ny0 = cy - h / 2f; break;
                case "right-center": nx0 = x1 - w; ny0 = cy - h / 2f; break;
                case "center": nx0 = cx - w / 2f; ny0 = cy - h / 2f; break;
                default: nx0 = cx - w / 2f; ny0 = y0; break;
            }
            for (int i = 0; i < vanilla.Length; i++)
                positions[i] = new Vector3(nx0 + (vanilla[i].x - x0) / (x1 - x0) * w, ny0 + (vanilla[i].y - y0) / (y1 - y0) * h, vanilla[i].z);
            return true;
        }

        /// <summary>The key a collection's cached results are filed under.</summary>
        public static string AssetKeyOf(tk2dSpriteCollectionData coll) =>
            coll == null ? "" : string.IsNullOrEmpty(coll.assetName) ? coll.name : coll.assetName;
    }
}
