/*
 * Tests for game text handling. YAML files at <sheet>/<language>.yml under
 * DialogueHandler.TextLoadPath or a pack's Text folder override TeamCherry.Localization strings; a
 * dump writes the game's own strings for every language; DialogueFlagTracker records PlayerData
 * writes; and TextMergePanel pulls a pack's lines into the working folder. Strings are seeded with
 * Language.Set and read back with Language.Get, so each test invalidates the cached sheet after
 * touching a file and removes the file again at the end.
 */
using System.IO;
using Stitchwork.GUI;
using Stitchwork.Handlers;
using Stitchwork.Packs;
using TeamCherry.Localization;
using Xunit;

namespace Stitchwork.Tests;

[Collection("Plugin")]
public class TextTests
{
    /// <summary>
    /// Shared Plugin collection fixture, used for its game root folder.
    /// </summary>
    private readonly PluginFixture _fx;
    public TextTests(PluginFixture fx) { _fx = fx; }

    [Fact]
    public void AWorkingTextFileReplacesAGameStringUntilItChanges()
    {
        // Seeds the game's own value so the override and the unmodified string can be told apart.
        Language.Set("Prompts", "DOOR_OPEN", "Open the door");
        string file = Path.Combine(DialogueHandler.TextLoadPath, "Prompts", "EN.yml");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // The file holds a full-line comment, a trailing comment and escaped inner quotes; the
        // expected value keeps the quotes and drops both comments.
        File.WriteAllText(file, "# a translator's note\nDOOR_OPEN: \"Push the \\\"door\\\"\"  # passed\n");
        // The cached sheet for this language must be dropped before Get sees the new file.
        DialogueHandler.InvalidateCache("Prompts", "EN");

        Assert.Equal("Push the \"door\"", Language.Get("DOOR_OPEN", "Prompts"));
        // GameText skips the file and gives the seeded game value.
        Assert.Equal("Open the door", DialogueHandler.GameText("Prompts", "DOOR_OPEN"));
        Assert.Equal("#!#NOPE#!#", Language.Get("NOPE", "Prompts"));    // keys the file lacks stay the game's

        File.WriteAllText(file, "DOOR_OPEN: \"Shove it\"\n");
        // Moves the write time a minute ahead so the change is seen even if the rewrite would land
        // on the same timestamp.
        File.SetLastWriteTimeUtc(file, System.DateTime.UtcNow.AddMinutes(1));
        // True when a changed file was reloaded.
        Assert.True(DialogueHandler.ReloadIfChanged());
        Assert.Equal("Shove it", Language.Get("DOOR_OPEN", "Prompts"));
        // False now because nothing has changed since the last check.
        Assert.False(DialogueHandler.ReloadIfChanged());
        File.Delete(file);
        DialogueHandler.InvalidateCache("Prompts", "EN");
    }

    [Fact]
    public void TheTextDumpWritesTheGamesOwnStringsForEveryLanguage()
    {
        Language.Set("Lore", "BELL_1", "The bell \"rings\"");
        string over = Path.Combine(DialogueHandler.TextLoadPath, "Lore", "EN.yml");
        Directory.CreateDirectory(Path.GetDirectoryName(over));
        // An English override is in place, yet the dump must still write the seeded game value.
        File.WriteAllText(over, "BELL_1: \"Modded\"\n");
        DialogueHandler.InvalidateCache("Lore", "EN");
        // Starts in FR so the test can check that the dump, after going through every language,
        // returns to it.
        Language.SwitchLanguage(LanguageCode.FR);

        var r = DialogueHandler.DumpText();

        Assert.Null(r.Error);
        Assert.Equal(LanguageCode.FR, Language.CurrentLanguage());   // the player's language comes back
        // One language for each LanguageCode name.
        Assert.Equal(System.Enum.GetNames(typeof(LanguageCode)).Length, r.Languages);
        string dump = Path.Combine(Plugin.BasePath, "Dumps", "Text", "Lore");
        // Inner quotes come out escaped with backslashes in the dumped line.
        Assert.Contains("BELL_1: \"The bell \\\"rings\\\"\"", File.ReadAllLines(Path.Combine(dump, "EN.yml")));
        Assert.True(File.Exists(Path.Combine(dump, "JA.yml")));
        Language.SwitchLanguage(LanguageCode.EN);
        File.Delete(over);
        DialogueHandler.InvalidateCache("Lore", "EN");
    }

    [Fact]
    public void FlagChangesAreRecordedWithTheirFirstValue()
    {
        var pd = PlayerData.instance;
        // Sets false before clearing the log, so the recorded original is the value just before
        // the first tracked change.
        pd.SetBool("metTheSmith", false);
        DialogueFlagTracker.ClearLog();
        pd.SetBool("metTheSmith", true);
        pd.SetInt("rosaries", 5);
        // Two writes to rosaries: Original stays at its first value 0 while Current follows to 5
        // and then 6.
        pd.IncrementInt("rosaries");
        pd.SetString("lastBench", "Bone");

        Assert.True(DialogueFlagTracker.Changes.TryGetValue("metTheSmith", out var met));
        Assert.Equal((FlagKind.Bool, (object)false, (object)true), (met.Kind, met.Original, met.Current));
        var ros = DialogueFlagTracker.Changes["rosaries"];
        Assert.Equal((FlagKind.Int, (object)0, (object)6), (ros.Kind, ros.Original, ros.Current));
        Assert.Equal((object)"Bone", DialogueFlagTracker.Changes["lastBench"].Current);
        pd.SetBool("sameAgain", false);           // a write that changes nothing is not recorded
        Assert.False(DialogueFlagTracker.Changes.ContainsKey("sameAgain"));
    }

    [Fact]
    public void APacksTextReplacesAGameStringUnderTheWorkingFolderAndAPullMergesItIn()
    {
        string packs = Path.Combine(_fx.GameRoot, "TextPacks");
        Directory.CreateDirectory(packs);
        // Packs live under the fixture's game root; the finally block clears this path.
        Plugin.Config.GlobalPacksPath = packs;
        string working = Path.Combine(DialogueHandler.TextLoadPath, "Bench", "EN.yml");
        Language.Set("Bench", "BENCH_REST", "Rest");
        Language.Set("Bench", "BENCH_LEAVE", "Leave");
        try
        {
            PackCreator.Create("Lines", null, out _);
            PackManager.ReloadAll("test");
            // Lines is the only pack, so Single returns it.
            var pack = Assert.Single(PackManager.AllPacks);
            pack.IsEnabled = true;
            Directory.CreateDirectory(Path.Combine(pack.Path, "Text", "Bench"));
            // The pack sets both keys, while the working file below sets only BENCH_LEAVE.
            File.WriteAllText(Path.Combine(pack.Path, "Text", "Bench", "EN.yml"), "BENCH_REST: \"Sit a while\"\nBENCH_LEAVE: \"Stand up\"\n");
            Directory.CreateDirectory(Path.GetDirectoryName(working));
            File.WriteAllText(working, "BENCH_LEAVE: \"Go\"\n");
            DialogueHandler.InvalidateCache("Bench", "EN");

            // BENCH_REST has no working-folder entry, so the pack's value shows through.
            Assert.Equal("Sit a while", Language.Get("BENCH_REST", "Bench"));
            Assert.Equal("Go", Language.Get("BENCH_LEAVE", "Bench"));     // the working folder wins

            // The scan compares pack and working folder: the key only the pack has counts as
            // added, and the key both set differently is a conflict.
            TextMergePanel.StartScan(pack);
            Assert.Equal(1, TextMergePanel.Plan.AddedCount);
            var clash = Assert.Single(TextMergePanel.Plan.Conflicts);
            Assert.Equal(("BENCH_LEAVE", "Go", "Stand up"), (clash.Key, clash.RootValue, clash.PackValue));
            // Choice 1 takes the pack's value for this conflict.
            clash.Choice = 1;
            TextMergePanel.Pull();
            Assert.False(TextMergePanel.ReviewActive);
            // BENCH_REST, which the working file lacked, is added, and BENCH_LEAVE takes the
            // chosen pack value.
            Assert.Equal(new[] { "BENCH_LEAVE: \"Stand up\"", "BENCH_REST: \"Sit a while\"" }, File.ReadAllLines(working));
            // The pull records a backup folder that exists afterwards.
            Assert.True(Directory.Exists(TextMergePanel.LastResult.Backup));

            // With the pack off, the value can only come from the working file, which shows the
            // pull wrote it there.
            pack.IsEnabled = false;
            DialogueHandler.InvalidateCache("Bench", "EN");
            Assert.Equal("Stand up", Language.Get("BENCH_LEAVE", "Bench"));   // now the working folder's own line
        }
        finally
        {
            Plugin.Config.GlobalPacksPath = "";
            PackManager.ReloadAll("test");
            File.Delete(working);
            DialogueHandler.InvalidateCache("Bench", "EN");
        }
    }
}
