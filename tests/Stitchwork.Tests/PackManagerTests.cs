using System.IO;
using System.Linq;
using System.Threading;
using Stitchwork.Packs;
using Stitchwork.Util;
using UnityEngine;
using Xunit;

namespace Stitchwork.Tests;

[Collection("Plugin")]
public class PackManagerTests
{
    private readonly PluginFixture _fx;
    public PackManagerTests(PluginFixture fx) { _fx = fx; }

    private string NewPacksFolder(string name)
    {
        string packs = Path.Combine(_fx.GameRoot, name);
        Directory.CreateDirectory(packs);
        Plugin.Config.GlobalPacksPath = packs;
        return packs;
    }

    [Fact]
    public void PacksInThePacksFolderAreListedAndKeepTheirOrderAndState()
    {
        string packs = NewPacksFolder("ListPacks");
        try
        {
            PackCreator.Create("Alpha", "Ann", out _);
            PackCreator.Create("Beta", null, out _);
            Directory.CreateDirectory(Path.Combine(packs, "NotAPack"));
            PackManager.ReloadAll("test");
            Assert.Equal(new[] { "Alpha", "Beta" }, PackManager.AllPacks.Select(p => p.Name));
            Assert.Equal(1, PackManager.SkippedFolders);
            Assert.All(PackManager.AllPacks, p => Assert.False(p.IsEnabled));     // new packs start off

            // The player's order and switches survive a rescan, and a renamed folder keeps them.
            PackManager.AllPacks[0].IsEnabled = true;
            PackManager.AllPacks.Reverse();
            PackManager.SaveState();
            Directory.Move(Path.Combine(packs, "Beta"), Path.Combine(packs, "Beta v2"));
            PackManager.ReloadAll("test");
            Assert.Equal(new[] { "Beta", "Alpha" }, PackManager.AllPacks.Select(p => p.Name));
            Assert.False(PackManager.AllPacks[0].IsEnabled);
            Assert.Equal(new[] { PackManager.AllPacks[1].Path }, PackManager.ActivePackPaths);
        }
        finally { Plugin.Config.GlobalPacksPath = ""; PackManager.ReloadAll("test"); }
    }

    [Fact]
    public void AChangedConditionsFileIsReadAgainAfterAQuietSpell()
    {
        string packs = NewPacksFolder("RulePacks");
        try
        {
            string content = PackCreator.Create("Ruled", null, out _);
            Directory.CreateDirectory(Path.Combine(content, "Sets", "Night"));
            File.WriteAllText(Path.Combine(content, "conditions.json"), @"{ ""conditions"": { ""Night"": { ""scene"": ""Dark"" } } }");
            WorkingRootMigration.PollReloadRequest();     // a reload another test queued would re-read everything
            PackManager.ReloadAll("test");
            PackManager.AllPacks.Single().IsEnabled = true;                  // the player turns it on
            PackManager.SaveState();
            PackManager.ReloadAll("test");
            var pack = PackManager.AllPacks.Single();
            Assert.Equal("scene: Dark", pack.Rules.Sets.Single().Node.ToString());

            File.WriteAllText(Path.Combine(content, "conditions.json"), @"{ ""conditions"": { ""Night"": { ""scene"": ""Moon"" } } }");
            string Gate() => PackManager.AllPacks.Single().Rules.Sets.Single().Node.ToString();
            for (int i = 0; i < 200 && Gate() != "scene: Moon"; i++)
            {
                Thread.Sleep(50);
                StandInEngine.Tick();
            }
            Assert.Equal("scene: Moon", Gate());
        }
        finally { Plugin.Config.GlobalPacksPath = ""; PackManager.ReloadAll("test"); }
    }

    [Fact]
    public void ContentLeftInTheInstallFolderIsCopiedToTheWorkingFolder()
    {
        string old = Path.Combine(Plugin.InstallPath, "Sprites", "Coll");
        Directory.CreateDirectory(old);
        File.WriteAllText(Path.Combine(old, "a.png"), "a");
        Directory.CreateDirectory(Path.Combine(Plugin.BasePath, "Sprites", "Coll"));
        File.WriteAllText(Path.Combine(Plugin.BasePath, "Sprites", "Coll", "b.png"), "mine");
        File.WriteAllText(Path.Combine(old, "b.png"), "old");

        WorkingRootMigration.Detect();
        Assert.True(WorkingRootMigration.LegacyContentPresent);
        Assert.Contains("Sprites", WorkingRootMigration.FoundNames);

        WorkingRootMigration.MigrateNow();
        for (int i = 0; i < 100 && WorkingRootMigration.State == WorkingRootMigration.MigrationState.Running; i++) Thread.Sleep(20);
        Assert.Equal(WorkingRootMigration.MigrationState.Done, WorkingRootMigration.State);
        Assert.Equal("a", File.ReadAllText(Path.Combine(Plugin.BasePath, "Sprites", "Coll", "a.png")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(Plugin.BasePath, "Sprites", "Coll", "b.png")));
        Assert.True(File.Exists(Path.Combine(old, "a.png")));      // a copy, never a move
        Assert.Equal((1, 1), (WorkingRootMigration.CopiedCount, WorkingRootMigration.SkippedCount));

        // The marker stops the offer coming back.
        WorkingRootMigration.Detect();
        Assert.False(WorkingRootMigration.LegacyContentPresent);
    }

    [Fact]
    public void TwoPacksMergeIntoOneWithTheOtherAsAnAlwaysOnSet()
    {
        string packs = NewPacksFolder("MergePacks");
        try
        {
            string a = PackCreator.Create("Base", null, out _), b = PackCreator.Create("Extra", null, out _);
            Directory.CreateDirectory(Path.Combine(a, "Sprites"));
            File.WriteAllText(Path.Combine(a, "Sprites", "a.png"), "a");
            Directory.CreateDirectory(Path.Combine(b, "Sprites", "Hornet_WIP"));
            File.WriteAllText(Path.Combine(b, "Sprites", "b.png"), "b");
            File.WriteAllText(Path.Combine(b, "Sprites", "Hornet_WIP", "draft.png"), "wip");
            PackManager.ReloadAll("test");
            var base_ = PackManager.AllPacks.First(p => p.Name == "Base");
            var extra = PackManager.AllPacks.First(p => p.Name == "Extra");
            var plan = PackMerger.MakePlan("Both", new PackMerger.Part { Pack = base_ },
                new[] { new PackMerger.Part { Pack = extra, SetName = PackMerger.SetName("Extra", 1, new System.Collections.Generic.HashSet<string>()) } }, null);
            PackMerger.Result result = null;
            PackMerger.Start(plan, r => result = r);
            for (int i = 0; i < 200 && result == null; i++) { Thread.Sleep(10); StandInEngine.Tick(); }   // Plugin.Update hands it back

            Assert.NotNull(result);
            Assert.Null(result.Error);
            Assert.Equal((1, 1), (result.Sets, result.LeftOut));
            string set = plan.Sets[0].SetName;
            Assert.Equal("a", File.ReadAllText(Path.Combine(result.Root, "Sprites", "a.png")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(result.Root, "Sets", set, "Sprites", "b.png")));
            Assert.False(Directory.Exists(Path.Combine(result.Root, "Sets", set, "Sprites", "Hornet_WIP")));
            var rules = PackRules.Load(result.Root);
            Assert.Empty(rules.Findings);
            rules.Bind(PackManager.CurrentRuleScope(), "Both");
            Assert.Equal(set, Assert.Single(rules.Sets).Name);

            PackMerger.Result again = null;
            PackMerger.Start(PackMerger.MakePlan("Both", new PackMerger.Part { Pack = base_ }, new PackMerger.Part[0], null), r => again = r);
            Assert.NotNull(again?.Error);                      // never into an existing folder
        }
        finally { Plugin.Config.GlobalPacksPath = ""; PackManager.ReloadAll("test"); }
    }

    [Fact]
    public void ACustomizerSkinIsCopiedIntoANewPackKeepingItsSheetFolders()
    {
        string packs = NewPacksFolder("ConvertPacks");
        try
        {
            string skin = Path.Combine(_fx.GameRoot, "OldSkin");
            Directory.CreateDirectory(Path.Combine(skin, "Hornet"));
            File.WriteAllText(Path.Combine(skin, "Hornet", "run.png"), "run");
            PackConverter.Result result = null;
            PackConverter.Start(skin, "Old", PackConverter.Source.Customizer, r => result = r);
            for (int i = 0; i < 200 && result == null; i++) { Thread.Sleep(10); StandInEngine.Tick(); }

            Assert.NotNull(result);
            Assert.Null(result.Error);
            Assert.Equal(Path.Combine(packs, "Old (Stitchwork)"), result.Target);
            Assert.Equal("run", File.ReadAllText(Path.Combine(result.Target, "Stitchwork", "Spritesheets", "Hornet", "run.png")));
            Assert.True(File.Exists(Path.Combine(result.Target, "Stitchwork", "pack.json")));

            PackConverter.Result empty = null;
            PackConverter.Start(Directory.CreateDirectory(Path.Combine(_fx.GameRoot, "Blank")).FullName, "Blank", PackConverter.Source.Customizer, r => empty = r);
            Assert.NotNull(empty.Error);
        }
        finally { Plugin.Config.GlobalPacksPath = ""; PackManager.ReloadAll("test"); }
    }
}
