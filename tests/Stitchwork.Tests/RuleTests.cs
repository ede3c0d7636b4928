/*
 * Covers the pack rule system: loading a pack's conditions.json, binding its sets and evaluating
 * them against a test state; the finding each kind of mistake produces and where it points;
 * writing a registry back and parsing it to the same conditions; and the leaf helpers for needle
 * levels, field expressions and comparisons.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stitchwork.Packs;
using Xunit;

namespace Stitchwork.Tests;

[Collection("Plugin")]
public class RuleTests
{
    private readonly PluginFixture _fx;
    public RuleTests(PluginFixture fx) { _fx = fx; }

    /// <summary>Test double for the game state a condition reads.</summary>
    private sealed class State : IRuleState
    {
        public string Scene { get; set; } = "";
        public string Crest { get; set; }
        public int Needle { get; set; }
        public string Area { get; set; }
        public Dictionary<string, object> Data = new();
        public HashSet<string> Packs = new();
        /// <summary>
        /// Unknown player data members read as null, and Variable and Mod always answer null and
        /// false.
        /// </summary>
        public object PlayerData(string member) => Data.TryGetValue(member, out var v) ? v : null;
        public object Variable(string path) => null;
        public bool Mod(string owner, string name) => false;
        public bool PackEnabled(string name) => Packs.Contains(name);
    }

    [Fact]
    public void APacksConditionsAreLoadedBoundAndSwitchItsSets()
    {
        string pack = Path.Combine(_fx.GameRoot, "RulePack");
        Directory.CreateDirectory(Path.Combine(pack, "Sets", "Reaped"));
        Directory.CreateDirectory(Path.Combine(pack, "Sets", "Strong"));
        File.WriteAllText(Path.Combine(pack, "Sets", "Reaped", "a.png"), "x");
        // Reaped needs the Reaper crest outside Menu_Title; Strong needs the needle at shining or
        // above, or health of at least 5.
        File.WriteAllText(Path.Combine(pack, "conditions.json"), @"{
            ""conditions"": {
                ""Reaped"": { ""all"": [ { ""crest"": ""Reaper"" }, { ""not"": { ""scene"": ""Menu_Title"" } } ] },
                ""Strong"": { ""any"": [ { ""nail"": "">= shining"" }, { ""playerData"": ""health >= 5"" } ] }
            }
        }");

        var rules = PackRules.Load(pack);
        Assert.Empty(rules.Findings);
        // Binding with no other registries leaves both sets local, and Strong gets a set even
        // though its folder is empty.
        rules.Bind(RuleScope.Build(null, new List<(string, RuleRegistry)>()), "RulePack");
        Assert.Equal(new[] { "Reaped", "Strong" }, rules.Sets.Select(s => s.Name));
        Assert.All(rules.Sets, s => Assert.Equal(RuleNameKind.Local, s.Kind));

        var state = new State { Scene = "Tut_01", Crest = "Reaper", Needle = 1 };
        // Tut_01 with Reaper passes Reaped; needle 1 is below shining, which SplitNeedle reads as
        // 2, and no health is set, so Strong fails.
        Assert.Equal(new[] { true, false }, rules.Evaluate(state));
        state.Scene = "Menu_Title"; state.Needle = 2;
        // Menu_Title now fails Reaped's not, and needle 2 reaches shining.
        Assert.Equal(new[] { false, true }, rules.Evaluate(state));
        state.Needle = 0; state.Data["health"] = 5;
        // Needle 0 fails the nail leaf, but health 5 satisfies the playerData branch of the any.
        Assert.Equal(new[] { false, true }, rules.Evaluate(state));

        // A folder with no conditions file, here not even created, loads as null rather than as an
        // empty rule set.
        Assert.Null(PackRules.Load(Path.Combine(_fx.GameRoot, "NoRules")));
    }

    [Fact]
    public void MistakesInAConditionFileGiveTheirFindings()
    {
        // Single makes each case also check that exactly one finding is produced.
        RuleSeverity Sev(string json) => RuleRegistry.Parse(json, "c.json").Findings.Single().Severity;
        string Where(string json) => RuleRegistry.Parse(json, "c.json").Findings.Single().Where;

        Assert.Equal(RuleSeverity.Error, Sev("{ not json"));
        Assert.Equal(RuleSeverity.Warning, Sev(@"{ ""extra"": 1 }"));
        // Each Where points at the key path of its mistake: an unknown needle name, two leaf keys
        // in one node, an empty all, always set to false, a blank playerData, and a condition name
        // with a hyphen.
        Assert.Equal("c.json: conditions.A.nail", Where(@"{ ""conditions"": { ""A"": { ""nail"": ""sharpest"" } } }"));
        Assert.Equal("c.json: conditions.A", Where(@"{ ""conditions"": { ""A"": { ""scene"": ""x"", ""crest"": ""y"" } } }"));
        Assert.Equal("c.json: conditions.A.all", Where(@"{ ""conditions"": { ""A"": { ""all"": [] } } }"));
        Assert.Equal("c.json: conditions.A.always", Where(@"{ ""conditions"": { ""A"": { ""always"": false } } }"));
        Assert.Equal("c.json: conditions.A.playerData", Where(@"{ ""conditions"": { ""A"": { ""playerData"": "" "" } } }"));
        Assert.Equal("c.json: conditions.bad-name", Where(@"{ ""conditions"": { ""bad-name"": { ""scene"": ""x"" } } }"));
        // An unknown crest is only a warning, and the condition is kept.
        var crest = RuleRegistry.Parse(@"{ ""conditions"": { ""A"": { ""crest"": ""Moonlit"" } } }", "c.json");
        Assert.Equal(RuleSeverity.Warning, crest.Findings.Single().Severity);
        Assert.True(crest.Conditions.ContainsKey("A"));
    }

    [Fact]
    public void ARegistryWrittenBackReadsTheSame()
    {
        string json = @"{ ""conditions"": {
            ""A"": { ""any"": [ { ""sceneContains"": ""Bone"" }, { ""packActive"": ""Other"" } ], ""global"": true },
            ""B"": { ""not"": { ""mod"": ""com.example:Sprint"" } },
            ""C"": { ""always"": true } },
            ""sets"": [ { ""name"": ""A"", ""when"": ""B"" } ] }";
        var reg = RuleRegistry.Parse(json, "c.json");
        Assert.Empty(reg.Findings);
        // Write serialises the conditions and sets; comparing name, global flag and the node's
        // text checks that the round trip keeps all three.
        string back = RuleRegistry.Write(reg.Conditions.Values, reg.Sets);
        var again = RuleRegistry.Parse(back, "c.json");
        Assert.Empty(again.Findings);
        Assert.Equal(reg.Conditions.Values.Select(d => (d.Name, d.Global, d.Node.ToString())),
                     again.Conditions.Values.Select(d => (d.Name, d.Global, d.Node.ToString())));

        var s = new State { Scene = "Bonetown" };
        // Bonetown contains Bone, so A holds; Mod answers false, so B's not holds.
        Assert.True(reg.Conditions["A"].Node.Evaluate(s));
        Assert.True(reg.Conditions["B"].Node.Evaluate(s));
        Assert.True(reg.Conditions["A"].Node.InScene);
    }

    [Fact]
    public void LeafValueRulesReadNeedlesFieldsAndComparisons()
    {
        // shining reads as level 2 with the given operator, a bare number makes the operator ==,
        // and 5 is refused with -1.
        Assert.Equal(2, RuleLeaf.SplitNeedle(">= shining", out string op));
        Assert.Equal(">=", op);
        Assert.Equal(3, RuleLeaf.SplitNeedle("3", out op));
        Assert.Equal("==", op);
        Assert.Equal(-1, RuleLeaf.SplitNeedle("5", out _));

        Assert.True(RuleLeaf.TryParseFieldExpr("health >= 3", out var f, out op, out var v));
        Assert.Equal(("health", ">=", "3"), (f, op, v));
        Assert.True(RuleLeaf.TryParseFieldExpr("hasDash", out f, out op, out v));
        Assert.Equal(("hasDash", null, null), (f, op, v));
        Assert.False(RuleLeaf.TryParseFieldExpr("health >=", out _, out _, out _));
        Assert.False(RuleLeaf.TryParseFieldExpr("a b", out _, out _, out _));

        Assert.True(RuleLeaf.Compare(5, ">", "4", null));
        Assert.False(RuleLeaf.Compare(5, "<", "4", null));
        Assert.True(RuleLeaf.Compare(true, "==", "true", null));
        // String equality ignores case, but > between strings is false here.
        Assert.True(RuleLeaf.Compare("Reaper", "==", "reaper", null));
        Assert.False(RuleLeaf.Compare("Reaper", ">", "reaper", null));
        Assert.False(RuleLeaf.Truthy(0));
        Assert.False(RuleLeaf.Truthy("false"));
        Assert.True(RuleLeaf.Truthy(2.5f));

        Assert.True(RuleLeaf.CrestMatches("Beast", "Warrior"));
        Assert.False(RuleLeaf.CrestMatches("Hunter", "Reaper"));
        Assert.Equal("<", RuleVariable.Symbol("lt"));
    }
}
