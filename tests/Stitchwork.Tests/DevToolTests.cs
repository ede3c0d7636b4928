/*
 * Drives the dev tools the way a player reaches them: a T2D sprite file picked up by a file
 * watcher, the line editor writing a text override, the Text tab's bold chord and its sheet and
 * key fields, the Audio tab's grouping of played clips, a full scene dump that resumes from a
 * progress file, and the audio log's fade-out. The tests press keys and advance StandInEngine, and
 * use Tick(until) to poll when the work happens on watcher threads. Config values, scenes and
 * files each test changes are put back in finally blocks, so the next test in the shared Plugin
 * collection starts from the same state.
 */
using System.Linq;
using System.IO;
using Stitchwork.GUI;
using Stitchwork.Handlers;
using Stitchwork.Util;
using TeamCherry.Localization;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Stitchwork.Tests;

[Collection("Plugin")]
public class DevToolTests
{
    /// <summary>
    /// The collection's shared fixture; only its GameRoot folder is used here.
    /// </summary>
    private readonly PluginFixture _fx;
    public DevToolTests(PluginFixture fx) { _fx = fx; }

    /// <summary>
    /// A texture of one colour; SetPixels32 needs exactly w * h entries, which the loop fills.
    /// </summary>
    private static Texture2D Solid(int w, int h, Color32 c)
    {
        var t = new Texture2D(w, h);
        var px = new Color32[w * h];
        for (int i = 0; i < px.Length; i++) px[i] = c;
        t.SetPixels32(px);
        return t;
    }

    /// <summary>
    /// Polls until the condition holds, sleeping 50 ms before each tick so file watchers on other
    /// threads can deliver; after 200 rounds (about 10 s) it returns anyway and leaves the caller's
    /// asserts to fail.
    /// </summary>
    private static void Tick(System.Func<bool> until)
    {
        for (int i = 0; i < 200 && !until(); i++) { System.Threading.Thread.Sleep(50); StandInEngine.Tick(); }
    }

    [Fact]
    public void AT2DFileReplacesItsUnitySpriteWhenSavedAndItsRemovalGivesTheVanillaBack()
    {
        // The " (Instance)" suffix on the sheet name is expected to be stripped: the entry below
        // reports the clean name "TestBench", and that name is also the folder the file goes into.
        var sheet = Solid(8, 8, new Color32(255, 0, 0, 255));
        sheet.name = "TestBench (Instance)";
        // A 4x4 cut from the right half of the 8x8 sheet, pivoted at bottom centre (0.5, 0 as a
        // fraction), at 64 pixels per unit.
        var vanilla = Sprite.Create(sheet, new Rect(4, 0, 4, 4), new Vector2(0.5f, 0f), 64f);
        vanilla.name = "seat";
        var r = new GameObject("Bench").AddComponent<SpriteRenderer>();
        r.sprite = vanilla;
        // A watcher of its own: another test may have moved the working folder's Sprites folder
        // away from under the plug-in's.
        using var watcher = new SpriteFileWatcher();
        // The path is LoadPath/T2D/<clean sheet name>/<sprite name>.png, which is how the loader
        // ties the file to this sprite.
        string file = Path.Combine(SpriteLoader.LoadPath, "T2D", "TestBench", "seat.png");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        System.Threading.Thread.Sleep(300);       // the watcher takes up the new folder before the file comes
        File.WriteAllBytes(file, Solid(6, 2, new Color32(0, 0, 255, 255)).EncodeToPNG());

        // The watcher reports from its own thread, so the swap only lands after some ticks.
        Tick(() => r.sprite != vanilla);

        Assert.True(T2DLoader.IsOurSprite(r.sprite));
        // The replacement takes its size from the file (6x2) but keeps the vanilla sprite's 64
        // pixels per unit.
        Assert.Equal((6f, 2f, 64f), (r.sprite.rect.width, r.sprite.rect.height, r.sprite.pixelsPerUnit));
        // Worked: the vanilla fraction (0.5, 0) times the new size (6, 2) gives (3, 0) in pixels.
        Assert.Equal(new Vector2(3f, 0f), r.sprite.pivot);            // the vanilla pivot, as a fraction
        // Looking the sprite up by raw sheet name and sprite name still returns the vanilla one,
        // not the replacement.
        Assert.Same(vanilla, T2DLoader.FindSceneSprite(sheet.name, "seat"));
        var entry = Assert.Single(T2DLoader.GetSceneTextureEntries(), e => e.RawName == sheet.name);
        Assert.Equal(("TestBench", true, 1), (entry.CleanName, entry.IsT2D, entry.LoadedIndividualCount));

        // Removing the file is expected to restore the original sprite object itself, not a copy
        // of it.
        File.Delete(file);
        Tick(() => r.sprite == vanilla);
        Assert.Same(vanilla, r.sprite);
        Object.Destroy(r.gameObject);
    }

    [Fact]
    public void TheLineEditorSavesADraftTheGameThenShowsAndDeletingItGivesTheGameTextBack()
    {
        Language.Set("Signs", "BENCH", "Rest here");
        // Selecting an entry loads its current text as the draft, so it starts clean.
        DialogueEditor.SelectEntry("Signs", "BENCH", "Rest here");
        Assert.False(DialogueEditor.DraftDirty);
        // Inserting "<br>" at caret 4 gives "Rest<br> here", and the caret moves past the tag to 4
        // + 4 = 8.
        var (text, caret) = DialogueEditor.InsertTag("Rest here", 4, "<br>");
        // The trailing newline makes the draft differ from the saved text, so it counts as dirty.
        DialogueEditor.SetDraft(text + "\n");
        Assert.True(DialogueEditor.DraftDirty);

        DialogueEditor.SaveDraft();

        Assert.Equal(8, caret);
        Assert.False(DialogueEditor.DraftDirty);
        Assert.Equal("Rest<br> here", Language.Get("BENCH", "Signs"));      // the typed line break is dropped
        // The override file for the Signs sheet in EN holds the line as a quoted YAML value.
        Assert.Contains("BENCH: \"Rest<br> here\"", File.ReadAllLines(GameText.OverrideFile("Signs", "EN")));
        // Deleting the override puts back the game's own text, and the draft reloads to match it.
        DialogueEditor.DeleteSelected();
        Assert.Equal("Rest here", Language.Get("BENCH", "Signs"));
        Assert.Equal("Rest here", DialogueEditor.Draft);
    }

    [Fact]
    public void TheTextTabsEditorWrapsTheSelectionInBoldOnItsChord()
    {
        Language.Set("Signs", "GATE", "Shut tight");
        PressDevHubKey(Plugin.Config.DevHubTextKey);
        // The test moves EventSystem.current below; this keeps the previous one to put back.
        var was = UnityEngine.EventSystems.EventSystem.current;
        try
        {
            DialogueEditor.SelectEntry("Signs", "GATE", "Shut tight");
            Stitchwork.GUI.Kit.KitInputField field = null;
            // The panel builds its field over a few ticks, so the test polls for the field that
            // shows the selected line.
            Tick(() => (field = Object.FindObjectsOfType<Stitchwork.GUI.Kit.KitInputField>().FirstOrDefault(f => f.text == "Shut tight")) != null);
            Assert.NotNull(field);
            UnityEngine.EventSystems.EventSystem.current = FabricUI.OwnEventSystem;    // the pointer rests on the hub
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(field.gameObject);
            field.ActivateInputField();
            // Selects characters 0 to 4, the word "Shut".
            field.selectionAnchorPosition = 0;
            field.selectionFocusPosition = 4;
            // Ctrl+B sent straight to the field as a key-down event.
            field.ProcessEvent(new Event { type = EventType.KeyDown, keyCode = KeyCode.B, modifiers = EventModifiers.Control });
            // Two ticks let the edited text reach the editor's draft.
            StandInEngine.Tick(2);
            Assert.Equal("<b>Shut</b> tight", field.text);
            Assert.Equal("<b>Shut</b> tight", DialogueEditor.Draft);
        }
        finally
        {
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(null);
            UnityEngine.EventSystems.EventSystem.current = was;
            DialogueEditor.RevertDraft();                       // no unsaved draft for the next line opened
            // The same key again closes the hub.
            PressDevHubKey(Plugin.Config.DevHubTextKey);
        }
    }

    /// <summary>Opens or closes the dev hub on the tab of that key.</summary>
    private static void PressDevHubKey(KeyCode key)
    {
        // Press, one tick, release, then two more ticks so the hub has time to open or close.
        StandInEngine.Press(key);
        StandInEngine.Tick();
        StandInEngine.Release(key);
        StandInEngine.Tick(2);
        if (Stitchwork.GUI.Kit.KitDialog.Open)
        {
            // The first opening asks how Stitchwork is used; key 1 answers.
            StandInEngine.Press(KeyCode.Alpha1);
            // Key 1 stays held for up to 200 ticks until the dialog closes.
            for (int i = 0; i < 200 && Stitchwork.GUI.Kit.KitDialog.Open; i++) StandInEngine.Tick();
            StandInEngine.Release(KeyCode.Alpha1);
        }
    }

    /// <summary>Clicks the shown button of that name.</summary>
    private static void Click(string name) =>
        Pointer.Click(Object.FindObjectsOfType<Stitchwork.GUI.Kit.KitButton>().First(b => b.name == name && b.gameObject.activeInHierarchy).gameObject);

    [Fact]
    public void ASheetAndKeyTypedInTheTextTabOpenWithTheLineTheGameShows()
    {
        Language.Set("Signs", "WELL", "Deep water");
        // An empty packs folder, used once the first lookup is done.
        string packs = Path.Combine(_fx.GameRoot, "WordingPacks");
        Directory.CreateDirectory(packs);
        PressDevHubKey(Plugin.Config.DevHubTextKey);
        try
        {
            // Types the sheet and the key into the tab's fields and clicks Open, returning "key:
            // draft" so one assert covers both the selection and the text.
            string Open()
            {
                UnityEngine.UI.InputField Field(string name) => Object.FindObjectsOfType<UnityEngine.UI.InputField>().First(f => f.name == name && f.gameObject.activeInHierarchy);
                Field("Sheet").text = "Signs";
                Field("Key").text = "WELL";
                Click("Open");
                return DialogueEditor.SelectedKey + ": " + DialogueEditor.Draft;
            }
            Assert.Equal("WELL: Deep water", Open());
            Plugin.Config.GlobalPacksPath = packs;
            // Create returns the new pack's content folder, into which the override for the Signs
            // sheet is written.
            string content = Stitchwork.Packs.PackCreator.Create("Wording", null, out _);
            Directory.CreateDirectory(Path.Combine(content, "Text", "Signs"));
            File.WriteAllText(Path.Combine(content, "Text", "Signs", "EN.yml"), "WELL: \"Deep water v2\"\n");
            Stitchwork.Packs.PackManager.ReloadAll("test");
            // Single throws unless this is the only pack found, which ensures the packs folder
            // holds nothing else.
            Stitchwork.Packs.PackManager.AllPacks.Single().IsEnabled = true;
            DialogueHandler.ReloadIfChanged();                 // as the text reload after Apply
            // Reopening after the reload shows the pack's text, so the editor opens with the line
            // the game now shows, not the one it read first.
            Assert.Equal("WELL: Deep water v2", Open());
        }
        finally
        {
            PressDevHubKey(Plugin.Config.DevHubTextKey);
            // An empty path switches the global packs folder off again, and the reload drops the
            // test pack.
            Plugin.Config.GlobalPacksPath = "";
            Stitchwork.Packs.PackManager.ReloadAll("test");
        }
    }

    [Fact]
    public void TheAudioTabListsAPlayedCueClipUnderMusicAndAPlayerSetsClipUnderVoice()
    {
        var theme = AudioClip.Create("moss_grotto_theme", 10, 1, 44100, false);
        var grunt = AudioClip.Create("hornet_grunt", 10, 1, 44100, false);
        // The theme clip belongs to a music cue and the grunt clip to a Player-type clip table;
        // these are what the tab sorts by.
        ScriptableObject.CreateInstance<MusicCue>().channelInfos = new[] { new MusicCue.MusicChannelInfo { clip = theme } };
        var table = ScriptableObject.CreateInstance<RandomAudioClipTable>();
        table.type = AudioTableType.Player;
        table.clips = new[] { new RandomAudioClipTable.ProbabilityAudioClip { Clip = grunt } };
        var source = new GameObject("Music").AddComponent<AudioSource>();
        source.clip = theme;
        source.Play();
        // Both clips go through one source, so the grouping must come from the cue and the table,
        // not from the source.
        source.PlayOneShot(grunt);
        PressDevHubKey(Plugin.Config.DevHubAudioKey);
        try
        {
            Click("Resweep");
            string[] titles = null;
            // Collects the text of every active label until the Music heading appears after the
            // resweep.
            Tick(() => (titles = Object.FindObjectsOfType<UnityEngine.UI.Text>().Where(t => t.gameObject.activeInHierarchy).Select(t => t.text).ToArray()).Contains("Music"));
            Assert.Contains("Music", titles);
            // A clip from a Player table is listed under "Hornet's voice".
            Assert.Contains("Hornet's voice", titles);
        }
        finally { PressDevHubKey(Plugin.Config.DevHubAudioKey); Object.Destroy(source.gameObject); }
    }

    [Fact]
    public void TheFullDumpVisitsEveryGameSceneWithTheSaveGuardOnAndEndsAtTheTitle()
    {
        // Off the game, the start key is turned away with the reason.
        StandInEngine.Press(Plugin.Config.FullDumpKey);
        StandInEngine.Tick();
        StandInEngine.Release(Plugin.Config.FullDumpKey);
        StandInEngine.Tick();
        Assert.Equal("Full dump not started", ReloadToast.Current.Title);
        Assert.False(SceneTraverser.IsTraversing);

        foreach (string s in new[] { "Menu_Title", "Cave_01", "Cave_02" }) SceneManager.LoadScene(s);
        // A game manager that survives the scene loads, so the dump counts as running in the game
        // this time.
        var gm = new GameObject("GM").AddComponent<GameManager>();
        GameManager.instance = gm;
        Object.DontDestroyOnLoad(gm.gameObject);
        Plugin.Config.DumpSprites = true;
        // The progress file marks Cave_01 as already done, so the run should skip it.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(SpriteDumper.DumpPath).FullName, "fulldump-progress.txt"), "Cave_01\n");
        var seen = new System.Collections.Generic.List<string>();
        // Records each loaded scene, with "+guard" when the save guard is active as it loads.
        SceneManager.sceneLoaded += (s, _) => seen.Add(s.name + (DumpSaveGuard.Active ? "+guard" : ""));
        StandInEngine.SceneContents["Cave_02"] = () =>       // the room's one sprite collection
        {
            var coll = new GameObject("DumpTestLake").AddComponent<tk2dSpriteCollectionData>();
            // One material named atlas0 with a 4x4 blue texture and one sprite named Ripple whose
            // UVs span the whole texture.
            coll.materials = new[] { new Material(Shader.Find("Sprites/Default")) { name = "atlas0", mainTexture = Solid(4, 4, new Color32(0, 0, 255, 255)) } };
            coll.spriteDefinitions = new[] { new tk2dSpriteDefinition { name = "Ripple", uvs = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one } } };
        };
        try
        {
            SceneTraverser.TraverseAllScenes();
            Assert.True(SceneTraverser.IsTraversing);
            Tick(() => !SceneTraverser.IsTraversing);

            Assert.Contains("Cave_02+guard", seen);
            Assert.DoesNotContain(seen, s => s.StartsWith("Cave_01"));     // done in the run before
            // The last scene loaded is the title screen.
            Assert.Equal("Menu_Title", seen[seen.Count - 1]);
            Assert.True(SceneTraverser.TerminalWhole);
            // The progress file is removed once a run finishes every scene.
            Assert.False(File.Exists(SceneTraverser.ProgressFile));
            // Sprites are dumped as SpriteDumpPath/<collection>/<material>/<sprite>.png.
            Assert.True(File.Exists(Path.Combine(SpriteDumper.SpriteDumpPath, "DumpTestLake", "atlas0", "Ripple.png")));
        }
        finally
        {
            // Cleared so later scene loads build nothing extra and no longer dump sprites.
            Plugin.Config.DumpSprites = false;
            StandInEngine.SceneContents.Clear();
            GameManager.instance = null;
            Object.Destroy(gm.gameObject);
        }
    }

    [Fact]
    public void ThePlaysOfAClipAreLoggedNewestFirstAndOlderOnesFadeOutPastTheVisibleOnes()
    {
        AudioLog.ClearLog();
        var src = new GameObject("Bell").AddComponent<AudioSource>();
        // Each Play logs one entry, so three plays give three entries.
        foreach (string n in new[] { "ding", "dong", "dang" })
        {
            src.clip = AudioClip.Create(n, 10, 1, 44100, false);
            src.Play();
        }
        Assert.Equal(3, AudioLog.Count);
        // Newest first: "dang", played last, is entry 0; the source path is just "Bell", as the
        // object has no parent.
        Assert.Equal(("dang", "Bell"), (AudioLog.Entry(0).ClipName, AudioLog.Entry(0).SourcePath));

        AudioLog.UpdateEntryLifecycle(2, 0f);     // "ding" falls past the two visible and starts fading
        // At time 0 the fading entry reads opacity 0, while one still within the visible two reads
        // 1.
        Assert.Equal(0f, AudioLog.Entry(2).GetFadeOpacity(0f));
        Assert.Equal(1f, AudioLog.Entry(1).GetFadeOpacity(0f));
        AudioLog.UpdateEntryLifecycle(2, 0f);     // its fade is over: it goes
        Assert.Equal(2, AudioLog.Count);
        Object.Destroy(src.gameObject);
    }
}
