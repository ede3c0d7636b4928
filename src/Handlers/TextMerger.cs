/*
 * Reconciles dialogue text between a pack's Text folder and the working folder at
 * DialogueHandler.TextLoadPath, where each sheet is a directory and each language is a <lang>.yml
 * file of key: value lines. Scan reads both sides without writing and sorts every key into a Plan:
 * pack-only additions, identical keys, differing values, working-only keys and working sheets the
 * pack lacks. The caller sets each conflict's Choice and the new-sheet flags, then passes the same
 * Plan to Apply to pull pack text into the working folder, or to ApplyToPack to push working text
 * into the pack. Both writers take timestamped backups before changing any file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Stitchwork.Packs;
using Stitchwork.Util;

namespace Stitchwork.Handlers
{
    public static class TextMerger
    {
        /// <summary>
        /// One key whose value differs between pack and working folder in the same sheet and
        /// language. Choice stays -1 until picked: 0 keeps RootValue (the working value), 1 takes
        /// PackValue, and 2 uses CustomValue, which only counts when it is not blank or whitespace.
        /// </summary>
        public sealed class Conflict
        {
            public string Sheet, Lang, Key, RootValue, PackValue;
            public int Choice = -1;
            public string CustomValue = "";
        }

        /// <summary>
        /// Scan fills the count fields at the same time as the dictionaries, and they are never
        /// recomputed from them, so code that edits the dictionaries must adjust the counts as
        /// well.
        /// </summary>
        public sealed class Plan
        {
            public string PackName, PackPath;
            public PackSource PackSource;
            public int AddedCount, IdenticalCount, RootOnlyCount, NewSheetCount;
            /// <summary>
            /// A Choice of 2 with a blank CustomValue counts the same as an unpicked conflict.
            /// </summary>
            public int ResolvedCount => Conflicts.Count(c => c.Choice == 0 || c.Choice == 1 || (c.Choice == 2 && !string.IsNullOrWhiteSpace(c.CustomValue)));
            public bool Resolved => ResolvedCount == Conflicts.Count;
            public bool IsEmpty => AddedCount == 0 && IdenticalCount == 0 && Conflicts.Count == 0 && RootOnlyCount == 0 && NewSheetCount == 0;
            public readonly List<Conflict> Conflicts = new List<Conflict>();
            /// <summary>
            /// Additions holds pack-only keys with pack values, RootOnly holds working-only keys
            /// with working values, IdenticalKeys lists keys equal on both sides, and NewSheets
            /// holds whole working files for sheets that have no pack directory.
            /// </summary>
            public readonly Dictionary<(string sheet, string lang), Dictionary<string, string>> Additions = new Dictionary<(string, string), Dictionary<string, string>>();
            public readonly Dictionary<(string sheet, string lang), Dictionary<string, string>> RootOnly = new Dictionary<(string, string), Dictionary<string, string>>();
            public readonly Dictionary<(string sheet, string lang), List<string>> IdenticalKeys = new Dictionary<(string, string), List<string>>();
            public readonly Dictionary<(string sheet, string lang), Dictionary<string, string>> NewSheets = new Dictionary<(string, string), Dictionary<string, string>>();
            /// <summary>
            /// A new sheet/lang missing from this map is treated as excluded.
            /// </summary>
            public readonly Dictionary<(string sheet, string lang), bool> NewSheetInclude = new Dictionary<(string, string), bool>();
            public int IncludedNewSheetCount => NewSheets.Sum(kv => NewSheetInclude.TryGetValue(kv.Key, out bool inc) && inc ? kv.Value.Count : 0);
            /// <summary>
            /// Identical keys count toward a push because ApplyToPack deletes them from the working
            /// folder, even though it writes nothing for them into the pack.
            /// </summary>
            public int PushCount => ResolvedCount + RootOnlyCount + IncludedNewSheetCount + IdenticalCount;
            /// <summary>
            /// Conflicts left at 0 are not counted, because a pull writes nothing for them.
            /// </summary>
            public int PullCount => AddedCount + Conflicts.Count(c => c.Choice == 1 || (c.Choice == 2 && !string.IsNullOrWhiteSpace(c.CustomValue)));
        }

        /// <summary>
        /// Returns null if the pack directory is missing; a pack without a Text folder still gets a
        /// plan with only NewSheets filled. Example: pack a: 1, b: 2 against working b: 3, c: 4
        /// gives addition a, conflict b (RootValue 3, PackValue 2) and root-only c.
        /// </summary>
        public static Plan Scan(PackInfo pack)
        {
            if (!Directory.Exists(pack.Path)) return null;
            string textRoot = Path.Combine(pack.Path, "Text");
            var sheetDirs = Directory.Exists(textRoot) ? Directory.GetDirectories(textRoot) : new string[0];
            var plan = new Plan { PackName = pack.Name, PackPath = pack.Path, PackSource = pack.Source };

            foreach (string sheetDir in sheetDirs)
            {
                string sheet = Path.GetFileName(sheetDir);
                foreach (string packFile in Directory.GetFiles(sheetDir, "*.yml"))
                {
                    string lang = Path.GetFileNameWithoutExtension(packFile);
                    var packTerms = DialogueHandler.ParseSheetFile(packFile);
                    var rootTerms = DialogueHandler.ParseSheetFile(Path.Combine(DialogueHandler.TextLoadPath, sheet, lang + ".yml"));

                    foreach (var kv in packTerms)
                    {
                        // Values are compared with exact ordinal string equality, so any
                        // difference at all becomes a conflict.
                        if (!rootTerms.TryGetValue(kv.Key, out string rootVal))
                        {
                            if (!plan.Additions.TryGetValue((sheet, lang), out var d)) plan.Additions[(sheet, lang)] = d = new Dictionary<string, string>();
                            d[kv.Key] = kv.Value;
                            plan.AddedCount++;
                        }
                        else if (rootVal == kv.Value)
                        {
                            plan.IdenticalCount++;
                            if (!plan.IdenticalKeys.TryGetValue((sheet, lang), out var ks)) plan.IdenticalKeys[(sheet, lang)] = ks = new List<string>();
                            ks.Add(kv.Key);
                        }
                        else
                        {
                            plan.Conflicts.Add(new Conflict { Sheet = sheet, Lang = lang, Key = kv.Key, RootValue = rootVal, PackValue = kv.Value });
                        }
                    }
                    foreach (var kv in rootTerms)
                        if (!packTerms.ContainsKey(kv.Key))
                        {
                            if (!plan.RootOnly.TryGetValue((sheet, lang), out var d)) plan.RootOnly[(sheet, lang)] = d = new Dictionary<string, string>();
                            d[kv.Key] = kv.Value;
                            plan.RootOnlyCount++;
                        }
                }

                // Working language files for this sheet that have no pack file are taken whole as
                // root-only, and empty ones are skipped; files that have a pack counterpart were
                // already compared above.
                string workingSheet = Path.Combine(DialogueHandler.TextLoadPath, sheet);
                if (Directory.Exists(workingSheet))
                    foreach (string rootFile in Directory.GetFiles(workingSheet, "*.yml"))
                    {
                        string lang = Path.GetFileNameWithoutExtension(rootFile);
                        if (File.Exists(Path.Combine(sheetDir, lang + ".yml"))) continue;
                        var terms = DialogueHandler.ParseSheetFile(rootFile);
                        if (terms.Count == 0) continue;
                        plan.RootOnly[(sheet, lang)] = new Dictionary<string, string>(terms);
                        plan.RootOnlyCount += terms.Count;
                    }
            }

            string root = DialogueHandler.TextLoadPath;
            if (Directory.Exists(root))
            {
                // Sheet names are matched case-insensitively, so a working sheet that differs from
                // a pack sheet only in case is not treated as new.
                var packSheetNames = new HashSet<string>(sheetDirs.Select(Path.GetFileName), StringComparer.OrdinalIgnoreCase);
                // If any other loaded pack also has a Text folder, new working sheets start
                // excluded and must be opted in; otherwise they default to included.
                bool otherPackHasScheme = PackManager.AllPacks.Any(p => p != pack && Directory.Exists(Path.Combine(p.Path, "Text")));
                foreach (string sheetDir in Directory.GetDirectories(root))
                {
                    string sheet = Path.GetFileName(sheetDir);
                    if (packSheetNames.Contains(sheet)) continue;
                    foreach (string file in Directory.GetFiles(sheetDir, "*.yml"))
                    {
                        var terms = DialogueHandler.ParseSheetFile(file);
                        if (terms.Count == 0) continue;
                        var key = (sheet, Path.GetFileNameWithoutExtension(file));
                        plan.NewSheets[key] = new Dictionary<string, string>(terms);
                        plan.NewSheetInclude[key] = !otherPackHasScheme;
                        plan.NewSheetCount += terms.Count;
                    }
                }
            }

            // Sorted by sheet and then language, both case-insensitive, and then by key with
            // case-sensitive ordinal comparison.
            plan.Conflicts.Sort((a, b) => { int c = string.Compare(a.Sheet, b.Sheet, StringComparison.OrdinalIgnoreCase); if (c != 0) return c; c = string.Compare(a.Lang, b.Lang, StringComparison.OrdinalIgnoreCase); return c != 0 ? c : string.Compare(a.Key, b.Key, StringComparison.Ordinal); });
            return plan;
        }

        /// <summary>
        /// Conflicts at 0 or unpicked are left alone, and nothing is deleted on either side.
        /// Returns (0, 0, null) without a backup when there is nothing to write. Otherwise keys
        /// counts every requested key, whether it replaced a line or was appended.
        /// </summary>
        public static (int files, int keys, string backupPath) Apply(Plan plan)
        {
            var additions = new Dictionary<(string sheet, string lang), Dictionary<string, string>>();
            foreach (var kv in plan.Additions) additions[kv.Key] = new Dictionary<string, string>(kv.Value);
            foreach (var c in plan.Conflicts)
            {
                if (!(c.Choice == 1 || (c.Choice == 2 && !string.IsNullOrWhiteSpace(c.CustomValue)))) continue;
                string value = c.Choice == 1 ? c.PackValue : c.CustomValue;
                if (!additions.TryGetValue((c.Sheet, c.Lang), out var d)) additions[(c.Sheet, c.Lang)] = d = new Dictionary<string, string>();
                d[c.Key] = value;
            }
            if (additions.Count == 0) return (0, 0, null);

            string backup = null;
            string textRoot = DialogueHandler.TextLoadPath;
            if (Directory.Exists(textRoot))
            {
                // The whole working folder is copied next to itself with a timestamp to the
                // second; if the folder does not exist yet, backup stays null.
                backup = $"{textRoot}.backup-{DateTime.Now:yyyyMMdd-HHmmss}";
                CopyTree(textRoot, backup);
            }

            int files = 0, keys = 0;
            foreach (var kv in additions)
            {
                string sheet = kv.Key.sheet, lang = kv.Key.lang;
                var terms = kv.Value;
                string dir = Path.Combine(textRoot, sheet);
                IOUtil.EnsureDirectoryExists(dir);
                string outPath = Path.Combine(dir, lang + ".yml");
                var pending = new Dictionary<string, string>(terms);
                var lines = new List<string>();
                if (File.Exists(outPath))
                {
                    // Comments and unrelated lines keep their place; a line whose key is pending
                    // gets the new value, and that key leaves pending so it is not appended again.
                    foreach (string line in File.ReadAllLines(outPath))
                    {
                        if (!line.StartsWith("#") && !string.IsNullOrWhiteSpace(line))
                        {
                            int split = line.IndexOf(':');
                            if (split != -1 && pending.TryGetValue(line.Substring(0, split).Trim(), out string newVal)) { lines.Add(line.Substring(0, split).Trim() + ": " + EscapeValue(newVal)); pending.Remove(line.Substring(0, split).Trim()); continue; }
                        }
                        lines.Add(line);
                    }
                }
                else
                    lines.Add($"# merged from pack '{plan.PackName}' — {DateTime.Now:yyyy-MM-dd}");
                // Keys not found in the file are appended, sorted case-insensitively; a new file
                // starts with a comment line naming the pack.
                foreach (var p in pending.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                    lines.Add(p.Key + ": " + EscapeValue(p.Value));
                File.WriteAllLines(outPath, lines);
                files++;
                keys += terms.Count;
            }

            Plugin.Logger.LogInfo($"[TextMerger] Merged pack '{plan.PackName}' → working folder: {keys} key(s) across " +
                                  $"{files} file(s) ({plan.AddedCount} added, {plan.Conflicts.Count} conflict(s) resolved). " +
                                  $"Backup: {(backup ?? "none needed")}");
            return (files, keys, backup);
        }

        /// <summary>
        /// The pack gets root-only keys, included new sheets, and conflicts set to 0 or to 2 with a
        /// usable custom value. Then every resolved conflict, root-only key, included new-sheet key
        /// and identical key is removed from the working files. Customizer packs are refused with a
        /// warning and (0, 0, 0, null).
        /// </summary>
        public static (int files, int keys, int moved, string backupPath) ApplyToPack(Plan plan)
        {
            if (plan.PackSource == PackSource.Customizer)
            {
                Plugin.Logger.LogWarning("[TextMerger] Push refused: Customizer packs are read-only.");
                return (0, 0, 0, null);
            }

            var additions = new Dictionary<(string sheet, string lang), Dictionary<string, string>>();
            foreach (var kv in plan.RootOnly) additions[kv.Key] = new Dictionary<string, string>(kv.Value);
            foreach (var kv in plan.NewSheets)
                if (plan.NewSheetInclude.TryGetValue(kv.Key, out bool inc) && inc) additions[kv.Key] = new Dictionary<string, string>(kv.Value);
            foreach (var c in plan.Conflicts)
            {
                if (!(c.Choice == 0 || (c.Choice == 2 && !string.IsNullOrWhiteSpace(c.CustomValue)))) continue;
                string value = c.Choice == 0 ? c.RootValue : c.CustomValue;
                if (!additions.TryGetValue((c.Sheet, c.Lang), out var d)) additions[(c.Sheet, c.Lang)] = d = new Dictionary<string, string>();
                d[c.Key] = value;
            }

            // A conflict resolved to 1 is still removed from the working folder, because the pack
            // file already holds that value.
            var removals = new Dictionary<(string sheet, string lang), HashSet<string>>();
            void MarkRemoval(string sheet, string lang, string key)
            {
                if (!removals.TryGetValue((sheet, lang), out var s)) removals[(sheet, lang)] = s = new HashSet<string>(StringComparer.Ordinal);
                s.Add(key);
            }
            foreach (var c in plan.Conflicts)
                if (c.Choice == 0 || c.Choice == 1 || (c.Choice == 2 && !string.IsNullOrWhiteSpace(c.CustomValue)))
                    MarkRemoval(c.Sheet, c.Lang, c.Key);
            foreach (var kv in plan.RootOnly)
                foreach (string key in kv.Value.Keys) MarkRemoval(kv.Key.sheet, kv.Key.lang, key);
            foreach (var kv in plan.NewSheets)
                if (plan.NewSheetInclude.TryGetValue(kv.Key, out bool inc) && inc)
                    foreach (string key in kv.Value.Keys) MarkRemoval(kv.Key.sheet, kv.Key.lang, key);
            foreach (var kv in plan.IdenticalKeys)
                foreach (string key in kv.Value) MarkRemoval(kv.Key.sheet, kv.Key.lang, key);

            if (additions.Count == 0 && removals.Count == 0) return (0, 0, 0, null);

            // The pack and working-folder backups share one timestamp; only the pack backup path
            // is returned.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string packText = Path.Combine(plan.PackPath, "Text");
            string workingText = DialogueHandler.TextLoadPath;
            string backup = null;
            if (Directory.Exists(packText))
            {
                backup = packText + ".backup-" + stamp;
                CopyTree(packText, backup);
            }
            if (Directory.Exists(workingText)) CopyTree(workingText, workingText + ".backup-" + stamp);

            int files = 0, keys = 0;
            foreach (var kv in additions)
            {
                string sheet = kv.Key.sheet, lang = kv.Key.lang;
                var terms = kv.Value;
                string dir = Path.Combine(packText, sheet);
                IOUtil.EnsureDirectoryExists(dir);
                string outPath = Path.Combine(dir, lang + ".yml");
                var pending = new Dictionary<string, string>(terms);
                // Each keyed line whose key is pending is rewritten in place, and every key seen
                // is recorded in file order.
                var lines = File.Exists(outPath) ? new List<string>(File.ReadAllLines(outPath)) : new List<string>();
                var presentKeys = new List<string>();
                for (int i = 0; i < lines.Count; i++)
                {
                    string k = KeyOf(lines[i]);
                    if (k == null) continue;
                    if (pending.TryGetValue(k, out string newVal)) { lines[i] = k + ": " + EscapeValue(newVal); pending.Remove(k); }
                    presentKeys.Add(k);
                }
                if (pending.Count > 0)
                {
                    var missing = pending.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase).ToList();
                    // Missing keys are merged into sorted positions only when the file already has
                    // keys in ascending case-insensitive order. Otherwise, including a file with
                    // no keys, they are appended under a dated comment. Example: present alpha,
                    // delta with missing beta, zeta gives alpha, beta, delta, zeta.
                    bool ordinal = presentKeys.Count > 0;
                    for (int i = 1; i < presentKeys.Count && ordinal; i++)
                        if (string.Compare(presentKeys[i - 1], presentKeys[i], StringComparison.OrdinalIgnoreCase) > 0) ordinal = false;
                    if (ordinal)
                    {
                        var merged = new List<string>(lines.Count + missing.Count);
                        int mi = 0;
                        foreach (string line in lines)
                        {
                            string k = KeyOf(line);
                            // Each missing key is emitted just before the first existing key that
                            // sorts after it. Comment and blank lines do not advance the merge, so
                            // an inserted key lands after any comments that come before that key.
                            if (k != null)
                                while (mi < missing.Count && string.Compare(missing[mi].Key, k, StringComparison.OrdinalIgnoreCase) < 0)
                                    merged.Add(missing[mi].Key + ": " + EscapeValue(missing[mi++].Value));
                            merged.Add(line);
                        }
                        while (mi < missing.Count)
                            merged.Add(missing[mi].Key + ": " + EscapeValue(missing[mi++].Value));
                        lines = merged;
                    }
                    else
                    {
                        lines.Add($"# pushed from working folder — {DateTime.Now:yyyy-MM-dd}");
                        foreach (var p in missing) lines.Add(p.Key + ": " + EscapeValue(p.Value));
                    }
                }
                File.WriteAllLines(outPath, lines);
                files++;
                keys += terms.Count;
            }

            int moved = 0;
            // Each removed line adds one to moved, so a key that appears on several lines counts
            // more than once. A file left with only whitespace is deleted, but one that still has
            // comments is kept.
            foreach (var kv in removals)
            {
                string sheet = kv.Key.sheet, lang = kv.Key.lang;
                string workingPath = Path.Combine(workingText, sheet, lang + ".yml");
                if (!File.Exists(workingPath)) continue;
                var kept = new List<string>();
                foreach (string line in File.ReadAllLines(workingPath))
                {
                    string k = KeyOf(line);
                    if (k != null && kv.Value.Contains(k)) moved++;
                    else kept.Add(line);
                }
                if (kept.Any(l => !string.IsNullOrWhiteSpace(l))) File.WriteAllLines(workingPath, kept);
                else File.Delete(workingPath);
            }

            Plugin.Logger.LogInfo($"[TextMerger] Pushed → pack '{plan.PackName}': {keys} key(s) across {files} file(s); " +
                                  $"{moved} key(s) moved out of the working folder. Backup: {(backup ?? "none needed")}");
            return (files, keys, moved, backup);
        }

        /// <summary>
        /// Splits at the first colon, so 'greet: a: b' gives 'greet'. Returns null for blank lines,
        /// lines starting with '#', and lines with no colon.
        /// </summary>
        private static string KeyOf(string line)
        {
            if (line.StartsWith("#") || string.IsNullOrWhiteSpace(line)) return null;
            int idx = line.IndexOf(':');
            return idx == -1 ? null : line.Substring(0, idx).Trim();
        }

        private static string EscapeValue(string v) => DialogueHandler.QuoteValue(v);

        /// <summary>
        /// Overwrites files that already exist in dst. Each destination path is built by replacing
        /// src inside the source path.
        /// </summary>
        internal static void CopyTree(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (string dir in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dir.Replace(src, dst));
            foreach (string file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
                File.Copy(file, file.Replace(src, dst), true);
        }
    }
}
