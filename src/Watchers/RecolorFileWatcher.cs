/*
 * Watches the Recolor folder under the plugin base path, and each pack's folder from
 * RecolourHandler.PackFolder, for top-level .txt changes. Events and watcher errors both mark one
 * quiet window shared by every instance, and Tick, called repeatedly, raises
 * RecolourHandler.ReloadRequested once the burst has settled.
 */
using System;
using System.IO;
using Stitchwork.Handlers;

namespace Stitchwork.Watchers;

internal class RecolorFileWatcher : IDisposable
{
    private static readonly QuietWindow Quiet = new(300);

    // The recolour rule files.
    private static readonly PackFolderWatch.Shape RuleFiles = new("*.txt", false,
        NotifyFilters.FileName | NotifyFilters.LastWrite, 16 * 1024);

    private readonly PackFolderWatch _watch;

    public RecolorFileWatcher()
    {
        string rootFolder = Path.Combine(Plugin.BasePath, "Recolor");
        // The folder is created first so the root watcher has a path to start on.
        Directory.CreateDirectory(rootFolder);

        _watch = new PackFolderWatch(nameof(RecolorFileWatcher), rootFolder,
            RecolourHandler.PackFolder, RuleFiles, OnChanged, Quiet.Mark);
    }

    public void RebuildPackWatchers() => _watch.RebuildPackWatchers();

    public static void Tick()
    {
        if (Quiet.Due())
            RecolourHandler.ReloadRequested = true;
    }

    private static void OnChanged(object sender, FileSystemEventArgs e)
    {
        Plugin.Logger.LogDebug(
            $"[FileWatcher] Color rule event: {e.ChangeType} — {e.FullPath}");
        Quiet.Mark();
    }

    public void Dispose() => _watch.Dispose();
}
