/*
 * Builds the text of a .gitignore for a repository whose top folder holds one pack folder, and
 * writes it into that top folder. The generated rules ignore everything at the top except a few
 * repository files and the pack folder. Inside the pack folder they ignore everything except the
 * kept files, the cover, the folders in PackLayout.ContentRoots and Sets. Work folders are ignored
 * again at any depth. WriteBeside treats the pack's parent folder as the repository top and never
 * overwrites a file that is already there.
 */
using System;
using System.IO;
using System.Text;
using Stitchwork.Util;

namespace Stitchwork.Packs
{
    /// <summary>
    /// The .gitignore for a pack kept under version control.
    /// </summary>
    internal static class PackGitIgnore
    {
        internal const string FileName = ".gitignore";

        /// <summary>The file's content. <paramref name="content"/> is the pack folder's name.</summary>
        internal static string Text(string content, string cover = null)
        {
            content = Escape(content);
            var b = new StringBuilder();
            b.Append("# Stitchwork made this file for a pack under version control (Git). You can change it.\n");
            b.Append("# It keeps the files that Stitchwork reads. It ignores all other files.\n\n");
            b.Append("# Ignore everything at the top of the repository...\n");
            b.Append("/*\n");
            b.Append("# ...but keep these files and the pack folder.\n");
            b.Append("!/.gitignore\n!/.gitattributes\n!/README*\n!/LICENSE*\n");
            b.Append("!/").Append(content).Append("/\n\n");

            // Ignore everything inside the pack folder.
            b.Append("# Inside the pack, keep only what Stitchwork reads.\n");
            b.Append('/').Append(content).Append("/*\n");

            // Keep what Stitchwork reads: the manifest, the cover and the conditions.
            foreach (string f in KeptFiles)
                b.Append("!/").Append(content).Append('/').Append(f).Append('\n');

            // The cover that the manifest names, when it is not one of those.
            if (!string.IsNullOrEmpty(cover) && Array.FindIndex(KeptFiles, f =>
                f.Equals(cover, StringComparison.Ordinal)) < 0)
                b.Append("!/").Append(content).Append('/').Append(Escape(cover)).Append('\n');

            // Keep the folders in which the files live, and their subfolders: Git cannot keep a file
            // when a parent folder is ignored.
            foreach (string root in PackLayout.ContentRoots)
                b.Append("!/").Append(content).Append('/').Append(root).Append("/\n");
            // Sets is kept alongside the content roots, so changing ContentRoots changes which
            // folders this file keeps.
            b.Append("!/").Append(content).Append('/').Append("Sets").Append("/\n\n");

            // Work material, to any depth. Keep these lines last: Git uses the last line that matches.
            // To keep your animation canvases in the repository, delete the line *_WIP/.
            b.Append("# Work material, at each depth. Keep these lines last: Git uses the last line that matches.\n");
            b.Append("# To keep your animation canvases in the repository, delete the line *_WIP/.\n");
            // These patterns have no leading slash, so they match at any depth, and because they
            // follow every "!" line they win even inside kept folders, e.g. Sprites/Boss_WIP/
            // stays ignored.
            b.Append("*_WIP/\n_replaced-*/\nDumps/\nTextDumps/\n");
            return b.ToString();
        }

        /// <summary>Escapes the metacharacters of a .gitignore pattern in a file name.</summary>
        private static string Escape(string name)
        {
            var b = new StringBuilder(name.Length + 4);
            foreach (char c in name)
            {
                // Each metacharacter gets a backslash so the pattern matches the name literally:
                // "a[1]*.png" becomes "a\[1\]\*.png".
                if (c == '\\' || c == '*' || c == '?' || c == '[' || c == ']') b.Append('\\');
                b.Append(c);
            }
            // Git drops unescaped trailing spaces from a pattern, so only the last character is
            // escaped: "cover " becomes "cover\ ".
            if (b.Length > 0 && b[b.Length - 1] == ' ') b.Insert(b.Length - 1, '\\');   // A trailing space is lost
            return b.ToString();
        }

        /// <summary>
        /// Writes the file in the folder above the pack, only when that folder does not have one yet.
        /// </summary>
        internal static bool WriteBeside(string packRoot, string cover = null)
        {
            // Trimming first makes "C:\Packs\MyPack\" yield the parent "C:\Packs" and the name
            // "MyPack", instead of the pack folder itself and an empty name.
            packRoot = packRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string parent = Path.GetDirectoryName(packRoot);
            // A drive root such as "C:\" has no parent, so nothing is written and the result is
            // false.
            if (string.IsNullOrEmpty(parent)) return false;

            string path = IOUtil.LongSafe(Path.Combine(parent, FileName));
            try
            {
                // True here means a file is present, not that this call wrote it; an existing
                // file, perhaps edited by hand, is left untouched.
                if (File.Exists(path)) return true;     // One is already there
                // The pack folder's own name becomes content, so every pattern is relative to the
                // parent folder.
                File.WriteAllText(path, Text(Path.GetFileName(packRoot), cover));
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Also consulted by Text to skip a cover line that would duplicate one of these names.
        /// </summary>
        private static readonly string[] KeptFiles = { "pack.json", "cover.png", "conditions.json" };
    }
}
