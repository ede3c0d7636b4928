/*
 * Writes the game's Unity sprites and sprite sheets to PNG files, for pack makers to edit: a sprite
 * of a sheet to Dumps/T2D/<texture>/<sprite>.png, a standalone texture to Dumps/T2D/_standalone/,
 * a whole sheet to Dumps/T2D/_sheets/<texture>[<w>x<h>].png. A file already there is never
 * overwritten. Dumps of older versions sit under Dumps/Sprites/T2D and are still found.
 */
using System.IO;
using Stitchwork.Util;
using UnityEngine;

namespace Stitchwork.Handlers
{
    internal static class T2DDumper
    {
        internal static string DumpPath => Path.Combine(SpriteDumper.DumpPath, "T2D");
        internal static string StandaloneDumpPath => Path.Combine(DumpPath, "_standalone");
        internal static string SheetDumpPath => Path.Combine(DumpPath, "_sheets");
        internal static string LegacyDumpPath => Path.Combine(SpriteDumper.SpriteDumpPath, "T2D");

        /// <summary>Where a sheet of this size is written: its clean name with a size tag.</summary>
        internal static string SheetDumpWriteTarget(string cleanName, int width, int height) =>
            Path.Combine(SheetDumpPath, $"{cleanName}[{width}x{height}].png");

        internal static string FindSheetDump(string cleanName, int width, int height)
        {
            string path = SheetDumpWriteTarget(cleanName, width, height);
            return File.Exists(path) ? path : null;
        }

        internal static string FindSheetDumpWithLegacy(string cleanName, int width, int height)
        {
            string legacy = Path.Combine(LegacyDumpPath, "_sheets", cleanName + ".png");
            return FindSheetDump(cleanName, width, height) ?? (File.Exists(legacy) ? legacy : null);
        }

        /// <summary>Writes a whole sheet; false when its dump is already there.</summary>
        internal static bool DumpAtlasTexture(Texture2D tex)
        {
            if (tex == null) return false;
            string clean = T2DUtil.CleanTextureName(tex.name) ?? "unnamed";
            string path = SheetDumpWriteTarget(clean, tex.width, tex.height);
            if (File.Exists(path)) return false;
            return Write(path, Readable(tex, new Rect(0, 0, tex.width, tex.height)));
        }

        /// <summary>Writes one sprite's pixels; false when its dump is already there or it has no texture.</summary>
        internal static bool HandleDump(Sprite sprite)
        {
            if (sprite == null || sprite.texture == null) return false;
            Texture2D tex = sprite.texture;
            Rect r = sprite.textureRect;
            bool standalone = (int)r.width == tex.width && (int)r.height == tex.height;
            string path = standalone
                ? Path.Combine(StandaloneDumpPath, T2DUtil.SanitizeForFilesystem(tex.name) + ".png")
                : Path.Combine(DumpPath, T2DUtil.CleanTextureName(tex.name) ?? "unnamed", T2DUtil.SanitizeForFilesystem(sprite.name) + ".png");
            if (File.Exists(path)) return false;
            return Write(path, Readable(tex, r));
        }

        /// <summary>A readable copy of a rectangle of a texture, read back through a render texture.</summary>
        internal static Texture2D Readable(Texture tex, Rect r)
        {
            RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height);
            RenderTexture prev = RenderTexture.active;
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            var copy = new Texture2D((int)r.width, (int)r.height, TextureFormat.RGBA32, false);
            copy.ReadPixels(r, 0, 0);
            copy.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            return copy;
        }

        private static bool Write(string path, Texture2D copy)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, copy.EncodeToPNG());
                return true;
            }
            catch (IOException e)
            {
                Plugin.Logger.LogWarning($"[T2DDump] {path}: {e.Message}");
                return false;
            }
            finally
            {
                Object.Destroy(copy);
            }
        }
    }
}
