using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stitchwork.Util;

namespace Stitchwork.Packs
{
    /// <summary>
    /// One file's rules: its named conditions, its sets, and what its loading left out.
    ///
    /// The file is JSON under the pack's Scripts/ folder, and every key is optional:
    /// { "conditions": { "Reaper": { "crest": "Reaper" },
    ///                 "HalfHealth": { "variable": ".health", "op": "lt", "value": 3, "global": true } },
    ///   "sets": [ { "name": "Reaper", "when": "Reaper" }, { "name": "Lifeblood", "when": "Health" } ] }
    ///
    /// A set's key is its Sets/ folder name. A set's "when" names a condition, or a mod's
    /// owner:name. Names are straight ASCII letters, digits and _, and they lose their case, so
    /// Always and always are one name. A key the reader does not know is a warning and left out;
    /// a line that breaks is an error. Either marks the file as left out.
    ///
    /// A condition marked "global": true is one a pack offers to every other pack; RuleScope
    /// decides which pack's condition a name stands for.
    /// </summary>
    internal sealed class RuleRegistry
    {
        /// <summary>The rules file's name.</summary>
        public const string FileName = "conditions.json";

        /// <summary>True once something in the file was reported as an error or left out.</summary>
        public bool LeftOut { get; private set; }

        /// <summary>
        /// A condition or set name a script may refer to: letters, digits and _. Straight ASCII,
        /// so a lookalike letter cannot pass as a name.
        /// </summary>
        public static bool IsName(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s)
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_'))
                    return false;
            return true;
        }

        /// <summary>A mod is named as its owner, then its name: "com.example.sprintmod:Sprinting".</summary>
        public static bool TrySplitMod(string s, out string owner, out string name)
        {
            owner = name = null;
            if (string.IsNullOrEmpty(s)) return false;
            // The last colon splits, so "a:b:Sprinting" gives owner "a:b" and name "Sprinting";
            // only the name is checked, and the owner may hold any characters.
            int cut = s.LastIndexOf(':');
            // At least one character on each side of the colon.
            if (cut <= 0 || cut == s.Length - 1) return false;
            owner = s.Substring(0, cut);
            name = s.Substring(cut + 1);
            return IsName(name);
        }

        /// <summary>The leaf type a script key stands for, null when it names none.</summary>
        public static string KeyOf(ConditionType t)
        {
            switch (t)
            {
                case ConditionType.Scene: return "scene";
                case ConditionType.SceneContains: return "sceneContains";
                case ConditionType.PackActive: return "packActive";
                case ConditionType.CrestEquipped: return "crest";
                case ConditionType.NailUpgrade: return "nail";
                case ConditionType.PlayerData: return "playerData";
                case ConditionType.Game: return "game";
                default: return null;
            }
        }

        private static bool TryLeafType(string key, out ConditionType type)
        {
            // A handwritten script may spell a key in any case; write back uses the canonical one.
            foreach (ConditionType t in Enum.GetValues(typeof(ConditionType)))
                if (string.Equals(KeyOf(t), key, StringComparison.OrdinalIgnoreCase)) { type = t; return true; }
            type = ConditionType.Scene;
            return false;
        }

        /// <summary>
        /// A registry rendered back to its file's form: every condition with its node, then its sets.
        /// </summary>
        public static string Write(IEnumerable<RuleDef> defs, IEnumerable<RuleSetDef> sets)
        {
            var root = new JObject();
            var conditions = new JObject();
            foreach (RuleDef def in defs)
            {
                JObject node = NodeJson(def.Node);
                // "global" rides inside the node object; ReadConditions takes it out again before
                // the node is read, so the file reads back as it was written.
                if (def.Global) node["global"] = true;
                conditions[def.Name] = node;
            }
            // Empty sections are left out; Parse treats every key as optional, so they read back
            // as empty.
            if (conditions.Count > 0) root["conditions"] = conditions;
            var setsJson = new JArray(sets.Select(s => new JObject
            {
                ["name"] = s.Name, ["when"] = s.When
            }));
            if (setsJson.Count > 0) root["sets"] = setsJson;
            return root.ToString(Formatting.Indented);
        }

        /// <summary>A node's file form: a one-key object such as { "crest": "Reaper" },
        /// { "not": { ... } } or { "all": [ ... ] }.</summary>
        private static JObject NodeJson(RuleNode n)
        {
            switch (n)
            {
                case RuleLeafNode l:
                    // The value is written back as text, so "nail": 3 comes back as "nail": "3";
                    // Parse reads both to the same text.
                    return new JObject { [KeyOf(l.Type)] = l.Value };
                case RuleNot g:
                    return new JObject { ["not"] = NodeJson(g.Item) };
                case RuleAll a:
                    return new JObject { ["all"] = new JArray(a.Items.Select(NodeJson)) };
                case RuleAny o:
                    return new JObject { ["any"] = new JArray(o.Items.Select(NodeJson)) };
                case RuleMod m:
                    return new JObject { ["mod"] = m.Owner + ":" + m.Name };
                // Parse only ever builds Const(true), so a Const(false) node has no file form and
                // ends in the throw below.
                case RuleConst k when k.Value:
                    return new JObject { ["always"] = true };
                case RuleVariable v:
                {
                    var vj = new JObject { ["variable"] = v.Path };
                    if (v.Op != null) vj["op"] = v.Op;
                    if (v.Value != null) vj["value"] = v.Value;
                    return vj;
                }
                default:
                    throw new ArgumentException("no file form for " + n?.GetType().Name);
            }
        }

        /// <summary>
        /// Parse user JSON. Broken JSON, a bad name or a bad node is reported as a finding and
        /// left out; the rest of the file still reads.
        /// </summary>
        public static RuleRegistry Parse(string json, string source)
        {
            var reg = new RuleRegistry();
            JObject root;
            // Exact duplicate keys make the whole file fail here; the same name in another case
            // parses and is caught later as a repeat.
            try { root = JObject.Parse(json, new JsonLoadSettings
            {
                DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
                CommentHandling = CommentHandling.Ignore
            }); }
            catch (JsonException e)
            {
                // Otherwise the file would read as having no conditions and no sets, with nothing
                // to say it was broken.
                reg.Add(RuleSeverity.Error, source, Loc.Key("not valid JSON: {0}", null), e.Message);
                return reg;
            }
            // Top-level keys match in any case, so "conditions" and "Conditions" are both read,
            // and the second one's names show up as repeats.
            foreach (JProperty prop in root.Properties())
            {
                if (Is(prop.Name, "conditions")) reg.ReadConditions(prop.Value, source + ": conditions");
                else if (Is(prop.Name, "sets")) reg.ReadSets(prop.Value, source + ": sets");
                else reg.LeaveOut(RuleSeverity.Warning, source + ": " + prop.Name, Loc.Key("unknown key: it is left out", null));
            }
            return reg;
        }

        private static bool Is(string key, string name) => string.Equals(key, name, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A warning added here does not mark the file as left out; only LeaveOut does that for a
        /// warning.
        /// </summary>
        private void Add(RuleSeverity severity, string where, string format, params object[] args)
        {
            // An error marks the file as left out.
            if (severity == RuleSeverity.Error) LeftOut = true;
            Findings.Add(new RuleFinding(severity, where, format, args));
        }

        /// <summary>
        /// Something a script wrote was dropped, such as a key the reader does not know. The rest
        /// of the file still reads, but the file is marked as left out whatever the severity.
        /// </summary>
        private void LeaveOut(RuleSeverity severity, string where, string format, params object[] args)
        {
            LeftOut = true;
            Findings.Add(new RuleFinding(severity, where, format, args));
        }

        private void ReadConditions(JToken token, string where)
        {
            if (!(token is JObject obj))
            {
                Add(RuleSeverity.Error, where, Loc.Key("\"conditions\" is an object of names, such as { \"Reaper\": { \"crest\": \"Reaper\" } }", null));
                return;
            }
            foreach (JProperty prop in obj.Properties())
            {
                string here = where + "." + prop.Name;
                if (!IsName(prop.Name))
                {
                    Add(RuleSeverity.Error, here, Loc.Key("a name holds only letters, digits and _", null));
                    continue;
                }
                // Conditions and left-out names share one case-blind namespace.
                if (Conditions.ContainsKey(prop.Name) || LeftOutNames.Contains(prop.Name))
                {
                    Add(RuleSeverity.Error, here, Loc.Key("the name repeats (names ignore case)", null));
                    continue;
                }
                if (!(prop.Value is JObject def))
                {
                    // Recorded before moving on so that Resolve still lets this name shadow global
                    // and built-in ones.
                    LeftOutNames.Add(prop.Name);
                    Add(RuleSeverity.Error, here, Loc.Key("a condition is an object, such as { \"crest\": \"Reaper\" }", null));
                    continue;
                }

                // A bad "global" is an error, but the condition is still built and stays local.
                bool global = false;
                var node = new JObject();
                foreach (JProperty k in def.Properties())
                {
                    if (Is(k.Name, "global"))
                    {
                        if (k.Value.Type == JTokenType.Boolean) global = (bool)k.Value;
                        else Add(RuleSeverity.Error, here + ".global", Loc.Key("\"global\" is true or false", null));
                    }
                    else node.Add(k.Name, k.Value);
                }
                // A definition that held only "global" reaches ReadNode with no keys and fails the
                // one-key rule.
                RuleNode built = ReadNode(node, here);
                if (built == null) LeftOutNames.Add(prop.Name);
                else Conditions[prop.Name] = new RuleDef { Name = prop.Name, Global = global, Node = built };
            }
        }

        private void ReadSets(JToken token, string where)
        {
            if (!(token is JArray arr))
            {
                Add(RuleSeverity.Error, where, Loc.Key("\"sets\" is a list, such as [ { \"name\": \"Reaper\", \"when\": \"Reaper\" } ]", null));
                return;
            }
            for (int i = 0; i < arr.Count; i++)
            {
                string here = $"{where}[{i}]";
                if (!(arr[i] is JObject obj))
                {
                    Add(RuleSeverity.Error, here, Loc.Key("a set is an object with \"name\" and \"when\"", null));
                    continue;
                }
                string name = null;
                string when = null;
                foreach (JProperty p in obj.Properties())
                {
                    // A name or when that is not a string becomes null and fails the checks below;
                    // if a key repeats in another case, the last one wins.
                    if (Is(p.Name, "name")) name = p.Value.Type == JTokenType.String ? (string)p.Value : null;
                    else if (Is(p.Name, "when")) when = p.Value.Type == JTokenType.String ? (string)p.Value : null;
                    else LeaveOut(RuleSeverity.Warning, here + "." + p.Name, Loc.Key("unknown key: it is left out", null));
                }
                if (!IsName(name))
                {
                    Add(RuleSeverity.Error, here, Loc.Key("\"name\" is the set's folder under Sets/: letters, digits and _ only", null));
                    continue;
                }
                here = where + "." + name;
                // Set names ignore case, so the same name in another case is a repeat.
                if (Sets.Any(s => Is(s.Name, name)))
                {
                    Add(RuleSeverity.Error, here, Loc.Key("the set repeats (names ignore case)", null));
                    continue;
                }
                // Only the form of "when" is checked here; whether the name exists is settled
                // later by RuleScope.Resolve.
                if (!IsName(when) && !TrySplitMod(when, out string owner, out string modName))
                {
                    Add(RuleSeverity.Error, here, Loc.Key("\"when\" names a condition, or a mod's owner:name", null));
                    continue;
                }
                Sets.Add(new RuleSetDef { Name = name, When = when });
            }
        }

        /// <summary>One condition node; null when something was reported about it.</summary>
        private RuleNode ReadNode(JToken token, string where)
        {
            if (!(token is JObject obj))
            {
                Add(RuleSeverity.Error, where, Loc.Key("a condition is an object, such as { \"crest\": \"Reaper\" }", null));
                return null;
            }
            var props = obj.Properties().ToList();
            // Any object holding a "variable" key is read as a variable condition whatever else it
            // holds, so { "variable": "a.b", "crest": "Reaper" } reports "crest" as a key a
            // variable condition does not take, not as a second key.
            if (props.FirstOrDefault(p => Is(p.Name, "variable")) != null) return ReadVariable(props, where);
            if (props.Count != 1)
            {
                Add(RuleSeverity.Error, where, Loc.Key("a condition has one key: scene, sceneContains, packActive, crest, nail, playerData, game, variable, mod, always, all, any or not", null));
                return null;
            }
            JProperty p = props[0];
            string here = where + "." + p.Name;
            if (TryLeafType(p.Name, out ConditionType leaf))
            {
                if (!TryScalar(p.Value, out string text))
                {
                    Add(RuleSeverity.Error, here, Loc.Key("the value is text or a number", null));
                    return null;
                }
                // A negative result from SplitNeedle marks a level it cannot read.
                if (leaf == ConditionType.NailUpgrade && RuleLeaf.SplitNeedle(text, out string nt) < 0)
                {
                    Add(RuleSeverity.Error, here, Loc.Key("a needle level is 0 to 4 or needle, sharpened, shining, hivesteel, pale, with >=, <=, > or < in front", null));
                    return null;
                }
                // An unknown crest is only a warning, and the leaf is still kept.
                if (leaf == ConditionType.CrestEquipped &&
                    !RuleLeaf.Crests.Any(c => Is(c.Item1, RuleLeaf.CrestId(text))))
                    Add(RuleSeverity.Warning, here, Loc.Key("\"{0}\" is not a known crest; it can still match a crest a mod adds", null), text);
                if (leaf == ConditionType.PlayerData && string.IsNullOrWhiteSpace(text))
                {
                    Add(RuleSeverity.Error, here, Loc.Key("the value names a field: \"health == 1\", \"hasDash\"", null));
                    return null;
                }
                if (leaf == ConditionType.Game && !GameSubjects.TryParse(text, out _, out string gErr, out object[] gArgs))
                {
                    Add(RuleSeverity.Error, here, gErr, gArgs);
                    return null;
                }
                return new RuleLeafNode(leaf, text);
            }
            if (Is(p.Name, "mod"))
            {
                string owner, name;
                if (!TrySplitMod(p.Value.Type == JTokenType.String ? (string)p.Value : null, out owner, out name))
                {
                    Add(RuleSeverity.Error, here, Loc.Key("a mod condition is \"owner:name\": the mod's plugin GUID, a colon, then its name", null));
                    return null;
                }
                return new RuleMod(owner, name);
            }
            if (Is(p.Name, "all") || Is(p.Name, "any"))
            {
                if (!(p.Value is JArray items) || items.Count == 0)
                {
                    Add(RuleSeverity.Error, here, Loc.Key("a list of one condition or more", null));
                    return null;
                }
                var built = new RuleNode[items.Count];
                for (int i = 0; i < items.Count; i++)
                    if ((built[i] = ReadNode(items[i], $"{here}[{i}]")) == null) return null;
                return Is(p.Name, "all") ? (RuleNode)new RuleAll(built) : new RuleAny(built);
            }
            if (Is(p.Name, "not"))
            {
                RuleNode inner = ReadNode(p.Value, here);
                return inner == null ? null : (RuleNode)new RuleNot(inner);
            }
            if (Is(p.Name, "always"))
            {
                // "always": false is rejected, so a file can never write a condition that is
                // always off.
                if (p.Value.Type != JTokenType.Boolean || !(bool)p.Value)
                {
                    Add(RuleSeverity.Error, here, Loc.Key("\"always\" takes true", null));
                    return null;
                }
                return new RuleConst(true);
            }
            Add(RuleSeverity.Error, here, Loc.Key("unknown condition key", null));
            return null;
        }

        /// <summary>Comparison words a variable leaf accepts.</summary>
        private static readonly string[] Ops = { "eq", "ne", "lt", "le", "gt", "ge" };

        private RuleNode ReadVariable(List<JProperty> props, string where)
        {
            string path = null, op = null, value = null;
            bool ok = true;
            foreach (JProperty p in props)
            {
                string here = where + "." + p.Name;
                if (Is(p.Name, "variable"))
                {
                    path = p.Value.Type == JTokenType.String ? (string)p.Value : null;
                    // At least two parts, none blank: "a.b" passes, while "health" and "a..b"
                    // fail.
                    if (string.IsNullOrWhiteSpace(path) || path.Split('.').Length < 2 ||
                        path.Split('.').Any(string.IsNullOrWhiteSpace))
                    {
                        Add(RuleSeverity.Error, here, Loc.Key("a path is Type.member, such as \"HeroController.instance.playerData.health\"", null));
                        ok = false;
                    }
                }
                else if (Is(p.Name, "op"))
                {
                    // The op is lowered first, so "LT" passes; a non-string op becomes null and
                    // fails the check.
                    op = p.Value.Type == JTokenType.String ? ((string)p.Value).ToLowerInvariant() : null;
                    if (!Ops.Contains(op)) { Add(RuleSeverity.Error, here, Loc.Key("\"op\" is eq, ne, lt, le, gt or ge", null)); ok = false; }
                }
                else if (Is(p.Name, "value"))
                {
                    if (!TryScalar(p.Value, out value)) { Add(RuleSeverity.Error, here, Loc.Key("the value is text, a number, true or false", null)); ok = false; }
                }
                else
                {
                    // Unlike an unknown key at the top level or in a set, an unknown key here is
                    // an error and the condition is dropped.
                    Add(RuleSeverity.Error, here, Loc.Key("a variable condition has \"variable\", \"op\" and \"value\" only", null));
                    ok = false;
                }
            }
            // The pairing checks only run when nothing else failed, so one mistake does not pile
            // up findings.
            if (ok && op != null && value == null)
            {
                Add(RuleSeverity.Error, where, Loc.Key("\"op\" needs a \"value\"", null));
                ok = false;
            }
            if (ok && op == null && value != null)
            {
                Add(RuleSeverity.Error, where, Loc.Key("\"value\" needs an \"op\"", null));
                ok = false;
            }
            if (!ok) return null;
            // op and value both absent is a bare variable.
            return new RuleVariable(path, op, value);
        }

        /// <summary>A string, number or boolean as text; numbers are written in the invariant culture.</summary>
        private static bool TryScalar(JToken t, out string value)
        {
            value = null;
            switch (t.Type)
            {
                case JTokenType.String: value = (string)t; return true;
                case JTokenType.Integer:
                case JTokenType.Float:
                    // The invariant culture keeps 2.5 as "2.5" on a machine whose culture writes a
                    // decimal comma.
                    value = Convert.ToString(((JValue)t).Value, System.Globalization.CultureInfo.InvariantCulture); return true;
                // Lower case, so a value read from true matches the same text read from the string
                // "true".
                case JTokenType.Boolean: value = (bool)t ? "true" : "false"; return true;
                default: return false;
            }
        }

        /// <summary>
        /// Names ignore case, so Reaper and reaper are one condition.
        /// </summary>
        public readonly Dictionary<string, RuleDef> Conditions = new Dictionary<string, RuleDef>(StringComparer.OrdinalIgnoreCase);
        /// <summary>A name a file wrote but whose body could not be built into a node.</summary>
        public readonly HashSet<string> LeftOutNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Sets are kept in file order.
        /// </summary>
        public readonly List<RuleSetDef> Sets = new List<RuleSetDef>();
        public readonly List<RuleFinding> Findings = new List<RuleFinding>();
    }

    /// <summary>One set: a folder under a pack's Sets/ and the condition that gates it.</summary>
    internal sealed class RuleSet
    {
        /// <summary>The folder's name and the set's key.</summary>
        public string Name;
        public string Root;
        /// <summary>The name of the condition that gates it, or a mod's owner:name.</summary>
        public string When;
        public bool Implicit;
        public RuleNameKind Kind;
        /// <summary>The pack that published a global gate.</summary>
        public string Publisher;
        public RuleNode Node;
        public RuleOverlap.Proof Proof;
    }

    /// <summary>
    /// Where condition names resolve: a pack's own conditions first, then the global conditions
    /// of the enabled packs, where the higher pack wins a shared name, then the built-in ones.
    /// </summary>
    internal sealed class RuleScope
    {
        public readonly RuleRegistry BuiltIn;
        /// <summary>One finding per global name a higher pack already published.</summary>
        public readonly List<RuleFinding> Findings = new List<RuleFinding>();
        /// <summary>
        /// Holds the winning definition of each global name and the pack that published it.
        /// </summary>
        private readonly Dictionary<string, (RuleDef Def, string Pack)> _global = new Dictionary<string, (RuleDef, string)>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only Build creates a scope, so _global is always filled by its rules.
        /// </summary>
        private RuleScope(RuleRegistry builtIn) { BuiltIn = builtIn; }

        /// <summary>
        /// Collects the global conditions of the enabled packs, highest first. A name the built-in
        /// registry holds is skipped, and where two packs publish one name the higher one wins.
        /// </summary>
        public static RuleScope Build(RuleRegistry builtIn, IEnumerable<(string pack, RuleRegistry registry)> enabledHighestFirst)
        {
            var scope = new RuleScope(builtIn);
            // The list is highest first, so the first pack to publish a name keeps it and each
            // later one only adds a note.
            foreach (var (pack, reg) in enabledHighestFirst)
            {
                // A pack without a registry adds nothing.
                if (reg == null) continue;
                foreach (RuleDef def in reg.Conditions.Values)
                {
                    if (!def.Global) continue;
                    // A global condition can never take a built-in name, even though Resolve looks
                    // at globals before built-ins; only a pack's own condition can shadow a
                    // built-in one.
                    if (builtIn != null && builtIn.Conditions.ContainsKey(def.Name)) continue;
                    if (scope._global.TryGetValue(def.Name, out var held))
                        scope.Findings.Add(new RuleFinding(RuleSeverity.Note, pack + ": conditions." + def.Name, Loc.Key("{0} publishes {1} too; {0} wins, higher in the list", null), held.Pack, def.Name));
                    else scope._global[def.Name] = (def, pack);
                }
            }
            return scope;
        }

        /// <summary>The node a name stands for, what it is, and who published it. A name with
        /// no definition is Const(false).</summary>
        public RuleNode Resolve(RuleRegistry local, string pack, string name, out RuleNameKind kind, out string publisher)
        {
            publisher = null;
            // A name with a colon is always a mod and is never looked up, since IsName lets no
            // condition name hold a colon.
            if (RuleRegistry.TrySplitMod(name, out string owner, out string modName))
            {
                kind = RuleNameKind.Mod;
                return new RuleMod(owner, modName);
            }
            if (local != null && local.Conditions.TryGetValue(name, out RuleDef def))
            {
                // A pack's own global condition is reported with that pack as publisher, even
                // where a higher pack won the shared name in Build.
                kind = def.Global ? RuleNameKind.Global : RuleNameKind.Local;
                if (def.Global) publisher = pack;
                return def.Node;
            }
            // A local name whose body was left out still shadows the others.
            if (local != null && local.LeftOutNames.Contains(name)) { kind = RuleNameKind.Local; return new RuleConst(false); }
            if (_global.TryGetValue(name, out var g)) { kind = RuleNameKind.Global; publisher = g.Pack; return g.Def.Node; }
            if (BuiltIn != null && BuiltIn.Conditions.TryGetValue(name, out def)) { kind = RuleNameKind.BuiltIn; return def.Node; }
            // An unknown name resolves to Const(false), so a set gated by it stays off instead of
            // failing.
            kind = RuleNameKind.Unknown;
            return new RuleConst(false);
        }

        /// <summary>Whether a name is a condition this scope knows: local, global or built in.</summary>
        public bool Knows(RuleRegistry local, string name) =>
            (local != null && (local.Conditions.ContainsKey(name) || local.LeftOutNames.Contains(name))) ||
            _global.ContainsKey(name) ||
            (BuiltIn != null && BuiltIn.Conditions.ContainsKey(name));
    }
}
