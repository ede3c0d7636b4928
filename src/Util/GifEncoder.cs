using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Stitchwork.Util
{
    // Minimal GIF89a encoder: global 256-colour palette, per-frame graphics-control block
    // (delay + transparent index), NETSCAPE loop extension. Alpha-transparent pixels become the
    // reserved index 255; everything else is dithered to the nearest palette entry. The palette
    // comes from a colour histogram split by median cut.
    internal static class GifEncoder
    {
        /// <summary>
        /// Index 255 is never a palette colour: BuildPalette stops at 255 buckets, so opaque pixels
        /// map to indices 0..254.
        /// </summary>
        const int TransparentIndex = 255;
        /// <summary>
        /// This caps the median-cut bucket count, not the table size; the written table always has
        /// 256 entries.
        /// </summary>
        const int PaletteSize = 255; // 255 opaque + index 255 reserved transparent
        /// <summary>
        /// Keys are 24-bit colours, up to about 16.7 million of them, so the cache is bounded at
        /// about a million entries.
        /// </summary>
        const int NearestCacheCap = 1 << 20;

        /// <summary>
        /// Diffused error can push a channel outside 0..255, for example 250 plus 12 of carried
        /// error gives 262, which clamps to 255.
        /// </summary>
        static int Clamp8(int v) => v < 0 ? 0 : v > 255 ? 255 : v;

        // Each frame is a full-canvas RGBA buffer with bottom-up rows.
        public static void Write(string path, int width, int height,
            List<Color32[]> frames, int delayCs, Color32 matte)
        {
            // Reject an empty list here, before the file is created or truncated.
            if (frames == null || frames.Count == 0) throw new ArgumentException("no frames");
            // This changes the caller's rasters. It must run before BuildPalette so the histogram
            // sees the composited colours rather than the raw semi-transparent ones.
            MatteInPlace(frames, matte);
            var palette = BuildPalette(frames);
            // The palette is global, so one colour-to-index cache serves every frame.
            var cache = new Dictionary<int, byte>();
            using (var fs = new FileStream(IOUtil.LongSafe(path), FileMode.Create, FileAccess.Write))
            using (var bw = new BinaryWriter(fs))
            {
                // Header + logical screen descriptor.
                bw.Write(Encoding.ASCII.GetBytes("GIF89a"));
                // GIF stores the screen size as 16-bit little-endian fields, which is what
                // BinaryWriter writes.
                bw.Write((ushort)width);
                bw.Write((ushort)height);
                bw.Write((byte)0xF7); // global colour table flag + 8-bit colour resolution + table size 7 (256 entries)
                bw.Write((byte)TransparentIndex); // background colour index
                // A pixel aspect ratio of 0 means no aspect information.
                bw.Write((byte)0);
                // Global colour table.
                for (int i = 0; i < 256; i++)
                {
                    // The palette can have fewer than 256 entries, for example only one when every
                    // pixel is transparent. Padding slots, including 255, are written as black.
                    Color32 c = i < palette.Count ? palette[i] : new Color32(0, 0, 0, 255);
                    bw.Write(c.r); bw.Write(c.g); bw.Write(c.b);
                }
                // NETSCAPE 2.0 loop-count application extension (infinite loop).
                bw.Write(new byte[] { 0x21, 0xFF, 0x0B });
                // The 11-byte identifier plus authentication code matches the 0x0B block size
                // written above.
                bw.Write(Encoding.ASCII.GetBytes("NETSCAPE2.0"));
                // Sub-block of 3 bytes: sub-id 1, then loop count 0 as a little-endian ushort,
                // meaning loop forever, then the terminator.
                bw.Write(new byte[] { 0x03, 0x01, 0x00, 0x00, 0x00 });
                // Floyd–Steinberg error diffusion; errors are kept in sixteenths and only passed
                // on to opaque neighbours.
                var indices = new byte[width * height];
                var errCur = new int[width * 3]; // error arriving at the current row
                var errNext = new int[width * 3]; // error propagating to the next row below
                foreach (var raster in frames)
                {
                    // Per-frame graphics-control block: dispose=clear-to-background (2), delay, transparent index.
                    bw.Write(new byte[] { 0x21, 0xF9, 0x04, 0x09 });
                    // Delays of 0 or 1 hundredths of a second are raised to 2.
                    bw.Write((ushort)Mathf.Max(2, delayCs));
                    bw.Write((byte)TransparentIndex);
                    bw.Write((byte)0);
                    // Image descriptor, no local table.
                    bw.Write((byte)0x2C);
                    // Every frame covers the whole canvas at origin 0,0.
                    bw.Write((ushort)0); bw.Write((ushort)0); bw.Write((ushort)width); bw.Write((ushort)height);
                    // Packed field 0 means no local colour table and no interlacing.
                    bw.Write((byte)0);
                    // Error is reset per frame, so dithering never bleeds from one frame into the
                    // next.
                    Array.Clear(errCur, 0, errCur.Length);
                    // Indices are filled in output order, top row first, independent of the raster
                    // row.
                    int oi = 0;
                    for (int row = height - 1; row >= 0; row--) // GIF rows are top-down; raster rows are bottom-up.
                    {
                        // After the swap at the end of the previous row this array still holds
                        // that row's consumed error.
                        Array.Clear(errNext, 0, errNext.Length);
                        int rowBase = row * width;
                        // With bottom-up storage, the next output row down sits one row lower in
                        // memory. On the last output row this is negative, so no error goes
                        // downward.
                        int aboveBase = rowBase - width;
                        for (int col = 0; col < width; col++)
                        {
                            Color32 p = raster[rowBase + col];
                            // Transparent pixels neither consume nor pass on error; any error
                            // aimed at them is dropped.
                            if (p.a == 0) { indices[oi++] = TransparentIndex; continue; }
                            // Error is held in sixteenths, and +8 then >>4 rounds it. For example
                            // 24 (1.5) becomes 2, and -24 becomes -1.
                            int r = Clamp8(p.r + ((errCur[col * 3] + 8) >> 4));
                            int g = Clamp8(p.g + ((errCur[col * 3 + 1] + 8) >> 4));
                            int b = Clamp8(p.b + ((errCur[col * 3 + 2] + 8) >> 4));
                            byte idx = Nearest(r, g, b, palette, cache);
                            indices[oi++] = idx;
                            Color32 q = palette[idx];
                            // The error is measured from the clamped value, so clamping loses part
                            // of the correction.
                            int er = r - q.r, eg = g - q.g, eb = b - q.b; // Floyd–Steinberg 7/16 3/16 5/16 1/16
                            // The 7/16 share goes to the right neighbour on this row, which is
                            // read next.
                            if (col + 1 < width && raster[rowBase + col + 1].a != 0)
                            {
                                errCur[(col + 1) * 3] += er * 7; errCur[(col + 1) * 3 + 1] += eg * 7; errCur[(col + 1) * 3 + 2] += eb * 7;
                            }
                            if (aboveBase >= 0)
                            {
                                // The 3/16 share goes below-left, the 5/16 share straight below,
                                // and the 1/16 share below-right.
                                if (col > 0 && raster[aboveBase + col - 1].a != 0)
                                { errNext[(col - 1) * 3] += er * 3; errNext[(col - 1) * 3 + 1] += eg * 3; errNext[(col - 1) * 3 + 2] += eb * 3; }
                                if (raster[aboveBase + col].a != 0)
                                { errNext[col * 3] += er * 5; errNext[col * 3 + 1] += eg * 5; errNext[col * 3 + 2] += eb * 5; }
                                if (col + 1 < width && raster[aboveBase + col + 1].a != 0)
                                { errNext[(col + 1) * 3] += er; errNext[(col + 1) * 3 + 1] += eg; errNext[(col + 1) * 3 + 2] += eb; }
                            }
                        }
                        (errCur, errNext) = (errNext, errCur);
                    }
                    // LZW minimum code size 8 matches 256-entry indices.
                    bw.Write((byte)8);
                    LzwEncode(indices, bw);
                    // Zero-length sub-block ends the image data; LzwEncode does not write it.
                    bw.Write((byte)0x00);
                }
                // GIF trailer byte.
                bw.Write((byte)0x3B);
            }
        }

        /// <summary>
        /// Flattens partial alpha onto the matte so every pixel ends up either fully opaque or
        /// fully transparent (alpha 0).
        /// </summary>
        static void MatteInPlace(List<Color32[]> frames, Color32 m)
        {
            foreach (var raster in frames)
            {
                for (int i = 0; i < raster.Length; i++)
                {
                    var p = raster[i];
                    if (p.a == 255) continue;
                    // Alpha below 8 is treated as fully transparent rather than blended.
                    if (p.a < 8) { raster[i] = new Color32(0, 0, 0, 0); continue; }
                    int a = p.a;
                    // Rounded blend. For example, alpha 128 with red 255 over matte red 0 gives
                    // (32640 + 127) / 255 = 128.
                    raster[i] = new Color32(
                        (byte)((p.r * a + m.r * (255 - a) + 127) / 255),
                        (byte)((p.g * a + m.g * (255 - a) + 127) / 255),
                        (byte)((p.b * a + m.b * (255 - a) + 127) / 255),
                        255);
                }
            }
        }

        // 6+6+6-bit histogram quantization (per-bucket colour sums), then median cut: the bucket
        // with the widest channel range is sorted on that channel and split at its
        // population-weighted median, until the palette is full or no bucket can be split.
        static List<Color32> BuildPalette(List<Color32[]> frames)
        {
            var hist = new Dictionary<int, (int Count, long SumR, long SumG, long SumB)>();
            foreach (var raster in frames)
                foreach (var p in raster)
                {
                    if (p.a == 0) continue;
                    // Each key is 18 bits, the top 6 bits per channel. For example, (200,100,50)
                    // becomes 50<<12 | 25<<6 | 12 = 206412.
                    int key = (p.r >> 2) << 12 | (p.g >> 2) << 6 | (p.b >> 2);
                    // A missing key leaves s zeroed, so the first pixel in a bucket starts the
                    // count at 1.
                    hist.TryGetValue(key, out var s);
                    hist[key] = (s.Count + 1, s.SumR + p.r, s.SumG + p.g, s.SumB + p.b);
                }
            // One entry per histogram bucket: its mean colour and its population.
            var hEntries = new List<(int R, int G, int B, int Count)>(hist.Count);
            foreach (var kv in hist)
            {
                var (count, sumR, sumG, sumB) = kv.Value;
                // Count is at least 1, and the mean is floored.
                hEntries.Add(((int)(sumR / count), (int)(sumG / count), (int)(sumB / count), count));
            }
            // With no opaque pixels, a single black entry keeps the colour table and palette
            // lookups well-defined.
            if (hEntries.Count == 0) return new List<Color32> { new Color32(0, 0, 0, 255) };
            var buckets = new List<List<(int R, int G, int B, int Count)>> { hEntries };
            while (buckets.Count < PaletteSize)
            {
                // bestRange starts at 0, so a bucket whose entries are identical on every channel
                // is never chosen.
                int splitAt = -1, bestRange = 0, bestCh = 0; // widest-range bucket wins a split turn
                for (int i = 0; i < buckets.Count; i++)
                {
                    var mb = buckets[i];
                    if (mb.Count < 2) continue;
                    int minR = 255, maxR = 0, minG = 255, maxG = 0, minB = 255, maxB = 0;
                    foreach (var c in mb)
                    {
                        if (c.R < minR) minR = c.R;
                        if (c.R > maxR) maxR = c.R;
                        if (c.G < minG) minG = c.G;
                        if (c.G > maxG) maxG = c.G;
                        if (c.B < minB) minB = c.B;
                        if (c.B > maxB) maxB = c.B;
                    }
                    int lenR = maxR - minR, lenG = maxG - minG, lenB = maxB - minB, maxRange = Math.Max(lenR, Math.Max(lenG, lenB));
                    if (maxRange > bestRange)
                    {
                        (bestRange, splitAt) = (maxRange, i);
                        // On ties, red is preferred, then green, then blue.
                        bestCh = maxRange == lenR ? 0 : maxRange == lenG ? 1 : 2;
                    }
                }
                // When nothing can be split, the loop stops early and the palette has fewer than
                // 255 colours.
                if (splitAt < 0) break;
                var mb2 = buckets[splitAt];
                mb2.Sort((a, b) => bestCh == 0 ? a.R.CompareTo(b.R) : bestCh == 1 ? a.G.CompareTo(b.G) : a.B.CompareTo(b.B));
                // Split just after the entry where the running population reaches half the total.
                long total = 0;
                foreach (var e in mb2) total += e.Count;
                long acc = 0L;
                int half = 0;
                // Stopping before the last entry keeps the upper half non-empty.
                for (; half < mb2.Count - 1; half++)
                {
                    acc += mb2[half].Count;
                    // The entry that reaches half joins the lower half. For example, counts
                    // [10,1,1] split as [10] | [1,1], and [1,1,10] split as [1,1] | [10].
                    if (acc * 2 >= total) { half++; break; }
                }
                // Both halves must be non-empty so that every bucket yields a colour.
                if (half <= 0 || half >= mb2.Count) half = mb2.Count / 2;
                buckets[splitAt] = mb2.GetRange(0, half);
                buckets.Add(mb2.GetRange(half, mb2.Count - half));
            }
            var palette = new List<Color32>(buckets.Count);
            foreach (var mb in buckets)
            {
                // Each palette colour is the population-weighted mean of its bucket's entries.
                long sr = 0, sgG = 0, sb = 0, n = 0;
                foreach (var e in mb)
                {
                    sr += (long)e.R * e.Count;
                    sgG += (long)e.G * e.Count;
                    sb += (long)e.B * e.Count;
                    n += e.Count;
                }
                if (n == 0) continue;
                palette.Add(new Color32((byte)(sr / n), (byte)(sgG / n), (byte)(sb / n), 255));
            }
            return palette;
        }

        /// <summary>
        /// Squared RGB distance. The maximum, 3·255², is 195075, which fits in an int. Ties keep
        /// the lower index.
        /// </summary>
        static byte Nearest(int r, int g, int b, List<Color32> palette, Dictionary<int, byte> cache)
        {
            int key = r << 16 | g << 8 | b;
            if (cache.TryGetValue(key, out byte cached)) return cached;
            int best = 0, bestD = int.MaxValue;
            for (int i = 0; i < palette.Count; i++)
            {
                int dr = palette[i].r - r, dg = palette[i].g - g, db = palette[i].b - b;
                int d = dr * dr + dg * dg + db * db;
                if (d < bestD) { bestD = d; best = i; }
            }
            // Once the cache is full, new colours are still matched but are no longer stored.
            if (cache.Count < NearestCacheCap) cache[key] = (byte)best;
            return (byte)best;
        }

        // Variable-width LZW: start at 9 bits (codes 0-255 = literal, 256 = clear, 257 = end),
        // grow up to 12 bits, emit clear when the table fills. 255-byte sub-block framing.
        static void LzwEncode(byte[] data, BinaryWriter w)
        {
            // Pending sub-block bytes accumulate in a reused list that is flushed every 255 bytes.
            // No block terminator is written here — Write() emits the trailing 0x00 itself.
            var block = new List<byte>(4096);
            // Codes are packed least-significant bit first, as GIF requires. At most 7 leftover
            // bits plus a 12-bit code are held at once.
            int bitBuf = 0, bitCnt = 0;
            void Emit(int code, int size)
            {
                bitBuf |= code << bitCnt;
                bitCnt += size;
                while (bitCnt >= 8)
                {
                    block.Add((byte)(bitBuf & 0xFF));
                    bitBuf >>= 8;
                    bitCnt -= 8;
                    // Full 255-byte sub-blocks are flushed with their length prefix.
                    if (block.Count == 255)
                    {
                        w.Write((byte)255);
                        w.Write(block.ToArray());
                        block.Clear();
                    }
                }
            }
            const int ClearCode = 256, EndCode = 257, FirstCode = 258;
            // The prefix is below 4096, so keys stay under 2^20.
            var dict = new Dictionary<int, int>(); // (prefix<<8 | byte) -> code
            int next = FirstCode, width = 9;
            // The stream starts with a clear code at 9 bits.
            Emit(ClearCode, width);
            int prefix = data.Length == 0 ? 0 : data[0];
            for (int i = 1; i < data.Length; i++)
            {
                int b = data[i];
                int key = prefix << 8 | b;
                // Extend the current string while the table already knows it.
                if (dict.TryGetValue(key, out int code)) { prefix = code; continue; }
                // Emit the longest known string at the current width.
                Emit(prefix, width);
                // 4096 codes fill the 12-bit table.
                if (next < 4096)
                {
                    dict[key] = next++;
                    // Width becomes 10 once code 512 is assigned, 11 at 1024, 12 at 2048, and then
                    // stays at 12.
                    if (next - 1 == 1 << width && width < 12) width++;
                }
                else
                {
                    // The clear code goes out at the current width, and the table restarts at 9
                    // bits without adding the pending entry.
                    Emit(ClearCode, width);
                    dict.Clear();
                    next = FirstCode;
                    width = 9;
                }
                // The byte that broke the match starts the next string.
                prefix = b;
            }
            Emit(prefix, width);
            // The decoder adds one more entry on reading the final code, which can widen it.
            if (next == 1 << width && width < 12) width++;
            Emit(EndCode, width);
            // A partial final byte is written with its unused high bits as zero.
            if (bitCnt > 0) block.Add((byte)(bitBuf & 0xFF));
            // The final, shorter sub-block carries its real length; Write adds the terminator.
            if (block.Count > 0) { w.Write((byte)block.Count); w.Write(block.ToArray()); }
        }
    }
}
