/*
 * Holds one pack's manifest fields, its enabled state, its own sets, its pack-level conditions and
 * the player's per-set states. EffectiveAuthor and DisplayName derive display values from an
 * "Author-Name" folder name and cache them on first read. EvaluateDnf is shared by the pack's
 * conditions and by each set's user conditions. SetStatesKey reduces the user states to a string
 * for change detection. CloneWith combines this pack's fixed fields with another instance's
 * mutable state.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Stitchwork.Packs
{
    /// <summary>A pack: its manifest fields, its state and its conditions.</summary>
    public class PackInfo
    {
        public string Path { get; }
        public string Name { get; }
        public string Author { get; }

        // The author to show: the declared one, or, for an "Author-Name" folder, the part of the
        // folder name before the dash. Customizer packs get none.
        private string _effAuthor;
        private bool _effAuthorComputed;
        /// <summary>
        /// A flag is needed because null is a valid cached result; the tuple assigns both fields
        /// and yields the computed author as Item1.
        /// </summary>
        public string EffectiveAuthor => _effAuthorComputed ? _effAuthor : (_effAuthor = ComputeEffectiveAuthor(), _effAuthorComputed = true).Item1;

        private string ComputeEffectiveAuthor()
        {
            if (!string.IsNullOrEmpty(Author)) return Author;                  // The manifest names the author itself
            if (Source == PackSource.Customizer) return null;                  // Their folder name is their own
            // The folder that contains Path is the one read, so for a Path inside
            // "Alice-Dark_Knight" the folder is "Alice-Dark_Knight".
            string folder = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(Path));
            if (string.IsNullOrEmpty(folder)) return null;
            int dash = folder.IndexOf('-');
            // Only the first dash counts; "-Knight" and "Alice-" give no author, while
            // "Jo-Ann-Skins" gives "Jo".
            if (dash <= 0 || dash >= folder.Length - 1) return null;
            if (char.IsDigit(folder.Substring(dash + 1)[0])) return null;      // A date, "2026-02-05"
            return folder.Substring(0, dash);
        }

        // The name to show: the pack's name, or, when that is the "Author-Name" folder name,
        // the part after the author.
        private string _displayName;
        public string DisplayName
        {
            get
            {
                if (_displayName != null) return _displayName;

                // A pack that declares its author, or has none, keeps its name.
                if (!string.IsNullOrEmpty(Author) || EffectiveAuthor == null) return _displayName = Name;

                // A name that is only the "Author-Name" folder name loses the author.
                string folder = System.IO.Path.GetFileName(
                    System.IO.Path.GetDirectoryName(Path));
                // A manifest name that differs from the folder name, ignoring case, is kept as
                // written.
                if (!string.Equals(Name, folder, System.StringComparison.OrdinalIgnoreCase))
                    return _displayName = Name;

                // EffectiveAuthor is the folder prefix here, since a declared author returned
                // earlier: folder "Alice-Dark_Knight" skips "Alice-" and shows "Dark Knight".
                return _displayName = folder.Substring(EffectiveAuthor.Length + 1)
                    .Replace('_', ' ');
            }
        }
        public string Version { get; }
        public string Description { get; }
        public string CoverField { get; }

        public bool IsEnabled { get; set; }
        public PackSource Source { get; }

        // The pack's own sets.
        internal PackRules Rules { get; set; }
        internal bool HasSets => Rules != null && Rules.Sets.Count > 0;
        /// <summary>The folders of this pack's sets that are on, set by PackManager.EvaluateSets.</summary>
        internal List<string> ActiveSetRoots { get; set; } = new List<string>();

        // The identity, from the author and the name, free of the characters used as separators.
        private string _stableId;
        /// <summary>
        /// Author "Alice" and Name "Dark|Knight" give "Alice/Dark_Knight"; an empty author gives
        /// just the sanitized name.
        /// </summary>
        public string StableId => _stableId ?? (_stableId = SanitizeId(
            string.IsNullOrEmpty(Author) ? Name : Author + "/" + Name));

        private static string SanitizeId(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // These are the same characters SetStatesKey uses as separators; null or empty input
            // gives "".
            return s.Replace('|', '_').Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        }

        public PackStats Stats { get; set; }
        public ReloadTrigger ReloadTrigger { get; set; }

        // The pack's logic gating.
        public List<PackCondition> Conditions { get; set; } = new List<PackCondition>();
        public bool HasConditions => Conditions.Count > 0;

        // The user's preferences per set: an ON state with conditions, and an OFF state.
        // Consulted with the pack's logic.
        public Dictionary<string, SetUserState> SetStates { get; set; }
            = new Dictionary<string, SetUserState>(System.StringComparer.OrdinalIgnoreCase);

        // SetStates as a token for change detection: anything that can change the render, no more.
        internal string SetStatesKey() => string.Join("\n",
            SetStates.Where(kv => !kv.Value.IsDefault).OrderBy(kv => kv.Key, System.StringComparer.OrdinalIgnoreCase)
                .Select(kv => $"{kv.Key}|{kv.Value.Off}|{string.Join("\t", kv.Value.Conditions.Select(c => c.Serialize()))}"));

        // Whether the pack's logic holds on the given scene. Conditions joined by And bind
        // tighter than those joined by Or.
        public bool EvaluateConditions(string sceneName, IReadOnlyList<PackInfo> allPacks) =>
            EvaluateDnf(Conditions, sceneName, allPacks);

        // A disjunction of conjunctions: an Or join, or the last condition, ends a clause.
        internal static bool EvaluateDnf(List<PackCondition> conditions, string sceneName, IReadOnlyList<PackInfo> allPacks)
        {
            // An empty list holds, so a pack or set without conditions always applies.
            if (conditions.Count == 0) return true;
            bool any = false, all = true;
            for (int i = 0; i < conditions.Count; i++)
            {
                // Every condition is evaluated, even after its clause has already failed.
                all &= conditions[i].Evaluate(sceneName, allPacks);
                // For A(And) B(Or) C the result is (A and B) or C: B's Or ends the first clause
                // and the last condition ends the second, so the last JoinNext is never read.
                if (i == conditions.Count - 1 || conditions[i].JoinNext == LogicJoin.Or)
                {
                    if (all) any = true;          // A clause holds
                    all = true;                   // Next clause
                }
            }
            return any;
        }

        /// <summary>The user's setting for a set: a set without one is allowed.</summary>
        internal bool UserAllows(string set, string sceneName, System.Collections.Generic.IReadOnlyList<PackInfo> allPacks)
        {
            // A set with no entry is allowed; the lookup ignores case when the dictionary uses the
            // default OrdinalIgnoreCase comparer.
            if (!SetStates.TryGetValue(set, out var s)) return true;
            // Off wins over any conditions, and an empty condition list counts as true.
            return !s.Off && EvaluateDnf(s.Conditions, sceneName, allPacks);
        }

        public PackInfo(
            string path, string name, PackSource source, string author = null,
            string version = null, string description = null, string coverField = null)
        {
            Path = path;
            Name = name;
            Source = source;
            Author = author;
            Version = version;
            Description = description;
            CoverField = coverField;
        }

        /// <summary>
        /// Copies its own state, so the result differs from this instance only in holding new
        /// condition lists and set-state dictionary.
        /// </summary>
        public PackInfo Clone() => CloneWith(this);

        public PackInfo CloneWith(PackInfo state)
        {
            // Path, names, Stats and Rules come from this instance as they are, while IsEnabled,
            // conditions, ReloadTrigger and set states come from state, rebuilt from each
            // element's Clone.
            return new PackInfo(Path, Name, Source, Author, Version, Description, CoverField)
            {
                IsEnabled = state.IsEnabled,
                Stats = Stats,
                Conditions = state.Conditions.Select(c => c.Clone()).ToList(),
                ReloadTrigger = state.ReloadTrigger,
                Rules = Rules,
                SetStates = state.SetStates.ToDictionary(kv => kv.Key, kv => kv.Value.Clone(),
                    System.StringComparer.OrdinalIgnoreCase)
            };
        }
    }

    /// <summary>A set's player state: off, or on with its conditions.</summary>
    public sealed class SetUserState
    {
        public bool Off { get; set; }
        /// <summary>Nothing that can change the render.</summary>
        public bool IsDefault => !Off && Conditions.Count == 0;
        public List<PackCondition> Conditions { get; set; } = new List<PackCondition>();
        /// <summary>
        /// The clone gets its own list, so adding or removing conditions on it leaves the source
        /// list unchanged.
        /// </summary>
        public SetUserState Clone() => new SetUserState
        {
            Off = Off,
            Conditions = Conditions.Select(c => c.Clone()).ToList()
        };
    }
}
