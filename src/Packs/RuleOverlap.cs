using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Stitchwork.Packs {
    /// <summary>
    /// Whether two rules can never both hold. The proof is conservative:
    /// a conjunct pair that might hold together counts as overlap. Also
    /// keys and lists the content files a pack ships and measures how
    /// ordered sets share them.
    /// </summary>
    internal static class RuleOverlap {
        /// <summary>
        /// The content folders a pack may ship and every extension the
        /// loader picks up from each. FileKey answers into those and
        /// nowhere else.
        /// </summary>
        public static readonly string[] ContentFolders = {
            "Sprites", "Spritesheets", "Sounds", "Videos", "Text", "Fonts",
            "Recolor"
        };

        /// <summary>
        /// Looked up with a lowercased folder name, which works only because this table ignores
        /// case.
        /// </summary>
        private static readonly Dictionary<string, string[]> LoadedExtensions =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase) {
                ["Sprites"] = new[] { ".png" },
                ["Spritesheets"] = new[] { ".png" },
                ["Sounds"] = new[] {
                    ".ogg", ".wav", ".mp3", ".aiff", ".aif"
                },
                ["Videos"] = new[] {
                    ".mp4", ".webm", ".ogv", ".mov", ".avi", ".m4v", ".mpg",
                    ".mpeg", ".wmv"
                },
                ["Text"] = new[] { ".yml" },
                ["Fonts"] = new[] { ".ttf", ".otf" },
                ["Recolor"] = new[] { ".txt" }
            };

        /// <summary>
        /// Expanded to DNF is exponential, so a rule this wide goes
        /// unstudied rather than expanded.
        /// </summary>
        public const int GroupLimit = 64;

        /// <summary>
        /// Scene leaves become Choice facts on this subject, which is how Contradict spots a scene
        /// pin meeting a scene-contains fact.
        /// </summary>
        private const string SceneSubject = "scene";

        /// <summary>
        /// True when no configuration satisfies both rules at once, as
        /// proven structurally by <see cref="NeverHolds"/>.
        /// </summary>
        public static bool Exclusive(RuleNode a, RuleNode b) {
            // Both rules under one conjunction, so a clash in every DNF group means no
            // configuration meets both.
            RuleNode both = new RuleAll(new RuleNode[] { a, b });
            // A rule too wide to expand yields Never false, so it counts as overlap.
            return NeverHolds(both).Never;
        }

        /// <summary>One leaf in DNF, negation preserved.</summary>
        internal readonly struct SignedLeaf {
            public readonly RuleNode Node;
            public readonly bool Negated;

            public SignedLeaf(RuleNode node, bool negated) {
                Node = node;
                Negated = negated;
            }

            public override string ToString() {
                return Negated ? "not(" + Node + ")" : Node.ToString();
            }
        }

        /// <summary>
        /// The first contradictory leaf pair found in a DNF group.
        /// </summary>
        internal readonly struct Clash {
            public readonly SignedLeaf A;
            public readonly SignedLeaf B;
            public Clash(SignedLeaf a, SignedLeaf b) {
                A = a;
                B = b;
            }
        }

        internal sealed class Proof {
            public bool Never;
            /// <summary>
            /// One entry per DNF group, in expansion order, null where that group found no clash.
            /// </summary>
            public readonly List<Clash?> Groups = new List<Clash?>();
            public Clash? First {
                get {
                    foreach (Clash? g in Groups) if (g != null) return g;
                    return null;
                }
            }
        }

        /// <summary>
        /// The structural proof behind Exclusive: every DNF group holds
        /// some contradictory leaf pair.
        /// </summary>
        public static Proof NeverHolds(RuleNode n) {
            Proof p = new Proof();
            const bool negated = false;
            List<List<SignedLeaf>> groups = Expand(n, negated);
            // Past GroupLimit the proof stays empty with Never false.
            if (groups == null) return p;

            // With no groups at all (a rule that is constantly false) this stays true, so Never
            // holds vacuously.
            bool all = true;
            foreach (List<SignedLeaf> group in groups) {
                Clash? hit = FirstClash(group);
                p.Groups.Add(hit);
                if (hit == null) all = false;
            }
            p.Never = all;
            return p;
        }

        /// <summary>
        /// Leaves of the DNF form with their negation sign, or null when
        /// expansion would weigh more than <see cref="GroupLimit"/> groups.
        /// </summary>
        private static List<List<SignedLeaf>> Expand(RuleNode n, bool negated) {
            // Negation is pushed down by flipping the sign, so only leaves ever carry it.
            if (n is RuleNot neg) return Expand(neg.Item, !negated);
            if (n is RuleConst c) {
                // A constant equal to the sign is false: no group. Otherwise it is true: one empty
                // group that always holds.
                if (c.Value == negated) return new List<List<SignedLeaf>>();
                return new List<List<SignedLeaf>> { new List<SignedLeaf>() };
            }
            if (n is RuleAll all) {
                // De Morgan: not(all) is any of the negated items, and not(any) is all of them
                // negated.
                return negated ? Or(all.Items, true) : And(all.Items, false);
            }
            if (n is RuleAny any) {
                return negated ? And(any.Items, true) : Or(any.Items, false);
            }
            // Any other node is a leaf, kept whole with its sign.
            return new List<List<SignedLeaf>> {
                new List<SignedLeaf> { new SignedLeaf(n, negated) }
            };
        }

        /// <summary>
        /// The union of the children's groups, or null past
        /// <see cref="GroupLimit"/>.
        /// </summary>
        private static List<List<SignedLeaf>> Or(RuleNode[] items, bool negated) {
            List<List<SignedLeaf>> o = new List<List<SignedLeaf>>();
            foreach (RuleNode x in items) {
                List<List<SignedLeaf>> g = Expand(x, negated);
                if (g == null) return null;
                o.AddRange(g);
                // Checked after each child, so the limit is never passed by more than one child's
                // groups.
                if (o.Count > GroupLimit) return null;
            }
            return o;
        }

        private static List<List<SignedLeaf>> And(RuleNode[] items, bool negated) {
            // One empty group is the identity of the cross product: no items means always true.
            List<List<SignedLeaf>> acc = new List<List<SignedLeaf>> {
                new List<SignedLeaf>()
            };
            foreach (RuleNode x in items) {
                List<List<SignedLeaf>> g = Expand(x, negated);
                // The product is checked before building, in long to avoid overflow; 8 groups
                // times 9 is 72, past 64, so null. A child with no groups empties acc.
                if (g == null || (long)acc.Count * g.Count > GroupLimit) return null;
                List<List<SignedLeaf>> next =
                    new List<List<SignedLeaf>>();
                foreach (List<SignedLeaf> a in acc)
                foreach (List<SignedLeaf> b in g) {
                    // A fresh list per pair, so groups never share leaf lists.
                    List<SignedLeaf> m = new List<SignedLeaf>(a);
                    m.AddRange(b);
                    next.Add(m);
                }
                acc = next;
            }
            return acc;
        }

        private static Clash? FirstClash(List<SignedLeaf> group) {
            // Each fact is computed once per leaf, not once per pair.
            Fact[] facts = new Fact[group.Count];
            for (int i = 0; i < facts.Length; i++) facts[i] = FactOf(group[i]);
            for (int i = 0; i < group.Count; i++)
            for (int j = i + 1; j < group.Count; j++) {
                if (Contradict(group[i], facts[i], group[j], facts[j])) {
                    return new Clash(group[i], group[j]);
                }
            }
            return null;
        }

        private static Fact FactOf(SignedLeaf leaf) {
            bool neg = leaf.Negated;
            switch (leaf.Node) {
                case RuleLeafNode l when l.Type == ConditionType.Scene:
                    // A positive scene pins the name (Only). A negated one only excludes it.
                    return Fact.Choice(SceneSubject, l.Value, !neg, false);
                case RuleLeafNode l when l.Type == ConditionType.SceneContains:
                    return Fact.SceneHas(l.Value, neg);
                case RuleLeafNode l when l.Type == ConditionType.CrestEquipped:
                    return Fact.Crest(RuleLeaf.CrestId(l.Value), neg);
                case RuleLeafNode l when l.Type == ConditionType.NailUpgrade:
                    string w;
                    // A negative rank means the value did not parse, so no fact.
                    int rank = RuleLeaf.SplitNeedle(l.Value, out w);
                    return rank < 0 ? new Fact()
                        : Fact.Range("needle", neg ? Not(w) : w, rank, true, false);
                case RuleLeafNode l when l.Type == ConditionType.PlayerData:
                    string field;
                    string op;
                    string value;
                    // An unparsed field expression gives no fact and can clash only by its text.
                    if (!RuleLeaf.TryParseFieldExpr(l.Value, out field, out op, out value)) {
                        return new Fact();
                    }

                    double d;
                    if (!Number(value, out d)) return new Fact();
                    // A negated read is allowed to hold when the field is unset.
                    return Fact.Range("pd:" + field, neg ? Not(op) : op, d,
                        false, neg);
                case RuleLeafNode l when l.Type == ConditionType.Game:
                    return GameFact(l.Value, neg);
                // Only a variable with an operator and a numeric value gives a fact.
                case RuleVariable v when v.Op != null && Number(v.Value, out double t):
                    string wop = RuleVariable.Symbol(v.Op);
                    return Fact.Range("var:" + v.Path, neg ? Not(wop) : wop, t,
                        false, neg);
                default:
                    return new Fact();
            }
        }

        /// <summary>
        /// Game subjects: a flag is an on/off choice, a choice subject
        /// pins a value, anything else is compared as a whole number.
        /// </summary>
        private static Fact GameFact(string value, bool neg) {
            GameSubjects.Leaf leaf;
            string error;
            object[] args;
            if (!GameSubjects.TryParse(value, out leaf, out error,
                    out args)) return new Fact();

            GameSubject s = leaf.Subject;
            if (s.Kind == SubjectKind.Flag) {
                // A flag is the value "on". Negated, it excludes "on" and may hold when unset.
                return Fact.Choice("flag:" + (leaf.Field ?? s.Id), "on", !neg, neg);
            }
            if (s.Kind == SubjectKind.Choice) {
                // Parsed as (Op == "==") != neg: pinned when "==" is unnegated or "!=" is negated.
                return Fact.Choice("game:" + s.Id, leaf.Target,
                    leaf.Op == "==" != neg, neg);
            }
            double d;
            if (!Number(leaf.Target, out d)) return new Fact();
            return Fact.Range("game:" + s.Id, neg ? Not(leaf.Op) : leaf.Op, d,
                true, neg);
        }

        /// <summary>
        /// Invariant culture, so "1.5" parses the same under any locale.
        /// </summary>
        private static bool Number(string s, out double d) {
            return double.TryParse(s, NumberStyles.Float,
                CultureInfo.InvariantCulture, out d);
        }

        private static string Not(string op) {
            switch (op) {
                case ">=": return "<";
                case ">": return "<=";
                case "<=": return ">";
                case "<": return ">=";
                case "!=": return "==";
                // Every other operator, "==" included, negates to "!=".
                default: return "!=";
            }
        }

        /// <summary>
        /// What a leaf asserts, as far as the solver can tell.
        /// </summary>
        private enum FactKind { None, Choice, SceneHas, Crest, Range }

        private readonly struct Fact {
            public readonly FactKind Kind;
            public readonly string Subject;
            public readonly string Value;
            public readonly bool Negated;
            /// <summary>
            /// True pins Subject to Value, false excludes Value.
            /// </summary>
            public readonly bool Only;
            // Set for negated reads: two such facts are never taken to clash.
            public readonly bool NullOk;
            /// <summary>
            /// Set when the subject only takes whole numbers, so Meet needs an integer in common.
            /// </summary>
            public readonly bool Whole;
            public readonly double Target;

            private Fact(FactKind kind, string subject, string value,
                    bool negated, bool only, bool nullOk, bool whole,
                    double target) {
                Kind = kind;
                Subject = subject;
                // Null becomes empty so later string calls never see null.
                Value = value ?? "";
                Negated = negated;
                Only = only;
                NullOk = nullOk;
                Whole = whole;
                Target = target;
            }

            public static Fact Choice(string subject, string value, bool only,
                    bool nullOk) {
                return new Fact(FactKind.Choice, subject, value, false, only,
                    nullOk, false, 0);
            }

            public static Fact SceneHas(string part, bool negated) {
                return new Fact(FactKind.SceneHas, SceneSubject, part, negated,
                    false, false, false, 0);
            }

            public static Fact Crest(string id, bool negated) {
                return new Fact(FactKind.Crest, "crest", id, negated, false,
                    false, false, 0);
            }

            public static Fact Range(string subject, string op, double target,
                    bool whole, bool nullOk) {
                // For ranges, Value holds the operator and Target the bound.
                return new Fact(FactKind.Range, subject, op, false, false,
                    nullOk, whole, target);
            }
        }

        /// <summary>
        /// Whether two leaves, with their facts, exclude each other.
        /// </summary>
        private static bool Contradict(SignedLeaf a, Fact fa, SignedLeaf b,
                Fact fb) {
            // A leaf and its own negation clash whatever their facts, unless their text cannot
            // tell them apart.
            if (a.Negated != b.Negated && Comparable(a.Node)
                    && string.Equals(a.Node.ToString(), b.Node.ToString(),
                        StringComparison.Ordinal)) return true;
            if (fa.Kind == FactKind.None || fb.Kind == FactKind.None) return false;
            // Kinds differ here, so this pairing is tried in both orders before the same-kind
            // check.
            if (fa.Kind == FactKind.Choice && fb.Kind == FactKind.SceneHas
                    && fa.Subject == SceneSubject) {
                return SceneClash(fa, fb);
            }
            if (fb.Kind == FactKind.Choice && fa.Kind == FactKind.SceneHas
                    && fb.Subject == SceneSubject) {
                return SceneClash(fb, fa);
            }
            if (fa.Kind != fb.Kind) return false;
            if (!string.Equals(fa.Subject, fb.Subject,
                    StringComparison.Ordinal)) return false;
            switch (fa.Kind) {
                case FactKind.Choice: return ChoiceClash(fa, fb);
                case FactKind.Crest: return CrestClash(fa, fb);
                case FactKind.Range: return RangeClash(fa, fb);
                case FactKind.SceneHas:
                    // The same text, contained and not contained.
                    return fa.Negated != fb.Negated
                        && string.Equals(fa.Value, fb.Value,
                            StringComparison.OrdinalIgnoreCase);
                default: return false;
            }
        }

        /// <summary>
        /// A leaf whose two polarities can be told apart by its text.
        /// Unknown leaves cannot.
        /// </summary>
        private static bool Comparable(RuleNode n) {
            RuleLeafNode l = n as RuleLeafNode;
            return l == null || l.Type != ConditionType.Unknown;
        }

        /// <summary>
        /// Two facts that both admit an unset value can both hold, so
        /// they never clash.
        /// </summary>
        private static bool BothHoldOnNothing(Fact a, Fact b) {
            return a.NullOk && b.NullOk;
        }

        private static bool ChoiceClash(Fact a, Fact b) {
            if (BothHoldOnNothing(a, b)) return false;
            // Two pins clash on different values, and a pin and an exclusion on the same one. Two
            // exclusions never clash.
            bool same = string.Equals(a.Value, b.Value,
                StringComparison.OrdinalIgnoreCase);
            if (a.Only && b.Only) return !same;
            if (a.Only != b.Only) return same;
            return false;
        }

        /// <summary>
        /// A pinned scene name against a scene-contains fact: they clash
        /// when the name's containing the text goes against the fact's sign.
        /// </summary>
        private static bool SceneClash(Fact scene, Fact has) {
            // A scene that is only excluded says nothing about what the current name contains.
            if (!scene.Only) return false;
            bool contains = scene.Value.IndexOf(has.Value,
                StringComparison.OrdinalIgnoreCase) >= 0;
            // Scene "Town_01" contains "Town": a positive contains-fact agrees, a negated one
            // clashes.
            return has.Negated ? contains : !contains;
        }

        private static bool CrestClash(Fact a, Fact b) {
            // Two negations can always hold together. Two positives clash
            // unless either crest matches the other; a positive and a
            // negation clash when the positive matches the negated one.
            if (a.Negated && b.Negated) return false;
            if (!a.Negated && !b.Negated) {
                return !RuleLeaf.CrestMatches(a.Value, b.Value)
                    && !RuleLeaf.CrestMatches(b.Value, a.Value);
            }
            // A positive against a negation: clash when the positive crest matches the negated
            // one.
            Fact pos = a.Negated ? b : a;
            Fact neg = a.Negated ? a : b;
            return RuleLeaf.CrestMatches(pos.Value, neg.Value);
        }

        /// <summary>
        /// Whether two numeric conditions leave no value in common, each
        /// side's allowed set decomposed into spans and intersected.
        /// </summary>
        private static bool RangeClash(Fact a, Fact b) {
            if (BothHoldOnNothing(a, b)) return false;
            // Any pair of spans that meets leaves a value both can take.
            foreach (Span sa in Spans(a.Value, a.Target)) {
                foreach (Span sb in Spans(b.Value, b.Target)) {
                    if (Meet(sa, sb, a.Whole)) return false;
                }
            }
            return true;
        }

        private static Span[] Spans(string op, double t) {
            switch (op) {
                case ">=": return new[] { new Span(t, true, double.PositiveInfinity, false) };
                case ">": return new[] { new Span(t, false, double.PositiveInfinity, false) };
                case "<=": return new[] { new Span(double.NegativeInfinity, false, t, true) };
                case "<": return new[] { new Span(double.NegativeInfinity, false, t, false) };
                // "!=" is two open spans on either side of the target.
                case "!=": return new[] {
                    new Span(double.NegativeInfinity, false, t, false),
                    new Span(t, false, double.PositiveInfinity, false)
                };
                // "==" and any other operator become the single point t.
                default: return new[] { new Span(t, true, t, true) };
            }
        }

        private readonly struct Span {
            public readonly double Lo;
            public readonly double Hi;
            public readonly bool LoIn;
            public readonly bool HiIn;
            public Span(double lo, bool loIn, double hi, bool hiIn) {
                Lo = lo;
                LoIn = loIn;
                Hi = hi;
                HiIn = hiIn;
            }
        }

        /// <summary>
        /// Whether two spans meet; with whole, only on an integer.
        /// </summary>
        private static bool Meet(Span a, Span b, bool whole) {
            double lo = Math.Max(a.Lo, b.Lo);
            double hi = Math.Min(a.Hi, b.Hi);
            // The tighter bound decides inclusion. On a tie, both sides must include it.
            bool loIn = a.Lo == b.Lo ? a.LoIn && b.LoIn
                : a.Lo > b.Lo ? a.LoIn : b.LoIn;
            bool hiIn = a.Hi == b.Hi ? a.HiIn && b.HiIn
                : a.Hi < b.Hi ? a.HiIn : b.HiIn;
            if (whole) {
                // Open 2.5 gives first 3, open 3 gives 4. Open hi 5 gives last 4. So (3,4) open
                // meets no integer.
                double first = loIn ? Math.Ceiling(lo) : Math.Floor(lo) + 1;
                double last = hiIn ? Math.Floor(hi) : Math.Ceiling(hi) - 1;
                return first <= last;
            }
            return lo < hi || (lo == hi && loIn && hiIn);
        }

        /// <summary>
        /// The lookup key of the file a pack's relative path names, or null
        /// when it is outside the content folders, under a _WIP name or of
        /// an extension the loader does not pick up.
        /// </summary>
        public static string FileKey(string rel) {
            // Backslashes are normalised. Null becomes a single part and is rejected below.
            string[] parts = (rel ?? "").Replace('\\', '/').Split('/');
            // At least a content folder and a file name, the folder matched in any case.
            if (parts.Length < 2 || !ContentFolders.Any(f => string.Equals(f, parts[0],
                    StringComparison.OrdinalIgnoreCase))) return null;
            // Any segment ending in _WIP, in any case, excludes the file.
            if (parts.Any(p => p.EndsWith("_WIP", StringComparison.OrdinalIgnoreCase)))
                return null;

            string folder = parts[0].ToLowerInvariant();
            string file = parts[parts.Length - 1];
            int dot = file.LastIndexOf('.');
            // The extension is compared with its dot, in any case, so "a.PNG" is loaded.
            if (dot < 0 || !LoadedExtensions[folder].Contains(file.Substring(dot),
                    StringComparer.OrdinalIgnoreCase)) return null;

            if (folder == "sprites" && !string.Equals(parts[1], "T2D",
                    StringComparison.OrdinalIgnoreCase)) {
                parts[parts.Length - 1] = WithoutAnchorTag(file.Substring(0, dot))
                    + file.Substring(dot);
            }
            // Subfolders are dropped too: Sounds/A/x.ogg and Sounds/B/x.wav share the key
            // sounds/x.
            if (folder == "sounds" || folder == "videos") {
                // Keyed by stem, whatever extension was packed.
                string stem = dot > 0 ? file.Substring(0, dot) : file;
                return folder + "/" + stem.ToLowerInvariant();
            }
            // Keys are always lowercase.
            return string.Join("/", parts).ToLowerInvariant();
        }

        /// <summary>Knight@t → Knight, Knight@p2_3 → Knight (anchor tag
        /// stripped); any other tag is kept.</summary>
        private static string WithoutAnchorTag(string stem) {
            int at = stem.LastIndexOf('@');
            // No '@', or an '@' with nothing after it, leaves the stem as is.
            if (at < 0 || at == stem.Length - 1) return stem;
            string tag = stem.Substring(at + 1);
            // A one-letter tag is stripped only when it is t, b, l, r or c, in any case.
            if (tag.Length == 1) {
                return "tblrc".IndexOf(char.ToLowerInvariant(tag[0])) < 0
                    ? stem : stem.Substring(0, at);
            }
            if (tag[0] != 'p' && tag[0] != 'P') return stem;
            int us = tag.IndexOf('_');
            int n;
            // Only p<int>_<int> with both numbers present is stripped. "p_3" and "p2_" stay.
            if (us > 1 && us < tag.Length - 1
                    && int.TryParse(tag.Substring(1, us - 1), out n)
                    && int.TryParse(tag.Substring(us + 1), out n)) {
                return stem.Substring(0, at);
            }
            return stem;
        }

        public static readonly IReadOnlyDictionary<string, string> NoFiles =
            new Dictionary<string, string>();

        /// <summary>
        /// Every loaded file a pack root ships, keyed by its FileKey, with
        /// the first file in sorted order kept on a collision. A root with
        /// no content yields an empty table.
        /// </summary>
        public static Dictionary<string, string> ListFiles(string root) {
            Dictionary<string, string> table = new Dictionary<string, string>(
                StringComparer.Ordinal);
            foreach (string folder in ContentFolders) {
                string dir = Path.Combine(root, folder);
                if (!Directory.Exists(dir)) continue;
                string[] paths = Directory.GetFiles(dir, "*",
                    SearchOption.AllDirectories);
                // Sorting fixes which file wins a shared key: Theme.mp3 sorts before Theme.ogg and
                // is kept.
                Array.Sort(paths, StringComparer.OrdinalIgnoreCase);
                foreach (string path in paths) {
                    // The path relative to the root, with forward slashes.
                    string rel = path.Substring(root.Length)
                        .TrimStart('\\', '/').Replace('\\', '/');
                    string key = FileKey(rel);
                    if (key != null && !table.ContainsKey(key)) {
                        table.Add(key, rel);
                    }
                }
            }
            return table;
        }

        /// <summary>
        /// Higher is the earlier set in order, Lower the later.
        /// </summary>
        internal sealed class SetOverlap {
            public string Higher;
            public string Lower;
            public int Shared;
            public List<string> Paths;
            public List<string> Examples;
            /// <summary>
            /// True when both conditions were proven never to hold together.
            /// </summary>
            public bool Apart;
        }

        /// <summary>
        /// A set in order: its name, its condition and its file table.
        /// </summary>
        internal readonly struct SetPart {
            public readonly string Name;
            public readonly RuleNode Node;
            public readonly IReadOnlyDictionary<string, string> Files;
            public SetPart(string name, RuleNode node,
                    IReadOnlyDictionary<string, string> files) {
                Name = name;
                Node = node;
                Files = files;
            }
        }

        /// <summary>
        /// How many distinct paths the given overlaps share.
        /// </summary>
        public static int SharedFiles(IEnumerable<SetOverlap> above) {
            // A path shared with several sets is counted once.
            return above.SelectMany(o => o.Paths).Distinct(StringComparer.Ordinal).Count();
        }

        public static List<SetOverlap> Overlaps(IReadOnlyList<SetPart> ordered) {
            List<SetOverlap> found = new List<SetOverlap>();
            for (int i = 1; i < ordered.Count; i++) {
                for (int j = 0; j < i; j++) {
                    // Paths are the lower set's relative paths, for keys both tables hold.
                    List<string> shared = ordered[i].Files.Where(kv =>
                            ordered[j].Files.ContainsKey(kv.Key))
                        .Select(kv => kv.Value)
                        .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
                    if (shared.Count == 0) continue;
                    found.Add(new SetOverlap {
                        Higher = ordered[j].Name, Lower = ordered[i].Name,
                        Shared = shared.Count, Paths = shared,
                        Examples = shared.Take(3).ToList(),
                        Apart = Exclusive(ordered[j].Node, ordered[i].Node)
                    });
                }
            }
            return found;
        }

        internal enum SetSize { Fine, Large, All }

        /// <summary>
        /// A set is fine up to this many files as long as it covers at
        /// most half the pack; it is large past that, and all when it
        /// covers the whole pack.
        /// </summary>
        public const int LargeSetFiles = 200;

        public static SetSize SizeOf(int setFiles, int packFiles) {
            // An empty set is Fine even in an empty pack, where it would otherwise be All.
            if (setFiles <= 0) return SetSize.Fine;
            if (setFiles >= packFiles) return SetSize.All;
            // 150 of 400 files is Fine, 150 of 250 is Large because it is over half, and 201 of
            // 1000 is Large.
            if (setFiles <= LargeSetFiles && setFiles * 2 <= packFiles) {
                return SetSize.Fine;
            }
            return SetSize.Large;
        }

        /// <summary>
        /// Per set, how many of its keys the pack also holds and
        /// <paramref name="same"/> confirms. A key is counted only for the
        /// last set that holds it.
        /// </summary>
        public static int[] SameAsPack(IReadOnlyList<ICollection<string>> setKeys,
                ICollection<string> packKeys, Func<int, string, bool> same) {
            // One count per set, in the order given.
            int[] counts = new int[setKeys.Count];
            for (int i = 0; i < setKeys.Count; i++) {
                foreach (string key in setKeys[i]) {
                    if (!packKeys.Contains(key)) continue;
                    bool heldAbove = false;
                    // A later set holding the key takes it, so earlier sets do not count it.
                    for (int j = i + 1; j < setKeys.Count && !heldAbove; j++) {
                        heldAbove = setKeys[j].Contains(key);
                    }
                    // same is only asked about keys the pack holds and no later set holds.
                    if (!heldAbove && same(i, key)) counts[i]++;
                }
            }
            return counts;
        }
    }
}
