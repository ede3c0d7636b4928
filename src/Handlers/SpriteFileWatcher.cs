using System;
using System.Collections.Generic;
using System.IO;
using Stitchwork.Watchers;

namespace Stitchwork.Handlers
{
    /// <summary>
    /// Watches the Sprites and Spritesheets folders of the working folder and of each enabled pack
    /// for PNG files, and flags a sprite reload; a file under a T2D folder flags the Unity sprite
    /// reload instead, and is kept for a targeted one. Files handed to an image editor are
    /// registered as hot: Tick polls their write times, which catches editors that save by
    /// replacing the file.
    /// </summary>
    public class SpriteFileWatcher : IDisposable
    {
        /// <summary>Set from the watcher threads, read and cleared by the main thread.</summary>
        public static volatile bool ReloadSprites = false;
        public static volatile bool ReloadT2DSprites = false;
        /// <summary>The next sprite reload may be spread over frames.</summary>
        public static volatile bool ReloadSpritesSliced = false;
        private static readonly List<string> _t2dChanges = new List<string>();
        private static readonly Dictionary<string, (bool IsT2D, DateTime Stamp)> _hot =
            new Dictionary<string, (bool, DateTime)>(StringComparer.OrdinalIgnoreCase);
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
            Flag(e.FullPath, IsT2DPath(e.FullPath));
        }

        private static bool IsT2DPath(string path) => Under(path, "T2D");

        private static bool Under(string path, string folder) =>
            Array.Exists(path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), p => p.Equals(folder, StringComparison.OrdinalIgnoreCase));

        private static void Flag(string path, bool isT2D)
        {
            // A sprite file names its sprite, which the toast checks on screen; a whole sheet or a
            // removed file does not.
            bool sheet = Under(path, "Spritesheets");
            GUI.ReloadToast.Record(isT2D ? GUI.ReloadToast.Kind.T2D : sheet ? GUI.ReloadToast.Kind.Atlas : GUI.ReloadToast.Kind.Sprite,
                path, isT2D || sheet || !File.Exists(path) ? null : Path.GetFileNameWithoutExtension(path));
            if (!isT2D) { ReloadSprites = true; return; }
            lock (_t2dChanges) if (!_t2dChanges.Contains(path)) _t2dChanges.Add(path);
            ReloadT2DSprites = true;
        }

        /// <summary>The T2D files changed since the last call.</summary>
        public static List<string> TakeT2DChanges()
        {
            lock (_t2dChanges)
            {
                var taken = new List<string>(_t2dChanges);
                _t2dChanges.Clear();
                return taken;
            }
        }

        /// <summary>A file handed to an editor; a later save of it flags its reload.</summary>
        public static void RegisterHotFile(string path, bool isT2D = false) =>
            _hot[path] = (isT2D, File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue);

        /// <summary>Each frame: a hot file written since its last look flags its reload.</summary>
        public static void Tick()
        {
            if (_hot.Count == 0) return;
            foreach (var kv in new List<KeyValuePair<string, (bool IsT2D, DateTime Stamp)>>(_hot))
            {
                DateTime now = File.Exists(kv.Key) ? File.GetLastWriteTimeUtc(kv.Key) : DateTime.MinValue;
                if (now == kv.Value.Stamp) continue;
                _hot[kv.Key] = (kv.Value.IsT2D, now);
                Flag(kv.Key, kv.Value.IsT2D);
            }
        }
    }
}
