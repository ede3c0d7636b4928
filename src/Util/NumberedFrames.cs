using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Stitchwork.Util
{
    /// <summary>
    /// Finds a set of frames exported from outside the tool into a canvas workspace: the new PNG
    /// files (any not named as one of the workspace's own canvases) of the workspace folder or one
    /// of its subfolders, taken in the order of the number in their names. A set counts only when a
    /// folder holds exactly as many numbered new files as there are canvases, each number once.
    /// The _replaced-/_displaced- shelves the compile writes are not searched.
    /// </summary>
    internal static class NumberedFrames
    {
        internal struct Found
        {
            /// <summary>The set in number order, or null when none was taken.</summary>
            public List<string> Files;
            /// <summary>The folder the set came from, relative to the workspace; "" for the workspace itself.</summary>
            public string Where;
            /// <summary>The folders that each hold a set, when more than one does; null otherwise.</summary>
            public List<string> Tied;
            /// <summary>New PNG files seen when no set was taken.</summary>
            public int Others;
        }

        private static readonly Regex LastNumber = new Regex(@"(\d+)(?!.*\d)", RegexOptions.Compiled);

        internal static Found Find(string dir, HashSet<string> ours, int count)
        {
            var found = new Found();
            if (count <= 0 || !Directory.Exists(dir)) return found;
            var folders = new List<string> { "" };
            foreach (string sub in Directory.GetDirectories(dir))
            {
                string name = Path.GetFileName(sub);
                if (!name.StartsWith("_replaced-", StringComparison.OrdinalIgnoreCase)
                    && !name.StartsWith("_displaced-", StringComparison.OrdinalIgnoreCase))
                    folders.Add(name);
            }

            var sets = new List<(string Where, List<string> Files)>();
            foreach (string where in folders)
            {
                string folder = where.Length == 0 ? dir : Path.Combine(dir, where);
                var numbered = new SortedDictionary<long, string>();
                bool repeat = false;
                foreach (string f in Directory.GetFiles(folder, "*.png"))
                {
                    string name = Path.GetFileName(f);
                    if (where.Length == 0 && ours.Contains(name)) continue;
                    found.Others++;
                    Match m = LastNumber.Match(Path.GetFileNameWithoutExtension(name));
                    if (!m.Success || !long.TryParse(m.Value, out long n)) continue;
                    if (numbered.ContainsKey(n)) repeat = true;
                    else numbered[n] = f;
                }
                if (!repeat && numbered.Count == count) sets.Add((where, new List<string>(numbered.Values)));
            }

            if (sets.Count > 1)
            {
                found.Tied = sets.ConvertAll(s => s.Where);
            }
            else if (sets.Count == 1)
            {
                found.Files = sets[0].Files;
                found.Where = sets[0].Where;
                found.Others = 0;
            }
            return found;
        }

        /// <summary>The width and height a PNG file stores in its header; false when it is not a PNG.</summary>
        internal static bool TryPngSize(string path, out int width, out int height)
        {
            width = height = 0;
            var head = new byte[24];
            try
            {
                using var fs = File.OpenRead(path);
                if (fs.Read(head, 0, head.Length) < head.Length) return false;
            }
            catch (IOException) { return false; }
            return SpritePad.TryReadPngSize(head, out width, out height);
        }
    }
}
