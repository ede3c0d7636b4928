/*
 * Decodes a GIF89a byte array into one colour array per image block, so tests can check the frames
 * and delays of GIFs the plug-in writes. Read walks the blocks in order: graphic control
 * extensions set the delay and transparent index, and each image block's pixel indices are
 * unpacked by Lzw and mapped through the global colour table.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Stitchwork.Tests;

/// <summary>Test helper: decodes a GIF89a with a global colour table into frames of colours,
/// top-down, null for the transparent index.</summary>
internal static class GifReader
{
    public static List<Color32?[]> Read(byte[] d, out int width, out int height, out List<int> delays)
    {
        if (System.Text.Encoding.ASCII.GetString(d, 0, 6) != "GIF89a") throw new FormatException("not a GIF");
        // Width and height are little-endian 16-bit values in the logical screen descriptor.
        width = d[6] | d[7] << 8; height = d[8] | d[9] << 8;
        // Data starts at 13, after the 6-byte header and the 7-byte screen descriptor; the low
        // three bits give the table size, for example 2 gives 2 << 2 = 8 entries.
        int p = 13, tableSize = 2 << (d[10] & 7);
        var table = new Color32[tableSize];
        for (int i = 0; i < tableSize; i++, p += 3) table[i] = new Color32(d[p], d[p + 1], d[p + 2], 255);
        var frames = new List<Color32?[]>(); delays = new List<int>();
        // The transparent index carries over to later images until another control extension sets
        // it again; -1 means none.
        int transparent = -1;
        while (d[p] != 0x3B)
        {
            if (d[p] == 0x21)
            {
                // In a graphic control extension, bit 0 of the packed byte marks transparency, the
                // delay is in hundredths of a second, and the transparent index follows.
                if (d[p + 1] == 0xF9) { delays.Add(d[p + 4] | d[p + 5] << 8); transparent = (d[p + 3] & 1) != 0 ? d[p + 6] : -1; }
                p += 2;
                while (d[p] != 0) p += d[p] + 1;
                p++;
                continue;
            }
            int w = d[p + 5] | d[p + 6] << 8, h = d[p + 7] | d[p + 8] << 8;
            // Steps over the 10-byte image descriptor, with no local colour table read.
            p += 10;
            int minCode = d[p++];
            var data = new List<byte>();
            while (d[p] != 0) { data.AddRange(new ArraySegment<byte>(d, p + 1, d[p])); p += d[p] + 1; }
            p++;
            var idx = Lzw(data.ToArray(), minCode, w * h);
            var frame = new Color32?[w * h];
            for (int i = 0; i < frame.Length; i++) frame[i] = idx[i] == transparent ? null : table[idx[i]];
            frames.Add(frame);
        }
        return frames;
    }

    /// <summary>
    /// For minCode 2: clear is 4, end is 5 and codes start 3 bits wide, packed from the lowest bit
    /// of each byte.
    /// </summary>
    private static int[] Lzw(byte[] data, int minCode, int count)
    {
        int clear = 1 << minCode, end = clear + 1, size = minCode + 1, bit = 0;
        var dict = new List<int[]>();
        void Reset() { dict.Clear(); for (int i = 0; i < clear + 2; i++) dict.Add(new[] { i }); size = minCode + 1; }
        Reset();
        var outp = new List<int>();
        int[] prev = null;
        while (outp.Count < count && bit + size <= data.Length * 8)
        {
            int code = 0;
            for (int i = 0; i < size; i++, bit++) code |= (data[bit >> 3] >> (bit & 7) & 1) << i;
            if (code == clear) { Reset(); prev = null; continue; }
            if (code == end) break;
            // A code one past the dictionary is the case where the new entry is the previous entry
            // plus its own first index.
            int[] entry = code < dict.Count ? dict[code] : Append(prev, prev[0]);
            outp.AddRange(entry);
            if (prev != null && dict.Count < 4096) dict.Add(Append(prev, entry[0]));
            // The code width grows once the dictionary fills the current width, and stops at 12
            // bits, where the dictionary is capped at 4096.
            if (dict.Count == 1 << size && size < 12) size++;
            prev = entry;
        }
        return outp.ToArray();
    }

    private static int[] Append(int[] a, int x) { var r = new int[a.Length + 1]; a.CopyTo(r, 0); r[a.Length] = x; return r; }
}
