using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Stitchwork.GUI;
using Stitchwork.Util;
using Unity.Collections;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Stitchwork.Packs;

// Cleans a pack's own PNGs. A fully transparent texel that is light in colour and touches visible
// art still contributes its colour to every bilinear sample crossing the edge, so the art shows a
// pale fringe in game although it looks clean in an image editor.
//
// Each file with such edges gets its transparent texels colour-bled from their visible neighbours
// (alpha stays 0) and is written back. The original is copied into a backup folder first, and a
// file that cannot be read, decoded to RGBA32 or written is left as it is.
internal static class EdgeCleaner
{
    /// <summary>
    /// True from the start of a run until its finally block; a Clean started meanwhile ends at
    /// once.
    /// </summary>
    internal static bool Running { get; private set; }
    internal static int Total { get; private set; }
    /// <summary>
    /// Counts every scanned file, cleaned or not, so Processed reaches Total at the end of a run.
    /// </summary>
    internal static int Processed { get; private set; }
    // The file being worked on right now, as the pack's own relative path; null outside a run.
    internal static string Current { get; private set; }
    // Time.realtimeSinceStartup when the run began.
    internal static float StartedAt { get; private set; }

    // A texel counts as a light edge only when it is fully transparent and this close to white in
    // every channel. A texel with nonzero alpha is ordinary anti-aliasing and does not count.
    private const byte NearWhite = 192;

    // A file needs at least this many flagged texels to count as a defect rather than noise, so a
    // single stray white pixel next to an edge does not get the file rewritten.
    private const int LightPixelsToFlag = 4;

    // Work done per frame before the run yields, so the game keeps rendering during a run.
    private const float FrameBudgetMs = 8f;

    /// <summary>
    /// Only PNGs under the pack's content roots; a missing root is skipped. The case-insensitive
    /// sort keeps the order the same across file systems.
    /// </summary>
    internal static List<string> Pngs(string packPath)
    {
        List<string> files = [];
        foreach (string root in PackLayout.ContentRoots)
        {
            string dir = Path.Combine(packPath, root);
            if (Directory.Exists(dir)) files.AddRange(Directory.GetFiles(dir, "*.png", SearchOption.AllDirectories));
        }
        files.Sort(StringComparer.OrdinalIgnoreCase);
        return files;
    }

    // False for a file that cannot be read or does not decode to RGBA32.
    internal static bool HasLightEdges(string path, Texture2D tex)
    {
        // Decode leaves the decoded image in tex, which Clean then reads and rewrites without
        // loading the file again.
        if (!Decode(path, tex, out _)) return false;

        var px = tex.GetPixelData<Color32>(0);
        int w = tex.width, h = tex.height, flagged = 0;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                Color32 p = px[y * w + x];
                // The cheap colour tests run first, so neighbours are only examined for
                // candidates, and the scan stops as soon as LightPixelsToFlag is reached.
                if (p.a == 0 && p.r >= NearWhite && p.g >= NearWhite && p.b >= NearWhite
                    && TouchesVisible(px, w, h, x, y) && ++flagged >= LightPixelsToFlag) return true;
            }
        return false;
    }

    // RGBA32 so the alpha channel survives both the decode and the encode.
    internal static Texture2D NewWorkTexture() => new Texture2D(2, 2, TextureFormat.RGBA32, false);

    // Cleans every PNG of the pack that has light edges. done gets the cleaned files, the files
    // that could not be written and the number of PNGs scanned; when nothing needed cleaning the
    // lists are empty and the callback still runs. Does nothing while another run is going.
    internal static IEnumerator Clean(PackInfo pack, Action<List<string>, List<string>, int> done)
    {
        // The done callback is not invoked for a run refused here.
        if (Running) yield break;
        Running = true;

        var files = Pngs(pack.Path);
        Total = files.Count;
        Processed = 0;
        Current = null;
        StartedAt = Time.realtimeSinceStartup;

        var tex = NewWorkTexture();
        // File.Copy below refuses to overwrite, so an existing backup at the same path makes that
        // file fail instead of replacing the first original.
        string backup = Path.Combine(Plugin.BasePath, "Backups", "clean-edges",
            SafeName(pack.Name) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        var cleaned = new List<string>();
        var failed = new List<string>();
        var clock = Stopwatch.StartNew();
        var frame = Stopwatch.StartNew();

        try
        {
            // Reused for every file of the same texel count; reallocated only when the size
            // differs.
            Color32[] buffer = null;
            foreach (string path in files)
            {
                // Every path from Pngs starts with pack.Path, so cutting that prefix leaves the
                // path inside the pack.
                string rel = path.Substring(pack.Path.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Reported with '/' on every platform.
                Current = rel.Replace(Path.DirectorySeparatorChar, '/');
                if (HasLightEdges(path, tex))
                {
                    var px = tex.GetPixelData<Color32>(0);
                    // Bleed needs a dst exactly as long as the image.
                    if (buffer == null || buffer.Length != px.Length) buffer = new Color32[px.Length];

                    // When bleeding changes no texel the file is neither backed up nor rewritten.
                    if (Bleed(px, tex.width, tex.height, buffer) > 0)
                    {
                        // The original is copied into the backup folder before the file is
                        // rewritten, so undoing is copying a file back.
                        try
                        {
                            // If the copy throws, the write below never runs, so an original is
                            // never lost without a backup.
                            string copy = IOUtil.LongSafe(Path.Combine(backup, rel));
                            Directory.CreateDirectory(Path.GetDirectoryName(copy));
                            File.Copy(IOUtil.LongSafe(path), copy, false);

                            // Replaces the decoded image with the bled texels before encoding.
                            tex.SetPixelData(buffer, 0);
                            ReloadToast.Quiet(path);
                            File.WriteAllBytes(IOUtil.LongSafe(path), ImageConversion.EncodeToPNG(tex));
                            cleaned.Add(Current);
                        }
                        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                        {
                            // The file is reported by name and the run goes on with the next one.
                            failed.Add(Current);
                            Plugin.Logger.LogWarning($"[CleanEdges] '{rel}' not cleaned: {e.Message}");
                        }
                    }
                }

                Processed++;

                // Budget checked after the work, so the first file always runs ahead of a yield.
                if (frame.Elapsed.TotalMilliseconds >= FrameBudgetMs)
                {
                    yield return null;
                    // Restarted after the resume so the budget counts only this frame's work.
                    frame.Restart();
                }
            }
        }
        finally
        {
            // Runs also when an exception escapes the loop, so the texture is released and a later
            // run can start.
            UnityEngine.Object.Destroy(tex);
            Running = false;
            Current = null;
        }

        Plugin.Logger.LogInfo($"[CleanEdges] '{pack.Name}': {cleaned.Count} of {Total} PNG(s) cleaned in "
            + $"{clock.ElapsedMilliseconds} ms{(failed.Count > 0 ? $", {failed.Count} not written (see the warnings)" : "")}"
            + (cleaned.Count > 0 ? $"; originals in {backup}" : ""));

        // Total is the number of PNGs scanned.
        done?.Invoke(cleaned, failed, Total);
    }

    // Colour-bleeds each fully transparent texel from its visible neighbours, weighted by their
    // alpha, into dst; alpha stays 0 and src is left as it is. Returns how many texels changed.
    internal static int Bleed(NativeArray<Color32> src, int w, int h, Color32[] dst)
    {
        // Example: a transparent texel next to (255,0,0) with alpha 255 and (0,0,255) with alpha
        // 85 gets red 65025/340 = 191 and blue 21675/340 = 63, division truncating.
        int changed = 0;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                Color32 p = src[i];
                // Copied first so visible texels and texels without visible neighbours reach dst
                // unchanged.
                dst[i] = p;
                if (p.a != 0) continue;

                long r = 0, g = 0, b = 0, total = 0;
                for (int dy = -1; dy <= 1; dy++)
                {
                    int y2 = y + dy;
                    if (y2 < 0 || y2 >= h) continue;
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        int x2 = x + dx;
                        if ((dx == 0 && dy == 0) || x2 < 0 || x2 >= w) continue;
                        Color32 n = src[y2 * w + x2];
                        if (n.a == 0) continue;
                        r += (long)n.r * n.a;
                        g += (long)n.g * n.a;
                        b += (long)n.b * n.a;
                        total += n.a;
                    }
                }
                // No visible neighbour: the texel keeps its colour.
                if (total == 0) continue;

                var c = new Color32((byte)(r / total), (byte)(g / total), (byte)(b / total), 0);
                // A texel already equal to the average is not counted as changed.
                if (c.r != p.r || c.g != p.g || c.b != p.b) { dst[i] = c; changed++; }
            }
        return changed;
    }

    /// <summary>
    /// True when any of the up to eight neighbours inside the image has nonzero alpha.
    /// </summary>
    private static bool TouchesVisible(NativeArray<Color32> px, int w, int h, int x, int y)
    {
        for (int dy = -1; dy <= 1; dy++)
        {
            int y2 = y + dy;
            if (y2 < 0 || y2 >= h) continue;
            for (int dx = -1; dx <= 1; dx++)
            {
                int x2 = x + dx;
                if ((dx == 0 && dy == 0) || x2 < 0 || x2 >= w) continue;
                if (px[y2 * w + x2].a != 0) return true;
            }
        }
        return false;
    }

    private static bool Decode(string path, Texture2D tex, out byte[] bytes)
    {
        try { bytes = File.ReadAllBytes(IOUtil.LongSafe(path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { bytes = null; return false; }
        // LoadImage resizes tex to the image; a result in any format other than RGBA32 is refused,
        // since the cleaning writes RGBA32 data back.
        return ImageConversion.LoadImage(tex, bytes, false) && tex.format == TextureFormat.RGBA32;
    }

    // Pack names are free text and can contain characters the file system refuses.
    private static string SafeName(string name)
    {
        // Each refused character becomes '_'.
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name;
    }
}
