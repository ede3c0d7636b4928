/*
 * Keeps the game's boot.config in line with the AutoEnableIncrementalGC setting. Sync finds the
 * file and strips every line starting with the time-slice key. When enabling, it appends the key
 * line only if the running player is not yet incremental and no key was there; when disabling, it
 * writes the stripped lines back only if a key was there. The outcome is returned as a Result and
 * kept in LastResult. File errors are caught, logged with manual instructions and reported as
 * Unavailable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Scripting;

namespace Stitchwork.Util;

// Incremental GC through boot.config: the key only takes effect on the next game launch, and a backup of the file
// is made before the first write. Flipping AutoEnableIncrementalGC off removes the line again.
internal static class BootConfigGC
{
    public enum Result
    {
        NoAction,
        KeyWritten,
        KeyRemoved,
        KeyIgnoredByPlayer,
        Unavailable
    }

    private const string Key = "gc-max-time-slice";
    private const string Line = "gc-max-time-slice=3";
    private static readonly string[] _bootConfigCandidates = { "boot.config", Path.Combine("Resources", "Data", "boot.config"), Path.Combine("Data", "boot.config") };

    private static string BootConfigPath
    {
        get
        {
            // Candidates are tried in order under Application.dataPath and the first existing file
            // wins; if none exists, the first candidate's path comes back, which SyncInternal then
            // reports as Unavailable.
            foreach (var rel in _bootConfigCandidates)
            {
                var full = Path.Combine(Application.dataPath, rel);
                if (File.Exists(full)) return full;
            }

            // Fallback to the first candidate if none exist
            return Path.Combine(Application.dataPath, _bootConfigCandidates[0]);
        }
    }

    private static string BootConfigCandidatesJoined => string.Join(", ",
        Array.ConvertAll(_bootConfigCandidates, rel => Path.Combine(Application.dataPath, rel)));

    public static Result LastResult { get; private set; } = Result.NoAction;

    public static Result Sync(bool autoEnable)
    {
        LastResult = SyncInternal(autoEnable);
        return LastResult;
    }

    private static Result SyncInternal(bool autoEnable)
    {
        var path = BootConfigPath;
        var runtimeGc = GarbageCollector.isIncremental;

        try
        {
            if (!File.Exists(path))
            {
                // The missing file only earns a warning when it would have mattered: enabling was
                // asked and the player is not already incremental.
                if (autoEnable && !runtimeGc)
                    Plugin.Logger.LogWarning(
                        $"[BootConfigGC] boot.config not found — cannot auto-enable incremental GC. Probed: {BootConfigCandidatesJoined}.");
                return Result.Unavailable;
            }

            var lines = new List<string>(File.ReadAllLines(path));
            // Removing first lets the disable branch write the list straight back; the enable
            // branch only writes when no key was found, so there the removal never reaches the
            // file.
            var hadKey = lines.RemoveAll(l => l.TrimStart().StartsWith(Key, StringComparison.Ordinal)) > 0;

            if (autoEnable)
            {
                // An incremental runtime needs no change, so the file is left as it is even if the
                // key line is absent.
                if (runtimeGc) return Result.NoAction;

                if (hadKey)
                {
                    Plugin.Logger.LogWarning(
                        "[BootConfigGC] gc-max-time-slice is present in boot.config but the player booted WITHOUT" +
                        " incremental GC — this build appears to ignore the key. No restart prompt will be" +
                        " shown; running under the TC-managed GC regime.");
                    return Result.KeyIgnoredByPlayer;
                }

                var backup = path + ".stitchwork-bak";
                // A backup is only made when none exists, so it keeps the file as it was before
                // the first write rather than a later version.
                if (!File.Exists(backup)) File.Copy(path, backup);
                lines.Add(Line);
                File.WriteAllLines(path, lines);
                Plugin.Logger.LogInfo($"[BootConfigGC] Appended '{Line}' to boot.config (backup: {Path.GetFileName(backup)}). Incremental GC engages on the next game launch.");
                return Result.KeyWritten;
            }
            else
            {
                if (!hadKey) return Result.NoAction;
                File.WriteAllLines(path, lines);
                Plugin.Logger.LogInfo(
                    "[BootConfigGC] AutoEnableIncrementalGC=false — removed gc-max-time-slice from boot.config." +
                    " Default GC behaviour returns on the next game launch.");
                return Result.KeyRemoved;
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning(
                $"[BootConfigGC] Could not reconcile boot.config: {e.Message}." +
                $" Manual setup: add the line '{Line}' to boot.config next to the game data.");
            return Result.Unavailable;
        }
    }
}
