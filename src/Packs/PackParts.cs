/*
 * The small parts a PackInfo holds: where the pack came from, when it reloads, its file counts,
 * and the conditions a player or an older pack attaches to it or to one of its sets. A condition
 * is one leaf of the rule tree (see RuleNode) with the join to the next one; PackInfo.EvaluateDnf
 * reads a list of them as ors of ands.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Stitchwork.Packs
{
    /// <summary>Where a pack was found.</summary>
    public enum PackSource { Global, Plugin, Customizer }

    /// <summary>When a pack's files are read again.</summary>
    public enum ReloadTrigger { Auto, Manual }

    public enum LogicJoin { And, Or }

    /// <summary>File counts of a pack or a set.</summary>
    public sealed class PackStats
    {
        public int Total { get; private set; }

        /// <summary>Counts every file under the given folders once, even where one folder lies
        /// inside another; a missing folder counts nothing.</summary>
        public static PackStats Scan(params string[] roots)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string root in roots)
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
                try
                {
                    foreach (string f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                        seen.Add(Path.GetFullPath(f));
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
            }
            return new PackStats { Total = seen.Count };
        }
    }

    /// <summary>One condition leaf and how it joins the next.</summary>
    public sealed class PackCondition
    {
        internal ConditionType Type { get; set; }
        public string Value { get; set; } = "";
        public LogicJoin JoinNext { get; set; }

        public PackCondition Clone() => (PackCondition)MemberwiseClone();

        /// <summary>Holds when its leaf holds in the given scene with the given packs.</summary>
        public bool Evaluate(string sceneName, IReadOnlyList<PackInfo> allPacks) =>
            new RuleLeafNode(Type, Value).Evaluate(GameRuleState.Begin(sceneName, allPacks));

        /// <summary>"key:value:join", the form SetStatesKey compares.</summary>
        public string Serialize() => RuleRegistry.KeyOf(Type) + ":" + Value + ":" + JoinNext;

        /// <summary>Splits "health &gt;= 3" into field, op and value; see RuleLeaf.</summary>
        internal static bool TryParseFieldExpr(string expr, out string field, out string op, out string value) =>
            RuleLeaf.TryParseFieldExpr(expr, out field, out op, out value);
    }
}
