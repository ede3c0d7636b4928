/*
 * Watches the Recolor root and each pack's colour folder for .txt rule files, without subfolders,
 * and turns each burst of changes into one RecolourHandler.ReloadRequested flag. File events and
 * watcher errors both mark a 300 ms quiet window; Tick must be called regularly to notice that the
 * window has passed. The window is static, so all instances share it.
 */
using System.IO;
using Stitchwork.Handlers;

namespace Stitchwork.Watchers
{
  public class RecolorFileWatcher : System.IDisposable
  {
    // only .txt rule files are relevant inside a pack's colour folder
    private static readonly PackFolderWatch.Shape RuleFiles = new(
      "*.txt", false,
      NotifyFilters.FileName | NotifyFilters.LastWrite,
      16 * 1024);

    private static readonly QuietWindow Quiet = new(300);

    private readonly PackFolderWatch _watch;

    public RecolorFileWatcher()
    {
      var recolorRoot = Path.Combine(Plugin.BasePath, "Recolor");
      // The root is created first so its watcher has an existing path to watch.
      Directory.CreateDirectory(recolorRoot);

      _watch = new PackFolderWatch(
        "RecolorFileWatcher", recolorRoot,
        RecolourHandler.PackFolder,
        RuleFiles,
        onEvent: OnChanged,
        onError: Quiet.Mark);
    }

    public void RebuildPackWatchers() => _watch.RebuildPackWatchers();

    public static void Tick()
    {
      // Tick only raises the flag; the reload itself is left to RecolourHandler.
      if (Quiet.Due()) RecolourHandler.ReloadRequested = true;
    }

    private static void OnChanged(object sender, FileSystemEventArgs e)
    {
      Plugin.Logger.LogDebug($"[FileWatcher] Color rule event: {e.ChangeType} — {e.FullPath}");
      Quiet.Mark();
    }

    public void Dispose() => _watch.Dispose();
  }
}
