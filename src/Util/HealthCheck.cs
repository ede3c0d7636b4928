using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Stitchwork.GUI;
using Stitchwork.Packs;
using UnityEngine;

namespace Stitchwork.Util
{
    // Startup self-check — say "everything's OK" OR "here's what's off" instead of leaving the
    // player to find out mid-edit. Pure read; used for the boot summary log.
    public static class HealthCheck
    {
        /// <summary>
        /// One immutable check result: label, status, and human-readable detail.
        /// </summary>
        public readonly struct Item
        {
            public Item(string name, Status status, string detail) { Name = name; Status = status; Detail = detail; }

            public readonly string Name;
            public readonly Status Status;
            public readonly string Detail;
        }

        /// <summary>
        /// Info is neither a pass nor a warning; the summary counts it separately.
        /// </summary>
        public enum Status { Ok, Warn, Info }

        // Game version the mod was built against, read from the "GameLibsPin" assembly metadata;
        // only the part after "silksong" is kept as the comparable half.
        // Absent => mod was built without the pin metadata.
        public static string CompiledAgainstGameVersion { get; } = ReadPinSuffix();

        // One-shot latch for the boot log summary.
        static bool _bootLogged;

        /// <summary>
        /// The first non-empty GameLibsPin value wins. The marker match is case-insensitive, the
        /// whole value is kept if the marker is absent, and null is returned if no such attribute
        /// exists.
        /// </summary>
        static string ReadPinSuffix()
        {
            foreach (var a in typeof(HealthCheck).Assembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>())
            {
                if (a.Key != "GameLibsPin" || string.IsNullOrEmpty(a.Value)) continue;
                int s = a.Value.IndexOf("silksong", System.StringComparison.OrdinalIgnoreCase);
                return s >= 0 ? a.Value.Substring(s + "silksong".Length) : a.Value;
            }
            return null;
        }

        public static List<Item> Run()
        {
            var items = new List<Item>();

            // 1. GameLibs pin vs running game
            string expected = CompiledAgainstGameVersion, actual = Application.version;
            // With nothing to compare, the result is Info rather than Warn.
            if (string.IsNullOrEmpty(expected))
            {
                items.Add(new Item("GameLibs pin", Status.Info,
                    "pin metadata absent from this build"));
            }
            else if (string.IsNullOrEmpty(actual))
            {
                items.Add(new Item("GameLibs pin", Status.Info,
                    "built vs " + expected + "; game version unreadable"));
            }
            else
            {
                actual = actual.Trim();
                // Both sides are trimmed, and a case-insensitive exact match is an immediate Ok.
                if (string.Equals(actual, expected.Trim(), System.StringComparison.OrdinalIgnoreCase))
                    items.Add(new Item("GameLibs pin", Status.Ok, "built vs " + expected.Trim() + " = game " + actual));
                else
                {
                    // Numeric comparison when both versions parse as dotted numbers.
                    var a = SplitNumeric(actual);
                    var e = SplitNumeric(expected.Trim());
                    // Any non-integer segment on either side falls back to Info.
                    if (a == null || e == null)
                        items.Add(new Item("GameLibs pin", Status.Info,
                            "built vs " + expected.Trim() + "; game reports '" + actual + "' — formats differ, compare manually"));
                    else
                    {
                        // Compare the common-prefix segments numerically; differing segment counts
                        // alone are not a mismatch.
                        int n = System.Math.Min(a.Length, e.Length), diff = -1;
                        // For example, 1.2 against 1.2.3 compares two segments, finds no
                        // difference, and is Ok.
                        for (int i = 0; i < n; i++) if (a[i] != e[i]) { diff = i; break; }
                        items.Add(diff < 0
                            ? new Item("GameLibs pin", Status.Ok, $"built vs {expected.Trim()}, game {actual} (matches to {n} segment(s))")
                            : new Item("GameLibs pin", Status.Warn,
                                "built vs " + expected.Trim() + ", game is " + actual + " — API drift possible; a newer Stitchwork build may exist"));
                    }
                }
            }

            // 2. Harmony patch census — a low count means boot stopped before all patches applied.
            var h = Plugin.HarmonyInstance;
            if (h == null)
                items.Add(new Item("Harmony patches", Status.Warn, "no Harmony instance recorded — Awake did not complete"));
            else
            {
                int count = 0;
                // Counts only the methods patched through this Harmony instance.
                foreach (var _ in h.GetPatchedMethods()) count++;
                // Fewer than 10 patched methods is treated as an aborted boot.
                items.Add(count >= 10
                    ? new Item("Harmony patches", Status.Ok, $"{count} methods patched")
                    : new Item("Harmony patches", Status.Warn,
                        $"only {count} methods patched — boot likely aborted early (check the log for exceptions)"));
            }

            // 3. GCManager bridge, scene reload, input blocking, rotate draw + Lang
            items.Add(GCUtil.BridgeAvailable
                ? new Item("TC GCManager bridge", Status.Ok, "resolved")
                : new Item("TC GCManager bridge", Status.Warn,
                    "unresolved — heap-threshold bump inactive; heavy packs may trigger TC collect stutter"));
            items.Add(GameBridge.CanReloadScene
                ? new Item("GameBridge (scene reload)", Status.Ok, "resolved")
                : new Item("GameBridge (scene reload)", Status.Warn,
                    "unresolved — pack Apply falls back to in-place reload (no scene refresh)"));
            items.Add(GUIHelper.InputBlockingAvailable
                ? new Item("InputSystem blocking", Status.Ok, "resolved")
                : new Item("InputSystem blocking", Status.Warn,
                    "unresolved — typing in Stitchwork text fields may leak game hotkeys"));
            // Only a missing blit shader is Warn; both other branches are Ok.
            if (!TexUtil.RotateDrawAvailable)
            {
                items.Add(new Item("Rotate draw", Status.Warn,
                    "no opaque blit shader resolvable (Hidden/BlitCopy AND Sprites/Default missing) — rotated composites inactive. This should not be possible; please report."));
            }
            else if (TexUtil.RotateShaderUnsupported)
            {
                // NOT a Warn — the GL path is active; the bundle shader is only missing as a comparator.
                items.Add(new Item("Rotate draw", Status.Ok,
                    $"GL path active. (Legacy bundle shader unsupported on {SystemInfo.graphicsDeviceType} — " +
                    "no longer needed; Probe C runs without its comparator here.)"));
            }
            else
            {
                // Healthy path: the GL path draws; the bundled shader only serves as a comparator.
                // Best-effort detail; does NOT affect the Ok/Warn status.
                items.Add(new Item("Rotate draw", Status.Ok,
                    TexUtil.RotateShaderAvailable
                        ? "GL path active; legacy shader loaded as the self-test comparator."
                        : "GL path active; legacy bundle shader absent (comparator-only role)."));
            }
            // If the folder is unreadable the count stays 0, which reports Info rather than
            // failing the run.
            int langCount = 0;
            try
            { if (Directory.Exists(Loc.LangDir)) langCount = Directory.GetFiles(Loc.LangDir, "*.yml").Length; }
            catch { }
            items.Add(langCount > 0
                ? new Item("Lang tables", Status.Ok, $"{langCount} file(s)")
                : new Item("Lang tables", Status.Info, "Lang/ missing or empty — UI localization unavailable (English only)"));

            // 4. Leftover Patchwork working folder beside the install folder. Stitchwork does NOT
            //    read that location. A folder that also holds Patchwork.dll is another mod — no flag.
            try
            {
                // Normalize the trailing separator off InstallPath first — sibling-by-string math off a trailing slash is unsafe.
                string basePath = Plugin.InstallPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Without the trim, GetDirectoryName would return the install folder itself, and
                // "Patchwork" would be a child rather than a sibling. At a drive root the parent
                // is null, so there is nothing to check.
                string parent = Path.GetDirectoryName(basePath);
                string legacy = string.IsNullOrEmpty(parent) ? null : Path.Combine(parent, "Patchwork");
                if (legacy != null && string.Equals(Path.GetFullPath(legacy), Path.GetFullPath(basePath), System.StringComparison.OrdinalIgnoreCase))
                    legacy = null; // defensive — in-place install means no distinct legacy folder
                // A folder holding Patchwork.dll belongs to an installed mod and is not flagged.
                if (legacy != null && Directory.Exists(legacy) && !File.Exists(Path.Combine(legacy, "Patchwork.dll")))
                {
                    int contentDirs = 0;
                    foreach (var root in PackLayout.ContentRoots)
                        if (Directory.Exists(Path.Combine(legacy, root))) contentDirs++;
                    // An existing folder with no content roots raises no item.
                    if (contentDirs > 0)
                        items.Add(new Item("Patchwork leftovers", Status.Warn,
                            $"{contentDirs} content folder(s) in plugins/Patchwork/ (upstream's old working " +
                            "folder) — Stitchwork does NOT read that location. Move them into the Stitchwork working folder (" + Plugin.BasePath + ")."));
                }
            }
            catch (System.Exception leftoverEx)
            {
                // Optional probe — log at Debug, do NOT fail the check.
                Plugin.Logger.LogDebug($"[Health] Patchwork-leftovers probe failed: {leftoverEx.GetType().Name}: {leftoverEx.Message}");
            }

            {
            // BasePath equal to InstallPath means the game-root working folder was not used. This
            // comparison is outside the try, so path errors here propagate to the caller.
            bool fellBack = string.Equals(Path.GetFullPath(Plugin.BasePath), Path.GetFullPath(Plugin.InstallPath), System.StringComparison.OrdinalIgnoreCase);
            items.Add(new Item("Working folder", fellBack ? Status.Warn : Status.Ok,
                Plugin.BasePath + (fellBack ? " — install-folder FALLBACK (game-root folder not usable); mod-manager updates can delete content here"
                                   : !string.IsNullOrWhiteSpace(Plugin.Config?.WorkingRootPath) ? " (config redirect)" : " (game root)")));
            }

            // 5. Long-path depth. Only on platforms that cap paths at 260 chars: warn when the
            // working folder plus an assumed ~110-char deepest content subpath would exceed it.
            if (Path.DirectorySeparatorChar == '\\')
            {
                // For example, a 151-character base plus 110 gives 261, which warns; a
                // 150-character base gives exactly 260, which is Ok.
                int baseLen = Plugin.BasePath.Length;
                const int deepestKnownWorkingPathTail = 110;
                if (baseLen + deepestKnownWorkingPathTail > 260)
                    items.Add(new Item("Working folder depth", Status.Warn,
                        $"working folder is {baseLen} chars deep — the longest asset paths will exceed " +
                        "Windows' 260-char limit. Stitchwork shims its own file access (long-path prefix), but image editors and Explorer may still fail on workspace files. Remedy: a shallower WorkingRootPath (the <GameRoot>/Stitchwork default is short), or enable Windows long paths (LongPathsEnabled)."));
                else
                    items.Add(new Item("Working folder depth", Status.Ok,
                        $"{baseLen} chars — headroom OK"));
            }
            else
            {
                items.Add(new Item("Working folder depth", Status.Ok,
                    $"{Plugin.BasePath.Length} chars — no MAX_PATH limit on this platform"));
            }

            return items;
        }

        /// <summary>
        /// Returns null when any segment fails to parse, including an empty one as in "1..2". For
        /// example, "1.10" gives [1,10].
        /// </summary>
        static int[] SplitNumeric(string v)
        {
            string[] parts = v.Split('.');
            var nums = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!int.TryParse(parts[i], out nums[i])) return null;
            }
            return nums;
        }

        // Boot-log summary, logged once; warnings are listed individually.
        public static void LogBootSummaryOnce()
        {
            if (_bootLogged) return;
            // The latch is set before Run, so an exception from Run is not retried on a later
            // call.
            _bootLogged = true;
            var items = Run();
            int oks = items.Count(i => i.Status == Status.Ok);
            int infos = items.Count(i => i.Status == Status.Info);
            var warns = items.Where(i => i.Status == Status.Warn).ToList();
            if (warns.Count == 0)
                Plugin.Logger.LogInfo($"[Health] {oks} OK{(infos > 0 ? $", {infos} info" : "")} — all checks green.");
            else
            {
                // Info items are counted only in the all-green line; this line reports OK and WARN
                // totals.
                Plugin.Logger.LogWarning($"[Health] {oks} OK, {warns.Count} WARN:");
                foreach (var w in warns) Plugin.Logger.LogWarning($"[Health]   {w.Name}: {w.Detail}");
            }
        }
    }
}
