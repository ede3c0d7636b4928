/*
 * Holds the state and report text for two debug actions: converting the loaded sprite sheets to
 * PNG files, and merging spot files whose contents are equal. ConvertSheets plans one step per
 * collection sheet plus one per active T2D sheet texture, clears the output folder when asked,
 * resets the progress properties and starts ConvertRun on the plugin's coroutine host. ConvertRun
 * does one step per frame, summing counts and recording which sheet files it reached. ConvertEnd
 * then lists the sheet files no step reached and writes the report into LastConvert.
 * ConvertRunning blocks a second run while one is going.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Stitchwork.Handlers;
using Stitchwork.Util;
using UnityEngine;
using Debug = System.Diagnostics.Debug;

namespace Stitchwork.GUI.Pillars
{
    // Debug tools: converting the loaded sprite sheets to PNG files, and merging equal spot files.
    internal static class DebugPillar
    {
        /// <summary>
        /// Written by ConvertSheets and ConvertEnd. It goes back to null when a run starts, so null
        /// also covers a run still in progress.
        /// </summary>
        private static string _lastConvert;

        // The last convert's outcome. Null until the first one runs.
        internal static string LastConvert => _lastConvert;

        // True when the last convert left sheets unconverted or could not start.
        internal static bool LastConvertIncomplete { get; private set; }

        // The background convert and where it stands.
        internal static bool ConvertRunning { get; private set; }
        /// <summary>
        /// ConvertTotal is the step count fixed at planning. ConvertProcessed counts every step,
        /// skipped ones included, so it ends equal to the total.
        /// </summary>
        internal static int ConvertTotal { get; private set; }
        internal static int ConvertProcessed { get; private set; }
        /// <summary>
        /// The label of the step under way. It is set before that frame's yield, so the UI can show
        /// it before the step's work blocks.
        /// </summary>
        internal static string ConvertCurrent { get; private set; }
        /// <summary>
        /// Realtime at the start, used for the run's duration in the log.
        /// </summary>
        internal static float ConvertStartedAt { get; private set; }

        // The outcome of the last spot merge. Null until the first one.
        internal static string LastSpotMerge { get; private set; }

        /// <summary>
        /// Runs synchronously and builds one report line. The first sentence depends on whether any
        /// file was moved; the sentences about differing and skipped sets are added only when their
        /// counts are above zero.
        /// </summary>
        internal static void MergeSpots()
        {
            SpriteLoader.SpotMerge summary = SpriteLoader.MergeEqualSpotFiles();
            System.Text.StringBuilder line = new System.Text.StringBuilder(summary.Moved > 0
                ? string.Format(Loc.T("{0} set(s) now have one file: {1} equal file(s) moved to {2}/."), summary.Sets, summary.Moved, summary.Backup)
                : Loc.T("No set with equal files in the loaded collections."));
            if (summary.Differ > 0)
            {
                line.Append(' ').Append(string.Format(Loc.T("{0} set(s) have files that differ and stay as they are: see COVERED in the Pack Manager."), summary.Differ));
            }
            if (summary.Skipped > 0)
            {
                line.Append(' ').Append(string.Format(Loc.T("{0} set(s) with a pack's file or a tagged file stay as they are."), summary.Skipped));
            }
            LastSpotMerge = line.ToString();
        }

        // Whether Converted/ has anything in it.
        internal static bool ConvertedHasFiles()
        {
            string path = SpriteDumper.ConvertPath;
            // Any stops at the first entry, and a subfolder alone counts as content.
            return System.IO.Directory.Exists(path) && System.IO.Directory.EnumerateFileSystemEntries(path).Any();
        }

        // How many PNGs Converted/ holds and when it was last written.
        internal static string ConvertedContext()
        {
            string path = SpriteDumper.ConvertPath;
            // PNGs are counted in all subfolders. A missing folder gives 0 and a dash for the
            // time.
            int pngs = System.IO.Directory.Exists(path) ? System.IO.Directory.GetFiles(path, "*.png", System.IO.SearchOption.AllDirectories).Length : 0;
            // This is the folder's own write time, not that of the newest file inside it.
            string when = System.IO.Directory.Exists(path) ? System.IO.Directory.GetLastWriteTime(path).ToString("yyyy-MM-dd HH:mm") : "-";
            return string.Format(Loc.T("{0} PNGs in Converted/, written {1}. A run converts only the sheets that are loaded now. To convert room by room, add to the current files in each room."), pngs, when);
        }

        // How a convert treats the files already in Converted/.
        internal enum ConvertMode { Fresh, Add, Backup, Replace }

        // Plans the convert from the loaded sprite collections and T2D sheet textures, then runs it
        // as a coroutine, one step per frame.
        internal static void ConvertSheets(ConvertMode mode)
        {
            // A call made while a run is going is dropped without a message.
            if (ConvertRunning)
            {
                return;
            }
            string cp = SpriteDumper.ConvertPath;
            // The old files are moved or deleted before the run starts.
            string previous = string.Empty;
            // In the code here Fresh and Add behave alike; beyond this check, the mode is only
            // written to the log.
            if (mode == ConvertMode.Backup || mode == ConvertMode.Replace)
            {
                // With no folder there is nothing to clear, and previous stays empty.
                if (System.IO.Directory.Exists(cp))
                {
                    try
                    {
                        if (mode == ConvertMode.Backup)
                        {
                            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                            // The backup sits next to Converted/, with the local time to the
                            // second appended to its name.
                            System.IO.Directory.Move(cp, cp + ".backup-" + stamp);
                            previous = " " + string.Format(Loc.T("The previous files are in Converted.backup-{0}/."), stamp);
                        }
                        else
                        {
                            System.IO.Directory.Delete(cp, true);
                            previous = " " + Loc.T("The previous files were deleted.");
                        }
                    }
                    catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
                    {
                        // Nothing is written when the folder cannot be cleared.
                        Plugin.Logger.LogWarning($"[Convert] Could not clear {cp}: {ex.Message}");
                        // Only IO and access errors are caught. The run stops before any planning,
                        // and the report says why.
                        _lastConvert = string.Format(Loc.T("Converted/ is in use, so nothing was written: {0}"), ex.Message);
                        LastConvertIncomplete = true;
                        return;
                    }
                }
            }
            // One step per (sprite collection, sheet) pair.
            List<(tk2dSpriteCollectionData, int sheet, string label)> steps = new List<(tk2dSpriteCollectionData, int, string)>();
            // Names of every non-null loaded collection, even one with no sheet materials. This
            // lets ConvertEnd tell a sheet of a loaded collection from one whose collection is
            // absent.
            HashSet<string> collections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // FindObjectsOfTypeAll also returns loaded objects that are not in the scene.
            foreach (tk2dSpriteCollectionData col in Resources.FindObjectsOfTypeAll<tk2dSpriteCollectionData>())
            {
                if (col == null)
                {
                    continue;
                }
                collections.Add(col.name);      // every loaded collection, for the report
                foreach (var (sheet, matName) in SpriteDumper.SheetMaterials(col))
                {
                    // The label joins collection and material name with a slash. Progress and the
                    // slowest-step log both show it.
                    steps.Add((col, sheet, col.name + "/" + matName));
                }
            }
            // The T2D sheet textures in use; their names go into textures.
            HashSet<string> textures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<Texture2D> sheetTextures = T2DLoader.ActiveSheetTextures(textures);
            // Fixed now: objects destroyed later still count as steps.
            ConvertTotal = steps.Count + sheetTextures.Count;
            ConvertProcessed = 0;
            ConvertCurrent = null;
            ConvertStartedAt = Time.realtimeSinceStartup;
            ConvertRunning = true;
            _slowestStepMs = 0;
            _slowestStep = null;
            // LastConvert stays null and the incomplete flag false until ConvertEnd writes the new
            // outcome.
            _lastConvert = null;
            LastConvertIncomplete = false;
            Plugin.Instance.StartCoroutine(ConvertRun(mode, previous, steps, sheetTextures, collections, textures));
        }

        private static IEnumerator ConvertRun(ConvertMode mode, string previous,
            List<(tk2dSpriteCollectionData, int sheet, string label)> steps,
            List<Texture2D> sheetTextures, HashSet<string> collections, HashSet<string> textures)
        {
            try
            {
                // Read once, so a config change during the run does not split it.
                bool onlyChanged = Plugin.Config.ConvertOnlyChanged;
                int sheets = 0, written = 0, identical = 0, removed = 0, shared = 0;
                // Passed to every collection convert call and read by ConvertEnd, which treats any
                // sheet file missing from it as unconverted.
                HashSet<string> reached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                HashSet<string> reachedT2D = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Unity runs a new coroutine up to its first yield inside StartCoroutine. This
                // yield moves all the work to later frames.
                yield return null;
                foreach ((tk2dSpriteCollectionData col, int sheet, string label) in steps)
                {
                    ConvertCurrent = label;
                    yield return null;   // let the progress show once per step
                    // A collection destroyed since planning compares equal to null in Unity. It is
                    // skipped, but still counted as processed.
                    if (col != null)
                    {
                        Stopwatch sw = Stopwatch.StartNew();
                        (int sheetCount, int writtenCount, int identicalCount, int removedCount, int sharedCount) =
                            SpriteDumper.ConvertCollectionSheets(col, onlyChanged, reached, sheet);
                        sheets += sheetCount;
                        written += writtenCount;
                        identical += identicalCount;
                        removed += removedCount;
                        shared += sharedCount;
                        NoteStep(label, sw.Elapsed.TotalMilliseconds);
                    }
                    ConvertProcessed++;
                }
                foreach (Texture2D tex in sheetTextures)
                {
                    if (tex != null)
                    {
                        ConvertCurrent = "T2D/" + T2DUtil.CleanTextureName(tex.name);
                        yield return null;
                    }
                    // Checked again because the texture may have been destroyed during the yielded
                    // frame.
                    if (tex != null)
                    {
                        Stopwatch sw = Stopwatch.StartNew();
                        (int writtenCount, int identicalCount, int removedCount) =
                            T2DLoader.ConvertActiveSheet(tex, onlyChanged, reachedT2D);
                        NoteStep(ConvertCurrent, sw.Elapsed.TotalMilliseconds);
                        // A texture with no written or identical file does not count as a sheet,
                        // and its removed count is dropped too.
                        if (writtenCount + identicalCount > 0)
                        {
                            sheets++;
                            written += writtenCount;
                            identical += identicalCount;
                            removed += removedCount;
                        }
                    }
                    ConvertProcessed++;
                }
                ConvertEnd(mode, previous, onlyChanged, sheets, written, identical, removed, shared, reached, reachedT2D,
                    collections, textures);
            }
            finally
            {
                // Cleared even when a step throws, so a failed run does not block the next one;
                // LastConvert then stays null.
                ConvertRunning = false;
            }
        }

        // The step that took longest, named in the log so a slow load is findable from it.
        private static double _slowestStepMs;
        private static string _slowestStep;

        private static void NoteStep(string name, double ms)
        {
            // Strictly greater, so on a tie the earlier step keeps the slot.
            if (ms > _slowestStepMs)
            {
                _slowestStepMs = ms;
                _slowestStep = name;
            }
        }

        private static void ConvertEnd(ConvertMode mode, string previous, bool onlyChanged, int sheets, int written,
            int identical, int removed, int shared, HashSet<string> reached, HashSet<string> reachedT2D,
            HashSet<string> collections, HashSet<string> textures)
        {
            List<string> uncovered = new List<string>();      // no loaded collection nor texture takes it
            List<string> notLoaded = new List<string>();      // it is not loaded anywhere right now
            // Each sheet file that no step reached is logged, as not loaded or as taken by nothing.
            foreach ((string name, string file, string) sheet in SpriteLoader.SheetFiles())
            {
                if (reached.Contains(sheet.file))
                {
                    continue;
                }
                // The owner is the text before the first slash: for "Foo/sheet0.png" it is Foo. A
                // name with no slash, or one that starts with a slash, never counts as owned.
                int slash = sheet.name.IndexOf('/');
                bool owned = slash > 0 && collections.Contains(sheet.name.Substring(0, slash));
                // ChangeExtension with null strips the extension, so the report shows Foo/sheet0.
                NoteUnconverted(owned ? uncovered : notLoaded, System.IO.Path.ChangeExtension(sheet.name, null), sheet.file, owned);
            }
            foreach ((string name, string file, bool loaded) in T2DLoader.UnconvertedSheets(reachedT2D, textures))
            {
                NoteUnconverted(loaded ? uncovered : notLoaded, "T2D/" + name, file, loaded);
            }
            LastConvertIncomplete = uncovered.Count + notLoaded.Count > 0;
            // previous already starts with a space, so it is appended directly.
            System.Text.StringBuilder line = new System.Text.StringBuilder(string.Format(Loc.T("{0} sheet(s) → {1} sprite(s) written, {2} identical skipped"), sheets, written, identical)).Append(previous);
            if (removed > 0)
            {
                line.Append(' ').Append(string.Format(Loc.T("{0} earlier file(s) that now match vanilla were removed."), removed));
            }
            if (shared > 0)
            {
                line.Append(' ').Append(string.Format(Loc.T("{0} sprite(s) share their spot on the atlas with an earlier sprite: each set got one file, which draws for every sprite of the set."), shared));
            }
            if (notLoaded.Count > 0)
            {
                line.Append('\n').Append(string.Format(Loc.T("{0} sheet(s) did not convert because they are not loaded here: {1}. Go to a room that uses them, convert again, and choose \"Add to the current files\"."), notLoaded.Count, Sample(notLoaded)));
            }
            if (uncovered.Count > 0)
            {
                line.Append('\n').Append(string.Format(Loc.T("{0} sheet(s) did not convert because no loaded sprite collection or texture takes them: {1}. Check their names and sizes."), uncovered.Count, Sample(uncovered)));
            }
            if (LastConvertIncomplete)
            {
                line.Append(' ').Append(Loc.T("The log names each one."));
            }
            _lastConvert = line.ToString();
            Plugin.Logger.LogInfo($"[Convert] {sheets} sheet(s) → {written} sprite(s), {identical} identical skipped, " +
                $"{removed} earlier file(s) removed, {shared} on a shared spot, {notLoaded.Count} sheet(s) not loaded, " +
                $"{uncovered.Count} fit nothing (onlyChanged={onlyChanged}, mode={mode}) → {SpriteDumper.ConvertPath}");
            Plugin.Logger.LogInfo($"[Convert] {ConvertTotal} step(s) in {Time.realtimeSinceStartup - ConvertStartedAt:0.0} s; " +
                $"the longest: {_slowestStepMs:0} ms ({_slowestStep ?? "-"})");
            // The folder is opened only when at least one sprite was written.
            if (written > 0)
            {
                IOUtil.OpenPath(SpriteDumper.ConvertPath);
            }
        }

        private static void NoteUnconverted(List<string> list, string name, string file, bool loaded)
        {
            list.Add(name);
            string why = loaded ? "loaded but nothing takes the file" : "not loaded";
            Plugin.Logger.LogInfo($"[Convert] Not converted, {why}: {name} ({file ?? "?"})");
        }

        private static string Sample(List<string> names)
        {
            // Sorts the caller's list in place and shows at most three names: five names give "a,
            // b, c, …".
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return string.Join(", ", names.Take(3)) + (names.Count > 3 ? ", …" : "");
        }

    }
}
