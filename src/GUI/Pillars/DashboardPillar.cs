/*
 * The dashboard's file scan: the working folder's replacement files by section (the keys of
 * DashboardPanel.SectionKeys: tk2d sprites and sheets, T2D sprites and sheets, sounds, videos,
 * text), each with whether it is in force now. EnsureScanned scans when no scan has run or when
 * a caller set _lastScanTime below zero to ask for one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using UnityEngine;

namespace Stitchwork.GUI.Pillars
{
    internal static class DashboardPillar
    {
        internal enum FileStatus { OnDisk, Pending, Loaded }

        internal sealed class FileEntry
        {
            public string Name, Path;
            public FileStatus Status;
        }

        /// <summary>Realtime of the last scan; below zero, none is in force and the next EnsureScanned scans.</summary>
        internal static float _lastScanTime = -1f;
        internal static Dictionary<string, List<FileEntry>> _scannedFiles;
        private static DateTime _scanUtc = DateTime.MinValue;

        internal static void EnsureScanned()
        {
            if (_lastScanTime >= 0f && _scannedFiles != null) return;
            string root = Plugin.BasePath;
            string t2d = Path.Combine(SpriteLoader.LoadPath, "T2D"), t2dSheets = Path.Combine(SpriteLoader.AtlasLoadPath, "T2D");
            var textCache = DialogueHandler.TextCache;
            bool InT2D(string f) => f.StartsWith(t2d + Path.DirectorySeparatorChar) || f.StartsWith(t2dSheets + Path.DirectorySeparatorChar);
            var sprites = Files(SpriteLoader.LoadPath, "*.png").Concat(Files(SpriteLoader.AtlasLoadPath, "*.png")).Where(f => !InT2D(f));
            var scan = new Dictionary<string, List<FileEntry>>
            {
                ["sprites"] = Entries(sprites, f => SpriteLoader.WasSpriteDrawnThisCycle(Path.GetFileNameWithoutExtension(f))),
                ["t2d"] = Entries(Files(t2d, "*.png").Concat(Files(t2dSheets, "*.png")), f => false),
                ["sounds"] = Entries(Files(AudioHandler.SoundFolder, "*.*").Where(f => AudioHandler.SupportedExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())),
                    f => AudioHandler.HasReplacementFor(Path.GetFileNameWithoutExtension(f))),
                ["videos"] = Entries(Files(VideoHandler.VideoLoadPath, "*.*").Where(f => VideoHandler.SupportedExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())),
                    f => VideoHandler.HasReplacement(Path.GetFileNameWithoutExtension(f))),
                ["text"] = Entries(Files(DialogueHandler.TextLoadPath, "*.yml"), f => TextCached(textCache, f)),
            };
            _scannedFiles = scan;
            _scanUtc = DateTime.UtcNow;
            _lastScanTime = Time.realtimeSinceStartup;
        }

        private static IEnumerable<string> Files(string dir, string pattern) =>
            Directory.Exists(dir) ? Directory.GetFiles(dir, pattern, SearchOption.AllDirectories) : Enumerable.Empty<string>();

        /// <summary>A file in force is Loaded; one written since the last scan and not yet in force, Pending; else it is only on disk.</summary>
        private static List<FileEntry> Entries(IEnumerable<string> files, Func<string, bool> loaded) =>
            files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).Select(f => new FileEntry
            {
                Name = System.IO.Path.GetRelativePath(Plugin.BasePath, f),
                Path = f,
                Status = loaded(f) ? FileStatus.Loaded
                    : _scanUtc != DateTime.MinValue && File.GetLastWriteTimeUtc(f) > _scanUtc ? FileStatus.Pending
                    : FileStatus.OnDisk,
            }).ToList();

        private static bool TextCached(Dictionary<string, Dictionary<string, Dictionary<string, string>>> cache, string file)
        {
            string lang = System.IO.Path.GetFileNameWithoutExtension(file), sheet = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(file));
            return cache.TryGetValue(lang, out var sheets) && sheets.ContainsKey(sheet);
        }
    }

    /// <summary>Refreshes the dashboard twice a second while its content shows.</summary>
    internal sealed class DashboardDriver : KitPanelDriver
    {
        private float _next;

        private void OnEnable()
        {
            _next = 0f;
            DashboardPanel.Shown();
        }

        private void Update()
        {
            DashboardPanel.TickList();
            if (ContentHidden || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.5f;
            DashboardPanel.Refresh();
        }
    }

    /// <summary>Ties a recycled list row to the fold header built on it.</summary>
    internal sealed class FoldRef : MonoBehaviour
    {
        public KitFold Fold;
    }
}
