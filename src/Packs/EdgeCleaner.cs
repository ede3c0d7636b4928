/*
 * Finds near-white colour left in fully transparent pixels at the edge of a PNG's visible shape
 * and replaces it with the colour of the visible neighbours. Clean runs as a coroutine over the
 * list from Pngs. For each file, HasLightEdges decodes into one reused texture and leaves the
 * pixels there, and Bleed reads them. Each file it changes is backed up and then rewritten. The
 * static progress properties are reset when a run starts and updated per file, and Running stops a
 * second run from starting while one is active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stitchwork.GUI;
using Stitchwork.Util;
using Unity.Collections;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Stitchwork.Packs
{
    /// <summary>Fixes light halo edges in a pack's PNGs.</summary>
    ///
    /// <remarks>
    /// <para>Each pixel outside the alpha mask takes the average of the visible pixels around it,
    /// weighted by alpha; pixels that touch no visible one keep theirs. Only PNGs with enough
    /// near-white invisible pixels beside visible ones are rewritten, and their originals are
    /// backed up first.</para></remarks>
    internal static class EdgeCleaner
    {
        /// <summary>
        /// A transparent pixel counts as light only when its alpha is exactly zero and red, green
        /// and blue are all at least this value.
        /// </summary>
        private const byte NearWhite = 192;

        /// <summary>
        /// With this threshold, a file with three light edge pixels is left alone and a file with
        /// four is cleaned.
        /// </summary>
        private const int LightPixelsToFlag = 4;
        /// <summary>
        /// The budget is checked only after a whole file, so one large image can push a frame past
        /// it.
        /// </summary>
        private const float FrameBudgetMs = 8f;

        internal static bool Running { get; private set; }

        /// <summary>PNGs dealt with so far and the pack's total, for the dashboard's counter.</summary>
        internal static int Total { get; private set; }

        internal static int Processed { get; private set; }

        /// <summary>The pack-relative path being worked on.</summary>
        internal static string Current { get; private set; }

        internal static float StartedAt { get; private set; }

        /// <summary>Every PNG under the content roots of <paramref name="packPath"/>, sorted.</summary>
        internal static List<string> Pngs(string packPath)
        {
            // These are full paths that begin with packPath, and Clean relies on that when it cuts
            // off the pack-relative part. Content roots that don't exist are skipped.
            var all = new List<string>();
            foreach (string root in PackLayout.ContentRoots)
            {
                string dir = Path.Combine(packPath, root);
                if (Directory.Exists(dir)) all.AddRange(Directory.GetFiles(dir, "*.png", SearchOption.AllDirectories));
            }
            all.Sort(StringComparer.OrdinalIgnoreCase); // the same order on every run
            return all;
        }

        /// <summary>True if the PNG decodes and at least <see cref="LightPixelsToFlag"/> invisible
        /// pixels touching visible ones are near white.</summary>
        internal static bool HasLightEdges(string path, Texture2D tex)
        {
            // A file that fails to decode counts as having no light edges, so unreadable or padded
            // files are never rewritten.
            if (!Decode(path, tex, out byte[] _)) return false;

            NativeArray<Color32> px = tex.GetPixelData<Color32>(0);
            int w = tex.width, h = tex.height;
            int found = 0;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[y * w + x];
                    if (c.a != 0 || c.r < NearWhite || c.g < NearWhite || c.b < NearWhite) continue;
                    if (!TouchesVisible(px, w, h, x, y)) continue;
                    // The scan returns as soon as the count reaches the threshold, without reading
                    // the rest of the image.
                    if (++found >= LightPixelsToFlag) return true;
                }
            }
            return false;
        }

        /// <summary>An RGBA32 2x2 texture to decode a PNG into; LoadImage resizes it.</summary>
        internal static Texture2D NewWorkTexture() =>
            new Texture2D(2, 2, TextureFormat.RGBA32, false);

        /// <summary>Cleans everything under the pack, yielding into the frame budget.</summary>
        /// <param name="pack">The pack; its activation is the caller's business.</param>
        /// <param name="done">Called with the pack-relative paths of the files that were rewritten,
        /// the ones a write failed on, and how many PNGs were scanned. Not called when another
        /// scan is already running.</param>
        internal static IEnumerator Clean(PackInfo pack, Action<List<string>, List<string>, int> done)
        {
            // A second call while a run is active ends at once, without touching the progress
            // counters or calling done.
            if (Running) yield break;
            Running = true;

            List<string> files = Pngs(pack.Path);
            Total = files.Count;
            Processed = 0;
            Current = null;
            StartedAt = Time.realtimeSinceStartup;

            // One texture serves every file, because LoadImage resizes it for each image. The
            // finally block destroys it.
            Texture2D tex = NewWorkTexture();
            // Each run gets its own backup folder, named from the pack name (with characters that
            // are invalid in file names replaced) and the local time to the second.
            string backup = Path.Combine(Plugin.BasePath, "Backups", "clean-edges",
                SafeName(pack.Name) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            var cleaned = new List<string>();
            var failed = new List<string>();

            var clock = System.Diagnostics.Stopwatch.StartNew();
            var frame = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // The buffer is reused and reallocated only when the pixel count changes, so a run
                // of 256x256 sprites shares one array of 65536 entries.
                Color32[] buffer = null;
                foreach (string path in files)
                {
                    // Stripping the pack path and the leading separators gives the path relative
                    // to the pack, which is also the file's place inside the backup folder.
                    string rel = path.Substring(pack.Path.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    Current = rel.Replace(Path.DirectorySeparatorChar, '/');

                    if (HasLightEdges(path, tex))
                    {
                        // These are the pixels that HasLightEdges has just decoded into tex, so
                        // these two calls must stay in this order.
                        NativeArray<Color32> src = tex.GetPixelData<Color32>(0);
                        if (buffer == null || buffer.Length != src.Length) buffer = new Color32[src.Length];
                        // If no pixel's colour would change, the file is neither backed up nor
                        // rewritten.
                        if (Bleed(src, tex.width, tex.height, buffer) > 0)
                        {
                            try
                            {
                                string backupFile = IOUtil.LongSafe(Path.Combine(backup, rel));
                                Directory.CreateDirectory(Path.GetDirectoryName(backupFile));
                                // With overwrite off, an existing backup file throws an
                                // IOException, which the catch handles before the original is
                                // touched. The original is rewritten only after its backup copy
                                // succeeds.
                                File.Copy(IOUtil.LongSafe(path), backupFile, false);

                                tex.SetPixelData(buffer, 0, 0);
                                ReloadToast.Quiet(path); // the write below is deliberate, not an edit in progress
                                File.WriteAllBytes(IOUtil.LongSafe(path), ImageConversion.EncodeToPNG(tex));
                                cleaned.Add(Current);
                            }
                            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                            {
                                failed.Add(Current);
                                Plugin.Logger.LogWarning($"[CleanEdges] '{rel}' not cleaned: {ex.Message}");
                            }
                        }
                    }

                    Processed++;
                    // Once the frame's work passes the budget, the coroutine yields one frame and
                    // restarts the frame clock, so the next frame gets a full budget.
                    if (frame.Elapsed.TotalMilliseconds >= FrameBudgetMs) { yield return null; frame.Restart(); }
                }
            }
            finally
            {
                // This also runs when an exception leaves the loop, so the texture is released and
                // Running is cleared.
                Object.Destroy(tex);
                Running = false;
                Current = null;
            }

            Plugin.Logger.LogInfo($"[CleanEdges] '{pack.Name}': {cleaned.Count} of {Total} PNG(s) cleaned in " +
                $"{clock.ElapsedMilliseconds} ms" +
                (failed.Count > 0 ? $", {failed.Count} not written (see the warnings)" : "") +
                (cleaned.Count > 0 ? $"; originals in {backup}" : ""));
            // Reached only when the loop finishes normally; both lists hold pack-relative paths
            // with forward slashes.
            done?.Invoke(cleaned, failed, Total);
        }

        /// <summary>Writes the cleaned pixels into <paramref name="dst"/>; returns how many changed.</summary>
        internal static int Bleed(NativeArray<Color32> src, int w, int h, Color32[] dst)
        {
            // Only src is read, so a pixel filled in here never feeds a neighbour's average, and
            // one call spreads colour by a single pixel ring.
            int changed = 0;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    Color32 px = src[i];
                    dst[i] = px;
                    if (px.a != 0) continue; // visible pixels stay as they are

                    int rSum = 0, gSum = 0, bSum = 0, wSum = 0;
                    for (int oy = -1; oy <= 1; oy++)
                    {
                        int yy = y + oy;
                        if (yy < 0 || yy >= h) continue;
                        for (int ox = -1; ox <= 1; ox++)
                        {
                            int xx = x + ox;
                            if ((ox == 0 && oy == 0) || xx < 0 || xx >= w) continue;

                            Color32 n = src[yy * w + xx];
                            if (n.a == 0) continue;

                            // Each visible neighbour is weighted by its alpha. A sum stays small:
                            // eight neighbours at 255*255 each is 520200.
                            rSum += n.r * n.a; gSum += n.g * n.a; bSum += n.b * n.a; wSum += n.a;
                        }
                    }
                    // A transparent pixel with no visible neighbour keeps its colour.
                    if (wSum == 0) continue;

                    // Example: neighbours (255,0,0) at alpha 255 and (0,0,255) at alpha 85 give
                    // wSum 340, red 65025/340 = 191, blue 21675/340 = 63 (integer division
                    // truncates), and green 0. Alpha stays 0, so the pixel stays invisible.
                    var colour = new Color32(
                        (byte)(rSum / wSum), (byte)(gSum / wSum), (byte)(bSum / wSum), 0);
                    if (colour.r != px.r || colour.g != px.g || colour.b != px.b)
                    {
                        dst[i] = colour;
                        changed++;
                    }
                }
            }
            return changed;
        }

        /// <summary>
        /// Returns true when any of the up to eight neighbours has non-zero alpha; neighbours
        /// outside the image are skipped.
        /// </summary>
        private static bool TouchesVisible(NativeArray<Color32> px, int w, int h, int x, int y)
        {
            for (int oy = -1; oy <= 1; oy++)
            {
                int yy = y + oy;
                if (yy < 0 || yy >= h) continue;
                for (int ox = -1; ox <= 1; ox++)
                {
                    int xx = x + ox;
                    if ((ox == 0 && oy == 0) || xx < 0 || xx >= w) continue;
                    if (px[yy * w + xx].a != 0) return true;
                }
            }
            return false;
        }

        /// <summary>PNG bytes out and a decoded RGBA32 texture in; fails on anything unreadable,
        /// padded or not decodable.</summary>
        private static bool Decode(string path, Texture2D tex, out byte[] bytes)
        {
            try { bytes = File.ReadAllBytes(IOUtil.LongSafe(path)); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            { bytes = null; return false; }

            SpritePad.Kind kind = SpritePad.Read(bytes, out _, out _, out _);
            // Files that SpritePad classes as padded or unusable are never decoded or rewritten.
            if (kind == SpritePad.Kind.Padded || kind == SpritePad.Kind.Unusable) return false;
            // The pixels are later read as 4-byte Color32 values, so only a texture that is RGBA32
            // after loading is accepted.
            return ImageConversion.LoadImage(tex, bytes) && tex.format == TextureFormat.RGBA32;
        }

        private static string SafeName(string name) =>
            Path.GetInvalidFileNameChars().Aggregate(name, (current, c) => current.Replace(c, '_'));
    }
}
