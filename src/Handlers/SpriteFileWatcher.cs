using System;
using System.IO;
using Stitchwork.Watchers;

namespace Stitchwork.Handlers
{
    /// <summary>
    /// Watches the Sprites and Spritesheets folders of the working folder and of each enabled pack
    /// for PNG files, and flags a sprite reload.
    /// </summary>
    public class SpriteFileWatcher : IDisposable
    {
        /// <summary>Set from the watcher threads, read and cleared by the main thread.</summary>
        public static volatile bool ReloadSprites = false;
        private readonly PackFolderWatch _sprites, _sheets;

        public SpriteFileWatcher()
        {
            string sheets = Path.Combine(Plugin.BasePath, "Spritesheets");
            Directory.CreateDirectory(SpriteLoader.LoadPath);
            Directory.CreateDirectory(sheets);
            _sprites = new PackFolderWatch(nameof(SpriteFileWatcher), SpriteLoader.LoadPath,
                p => Path.Combine(p, "Sprites"), PackFolderWatch.Shape.AssetTree, OnChanged, () => ReloadSprites = true);
            _sheets = new PackFolderWatch(nameof(SpriteFileWatcher), sheets,
                p => Path.Combine(p, "Spritesheets"), PackFolderWatch.Shape.AssetTree, OnChanged, () => ReloadSprites = true);
        }

        public void RebuildPackWatchers() { _sprites.RebuildPackWatchers(); _sheets.RebuildPackWatchers(); }

        public void Dispose() { _sprites.Dispose(); _sheets.Dispose(); }

        private static void OnChanged(object sender, FileSystemEventArgs e)
        {
            if (!string.Equals(Path.GetExtension(e.FullPath), ".png", StringComparison.OrdinalIgnoreCase)) return;
            Plugin.Logger.LogDebug($"[FileWatcher] Sprite file event: {e.ChangeType} — {e.FullPath}");
            ReloadSprites = true;
        }
    }
}
