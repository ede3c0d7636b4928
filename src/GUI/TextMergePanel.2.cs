using System.IO;
using System.Linq;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Packs;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.UI;
using Plan = Stitchwork.Handlers.TextMerger.Plan;

namespace Stitchwork.GUI;

// The "Translate & fix" tab's state: the chosen pack, the scanned plan awaiting
// a Push, a Pull or a Discard, the status line, and the outcome of the latest
// action.
internal static class TextMergePanel
{
    // The pack the files merge into, remembered by its path in the config.
    private static PackInfo _selected;
    /// <summary>
    /// False makes the next read of Selected resolve the pack again from the configured path.
    /// </summary>
    private static bool _selectedResolved;

    // The chosen pack read back through the pack list, so a pack that is gone
    // cannot keep the action pointed at it - the resolved object alone is a
    // cache, never the source of truth.
    internal static PackInfo Selected
    {
        get
        {
            // A cached pack that has left the pack list is resolved again from the path. This can
            // yield null or another instance at the same path.
            if (_selected != null && !PackManager.AllPacks.Contains(_selected)) _selectedResolved = false;
            if (_selectedResolved) return _selected;
            _selectedResolved = true;
            string path = Plugin.Config?.TextPackPathEntry?.Value;
            // Paths match case-insensitively. A missing or empty configured path selects nothing.
            _selected = string.IsNullOrEmpty(path) ? null
                : PackManager.AllPacks.FirstOrDefault(p =>
                    string.Equals(p.Path, path, System.StringComparison.OrdinalIgnoreCase));
            return _selected;
        }
        set
        {
            _selected = value;
            _selectedResolved = true;
            // Choosing a pack clears any status left from the previous one.
            _status = "";
            // The config keeps only the path. Clearing the selection stores an empty path.
            if (Plugin.Config?.TextPackPathEntry != null)
                Plugin.Config.TextPackPathEntry.Value = value?.Path ?? "";
        }
    }

    // The plan awaiting a push or a pull.
    private static Plan _plan;

    // The latest action's outcome: whether it was a push, the pack it touched,
    // the backup made, and a summary line.
    internal sealed class ApplyResult { public bool Pushed; public string Text, PackPath, Backup; }
    internal static ApplyResult LastResult;

    public static bool ReviewActive => _plan != null;

    // Read-only access to the staged plan.
    internal static Plan Plan => _plan;

    // Drop a staged plan without applying it.
    internal static void Discard()
    {
        _plan = null;
        _status = Loc.T("Review discarded.");
    }

    internal static string Status => _status;
    private static string _status = "";

    // Push: the plan is applied to the chosen pack.
    internal static void Push()
    {
        // Held in a local because _plan is cleared below while the result still needs the pack's
        // path and name.
        var plan = _plan;
        var (files, keys, moved, backup) = TextMerger.ApplyToPack(plan);
        // Cleared only after the apply returns, so if ApplyToPack throws, the plan stays staged.
        _plan = null;
        _status = string.Format(Loc.T(
            "Pushed {0} key(s) into {1} pack file(s); {2} moved out of the working folder; backup: {3}"),
            keys, files, moved, backup ?? "—");
        LastResult = new ApplyResult { Pushed = true, PackPath = plan.PackPath, Backup = backup,
            Text = string.Format(Loc.T("Pushed {0} keys into {1} ({2} files); {3} left the working folder."),
                keys, plan.PackName, files, moved) };
    }

    // Pull: the plan is applied to the working folder.
    internal static void Pull()
    {
        var plan = _plan;
        var (files, keys, backup) = TextMerger.Apply(plan);
        // Same order as Push: if Apply throws, the plan stays staged.
        _plan = null;
        _status = string.Format(Loc.T(
            "Pulled {0} key(s) into {1} working-folder file(s); backup: {2}"),
            keys, files, backup ?? "—");
        LastResult = new ApplyResult { Pushed = false, PackPath = plan.PackPath, Backup = backup,
            Text = string.Format(Loc.T("Pulled {0} keys from {1} into the working folder ({2} files)."),
                keys, plan.PackName, files) };
    }

    // Scan the given pack and stage the plan, or say why there is nothing to
    // review.
    internal static void StartScan(PackInfo pack)
    {
        _plan = TextMerger.Scan(pack);
        // A null plan means the pack's folder was not found.
        if (_plan == null) _status = Loc.T("Pack folder not found.");
        else if (_plan.IsEmpty)
        {
            // An empty plan is never staged, so ReviewActive stays false.
            _plan = null;
            _status = Loc.T("Nothing to compare: no text in the working folder or in this pack.");
        }
        else
        {
            _status = "";
            // The previous outcome is dropped only when a new review is staged. It survives a
            // Discard and a scan that finds nothing.
            LastResult = null;
        }
    }

    // Open a merge for a pack by its path, read back through the pack list so a
    // stale path is ignored. Nothing happens while a plan is already staged.
    public static void OpenMergeFor(string packPath)
    {
        // A staged review is never replaced from here; it must be pushed, pulled or discarded
        // first.
        if (_plan != null) return;
        var match = PackManager.AllPacks.FirstOrDefault(p =>
            string.Equals(p.Path, packPath, System.StringComparison.OrdinalIgnoreCase));
        if (match == null) return;
        Selected = match;
        StartScan(match);
    }
}
