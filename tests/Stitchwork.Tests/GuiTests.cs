/*
 * Drives Stitchwork's windows, keys and public API as a player or another mod would: settings, the
 * pack manager, the dev hub tabs, mod conditions, world pick with the animation keys, per-object
 * skins and particle shifts, camera control, screen size and event system notices, the UniverseLib
 * bridge, UI health reports, reload toasts, teleport, the rosary toll and HUD redraw. Each test
 * presses keys through StandInEngine and ticks it so the plug-in runs, then checks plug-in state,
 * game objects or the log lines the fixture collects. Game singletons and config values a test
 * sets are put back in its finally block, since the Plugin collection shares one plug-in across
 * all of them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stitchwork.GUI;
using Stitchwork.GUI.Kit;
using Stitchwork.Packs;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Stitchwork.Tests.Pointer;

namespace Stitchwork.Tests;

/// <summary>The windows and the public API, reached the way a player or another mod reaches them.</summary>
[Collection("Plugin")]
public class GuiTests
{
    private readonly PluginFixture _fx;
    public GuiTests(PluginFixture fx) { _fx = fx; }

    /// <summary>
    /// The key is held for one tick and released for one, a whole press before the caller's next
    /// step.
    /// </summary>
    private static void Press(KeyCode key)
    {
        StandInEngine.Press(key);
        StandInEngine.Tick();
        StandInEngine.Release(key);
        StandInEngine.Tick();
    }

    /// <summary>
    /// Searches inactive objects too, but keeps only one that is active in the hierarchy; First
    /// throws if none is, failing the test at that point.
    /// </summary>
    private static T Find<T>(string name) where T : Component =>
        Object.FindObjectsOfType<T>(true).First(c => c.gameObject.name == name && c.gameObject.activeInHierarchy);

    /// <summary>An orthographic main camera 10 units in front of the origin, 10 units tall.</summary>
    private static Camera MainCamera()
    {
        var eye = new GameObject("Main");
        eye.tag = "MainCamera";
        var cam = eye.AddComponent<Camera>();
        cam.orthographic = true;
        cam.orthographicSize = 5f;
        eye.transform.position = new Vector3(0f, 0f, -10f);
        // At z -10 looking at the origin, WorldToScreenPoint on this camera turns world points at
        // z 0 into the mouse positions the tests click.
        return cam;
    }

    /// <summary>Collects what the engine reports as errors while the test runs.</summary>
    private static List<string> Errors()
    {
        var errors = new List<string>();
        Application.logMessageReceived += (text, stack, type) =>
        {
            // Only exceptions and errors are kept, with their stack traces, so Assert.Empty can
            // show what went wrong.
            if (type == LogType.Exception || type == LogType.Error) lock (errors) errors.Add(text + "\n" + stack);
        };
        return errors;
    }

    [Fact]
    public void TheSettingsKeyOpensTheWindowWhichSavesAFolderAndRefusesAMissingOne()
    {
        var errors = Errors();
        string before = Plugin.Config.GlobalPacksPath;
        Press(Plugin.Config.ShowSettingsKey);
        Assert.True(SettingsWindow.IsVisible);

        var field = Find<InputField>("GlobalPacksPath");
        string missing = Path.Combine(_fx.GameRoot, "NoSuchPacks");
        field.text = missing;
        // Invoking onEndEdit stands for the player finishing the typing; setting text alone would
        // not submit it.
        field.onEndEdit.Invoke(missing);
        StandInEngine.Tick();
        // A folder that does not exist is refused: the config keeps its earlier value and the
        // window shows why.
        Assert.Equal(before, Plugin.Config.GlobalPacksPath);
        Assert.Contains(Object.FindObjectsOfType<Text>(true), t => t.text.Contains("Not found: " + missing));

        string packs = Directory.CreateDirectory(Path.Combine(_fx.GameRoot, "SharedPacks")).FullName;
        field.text = packs;
        field.onEndEdit.Invoke(packs);
        // An existing folder is written to the config file at once.
        Assert.Contains(packs, File.ReadAllText(Plugin.Config.File.ConfigFilePath));
        field.onEndEdit.Invoke("");
        Click(Find<KitButton>("UseDefault").gameObject);
        // UseDefault leaves the path empty, which turns the global packs folder off.
        Assert.Equal("", Plugin.Config.GlobalPacksPath);

        Press(Plugin.Config.ShowSettingsKey);
        Assert.False(SettingsWindow.IsVisible);
        Assert.Empty(errors);
    }

    [Fact]
    public void ThePackManagerListsThePacksAndApplySavesTheSwitchedState()
    {
        var errors = Errors();
        string packs = Path.Combine(_fx.GameRoot, "WindowPacks");
        Directory.CreateDirectory(packs);
        Plugin.Config.GlobalPacksPath = packs;
        // Two packs, one with an author and one without, so a row is built in both forms.
        PackCreator.Create("Alpha", "Ann", out _);
        PackCreator.Create("Beta", null, out _);
        PackManager.ReloadAll("test");
        Press(Plugin.Config.ShowPackManagerKey);
        Assert.True(CanvasPackManager.IsVisible);

        var rows = Object.FindObjectsOfType<PackRowDrag>(true).Select(r => r.gameObject).ToList();
        var names = rows.Select(r => r.GetComponentsInChildren<Text>(true).Select(t => t.text).First(t => t == "Alpha" || t == "Beta")).ToList();
        // Rows may come in any order, so the names are sorted before comparing.
        Assert.Equal(new[] { "Alpha", "Beta" }, names.OrderBy(n => n));
        // The first row dragged below the other one follows it once applied.
        var top = rows.OrderBy(r => r.transform.GetSiblingIndex()).First();
        string topName = names[rows.IndexOf(top)];
        PointerEventData Drag() => new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
        // Between the begin and end of the drag the pointer moves 3000 pixels down, far past the
        // other row.
        Input.mousePosition = Vector3.zero;
        StandInEngine.Press(KeyCode.Mouse0);
        ExecuteEvents.Execute(top, Drag(), ExecuteEvents.beginDragHandler);
        Input.mousePosition = new Vector3(0f, -3000f, 0f);
        StandInEngine.Tick(2);
        ExecuteEvents.Execute(top, Drag(), ExecuteEvents.endDragHandler);
        StandInEngine.Release(KeyCode.Mouse0);
        StandInEngine.Tick(2);
        Click(Find<KitButton>("Apply").gameObject);
        // Once applied, the dragged pack is last in AllPacks, the order the manager keeps.
        Assert.Equal(topName, PackManager.AllPacks[^1].Name);
        // The window may close on Apply, so it is opened again before the rows are read afresh.
        if (!CanvasPackManager.IsVisible) Press(Plugin.Config.ShowPackManagerKey);
        StandInEngine.Tick(2);
        // Only rows active after the rebuild are counted; rows still inactive from the earlier
        // build are left out.
        rows = Object.FindObjectsOfType<PackRowDrag>(true).Where(r => r.gameObject.activeInHierarchy).Select(r => r.gameObject).ToList();
        names = rows.Select(r => r.GetComponentsInChildren<Text>(true).Select(t => t.text).First(t => t == "Alpha" || t == "Beta")).ToList();

        var beta = rows[names.IndexOf("Beta")];
        bool wasOn = PackManager.AllPacks.First(p => p.Name == "Beta").IsEnabled;
        Click(beta.transform.Find("Switch").gameObject);
        StandInEngine.Tick();
        Assert.Equal(wasOn, PackManager.AllPacks.First(p => p.Name == "Beta").IsEnabled);   // staged, not yet applied
        Click(Find<KitButton>("Apply").gameObject);
        Assert.Equal(!wasOn, PackManager.AllPacks.First(p => p.Name == "Beta").IsEnabled);
        // The switched state is saved to packs.json in the plug-in's base folder.
        Assert.Contains("Beta", File.ReadAllText(Path.Combine(Plugin.BasePath, "packs.json")));
        // The packs' content is read again; once the reloads drain, the toast says so.
        for (int i = 0; i < 100 && PackManager.SwitchPending; i++) StandInEngine.Tick();
        Assert.False(PackManager.SwitchPending);
        Assert.Equal("Packs applied", ReloadToast.Current.Title);
        if (!CanvasPackManager.IsVisible) Press(Plugin.Config.ShowPackManagerKey);
        PackCreator.Create("Gamma", null, out _);
        Click(Find<KitButton>("Rescan").gameObject);                  // a pack made meanwhile is told of
        Assert.StartsWith("New pack:", ReloadToast.Current.Title);
        Assert.Contains("Gamma", ReloadToast.Current.Title);

        // Closing only if open, because Rescan may have left the window either way.
        if (CanvasPackManager.IsVisible) Press(Plugin.Config.ShowPackManagerKey);
        Assert.False(CanvasPackManager.IsVisible);
        Plugin.Config.GlobalPacksPath = "";
        PackManager.ReloadAll("test");
        Assert.Empty(errors);
    }

    [Fact]
    public void TheDevHubKeysOpenEachTabWithItsPanelsStanding()
    {
        var errors = Errors();
        // The keys in tab order, so each key's index is the tab number DevHubTab should report.
        var keys = new[] { Plugin.Config.DevHubDashboardKey, Plugin.Config.DevHubGraphicsKey, Plugin.Config.DevHubTextKey,
            Plugin.Config.DevHubVideoKey, Plugin.Config.DevHubAudioKey, Plugin.Config.DevHubPerformanceKey };
        for (int tab = 0; tab < keys.Length; tab++)
        {
            Press(keys[tab]);
            StandInEngine.Tick(2);
            if (tab == 0 && KitDialog.Open)
            {
                // The first opening asks how Stitchwork is used; holding key 1 answers "I make skins".
                StandInEngine.Press(KeyCode.Alpha1);
                for (int i = 0; i < 200 && KitDialog.Open; i++) StandInEngine.Tick();
                StandInEngine.Release(KeyCode.Alpha1);
                StandInEngine.Tick(2);
                Assert.False(KitDialog.Open);
                Assert.True(Plugin.Config.CreatorTabs);
            }
            Assert.True(Plugin.ShowDevHub);
            Assert.Equal(tab, Plugin.DevHubTab);
            // Null here means no panel of the tab is missing.
            Assert.Null(DevHub.MissingPanels());
        }
        // Pressing the open tab's own key again closes the hub.
        Press(keys[keys.Length - 1]);
        Assert.False(Plugin.ShowDevHub);
        Assert.Empty(errors);
    }

    [Fact]
    public void AModsRegisteredConditionSwitchesThePackRuleThatNamesIt()
    {
        string pack = Path.Combine(_fx.GameRoot, "ModRulePack");
        Directory.CreateDirectory(Path.Combine(pack, "Sets", "Night"));
        // The Night condition names the mod's id and its condition name joined by a colon, which
        // Register below supplies as two arguments.
        File.WriteAllText(Path.Combine(pack, "conditions.json"), "{ \"conditions\": { \"Night\": { \"mod\": \"my.mod:night\" } } }");
        var rules = PackRules.Load(pack);
        Assert.Empty(rules.Findings);
        // Bound with no rule registries, so only the mod condition decides the rule.
        rules.Bind(RuleScope.Build(null, new List<(string, RuleRegistry)>()), "ModRulePack");

        bool night = false;
        Assert.True(StitchworkApi.Conditions.Ready);
        Assert.True(StitchworkApi.Conditions.Register("my.mod", "night", () => night));
        var state = new GameRuleState();
        // One rule, reading false while the predicate returns false.
        Assert.Equal(new[] { false }, rules.Evaluate(state));
        night = true;
        StandInEngine.Tick();   // a predicate is read once a frame
        Assert.Equal(new[] { true }, rules.Evaluate(state));
        // RemoveAll returns how many conditions were removed for that mod id: one here.
        Assert.Equal(1, StitchworkApi.Conditions.RemoveAll("my.mod"));
        StandInEngine.Tick();
        // With the condition gone, the rule goes back to false even though the predicate would
        // still return true.
        Assert.Equal(new[] { false }, rules.Evaluate(state));
    }

    [Fact]
    public void AWorldPickSelectsTheAnimatorThatTheAnimationKeysPauseStepAndFreeze()
    {
        var errors = Errors();
        var coll = new GameObject("HeroColl").AddComponent<tk2dSpriteCollectionData>();
        coll.materials = new[] { new Material(Shader.Find("Sprites/Default")) { name = "hero material" } };
        // Four sprites and a four-frame clip at 12 fps, so frame steps can wrap around.
        coll.spriteDefinitions = Enumerable.Range(0, 4).Select(i => new tk2dSpriteDefinition
        {
            name = "Run" + i, uvs = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one },
            positions = new[] { Vector3.zero, Vector3.right, Vector3.up, Vector3.one },
        }).ToArray();
        var clip = new tk2dSpriteAnimationClip { name = "Run", fps = 12f,
            frames = Enumerable.Range(0, 4).Select(i => new tk2dSpriteAnimationFrame { spriteCollection = coll, spriteId = i }).ToArray() };
        var hero = new GameObject("Hornet");
        hero.AddComponent<MeshRenderer>().sharedMaterial = coll.materials[0];
        hero.AddComponent<tk2dSprite>().SetSprite(coll, 0);
        var lib = hero.AddComponent<tk2dSpriteAnimation>();
        lib.clips = new[] { clip };
        var animator = hero.AddComponent<tk2dSpriteAnimator>();
        animator.Library = lib;
        animator.Play(clip);
        var cam = MainCamera();
        StandInEngine.Tick();

        // The pick key, then a click on the hero: its animator is selected in the Graphics tab.
        Press(Plugin.Config.WorldPickKey);
        Assert.True(WorldPickMode.Active);
        Press(KeyCode.Mouse1);                                   // a right click leaves pick mode
        Assert.False(WorldPickMode.Active);
        Press(Plugin.Config.WorldPickKey);
        // The pointer over the hero's screen position, held there for some ticks before the click.
        Input.mousePosition = cam.WorldToScreenPoint(hero.transform.position);
        StandInEngine.Tick(20);
        Press(KeyCode.Mouse0);
        Assert.False(WorldPickMode.Active);
        Assert.True(Plugin.ShowDevHub);
        // Tab 1 is Graphics, where the picked animator is selected.
        Assert.Equal(1, Plugin.DevHubTab);

        Press(Plugin.Config.AnimationControllerPauseKey);
        Assert.True(animator.Paused);
        int frame = animator.CurrentFrame;
        Press(Plugin.Config.AnimationControllerNextFrameKey);
        // A step forward wraps modulo 4: from frame 3 it goes to 0.
        Assert.Equal((frame + 1) % 4, animator.CurrentFrame);
        Press(Plugin.Config.AnimationControllerPrevFrameKey);
        Press(Plugin.Config.AnimationControllerPrevFrameKey);
        // One step forward and two back gives one before the start, written (frame + 3) % 4 to
        // stay positive: from frame 0 it is 3.
        Assert.Equal((frame + 3) % 4, animator.CurrentFrame);
        Press(Plugin.Config.AnimationControllerPauseKey);
        Assert.False(animator.Paused);

        hero.transform.position = new Vector3(1f, 2f, 0f);
        // Freezing holds the object at the position it had when frozen; moves made afterwards are
        // undone on the next tick.
        Press(Plugin.Config.AnimationControllerFreezeKey);
        hero.transform.position = new Vector3(9f, 9f, 0f);
        StandInEngine.Tick();
        Assert.Equal(new Vector3(1f, 2f, 0f), hero.transform.position);
        // A second press of the freeze key lets the object move again.
        Press(Plugin.Config.AnimationControllerFreezeKey);
        hero.transform.position = new Vector3(9f, 9f, 0f);
        StandInEngine.Tick();
        Assert.Equal(new Vector3(9f, 9f, 0f), hero.transform.position);
        Press(Plugin.Config.AnimationControllerPauseKey);
        var twin = new GameObject("Hornet");                     // another object of that name plays meanwhile
        twin.AddComponent<tk2dSprite>().SetSprite(coll, 0);
        var twinAnimator = twin.AddComponent<tk2dSpriteAnimator>();
        twinAnimator.Library = lib;
        twinAnimator.Play(clip);
        Press(Plugin.Config.AnimationControllerPauseKey);
        // The pause key still acts on the picked animator, not on the newer object of the same
        // name, which shows the selection holds the animator itself rather than finding it by
        // name.
        Assert.False(animator.Paused);
        Object.Destroy(twin);
        // Dropping the selection so later tests do not act on destroyed objects.
        Stitchwork.Handlers.AnimationController.ClearAnimators();
        Plugin.ShowDevHub = false;
        StandInEngine.Tick();
        Assert.Empty(errors);
        Object.Destroy(cam.gameObject);
        Object.Destroy(hero);
        Object.Destroy(coll.gameObject);
    }

    [Fact]
    public void AModsObjectSkinAndParticleShiftDrawOnThatObjectOnlyAndAreTakenBack()
    {
        var vanilla = new Texture2D(4, 4) { name = "hero_atlas" };
        var mat = new Material(Shader.Find("Sprites/Default")) { name = "hero_mat", mainTexture = vanilla };
        var coll = new GameObject("SkinColl").AddComponent<tk2dSpriteCollectionData>();
        coll.materials = new[] { mat };
        coll.spriteDefinitions = new[] { new tk2dSpriteDefinition { name = "Idle", materialId = 0 } };
        GameObject Make(string name)
        {
            var go = new GameObject(name);
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            go.AddComponent<tk2dSprite>().SetSprite(coll, 0);
            return go;
        }
        GameObject mine = Make("Shade"), other = Make("Shade2");
        Assert.True(StitchworkApi.ObjectSkins.SwapReady);
        // Materials lists each slot as collection/material followed by the texture size.
        Assert.Equal(new[] { "SkinColl/hero_mat 4x4" }, StitchworkApi.ObjectSkins.Materials(mine, false));
        const string slot = "SkinColl/hero_mat";
        var alt = new Texture2D(4, 4) { name = "alt" };
        // The slot is the listing without its size; the return value counts the objects changed,
        // one here.
        Assert.Equal(1, StitchworkApi.ObjectSkins.SwapTexture("my.mod", mine, false, slot, "alt", alt));
        Texture Drawn(GameObject go) => go.GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
        Texture skin = Drawn(mine);                           // the sheet, drawn as this object's own atlas
        Assert.NotSame(vanilla, skin);
        // The other object shares the material yet keeps the vanilla texture, so the skin is drawn
        // on this object only.
        Assert.Same(vanilla, Drawn(other));
        Assert.Equal("ok", StitchworkApi.LastResult("my.mod"));

        mine.GetComponent<tk2dSprite>().SetSprite(0);       // tk2d puts its material back; the skin stays
        Assert.Same(skin, Drawn(mine));
        Assert.Equal(1, StitchworkApi.ObjectSkins.RemoveSwap("my.mod", mine, slot));
        Assert.Same(vanilla, Drawn(mine));
        // An unknown slot changes nothing and leaves "no-material" as the mod's last result.
        Assert.Equal(0, StitchworkApi.ObjectSkins.SwapTexture("my.mod", mine, false, "SkinColl/none", "alt", alt));
        Assert.Equal("no-material", StitchworkApi.LastResult("my.mod"));

        // The object's particles take a hue shift too, and give it back.
        var sparks = mine.AddComponent<ParticleSystem>();
        var main = sparks.main;
        main.startColor = Color.red;
        Assert.True(StitchworkApi.ObjectSkins.ParticleReady);
        // A 120-degree hue shift moves the start colour away from red; the other two arguments are
        // left at zero.
        Assert.Equal(1, StitchworkApi.ObjectSkins.ShiftParticleColour("my.mod", mine, false, 120f, 0f, 0f));
        Assert.NotEqual(Color.red, sparks.main.startColor.color);
        Assert.Equal(1, StitchworkApi.ObjectSkins.RemoveParticleColour("my.mod", mine));
        // Removing the shift gives back the exact colour from before.
        Assert.Equal(Color.red, sparks.main.startColor.color);
        Object.Destroy(mine);
        Object.Destroy(other);
        Object.Destroy(coll.gameObject);
    }

    [Fact]
    public void CameraControlMovesTheCameraWithTheGamesMovementKeysClearsTheViewAndRefusesAClash()
    {
        var errors = Errors();
        var handler = new GameObject("InputHandler").AddComponent<InputHandler>();
        var keys = handler.inputActions;
        // The game's movement actions bound to WASD; camera control reads these bindings, not
        // fixed keys.
        keys.Left.AddDefaultBinding(InControl.Key.A);
        keys.Right.AddDefaultBinding(InControl.Key.D);
        keys.Up.AddDefaultBinding(InControl.Key.W);
        keys.Down.AddDefaultBinding(InControl.Key.S);
        var hero = new GameObject("Hero").AddComponent<HeroController>();
        HeroController.instance = hero;
        var cameras = new GameObject("GameCameras").AddComponent<GameCameras>();
        GameCameras.instance = cameras;
        var rig = new GameObject("CameraParent");
        var ctrl = rig.AddComponent<CameraController>();
        // A camera that follows the hero, built from the parts camera control works with,
        // including the HUD slide-out FSM the Clear view button uses.
        ctrl.mode = CameraController.CameraMode.FOLLOWING;
        var target = new GameObject("CameraTarget").AddComponent<CameraTarget>();
        target.cameraCtrl = ctrl;
        target.hero_ctrl = hero;
        cameras.cameraController = ctrl;
        cameras.cameraTarget = target;
        cameras.mainCamera = rig.AddComponent<Camera>();
        cameras.hudCanvasSlideOut = new GameObject("HudSlide").AddComponent<PlayMakerFSM>();
        // Ctrl held across a C press switches camera control on or off.
        void Toggle()
        {
            StandInEngine.Press(KeyCode.LeftControl);
            Press(KeyCode.C);
            StandInEngine.Release(KeyCode.LeftControl);
        }
        // Holds the keys for 20 ticks and returns how far the camera rig moved along x.
        float Move(params KeyCode[] held)
        {
            float from = rig.transform.position.x;
            foreach (var k in held) StandInEngine.Press(k);
            StandInEngine.Tick(20);
            foreach (var k in held) StandInEngine.Release(k);
            StandInEngine.Tick();
            return rig.transform.position.x - from;
        }
        try
        {
            Toggle();
            Assert.True(CameraTracker.BlocksKeyboard);
            float plain = Move(KeyCode.D);
            Assert.True(plain > 0f);
            // The fast key more than halves the time to cover a distance: more than 1.5 times the
            // plain move.
            Assert.True(Move(Plugin.Config.CameraFastKey, KeyCode.D) > plain * 1.5f);
            Assert.True(Move(KeyCode.A) < 0f);

            // The depth key flattens the perspective of each render, and the game's projection comes back after it.
            cameras.tk2dCam = rig.AddComponent<tk2dCamera>();
            // Puts the rig back at height 0 and 10 units in front, so the depth change below
            // starts from a known view.
            rig.transform.position = new Vector3(rig.transform.position.x, 0f, -10f);
            var seen = Matrix4x4.identity;
            // Records the main camera's projection just before it culls, that is, the matrix the
            // render actually uses.
            void Look(Camera c) { if (c == cameras.mainCamera) seen = c.projectionMatrix; }
            Camera.onPreCull += Look;
            StandInEngine.Press(Plugin.Config.CameraDepthLessKey);
            StandInEngine.Tick(30);
            StandInEngine.Release(Plugin.Config.CameraDepthLessKey);
            StandInEngine.Tick();
            Camera.onPreCull -= Look;
            // Holding the depth key for 30 ticks lowers the depth value below 0.7.
            Assert.True(CameraDepth.Value < 0.7f);
            Assert.NotEqual(Matrix4x4.identity, seen);
            // Between renders the camera's own projection is back to the identity set before, so
            // only the render sees the flattened one.
            Assert.Equal(Matrix4x4.identity, cameras.mainCamera.projectionMatrix);
            Assert.True(_fx.Logged("from the keys"));

            // The tracking plate's Clear view takes the HUD out for the use, and gives it back.
            Click(Find<KitButton>("ClearView").gameObject);
            Assert.False(cameras.IsHudVisible);
            Click(Find<KitButton>("ClearView").gameObject);
            Assert.True(cameras.IsHudVisible);
            Toggle();
            Assert.False(CameraTracker.BlocksKeyboard);
            // With camera control off, D no longer moves the camera.
            Assert.Equal(0f, Move(KeyCode.D));

            keys.Up.AddDefaultBinding(InControl.Key.F1);        // the settings key: a clash
            Toggle();
            // The clash is refused: camera control stays off and the reason is logged.
            Assert.False(CameraTracker.BlocksKeyboard);
            Assert.True(_fx.Logged("is a movement key in the game and a Stitchwork key"));
            Assert.Empty(errors);
        }
        finally
        {
            // Depth back to 1, so later tests render with the plain projection.
            CameraDepth.Edit(1f);
            HeroController.instance = null;
            GameCameras.instance = null;
            InputHandler.UnsafeInstance = null;
            foreach (var go in new[] { handler.gameObject, hero.gameObject, cameras.gameObject, rig, target.gameObject, cameras.hudCanvasSlideOut.gameObject }) Object.DestroyImmediate(go);
        }
    }

    [Fact]
    public void ASmallWindowIsToldOnceItHoldsStillAndOnlyOncePerSize()
    {
        // 1280x600 counts as an unusual size, which the tests expects to be told once it holds
        // still.
        Screen.width = 1280;
        Screen.height = 600;
        try
        {
            StandInEngine.Tick(60);
            Assert.False(_fx.Logged("Unusual screen size: 1280x600"));      // still being dragged, maybe
            StandInEngine.Tick(90);
            Assert.True(_fx.Logged("Unusual screen size: 1280x600"));
            Assert.Equal("SCREEN", ReloadToast.Current.Tag);
            int version = ReloadToast.Version;
            // A short change to another size and back again.
            Screen.height = 640;
            StandInEngine.Tick(5);
            Screen.height = 600;
            StandInEngine.Tick(150);
            // The size was already reported, so no new toast comes: the toast version is
            // unchanged.
            Assert.Equal(version, ReloadToast.Version);
        }
        finally
        {
            Screen.width = 1920;
            Screen.height = 1080;
            // Ticks long enough for the normal size to settle before the next test.
            StandInEngine.Tick(150);
        }
    }

    [Fact]
    public void AnotherEventSystemCurrentWithNavigationOnIsWarnedOfOncePerSpell()
    {
        var gameSystem = new GameObject("GameEventSystem").AddComponent<EventSystem>();
        // The game's event system carries the game's input module, which marks it as the game's
        // own.
        gameSystem.gameObject.AddComponent<HollowKnightInputModule>();
        var modSystem = new GameObject("ModEventSystem").AddComponent<EventSystem>();
        modSystem.sendNavigationEvents = true;
        var was = EventSystem.current;
        // Counts log lines that name the mod's event system with the navigation warning.
        int Warnings() { lock (_fx.Log) return _fx.Log.Count(l => l.Contains("ModEventSystem") && l.Contains("is current with navigation on")); }
        try
        {
            EventSystem.current = modSystem;
            StandInEngine.Tick(3);
            Assert.Equal(1, Warnings());
            EventSystem.current = gameSystem;
            StandInEngine.Tick(3);
            // Handing back to the game's system does not warn.
            Assert.Equal(1, Warnings());
            EventSystem.current = modSystem;
            StandInEngine.Tick(3);
            // Becoming current again starts a new spell, and that spell is warned of once more.
            Assert.Equal(2, Warnings());
        }
        finally
        {
            EventSystem.current = was;
            Object.DestroyImmediate(gameSystem.gameObject);
            Object.DestroyImmediate(modSystem.gameObject);
        }
    }

    private static System.Reflection.FieldInfo _libraryRecord;
    /// <summary>
    /// Used as a Harmony postfix on the EventSystem.current setter: the parameter named value
    /// receives the setter's argument, so each assignment is written into the library's record, as
    /// UniverseLib's helper would.
    /// </summary>
    private static void LibraryRecords(EventSystem value) => _libraryRecord.SetValue(null, value);

    [Fact]
    public void OpeningAWindowLeavesUniverseLibsRecordedEventSystemAsItWas()
    {
        // UniverseLib as the bridge looks for it: its helper records every EventSystem made current.
        var module = System.Reflection.Emit.AssemblyBuilder.DefineDynamicAssembly(new System.Reflection.AssemblyName("UniverseLib.Mono"),
            System.Reflection.Emit.AssemblyBuilderAccess.Run).DefineDynamicModule("UniverseLib.Mono");
        // A type with the name and static fields of UniverseLib's helper, built at run time so the
        // bridge finds it by reflection.
        var helper = module.DefineType("UniverseLib.Input.EventSystemHelper", System.Reflection.TypeAttributes.Public);
        helper.DefineField("lastEventSystem", typeof(EventSystem), System.Reflection.FieldAttributes.Public | System.Reflection.FieldAttributes.Static);
        helper.DefineField("lastInputModule", typeof(BaseInputModule), System.Reflection.FieldAttributes.Public | System.Reflection.FieldAttributes.Static);
        _libraryRecord = helper.CreateType().GetField("lastEventSystem");
        var harmony = new HarmonyLib.Harmony("tests.universelib");
        var setter = typeof(EventSystem).GetProperty("current").GetSetMethod();
        harmony.Patch(setter, postfix: new HarmonyLib.HarmonyMethod(typeof(GuiTests), nameof(LibraryRecords)));
        var bridge = typeof(Plugin).Assembly.GetType("Stitchwork.Util.UniverseLibBridge");
        var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
        var gameSystem = new GameObject("GameEventSystem").AddComponent<EventSystem>();
        try
        {
            // Clearing _init makes the bridge look for the library again, so it finds the type
            // made above.
            bridge.GetField("_init", flags).SetValue(null, false);
            EventSystem.current = gameSystem;
            Press(Plugin.Config.ShowSettingsKey);
            var corners = new Vector3[4];
            SettingsWindow.ShownPanel.GetComponent<RectTransform>().GetWorldCorners(corners);
            // Corners 0 and 2 are the bottom-left and top-right, so their midpoint is the window's
            // centre.
            Input.mousePosition = (corners[0] + corners[2]) / 2f;   // the pointer over the window
            StandInEngine.Tick();
            Assert.True(FabricUI.OursIsCurrent);
            // While our event system is current, the library's record still shows the game's one.
            Assert.Same(gameSystem, _libraryRecord.GetValue(null));
            Press(Plugin.Config.ShowSettingsKey);
            // Closing the window hands EventSystem.current back to the game's system.
            Assert.Same(gameSystem, EventSystem.current);
            Assert.True(_fx.Logged("[UniverseLib] Bridge ready"));
        }
        finally
        {
            harmony.UnpatchAll("tests.universelib");
            // Clearing what the bridge saved, so no destroyed event system stays referenced for
            // later tests.
            bridge.GetField("_last", flags).SetValue(null, null);
            bridge.GetField("_lastModule", flags).SetValue(null, null);
            Object.DestroyImmediate(gameSystem.gameObject);
        }
    }

    [Fact]
    public void AnErrorInStitchworkCodeOrALostCanvasIsReportedWithASnapshotAndItsRecoveryIsToo()
    {
        // Snapshots come at most every 30 s; another test's may be recent, so the last is set long past.
        typeof(UiDiagnostics).GetField("_lastDump", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, -999f);
        Debug.LogError("Stitchwork test: a panel failed");
        // An error logged from Stitchwork code brings a snapshot line at once.
        Assert.True(_fx.Logged("[UiHealth] Snapshot: a Error in Stitchwork code: Stitchwork test: a panel failed"));
        // The health checks run once a second of real time.
        bool Within(string line) { for (int i = 0; i < 300 && !_fx.Logged(line); i++) { System.Threading.Thread.Sleep(10); StandInEngine.Tick(); } return _fx.Logged(line); }
        var root = FabricUI.RootCanvas;
        root.enabled = false;
        try
        {
            Assert.True(Within("[UiHealth] canvas: the root canvas is disabled"));
        }
        finally
        {
            // Re-enabled in finally, so a failed assert cannot leave later tests without a root
            // canvas.
            root.enabled = true;
        }
        // Once the canvas is enabled again, its recovery is logged with the problem it had.
        Assert.True(Within("[UiHealth] canvas is back (was: the root canvas is disabled)"));
    }

    [Fact]
    public void TheBadgeCountsTheEnabledPacksAndAChangedFontFileShowsTheReloadToast()
    {
        var errors = Errors();
        bool Shows(string text) => Object.FindObjectsOfType<Text>().Any(t => t.text == text && t.gameObject.activeInHierarchy);
        StandInEngine.Tick(2);
        int packs = PackManager.AllPacks.Count(p => p.IsEnabled);
        // Singular for one pack and plural otherwise: one enabled pack shows "1 pack", three show
        // "3 packs".
        Assert.True(Shows(string.Format(packs == 1 ? "{0} pack" : "{0} packs", packs)));

        string dir = Path.Combine(Plugin.BasePath, "Fonts", "_fallback");
        Directory.CreateDirectory(dir);
        System.Threading.Thread.Sleep(300);               // the new folder is watched before a file lands in it
        StandInEngine.Tick();
        int version = ReloadToast.Version;
        File.WriteAllBytes(Path.Combine(dir, "serif.ttf"), new byte[] { 0, 1, 0, 0 });
        // Up to 200 rounds of 20 ms for the watcher to report the change and raise a new toast.
        for (int i = 0; i < 200 && ReloadToast.Version == version; i++) { System.Threading.Thread.Sleep(20); StandInEngine.Tick(); }
        Assert.Equal("FONT", ReloadToast.Current.Tag);
        Assert.Contains(ReloadToast.Current.Files, f => f.Name == "serif.ttf");
        StandInEngine.Tick();
        // After one more tick the toast lists the changed file by name.
        Assert.True(Shows("serif.ttf"));
        Directory.Delete(dir, true);
        Assert.Empty(errors);
    }

    [Fact]
    public void EditingASoundATextFileAndASpritePngEachShowsItsReloadToast()
    {
        var png = new Texture2D(2, 2).EncodeToPNG();
        // Each entry is a file under its handler's folder, the toast tag that file should raise,
        // and the bytes to write.
        var edits = new[]
        {
            (Path.Combine(Stitchwork.Handlers.AudioHandler.SoundFolder, "ToastProbe", "probe_hum.wav"), "AUDIO", new byte[] { 1, 2, 3 }),
            (Path.Combine(Stitchwork.Handlers.DialogueHandler.TextLoadPath, "ToastProbe", "EN.yml"), "TEXT", System.Text.Encoding.UTF8.GetBytes("PROBE: \"Hum\"\n")),
            (Path.Combine(Stitchwork.Handlers.SpriteLoader.LoadPath, "ToastProbe", "atlas0", "probe.png"), "SPRITES", png),
        };
        foreach (var (file, tag, bytes) in edits)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            System.Threading.Thread.Sleep(300);           // the new folder is watched before a file lands in it
            StandInEngine.Tick();
            int version = ReloadToast.Version;
            File.WriteAllBytes(file, bytes);
            for (int i = 0; i < 200 && ReloadToast.Version == version; i++) { System.Threading.Thread.Sleep(20); StandInEngine.Tick(); }
            Assert.Equal(tag, ReloadToast.Current.Tag);
            Assert.Contains(ReloadToast.Current.Files, f => f.Name == Path.GetFileName(file));
            // Removes the file's own folder; for the sprite that is only atlas0, so ToastProbe is
            // removed after the loop.
            Directory.Delete(Path.GetDirectoryName(file), true);
        }
        Directory.Delete(Path.Combine(Stitchwork.Handlers.SpriteLoader.LoadPath, "ToastProbe"), true);
        // A few ticks let the watchers take in the deletions before the next test.
        StandInEngine.Tick(5);
    }

    [Fact]
    public void AnAltClickInAGameSceneMovesTheHeroToTheCursorUnlessTheGameIsPaused()
    {
        var errors = Errors();
        UnityEngine.SceneManagement.SceneManager.LoadScene("Tut_01");
        StandInEngine.Tick(2);
        var gm = new GameObject("GameManager").AddComponent<GameManager>();
        GameManager.instance = gm;
        var cam = MainCamera();
        var hero = new GameObject("Hero").AddComponent<HeroController>();
        HeroController.instance = hero;
        hero.transitionState = GlobalEnums.HeroTransitionState.WAITING_TO_TRANSITION;
        // Alt held around a left click at the screen point of the given world position.
        void AltClick(Vector3 at)
        {
            Input.mousePosition = cam.WorldToScreenPoint(at);
            StandInEngine.Press(KeyCode.LeftAlt);
            Press(KeyCode.Mouse0);
            StandInEngine.Release(KeyCode.LeftAlt);
        }
        // Teleport is off by default and is switched back off in finally.
        Plugin.Config.TeleportToCursor = true;
        try
        {
            AltClick(new Vector3(3f, 2f, 0f));
            // Within 1e-3 units of the clicked world point.
            Assert.True(Vector3.Distance(new Vector3(3f, 2f, 0f), hero.transform.position) < 1e-3f);
            Input.mousePosition = cam.WorldToScreenPoint(new Vector3(-1f, 0f, 0f));
            Press(KeyCode.Mouse0);                                  // no Alt: no move
            Assert.True(Vector3.Distance(new Vector3(3f, 2f, 0f), hero.transform.position) < 1e-3f);
            gm.isPaused = true;
            AltClick(new Vector3(-1f, 0f, 0f));
            // While the game is paused, the Alt-click leaves the hero where it was and logs why.
            Assert.True(Vector3.Distance(new Vector3(3f, 2f, 0f), hero.transform.position) < 1e-3f);
            Assert.True(_fx.Logged("Not moved: the game is paused"));
            Assert.Empty(errors);
        }
        finally
        {
            Plugin.Config.TeleportToCursor = false;
            GameManager.instance = null;
            HeroController.instance = null;
            UnityEngine.SceneManagement.SceneManager.LoadScene("Menu_Title");
            StandInEngine.Tick(2);
        }
    }

    [Fact]
    public void TheRosaryTollTakesItsPriceOnlyForACompletedHoldAndTurnsAwayAShortPurse()
    {
        UnityEngine.SceneManagement.SceneManager.LoadScene("Tut_01");
        StandInEngine.Tick(2);
        GameManager.instance = new GameObject("GameManager").AddComponent<GameManager>();
        var bank = new GameObject("CurrencyManager").AddComponent<CurrencyManager>();
        CurrencyManager.UnsafeInstance = bank;
        // The save starts with 30 rosaries, stored under "geo".
        PlayerData.instance.SetInt("geo", 30);
        var host = new GameObject("Host", typeof(RectTransform));
        host.transform.SetParent(FabricUI.RootCanvas.transform, false);
        int opened = 0;
        var edit = KitButton.Create(host.transform, "Edit", "", null);
        // The callback counts each opening and returns true, so every opening that happens is
        // counted.
        RosaryToll.Attach(edit, () => { opened++; return true; });
        // Sends the pointer-down straight to the button, as the start of a hold.
        void Down() => ExecuteEvents.Execute(edit.gameObject,
            new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left }, ExecuteEvents.pointerDownHandler);
        Plugin.Config.RosaryToll = RosaryTollMode.Always;
        // The failure count before the test, so only this test's refusal is counted.
        int fails = CurrencyCounter.Fails;
        try
        {
            Click(edit.gameObject);
            Assert.Equal(0, opened);                                 // a plain click is not a payment
            StandInEngine.Press(KeyCode.Mouse0);
            Down();
            StandInEngine.Tick(30);
            StandInEngine.Release(KeyCode.Mouse0);                   // let go early: nothing taken
            StandInEngine.Tick(2);
            Assert.Equal((0, 30), (opened, PlayerData.instance.GetInt("geo")));

            StandInEngine.Press(KeyCode.Mouse0);
            Down();
            // The tick count assumes 60 ticks per held second, with 10 to spare.
            StandInEngine.Tick((int)(RosaryToll.HoldSeconds * 60) + 10);
            // The price is taken once, for the one completed hold, and the button's action runs
            // once.
            Assert.Equal((1, 30 - RosaryToll.Price), (opened, PlayerData.instance.GetInt("geo")));

            Down();                                                  // 5 left: turned away at once
            StandInEngine.Tick(2);
            StandInEngine.Release(KeyCode.Mouse0);
            Assert.Equal(1, opened);
            // The refusal also adds one to the currency counter's failures.
            Assert.Equal(fails + 1, CurrencyCounter.Fails);
            Assert.True(_fx.Logged("Denied: the save has 5 rosaries"));
        }
        finally
        {
            StandInEngine.Release(KeyCode.Mouse0);
            Plugin.Config.RosaryToll = RosaryTollMode.April1;
            CurrencyManager.UnsafeInstance = null;
            GameManager.instance = null;
            Object.Destroy(host);
            UnityEngine.SceneManagement.SceneManager.LoadScene("Menu_Title");
            StandInEngine.Tick(2);
        }
    }

    [Fact]
    public void RedrawHudWakesTheHudInARoomWithTheHeroAndIsClosedOnTheMenu()
    {
        var host = new GameObject("Host", typeof(RectTransform));
        host.transform.SetParent(FabricUI.RootCanvas.transform, false);
        var button = HudRedraw.Button(host.transform);
        StandInEngine.Tick(20);
        Assert.False(button.Interactable);                       // the title screen has no HUD

        UnityEngine.SceneManagement.SceneManager.LoadScene("Tut_01");
        StandInEngine.Tick(2);
        // A new button after the room loads, so it is created in the room.
        host = new GameObject("Host", typeof(RectTransform));
        host.transform.SetParent(FabricUI.RootCanvas.transform, false);
        button = HudRedraw.Button(host.transform);
        GameManager.instance = new GameObject("GameManager").AddComponent<GameManager>();
        HeroController.instance = new GameObject("Hero").AddComponent<HeroController>();
        var frame = new GameObject("Frame").AddComponent<BindOrbHudFrame>();
        var reaper = new GameObject("Reaper").AddComponent<SpriteRenderer>();
        var fields = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        // A Reaper crest with its effect renderer, set through the frame's private fields.
        typeof(BindOrbHudFrame).GetField("currentFrameCrest", fields).SetValue(frame, "Reaper");
        typeof(BindOrbHudFrame).GetField("reaperModeEffect", fields).SetValue(frame, reaper);
        var fsm = new GameObject("Health").AddComponent<PlayMakerFSM>();
        // A disabled FSM with the HUD APPEAR RESET global transition: the kind of sleeping FSM the
        // redraw wakes.
        fsm.FsmGlobalTransitions = new[] { new HutongGames.PlayMaker.FsmTransition { EventName = "HUD APPEAR RESET" } };
        fsm.enabled = false;
        try
        {
            StandInEngine.Tick(20);
            Assert.True(button.Interactable);
            Click(button.gameObject);
            // The redraw clears the crest, hides the Reaper effect, enables the FSM and logs that
            // one FSM was woken.
            Assert.Null(typeof(BindOrbHudFrame).GetField("currentFrameCrest", fields).GetValue(frame));
            Assert.False(reaper.gameObject.activeSelf);
            Assert.True(fsm.enabled);
            Assert.True(_fx.Logged("1 sleeping FSM(s) woken"));
        }
        finally
        {
            GameManager.instance = null;
            HeroController.instance = null;
            UnityEngine.SceneManagement.SceneManager.LoadScene("Menu_Title");
            StandInEngine.Tick(2);
        }
    }
}
