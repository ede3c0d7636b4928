/*
 * Holds the state of one translation merge: the selected pack, an open plan, a status line and the
 * result of the last apply. StartScan, called directly or through OpenMergeFor, asks TextMerger
 * for a plan against a pack. While that plan is held, ReviewActive is true. The plan ends through
 * Discard, Push or Pull, and each of these clears it and sets the status. Push and Pull hand the
 * plan to TextMerger and record the counts and the backup path in both Status and LastResult. The
 * selected pack is cached, and is looked up again from the config path once it drops out of
 * PackManager.AllPacks.
 */
using System;
using System.Linq;
using Stitchwork.Handlers;
using Stitchwork.Packs;
using Stitchwork.Util;

namespace Stitchwork.GUI
{
    /// <summary>
    /// The translation merge between the working folder and one chosen pack. A scan builds a plan
    /// against the selected pack; the plan is then pushed into the pack, pulled into the working
    /// folder, or discarded. The plan and its apply live in Stitchwork.Handlers.TextMerger.
    /// </summary>
    internal static class TextMergePanel
    {
        public static bool ReviewActive => _plan != null;

        // The pack the merge works against. It starts as the config's recorded target and is resolved
        // again when the chosen pack is no longer listed. Setting it also writes the config.
        static PackInfo _selected;
        /// <summary>
        /// True once _selected holds a choice or the result of a lookup, so the config path is not
        /// searched on every read.
        /// </summary>
        static bool _selectedResolved;

        // The result of the last push or pull: what was moved and where, and the backup it made.
        // Null before the first apply and after a new scan.
        internal sealed class ApplyResult
        {
            public bool Pushed;
            public string Text;
            public string PackPath;
            public string Backup;
        }
        internal static ApplyResult LastResult;

        internal static PackInfo Selected
        {
            get
            {
                // A pack that has left AllPacks invalidates the cache, and the lookup below runs
                // again.
                if (_selected != null
                    && !PackManager.AllPacks.Contains(_selected))
                {
                    _selectedResolved = false;
                }
                if (_selectedResolved) return _selected;
                _selectedResolved = true;

                var target = Plugin.Config?.TextPackPathEntry?.Value;
                // Paths are matched case-insensitively. An empty or missing config value, or no
                // matching pack, gives null, and that null stays cached until the selection is set
                // or invalidated.
                _selected = string.IsNullOrEmpty(target)
                    ? null
                    : PackManager.AllPacks.FirstOrDefault(p => string.Equals(
                        p.Path, target, StringComparison.OrdinalIgnoreCase));
                return _selected;
            }
            set
            {
                _selected = value;
                _selectedResolved = true;
                // Changing the target clears any status left over from the previous pack.
                _status = "";
                if (Plugin.Config?.TextPackPathEntry != null)
                    Plugin.Config.TextPackPathEntry.Value = value?.Path ?? "";
            }
        }

        internal static Handlers.TextMerger.Plan Plan => _plan;
        static Handlers.TextMerger.Plan _plan;
        static string _status = "";

        internal static string Status => _status;

        internal static void Discard()
        {
            _plan = null;
            _status = Loc.T("Review discarded.");
        }

        internal static void Push()
        {
            // The plan is kept in a local before _plan is cleared, because its PackPath and
            // PackName are still needed for LastResult. Push expects an open plan from StartScan.
            var plan = _plan;
            var (files, keys, moved, backup) = Handlers.TextMerger.ApplyToPack(plan);
            _plan = null;
            // A null backup is shown as a dash.
            _status = string.Format(Loc.T("Pushed {0} key(s) into {1} pack file(s); {2} moved out of the working folder; backup: {3}"), keys, files, moved, backup ?? "—");
            LastResult = new ApplyResult
            {
                Pushed = true,
                PackPath = plan.PackPath,
                Backup = backup,
                Text = string.Format(Loc.T("Pushed {0} keys into {1} ({2} files); {3} left the working folder."),
                    keys, plan.PackName, files, moved),
            };
        }

        internal static void Pull()
        {
            var plan = _plan;
            // Apply returns no moved count, so the pull messages report only the keys, the files
            // and the backup.
            var (files, keys, backup) = Handlers.TextMerger.Apply(plan);
            _plan = null;
            _status = string.Format(Loc.T("Pulled {0} key(s) into {1} working-folder file(s); backup: {2}"),
                keys, files, backup ?? "—");
            LastResult = new ApplyResult
            {
                Pushed = false,
                PackPath = plan.PackPath,
                Backup = backup,
                Text = string.Format(Loc.T("Pulled {0} keys from {1} into the working folder ({2} files)."),
                    keys, plan.PackName, files),
            };
        }

        /// <summary>Open a merge aimed at this pack: it becomes the selection and the scan is computed
        /// against it. Leaves an open merge alone, and does nothing when the pack is no longer
        /// listed.</summary>
        public static void OpenMergeFor(string packPath)
        {
            if (_plan != null) return;
            var pack = PackManager.AllPacks.FirstOrDefault(p => string.Equals(
                p.Path, packPath, StringComparison.OrdinalIgnoreCase));
            if (pack == null) return;
            // The setter writes the config and clears the status before the scan sets its own.
            Selected = pack;
            StartScan(pack);
        }

        internal static void StartScan(PackInfo pack)
        {
            // Any plan already held is replaced here. Only OpenMergeFor checks for an open plan
            // before scanning.
            _plan = Handlers.TextMerger.Scan(pack);
            if (_plan == null) {
                _status = Loc.T("Pack folder not found.");
                return;
            }
            if (_plan.IsEmpty) {
                // An empty plan is dropped, so ReviewActive stays false and there is nothing to
                // push or pull.
                _plan = null;
                _status = Loc.T("Nothing to compare: no text in the working folder or in this pack.");
                return;
            }
            _status = "";
            // A successful scan clears the previous apply result, so it does not show beside the
            // new review.
            LastResult = null;
        }
    }
}
