using System;
using System.IO;
using Stitchwork.Handlers;

namespace Stitchwork.Watchers
{
    /// <summary>
    /// Watches the working folder's Text folder for .yml sheet files and flags a text reload;
    /// the reload itself checks which files really changed.
    /// </summary>
    public class TextFileWatcher : IDisposable
    {
        /// <summary>Set from the watcher thread, read and cleared by the main thread.</summary>
        public static volatile bool ReloadText = false;
        private readonly PackFolderWatch _watch;

        public TextFileWatcher()
        {
            Directory.CreateDirectory(DialogueHandler.TextLoadPath);
            _watch = new PackFolderWatch(
                nameof(TextFileWatcher), DialogueHandler.TextLoadPath,
                p => Path.Combine(p, "Text"),
                PackFolderWatch.Shape.AssetTree,
                OnChanged,
                () => ReloadText = true);
        }

        public void RebuildPackWatchers() => _watch.RebuildPackWatchers();

        public void Dispose() => _watch.Dispose();

        private static void OnChanged(object sender, FileSystemEventArgs e)
        {
            if (!e.FullPath.EndsWith(".yml", StringComparison.OrdinalIgnoreCase)) return;
            Plugin.Logger.LogDebug($"[FileWatcher] Text file event: {e.ChangeType} — {e.FullPath}");
            Stitchwork.GUI.ReloadToast.Record(Stitchwork.GUI.ReloadToast.Kind.Text, e.FullPath);
            ReloadText = true;
        }
    }
}
