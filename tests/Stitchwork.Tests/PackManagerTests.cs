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
            Assert.All(PackManager.AllPacks, p => Assert.True(p.IsEnabled));

            // The player's order and switches survive a rescan, and a renamed folder keeps them.
            var beta = PackManager.AllPacks[1];
            beta.IsEnabled = false;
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
}
