/*
 * Watches each enabled pack whose folder exists and whose source is not Customizer. In each such
 * pack it watches conditions.json for name changes and writes, and, when present, the Sets folder
 * for subfolders being added, removed or renamed. Every event and every watcher error marks one
 * quiet window shared by all instances. Tick, called repeatedly, reloads the rules from disk
 * directly once 300 ms pass with no new event. RebuildWatchers must run again for packs enabled,
 * added or given a Sets folder later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Stitchwork.Packs;

namespace Stitchwork.Watchers;

internal class RulesFileWatcher : IDisposable
{
    private static readonly QuietWindow Quiet = new(300);

    public List<DirectoryWatcher> Watchers = new();

    public RulesFileWatcher() => RebuildWatchers();

    public void RebuildWatchers()
    {
        foreach (DirectoryWatcher w in Watchers)
        {
            w.EnableRaisingEvents = false;
            w.Dispose();
        }
        Watchers.Clear();

        foreach (PackInfo pack in PackManager.AllPacks)
        {
            if (!pack.IsEnabled || pack.Source == PackSource.Customizer
                || !Directory.Exists(pack.Path))
                continue;

            Watchers.Add(Create(pack.Path, "conditions.json",
                NotifyFilters.FileName | NotifyFilters.LastWrite));

            string sets = Path.Combine(pack.Path, "Sets");
            if (Directory.Exists(sets))
                Watchers.Add(Create(sets, "*", NotifyFilters.DirectoryName));
        }
    }

    private static DirectoryWatcher Create(string path, string filter,
        NotifyFilters notify)
    {
        var w = new DirectoryWatcher
        {
            Path = path,
            IncludeSubdirectories = false,
            Filter = filter,
            NotifyFilter = notify,
            InternalBufferSize = 8 * 1024,
        };

        w.Changed += OnChanged;
        w.Created += OnChanged;
        w.Deleted += OnChanged;
        w.Renamed += OnChanged;
        w.Error += (_, e) =>
        {
            // An error is treated like an event, so lost notifications still end in a full rules
            // reload after the window.
            Quiet.Mark();
        };

        w.EnableRaisingEvents = true;
        return w;
    }

    public static void Tick()
    {
        if (Quiet.Due())
            PackManager.ReloadRulesFromDisk();
    }

    private static void OnChanged(object sender, FileSystemEventArgs e)
    {
        Plugin.Logger.LogDebug(
            $"[FileWatcher] Rules event: {e.ChangeType} — {e.FullPath}");
        Quiet.Mark();
    }

    public void Dispose()
    {
        foreach (DirectoryWatcher w in Watchers)
        {
            w.EnableRaisingEvents = false;
            w.Dispose();
        }
        Watchers.Clear();
    }
}
