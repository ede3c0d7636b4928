/*
 * Marks PNG sprites with one private chunk placed directly after the IHDR and turns that chunk's
 * version byte and salt into a padding border. WithChunk inserts the chunk, replacing one of ours
 * already at that spot, and BorderFor gives the border a salt will derive without needing an
 * image. Read finds the chunk at the same fixed offset, checks its length, version and CRC,
 * derives the border again and reports the image size with it taken off. Writer and reader agree
 * because both run Derive, an HMAC-SHA256 under KeyV1, over the same nine bytes.
 */
namespace Stitchwork.Util;

using System;
using System.Security.Cryptography;

/// <summary>
/// Reads and writes the private PNG chunk that marks a sprite as padded, and
/// derives the padding border from the salt it carries. Header, big-endian,
/// 54 bytes in total, everything after it verbatim:
/// <code>
///  33: UInt32 length = 9
///  37: chars "stPD"
///  41: Byte version = 1
///  42: Byte salt[8]
///
///  50: UInt32 CRC32(data[37..50])
///  54: rest of the original PNG
/// </code>
/// </summary>
internal static class SpritePad
{
    /// <summary>
    /// Pixels of padding on each side of a sprite.
    /// </summary>
    internal readonly struct Border
    {
        public readonly int Left;
        public readonly int Right;
        public readonly int Bottom;
        public readonly int Top;

        public Border(int left, int right, int bottom, int top)
        {
            Left = left;
            Right = right;
            Bottom = bottom;
            Top = top;
        }

        /// <summary>
        /// False only when all four sides are zero, as in default; a border built by Derive has
        /// every side at least MinBorder, so it is always true there.
        /// </summary>
        public bool Any => (Left | Right | Bottom | Top) != 0;
    }

    internal enum Kind
    {
        /// <summary>Not PNG at all.</summary>
        NotPng,
        /// <summary>PNG with nothing of ours.</summary>
        Plain,
        /// <summary>Carries a valid chunk; the size returned excludes the border.</summary>
        Padded,
        /// <summary>Carries a chunk that is damaged or whose border doesn't fit.</summary>
        Unusable,
    }

    internal const int HeaderBytes = 54;
    internal const int NonceBytes = 8;

    internal const int MinBorder = 2;
    /// <summary>
    /// Largest side, 24; together with MinBorder this gives 23 possible values, the modulus Size
    /// uses.
    /// </summary>
    internal const int MaxBorder = 2 + 23 - 1;

    private const byte Version1 = 1;
    /// <summary>
    /// Offset just past the 8-byte PNG signature and a 25-byte IHDR chunk (length, type, 13 data
    /// bytes, CRC).
    /// </summary>
    private const int ChunkAt = 33;
    /// <summary>
    /// Value of the length field: one version byte plus NonceBytes of salt.
    /// </summary>
    private const int ChunkData = 9;
    private const int ChunkBytes = 21;

    private static readonly byte[] ChunkType = { (byte)'s', (byte)'t', (byte)'P', (byte)'D' };

    /// <summary>The v1 key; changing it changes the border of every sprite
    /// packed under it.</summary>
    private static readonly byte[] KeyV1 =
    {
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
    };

    /// <summary>
    /// Returns the kind and, for PNG input, the IHDR size. The size shrinks and border is set only
    /// for Padded; Unusable keeps the full size and a default border. Example: a 100x80 image whose
    /// salt derives left 3, right 5, bottom 2, top 4 reports 92x74.
    /// </summary>
    internal static Kind Read(byte[] data, out int width, out int height, out Border border)
    {
        border = default;

        if (!TryReadPngSize(data, out width, out height))
        {
            return Kind.NotPng;
        }
        // The chunk is recognised only at this one offset and only by its type, so a PNG too short
        // to hold the type, or with another chunk here, counts as plain.
        if (data.Length < ChunkAt + 8 || !HasType(data, ChunkAt + 4))
        {
            return Kind.Plain;
        }
        // Once the type matches, a wrong length field, a wrong version byte at ChunkAt + 8 or a
        // CRC mismatch over type and data makes the chunk unusable rather than plain.
        if (data.Length < HeaderBytes
            || ReadUInt(data, ChunkAt) != ChunkData
            || data[41] != Version1
            || CrcOf(data, ChunkAt + 4, 4 + ChunkData) != ReadUInt(data, ChunkAt + 8 + ChunkData))
        {
            return Kind.Unusable;
        }

        // Offset 41 is the version byte, so the nine bytes hashed are version plus salt, the same
        // bytes BorderFor assembles.
        Border b = Derive(data, 41);
        int keptW = width - b.Left - b.Right;
        int keptH = height - b.Bottom - b.Top;
        // A border as wide or as tall as the image would leave nothing, so such a chunk is
        // rejected even with a good CRC.
        if (keptW <= 0 || keptH <= 0)
        {
            return Kind.Unusable;
        }

        width = keptW;
        height = keptH;
        border = b;
        return Kind.Padded;
    }

    /// <summary>The border a chunk carrying <paramref name="nonce"/> derives.</summary>
    internal static Border BorderFor(byte[] nonce)
    {
        // Rebuilds the version-plus-salt layout that Read hashes, so both derive the same border;
        // nonce must hold at least NonceBytes bytes or BlockCopy throws.
        var salted = new byte[1 + NonceBytes];
        salted[0] = Version1;
        Buffer.BlockCopy(nonce, 0, salted, 1, NonceBytes);
        return Derive(salted, 0);
    }

    /// <summary>
    /// Inserts the chunk after the IHDR, replacing any chunk of ours already
    /// there and keeping the rest verbatim. Null when the input isn't PNG or
    /// the nonce isn't <see cref="NonceBytes"/> long.
    /// </summary>
    internal static byte[] WithChunk(byte[] png, byte[] nonce)
    {
        int keepFrom;
        byte[] result;

        if (!TryReadPngSize(png, out _, out _) || png.Length < ChunkAt)
        {
            return null;
        }
        if (nonce == null || nonce.Length != NonceBytes)
        {
            return null;
        }

        // With no chunk of ours at ChunkAt nothing is dropped, and the new chunk goes in front of
        // whatever follows the IHDR.
        keepFrom = ChunkAt;
        if (png.Length >= ChunkAt + 8 && HasType(png, ChunkAt + 4))
        {
            // An existing chunk of ours is skipped whole: 12 bytes of length, type and CRC plus
            // its declared data length, capped at the input's end so a large length cannot run
            // past it.
            keepFrom = (int)Math.Min(
                (long)png.Length, ChunkAt + 12L + ReadUInt(png, ChunkAt));
        }

        // The output is the first 33 bytes, a fresh 21-byte chunk, then the kept tail; e.g. a
        // 1000-byte PNG without our chunk becomes 1021 bytes.
        result = new byte[HeaderBytes + png.Length - keepFrom];
        Buffer.BlockCopy(png, 0, result, 0, ChunkAt);
        WriteUInt(result, ChunkAt, ChunkData);
        Buffer.BlockCopy(ChunkType, 0, result, ChunkAt + 4, 4);
        result[ChunkAt + 8] = Version1;
        Buffer.BlockCopy(nonce, 0, result, ChunkAt + 9, NonceBytes);
        // The CRC covers type and data but not the length, as PNG chunks require, and is computed
        // from the result buffer, so it must follow the writes above.
        WriteUInt(result, ChunkAt + 9 + NonceBytes, CrcOf(result, ChunkAt + 4, 4 + ChunkData));
        Buffer.BlockCopy(png, keepFrom, result, HeaderBytes, png.Length - keepFrom);
        return result;
    }

    private static Border Derive(byte[] data, int at)
    {
        // The first four MAC bytes become left, right, bottom and top, in that order.
        using var hmac = new HMACSHA256(KeyV1);
        byte[] mac = hmac.ComputeHash(data, at, ChunkData);
        return new Border(Size(mac[0]), Size(mac[1]), Size(mac[2]), Size(mac[3]));
    }

    /// <summary>A byte to <see cref="MinBorder"/>..<see cref="MaxBorder"/>.</summary>
    private static int Size(byte b)
    {
        // Folds a byte into 23 values: 200 % 23 = 16 gives 18, 0 gives 2 and 22 gives 24.
        return MinBorder + (b % (MaxBorder - MinBorder + 1));
    }

    internal static bool TryReadPngSize(byte[] data, out int width, out int height)
    {
        width = height = 0;
        if (data == null || data.Length < 8 + 16)
        {
            return false;
        }
        if (data[0] != 137 || data[1] != 80 || data[2] != 78 || data[3] != 71
            || data[4] != 13 || data[5] != 10 || data[6] != 26 || data[7] != 10)
        {
            return false;
        }
        // Width and height are read from the IHDR data at offsets 16 and 20; values of 2^31 or
        // more turn negative in the cast and fail the check below.
        width = (int)ReadUInt(data, 16);
        height = (int)ReadUInt(data, 20);
        return width > 0 && height > 0;
    }

    private static bool HasType(byte[] data, int at)
    {
        return data[at] == ChunkType[0] && data[at + 1] == ChunkType[1]
            && data[at + 2] == ChunkType[2] && data[at + 3] == ChunkType[3];
    }

    private static uint ReadUInt(byte[] data, int at)
    {
        return ((uint)data[at] << 24) | ((uint)data[at + 1] << 16)
            | ((uint)data[at + 2] << 8) | data[at + 3];
    }

    private static void WriteUInt(byte[] data, int at, uint value)
    {
        data[at] = (byte)(value >> 24);
        data[at + 1] = (byte)(value >> 16);
        data[at + 2] = (byte)(value >> 8);
        data[at + 3] = (byte)value;
    }

    /// <summary>PNG's checksum - reflected, polynomial 0xEDB88320.</summary>
    private static uint CrcOf(byte[] data, int at, int count)
    {
        const uint poly = 0xEDB88320;
        // The 256-entry table is built on first use and then reused from _crcTable.
        uint[] table = _crcTable;
        if (table == null)
        {
            table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? poly ^ (c >> 1) : c >> 1;
                }
                table[n] = c;
            }
            _crcTable = table;
        }

        // CRC-32 starts from all ones and is inverted at the end, matching the CRC field of PNG
        // chunks.
        uint crc = 0xFFFFFFFF;
        for (int n = at; n < at + count; n++)
        {
            crc = table[(crc ^ data[n]) & 0xFF] ^ (crc >> 8);
        }
        return crc ^ 0xFFFFFFFF;
    }

    private static uint[] _crcTable;
}
