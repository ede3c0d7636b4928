/*
 * Decides where a pack's files live and what kind of skin folder a directory holds. A pack counts
 * as a Customizer pack when it lies under the game's Mods\Customizer folder or was registered as a
 * marker root. The root functions then return the pack folder or its Texture2D folder for those
 * packs, and unified subfolders for the rest. The detection helpers inspect files on disk, and
 * CustomKnightMap maps Custom Knight file names to unified pack paths. The marker set is static
 * state shared by every caller, so registration must come before IsCustomizerPack results are
 * relied on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Stitchwork.Handlers;

namespace Stitchwork.Packs
{
    /// <summary>
    /// Pack folders. Customizer packs keep their own layout (Texture2D\, cinematic &lt;Set&gt;\VideoClip\),
    /// other packs use the unified subfolders.
    /// </summary>
    internal static class PackLayout
    {
        /// <summary>Customizer's Mods\Customizer root, where mod-managed packs live.</summary>
        private static string _customizerRoot;
        /// <summary>
        /// Built from Unity's data folder and cached on the first read.
        /// </summary>
        public static string CustomizerRoot => _customizerRoot ??=
            Path.Combine(Application.dataPath, "Mods", "Customizer");

        // The unified content folders of a pack.
        public static readonly string[] ContentRoots =
        {
            "Sprites", "Spritesheets", "Sounds", "Videos", "Text", "Fonts", "Recolor"
        };

        private static string _globalPacksRoot;

        /// <summary>
        /// The folder that holds the packs: the configured path, or by default a Packs folder
        /// in the game folder.
        /// </summary>
        public static string GlobalPacksRoot
        {
            get
            {
                // Read on every access, so a changed setting takes effect at once; a blank or
                // whitespace-only value falls back to the default.
                string custom = Plugin.Config.GlobalPacksPath;
                return !string.IsNullOrWhiteSpace(custom)
                    ? custom.Trim()
                    : DefaultGlobalPacksRoot;
            }
        }

        /// <summary>
        /// The Packs folder sits beside the data folder in the game folder; when dataPath has no
        /// parent it goes inside dataPath instead.
        /// </summary>
        public static string DefaultGlobalPacksRoot => _globalPacksRoot ??=
            Path.Combine(Path.GetDirectoryName(Application.dataPath) ?? Application.dataPath,
                "Packs");

        // Pack folders marked as Customizer packs, wherever they are.
        private static readonly HashSet<string> _markerRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The full Customizer root, resolved on first use.
        private static string _customizerRootFull;

        public static void ClearMarkerRoots() => _markerRoots.Clear();

        /// <summary>
        /// Stored as a full path so relative and absolute spellings of one folder match, compared
        /// without case.
        /// </summary>
        public static void RegisterMarkerRoot(string packPath) =>
            _markerRoots.Add(Path.GetFullPath(packPath));

        public static bool IsMarkerRoot(string packPath) =>
            !string.IsNullOrEmpty(packPath) && _markerRoots.Contains(Path.GetFullPath(packPath));

        public static bool IsCustomizerPack(string packPath)
        {
            if (string.IsNullOrEmpty(packPath)) return false;
            string full = Path.GetFullPath(packPath);
            if (_markerRoots.Contains(full)) return true;
            // Resolved once, then reused for every later check.
            _customizerRootFull ??= Path.GetFullPath(CustomizerRoot);
            // Any path under the root, and the root itself, counts, so "Mods\Customizer\Pack\Set"
            // matches.
            return full.StartsWith(_customizerRootFull, StringComparison.OrdinalIgnoreCase)
                && (full.Length == _customizerRootFull.Length
                    || full[_customizerRootFull.Length] == Path.DirectorySeparatorChar
                    || full[_customizerRootFull.Length] == Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// A Customizer skin in a folder of its own: no library, and a cinematic folder, or an
        /// active.txt with a Texture2D folder or atlas files.
        /// </summary>
        public static bool LooksLikeCustomizerSkin(string dir)
        {
            // Someone else's mod: a Customizer folder never holds a library.
            if (Directory.EnumerateFiles(dir, "*.dll").Any()) return false;

            // A cinematic folder: a VideoClip or Video subfolder that holds a video.
            if (HasCinematicFolder(dir)) return true;

            // Customizer's own set folders: an active.txt and a Texture2D folder or atlas files.
            if (!File.Exists(Path.Combine(dir, "active.txt"))) return false;
            // Only one level of subfolders is searched: a Texture2D subfolder needs any png, other
            // subfolders need atlas*.png, and the folder itself counts with sactx-*.png or
            // atlas*.png.
            return Directory.EnumerateDirectories(dir).Any(sub =>
                string.Equals(Path.GetFileName(sub), "Texture2D", StringComparison.OrdinalIgnoreCase)
                    ? Directory.EnumerateFiles(sub, "*.png").Any()
                    : Directory.EnumerateFiles(sub, "atlas*.png").Any())
                || Directory.EnumerateFiles(dir, "sactx-*.png").Any()
                || Directory.EnumerateFiles(dir, "atlas*.png").Any();
        }

        /// <summary>
        /// GetExtension returns the dot and ToLowerInvariant lowers it, so "Intro.MP4" is looked up
        /// as ".mp4" by exact match in VideoHandler.SupportedExtensions.
        /// </summary>
        public static bool HasCinematicFolder(string dir) =>
            Directory.EnumerateDirectories(dir).Any(sub =>
                (string.Equals(Path.GetFileName(sub), "VideoClip", StringComparison.OrdinalIgnoreCase)
                 || string.Equals(Path.GetFileName(sub), "Video", StringComparison.OrdinalIgnoreCase))
                && Directory.EnumerateFiles(sub).Any(f =>
                    Array.IndexOf(VideoHandler.SupportedExtensions,
                        Path.GetExtension(f).ToLowerInvariant()) >= 0));

        /// <summary>
        /// A Custom Knight skin: a folder with Knight.png, and no library, active.txt or
        /// content folders.
        /// </summary>
        public static bool LooksLikeCustomKnightSkin(string dir)
        {
            // The file name is compared without case, so "knight.PNG" also qualifies.
            if (!Directory.EnumerateFiles(dir, "*.png").Any(f =>
                    string.Equals(Path.GetFileName(f), "Knight.png", StringComparison.OrdinalIgnoreCase)))
                return false;
            if (Directory.EnumerateFiles(dir, "*.dll").Any()) return false;       // A library makes its own way
            if (File.Exists(Path.Combine(dir, "active.txt"))) return false;
            // Any unified content folder means the folder already uses the unified layout.
            foreach (string sub in ContentRoots)
                if (Directory.Exists(Path.Combine(dir, sub))) return false;
            return true;
        }

        /// <summary>
        /// Packaging assets are not atlas sources: the listed name exactly (icon, logo, library_*), not
        /// by containment, since "Shield.png" is a real sheet name.
        /// </summary>
        public static bool IsPackagingAsset(string filePath)
        {
            // "library_bg.png" has the stem "library_bg" and counts, while "myicon.png" and
            // "Shield.png" do not.
            string stem = Path.GetFileNameWithoutExtension(filePath);
            return stem.Equals("icon", StringComparison.OrdinalIgnoreCase)
                || stem.Equals("logo", StringComparison.OrdinalIgnoreCase)
                || stem.StartsWith("library_", StringComparison.OrdinalIgnoreCase);
        }

        // The folders a pack's files live in, by its layout.
        public static string SheetsRoot(string packPath)
        {
            // Unified packs keep sheets in Spritesheets; Customizer sheets sit in set folders
            // under the pack folder itself.
            if (!IsCustomizerPack(packPath))
                return Path.Combine(packPath, "Spritesheets");
            return packPath;                        // Mods\Customizer\<Pack>\<Set>\<SetType>\
        }

        public static string T2DSheetsRoot(string packPath)
        {
            // Unified T2D sheets sit in Spritesheets\T2D; Customizer packs use Texture2D directly
            // under the pack folder.
            if (!IsCustomizerPack(packPath))
                return Path.Combine(packPath, "Spritesheets", "T2D");
            return Path.Combine(packPath, "Texture2D");
        }

        public static string VideosRoot(string packPath)
        {
            // Unified videos sit in Videos; Customizer videos sit in per-set VideoClip folders
            // under the pack folder.
            if (!IsCustomizerPack(packPath))
                return Path.Combine(packPath, "Videos");
            return packPath;                        // Mods\Customizer\<Pack>\<Set>\VideoClip\
        }

        /// <summary>
        /// Custom Knight skin file names, mapped to the pack paths the catalog apply path reads.
        /// </summary>
        public static readonly (string Root, string Sub)[] CustomKnightMap =
        {
            ("Knight.png",     "Spritesheets/Knight(Hollownest)/atlas0.png"),
            ("Hud.png",        "Spritesheets/HUD Cln(Hollownest)/atlas0.png"),
            ("Geo.png",        "Spritesheets/Geo(Hollownest)/atlas0.png"),
            ("Hatchling.png",  "Spritesheets/Knight Hatchling Cln(Hollownest)/atlas0.png"),
            ("Wraiths.png",    "Spritesheets/Spell Effects 2(Hollownest)/atlas0.png"),
            ("Grimm.png",      "Spritesheets/Grimmchild Cln(Hollownest)/atlas0.png"),
            ("VoidSpells.png", "Spritesheets/Spell Effects Neutral(Hollownest)/atlas0.png"),
            ("Unn.png",        "Spritesheets/Knight Slug Cln(Hollownest)/atlas0.png"),
            ("VS.png",         "Spritesheets/Spell Effects(Hollownest)/atlas0.png"),
            ("Baldur.png",     "Spritesheets/Charm Blocker Cln(Hollownest)/atlas0.png"),
            ("Shield.png",     "Spritesheets/Orbit Shield Cln(Hollownest)/atlas0.png"),
            ("Weaver.png",     "Spritesheets/Weaverling Cln(Hollownest)/atlas0.png"),
            ("Liquid.png",     "Spritesheets/HUD_Soulorb_fills(Hollownest)/atlas0.png"),
            ("Sprint.png",     "Spritesheets/Knight Dream Gate Cln(Hollownest)/atlas0.png"),
            ("OrbFull.png",    "Sprites/T2D/soul_orb_glow0000.png"),
        };
    }
}
