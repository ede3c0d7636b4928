using System;
using System.IO;
using Stitchwork.Handlers;

namespace Stitchwork.Watchers
{
    /// <summary>
    /// Watches the working folder's Sounds folder and each enabled pack's for sound files and
    /// mute.txt, and flags an audio reload.
    /// </summary>
    public class AudioFileWatcher : IDisposable
    {
        /// <summary>Set from the watcher thread, read and cleared by the main thread.</summary>
        public static volatile bool ReloadAudio = false;
        private readonly PackFolderWatch _watch;

        public AudioFileWatcher()
        {
            Directory.CreateDirectory(AudioHandler.SoundFolder);
            _watch = new PackFolderWatch(
                nameof(AudioFileWatcher), AudioHandler.SoundFolder,
                p => Path.Combine(p, "Sounds"),
                PackFolderWatch.Shape.AssetTree,
                OnChanged,
                () => ReloadAudio = true);
        }

        public void RebuildPackWatchers() => _watch.RebuildPackWatchers();

        public void Dispose() => _watch.Dispose();

        private static void OnChanged(object sender, FileSystemEventArgs e)
        {
            string ext = Path.GetExtension(e.FullPath).ToLowerInvariant();
            if (Array.IndexOf(AudioHandler.SupportedExtensions, ext) < 0
                && !string.Equals(Path.GetFileName(e.FullPath), "mute.txt", StringComparison.OrdinalIgnoreCase))
                return;
            Plugin.Logger.LogDebug($"[FileWatcher] Sound file event: {e.ChangeType} — {e.FullPath}");
            Stitchwork.GUI.ReloadToast.Record(Stitchwork.GUI.ReloadToast.Kind.Audio, e.FullPath);
            ReloadAudio = true;
        }
    }
}
