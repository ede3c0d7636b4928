/*
 * Finds user content left in the plugin install folder and copies it into the working folder.
 * Detect runs a plain file check and sets LegacyContentPresent and FoundNames for the dashboard.
 * MigrateNow copies on a background thread, counting copied and skipped files, and writes a marker
 * file in the install folder only after all copies succeed. The worker only sets a flag for the
 * reload, and PollReloadRequest, called on the game thread, starts it. Detect returns early while
 * the marker exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Stitchwork.Packs;

namespace Stitchwork.Util
{
    /// <summary>
    /// One-time migration of pre-0.9 user content out of the BepInEx plugin folder into
    /// the working folder. Always a COPY, never a move: the originals stay put. A marker file
    /// in the old folder stops the offer reappearing.
    /// </summary>
    internal static class WorkingRootMigration
    {
        /// <summary>
        /// Idle until the first MigrateNow, Running while the worker copies, then Done or Failed.
        /// </summary>
        public enum MigrationState { Idle, Running, Done, Failed }

        // The install folder's user-content folders.
        static readonly string[] LegacyDirs =
            { "Sprites", "Spritesheets", "Sounds", "Videos", "Text", "Fonts", "Recolour", "Converted", "Showcase",
              "doctor-reports", "diagnostics" };

        public static bool LegacyContentPresent { get; private set; }
        public static IReadOnlyList<string> FoundNames => _foundNames;
        public static MigrationState State => _state;
        public static int CopiedCount => _copied;
        public static int SkippedCount => _skipped;
        public static string ErrorMessage { get; private set; }

        static readonly List<string> _foundNames = new List<string>();
        /// <summary>
        /// These are volatile because the worker thread writes them while the game thread reads
        /// them for the dashboard.
        /// </summary>
        static volatile MigrationState _state = MigrationState.Idle;
        static volatile int _copied;
        static volatile int _skipped;            // already present in the working folder — never overwritten
        static volatile bool _reloadRequested;   // set by the worker; polled on the game thread

        /// <summary>Whether the install folder still holds pre-0.9 user content and no migration
        /// marker; plain file I/O. Nothing to move when the install folder is the working folder.</summary>
        public static void Detect()
        {
            // Both results are reset first, so a probe that returns early leaves no offer behind.
            LegacyContentPresent = false;
            _foundNames.Clear();

            string old = Plugin.InstallPath;
            if (IOUtil.SamePath(old, Plugin.BasePath)) return;   // portable mode: nothing to move

            try
            {
                if (File.Exists(Path.Combine(old, MarkerFileName))) return;   // migrated, or the user said never-mind

                foreach (string dir in LegacyDirs)
                {
                    string path = Path.Combine(old, dir);
                    // A folder counts only if it holds at least one file somewhere in its tree.
                    if (Directory.Exists(IOUtil.LongSafe(path)) && FirstFileExists(IOUtil.LongSafe(path)))
                        _foundNames.Add(dir);
                }
                if (File.Exists(Path.Combine(old, "audio-catalog.txt"))) _foundNames.Add("audio-catalog.txt");
                // Any one dump file is enough, and its name is added only once.
                foreach (string f in Directory.EnumerateFiles(old, "material-tint-dump__*.txt"))
                {
                    _foundNames.Add("material-tint-dump");
                    break;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // A probe error leaves LegacyContentPresent false, so nothing is offered until
                // Detect runs again.
                Plugin.Logger.LogWarning($"[Migration] Legacy-content probe failed: {ex.Message}");
                return;
            }

            if (_foundNames.Count == 0) return;   // empty folders must not trip the offer

            LegacyContentPresent = true;
            Plugin.Logger.LogInfo($"[Migration] Pre-0.9 user content found in the install folder " +
                $"({string.Join(", ", _foundNames)}). The Dashboard offers one-click migration to the working folder.");
        }

        /// <summary>Starts the copy on a worker thread. Idempotent: existing working-folder files
        /// always win. The marker is written last and a full reload is queued for the game thread.</summary>
        public static void MigrateNow()
        {
            // A call while the worker is running is ignored; after Done or Failed, a call starts
            // again with zeroed counts.
            if (_state == MigrationState.Running) return;
            _state = MigrationState.Running;
            _copied = 0;
            _skipped = 0;
            ErrorMessage = null;

            string install = Plugin.InstallPath;      // captured for the thread — plugin statics aren't worker-safe
            string dest = Plugin.BasePath;

            // The worker reads only the paths captured above. As a background thread, it doesn't
            // keep the process alive when the game exits.
            new Thread(() =>
            {
                try
                {
                    foreach (string dir in LegacyDirs)
                    {
                        string from = Path.Combine(install, dir);
                        // The install folder's "Recolour" is copied into "Recolor" in the working
                        // folder; every other folder keeps its name.
                        if (Directory.Exists(IOUtil.LongSafe(from)))
                            CopyTreeIfAbsent(from, Path.Combine(dest, dir == "Recolour" ? "Recolor" : dir));
                    }
                    CopyFileIfAbsent(Path.Combine(install, "audio-catalog.txt"), Path.Combine(dest, "audio-catalog.txt"));
                    // Each dump file goes to the top of the working folder under its own name.
                    foreach (string f in Directory.EnumerateFiles(install, "material-tint-dump__*.txt"))
                        CopyFileIfAbsent(f, Path.Combine(dest, Path.GetFileName(f)));

                    // The marker last — an interrupted copy offers migration again next boot, which is what an incomplete one needs.
                    File.WriteAllLines(Path.Combine(install, MarkerFileName), new[]
                    {
                        "# Stitchwork 0.9 migration marker — this install folder's user content",
                        "# was copied to the working folder. Delete this file to re-offer migration.",
                        "migrated-to: " + dest,
                        $"date: {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
                        $"copied: {_copied}  skipped(existing): {_skipped}",
                    });

                    LegacyContentPresent = false;
                    _state = MigrationState.Done;
                    Plugin.Logger.LogInfo($"[Migration] Done — {_copied} file(s) copied, {_skipped} already present. " +
                        $"Originals left in place; full reload queued.");
                    _reloadRequested = true;   // Unity APIs are main-thread only — the poll runs the reload there
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // No marker is written on failure, so files already copied stay and the next
                    // Detect offers migration again; a rerun then counts those files as skipped.
                    ErrorMessage = ex.Message;
                    _state = MigrationState.Failed;
                    Plugin.Logger.LogError($"[Migration] Failed after {_copied} file(s): {ex.Message}");
                }
            }) { IsBackground = true, Name = "Stitchwork migration" }.Start();
        }

        /// <summary>Runs a queued full reload; called on the game thread.</summary>
        public static void PollReloadRequest()
        {
            if (!_reloadRequested) return;
            // The flag is cleared before the reload starts, so one request leads to one reload.
            _reloadRequested = false;
            PackManager.TriggerFullReload();
        }

        private static bool FirstFileExists(string longSafeDir)
        {
            // Stops at the first file rather than listing the whole tree.
            foreach (string _ in Directory.EnumerateFiles(longSafeDir, "*", SearchOption.AllDirectories)) return true;
            return false;
        }

        private static void CopyTreeIfAbsent(string srcDir, string dstDir)
        {
            IOUtil.EnsureDirectoryExists(dstDir);
            string longSrc = IOUtil.LongSafe(srcDir);   // source only
            foreach (string file in Directory.EnumerateFiles(longSrc, "*", SearchOption.AllDirectories))
            {
                // The prefix is cut from the long-path form of the source, the same form the
                // enumeration returns, so the relative path comes out right.
                string rel = file.Substring(longSrc.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                CopyFileIfAbsent(file, Path.Combine(dstDir, rel));
            }
        }

        private static void CopyFileIfAbsent(string src, string dst)
        {
            string longSrc = IOUtil.LongSafe(src);
            // A missing source file is neither copied nor counted.
            if (!File.Exists(longSrc)) return;
            string longDst = IOUtil.LongSafe(dst);
            if (File.Exists(longDst)) { _skipped++; return; }   // never overwrite a working-folder edit
            IOUtil.EnsureDirectoryExists(Path.GetDirectoryName(dst));
            // Copies without overwrite; any file already present was counted as skipped above.
            File.Copy(longSrc, longDst);
            _copied++;
        }

        private const string MarkerFileName = "stitchwork-migrated.txt";
    }
}
