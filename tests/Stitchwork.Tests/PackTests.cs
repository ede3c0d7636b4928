using System.Collections.Generic;
using System.Reflection;
using Stitchwork.Packs;
using UnityEngine;
using Xunit;

namespace Stitchwork.Tests;

[Collection("Plugin")]
public class PackTests
{
    private readonly PluginFixture _fx;
    public PackTests(PluginFixture fx) { _fx = fx; }

    [Fact]
    public void APacksConditionsHoldOnTheirSceneOrWithTheOtherPack()
    {
        var other = new PackInfo("/packs/Other", "Other", PackSource.Global);
        var pack = new PackInfo("/packs/Mine", "Mine", PackSource.Global)
        {
            Conditions =
            {
                new PackCondition { Type = ConditionType.Scene, Value = "Town_01", JoinNext = LogicJoin.Or },
                new PackCondition { Type = ConditionType.PackActive, Value = "other" },
            },
        };
        var packs = new List<PackInfo> { pack, other };
        Assert.True(pack.EvaluateConditions("Town_01", packs));
        Assert.False(pack.EvaluateConditions("Cave_02", packs));
        other.IsEnabled = true;
        Assert.True(pack.EvaluateConditions("Cave_02", packs));

        // An And join needs both.
        pack.Conditions[0].JoinNext = LogicJoin.And;
        Assert.False(pack.EvaluateConditions("Cave_02", packs));
        Assert.True(pack.EvaluateConditions("Town_01", packs));
        Assert.True(new PackInfo("/p", "Empty", PackSource.Plugin).EvaluateConditions("Any", packs));
    }

    [Fact]
    public void TheSceneLoadGuardDropsDestroyedLoadersBeforeTheGameUnloads()
    {
        var live = new GameObject("LiveLoader").AddComponent<SceneAdditiveLoadConditional>();
        var gone = new GameObject("GoneLoader").AddComponent<SceneAdditiveLoadConditional>();
        Object.DestroyImmediate(gone);
        int before = _fx.Log.Count;

        // Without the guard the game's walk would read the destroyed loader's scene and throw.
        SceneAdditiveLoadConditional.Unload(live.gameObject.scene.name, false);

        var registry = (List<SceneAdditiveLoadConditional>)typeof(SceneAdditiveLoadConditional)
            .GetField("_additiveSceneLoads", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.DoesNotContain(registry, c => ReferenceEquals(c, gone));
        Assert.Contains(_fx.Log.GetRange(before, _fx.Log.Count - before), l => l.Contains("[SceneLoadGuard] removed 1"));
        Object.DestroyImmediate(live.gameObject);
    }
}
