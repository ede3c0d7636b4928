/*
 * Builds in memory a TrueType font with one box glyph per requested character plus an empty glyph
 * 0, for tests that bake fonts. A single outline is encoded once and repeated in the glyf table,
 * while cmap, hmtx, hhea, maxp and loca are sized from the character count. The tables are written
 * in tag order behind a table directory whose offsets assume each body is padded to four bytes,
 * and every number goes out big-endian through the BE overloads.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Stitchwork.Tests;

/// <summary>Writes a small TrueType font whose every character is a filled box (100..600 by 0..700
/// on a 1000-unit em), for the font bakes to draw.</summary>
internal static class TinyFont
{
    /// <summary>
    /// After sorting, character chars[i] maps to glyph i+1; with no characters the font holds only
    /// glyph 0.
    /// </summary>
    public static byte[] Build(params char[] chars)
    {
        chars = chars.OrderBy(c => c).ToArray();             // the map's groups are searched in order
        int glyphs = chars.Length + 1;                       // glyph 0 is the empty .notdef
        var box = new MemoryStream();
        var w = new BinaryWriter(box);
        // Glyph header: one contour, then the bounding box from 100,0 to 600,700.
        BE(w, (short)1); BE(w, (short)100); BE(w, (short)0); BE(w, (short)600); BE(w, (short)700);
        BE(w, (ushort)3); BE(w, (ushort)0);                  // one contour of four points, no instructions
        for (int i = 0; i < 4; i++) w.Write((byte)1);       // on-curve, two-byte coordinates
        foreach (short d in new short[] { 100, 0, 500, 0, 0, 700, 0, -700 }) BE(w, d);
        // The outline is 34 bytes: 10 of header, 2 for the contour end, 2 for the instruction
        // length, 4 flags and 16 of coordinates.
        byte[] glyph = box.ToArray();

        // Ordinal ordering makes the directory loop and the body loop walk the tables in the same
        // order, so the running offsets line up with the bodies.
        var tables = new SortedDictionary<string, byte[]>(System.StringComparer.Ordinal)
        {
            ["cmap"] = Table(t =>
            {
                BE(t, (ushort)0); BE(t, (ushort)1); BE(t, (ushort)3); BE(t, (ushort)10); BE(t, 12u);
                // A format 12 subtable's length is its 16-byte header plus 12 bytes per group;
                // with two characters that is 40.
                BE(t, (ushort)12); BE(t, (ushort)0); BE(t, (uint)(16 + 12 * chars.Length)); BE(t, 0u); BE(t, (uint)chars.Length);
                // One group per character, mapping just that code point to glyph i+1.
                for (int i = 0; i < chars.Length; i++) { BE(t, (uint)chars[i]); BE(t, (uint)chars[i]); BE(t, (uint)(i + 1)); }
            }),
            ["glyf"] = Enumerable.Repeat(glyph, chars.Length).SelectMany(g => g).ToArray(),
            ["head"] = Table(t =>
            {
                BE(t, 0x00010000u); BE(t, 0x00010000u); BE(t, 0u); BE(t, 0x5F0F3CF5u); BE(t, (ushort)0); BE(t, (ushort)1000);
                BE(t, 0uL); BE(t, 0uL); BE(t, (short)0); BE(t, (short)0); BE(t, (short)600); BE(t, (short)700);
                BE(t, (ushort)0); BE(t, (ushort)8); BE(t, (short)2); BE(t, (short)1); BE(t, (short)0);   // long loca offsets
            }),
            ["hhea"] = Table(t =>
            {
                BE(t, 0x00010000u); BE(t, (short)800); BE(t, (short)-200); BE(t, (short)0); BE(t, (ushort)700);
                for (int i = 0; i < 12; i++) BE(t, (short)0);
                // Every glyph gets its own horizontal metric entry.
                BE(t, (ushort)glyphs);
            }),
            ["hmtx"] = Table(t => { for (int i = 0; i < glyphs; i++) { BE(t, (ushort)700); BE(t, (short)(i == 0 ? 0 : 100)); } }),
            ["loca"] = Table(t => { BE(t, 0u); for (int i = 0; i <= chars.Length; i++) BE(t, (uint)(glyph.Length * i)); }),
            ["maxp"] = Table(t => { BE(t, 0x00005000u); BE(t, (ushort)glyphs); }),
        };
        var font = new MemoryStream();
        var f = new BinaryWriter(font);
        BE(f, 0x00010000u); BE(f, (ushort)tables.Count); BE(f, (ushort)0); BE(f, (ushort)0); BE(f, (ushort)0);
        // The directory header is 12 bytes and each table record is 16, so with seven tables the
        // first body starts at 124.
        int offset = 12 + 16 * tables.Count;
        foreach (var (tag, data) in tables)
        {
            f.Write(System.Text.Encoding.ASCII.GetBytes(tag)); BE(f, 0u); BE(f, (uint)offset); BE(f, (uint)data.Length);
            // Rounds up to a multiple of four, so a 34-byte table takes 36.
            offset += (data.Length + 3) & ~3;
        }
        // Zero padding after each body matches the rounding used for the offsets.
        foreach (var data in tables.Values) { f.Write(data); f.Write(new byte[((data.Length + 3) & ~3) - data.Length]); }
        return font.ToArray();
    }

    private static byte[] Table(System.Action<BinaryWriter> write)
    {
        var s = new MemoryStream();
        write(new BinaryWriter(s));
        return s.ToArray();
    }

    /// <summary>
    /// High byte first; the other overloads all reduce to this one.
    /// </summary>
    private static void BE(BinaryWriter w, ushort v) { w.Write((byte)(v >> 8)); w.Write((byte)v); }
    private static void BE(BinaryWriter w, short v) => BE(w, (ushort)v);
    private static void BE(BinaryWriter w, uint v) { BE(w, (ushort)(v >> 16)); BE(w, (ushort)v); }
    private static void BE(BinaryWriter w, ulong v) { BE(w, (uint)(v >> 32)); BE(w, (uint)v); }
}
