/*
 * Tests pack loading and the pack manager window from end to end. Each test makes packs on disk in
 * a new folder under the fixture's game root and has PackManager scan them. It then checks the
 * listed order, on and off states, active paths, rules, and the files written by merge, convert,
 * check and edge cleaning. Plugin.Config and PackManager state are static and shared by the whole
 * "Plugin" collection, so every test sets its own packs path and resets it in finally. Work that
 * ends on a later update, such as file watching, merges and toasts, is awaited by ticking with
 * short sleeps up to a limit.
 */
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

    /// <summary>
    /// The tests rely on PackCreator.Create putting new packs in the folder set here as
    /// GlobalPacksPath.
    /// </summary>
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
            // A folder with no pack in it is not listed. It is counted in SkippedFolders and
            // logged with its full path.
            Directory.CreateDirectory(Path.Combine(packs, "NotAPack"));
            PackManager.ReloadAll("test");
            Assert.Equal(new[] { "Alpha", "Beta" }, PackManager.AllPacks.Select(p => p.Name));
            Assert.Equal(1, PackManager.SkippedFolders);
            Assert.True(_fx.Logged("Skipped " + Path.Combine(packs, "NotAPack")));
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
            // A condition node prints as "key: value", so the scene gate reads "scene: Dark".
            Assert.Equal("scene: Dark", pack.Rules.Sets.Single().Node.ToString());

            // The file is rewritten while the pack is on. The loop allows up to 200 rounds of 50
            // ms sleep and a tick, about ten seconds, for the watcher to reread it.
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
        // The install folder has a.png and b.png. The working folder already has its own b.png,
        // "mine", which must not be overwritten.
        string old = Path.Combine(Plugin.InstallPath, "Sprites", "Coll");
        Directory.CreateDirectory(old);
        File.WriteAllText(Path.Combine(old, "a.png"), "a");
        Directory.CreateDirectory(Path.Combine(Plugin.BasePath, "Sprites", "Coll"));
        File.WriteAllText(Path.Combine(Plugin.BasePath, "Sprites", "Coll", "b.png"), "mine");
        File.WriteAllText(Path.Combine(old, "b.png"), "old");

        WorkingRootMigration.Detect();
        Assert.True(WorkingRootMigration.LegacyContentPresent);
        Assert.Contains("Sprites", WorkingRootMigration.FoundNames);

        // The migration runs in the background. The wait loop polls for up to 100 × 20 ms while
        // the state is Running.
        WorkingRootMigration.MigrateNow();
        for (int i = 0; i < 100 && WorkingRootMigration.State == WorkingRootMigration.MigrationState.Running; i++) Thread.Sleep(20);
        Assert.Equal(WorkingRootMigration.MigrationState.Done, WorkingRootMigration.State);
        Assert.Equal("a", File.ReadAllText(Path.Combine(Plugin.BasePath, "Sprites", "Coll", "a.png")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(Plugin.BasePath, "Sprites", "Coll", "b.png")));
        Assert.True(File.Exists(Path.Combine(old, "a.png")));      // a copy, never a move
        // a.png was copied and b.png was skipped because the working copy exists, which gives one
        // copied and one skipped.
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
            // Base gets Sprites/a.png. Extra gets Sprites/b.png and a draft in Sprites/Hornet_WIP.
            string a = PackCreator.Create("Base", null, out _), b = PackCreator.Create("Extra", null, out _);
            Directory.CreateDirectory(Path.Combine(a, "Sprites"));
            File.WriteAllText(Path.Combine(a, "Sprites", "a.png"), "a");
            Directory.CreateDirectory(Path.Combine(b, "Sprites", "Hornet_WIP"));
            File.WriteAllText(Path.Combine(b, "Sprites", "b.png"), "b");
            File.WriteAllText(Path.Combine(b, "Sprites", "Hornet_WIP", "draft.png"), "wip");
            PackManager.ReloadAll("test");
            var base_ = PackManager.AllPacks.First(p => p.Name == "Base");
            var extra = PackManager.AllPacks.First(p => p.Name == "Extra");
            // Base is the main part, whose files go to the new pack's root. Extra becomes a set
            // whose name PackMerger.SetName makes from "Extra", index 1 and an empty set of taken
            // names.
            var plan = PackMerger.MakePlan("Both", new PackMerger.Part { Pack = base_ },
                new[] { new PackMerger.Part { Pack = extra, SetName = PackMerger.SetName("Extra", 1, new System.Collections.Generic.HashSet<string>()) } }, null);
            PackMerger.Result result = null;
            PackMerger.Start(plan, r => result = r);
            for (int i = 0; i < 200 && result == null; i++) { Thread.Sleep(10); StandInEngine.Tick(); }   // Plugin.Update hands it back

            Assert.NotNull(result);
            Assert.Null(result.Error);
            // One set is made and one thing is left out; the checks below show the Hornet_WIP
            // folder missing from the set.
            Assert.Equal((1, 1), (result.Sets, result.LeftOut));
            string set = plan.Sets[0].SetName;
            Assert.Equal("a", File.ReadAllText(Path.Combine(result.Root, "Sprites", "a.png")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(result.Root, "Sets", set, "Sprites", "b.png")));
            Assert.False(Directory.Exists(Path.Combine(result.Root, "Sets", set, "Sprites", "Hornet_WIP")));
            // The merged pack's conditions load with no findings, and binding them yields exactly
            // the one set made from Extra.
            var rules = PackRules.Load(result.Root);
            Assert.Empty(rules.Findings);
            rules.Bind(PackManager.CurrentRuleScope(), "Both");
            Assert.Equal(set, Assert.Single(rules.Sets).Name);
            PackManager.ReloadAll("test");
            PackManager.AllPacks.Single(p => p.Name == "Both").IsEnabled = true;
            PackManager.SaveState();
            PackManager.ReloadAll("test");
            Assert.Contains(Path.Combine(result.Root, "Sets", set), PackManager.ActivePackPaths);   // on by the always-on rule

            PackMerger.Result again = null;
            // The error is there right after Start returns, so a merge into an existing "Both"
            // folder fails before any background work.
            PackMerger.Start(PackMerger.MakePlan("Both", new PackMerger.Part { Pack = base_ }, new PackMerger.Part[0], null), r => again = r);
            Assert.NotNull(again?.Error);                      // never into an existing folder
        }
        finally { Plugin.Config.GlobalPacksPath = ""; PackManager.ReloadAll("test"); }
    }

    /// <summary>
    /// Two ticks after the release give the window time to open or close before the next click.
    /// </summary>
    private static void PressPackManagerKey()
    {
        StandInEngine.Press(Plugin.Config.ShowPackManagerKey);
        StandInEngine.Tick();
        StandInEngine.Release(Plugin.Config.ShowPackManagerKey);
        StandInEngine.Tick(2);
    }

    /// <summary>Opens the pack manager and rescans, as the player does after adding packs.</summary>
    private static void OpenPackManager()
    {
        TickUntil(() => !PackManager.SwitchPending);       // an earlier apply ends with its own toast
        PressPackManagerKey();
        Rescan();
    }

    /// <summary>
    /// The first active button named "Rescan" is clicked, so the window must be open.
    /// </summary>
    private static void Rescan() =>
        Click(Object.FindObjectsOfType<Stitchwork.GUI.Kit.KitButton>().First(b => b.name == "Rescan" && b.gameObject.activeInHierarchy));

    /// <summary>Back to the default packs folder, rescanned, and the window closed.</summary>
    private static void ClosePackManager()
    {
        Plugin.Config.GlobalPacksPath = "";
        Rescan();
        PressPackManagerKey();
    }

    /// <summary>
    /// Lets the tests click a button or clickable component directly.
    /// </summary>
    private static void Click(Component c) => Pointer.Click(c.gameObject);

    /// <summary>Clicks the button of that name on the pack manager's row that names the pack; false when the row has none.</summary>
    private static bool ClickOnRow(string pack, string button)
    {
        // One tick first, so rows built by the last click are in the panel. First throws when no
        // Text in the shown panel names the pack.
        StandInEngine.Tick();
        var row = Stitchwork.GUI.CanvasPackManager.ShownPanel.GetComponentsInChildren<UnityEngine.UI.Text>().First(t => t.text == pack).transform.parent;
        var found = row.GetComponentsInChildren<Stitchwork.GUI.Kit.KitButton>().FirstOrDefault(b => b.name == button);
        if (found == null) return false;
        Click(found);
        return true;
    }

    /// <summary>
    /// The caller must read ReloadToast.Version before the action that makes the toast. This waits
    /// until the version moves past it and returns the newest toast's title.
    /// </summary>
    private static string AwaitToast(int version)
    {
        TickUntil(() => Stitchwork.GUI.ReloadToast.Version != version);
        return Stitchwork.GUI.ReloadToast.Current.Title;
    }

    [Fact]
    public void ThePackManagerChecksAGoodAndABrokenPackIntoReportsThatDiffer()
    {
        string packs = NewPacksFolder("CheckPacks");
        try
        {
            PackCreator.Create("Sound", null, out _);
            string broken = PackCreator.Create("Cracked", null, out _);
            // The manifest has an author but no name, and the conditions file is not valid JSON.
            File.WriteAllText(Path.Combine(broken, "pack.json"), "{ \"author\": \"Ann\" }");
            File.WriteAllText(Path.Combine(broken, "conditions.json"), "{ not json");
            OpenPackManager();
            // && runs Cracked's check only if Sound's row had a Check button.
            Assert.True(ClickOnRow("Sound", "Check") && ClickOnRow("Cracked", "Check"));
            // Single throws unless exactly one report under doctor-reports starts with the pack's
            // name.
            string Report(string name) => File.ReadAllText(Directory.GetFiles(Path.Combine(Plugin.BasePath, "doctor-reports"), name + "*").Single());
            Assert.Contains("conditions.json", Report("Cracked"));
            Assert.Contains("pack.json", Report("Cracked"));                 // a manifest without a name
            Assert.DoesNotContain("conditions.json", Report("Sound"));
            // Cracked's row now shows ShowReport after its check. Sound's check found no light
            // edges, so its row offers no CleanEdges.
            Assert.True(ClickOnRow("Cracked", "ShowReport"));
            Assert.False(ClickOnRow("Sound", "CleanEdges"));
        }
        finally { ClosePackManager(); }
    }

    [Fact]
    public void ACheckedPacksLightEdgesAreCleanedFromItsRowKeepingABackupAndASecondCleanFindsNothing()
    {
        string packs = NewPacksFolder("HaloPacks");
        try
        {
            string file = Path.Combine(PackCreator.Create("HaloPack", null, out _), "Sprites", "Coll", "atlas", "Halo.png");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // A red 2x2 in the middle of a 4x4, the rest invisible white: a white halo when scaled.
            var tex = new Texture2D(4, 4);
            var px = new Color32[16];
            for (int i = 0; i < 16; i++) px[i] = new Color32(255, 255, 255, 0);
            // Row-major in a 4x4, indices 5, 6, 9 and 10 are rows 1 and 2, columns 1 and 2: the
            // centre square.
            foreach (int i in new[] { 5, 6, 9, 10 }) px[i] = new Color32(200, 0, 0, 255);
            tex.SetPixels32(px);
            File.WriteAllBytes(file, tex.EncodeToPNG());
            OpenPackManager();
            Assert.False(ClickOnRow("HaloPack", "CleanEdges"));                // offered once a check finds them
            Assert.True(ClickOnRow("HaloPack", "Check"));
            int version = Stitchwork.GUI.ReloadToast.Version;
            Assert.True(ClickOnRow("HaloPack", "CleanEdges"));
            Assert.Equal("Edges cleaned", AwaitToast(version));
            var after = new Texture2D(2, 2);
            // LoadImage replaces the 2x2 size with the file's own size.
            after.LoadImage(File.ReadAllBytes(file));
            // Index 4 is row 1, column 0, just left of red pixel 5. After cleaning it takes the
            // red's colour (200, 0, 0) and keeps alpha 0.
            var edge = after.GetPixels32()[4];                       // beside the red, still invisible
            Assert.Equal((200, 0, 0, 0), (edge.r, edge.g, edge.b, edge.a));
            // Exactly one backup of Halo.png is kept, somewhere under Backups/clean-edges.
            Assert.Single(Directory.GetFiles(Path.Combine(Plugin.BasePath, "Backups", "clean-edges"), "Halo.png", SearchOption.AllDirectories));
            version = Stitchwork.GUI.ReloadToast.Version;
            // The first clean left no white edge, so the second clean reports nothing to clean.
            Assert.True(ClickOnRow("HaloPack", "CleanEdges"));
            Assert.Equal("Nothing to clean", AwaitToast(version));
        }
        finally { ClosePackManager(); }
    }

    [Fact]
    public void ACustomizerSkinConvertedFromItsRowBecomesANewPackSwitchedOff()
    {
        string packs = NewPacksFolder("ConvertPacks");
        string skin = Path.Combine(PackLayout.CustomizerRoot, "OldSkin");
        try
        {
            // A customizer skin with an active.txt marker and one atlas in a Hornet folder.
            Directory.CreateDirectory(Path.Combine(skin, "Hornet"));
            File.WriteAllText(Path.Combine(skin, "active.txt"), "");
            File.WriteAllText(Path.Combine(skin, "Hornet", "atlas0.png"), "run");
            OpenPackManager();
            int version = Stitchwork.GUI.ReloadToast.Version;
            Assert.True(ClickOnRow("OldSkin", "Convert"));
            Assert.Equal("Pack converted", AwaitToast(version));
            // The conversion writes "<skin> (Stitchwork)" into the packs folder with the pack
            // content under Stitchwork. The Hornet atlas goes to Spritesheets/Hornet, and the new
            // pack starts off.
            string target = Path.Combine(packs, "OldSkin (Stitchwork)");
            Assert.Equal("run", File.ReadAllText(Path.Combine(target, "Stitchwork", "Spritesheets", "Hornet", "atlas0.png")));
            Assert.False(PackManager.AllPacks.Single(p => p.Path == Path.Combine(target, "Stitchwork")).IsEnabled);

            PackConverter.Result empty = null;
            // An empty folder has nothing to convert, and the error is there as soon as Start
            // returns.
            PackConverter.Start(Directory.CreateDirectory(Path.Combine(_fx.GameRoot, "Blank")).FullName, "Blank", PackConverter.Source.Customizer, r => empty = r);
            Assert.NotNull(empty.Error);
        }
        finally { Directory.Delete(skin, true); ClosePackManager(); }
    }

    [Fact]
    public void ACustomKnightSkinInThePacksFolderIsConvertedFromItsRowIntoAKnightPackSwitchedOff()
    {
        string packs = NewPacksFolder("KnightPacks");
        try
        {
            Directory.CreateDirectory(Path.Combine(packs, "Pale"));
            File.WriteAllText(Path.Combine(packs, "Pale", "Knight.png"), "knight");
            OpenPackManager();
            // A folder holding only Knight.png is not counted as skipped; it is listed as a skin
            // that can be converted.
            Assert.Equal(0, PackManager.SkippedFolders);
            int version = Stitchwork.GUI.ReloadToast.Version;
            Assert.True(ClickOnRow("Pale", "Convert"));
            Assert.Equal("Pack converted", AwaitToast(version));
            // The Knight image becomes Spritesheets/Knight(Hollownest)/atlas0.png inside "Pale
            // (Knight)/Stitchwork".
            string target = Path.Combine(packs, "Pale (Knight)", "Stitchwork");
            Assert.Equal("knight", File.ReadAllText(Path.Combine(target, "Spritesheets", "Knight(Hollownest)", "atlas0.png")));
            Assert.False(PackManager.AllPacks.Single(p => p.Path == target).IsEnabled);
        }
        finally { ClosePackManager(); }
    }

    /// <summary>Turns every listed pack on, as packs.json keeps it, and reads the packs again.</summary>
    private static void EnableAll()
    {
        // The first reload lists the packs just made, and the last reload applies the saved
        // states.
        PackManager.ReloadAll("test");
        foreach (var p in PackManager.AllPacks) p.IsEnabled = true;
        PackManager.SaveState();
        PackManager.ReloadAll("test");
    }

    private static void TickUntil(System.Func<bool> done)
    {
        // Waits for at most 200 rounds of 20 ms and a tick, about four seconds. On timeout it
        // returns quietly and leaves the failure to the caller's assertion.
        for (int i = 0; i < 200 && !done(); i++) { Thread.Sleep(20); StandInEngine.Tick(); }
    }

    [Fact]
    public void AnEditInAnEnabledPackOfThePacksFolderReloadsAndABrokenRulesFileIsLogged()
    {
        NewPacksFolder("WatchedPacks");
        try
        {
            string content = PackCreator.Create("Watched", null, out _);
            string sheet = Directory.CreateDirectory(Path.Combine(content, "Text", "PackSigns")).FullName;
            // The broken rules file is logged, but the pack still loads and its content joins
            // PluginPackPaths.
            File.WriteAllText(Path.Combine(content, "conditions.json"), "{ not json");
            EnableAll();
            Assert.Contains(content, Plugin.PluginPackPaths);
            Assert.True(_fx.Logged("[Packs] Watched: conditions.json: not valid JSON"));
            Thread.Sleep(300);                                   // the new watchers settle
            // The value is set straight into the language table so that the later change can only
            // come from the pack's sheet being reread.
            TeamCherry.Localization.Language.Set("PackSigns", "TOLL", "Ring twice");
            Assert.Equal("Ring twice", TeamCherry.Localization.Language.Get("TOLL", "PackSigns"));
            // Writing EN.yml into the watched pack's sheet folder makes a reload replace "Ring
            // twice" with "Ring once".
            File.WriteAllText(Path.Combine(sheet, "EN.yml"), "TOLL: \"Ring once\"\n");
            TickUntil(() => TeamCherry.Localization.Language.Get("TOLL", "PackSigns") == "Ring once");
            Assert.Equal("Ring once", TeamCherry.Localization.Language.Get("TOLL", "PackSigns"));
        }
        finally { Plugin.Config.GlobalPacksPath = ""; PackManager.ReloadAll("test"); }
    }

    [Fact]
    public void ASetGatedOnASceneIsContentInThatSceneOnly()
    {
        NewPacksFolder("ScenePacks");
        try
        {
            string content = PackCreator.Create("Caves", null, out _);
            // The Damp set is gated on the condition InCave, which holds only in scene Cave_01.
            string set = Path.Combine(content, "Sets", "Damp");
            Directory.CreateDirectory(Path.Combine(set, "Text", "CaveSigns"));
            File.WriteAllText(Path.Combine(set, "Text", "CaveSigns", "EN.yml"), "DRIP: \"Drip\"\n");
            File.WriteAllText(Path.Combine(content, "conditions.json"),
                @"{ ""conditions"": { ""InCave"": { ""scene"": ""Cave_01"" } }, ""sets"": [ { ""name"": ""Damp"", ""when"": ""InCave"" } ] }");
            // "Dry" is the value from before any pack, and it comes back once the set is off.
            TeamCherry.Localization.Language.Set("CaveSigns", "DRIP", "Dry");
            EnableAll();
            UnityEngine.SceneManagement.SceneManager.LoadScene("Cave_01");
            TickUntil(() => TeamCherry.Localization.Language.Get("DRIP", "CaveSigns") == "Drip");
            // In Cave_01 the set's path comes before its pack's content in ActivePackPaths.
            Assert.Equal(new[] { set, content }, PackManager.ActivePackPaths);
            Assert.Equal("Drip", TeamCherry.Localization.Language.Get("DRIP", "CaveSigns"));
            // Leaving Cave_01 drops the set, so only the pack's content stays active and the text
            // goes back to "Dry".
            UnityEngine.SceneManagement.SceneManager.LoadScene("Cave_02");
            TickUntil(() => TeamCherry.Localization.Language.Get("DRIP", "CaveSigns") == "Dry");
            Assert.Equal(new[] { content }, PackManager.ActivePackPaths);
            Assert.Equal("Dry", TeamCherry.Localization.Language.Get("DRIP", "CaveSigns"));
        }
        finally
        {
            // Menu_Title is loaded again so that later tests do not start in a cave scene.
            UnityEngine.SceneManagement.SceneManager.LoadScene("Menu_Title");
            Plugin.Config.GlobalPacksPath = "";
            PackManager.ReloadAll("test");
        }
    }

    [Fact]
    public void ASetGatedOnAnApiConditionTurnsOnWhenTheRegisteringPluginNotifies()
    {
        NewPacksFolder("ModPacks");
        bool night = false;
        try
        {
            string content = PackCreator.Create("Moonlit", null, out _);
            // Parent of the Sprites folder is the set folder Sets/Night.
            string set = Directory.CreateDirectory(Path.Combine(content, "Sets", "Night", "Sprites")).Parent.FullName;
            // "test.clock:night" names a condition that a plugin registers through StitchworkApi
            // under that owner and name.
            File.WriteAllText(Path.Combine(content, "conditions.json"), @"{ ""sets"": [ { ""name"": ""Night"", ""when"": ""test.clock:night"" } ] }");
            // The condition reads the local night each time it is checked, so flipping the local
            // changes its answer.
            Assert.True(StitchworkApi.Conditions.Register("test.clock", "night", () => night));
            EnableAll();
            StandInEngine.Tick(2);
            Assert.DoesNotContain(set, PackManager.ActivePackPaths);
            night = true;
            // After Notify and two ticks, the set is active and its path is in PluginPackPaths.
            StitchworkApi.Conditions.Notify("test.clock", "night");
            StandInEngine.Tick(2);
            Assert.Contains(set, PackManager.ActivePackPaths);
            Assert.Contains(set, Plugin.PluginPackPaths);
        }
        finally
        {
            // The registration is removed so no later test sees a "test.clock" condition.
            StitchworkApi.Conditions.RemoveAll("test.clock");
            Plugin.Config.GlobalPacksPath = "";
            PackManager.ReloadAll("test");
        }
    }

    [Fact]
    public void ASetSwitchedOffInTheConditionsPanelStaysOffAfterApply()
    {
        NewPacksFolder("PanelPacks");
        try
        {
            string content = PackCreator.Create("Crested", null, out _);
            string set = Directory.CreateDirectory(Path.Combine(content, "Sets", "Shine")).FullName;
            // The set is gated on "Always", so it is active as soon as the pack is on.
            File.WriteAllText(Path.Combine(content, "conditions.json"), @"{ ""sets"": [ { ""name"": ""Shine"", ""when"": ""Always"" } ] }");
            EnableAll();
            Assert.Contains(set, PackManager.ActivePackPaths);         // the built-in always-on rule
            OpenPackManager();
            Assert.True(ClickOnRow("Crested", "Sets"));
            StandInEngine.Tick(2);
            // The set's switch row is the SwitchRow clickable whose text starts with the set's
            // name.
            var shine = Object.FindObjectsOfType<Stitchwork.GUI.Kit.KitClickable>().First(c => c.name == "SwitchRow"
                && c.GetComponentsInChildren<UnityEngine.UI.Text>().Any(t => t.text.StartsWith("Shine")));
            Click(shine);                                                // the player switches the set off
            StandInEngine.Tick();
            Click(Object.FindObjectsOfType<Stitchwork.GUI.Kit.KitButton>().First(b => b.name == "Apply" && b.gameObject.activeInHierarchy));
            Assert.DoesNotContain(set, PackManager.ActivePackPaths);
            PackManager.ReloadAll("test");                               // as at the next start
            // The off switch is saved in the pack's SetStates, so a reload keeps the set out of
            // ActivePackPaths.
            Assert.True(PackManager.AllPacks.Single().SetStates["Shine"].Off);
            Assert.DoesNotContain(set, PackManager.ActivePackPaths);
        }
        finally { ClosePackManager(); }
    }
}
