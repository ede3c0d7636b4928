/*
 * Runs a read-only health check over one pack folder and collects what it finds as Finding rows,
 * each with a severity, a rule key, a path relative to the pack and a localized message. Scan is
 * the pure part. It returns a single note for a customizer-format pack; otherwise it runs the
 * layout, manifest, debris, content, conditions and light-edge checks in that fixed order, and
 * each check appends to the same shared list. ScanAndReport wraps Scan, adds a pattern note for
 * non-customizer packs, writes the grouped text report through WriteReport and logs the count for
 * each severity. CheckContent is reused for every set folder under Sets, so set content is judged
 * by the same folder rules as the pack's own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using Stitchwork.Util;
using Stitchwork.Handlers;

namespace Stitchwork.Packs
{
    /// <summary>
    /// A read-only health check for ONE pack ("Check for problems"). Static,
    /// never writes to the pack, never changes state. It answers, locally, the
    /// questions that otherwise land in a bug report: why does my pack not
    /// work?
    /// </summary>
    public static class PackDoctor
    {
        // --- rules ---

        /// <summary>A PNG with white under its transparent edges (Clip Studio
        /// Paint export).</summary>
        internal const string LightEdgesRule = "light-edges";
        /// <summary>
        /// Cap on how many PNGs CheckLightEdges decodes. With 480 PNGs the stride is 480/48 = 10,
        /// so every tenth file is checked, 48 in all.
        /// </summary>
        private const int LightEdgesSample = 48;
        /// <summary>
        /// Read from PackLayout on each access. CheckRootsAndNesting matches top-level and
        /// one-deeper folder names against this list.
        /// </summary>
        private static string[] ContentRoots { get { return PackLayout.ContentRoots; } }

        /// <summary>Findings beyond this per rule collapse into a count line —
        /// five hundred identical rows help nobody.</summary>
        private const int MaxPerRule = 12;

        /// <summary>Checks one pack, logs a summary, writes a full report to the
        /// doctor reports folder, and returns its path (null when the pack folder
        /// is missing). Scans synchronously; light-edge detection samples
        /// ≤<see cref="LightEdgesSample"/> PNGs.</summary>
        public static string ScanAndReport(PackInfo pack, out List<Finding> findings)
        {
            // Assigned before the early return so the out parameter is set on every path. A null
            // return comes with null findings.
            findings = null;
            if (pack == null || !Directory.Exists(pack.Path))
            {
                // pack may be null here, so the path is read with ?. and the warning then shows an
                // empty path.
                Plugin.Logger.LogWarning($"[PackDoctor] Pack folder missing: {pack?.Path}");
                return null;
            }

            // Scan tests the customizer format itself. The test is repeated on the next line only
            // to decide whether a pattern note is added.
            findings = Scan(pack.Path);
            if (!PackLayout.IsCustomizerPack(pack.Path))
            {
                // Write returns the note text and hands back the file it wrote through the out
                // parameter. A null file gives the finding an empty path.
                string pattern = PatternReport.Write(pack, out string patternFile);
                // Made relative to Plugin.BasePath rather than to the pack, because the pattern
                // file is written outside the pack folder.
                findings.Add(new Finding(Severity.Info, "pattern",
                    patternFile == null ? "" : Rel(Plugin.BasePath, patternFile),
                    pattern));
            }

            // The report is written after the pattern note is added, so the file and the log line
            // below count the same rows.
            string report = WriteReport(pack, findings);
            Plugin.Logger.LogInfo($"[PackDoctor] '{pack.Name}': {Count(findings, Severity.Error)} error(s), " +
                $"{Count(findings, Severity.Warn)} warning(s), {Count(findings, Severity.Info)} note(s) → {report}");
            return report;
        }

        /// <summary>
        /// Counts rows of one severity. It is used both for the log line and for the report's
        /// result line.
        /// </summary>
        private static int Count(List<Finding> f, Severity s) => f.Count(x => x.Severity == s);

        // --- the scan ---

        /// <summary>Pure folder scan: no UI, no logging, no file writes.</summary>
        public static List<Finding> Scan(string packPath)
        {
            var findings = new List<Finding>();
            // Trailing separators are removed so that Path.GetFileName(packPath) in CheckRules
            // yields the folder name. For "…/MyPack/" it would otherwise return an empty string.
            packPath = packPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // A customizer-format skin is not for us to check: it is adopted
            // read-only and never modified, so findings could not be fixed
            // here anyway. One honest note is the whole report.
            if (PackLayout.IsCustomizerPack(packPath))
            {
                // The early return means none of the checks below run, so a customizer pack's list
                // holds exactly this one note.
                findings.Add(new Finding(Severity.Info, "customizer-format", "",
                    Loc.T("#doctor.customizer-format", "Customizer-format skin (auto-adopted; read in place, never " +
                    "modified). Sheet-based art breaks when a game update repacks atlases — and the Dev Hub's Convert " +
                    "Sheets can only cut a sheet correctly WHILE it still matches the current game's layout. " +
                    "Convert EARLY, not later: the conversion window closes at the next atlas repack, after which the " +
                    "art needs manual re-authoring.")));
                return findings;
            }

            // This order sets the order of rows in the list. BuildReport keeps that order within
            // each severity and rule group.
            CheckRootsAndNesting(packPath, findings);
            CheckManifest(packPath, findings);
            CheckDebris(packPath, findings);
            CheckContent(packPath, packPath, findings);
            CheckRules(packPath, findings);
            CheckLightEdges(packPath, findings);
            return findings;
        }

        // --- light edges ---

        private static void CheckLightEdges(string packPath, List<Finding> findings)
        {
            // No PNGs means no sample and no row. This also keeps the stride below away from a
            // division result of zero.
            var pngs = EdgeCleaner.Pngs(packPath);
            if (pngs.Count == 0) return;
            // Worked example: 100 PNGs gives 100/48 = 2, so indices 0, 2, 4 … are checked until 48
            // have been sampled (index 94). With 30 PNGs the stride is 1 and all 30 are checked.
            int step = Math.Max(1, pngs.Count / LightEdgesSample);

            int sampled = 0, hits = 0;
            string example = null;
            // One work texture is reused for every sampled file. The finally block destroys it
            // even if a check throws partway through the loop.
            var work = EdgeCleaner.NewWorkTexture();
            try
            {
                for (int i = 0; i < pngs.Count && sampled < LightEdgesSample; i += step)
                {
                    sampled++;
                    if (!EdgeCleaner.HasLightEdges(pngs[i], work)) continue;
                    hits++;
                    // The first file that hits becomes the row's path. Later hits only raise the
                    // count.
                    if (example == null) example = pngs[i];
                }
            }
            finally { UnityEngine.Object.Destroy(work); }

            if (hits == 0) return;
            // At most one row is added whatever the number of hits. The same hits and sampled
            // numbers go into both the message and the Count/Of fields.
            findings.Add(new Finding(Severity.Warn, LightEdgesRule, Rel(packPath, example),
                string.Format(Loc.T("#doctor.light-edges",
                    "{0} of {1} PNGs checked hide white under the transparent pixels at the edges of their " +
                    "art (Clip Studio Paint saves them this way). In the game, those edges can show light " +
                    "specks. After this check, the Pack Manager offers to clean the files. Clean sprite edges " +
                    "(CSP fix) in Settings also hides the specks while the game runs."),
                    hits, sampled), hits, sampled));
        }

        // --- content ---

        private static void CheckContent(string packPath, string contentRoot, List<Finding> findings)
        {
            // FindRoot matches case-insensitively, so a folder named "sprites" is still checked
            // here even though CheckRootsAndNesting warns about its case. For a set, contentRoot
            // is the set folder, but rows stay relative to packPath.
            string sprites = FindRoot(contentRoot, "Sprites");
            if (sprites != null)
            {
                // All three sprite checks need the Sprites folder. The dumps cross-reference is
                // reached only when one exists.
                CheckSpriteTiers(packPath, sprites, findings);
                CheckAnchorTags(packPath, sprites, findings);
                CheckDumpsCrossReference(packPath, sprites, findings);
            }

            string sheets = FindRoot(contentRoot, "Spritesheets");
            if (sheets != null)
                CheckSheetTiers(packPath, sheets, findings);

            string sounds = FindRoot(contentRoot, "Sounds");
            // The untranslated kind ("audio") forms the rule key, such as "audio-format". The
            // localized noun goes only into the message text.
            if (sounds != null)
                CheckExtensions(packPath, sounds,
                    AudioHandler.SupportedExtensions, "audio",
                    Loc.T("#doctor.kind-audio", "audio"), findings);

            string videos = FindRoot(contentRoot, "Videos");
            if (videos != null)
                CheckExtensions(packPath, videos,
                    VideoHandler.SupportedExtensions, "video",
                    Loc.T("#doctor.kind-video", "video"), findings);

            string textRoot = FindRoot(contentRoot, "Text");
            if (textRoot != null) CheckTextTree(packPath, textRoot, findings);

            string fonts = FindRoot(contentRoot, "Fonts");
            if (fonts != null) CheckFontsTree(packPath, fonts, findings);
        }

        // --- conditions ---

        private static void CheckRules(string packPath, List<Finding> f)
        {
            // A null result means there is no rules data to check, and the whole conditions
            // section is skipped.
            var rules = PackRules.Load(packPath);
            if (rules == null) return;
            // Bind runs before any of the rules' findings, registry, sets or overlaps are read
            // below. The pack folder name comes from the trimmed packPath.
            rules.Bind(PackManager.CurrentRuleScope(), Path.GetFileName(packPath));

            // What the file itself says.
            foreach (RuleFinding r in rules.Findings)
            {
                // Error and Warning map directly; any other rule severity becomes Info.
                var sev = r.Severity == RuleSeverity.Error ? Severity.Error
                        : r.Severity == RuleSeverity.Warning ? Severity.Warn : Severity.Info;
                // Findings inside a set point at the set; everything else stays
                // on conditions.json.
                bool atSet = r.Where.StartsWith("Sets/", StringComparison.OrdinalIgnoreCase);
                // Example: a finding whose Where starts with "Sets/" keeps that path and shows
                // only its text. Any other finding is filed under conditions.json, with Where
                // prefixed to the message as "Where: text".
                f.Add(new Finding(sev, "rules", atSet ? r.Where : "conditions.json",
                    atSet ? r.Shown : $"{r.Where}: {r.Shown}"));
            }

            // What the references mean, against the game actually running.
            var bodies = new List<(string Place, RuleNode Node)>();
            // Gathers every condition body to walk: named conditions from the registry, and sets
            // whose kind is not ThisPack, Global or Unknown.
            if (rules.Registry != null)
                foreach (RuleDef d in rules.Registry.Conditions.Values)
                    bodies.Add(($"conditions.{d.Name}", d.Node));
            foreach (RuleSet s in rules.Sets)
                if (s.Kind != RuleNameKind.ThisPack && s.Kind != RuleNameKind.Global
                    && s.Kind != RuleNameKind.Unknown)
                    bodies.Add(($"sets.{s.Name}", s.Node));

            // Read once here, not once per field.
            HashSet<string> accurate = new HashSet<string>(
                PlayerDataCatalog.All.Select(e => e.Name), StringComparer.Ordinal);
            // Each body is walked node by node. Mod and variable nodes end with continue, so only
            // the remaining nodes reach the PlayerData test.
            foreach (var (place, body) in bodies)
                foreach (RuleNode n in body.Walk())
                {
                    if (n is RuleMod m)
                    {
                        // A missing mod is only a warning. The message names both cases: the mod
                        // may just not be loaded.
                        if (!RuleMods.IsRegistered(m.Owner, m.Name))
                            f.Add(new Finding(Severity.Warn, "rules", "conditions.json",
                                $"{place}: " + Say(Loc.T("#doctor.rules-mod",
                                    "{0} is not loaded, or does not register {1}: this reads as false."), m.Owner, m.Name)));
                        continue;
                    }
                    if (n is RuleVariable v)
                    {
                        // An unknown game variable is an error. f2.Shown carries the reason, which
                        // goes into the message.
                        if (!RuleVariables.Check(v.Path, out RuleFinding f2))
                            f.Add(new Finding(Severity.Error, "rules", "conditions.json",
                                $"{place}: " + Say(Loc.T("#doctor.rules-variable",
                                    "The game has no {0} ({1}): this reads as false."), v.Path, f2.Shown)));
                        continue;
                    }
                    if (n is RuleLeafNode l && l.Type == ConditionType.PlayerData)
                    {
                        // Only the field name is taken from the expression. It is then checked
                        // against the catalog names with ordinal, case-sensitive matching.
                        PackCondition.TryParseFieldExpr(l.Value, out string name, out _, out _);
                        if (!accurate.Contains(name))
                            f.Add(new Finding(Severity.Error, "rules", "conditions.json",
                                $"{place}: " + Say(Loc.T("#doctor.rules-field",
                                    "the save has no field {0} that is true or false, a number or text: " +
                                    "this reads as false."), name)));
                    }
                }

            // An overlap only becomes a row when the two sets can actually be on together. The two
            // continue tests below rule out the other cases.
            foreach (RuleOverlap.SetOverlap o in rules.Overlaps)
            {
                // A pair declared apart never runs together.
                if (o.Apart) continue;
                // Nor does a pair with either set switched off.
                if (PackManager.SetSwitchedOff(packPath, o.Higher)
                    || PackManager.SetSwitchedOff(packPath, o.Lower)) continue;

                // The row points at the lower set's folder and names the higher set as the winner.
                // A single shared file uses the singular text without examples.
                f.Add(new Finding(Severity.Warn, "set-overlap", "Sets/" + o.Lower + "/",
                    o.Shared == 1
                      ? Say(Loc.T("#doctor.set-overlap.one",
                          "1 file is also in {0}, and the two can be on at once. Then {0} wins."), o.Higher)
                      : Say(Loc.T("#doctor.set-overlap",
                          "{1} files are also in {0}, and the two can be on at once. Then {0} wins. For example: {2}"),
                          o.Higher, o.Shared, string.Join(", ", o.Examples))));
            }

            // Each never-true condition becomes an error naming the two requirements in clash.A
            // and clash.B.
            foreach (var (name, clash) in rules.NeverTrue)
                f.Add(new Finding(Severity.Error, "never-true", "conditions.json",
                    Say(Loc.T("#doctor.never-true",
                        "{0} can never be true: it needs {1} and {2} at once."),
                    name, clash.A, clash.B)));

            // Each set's size, measured against the whole pack's.
            var setSizes = rules.Sets.Select(s =>
                (s.Name, Files: PackStats.Scan(s.Root, Path.Combine(s.Root, "Spritesheets")).Total)).ToList();
            // Worked example: pack files 90 plus sets of 6 and 4 gives packFiles = 100. Each set's
            // own count is then judged against that total.
            int packFiles = PackStats.Scan(packPath).Total + setSizes.Sum(c => c.Files);
            foreach (var (name, files) in setSizes)
            {
                // Only Large and All produce rows. Any other size classification adds nothing.
                RuleOverlap.SetSize size = RuleOverlap.SizeOf(files, packFiles);
                string where = "Sets/" + name + "/";
                if (size == RuleOverlap.SetSize.Large)
                    f.Add(new Finding(Severity.Warn, "set-large", where,
                        Say(Loc.T("#doctor.set-large",
                            "{0} holds {1} of the pack's {2} files, and they all load again each time it switches. " +
                            "Keep a set to the files that change."),
                            name, files, packFiles)));
                else if (size == RuleOverlap.SetSize.All)
                    f.Add(new Finding(Severity.Warn, "set-large", where,
                        Say(Loc.T("#doctor.set-large-all",
                            "{0} holds all of the pack's files: put its condition on the pack instead."), name)));
            }

            // Files in a set that are byte for byte the pack's own change nothing.
            var rootFiles = RuleOverlap.ListFiles(packPath);
            // Two 64 KiB buffers are allocated once and shared by every byte comparison in the
            // callback below, instead of once per pair.
            var bufA = new byte[65536];
            var bufB = new byte[65536];
            // SameAsPack gets each set's file keys and the pack's keys, and calls back with a set
            // index and a key to compare the two files byte for byte. The result holds one count
            // per set, in rules.Sets order.
            int[] same = RuleOverlap.SameAsPack(
                rules.Sets.Select(s => (ICollection<string>)rules.FilesOf(s.Name).Keys.ToList()).ToList(),
                rootFiles.Keys,
                (i, key) => IOUtil.SameFileBytes(
                    Path.Combine(rules.Sets[i].Root, rules.FilesOf(rules.Sets[i].Name)[key]),
                    Path.Combine(packPath, rootFiles[key]), bufA, bufB));
            // i is an index into rules.Sets, matching the order in which the key lists were passed
            // in. A zero count adds no row.
            for (int i = 0; i < same.Length; i++)
                if (same[i] > 0)
                    f.Add(new Finding(Severity.Warn, "set-same", "Sets/" + rules.Sets[i].Name + "/",
                        same[i] == 1
                          ? Say(Loc.T("#doctor.set-same.one",
                              "1 file in {1} is the same as the pack's own, so it changes nothing: remove it from the set."),
                              same[i], rules.Sets[i].Name)
                          : Say(Loc.T("#doctor.set-same",
                              "{0} files in {1} are the same as the pack's own, so they change nothing: remove them from the set."),
                              same[i], rules.Sets[i].Name)));

            // Each set folder's content is checked like the pack's own.
            foreach (string folder in rules.Folders)
                CheckContent(packPath, Path.Combine(packPath, "Sets", folder), f);
        }
        /// <summary>
        /// Fonts only load from subfolders of Fonts. This check flags font files sitting directly
        /// in Fonts, and other files sitting in its subfolders.
        /// </summary>
        private static void CheckFontsTree(string packPath, string fontsRoot, List<Finding> f)
        {
            foreach (var file in Directory.GetFiles(fontsRoot, "*", SearchOption.AllDirectories))
            {
                bool isFont = file.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)
                           || file.EndsWith(".otf", StringComparison.OrdinalIgnoreCase);
                // Compares full paths case-insensitively to tell whether the file's own folder is
                // Fonts itself. A null directory name falls back to an empty string.
                bool atRoot = string.Equals(Path.GetFullPath(Path.GetDirectoryName(file) ?? ""),
                                            Path.GetFullPath(fontsRoot),
                                            StringComparison.OrdinalIgnoreCase);
                // A font at the top level gets font-location. A non-font in a subfolder, other
                // than .txt or .md, gets font-ext. Non-fonts at the top level and fonts in
                // subfolders add no row.
                if (isFont && atRoot)
                    f.Add(new Finding(Severity.Warn, "font-location", Rel(packPath, file),
                        Loc.T("#doctor.font-location",
                            "Font file directly under Fonts/ — it will NOT be loaded. Put it in Fonts/_fallback/ " +
                            "(fill missing characters) or Fonts/<Target>/ (replace a font: a language code such as " +
                            "EN, FR or ZH; default for each Latin-script language without its own folder; or a " +
                            "font asset name).")));
                else if (!isFont && !atRoot
                      && !file.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
                      && !file.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
                    f.Add(new Finding(Severity.Warn, "font-ext", Rel(packPath, file),
                        Loc.T("#doctor.font-ext", "Not a .ttf/.otf font — the font loader will skip this file.")));
            }
        }

        /// <summary>
        /// found turns true for a Sets folder, a Recolour folder or any content root, matched
        /// case-insensitively. Only when none of these exist does the nesting search run.
        /// </summary>
        private static void CheckRootsAndNesting(string packPath, List<Finding> f)
        {
            bool found = false;
            foreach (string dir in Directory.GetDirectories(packPath))
            {
                string name = Path.GetFileName(dir);
                // A pack that holds only sets counts as having content, so it is not reported as
                // empty.
                if (string.Equals(name, "Sets", StringComparison.OrdinalIgnoreCase))
                    found = true;

                // The old folder name counts as content, because it is still read while no Recolor
                // folder exists. The row only asks for a rename.
                if (string.Equals(name, "Recolour", StringComparison.OrdinalIgnoreCase))
                {
                    found = true;
                    f.Add(new Finding(Severity.Warn, "root-renamed", name, Say(Loc.T(
                        "#doctor.root-renamed",
                        "folder is '{0}', but the color folder is now '{1}'. Stitchwork still reads the old name " +
                        "while the pack has no {1}/ folder. Rename it."), name, "Recolor")));
                }
                foreach (string root in ContentRoots)
                    if (string.Equals(name, root, StringComparison.OrdinalIgnoreCase))
                    {
                        found = true;
                        // On NTFS "Sprites" matches "sprites" — works on Windows, silently ignored on Linux
                        // (case-sensitive hosts: Steam Deck, Mac, other mod installers).
                        if (!string.Equals(name, root, StringComparison.Ordinal))
                            f.Add(new Finding(Severity.Warn, "root-case", name, Say(Loc.T(
                                "#doctor.root-case",
                                "folder is '{0}' but the canonical name is '{1}' — works on Windows, silently ignored " +
                                "on case-sensitive hosts (Linux/Steam Deck). Rename it."), name, root)));
                    }
            }
            // Any recognised folder at the top level ends the check, and the deeper search is
            // skipped.
            if (found) return;

            // One level deeper: zip-in-zip nesting.
            foreach (string dir in Directory.GetDirectories(packPath))
                foreach (string sub in Directory.GetDirectories(dir))
                {
                    string subName = Path.GetFileName(sub);
                    // Looks one level down only. The first child folder that holds a content root
                    // produces the single error row, and the method returns.
                    if (ContentRoots.Any(r => string.Equals(subName, r, StringComparison.OrdinalIgnoreCase)))
                    {
                        f.Add(new Finding(Severity.Error, "nesting", Path.GetFileName(dir), Say(Loc.T(
                            "#doctor.nesting-deep",
                            "no content roots at the pack root, but '{0}/{1}/' exists — content is nested one level " +
                            "too deep (typical zip-in-zip). Move it up."), Path.GetFileName(dir), subName)));
                        return;
                    }
                }
            // Reached only when no folder at either level matched, so the pack gets a single error
            // row saying nothing will load.
            f.Add(new Finding(Severity.Error, "nesting", "", Loc.T("#doctor.nesting-none",
                "no Stitchwork content found (no Sprites/, Spritesheets/, Sounds/, Videos/ or Text/ folder). " +
                "Nothing in this pack will load.")));
        }

        private static void CheckManifest(string packPath, List<Finding> f)
        {
            // A missing manifest is only a note, because the pack still loads without one.
            string man = Path.Combine(packPath, "pack.json");
            if (!File.Exists(man))
            {
                f.Add(new Finding(Severity.Info, "manifest", "pack.json",
                    Loc.T("#doctor.manifest-missing",
                    "no pack.json — the pack works, but without one users LOSE its enable-state/order/conditions " +
                    "when the folder is renamed or a new version ships under a new folder. Add " +
                    "{\"name\": \"…\", \"author\": \"…\"} to give it a durable identity.")));
            }
            else if (File.ReadAllText(man).IndexOf("\"name\"", StringComparison.OrdinalIgnoreCase) < 0)
            {
                // The test is a plain text search for "name" in quotes, not a JSON parse. A "name"
                // key anywhere in the file, even a nested one, satisfies it.
                f.Add(new Finding(Severity.Warn, "manifest", "pack.json",
                    Loc.T("#doctor.manifest-name",
                    "pack.json has no \"name\" field — display name falls back to the folder name and " +
                    "stable identity degrades with it.")));
            }
        }

        private static void CheckDebris(string packPath, List<Finding> f)
        {
            // Searches the whole tree, so every _WIP folder at any depth gets its own row.
            foreach (string wip in Directory.GetDirectories(packPath, "*_WIP", SearchOption.AllDirectories))
                f.Add(new Finding(Severity.Warn, "debris", Rel(packPath, wip), Loc.T("#doctor.debris-wip",
                    "animation-canvas _WIP folder in a shipping pack — the loader skips it, but it bloats the download " +
                    "and confuses users. Delete before shipping (keep your local copy).")));

            // Every anchors.txt at any depth is flagged. The message points to filename tags
            // instead.
            foreach (string a in Directory.GetFiles(packPath, "anchors.txt", SearchOption.AllDirectories))
                f.Add(new Finding(Severity.Warn, "debris", Rel(packPath, a), Loc.T("#doctor.debris-anchors",
                    "legacy anchors.txt — no longer read (filename tags @t/@b/@l/@r/@c replaced it). Delete.")));

            // Walks every folder at any depth, and flags each one named Dumps or TextDumps
            // regardless of case.
            foreach (string d in Directory.GetDirectories(packPath, "*", SearchOption.AllDirectories))
            {
                string nm = Path.GetFileName(d);
                if (string.Equals(nm, "Dumps", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(nm, "TextDumps", StringComparison.OrdinalIgnoreCase))
                    f.Add(new Finding(Severity.Warn, "debris", Rel(packPath, d), Loc.T("#doctor.debris-dumps",
                        "a dumps folder inside the pack — dumps are working material, not pack content. Don't ship them.")));
            }
        }

        /// <summary>
        /// Rel turns backslashes into '/', so splitting on '/' gives the folder levels under
        /// Sprites. parts[0] is the first folder, and the last part is the file name.
        /// </summary>
        private static void CheckSpriteTiers(string packPath, string spritesRoot, List<Finding> f)
        {
            foreach (string file in EnumerateNonWip(spritesRoot))
            {
                string rel = Rel(spritesRoot, file);
                string[] parts = rel.Split('/');
                string ext = Path.GetExtension(file).ToLowerInvariant();
                // Non-PNG files are skipped after the extension test. Only files ending in
                // _sidecar.yml pass without a row.
                if (ext != ".png")
                {
                    // Sidecar metadata riding along on a sprite atlas
                    // (_sidecar.yml) is not a player's mistake — don't print
                    // it. Anything else the loader ignores is.
                    if (!rel.EndsWith("_sidecar.yml", StringComparison.OrdinalIgnoreCase))
                        f.Add(new Finding(Severity.Warn, "sprite-tier", Rel(packPath, file),
                            Say(Loc.T("#doctor.sprite-ext", "non-PNG file under Sprites/ — ignored by the loader ({0})."), ext)));
                    continue;
                }

                // Example: "door.png.png" has the stem "door.png", which ends in .png, so the file
                // is flagged and skipped.
                if (Path.GetFileNameWithoutExtension(file).EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                {
                    f.Add(new Finding(Severity.Error, "sprite-double-ext", Rel(packPath, file), Loc.T(
                        "#doctor.sprite-double-ext",
                        "doubled extension — the sprite name includes '.png' and will never match a game sprite. " +
                        "Rename to a single .png.")));
                    continue;
                }

                // Sprites/T2D/<Atlas>/<sprite>.png | Sprites/T2D/_standalone/<tex>.png | Sprites/T2D/<sprite>.png
                if (string.Equals(parts[0], "T2D", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: T2D/<sprite>.png is 2 parts (a note), T2D/<Atlas>/<sprite>.png is 3
                    // parts (accepted), and anything with more than 3 parts is an error.
                    if (parts.Length > 3)
                        f.Add(new Finding(Severity.Error, "t2d-tier", Rel(packPath, file), Loc.T("#doctor.t2d-tier",
                            "T2D sprite nested too deep — the T2D loader scans one atlas folder deep: " +
                            "Sprites/T2D/<Atlas>/<sprite>.png, Sprites/T2D/_standalone/<tex>.png, or flat " +
                            "Sprites/T2D/<sprite>.png. This file will not load.")));
                    else if (parts.Length == 2)
                        f.Add(new Finding(Severity.Info, "t2d-flat", Rel(packPath, file), Loc.T(
                            "#doctor.t2d-flat",
                            "flat T2D sprite — loads fine, but matches by name across ALL atlases; if two atlases share " +
                            "this sprite name, qualify it: Sprites/T2D/<Atlas>/<sprite>.png.")));
                    // T2D files never reach the Clips or material-tier checks below.
                    continue;
                }

                // Frame Animator clips: Sprites/<Collection>/Clips/<ClipName>/<sprite>.png
                if (parts.Any(s => string.Equals(s, "Clips", StringComparison.OrdinalIgnoreCase)))
                {
                    // Example: "Knight/Clips/Run/f01.png" is 4 parts with Clips second, so it is
                    // accepted. "Knight/Mat/Clips/f01.png" has Clips third and is an error.
                    if (parts.Length != 4 || !string.Equals(parts[1], "Clips", StringComparison.OrdinalIgnoreCase))
                        f.Add(new Finding(Severity.Error, "clips-shape", Rel(packPath, file), Loc.T(
                            "#doctor.clips-shape",
                            "a 'Clips' folder outside the per-clip shape — expected exactly " +
                            "Sprites/<Collection>/Clips/<ClipName>/<sprite>.png. This file will not load.")));
                    continue;
                }

                // The regular shape is Collection/Material/sprite.png, which is 3 parts. Fewer and
                // more parts get different messages.
                if (parts.Length != 3)
                    f.Add(new Finding(Severity.Error, "sprite-tier", Rel(packPath, file), Say(
                        parts.Length < 3
                          ? Loc.T("#doctor.sprite-tier-above", "sprite PNG above the required tier — expected Sprites/<Collection>/<Material>/<sprite>.png. Silently ignored.")
                          : Loc.T("#doctor.sprite-tier-deep", "sprite PNG nested too deep — expected Sprites/<Collection>/<Material>/<sprite>.png. Silently ignored."))));
            }
        }

        /// <summary>
        /// Sheets follow the shape Spritesheets/&lt;Collection&gt;/&lt;Material&gt;.png, which is 2
        /// parts after Rel. Non-PNG and double-extension files are reported and skipped first.
        /// </summary>
        private static void CheckSheetTiers(string packPath, string sheetsRoot, List<Finding> f)
        {
            foreach (string file in EnumerateNonWip(sheetsRoot))
            {
                string rel = Rel(sheetsRoot, file);
                if (Path.GetExtension(file).ToLowerInvariant() != ".png")
                {
                    f.Add(new Finding(Severity.Warn, "sheet-tier", Rel(packPath, file),
                        Loc.T("#doctor.sheet-ext", "non-PNG file under Spritesheets/ — ignored by the loader.")));
                    continue;
                }
                if (Path.GetFileNameWithoutExtension(file).EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                {
                    f.Add(new Finding(Severity.Error, "sheet-double-ext", Rel(packPath, file), Loc.T(
                        "#doctor.sheet-double-ext",
                        "doubled extension — the sheet name includes '.png' and will never match a material. " +
                        "Rename to a single .png.")));
                    continue;
                }
                // Example: "Knight/Body.png" splits into 2 parts and passes. Both "Body.png" and
                // "Knight/Extra/Body.png" are flagged.
                if (rel.Split('/').Length != 2)
                    f.Add(new Finding(Severity.Error, "sheet-tier", Rel(packPath, file), Loc.T(
                        "#doctor.sheet-tier",
                        "spritesheet at the wrong tier — expected Spritesheets/<Collection>/<Material>.png. Silently ignored.")));
            }
        }

        /// <summary>Self-inflicted tag slips — filenames that look like they
        /// carry a tag but the loader will read the '@' as part of the name.</summary>
        private static void CheckAnchorTags(string packPath, string spritesRoot, List<Finding> f)
        {
            // The key is a folder plus the tag-stripped name, compared case-insensitively, so
            // "door@t" and "door@b" in the same folder collide under one key.
            var byTosem = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in EnumerateNonWip(spritesRoot))
            {
                if (Path.GetExtension(file).ToLowerInvariant() != ".png") continue;
                string stem0 = Path.GetFileNameWithoutExtension(file);
                // ParseAnchorTag gives back the bare name and, when a tag parses, its anchor. A
                // null anchor means no tag was recognised.
                var tag = IOUtil.ParseAnchorTag(stem0);

                // '@' present but unparseable: either a mistyped pivot tag, a
                // mistyped anchor letter, or just an '@' inside the art (legal).
                if (tag.Anchor == null && stem0.Contains('@'))
                {
                    // Only the text after the last '@' is examined.
                    string tail = stem0.Substring(stem0.LastIndexOf('@') + 1);
                    // Example: a tail of "p112-108" starts with p and holds only digits, '_' and
                    // '-', so it gets the pivot error. A one-letter tail such as "x" gets the
                    // anchor warning. Longer tails such as "home" are left alone.
                    if (tail.Length > 0 && (tail[0] == 'p' || tail[0] == 'P')
                        && tail.Skip(1).All(c => char.IsDigit(c) || c == '_' || c == '-'))
                        f.Add(new Finding(Severity.Error, "tag", Rel(packPath, file), Say(Loc.T(
                            "#doctor.tag-pivot",
                            "'@{0}' looks like a precise-pivot tag but doesn't parse — the format is @p<px>_<py> " +
                            "(e.g. @p112_108). As-is the '@' stays in the sprite name and it never matches."), tail)));
                    else if (tail.Length == 1)
                        f.Add(new Finding(Severity.Warn, "tag", Rel(packPath, file), Say(Loc.T(
                            "#doctor.tag-anchor",
                            "'@{0}' is not a valid anchor letter (valid: @t @b @l @r @c) — the '@' stays in the sprite name."), tail)));
                }

                string tosem = Path.GetDirectoryName(file) + "/" + tag.Name;
                if (!byTosem.TryGetValue(tosem, out var list)) byTosem[tosem] = list = new List<string>();
                list.Add(Path.GetFileNameWithoutExtension(file));
            }

            // Only keys with more than one file become rows. The row lists every stem found in the
            // group.
            foreach (var kv in byTosem.Where(k => k.Value.Count > 1))
                f.Add(new Finding(Severity.Warn, "tag-conflict", Rel(packPath, Path.GetDirectoryName(kv.Key + ".x")), Say(Loc.T(
                    "#doctor.tag-conflict", "multiple tag variants of one sprite ({0}) — first-wins alphabetically; keep exactly one."),
                    string.Join(", ", kv.Value))));
        }

        /// <summary>
        /// Shared by Sounds and Videos. supported must hold lowercase extensions with a leading
        /// dot, because the match is an exact lookup of the lowercased extension.
        /// </summary>
        private static void CheckExtensions(string packPath, string root, string[] supported, string kind, string noun, List<Finding> f)
        {
            foreach (string file in Directory.GetFiles(root, "*.*", SearchOption.AllDirectories))
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                // An unsupported outer extension is reported and skipped, so the inner-extension
                // test never runs for that file.
                if (Array.IndexOf(supported, ext) < 0)
                {
                    f.Add(new Finding(Severity.Error, kind + "-format", Rel(packPath, file), Say(
                        Loc.T("#doctor.format", "unsupported {0} format '{1}' — will not load. Supported: {2}."), noun, ext, string.Join(" ", supported))));
                    continue;
                }
                // ".roar.mp4": the name keeps ".roar" and can never match a game clip.
                string inner = Path.GetExtension(Path.GetFileNameWithoutExtension(file)).ToLowerInvariant();
                // Example: "roar.mp4.mp4" has the inner extension ".mp4", which is supported, so
                // it is flagged. "boss.v2.mp4" has the inner ".v2", which is not supported, so it
                // passes.
                if (inner.Length > 0 && Array.IndexOf(supported, inner) >= 0)
                    f.Add(new Finding(Severity.Error, kind + "-double-ext", Rel(packPath, file), Say(Loc.T(
                        "#doctor.double-ext", "doubled extension — the {0} name includes '{1}' and will never match a game clip. Rename to strip the inner extension (Silently ignored otherwise)."),
                        noun, inner)));
            }
        }

        /// <summary>
        /// Every file under Text is checked: its extension first, then its tier, then whether it
        /// has any entries. Each stage skips the rest on failure.
        /// </summary>
        private static void CheckTextTree(string packPath, string textRoot, List<Finding> f)
        {
            foreach (string file in Directory.GetFiles(textRoot, "*.*", SearchOption.AllDirectories))
            {
                string rel = Rel(textRoot, file);
                if (!rel.EndsWith(".yml", StringComparison.OrdinalIgnoreCase))
                {
                    f.Add(new Finding(Severity.Warn, "text-tier", Rel(packPath, file),
                        Loc.T("#doctor.text-ext", "non-.yml file under Text/ — ignored by the loader.")));
                    continue;
                }
                // The expected shape Text/<SheetName>/<LANG>.yml is 2 parts after Rel.
                if (rel.Split('/').Length != 2)
                {
                    f.Add(new Finding(Severity.Error, "text-tier", Rel(packPath, file), Loc.T("#doctor.text-tier",
                        "text file at the wrong tier — expected Text/<SheetName>/<LANG>.yml. Silently ignored.")));
                    continue;
                }
                // Mirrors PackTextLoader's per-line grammar: a table line with no entries contributes nothing.
                bool any = File.ReadLines(file).Any(l =>
                {
                    string t = l.TrimStart();
                    // Blank lines and lines starting with '#' after leading spaces count as no
                    // entry.
                    if (t.Length == 0 || t[0] == '#') return false;
                    int c = t.IndexOf(':');
                    // The key must be non-empty (c > 0), and the value must start with a quote.
                    // `TITLE: "Hi"` counts, but `TITLE: Hi` and `: "x"` do not. Any stops reading
                    // at the first match.
                    return c > 0 && t.Substring(c + 1).TrimStart().StartsWith("\"");
                });
                if (!any)
                    f.Add(new Finding(Severity.Warn, "text-empty", Rel(packPath, file), Loc.T(
                        "#doctor.text-empty", "no KEY: \"value\" entries found — the file contributes nothing.")));
            }
        }

        /// <summary>Soft typo detector against your own dumps (skipped when you have none).</summary>
        private static void CheckDumpsCrossReference(string packPath, string spritesRoot, List<Finding> f)
        {
            // Two dump locations are tried. The method is skipped entirely when neither exists.
            string primary = SpriteDumper.SpriteDumpPath, legacy = SpriteDumper.DumpPath;
            if (!Directory.Exists(primary) && !Directory.Exists(legacy)) return;

            foreach (string collection in Directory.GetDirectories(spritesRoot))
            {
                string cName = Path.GetFileName(collection);
                string cDir = Path.Combine(primary, cName);
                // The fallback is made per collection, so different collections may resolve to
                // different dump roots.
                if (!Directory.Exists(cDir)) cDir = Path.Combine(legacy, cName);
                if (!Directory.Exists(cDir))
                {
                    f.Add(new Finding(Severity.Info, "dumps-xref", Rel(packPath, collection), Say(Loc.T(
                        "#doctor.dumps-collection",
                        "collection '{0}' isn't in your Dumps/ — possible typo, or your dumps are partial."), cName)));
                    continue;
                }
                foreach (string mat in Directory.GetDirectories(collection))
                {
                    string mName = Path.GetFileName(mat);
                    // A Clips folder sits beside the materials and is not a material, so it is not
                    // looked up in the dumps.
                    if (string.Equals(mName, "Clips", StringComparison.OrdinalIgnoreCase)) continue;
                    string mDir = Path.Combine(cDir, mName);
                    if (!Directory.Exists(mDir))
                    {
                        f.Add(new Finding(Severity.Warn, "dumps-xref", Rel(packPath, mat), Say(Loc.T(
                            "#doctor.dumps-material", "material '{0}' isn't under Dumps/{1}/ — possible typo (or a deliberate instance-specific vanilla-texture path, which dumps don't key by)."), mName, cName)));
                        continue;
                    }
                    // Only PNGs directly inside the material folder are compared. Files in deeper
                    // folders are not.
                    foreach (string png in Directory.GetFiles(mat, "*.png"))
                    {
                        // The anchor tag and then the size tags are stripped, so a tagged file is
                        // compared by its bare sprite name.
                        string name = IOUtil.ParseAnchorTag(Path.GetFileNameWithoutExtension(png)).Name;
                        name = T2DUtil.ParseSizeTags(name, out _, out _);
                        if (!File.Exists(Path.Combine(mDir, name + ".png")))
                            f.Add(new Finding(Severity.Warn, "dumps-xref", Rel(packPath, png), Say(Loc.T(
                                "#doctor.dumps-sprite", "sprite '{0}' isn't in Dumps/{1}/{2}/ — possible typo in the sprite name."), name, cName, mName)));
                    }
                }
            }
        }

        // --- report ---

        private static string WriteReport(PackInfo pack, List<Finding> findings)
        {
            // Reports go to a fixed folder under BasePath, one file per sanitized pack name. Each
            // run overwrites the previous report.
            string dir = Path.Combine(Plugin.BasePath, "doctor-reports");
            IOUtil.EnsureDirectoryExists(dir);
            string file = Path.Combine(dir, T2DUtil.SanitizeForFilesystem(pack.Name) + ".txt");
            File.WriteAllText(file, BuildReport(pack, findings));
            return file;
        }
        private static string BuildReport(PackInfo pack, List<Finding> findings)
        {
            var sb = new StringBuilder();
            sb.AppendLine(Say(Loc.T("#doctor.report-title", "Stitchwork Pack Doctor — {0}"), pack.Name));
            sb.AppendLine(pack.Path);
            // The timestamp uses local time.
            sb.AppendLine($"{DateTime.Now:yyyy-MM-dd HH:mm}   Stitchwork {"0.9.1"}");
            sb.AppendLine();
            sb.AppendLine(Say(Loc.T("#doctor.report-result", "Result: {0} error(s), {1} warning(s), {2} note(s)"),
                Count(findings, Severity.Error), Count(findings, Severity.Warn), Count(findings, Severity.Info)));
            // The clean line appears only when there are no rows at all. The severity sections
            // below are then all skipped.
            if (findings.Count == 0)
                sb.AppendLine().AppendLine(Loc.T("#doctor.report-clean", "Clean bill of health — nothing to report."));

            // Sections always print in this order: errors, then warnings, then notes. Empty
            // sections are left out.
            foreach (Severity sev in new[] { Severity.Error, Severity.Warn, Severity.Info })
            {
                var group = findings.Where(x => x.Severity == sev).ToList();
                if (group.Count == 0) continue;
                sb.AppendLine();
                string title = sev == Severity.Error ? Loc.T("#doctor.report-errors", "ERRORS ({0})")
                             : sev == Severity.Warn ? Loc.T("#doctor.report-warnings", "WARNINGS ({0})")
                             : Loc.T("#doctor.report-notes", "NOTES ({0})");
                sb.AppendLine("═══ " + Say(title, group.Count) + " ═══");
                // GroupBy keeps rules in the order they first appear in the list, which follows
                // the order of checks in Scan.
                foreach (var byRule in group.GroupBy(x => x.Rule))
                {
                    foreach (var x in byRule.Take(MaxPerRule))
                        sb.AppendLine($"  [{x.Rule}] {x.RelPath}\n      {x.Message}");
                    // The overflow line carries the rule key and the number of rows cut off, such
                    // as 8 when there are 20 rows.
                    if (byRule.Count() > MaxPerRule)
                        sb.AppendLine($"  [{byRule.Key}] " + Say(
                            Loc.T("#doctor.report-more", "… and {0} more like this."), byRule.Count() - MaxPerRule));
                }
            }
            return sb.ToString();
        }

        // --- helpers ---

        /// <summary>First child whose name matches <paramref name="root"/> case-insensitively, or null.</summary>
        private static string FindRoot(string packPath, string root)
        {
            // Returns the first case-insensitive match in directory enumeration order. Callers
            // pass either the pack folder or a set folder.
            foreach (string dir in Directory.GetDirectories(packPath))
                if (string.Equals(Path.GetFileName(dir), root, StringComparison.OrdinalIgnoreCase))
                    return dir;
            return null;
        }

        private static IEnumerable<string> EnumerateNonWip(string root)
        {
            // A file is skipped when its path has a folder name ending in _WIP followed by either
            // separator. "Knight_WIP/a.png" is skipped, but "Knight/a_WIP.png" is kept.
            foreach (string file in Directory.GetFiles(root, "*.*", SearchOption.AllDirectories))
                if (file.IndexOf($"_WIP{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase) < 0 &&
                    file.IndexOf($"_WIP{Path.AltDirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase) < 0)
                    yield return file;
        }

        /// <summary>
        /// With no arguments the text is returned unformatted, so braces in such a message are
        /// never read as format items.
        /// </summary>
        private static string Say(string text, params object[] args)
            => args.Length == 0 ? text : string.Format(text, args);

        /// <summary>
        /// Expects full to start with root. Example: root "C:\P" and full "C:\P\Sprites\a.png" give
        /// "Sprites/a.png".
        /// </summary>
        private static string Rel(string root, string full)
            => full.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace('\\', '/');

        /// <summary>
        /// BuildReport lists its section order explicitly, so the order of these members does not
        /// decide the report layout.
        /// </summary>
        public enum Severity { Error, Warn, Info }

        public readonly struct Finding
        {
            public readonly Severity Severity;
            public readonly string Rule;
            public readonly string RelPath;
            public readonly string Message;
            /// <summary>The measurement behind the message, for a row that has
            /// one (light edges): how many it counts, out of how many it looked.
            /// Zero otherwise.</summary>
            public readonly int Count, Of;

            /// <summary>
            /// Count and Of default to zero. Only the light-edges row sets them.
            /// </summary>
            public Finding(Severity sev, string rule, string relPath, string message,
                           int count = 0, int of = 0) => (Severity, Rule, RelPath, Message, Count, Of) = (sev, rule, relPath, message, count, of);
        }
    }
}
