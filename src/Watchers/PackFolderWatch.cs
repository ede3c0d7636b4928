/*
 * Keeps one watcher on a fixed root folder and one on each pack folder that exists. All of them
 * are set up from the same Shape and feed the same event and error callbacks. Each entry of
 * Plugin.PluginPackPaths is turned into a folder by the packFolder function passed in.
 * RebuildPackWatchers replaces only the pack watchers, while the root watcher lives from
 * construction until Dispose. Renames reach the same event callback, and a watcher error logs a
 * warning and then runs the error callback.
 */
using System;
using System.IO;

namespace Stitchwork.Watchers;

internal sealed class PackFolderWatch : IDisposable
{
    public sealed record Shape(string Filter, bool Subfolders, NotifyFilters Notify, int BufferBytes)
    {
        /// <summary>
        /// Shape for a whole pack tree: every file name, subfolders included, reporting folder and
        /// file name changes and writes, with a 64 KiB event buffer.
        /// </summary>
        public static readonly Shape AssetTree = new(
            "*.*", true,
            NotifyFilters.DirectoryName | NotifyFilters.FileName | NotifyFilters.LastWrite,
            64 * 1024);
    }

    private readonly string _name;
    private readonly Func<string, string> _packFolder;
    private readonly Shape _shape;
    private readonly FileSystemEventHandler _onEvent;
    private readonly Action _onError;
    private readonly DirectoryWatcher _root;
    private readonly System.Collections.Generic.List<DirectoryWatcher> _packs = new();

    public PackFolderWatch(string name, string rootFolder,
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
        // Old watchers are stopped and disposed before the list is cleared, so a rebuild does not
        // leave earlier folders still raising events.
        foreach (DirectoryWatcher w in _packs) Stop(w);
        _packs.Clear();

        foreach (string pack in Plugin.PluginPackPaths)
        {
            string folder = _packFolder(pack);
            // A pack that lacks this folder gets no watcher, and the folder appearing later is not
            // picked up until the next rebuild.
            if (Directory.Exists(folder))
                _packs.Add(Create(folder));
        }

        Plugin.Logger.LogDebug(
            $"[{_name}] Rebuilt pack watchers: {_packs.Count} dir(s)");
    }

    private DirectoryWatcher Create(string path)
    {
        var watcher = new DirectoryWatcher
        {
            Path = path,
            IncludeSubdirectories = _shape.Subfolders,
            Filter = _shape.Filter,
            NotifyFilter = _shape.Notify,
            InternalBufferSize = _shape.BufferBytes,
        };

        watcher.Changed += _onEvent;
        watcher.Created += _onEvent;
        watcher.Deleted += _onEvent;
        watcher.Renamed += (s, e) => _onEvent(s, e);
        watcher.Error += (_, e) =>
        {
            Plugin.Logger.LogWarning(
                $"[{_name}] Watcher error ({e.GetException()?.Message}): " +
                "events lost; reloading all.");
            _onError();
        };

        watcher.EnableRaisingEvents = true;
        return watcher;
    }

    private static void Stop(DirectoryWatcher w)
    {
        w.EnableRaisingEvents = false;
        w.Dispose();
    }

    public void Dispose()
    {
        Stop(_root);
        foreach (DirectoryWatcher w in _packs) Stop(w);
        _packs.Clear();
    }
}
