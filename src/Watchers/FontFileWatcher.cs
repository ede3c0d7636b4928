/*
 * Watches a Fonts folder under Plugin.BasePath, plus a Fonts path inside each folder given by the
 * PackFolderWatch selector, and sets the shared ReloadFonts flag on a .ttf or .otf event or when
 * the final callback runs.
 */
using System;
using System.IO;

namespace Stitchwork.Watchers
{
    /// <summary>
    /// Watches for .ttf and .otf file changes and flags a font reload.
    /// </summary>
    public class FontFileWatcher : IDisposable
    {
        /// <summary>
        /// Volatile, so a write from a watcher's event thread is seen by the reading thread without
        /// a lock; this class only ever sets it true.
        /// </summary>
        public static volatile bool ReloadFonts = false;
        private readonly PackFolderWatch _watch;

        public FontFileWatcher()
        {
            string rootFonts = System.IO.Path.Combine(Plugin.BasePath, "Fonts");
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(rootFonts);
            _watch = new PackFolderWatch(
                "FontFileWatcher", rootFonts,
                p => System.IO.Path.Combine(p, "Fonts"),
                PackFolderWatch.Shape.AssetTree,
                OnFontChanged,
                () => ReloadFonts = true);
        }

        public void RebuildPackWatchers() => _watch.RebuildPackWatchers();

        public void Dispose() => _watch.Dispose();

        private static void OnFontChanged(object sender, FileSystemEventArgs e)
        {
            // The match is case-insensitive, so "Title.TTF" counts while "readme.txt" is ignored.
            if (!e.FullPath.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) &&
                !e.FullPath.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
                return;
            Plugin.Logger.LogDebug($"[FileWatcher] Font file event: {e.ChangeType} — {e.FullPath}");
            Stitchwork.GUI.ReloadToast.Record(Stitchwork.GUI.ReloadToast.Kind.Font, e.FullPath);
            ReloadFonts = true;
        }
    }
}
