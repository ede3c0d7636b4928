/*
 * Prepares the Converted/ folder according to a ConvertMode, then fills it by converting every
 * tk2d sprite collection found in memory and every active T2D sheet. ConvertedContext and
 * ConvertedHasFiles report the folder's state so a caller can choose a mode before calling
 * ConvertSheets. Each run stores a summary in a shared static that LastConvert exposes. If
 * clearing the folder fails, that summary is set to an error message instead.
 */
using System;
using System.IO;
using System.Linq;
using Stitchwork.Handlers;
using Stitchwork.Util;
using UnityEngine;

namespace Stitchwork.GUI.Pillars;

/// <summary>
/// Converts the loaded sprite sheets into Converted/, optionally leaving out
/// sprites identical to vanilla.
/// </summary>
public static class DebugPillar
{
    internal enum ConvertMode
    {
        /// <summary>Write on top of the old files without clearing them.</summary>
        Fresh,
        /// <summary>Move the old files to Converted.backup-yyyyMMdd-HHmmss.</summary>
        Backup,
        /// <summary>Delete the old files first.</summary>
        Replace
    }

    /// <summary>
    /// Null until the first ConvertSheets call; after that it holds either the success summary or
    /// the in-use error message.
    /// </summary>
    private static string _lastConvert;

    /// <summary>Describes what Converted/ currently holds.</summary>
    internal static string ConvertedContext()
    {
        string root = SpriteDumper.ConvertPath;
        // PNGs are counted recursively, and the time shown is the root folder's own last write
        // time; both fall back to 0 and "-" when the folder is missing.
        int pngs = Directory.Exists(root)
            ? Directory.GetFiles(root, "*.png", SearchOption.AllDirectories).Length : 0;
        string when = Directory.Exists(root)
            ? Directory.GetLastWriteTime(root).ToString("yyyy-MM-dd HH:mm") : "-";
        return string.Format(Loc.T("{0} PNGs in Converted/, written {1}. Each run writes a fresh "
                     + "set; on top of the old files, sprites that no longer differ "
                     + "from vanilla would stay behind."), pngs, when);
    }

    /// <summary>
    /// Any entry counts, whether a file or a subfolder, so a folder holding only empty subfolders
    /// still reports true.
    /// </summary>
    internal static bool ConvertedHasFiles() =>
        Directory.Exists(SpriteDumper.ConvertPath)
        && Directory.EnumerateFileSystemEntries(SpriteDumper.ConvertPath).Any();

    internal static string LastConvert => _lastConvert;

    internal static void ConvertSheets(ConvertMode mode)
    {
        string root = SpriteDumper.ConvertPath;
        string note = "";
        // Fresh mode never clears anything, and there is nothing to clear when the folder does not
        // exist yet.
        if (mode != ConvertMode.Fresh && Directory.Exists(root))
        {
            try
            {
                if (mode == ConvertMode.Backup)
                {
                    // The stamp has one-second resolution and becomes part of the backup folder's
                    // name next to Converted/.
                    string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                    Directory.Move(root, root + ".backup-" + stamp);
                    note = " " + string.Format(Loc.T("The previous files are in Converted.backup-{0}/."), stamp);
                }
                else
                {
                    Directory.Delete(root, recursive: true);
                    note = " " + Loc.T("The previous files were deleted.");
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Plugin.Logger.LogWarning($"[Convert] Could not clear {root}: {ex.Message}");
                _lastConvert = string.Format(Loc.T("Converted/ is in use, so nothing was written: {0}"), ex.Message);
                return;
            }
        }

        bool onlyChanged = Plugin.Config.ConvertOnlyChanged;
        int sheets = 0, sprites = 0, identical = 0;

        // tk2d atlases.
        foreach (var col in Resources.FindObjectsOfTypeAll<tk2dSpriteCollectionData>())
        {
            if (col == null) continue;
            // Each converter returns (sheets, sprites written, identical skipped); both sources
            // are summed into the same three totals.
            var (s, w, i) = SpriteDumper.ConvertCollectionSheets(col, onlyChanged);
            sheets += s; sprites += w; identical += i;
        }

        var (ts, tw, ti) = T2DLoader.ConvertAllActiveSheets(onlyChanged);
        sheets += ts; sprites += tw; identical += ti;

        _lastConvert = string.Format(Loc.T("{0} sheet(s) → {1} sprite(s) written, {2} identical skipped"), sheets, sprites, identical) + note;
        Plugin.Logger.LogInfo($"[Convert] {sheets} sheet(s) → {sprites} sprite(s), " +
            $"{identical} identical skipped (onlyChanged={onlyChanged}, mode={mode}) → {SpriteDumper.ConvertPath}");

        // The folder is opened only when at least one sprite was written, so a run that skipped
        // everything opens nothing.
        if (sprites > 0) IOUtil.OpenPath(SpriteDumper.ConvertPath);
    }
}
