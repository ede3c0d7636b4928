/*
 * Watches each enabled pack's conditions.json and its Sets subfolder names, leaving out Customizer
 * packs, and collapses bursts into one PackManager.ReloadRulesFromDisk call after 300 ms with no
 * events. RebuildWatchers disposes and replaces the whole public Watchers list from the current
 * pack set. Tick, called regularly, performs the reload on the caller's thread once the shared
 * static window is due.
 */
using System.Collections.Generic;
using System.IO;
using Stitchwork.Packs;

namespace Stitchwork.Watchers
{
  public class RulesFileWatcher : System.IDisposable
  {
    // coalesces rule-file bursts into one reload
    private static readonly QuietWindow Quiet = new(300);

    // actual watchers created
    public List<DirectoryWatcher> Watchers = [];

    public RulesFileWatcher() => RebuildWatchers();

    // each enabled non-customizer pack watches its conditions.json and Sets/
    public void RebuildWatchers()
    {
      foreach (var w in Watchers)
      {
        w.EnableRaisingEvents = false;
        w.Dispose();
      }
      Watchers.Clear();

      foreach (var pack in PackManager.AllPacks)
      {
        // Disabled packs, Customizer packs and packs whose folder is gone get no watchers.
        if (!pack.IsEnabled || pack.Source == PackSource.Customizer || !Directory.Exists(pack.Path))
          continue;

        // Only conditions.json in the pack folder itself is tracked, for name changes and writes.
        Watchers.Add(Create(pack.Path, "conditions.json",
          NotifyFilters.FileName | NotifyFilters.LastWrite));

        var setsDir = Path.Combine(pack.Path, "Sets");
        if (Directory.Exists(setsDir))
        {
          // Only folder names are tracked here, so adding, removing or renaming a set triggers a
          // reload, while edits to files inside a set folder raise nothing from this watcher.
          Watchers.Add(Create(setsDir, "*", NotifyFilters.DirectoryName));
        }
      }
    }

    private static DirectoryWatcher Create(string path, string filter, NotifyFilters notify)
    {
      var w = new DirectoryWatcher
      {
        Path = path,
        IncludeSubdirectories = false,
        Filter = filter,
        NotifyFilter = notify,
        InternalBufferSize = 8 * 1024
      };
      w.Changed += OnChanged;
      w.Created += OnChanged;
      w.Deleted += OnChanged;
      w.Renamed += OnChanged;
      // An error may mean lost events, so it marks the window and a reload still follows.
      w.Error += (_, _) => Quiet.Mark();
      w.EnableRaisingEvents = true;
      return w;
    }

    public static void Tick()
    {
      if (Quiet.Due()) PackManager.ReloadRulesFromDisk();
    }

    private static void OnChanged(object sender, FileSystemEventArgs e)
    {
      Plugin.Logger.LogDebug($"[FileWatcher] Rules event: {e.ChangeType} — {e.FullPath}");
      Quiet.Mark();
    }

    public void Dispose()
    {
      foreach (var w in Watchers)
      {
        w.EnableRaisingEvents = false;
        w.Dispose();
      }
      Watchers.Clear();
    }
  }
}
