/*
 * Checks pack behaviour against the plug-in started by the shared fixture: how a pack's conditions
 * join scene and other-pack checks, how the scene-load guard prunes destroyed loaders, how a room
 * waits for pending text reloads, how a new pack's folder is laid out, and how the dump guard
 * withholds saves until the title screen. Tests that change Plugin.Config, the singletons or the
 * scene put them back in a finally block, because every test sees the same state.
 */
using System.Collections.Generic;
using System.Reflection;
using Stitchwork.Packs;
using UnityEngine;
using Xunit;

namespace Stitchwork.Tests;

/// <summary>
/// Joining the Plugin collection gives the class the one PluginFixture instance, and xUnit runs
/// that collection's tests one after another rather than in parallel.
/// </summary>
[Collection("Plugin")]
public class PackTests
{
    private readonly PluginFixture _fx;
    public PackTests(PluginFixture fx) { _fx = fx; }

    [Fact]
    public void APacksConditionsHoldOnTheirSceneOrWithTheOtherPack()
    {
        var other = new PackInfo("/packs/Other", "Other", PackSource.Global);
        // The first condition's Or join links it to the second, so the pack holds in Town_01 or
        // whenever a pack named other is enabled.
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
        // In Cave_02 the scene check fails and Other is not yet enabled, so the Or gives false.
        Assert.False(pack.EvaluateConditions("Cave_02", packs));
        other.IsEnabled = true;
        // Once Other is enabled, the lowercase value other still finds it, so the pack-name match
        // ignores case.
        Assert.True(pack.EvaluateConditions("Cave_02", packs));

        // An And join needs both.
        pack.Conditions[0].JoinNext = LogicJoin.And;
        // With And, Cave_02 fails the scene check even though Other is now enabled.
        Assert.False(pack.EvaluateConditions("Cave_02", packs));
        Assert.True(pack.EvaluateConditions("Town_01", packs));
        Assert.True(new PackInfo("/p", "Empty", PackSource.Plugin).EvaluateConditions("Any", packs));
    }

    [Fact]
    public void TheSceneLoadGuardDropsDestroyedLoadersBeforeTheGameUnloads()
    {
        var live = new GameObject("LiveLoader").AddComponent<SceneAdditiveLoadConditional>();
        var gone = new GameObject("GoneLoader").AddComponent<SceneAdditiveLoadConditional>();
        // Only the component is destroyed, so the registry the game walks still refers to it until
        // the guard runs.
        Object.DestroyImmediate(gone);
        // Log lines from before this point are skipped, so the check below sees only what the
        // Unload call wrote.
        int before = _fx.Log.Count;

        // Without the guard the game's walk would read the destroyed loader's scene and throw.
        SceneAdditiveLoadConditional.Unload(live.gameObject.scene.name, false);

        // The registry is a private static field read by reflection, so renaming that field breaks
        // this test.
        var registry = (List<SceneAdditiveLoadConditional>)typeof(SceneAdditiveLoadConditional)
            .GetField("_additiveSceneLoads", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.DoesNotContain(registry, c => ReferenceEquals(c, gone));
        Assert.Contains(_fx.Log.GetRange(before, _fx.Log.Count - before), l => l.Contains("[SceneLoadGuard] removed 1"));
        Object.DestroyImmediate(live.gameObject);
    }

    [Fact]
    public void ARoomEnteredWhileReloadsArePendingWaitsForThemWithTheHeroStill()
    {
        // Both objects are set as the singletons and kept across scene loads; the finally block
        // clears and destroys them.
        var gm = new GameObject("GameManager").AddComponent<GameManager>();
        var hero = new GameObject("Hero").AddComponent<HeroController>();
        var body = hero.gameObject.AddComponent<Rigidbody2D>();
        Object.DontDestroyOnLoad(gm);
        Object.DontDestroyOnLoad(hero);
        GameManager.instance = gm;
        HeroController.instance = hero;
        Plugin.Config.RoomWaitsForReloads = true;
        try
        {
            // Setting ReloadText marks a text reload as pending, which is what makes the next
            // transition hold.
            Stitchwork.Watchers.TextFileWatcher.ReloadText = true;   // a reload not yet run
            gm.BeginSceneTransition(new GameManager.SceneLoadInfo { SceneName = "Tut_01" });
            Assert.True(gm.IsInSceneTransition);
            // While the room waits, the hero's body is not simulated, so the hero cannot move.
            Assert.False(body.simulated);
            // Four ticks let the pending reload run and the hold end.
            StandInEngine.Tick(4);
            Assert.False(gm.IsInSceneTransition);                  // the reload ran, the room shows
            Assert.True(body.simulated);

            gm.BeginSceneTransition(new GameManager.SceneLoadInfo { SceneName = "Tut_02" });
            Assert.False(gm.IsInSceneTransition);                  // nothing pending: no hold
        }
        finally
        {
            // The fixture is shared, so the option, singletons and objects are reset and the title
            // scene loaded again before the next test.
            Plugin.Config.RoomWaitsForReloads = false;
            GameManager.instance = null;
            HeroController.instance = null;
            Object.Destroy(gm.gameObject);
            Object.Destroy(hero.gameObject);
            UnityEngine.SceneManagement.SceneManager.LoadScene("Menu_Title");
            StandInEngine.Tick(2);
        }
    }
}

[Collection("Plugin")]
public class PackCreationAndGuardTests
{
    private readonly PluginFixture _fx;
    public PackCreationAndGuardTests(PluginFixture fx) { _fx = fx; }

    [Fact]
    public void ANewPackGetsItsFolderAndManifestInThePacksFolder()
    {
        // Packs go into a folder under the fixture's temporary game root, and the setting is put
        // back in finally.
        string packs = System.IO.Path.Combine(_fx.GameRoot, "MyPacks");
        Plugin.Config.GlobalPacksPath = packs;
        try
        {
            // The name's outer spaces are trimmed for the manifest, and a new pack starts at
            // version 0.1.0.
            string made = PackCreator.Create("  My: Skin ", "Ann", out string error);
            Assert.Null(error);
            string manifest = System.IO.File.ReadAllText(System.IO.Path.Combine(made, "pack.json"));
            var json = Newtonsoft.Json.Linq.JObject.Parse(manifest);
            Assert.Equal("My: Skin", (string)json["name"]);
            Assert.Equal("Ann", (string)json["author"]);
            Assert.Equal("0.1.0", (string)json["version"]);
            Assert.StartsWith(packs, made);
            // The folder above the pack is a repository top: its .gitignore keeps only what Stitchwork reads.
            string ignore = System.IO.File.ReadAllText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(made), ".gitignore"));
            Assert.Contains("!/Stitchwork/", ignore);

            // The same name, given without the spaces, finds the folder made above, so names that
            // trim alike collide.
            Assert.Null(PackCreator.Create("My: Skin", null, out error));
            Assert.Contains("already has a folder", error);
            // A name made only of dots and spaces is refused as no name at all.
            Assert.Null(PackCreator.Create(" ... ", null, out error));
            Assert.Equal("Give the pack a name.", error);
        }
        finally { Plugin.Config.GlobalPacksPath = ""; }
    }

    [Fact]
    public void TheDumpGuardBlocksSavesUntilTheTitleScreen()
    {
        var gm = new GameObject("GameManager").AddComponent<GameManager>();
        Object.DontDestroyOnLoad(gm.gameObject);
        bool answered = false;
        gm.SaveGame(0, ok => answered = ok);
        Assert.Equal(1, gm.SaveWrites);

        Stitchwork.Util.DumpSaveGuard.Engage();
        answered = false;
        gm.SaveGame(0, ok => answered = ok);
        // A status record write under the guard adds no write either.
        gm.SetStatusRecordInt("RecPermadeathMode", 1);
        Assert.Equal(1, gm.SaveWrites);
        Assert.True(answered);           // a blocked save still answers its callback

        // Loading a gameplay scene does not release the guard; only the title scene does, after
        // which a save writes again.
        UnityEngine.SceneManagement.SceneManager.LoadScene("Tut_01");
        StandInEngine.Tick();
        gm.SaveGame(0, null);
        Assert.Equal(1, gm.SaveWrites);
        UnityEngine.SceneManagement.SceneManager.LoadScene("Menu_Title");
        StandInEngine.Tick();
        gm.SaveGame(0, null);
        Assert.Equal(2, gm.SaveWrites);
        Object.DestroyImmediate(gm.gameObject);
    }
}
