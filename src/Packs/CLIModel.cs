/*
 * Holds rule-checking data: RuleFinding keeps a severity, a location, and a format string with its
 * arguments, and fills them in on demand. RuleDef and RuleSetDef are plain field holders.
 */
using Stitchwork.Util;

namespace Stitchwork.Packs {
    // Static findings of a rule file.
    internal readonly struct RuleFinding {
        public readonly RuleSeverity Severity;
        public readonly string Where;
        private readonly string _format;
        private readonly object[] _args;
        public RuleFinding(RuleSeverity severity, string where, string format,
                params object[] args) {
            Severity = severity;
            Where = where;
            _format = format;
            _args = args;
        }

        public string Text { get { return Fill(_format); } }
        /// <summary>
        /// Same arguments as Text, but they are filled into the format after it passes through
        /// Loc.T.
        /// </summary>
        public string Shown { get { return Fill(Loc.T(_format)); } }
        /// <summary>
        /// With no arguments the format is returned as is, so braces in it are never parsed.
        /// </summary>
        private string Fill(string format) {
            return _args == null || _args.Length == 0
                ? format : string.Format(format, _args);
        }
        public override string ToString() {
            return Severity + ": " + Where + ": " + Text;
        }
    }

    // A defined rule.
    internal sealed class RuleDef {
        public string Name;
        public bool Global;
        public RuleNode Node;
    }

    // A set with its condition.
    internal sealed class RuleSetDef {
        public string Name;
        public string When;
    }
}
