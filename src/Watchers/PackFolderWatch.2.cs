/*
 * Keeps one directory watcher on a root folder plus one per plugin pack folder, all built from the
 * same Shape and wired to the same event and error callbacks. The constructor creates the root
 * watcher and then the pack watchers; RebuildPackWatchers replaces only the pack watchers, so the
 * root watcher lives until Dispose. Each pack path is mapped to its folder through the supplied
 * delegate, and folders that don't exist get no watcher.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Stitchwork.Watchers
{
  public sealed class PackFolderWatch : IDisposable
  {
    // shape of one watcher:
    // files handled and whether subfolders count
    public sealed record Shape(
      string Filter,
      bool Subfolders,
      NotifyFilters Notify,
      int BufferBytes)
    {
      /// <summary>
      /// Every file, recursively, tracking file names, folder names and writes, with a 64 KiB event
      /// buffer.
      /// </summary>
      public static readonly Shape AssetTree = new(
        "*.*", true,
        NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
        64 * 1024);
    }

    private readonly string _name;
    private readonly Func<string, string> _packFolder;
    private readonly Shape _shape;
    private readonly FileSystemEventHandler _onEvent;
    private readonly Action _onError;

    private readonly DirectoryWatcher _root;
    private readonly List<DirectoryWatcher> _packs = [];

    public PackFolderWatch(
      string name, string rootFolder,
      Func<string, string> packFolder, Shape shape,
      FileSystemEventHandler onEvent, Action onError)
    {
      _name = name;
      _packFolder = packFolder;
      _shape = shape;
      _onEvent = onEvent;
      _onError = onError;

      _root = Create(rootFolder);
      RebuildPackWatchers();
    }

    public void RebuildPackWatchers()
    {
      // Each old watcher is stopped and disposed before the list is cleared, so no stale watcher
      // keeps raising events.
      foreach (var w in _packs) Stop(w);
      _packs.Clear();

      foreach (var packPath in Plugin.PluginPackPaths)
      {
        var dir = _packFolder(packPath);
        // Packs without this folder are skipped, so the watcher count can be lower than the number
        // of pack paths.
        if (!Directory.Exists(dir)) continue;
        _packs.Add(Create(dir));
      }
      Plugin.Logger.LogDebug($"[{_name}] Rebuilt pack watchers: {_packs.Count} dir(s)");
    }

    private DirectoryWatcher Create(string path)
    {
      var w = new DirectoryWatcher
      {
        Path = path,
        IncludeSubdirectories = _shape.Subfolders,
        Filter = _shape.Filter,
        NotifyFilter = _shape.Notify,
        InternalBufferSize = _shape.BufferBytes
      };
      w.Changed += _onEvent;
      w.Created += _onEvent;
      w.Deleted += _onEvent;
      w.Renamed += (s, e) => _onEvent(s, e);
      // A watcher error means events may have been dropped, so the owner's error callback runs to
      // recover by reloading everything instead of trusting the lost events.
      w.Error += (_, e) =>
      {
        Plugin.Logger.LogWarning(
          $"[{_name}] Watcher error ({e.GetException()?.Message}): events lost; reloading all.");
        _onError();
      };
      // Raising is switched on only after every handler is attached, so no event arrives
      // unhandled.
      w.EnableRaisingEvents = true;
      return w;
    }

    private static void Stop(DirectoryWatcher w)
    {
      w.EnableRaisingEvents = false;
      w.Dispose();
    }

    public void Dispose()
    {
      Stop(_root);
      foreach (var w in _packs) Stop(w);
      _packs.Clear();
    }
  }
}
