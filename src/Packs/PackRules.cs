/*
 * Loads one pack's rule inputs from disk and turns them into sets that can be evaluated. Load
 * reads conditions.json into a registry, records which conditions can never hold, lists the Sets
 * subfolders and their files, and builds Source from the raw text and folder names. Bind must
 * follow Load: it resolves each set's condition through a RuleScope, records findings, and
 * recomputes Overlaps. Evaluate then returns one bool for each bound set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stitchwork.Util;

namespace Stitchwork.Packs;

/// <summary>
/// The loaded contents of one pack's Stitchwork/ folder.
/// </summary>
/// <remarks>
/// Load reads the two kinds of file: conditions.json and the folder names under Sets/.
/// Bind then decides what each set's condition means, since a condition can name
/// another pack's condition; it can be run again, and drops the findings of the previous run.
/// </remarks>
internal sealed class PackRules
{
    public const string SetsFolder = "Sets";

    /// <summary>The set folders, sorted, even ones with no rule and even empty ones.</summary>
    public readonly List<string> Folders = new();

    public readonly List<RuleSet> Sets = new();
    public readonly List<RuleFinding> Findings = new();

    /// <summary>Files keyed by folder name then by relative path.</summary>
    public readonly Dictionary<string, Dictionary<string, string>> SetFiles = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<RuleOverlap.SetOverlap> Overlaps = new();
    /// <summary>
    /// Filled only by Load: it pairs a condition name with the first clash showing that the
    /// condition can never be true. Bind leaves it untouched.
    /// </summary>
    public readonly List<(string Set, RuleOverlap.Clash Ran)> NeverTrue = new();

    public string PackRoot;
    public RuleRegistry Registry;
    public string Source;
    /// <summary>
    /// Holds the number of findings Load produced. It stays -1 until the first Bind records it.
    /// </summary>
    private int _loadFindings = -1;

    public IReadOnlyDictionary<string, string> FilesOf(string set)
    {
        // A folder that was unreadable or never listed gets RuleOverlap.NoFiles rather than null.
        if (!SetFiles.TryGetValue(set, out var all)) return RuleOverlap.NoFiles;
        IReadOnlyDictionary<string, string> r = all;
        return r;
    }

    /// <summary>Null when the pack has neither a conditions.json nor a Sets folder.</summary>
    public static PackRules Load(string packRoot)
    {
        string file = Path.Combine(packRoot, "conditions.json");
        string setsRoot = Path.Combine(packRoot, SetsFolder);

        bool hasFile = File.Exists(file);
        bool hasSets = Directory.Exists(setsRoot);
        if (!hasFile && !hasSets) return null;

        PackRules set = new PackRules { PackRoot = packRoot };

        string text = null;
        if (hasFile)
        {
            try
            {
                text = File.ReadAllText(file);
                // Only read and access failures are caught below, so any other exception from
                // parsing propagates out of Load.
                set.Registry = RuleRegistry.Parse(text, "conditions.json");
                set.Findings.AddRange(set.Registry.Findings);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                set.Findings.Add(new RuleFinding(RuleSeverity.Error, "conditions.json", Loc.Key("cannot be read: {0}"), e.Message));
            }
        }

        if (set.Registry != null)
        {
            foreach (var def in set.Registry.Conditions.Values)
            {
                var proof = RuleOverlap.NeverHolds(def.Node);
                // A never-holds result is recorded only when it carries a first clash to report.
                if (proof.Never && proof.First.HasValue)
                    set.NeverTrue.Add((def.Name, proof.First.Value));
            }
        }

        if (hasSets)
        {
            try
            {
                // Only the last path segment is kept, so Folders holds bare names.
                foreach (var dir in Directory.GetDirectories(setsRoot)) set.Folders.Add(Path.GetFileName(dir));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                set.Findings.Add(new RuleFinding(RuleSeverity.Error, SetsFolder + "/", Loc.Key("cannot be read: {0}"), e.Message));
            }

            // The sort runs even if listing failed, so Folders is always case-insensitively
            // ordered. For example, "alpha" comes before "Beta".
            set.Folders.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (var folder in set.Folders)
            {
                // An unreadable folder stays in Folders but has no SetFiles entry.
                try { set.SetFiles[folder] = RuleOverlap.ListFiles(Path.Combine(setsRoot, folder)); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    set.Findings.Add(new RuleFinding(RuleSeverity.Error, SetsFolder + "/" + folder + "/", Loc.Key("cannot be read: {0}"), e.Message));
                }
            }
        }

        // A null text concatenates as empty. For example, text "{}" with folders A and B gives
        // "{}\n|A|B", so the string changes when either input changes.
        set.Source = text + "\n|" + string.Join("|", set.Folders);
        return set;
    }

    /// <summary>
    /// Decide what every set's condition means, looking in this pack, another installed pack
    /// or Stitchwork's own conditions.
    /// </summary>
    public void Bind(RuleScope scope, string packName)
    {
        // Later Binds truncate back to this count, so load errors survive while the previous
        // Bind's findings are dropped.
        if (_loadFindings < 0) _loadFindings = Findings.Count;
        Findings.RemoveRange(_loadFindings, Findings.Count - _loadFindings);
        Sets.Clear();

        // Holds every listed set name, even one with no folder, so the implicit pass below never
        // turns that folder into a second set.
        var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (Registry != null)
        {
            foreach (var def in Registry.Sets)
            {
                listed.Add(def.Name);
                // The match ignores case, but the set takes the folder's own spelling as its name.
                string folder = Folders.FirstOrDefault(f => string.Equals(f, def.Name, StringComparison.OrdinalIgnoreCase));
                if (folder == null)
                {
                    Findings.Add(new RuleFinding(RuleSeverity.Warning, "sets." + def.Name,
                        Loc.Key("no folder {0}/{1}/: the set has no files"), SetsFolder, def.Name));
                    continue;
                }

                Sets.Add(Make(scope, packName, folder, def.When, false));
            }

            foreach (var def in Registry.Conditions.Values)
            {
                // This only warns. Resolution is still left to the scope.
                if (scope.BuiltIn != null && scope.BuiltIn.Conditions.ContainsKey(def.Name))
                {
                    Findings.Add(new RuleFinding(RuleSeverity.Warning, "conditions." + def.Name,
                        Loc.Key("this name is built into Stitchwork: this pack uses its own definition, and publishes nothing")));
                }
            }
        }

        foreach (var folder in Folders)
        {
            if (listed.Contains(folder)) continue;
            // A folder becomes an implicit set only when its name is a valid condition name that
            // the scope knows. The folder name itself then serves as the condition.
            if (!RuleRegistry.IsName(folder) || !scope.Knows(Registry, folder))
                Findings.Add(new RuleFinding(RuleSeverity.Note, SetsFolder + "/" + folder + "/",
                    Loc.Key("no listed set and no condition by this name: nothing switches it on")));
            else
                Sets.Add(Make(scope, packName, folder, folder, true));
        }

        foreach (var set in Sets)
        {
            // Unresolved sets remain in Sets, so they still take part in Evaluate and in the
            // overlap check.
            if (set.Kind == RuleNameKind.Unknown)
            {
                Findings.Add(new RuleFinding(RuleSeverity.Error, "sets." + set.Name,
                    Loc.Key("No condition is named {0}, in this pack, another pack or Stitchwork: this set stays off."),
                    set.When));
            }
        }

        Overlaps.Clear();
        // Overlaps are rebuilt from the current Sets on each Bind, pairing each set with its file
        // listing from Load.
        Overlaps.AddRange(RuleOverlap.Overlaps(Sets.Select(s => new RuleOverlap.SetPart(s.Name, s.Node, FilesOf(s.Name))).ToList()));
    }

    private RuleSet Make(RuleScope scope, string packName, string folder, string when, bool implicitSet)
    {
        // Resolve returns the node and reports, through out parameters, what kind of name matched
        // and who publishes it.
        RuleNode node = scope.Resolve(Registry, packName, when, out var kind, out var publisher);
        return new RuleSet
        {
            Name = folder,
            Root = Path.Combine(PackRoot, SetsFolder, folder),
            When = when,
            Implicit = implicitSet,
            Kind = kind,
            Publisher = publisher,
            Node = node,
            Proof = RuleOverlap.NeverHolds(node),
        };
    }

    /// <summary>True when at least one scene-relative condition is what switches a set on.</summary>
    public bool AnyInScene => Sets.Any(s => s.Node.InScene);

    /// <summary>In Sets order.</summary>
    public bool[] Evaluate(IRuleState state)
    {
        var outcome = new bool[Sets.Count];
        // Entry i answers for Sets[i]. Before any Bind, Sets is empty and so is the result.
        for (int i = 0; i < outcome.Length; i++) outcome[i] = Sets[i].Node.Evaluate(state);
        return outcome;
    }
}
