using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Stitchwork.Util;

/// <summary>
/// Explicit, offered migration from a pre-0.9.0 install folder to the user-state folder.
/// NEVER automatic and NEVER a move: originals are left in place, files are copied only where the
/// destination does not already have them, and a marker file
/// records the decision so the install folder's leftover content is explainable. On success it asks
/// PackManager for a full reload.
/// </summary>
public static class WorkingRootMigration
{
    private const string MarkerFileName = "stitchwork-migrated.txt";

    /// <summary>True when pre-0.9.0 user content is present in the install folder (the Dashboard offers
    /// migration). Set by <see cref="Detect"/>.</summary>
    public static bool LegacyContentPresent { get; private set; }

    private static readonly string[] LegacyDirs =
    {
        "Sprites", "Spritesheets", "Sounds", "Videos", "Text", "Fonts",
        "Recolour", "Converted", "Showcase", "doctor-reports", "diagnostics"
    };

    private static readonly List<string> _foundNames = new();

    /// <summary>Human names of the legacy items found this session (empty when none) for the offer label.</summary>
    public static IReadOnlyList<string> FoundNames => _foundNames;

    /// <summary>Session snapshot of the migration state machine.</summary>
    public enum MigrationState { Idle, Running, Done, Failed }

    private static volatile MigrationState _state = MigrationState.Idle;

    /// <summary>Current migration state for the Dashboard.</summary>
    public static MigrationState State => _state;

    /// <summary>Files copied by the last/current run (monotonic while Running; for the result line).</summary>
    public static int CopiedCount => _copied;

    /// <summary>Files skipped because the destination already had them.</summary>
    public static int SkippedCount => _skipped;

    /// <summary>IO error message from a Failed run (null otherwise).</summary>
    public static string ErrorMessage { get; private set; }

    /// <summary>
    /// Session-start probe: flags LegacyContentPresent when the install folder holds pre-0.9.0 user
    /// content. No file writes; no-op when the working folder equals the install folder, and when the
    /// marker file is present.
    /// </summary>
    public static void Detect()
    {
        LegacyContentPresent = false;
        _foundNames.Clear();
        string install = Plugin.InstallPath;
        // When both paths are the same folder there is nothing to copy, so no offer is made.
        if (IOUtil.SamePath(install, Plugin.BasePath)) return;
        try
        {
            // The marker written by a finished run stops the offer. Deleting it re-offers
            // migration.
            if (File.Exists(Path.Combine(install, MarkerFileName))) return;
            foreach (string d in LegacyDirs)
            {
                string p = IOUtil.LongSafe(Path.Combine(install, d));
                // Folders holding no files at any depth are not offered.
                if (Directory.Exists(p) && FirstFileExists(p)) _foundNames.Add(d);
            }
            if (File.Exists(Path.Combine(install, "audio-catalog.txt"))) _foundNames.Add("audio-catalog.txt");
            // Any number of dump files adds the name only once.
            foreach (string _ in Directory.EnumerateFiles(install, "material-tint-dump__*.txt"))
            { _foundNames.Add("material-tint-dump"); break; }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Plugin.Logger.LogWarning($"[Migration] Legacy-content probe failed: {ex.Message}"); return; }

        if (_foundNames.Count == 0) return;
        LegacyContentPresent = true;
        Plugin.Logger.LogInfo($"[Migration] Pre-0.9 user content found in the install folder ({string.Join(", ", _foundNames)}). " +
            "The Dashboard offers one-click migration to the working folder.");
    }

    /// <summary>Start the background copy (Dashboard "Migrate now"). No-op while Running.
    /// Never deletes the source; never overwrites existing destination files.</summary>
    public static void MigrateNow()
    {
        if (_state == MigrationState.Running) return;
        _state = MigrationState.Running;
        // The counters and error are reset before the worker starts, so the Dashboard never shows
        // values from an earlier run.
        _copied = 0;
        _skipped = 0;
        ErrorMessage = null;
        string install = Plugin.InstallPath;
        string dest = Plugin.BasePath;
        var t = new Thread(() =>
        {
            try
            {
                foreach (string d in LegacyDirs)
                {
                    string src = Path.Combine(install, d);
                    if (!Directory.Exists(IOUtil.LongSafe(src))) continue;
                    // Recolour lands as Recolor in the working folder; Detect still lists it under
                    // the install-folder name.
                    string dstDir = Path.Combine(dest, d == "Recolour" ? "Recolor" : d);
                    CopyTreeIfAbsent(src, dstDir);
                }
                // A missing source file is skipped without counting.
                CopyFileIfAbsent(Path.Combine(install, "audio-catalog.txt"), Path.Combine(dest, "audio-catalog.txt"));
                foreach (string f in Directory.EnumerateFiles(install, "material-tint-dump__*.txt"))
                    CopyFileIfAbsent(f, Path.Combine(dest, Path.GetFileName(f)));
                // The marker is written only after every copy has succeeded. A failed run leaves
                // no marker, so the offer comes back next session.
                File.WriteAllLines(Path.Combine(install, MarkerFileName), new[]
                {
                    "# Stitchwork 0.9 migration marker — this install folder's user content",
                    "# was copied to the working folder. Delete this file to re-offer migration.",
                    $"migrated-to: {dest}",
                    $"date: {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
                    $"copied: {_copied}  skipped(existing): {_skipped}",
                });
                LegacyContentPresent = false;
                _state = MigrationState.Done;
                Plugin.Logger.LogInfo($"[Migration] Done — {_copied} file(s) copied, {_skipped} already present. " +
                    "Originals left in place; full reload queued.");
                // The flag is set last, after Done; the main loop's PollReloadRequest acts on it.
                _reloadRequested = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ErrorMessage = ex.Message;
                _state = MigrationState.Failed;
                Plugin.Logger.LogError($"[Migration] Failed after {_copied} file(s): {ex.Message}");
            }
        }) { IsBackground = true, Name = "Stitchwork migration" };
        t.Start();
    }

    // Cross-thread request flag: the reload runs on the game's main thread; the copy does not.
    private static volatile bool _reloadRequested;
    /// <summary>
    /// These are volatile because the worker thread writes them while the Dashboard reads them on
    /// the main thread.
    /// </summary>
    private static volatile int _copied, _skipped;

    /// <summary>Main-loop pickup: full pack reload once after a successful migration.</summary>
    public static void PollReloadRequest()
    {
        if (!_reloadRequested) return;
        // The flag is cleared before the reload, so one successful run triggers exactly one
        // reload.
        _reloadRequested = false;
        Packs.PackManager.TriggerFullReload();
    }

    /// <summary>Cheap early-out: first existing file decides the offer.</summary>
    private static bool FirstFileExists(string longSafeDir)
    {
        foreach (string _ in Directory.EnumerateFiles(longSafeDir, "*", SearchOption.AllDirectories)) return true;
        return false;
    }

    /// <summary>Recursive copy, skipping existing destination files.</summary>
    private static void CopyTreeIfAbsent(string srcDir, string dstDir)
    {
        IOUtil.EnsureDirectoryExists(dstDir);
        string srcLs = IOUtil.LongSafe(srcDir);
        foreach (string file in Directory.EnumerateFiles(srcLs, "*", SearchOption.AllDirectories))
        {
            // The relative part is taken from the long-safe source path. Example: srcLs +
            // "\a\b.png" gives "a\b.png", which is then joined to dstDir.
            string rel = file.Substring(srcLs.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            CopyFileIfAbsent(file, Path.Combine(dstDir, rel));
        }
    }

    /// <summary>Per-file copy, counted; source read through the long-path prefix, destination left as is when present.</summary>
    private static void CopyFileIfAbsent(string src, string dst)
    {
        string srcLs = IOUtil.LongSafe(src);
        if (!File.Exists(srcLs)) return;
        string dstLs = IOUtil.LongSafe(dst);
        // An existing destination is never overwritten; it only bumps the skip count.
        if (File.Exists(dstLs)) { _skipped++; return; }
        // Nested relative paths need their parent folders before File.Copy.
        IOUtil.EnsureDirectoryExists(Path.GetDirectoryName(dst));
        File.Copy(srcLs, dstLs);
        _copied++;
    }
}
