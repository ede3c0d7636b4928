using System.IO;

namespace Stitchwork.Util
{
    /// <summary>
    /// Name helpers shared by the sprite, texture and dump code: names made safe for files, texture
    /// names without the engine's clone marks, and size tags on replacement file names.
    /// </summary>
    public static class T2DUtil
    {
        /// <summary>Every character a file name can't hold becomes '_'; null stays null.</summary>
        public static string SanitizeForFilesystem(this string name)
        {
            if (name == null) return null;
            var chars = name.ToCharArray();
            var invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < chars.Length; i++)
                if (System.Array.IndexOf(invalid, chars[i]) >= 0 || chars[i] == '/' || chars[i] == '\\') chars[i] = '_';
            return new string(chars);
        }

        /// <summary>
        /// A texture name without the " (Instance)" marks the engine adds to copies, safe for a
        /// folder name. Null or blank gives null, so callers can fall back to the raw name.
        /// </summary>
        public static string CleanTextureName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            const string instance = " (Instance)";
            while (name.EndsWith(instance)) name = name.Substring(0, name.Length - instance.Length);
            string clean = SanitizeForFilesystem(name.Trim());
            return clean.Length == 0 ? null : clean;
        }

        /// <summary>
        /// Splits a trailing size tag, as in "glow[64x32]", from a sprite file name: gives "glow"
        /// with width 64 and height 32. A name without a well-formed tag is returned whole, sizes 0.
        /// </summary>
        public static string ParseSizeTags(string name, out int width, out int height)
        {
            width = height = 0;
            if (string.IsNullOrEmpty(name) || name[name.Length - 1] != ']') return name;
            int open = name.LastIndexOf('[');
            if (open < 0) return name;
            string[] parts = name.Substring(open + 1, name.Length - open - 2).Split('x', 'X');
            if (parts.Length != 2 || !int.TryParse(parts[0], out int w) || !int.TryParse(parts[1], out int h)
                || w <= 0 || h <= 0) return name;
            width = w; height = h;
            return name.Substring(0, open);
        }
    }
}
