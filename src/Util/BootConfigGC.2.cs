using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Scripting;

namespace Stitchwork.Util
{
  // the GC amortization Stitchwork's loading budget assumes is an engine launch flag,
  // read once from boot.config on the native side; this edits the file for the next launch
  public static class BootConfigGC
  {
    /// <summary>
    /// Matched as a prefix at the start of a line, after leading whitespace, so any value of the
    /// key counts.
    /// </summary>
    private const string Key = "gc-max-time-slice";
    private const string Line = "gc-max-time-slice=3";

    // boot.config lookup under the data path: directly, inside Resources/Data,
    // or inside a Data folder
    private static readonly string[] _bootConfigCandidates =
    {
      "boot.config",
      Path.Combine("Resources", "Data", "boot.config"),
      Path.Combine("Data", "boot.config"),
    };

    private static string BootConfigPath
    {
      get
      {
        // Candidates are tried in order, and the first that exists wins.
        foreach (var rel in _bootConfigCandidates)
          if (File.Exists(Path.Combine(Application.dataPath, rel)))
            return Path.Combine(Application.dataPath, rel);
        // nothing found: report against the primary candidate
        return Path.Combine(Application.dataPath, _bootConfigCandidates[0]);
      }
    }
    private static string BootConfigCandidatesJoined =>
      string.Join(", ", System.Array.ConvertAll(_bootConfigCandidates, rel => Path.Combine(Application.dataPath, rel)));

    public static Result LastResult { get; private set; } = Result.NoAction;

    // reconciles boot.config with the setting and records the outcome
    public static Result Sync(bool autoEnable)
    {
      // The outcome is kept in LastResult for later reads, whatever path SyncInternal took.
      LastResult = SyncInternal(autoEnable);
      return LastResult;
    }

    private static Result SyncInternal(bool autoEnable)
    {
      var path = BootConfigPath;
      // This is the state the player booted with, which the edits below cannot change until the
      // next launch.
      bool playerIncremental = GarbageCollector.isIncremental;

      try
      {
        if (!File.Exists(path))
        {
          // A missing file is only worth a warning when auto-enable would have had to write to it.
          if (autoEnable && !playerIncremental)
            Plugin.Logger.LogWarning($"[BootConfigGC] boot.config not found — cannot auto-enable incremental GC. Probed: {BootConfigCandidatesJoined}.");
          return Result.Unavailable;
        }

        var lines = new List<string>(File.ReadAllLines(path));
        // Every line starting with the key is dropped, whatever its value. Duplicates therefore
        // collapse, and at most one line is written back.
        bool hasKey = lines.RemoveAll(l => l.TrimStart().StartsWith(Key, System.StringComparison.Ordinal)) > 0;

        // a key already present while the player booted non-incremental means
        // the build at hand ignores it
        if (autoEnable)
        {
          // Already incremental: returns before any write, so the removed lines never reach the
          // file.
          if (playerIncremental) return Result.NoAction; // engaged, nothing to do
          if (hasKey)
          {
            Plugin.Logger.LogWarning("[BootConfigGC] gc-max-time-slice is present in boot.config but the player booted WITHOUT incremental GC — this build appears to ignore the key. No restart prompt will be shown; running under the TC-managed GC regime.");
            return Result.KeyIgnoredByPlayer;
          }

          // The backup is made only once, so it keeps the file as it was before the first edit and
          // later edits never overwrite it.
          var backup = path + ".stitchwork-bak";
          if (!File.Exists(backup))
            File.Copy(path, backup);
          // hasKey is false here, so this is the only key line in the file.
          lines.Add(Line);
          File.WriteAllLines(path, lines);
          Plugin.Logger.LogInfo($"[BootConfigGC] Appended '{Line}' to boot.config (backup: {Path.GetFileName(backup)}). Incremental GC engages on the next game launch.");
          return Result.KeyWritten;
        }

        // With auto-enable off, the file is rewritten only when a key line existed. The rewrite
        // drops every key line, even one added by hand, and makes no backup.
        if (!hasKey) return Result.NoAction; // nothing of ours to remove
        File.WriteAllLines(path, lines);
        Plugin.Logger.LogInfo($"[BootConfigGC] AutoEnableIncrementalGC=false — removed {Key} from boot.config. Default GC behaviour returns on the next game launch.");
        return Result.KeyRemoved;
      }
      catch (System.Exception ex)
      {
        // Read, write and copy failures all end here as Unavailable, with the manual step in the
        // log.
        Plugin.Logger.LogWarning($"[BootConfigGC] Could not reconcile boot.config: {ex.Message}. Manual setup: add the line '{Line}' to boot.config next to the game data.");
        return Result.Unavailable;
      }
    }

    public enum Result
    {
      NoAction,          // player already incremental, or no key to remove — nothing to do
      KeyWritten,        // line appended — restart needed
      KeyRemoved,        // line removed, auto-enable off — default GC returns on the next launch
      KeyIgnoredByPlayer,// line present + player booted non-incremental:
          // no point prompting for a restart that cannot change the outcome
      Unavailable,       // boot.config not found or not editable — user action required
    }
  }
}
