/*
 * The parsed form of a pack's conditions: a tree of nodes that RuleRegistry reads from
 * conditions.json and writes back, that RuleOverlap searches for contradictions, and that
 * PackRules evaluates against the game through IRuleState. Leaves test one thing each (the
 * scene, the crest, the needle, a save field, a game subject, another pack); All, Any and Not
 * combine them. RuleLeaf holds the value rules the leaves share: truth of a read value,
 * comparison, needle levels, crest names and field expressions such as "health >= 3".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Stitchwork.Packs;

internal enum RuleSeverity { Note, Warning, Error }

/// <summary>Where a name a set's condition uses was found.</summary>
internal enum RuleNameKind { Unknown, Local, ThisPack, Global, Mod, BuiltIn }

/// <summary>The leaf kinds, one per condition key.</summary>
internal enum ConditionType { Unknown, Scene, SceneContains, PackActive, CrestEquipped, NailUpgrade, PlayerData, Game }

internal enum SubjectKind { Flag, Count, Choice }

/// <summary>Progress subjects follow the save; Scene subjects follow where the hero stands.</summary>
internal enum SubjectClass { Progress, Scene }

/// <summary>What a condition reads from the running game.</summary>
internal interface IRuleState
{
    string Scene { get; }
    string Crest { get; }
    int Needle { get; }
    string Area { get; }
    object PlayerData(string member);
    object Variable(string path);
    bool Mod(string owner, string name);
    bool PackEnabled(string name);
}

internal abstract class RuleNode
{
    public abstract bool Evaluate(IRuleState state);

    /// <summary>True when the outcome can change with the scene alone.</summary>
    public virtual bool InScene => false;

    /// <summary>This node, then every node under it, depth first.</summary>
    public IEnumerable<RuleNode> Walk()
    {
        yield return this;
        foreach (var child in Children)
            foreach (var n in child.Walk())
                yield return n;
    }

    protected virtual IEnumerable<RuleNode> Children => Array.Empty<RuleNode>();
}

internal sealed class RuleLeafNode : RuleNode
{
    public readonly ConditionType Type;
    public readonly string Value;

    public RuleLeafNode(ConditionType type, string value)
    {
        Type = type;
        Value = value ?? "";
    }

    public override bool InScene =>
        Type == ConditionType.Scene || Type == ConditionType.SceneContains ||
        Type == ConditionType.Game && !GameSubjects.InScene(Value) && GameSubjects.Readable(Value);

    public override bool Evaluate(IRuleState s)
    {
        switch (Type)
        {
            case ConditionType.Scene:
                return string.Equals(s.Scene, Value, StringComparison.OrdinalIgnoreCase);
            case ConditionType.SceneContains:
                return Value.Length > 0 && (s.Scene ?? "").IndexOf(Value, StringComparison.OrdinalIgnoreCase) >= 0;
            case ConditionType.PackActive:
                return s.PackEnabled(Value);
            case ConditionType.CrestEquipped:
                return s.Crest != null && RuleLeaf.CrestMatches(Value, s.Crest);
            case ConditionType.NailUpgrade:
                int rank = RuleLeaf.SplitNeedle(Value, out string op);
                return rank >= 0 && RuleLeaf.Compare(s.Needle, op, rank.ToString(CultureInfo.InvariantCulture), "nail");
            case ConditionType.PlayerData:
                if (!RuleLeaf.TryParseFieldExpr(Value, out string field, out string fop, out string target)) return false;
                object read = s.PlayerData(field);
                if (read == null) return false;
                return fop == null ? RuleLeaf.Truthy(read) : RuleLeaf.Compare(read, fop, target, field);
            case ConditionType.Game:
                return GameSubjects.Matches(Value, s);
            default:
                return false;
        }
    }

    public override string ToString() => RuleRegistry.KeyOf(Type) + ": " + Value;
}

internal sealed class RuleAll : RuleNode
{
    public readonly RuleNode[] Items;
    public RuleAll(RuleNode[] items) { Items = items; }
    protected override IEnumerable<RuleNode> Children => Items;
    public override bool InScene => Items.Any(i => i.InScene);
    public override bool Evaluate(IRuleState s) => Items.All(i => i.Evaluate(s));
    public override string ToString() => "all(" + string.Join(", ", Items.Select(i => i.ToString())) + ")";
}

internal sealed class RuleAny : RuleNode
{
    public readonly RuleNode[] Items;
    public RuleAny(RuleNode[] items) { Items = items; }
    protected override IEnumerable<RuleNode> Children => Items;
    public override bool InScene => Items.Any(i => i.InScene);
    public override bool Evaluate(IRuleState s) => Items.Any(i => i.Evaluate(s));
    public override string ToString() => "any(" + string.Join(", ", Items.Select(i => i.ToString())) + ")";
}

internal sealed class RuleNot : RuleNode
{
    public readonly RuleNode Item;
    public RuleNot(RuleNode item) { Item = item; }
    protected override IEnumerable<RuleNode> Children => new[] { Item };
    public override bool InScene => Item.InScene;
    public override bool Evaluate(IRuleState s) => !Item.Evaluate(s);
    public override string ToString() => "not(" + Item + ")";
}

internal sealed class RuleConst : RuleNode
{
    public readonly bool Value;
    public RuleConst(bool value) { Value = value; }
    public override bool Evaluate(IRuleState s) => Value;
    public override string ToString() => Value ? "always" : "never";
}

/// <summary>A switch another plug-in publishes, named by its owner and its name.</summary>
internal sealed class RuleMod : RuleNode
{
    public readonly string Owner, Name;
    public RuleMod(string owner, string name) { Owner = owner; Name = name; }
    public override bool Evaluate(IRuleState s) => s.Mod(Owner, Name);
    public override string ToString() => "mod: " + Owner + ":" + Name;
}

/// <summary>A value read by path; with no op it holds when the value is truthy.</summary>
internal sealed class RuleVariable : RuleNode
{
    public readonly string Path, Op, Value;
    public RuleVariable(string path, string op, string value) { Path = path; Op = op; Value = value; }

    /// <summary>The comparison word as its symbol: "ge" is "&gt;=".</summary>
    public static string Symbol(string op)
    {
        switch (op)
        {
            case "eq": return "==";
            case "ne": return "!=";
            case "lt": return "<";
            case "le": return "<=";
            case "gt": return ">";
            case "ge": return ">=";
            default: return op;
        }
    }

    public override bool Evaluate(IRuleState s)
    {
        object read = s.Variable(Path);
        if (read == null) return false;
        return Op == null ? RuleLeaf.Truthy(read) : RuleLeaf.Compare(read, Symbol(Op), Value, Path);
    }

    public override string ToString() => "variable: " + Path + (Op == null ? "" : " " + Symbol(Op) + " " + Value);
}

internal static class RuleLeaf
{
    /// <summary>Comparison symbols, longest first so that "&gt;=" is not read as "&gt;".</summary>
    internal static readonly string[] Ops = { ">=", "<=", "==", "!=", ">", "<" };

    /// <summary>Needle words in level order, 0 to 4.</summary>
    internal static readonly string[] NeedleWords = { "needle", "sharpened", "shining", "hivesteel", "pale" };

    /// <summary>Crests as (id, name): a rule may use either.</summary>
    internal static readonly (string, string)[] Crests =
    {
        ("Hunter", "Hunter"), ("Reaper", "Reaper"), ("Wanderer", "Wanderer"), ("Warrior", "Beast"),
        ("Witch", "Witch"), ("Toolmaster", "Architect"), ("Spell", "Shaman"), ("Cursed", "Cursed"), ("Cloakless", "Cloakless"),
    };

    /// <summary>A crest's id for its id or name; an unknown word is kept as it is.</summary>
    internal static string CrestId(string text)
    {
        string t = (text ?? "").Trim();
        foreach (var (id, name) in Crests)
            if (string.Equals(t, id, StringComparison.OrdinalIgnoreCase) || string.Equals(t, name, StringComparison.OrdinalIgnoreCase))
                return id;
        return t;
    }

    /// <summary>Whether the rule's crest word names the crest <paramref name="crest"/>. A crest a
    /// mod adds matches by its own id or by a variant id that starts with it.</summary>
    internal static bool CrestMatches(string rule, string crest)
    {
        string want = CrestId(rule), have = CrestId(crest);
        if (want.Length == 0 || have.Length == 0) return false;
        return string.Equals(want, have, StringComparison.OrdinalIgnoreCase) ||
               have.StartsWith(want, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The needle level a nail value asks for, 0 to 4, and its comparison ("==" when none is
    /// written); -1 when the level cannot be read. "3", "&gt;= shining" and "pale" all read.
    /// </summary>
    internal static int SplitNeedle(string text, out string op)
    {
        string t = (text ?? "").Trim();
        op = "==";
        foreach (string o in Ops)
            if (t.StartsWith(o, StringComparison.Ordinal)) { op = o; t = t.Substring(o.Length).Trim(); break; }
        if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
            return n >= 0 && n < NeedleWords.Length ? n : -1;
        int i = Array.FindIndex(NeedleWords, w => string.Equals(w, t, StringComparison.OrdinalIgnoreCase));
        return i;
    }

    /// <summary>
    /// Splits "health == 1" into field, op and value; a bare "hasDash" gives a null op and value.
    /// False for an empty field, a field that is not one word, or an op with nothing after it.
    /// </summary>
    internal static bool TryParseFieldExpr(string expr, out string field, out string op, out string value)
    {
        field = op = value = null;
        string t = (expr ?? "").Trim();
        int at = -1;
        foreach (string o in Ops)
        {
            int i = t.IndexOf(o, StringComparison.Ordinal);
            if (i >= 0 && (at < 0 || i < at || i == at && o.Length > op.Length)) { at = i; op = o; }
        }
        if (at < 0) { field = t; op = null; }
        else { field = t.Substring(0, at).Trim(); value = t.Substring(at + op.Length).Trim(); }
        if (field.Length == 0 || field.Any(c => !(char.IsLetterOrDigit(c) || c == '_'))) { field = op = value = null; return false; }
        if (op != null && value.Length == 0) { field = op = value = null; return false; }
        return true;
    }

    /// <summary>True for true, a non-zero number, or a non-empty string other than "false" and "0".</summary>
    internal static bool Truthy(object v)
    {
        switch (v)
        {
            case null: return false;
            case bool b: return b;
            case string s: return s.Length > 0 && s != "0" && !s.Equals("false", StringComparison.OrdinalIgnoreCase);
            case IConvertible c when IsNumber(v): return c.ToDouble(CultureInfo.InvariantCulture) != 0;
            default: return true;
        }
    }

    private static bool IsNumber(object v) => v is sbyte || v is byte || v is short || v is ushort || v is int || v is uint
        || v is long || v is ulong || v is float || v is double || v is decimal || v is Enum;

    /// <summary>
    /// Compares a read value with the rule's target text: as numbers when both are numbers, as a
    /// truth value for a bool, otherwise as text ignoring case, where only == and != can hold.
    /// </summary>
    internal static bool Compare(object read, string op, string target, string what)
    {
        if (read == null || op == null) return false;
        target = (target ?? "").Trim().Trim('"');
        if (read is bool rb)
        {
            if (!bool.TryParse(target, out bool tb))
            {
                if (target == "1") tb = true; else if (target == "0") tb = false; else return op == "!=";
            }
            return op == "==" ? rb == tb : op == "!=" ? rb != tb : false;
        }
        if (IsNumber(read) && !(read is Enum) &&
            double.TryParse(target, NumberStyles.Float, CultureInfo.InvariantCulture, out double t))
        {
            double r = ((IConvertible)read).ToDouble(CultureInfo.InvariantCulture);
            switch (op)
            {
                case "==": return r == t;
                case "!=": return r != t;
                case ">": return r > t;
                case ">=": return r >= t;
                case "<": return r < t;
                case "<=": return r <= t;
            }
            return false;
        }
        bool same = string.Equals(Convert.ToString(read, CultureInfo.InvariantCulture), target, StringComparison.OrdinalIgnoreCase);
        return op == "==" ? same : op == "!=" && !same;
    }
}
