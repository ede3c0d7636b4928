/*
 * Replaces the game's Unity sprites (SpriteRenderer sprites cut from a Texture2D, "T2D") with
 * PNG files: a loose file Sprites/T2D/<texture>/<sprite>.png replaces one sprite, a whole sheet
 * Spritesheets/T2D/<texture>.png replaces every sprite cut from that texture, at the same
 * rectangles. The working folder is searched before the enabled packs, in pack order. A
 * replacement keeps the vanilla sprite's pivot and pixels per unit; each renderer's vanilla
 * sprite is remembered, so a removed file gives it back. Decoded files are cached until the
 * next full pass; BeginDecodeAhead fills that cache before a pass.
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
    internal static class T2DLoader
    {
        private static readonly Dictionary<SpriteRenderer, Sprite> _vanilla = new Dictionary<SpriteRenderer, Sprite>();
        private static readonly HashSet<Sprite> _ours = new HashSet<Sprite>();
        private static readonly Dictionary<string, Texture2D> _decoded = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> _sheetsApplied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Sheets are swapped within a pass, never across frames.</summary>
        internal static bool SwappingSheets => false;
        /// <summary>Decoding ahead runs within BeginDecodeAhead, never across frames.</summary>
        internal static bool DecodingAhead => false;
        internal static int AheadDone { get; private set; }
        internal static int AheadTotal { get; private set; }
        internal static string AheadCurrent { get; private set; }
        internal static int SheetsDone { get; private set; }
        internal static int SheetsTotal { get; private set; }

        internal static int LoadedT2DSpriteCount => _vanilla.Count(kv => kv.Key != null && _ours.Contains(kv.Key.sprite));
        internal static int SpritesheetOverrideCount => _sheetsApplied.Count;

        /// <summary>The vanilla textures that replacements now stand for, as GPU memory.</summary>
        internal static long OriginalTextureVramBytes =>
            _vanilla.Where(kv => kv.Key != null && _ours.Contains(kv.Key.sprite)).Select(kv => kv.Value.texture).Distinct()
                .Sum(t => t == null ? 0L : (long)t.width * t.height * 4);
        /// <summary>The decoded replacement files kept for the next pass.</summary>
        internal static long OriginalTextureDataBytes => _decoded.Values.Where(t => t != null).Sum(t => (long)t.width * t.height * 4);

        private static IEnumerable<string> Roots() =>
            new[] { Plugin.BasePath }.Concat(PackManager.ActivePackPaths);

        private static string LooseFile(string root, string clean, string sprite) =>
            Path.Combine(root, "Sprites", "T2D", clean, sprite + ".png");

        private static string SheetFile(string root, string clean) =>
            Path.Combine(root, "Spritesheets", "T2D", clean + ".png");

        private static string FindLoose(string clean, string sprite) =>
            Roots().Select(r => LooseFile(r, clean, sprite)).FirstOrDefault(File.Exists);

        private static string FindSheet(string clean) =>
            Roots().Select(r => SheetFile(r, clean)).FirstOrDefault(File.Exists);

        private static string Clean(Texture tex) => T2DUtil.CleanTextureName(tex.name) ?? tex.name;

        private static Texture2D Decode(string file)
        {
            if (_decoded.TryGetValue(file, out Texture2D t) && t != null) return t;
            t = SpriteLoader.Decode(file);
            if (t == null) return null;
            t.name = Path.GetFileNameWithoutExtension(file);
            return _decoded[file] = t;
        }

        /// <summary>The live renderers and the vanilla sprite behind each.</summary>
        private static IEnumerable<(SpriteRenderer, Sprite)> SceneSprites()
        {
            foreach (SpriteRenderer r in Object.FindObjectsOfType<SpriteRenderer>(true))
            {
                Sprite v = _vanilla.TryGetValue(r, out Sprite known) ? known : r.sprite;
                if (v != null && v.texture != null && !_ours.Contains(v)) yield return (r, v);
            }
        }

        /// <summary>The whole pass: every sprite renderer gets its replacement or its vanilla sprite back.</summary>
        internal static void ReloadSpritesInScene(bool imagesStage = false)
        {
            if (AheadTotal == 0) _decoded.Clear();
            _sheetsApplied.Clear();
            var sheets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (r, v) in SceneSprites().ToList())
            {
                Apply(r, v);
                if (FindSheet(Clean(v.texture)) != null) sheets.Add(Clean(v.texture));
            }
            SheetsTotal = SheetsDone = sheets.Count;
            ResetAhead();
        }

        private static void Apply(SpriteRenderer r, Sprite vanilla)
        {
            string clean = Clean(vanilla.texture);
            Sprite repl = null;
            string loose = FindLoose(clean, vanilla.name);
            Texture2D tex = loose != null ? Decode(loose) : null;
            var pivot = new Vector2(vanilla.pivot.x / vanilla.rect.width, vanilla.pivot.y / vanilla.rect.height);
            if (tex != null)
                repl = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), pivot, vanilla.pixelsPerUnit);
            else
            {
                string sheet = FindSheet(clean);
                Texture2D sheetTex = sheet != null ? Decode(sheet) : null;
                if (sheetTex != null && sheetTex.width == vanilla.texture.width && sheetTex.height == vanilla.texture.height)
                {
                    repl = Sprite.Create(sheetTex, vanilla.textureRect, pivot, vanilla.pixelsPerUnit);
                    _sheetsApplied.Add(clean);
                }
            }
            Sprite shown = r.sprite;
            if (repl != null)
            {
                repl.name = vanilla.name;
                _vanilla[r] = vanilla;
                _ours.Add(repl);
                r.sprite = repl;
            }
            else if (_vanilla.ContainsKey(r))
            {
                r.sprite = vanilla;
                _vanilla.Remove(r);
            }
            if (shown != null && shown != r.sprite && _ours.Remove(shown)) Object.Destroy(shown);
        }

        /// <summary>
        /// Re-applies only the sprites that changed loose files name. False when a change is not a
        /// loose T2D file, so the caller runs the whole pass.
        /// </summary>
        internal static bool TryTargetedReload(List<string> changes)
        {
            if (changes == null || changes.Count == 0) return false;
            var wanted = new HashSet<(string, string)>();
            foreach (string file in changes)
            {
                string dir = Path.GetDirectoryName(file);
                if (!string.Equals(Path.GetFileName(Path.GetDirectoryName(dir)), "T2D", StringComparison.OrdinalIgnoreCase)) return false;
                _decoded.Remove(file);
                wanted.Add((Path.GetFileName(dir), Path.GetFileNameWithoutExtension(file)));
            }
            foreach (var (r, v) in SceneSprites().ToList())
                if (wanted.Contains((Clean(v.texture), v.name))) Apply(r, v);
            return true;
        }

        /// <summary>Forgets the renderers of unloaded scenes.</summary>
        internal static void OnSceneLoaded()
        {
            foreach (SpriteRenderer gone in _vanilla.Keys.Where(r => r == null).ToList()) _vanilla.Remove(gone);
            _ours.RemoveWhere(s => s == null);
        }

        internal static void BeginDecodeAhead()
        {
            var files = SceneSprites().Select(p => p.Item2).Distinct()
                .Select(v => FindLoose(Clean(v.texture), v.name) ?? FindSheet(Clean(v.texture)))
                .Where(f => f != null).Distinct().ToList();
            AheadTotal = files.Count;
            AheadDone = 0;
            foreach (string f in files)
            {
                AheadCurrent = Path.GetFileName(f);
                _decoded.Remove(f);
                Decode(f);
                AheadDone++;
            }
        }

        internal static void ResetAhead()
        {
            AheadDone = AheadTotal = 0;
            AheadCurrent = null;
        }

        /// <summary>After sheet files were rewritten (edge cleaning), the next pass reads them again.</summary>
        internal static void ForgetAppliedSheets()
        {
            _sheetsApplied.Clear();
            _decoded.Clear();
        }

        /// <summary>The cursor is not drawn from a T2D sprite this loader replaces, so there is nothing to put back.</summary>
        internal static void RefreshSubstitutedCursor()
        {
        }

        internal static bool IsOurSprite(Sprite sprite) => sprite != null && _ours.Contains(sprite);

        /// <summary>A vanilla sprite in the scene cut from the texture named <paramref name="rawTex"/>.</summary>
        internal static Sprite FindSceneSprite(string rawTex, string spriteName) =>
            SceneSprites().Select(p => p.Item2).FirstOrDefault(v => v.texture.name == rawTex && v.name == spriteName);

        internal static List<T2DSceneEntry> GetSceneTextureEntries()
        {
            var list = new List<T2DSceneEntry>();
            foreach (var g in SceneSprites().Select(p => p.Item2).GroupBy(v => v.texture))
            {
                Texture2D tex = g.Key;
                string clean = Clean(tex);
                var names = g.Select(v => v.name).Distinct().OrderBy(n => n, StringComparer.Ordinal).ToList();
                list.Add(new T2DSceneEntry
                {
                    RawName = tex.name, CleanName = clean, DisplayName = clean, SpriteNames = names,
                    NativeTexture = tex, Width = tex.width, Height = tex.height,
                    IsT2D = names.Count > 1 || g.Any(v => (int)v.textureRect.width < tex.width || (int)v.textureRect.height < tex.height),
                    LoadedIndividualCount = names.Count(n => FindLoose(clean, n) != null),
                    HasSpritesheetOverride = FindSheet(clean) != null,
                });
            }
            return list.OrderBy(e => !e.IsT2D).ThenBy(e => e.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
        }

        internal static string VramReport() =>
            $"T2D {LoadedT2DSpriteCount} sprite(s) replaced, {SpritesheetOverrideCount} sheet(s), " +
            $"{OriginalTextureDataBytes >> 20} MB decoded";

        internal static string DescribeRendererState(SpriteRenderer sr)
        {
            if (sr == null) return "[T2D] no renderer";
            Sprite v = _vanilla.TryGetValue(sr, out Sprite known) ? known : sr.sprite;
            if (v == null || v.texture == null) return $"[T2D] {sr.name}: no sprite";
            string clean = Clean(v.texture);
            return $"[T2D] {sr.name}: sprite '{v.name}' of '{v.texture.name}' ({v.texture.width}x{v.texture.height}), " +
                   (IsOurSprite(sr.sprite) ? "replaced" : "vanilla") +
                   $"; loose file {FindLoose(clean, v.name) ?? "none"}; sheet {FindSheet(clean) ?? "none"}";
        }

        /// <summary>The texture of a plain mesh, not a tile of a tile map.</summary>
        internal static Texture2D PlainMeshTexture(MeshRenderer mr, HashSet<Transform> tileRoots)
        {
            if (mr == null) return null;
            if (tileRoots != null)
                for (Transform t = mr.transform; t != null; t = t.parent)
                    if (tileRoots.Contains(t)) return null;
            return mr.sharedMaterial != null ? mr.sharedMaterial.mainTexture as Texture2D : null;
        }

        /// <summary>The texture a material scrolls over its surface, if its shader is a scrolling one.</summary>
        internal static Texture2D ScrollTexture(Material mat)
        {
            if (mat == null || mat.shader == null || mat.shader.name.IndexOf("Scroll", StringComparison.OrdinalIgnoreCase) < 0) return null;
            return mat.mainTexture as Texture2D;
        }

        internal static HashSet<Transform> TileMapRenderRoots()
        {
            var roots = new HashSet<Transform>();
            foreach (tk2dTileMap map in Object.FindObjectsByType<tk2dTileMap>(FindObjectsSortMode.None))
                if (map != null && map.renderData != null) roots.Add(map.renderData.transform);
            return roots;
        }

        /// <summary>The vanilla textures in the scene that a whole-sheet replacement stands for; their clean names go into <paramref name="names"/>.</summary>
        internal static List<Texture2D> ActiveSheetTextures(HashSet<string> names)
        {
            var list = new List<Texture2D>();
            foreach (Texture2D tex in SceneSprites().Select(p => p.Item2.texture).Distinct())
                if (FindSheet(Clean(tex)) != null) { list.Add(tex); names.Add(Clean(tex)); }
            return list;
        }

        /// <summary>
        /// Cuts a whole-sheet replacement into loose files, one per sprite of the texture in the
        /// scene, under the convert folder's T2D/&lt;texture&gt;/. With onlyChanged, sprites whose
        /// pixels equal the vanilla sheet's are not written, and a loose file left from before for
        /// them is removed.
        /// </summary>
        internal static (int, int, int) ConvertActiveSheet(Texture2D tex, bool onlyChanged, HashSet<string> reachedT2D)
        {
            string clean = Clean(tex);
            string sheet = FindSheet(clean);
            int written = 0, identical = 0, removed = 0;
            if (sheet == null) return (0, 0, 0);
            reachedT2D.Add(clean);
            Texture2D repl = Decode(sheet);
            if (repl == null || repl.width != tex.width || repl.height != tex.height) return (0, 0, 0);
            foreach (Sprite v in SceneSprites().Select(p => p.Item2).Where(v => v.texture == tex).Distinct())
            {
                Rect r = v.textureRect;
                Texture2D cut = T2DDumper.Readable(repl, r);
                string path = Path.Combine(SpriteDumper.ConvertPath, "T2D", clean, T2DUtil.SanitizeForFilesystem(v.name) + ".png");
                try
                {
                    if (onlyChanged)
                    {
                        Texture2D van = T2DDumper.Readable(tex, r);
                        bool same = van.GetPixels32().SequenceEqual(cut.GetPixels32());
                        Object.Destroy(van);
                        if (same) { if (File.Exists(path)) { File.Delete(path); removed++; } continue; }
                    }
                    byte[] png = cut.EncodeToPNG();
                    if (File.Exists(path) && File.ReadAllBytes(path).SequenceEqual(png)) { identical++; continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, png);
                    written++;
                }
                finally { Object.Destroy(cut); }
            }
            return (written, identical, removed);
        }

        /// <summary>Sheet files no conversion reached: their name, their file, and whether a texture of that name is in the scene.</summary>
        internal static IEnumerable<(string, string, bool)> UnconvertedSheets(HashSet<string> reachedT2D, HashSet<string> textures)
        {
            foreach (string root in Roots())
            {
                string dir = Path.Combine(root, "Spritesheets", "T2D");
                if (!Directory.Exists(dir)) continue;
                foreach (string file in Directory.GetFiles(dir, "*.png"))
                {
                    string name = Path.GetFileNameWithoutExtension(file);
                    if (!reachedT2D.Contains(name)) yield return (name, file, textures.Contains(name));
                }
            }
        }
    }
}
