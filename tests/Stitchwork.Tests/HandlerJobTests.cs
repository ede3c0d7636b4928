/*
 * Tests that run the plugin's handlers, packs and watchers through real files under the plugin's
 * load paths, driving the engine by hand with StandInEngine.Tick. Each test builds its game
 * objects in code (a tk2d collection, TMP font assets, cinematic players, scene cameras), writes
 * or deletes files, then ticks until the handler reacts. Where a watcher must notice a change, the
 * test polls with Sleep and Tick up to 200 times and asserts only after the loop. Many tests
 * restore config flags and delete their files in finally blocks, because the "Plugin" collection
 * shares Plugin.Config, the TMP fallback list and the handlers' caches. The Collection helper
 * builds an atlas whose pixels encode their own coordinates, so a test can tell which atlas pixel
 * ended up where.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Stitchwork.Handlers;
using Stitchwork.Packs;
using Stitchwork.Util;
using Stitchwork.Watchers;
using UnityEngine;
using Xunit;

namespace Stitchwork.Tests;

/// <summary>Jobs of the handlers, packs and watchers that the start joins: dumps, the atlas
/// expansion, pack checking, the config and font watchers and the API's fonts.</summary>
[Collection("Plugin")]
public class HandlerJobTests
{
    /// <summary>
    /// Shared plugin fixture; the tests use its GameRoot folder and its Logged check on the
    /// plugin's log.
    /// </summary>
    private readonly PluginFixture _fx;
    public HandlerJobTests(PluginFixture fx) { _fx = fx; }

    // An 8x8 atlas whose every pixel names its place: red = x, green = y.
    private static tk2dSpriteCollectionData Collection(string name, tk2dSpriteDefinition.FlipMode flip)
    {
        var atlas = new Texture2D(8, 8) { name = name + "_atlas" };
        var px = new Color32[64];
        // Row-major index y * 8 + x, so the pixel at x 3, y 4 is (3, 4, 0, 255); reading red and
        // green back gives a pixel's original place.
        for (int y = 0; y < 8; y++) for (int x = 0; x < 8; x++) px[y * 8 + x] = new Color32((byte)x, (byte)y, 0, 255);
        atlas.SetPixels32(px);
        atlas.Apply();
        var coll = new GameObject(name).AddComponent<tk2dSpriteCollectionData>();
        // The material's mainTexture starts as this Texture2D; after SpriteLoader.Reload the tests
        // cast it to a RenderTexture.
        coll.materials = new[] { new Material(Shader.Find("Sprites/Default")) { name = name + "_mat", mainTexture = atlas } };
        // One sprite on the 4x2 region at (2, 4).
        coll.spriteDefinitions = new[] { new tk2dSpriteDefinition
        {
            // The uvs span u 0.25 to 0.75 and v 0.5 to 0.75, which on 8 pixels is x 2 to 6 and y 4
            // to 6: the 4x2 region at (2, 4).
            name = "Wing", flipped = flip,
            uvs = new[] { new Vector2(0.25f, 0.5f), new Vector2(0.75f, 0.5f), new Vector2(0.25f, 0.75f), new Vector2(0.75f, 0.75f) },
            positions = new[] { Vector3.zero, Vector3.right, Vector3.up, new Vector3(1f, 1f, 0f) },
        } };
        // The definition's material is the collection's own material, which holds the test atlas.
        coll.spriteDefinitions[0].material = coll.materials[0];
        return coll;
    }

    [Fact]
    public void ReadyForEditDumpsEachSpriteUprightOnceAndKeepsWhatIsThere()
    {
        // Tk2d flip marks the sprite as lying turned in the atlas, so the dump must turn it
        // upright.
        var coll = Collection("WingColl", tk2dSpriteDefinition.FlipMode.Tk2d);
        var clip = new tk2dSpriteAnimationClip { name = "Flap", frames = new[]
        {
            new tk2dSpriteAnimationFrame { spriteCollection = coll, spriteId = 0 },
            new tk2dSpriteAnimationFrame { spriteCollection = coll, spriteId = 0 },
        } };
        // Both frames name the same sprite, so two frames yield one sprite and, on a first run, no
        // existing files.
        var first = AnimationController.ReadyAllForEdit(clip);
        Assert.Equal((2, 1, 0), (first.Frames, first.Sprites, first.Existed));
        // Dumps sit under the load path by collection name, then material name, then sprite name.
        string file = Path.Combine(SpriteLoader.LoadPath, "WingColl", "WingColl_mat", "Wing.png");
        Assert.Equal(Path.GetDirectoryName(file), Assert.Single(first.Folders));

        // A sprite lying turned in the atlas comes out upright: 2 wide, 4 tall, its bottom-left
        // the region's top-left.
        var dumped = new Texture2D(2, 2);
        dumped.LoadImage(File.ReadAllBytes(file));
        Assert.Equal((2, 4), (dumped.width, dumped.height));
        var c = dumped.GetPixels32()[0];
        // The dump's bottom-left pixel holds (2, 5): the region's top row is y 5, so its left end
        // lands at the dump's origin after turning.
        Assert.Equal((2, 5), (c.r, c.g));
        // FindSpriteDump resolves the same file the dump wrote.
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(SpriteDumper.FindSpriteDump("WingColl", "WingColl_mat", "Wing")));

        // The dump, loaded back as the sprite's replacement, lands in its slot as it was.
        SpriteLoader.Reload();
        // After the reload the loader has put a RenderTexture in place of the atlas; the cast
        // throws if it did not.
        var atlas = (RenderTexture)coll.materials[0].mainTexture;
        // ReadPixels reads from the active render texture, so the previous one is saved and
        // restored around the read.
        var saved = RenderTexture.active;
        RenderTexture.active = atlas;
        var read = new Texture2D(8, 8);
        read.ReadPixels(new Rect(0, 0, 8, 8), 0, 0);
        RenderTexture.active = saved;
        var got = read.GetPixels32();
        // Every pixel of the 4x2 slot keeps its own coordinates, which holds only if the upright
        // dump was turned back when drawn.
        for (int y = 4; y < 6; y++)
            for (int x = 2; x < 6; x++)
                Assert.Equal(((byte)x, (byte)y), (got[y * 8 + x].r, got[y * 8 + x].g));

        // Bytes that are not a PNG stand in for an edit; a second pass must count the file as
        // existing and leave it untouched.
        File.WriteAllBytes(file, new byte[] { 1, 2, 3 });     // the player's own edit stays
        var again = AnimationController.ReadyAllForEdit(clip);
        Assert.Equal((1, 1), (again.Sprites, again.Existed));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(file));
        // The dump folder is removed so later tests and reloads do not pick this sprite up.
        Directory.Delete(Path.Combine(SpriteLoader.LoadPath, "WingColl"), true);
        Object.Destroy(coll.gameObject);
    }

    [Fact]
    public void AnEnlargedSpriteGetsItsOwnRectangleAboveTheVanillaAtlasAndGrowsFromItsAnchor()
    {
        var coll = Collection("BigColl", tk2dSpriteDefinition.FlipMode.None);
        Texture vanilla = coll.materials[0].mainTexture;
        var defs = coll.spriteDefinitions;
        Vector2[] Uvs(int d) => defs[d].uvs;
        // Reports 8x4 for any sprite, twice the 4x2 slot in both directions, so the sprite needs
        // more room than its slot.
        bool Size(int d, out int w, out int h) { w = 8; h = 4; return true; }   // twice the 4x2 slot
        var plan = SpriteLoader.PlanExpansion(defs, 0, vanilla, Uvs, Size, d => null, "test");
        Assert.NotNull(plan);
        RectInt r = plan.AllocatedRects["Wing"];
        // The new rectangle starts at or above row 8, past the 8-row vanilla atlas, and has the
        // full replacement size.
        Assert.True(r.y >= 8 && r.width == 8 && r.height == 4);
        Assert.True(plan.Width >= 8 && plan.Height >= r.yMax);

        var uvs = new Vector2[4];
        SpriteLoader.ExpandedUvs(defs[0].uvs, uvs, plan, "Wing", plan.Width, plan.Height);
        // The first corner maps to the rectangle's corner, divided by the expanded sheet's size.
        Assert.Equal(new Vector2((float)r.x / plan.Width, (float)r.y / plan.Height), uvs[0]);
        SpriteLoader.ExpandedUvs(defs[0].uvs, uvs, plan, "Other", plan.Width, plan.Height);   // no rectangle: its vanilla place
        // Without a rectangle the vanilla uv keeps its pixel place: 0.25 of 8 is pixel 2, so with
        // a 16-wide sheet u would be 0.125.
        Assert.Equal(new Vector2(0.25f * 8 / plan.Width, 0.5f * 8 / plan.Height), uvs[0]);

        var pos = new Vector3[4];
        Assert.True(SpriteLoader.ExpandedPositions(defs[0].positions, pos, plan, "Wing", false));
        // The unit quad doubles to 2x2: x runs -0.5 to 1.5, centred on the old middle, while the
        // bottom stays at 0.
        Assert.Equal(new[] { new Vector3(-0.5f, 0f, 0f), new Vector3(1.5f, 0f, 0f), new Vector3(-0.5f, 2f, 0f), new Vector3(1.5f, 2f, 0f) }, pos);
        // No rectangle means the positions are left alone, reported by a false return.
        Assert.False(SpriteLoader.ExpandedPositions(defs[0].positions, pos, plan, "Other", false));

        Assert.True(SpriteLoader.PlanUsable(plan, 0, 0, 8, 8, out _));
        // The second call is refused, and its reason is handed back as text that names an upscaled
        // sheet.
        Assert.False(SpriteLoader.PlanUsable(plan, 16, 16, 8, 8, out string denial));
        Assert.Contains("upscaled sheet", denial);
        bool Same(int d, out int w, out int h) { w = 4; h = 2; return true; }
        // A replacement the same size as its slot needs no expansion, so no plan comes back.
        Assert.Null(SpriteLoader.PlanExpansion(defs, 0, vanilla, Uvs, Same, d => null, "test"));
        Object.Destroy(coll.gameObject);
    }

    [Fact]
    public void AnEditOfTheConfigFileTakesEffectWhileTheGameRuns()
    {
        string path = Plugin.Config.File.ConfigFilePath;
        bool before = Plugin.Config.CanvasMirror;
        string text = File.ReadAllText(path);
        // Flips the setting's text in the file, for example "CanvasMirror = true" to "false";
        // ToString gives "True", hence the lower-casing.
        File.WriteAllText(path, text.Replace("CanvasMirror = " + before.ToString().ToLowerInvariant(), "CanvasMirror = " + (!before).ToString().ToLowerInvariant()));
        // Polls for about ten seconds at most, ticking so the config watcher can apply the change.
        for (int i = 0; i < 200 && Plugin.Config.CanvasMirror == before; i++) { Thread.Sleep(50); StandInEngine.Tick(); }
        Assert.Equal(!before, Plugin.Config.CanvasMirror);
        // Restored through the property, which the config file follows.
        Plugin.Config.CanvasMirror = before;
    }

    [Fact]
    public void AModsFontReachesTheFontHandlerAndABadPathIsRefused()
    {
        Assert.True(StitchworkApi.Fonts.Ready);
        string font = Path.Combine(_fx.GameRoot, "serif.ttf");
        File.WriteAllBytes(font, new byte[] { 0, 1, 0, 0 });
        // A relative file name is refused; registration is given the full path next.
        Assert.False(StitchworkApi.Fonts.Register("my.mod", "serif", "serif.ttf"));    // not a full path
        // Cleared first so the next assert proves that registering set it.
        FontFileWatcher.ReloadFonts = false;
        Assert.True(StitchworkApi.Fonts.Register("my.mod", "serif", font));
        Assert.True(FontFileWatcher.ReloadFonts);                                        // the handler bakes it next
        // A single tick lets the font handler consume the flag.
        StandInEngine.Tick();
        Assert.False(FontFileWatcher.ReloadFonts);
        Assert.True(StitchworkApi.Fonts.Unregister("my.mod", "serif"));
        // The second unregister finds nothing left to remove and returns false.
        Assert.False(StitchworkApi.Fonts.Unregister("my.mod", "serif"));
    }

    [Fact]
    public void AFallbackFontBakesTheReplacementTextsMissingCharactersIntoTheGamesFallbackList()
    {
        var gameFont = ScriptableObject.CreateInstance<TMProOld.TMP_FontAsset>();
        // The name of a game font; this asset stays alive for the test, and the finally block
        // destroys it.
        gameFont.name = "TrajanPro-Regular SDF";
        gameFont.fontAssetType = TMProOld.TMP_FontAsset.FontAssetTypes.SDF;
        gameFont.material = new Material(Shader.Find("TextMeshPro/Distance Field"));
        string sheet = Path.Combine(DialogueHandler.TextLoadPath, "Signs", "EN.yml");
        Directory.CreateDirectory(Path.GetDirectoryName(sheet));
        // The sheet's text holds é and ŋ, which the replacement text needs.
        File.WriteAllText(sheet, "SIGN: \"Caf\u00e9 \u014b\"\n");
        // The cached sheet is dropped so the next Get reads the new file.
        DialogueHandler.InvalidateCache("Signs", "EN");
        TeamCherry.Localization.Language.Get("SIGN", "Signs");                  // the sheet is read
        string dir = Path.Combine(Plugin.BasePath, "Fonts", "_fallback");
        Directory.CreateDirectory(dir);
        Thread.Sleep(300);                                                       // the new folder is watched first
        StandInEngine.Tick();
        string file = Path.Combine(dir, "Tiny.ttf");
        // The baked asset is found in TMP's global fallback list by a name built from the font
        // file's stem.
        TMProOld.TMP_FontAsset Ours() => TMProOld.TMP_Settings.fallbackFontAssets.FirstOrDefault(f => f.name == "Stitchwork_Fallback_Tiny");
        try
        {
            // The tiny font carries é and Q but not ŋ.
            File.WriteAllBytes(file, TinyFont.Build('\u00e9', 'Q'));
            // Polls for about four seconds at most while the font watcher bakes the file.
            for (int i = 0; i < 200 && Ours() == null; i++) { Thread.Sleep(20); StandInEngine.Tick(); }
            var baked = Ours();
            Assert.NotNull(baked);
            Assert.Equal(new[] { 0xe9 }, baked.characterDictionary.Keys);        // not Q, which the text lacks, nor the font's missing ŋ
            // The log counts the text's characters that the font could not supply.
            Assert.True(_fx.Logged("(1 not in font"));
            var g = baked.characterDictionary[0xe9];
            // TMP's glyph y counts from the top; the box's middle is deep inside the outline.
            Color32 middle = baked.atlas.GetPixel((int)(g.x + g.width / 2), baked.atlas.height - (int)(g.y + g.height / 2));
            // A solid middle shows the glyph was rendered into the atlas rather than left blank.
            Assert.True(middle.a > 200, $"alpha {middle.a}");
            // é is drawn taller than wide and advances the cursor.
            Assert.True(g.xAdvance > 0 && g.height > g.width);

            // Deleting the font file must take its baked asset back out of the fallback list.
            File.Delete(file);
            for (int i = 0; i < 200 && Ours() != null; i++) { Thread.Sleep(20); StandInEngine.Tick(); }
            Assert.Null(Ours());
        }
        finally
        {
            if (File.Exists(file)) File.Delete(file);
            // The sheet is removed and the cache dropped again, so later lookups no longer see
            // this text.
            File.Delete(sheet);
            DialogueHandler.InvalidateCache("Signs", "EN");
            Object.Destroy(gameFont);
        }
    }

    [Fact]
    public void AFontFolderNamedAfterAGameFontReplacesItInPlaceKeepingItsOwnGlyphsBehindFirstAfterALanguageChange()
    {
        // The game atlas that the replacement must swap out and then put back.
        var vanilla = new Texture2D(64, 64, TextureFormat.Alpha8, false) { name = "Perpetua Atlas" };
        var font = ScriptableObject.CreateInstance<TMProOld.TMP_FontAsset>();
        font.name = "Perpetua SDF";
        font.fontAssetType = TMProOld.TMP_FontAsset.FontAssetTypes.SDF;
        font.atlas = vanilla;
        font.material = new Material(Shader.Find("TextMeshPro/Distance Field"));
        font.material.SetTexture("_MainTex", vanilla);
        font.AddFaceInfo(new TMProOld.FaceInfo { Name = "Perpetua", PointSize = 40, Padding = 4 });
        // The game's own glyph for A, with an advance of 22 that tells it apart from the
        // replacement's.
        font.AddGlyphInfo(new[] { new TMProOld.TMP_Glyph { id = 'A', width = 20, height = 30, xAdvance = 22 } });
        var other = ScriptableObject.CreateInstance<TMProOld.TMP_FontAsset>();
        other.name = "Another fallback";
        // A folder named exactly after the font asset marks a replacement of that font in place.
        string dir = Path.Combine(Plugin.BasePath, "Fonts", "Perpetua SDF");
        Directory.CreateDirectory(dir);
        // Gives the watcher time to start watching the new folder before a file appears in it.
        Thread.Sleep(300);
        StandInEngine.Tick();
        try
        {
            File.WriteAllBytes(Path.Combine(dir, "Mine.ttf"), TinyFont.Build('A', 'B'));
            // Polls until the font's atlas is no longer the vanilla texture.
            for (int i = 0; i < 200 && font.atlas == vanilla; i++) { Thread.Sleep(20); StandInEngine.Tick(); }
            Assert.NotSame(vanilla, font.atlas);
            // The material samples the new atlas too, not the old one.
            Assert.Same(font.atlas, font.material.GetTexture("_MainTex"));
            Assert.True(font.HasCharacter('A'));
            // The game's glyphs move to a shadow asset placed first among the fallbacks.
            var shadow = font.fallbackFontAssets[0];
            Assert.StartsWith("Stitchwork_Shadow_", shadow.name);
            Assert.Equal(22f, shadow.characterDictionary['A'].xAdvance);    // the game's own glyph stays behind

            // The game rebuilds the fallback list on a language change; the shadow goes first again.
            font.fallbackFontAssets.Insert(0, other);
            // The game's fallback component is attached to a label that uses this font.
            var fallback = new GameObject("Label").AddComponent<TextMeshProFontFallback>();
            fallback.font = font;
            // OnChangedLanguage is private, so it is invoked by reflection, as the game would on a
            // language change.
            typeof(TextMeshProFontFallback).GetMethod("OnChangedLanguage", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(fallback, new object[] { TeamCherry.Localization.LanguageCode.EN });
            Assert.Same(shadow, font.fallbackFontAssets[0]);
            Object.Destroy(fallback.gameObject);

            // Removing the folder must restore the vanilla atlas, drop the shadow and give back
            // the original glyph.
            Directory.Delete(dir, true);
            for (int i = 0; i < 200 && font.atlas != vanilla; i++) { Thread.Sleep(20); StandInEngine.Tick(); }
            Assert.Same(vanilla, font.atlas);
            Assert.DoesNotContain(shadow, font.fallbackFontAssets);
            Assert.Equal(22f, font.characterDictionary['A'].xAdvance);
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Object.Destroy(font);
        }
    }

    [Fact]
    public void AClipExtractedToACanvasAndPaintedCompilesBackIntoItsSpriteFile()
    {
        var coll = Collection("CanvasTestMoth", tk2dSpriteDefinition.FlipMode.None);
        var wing = coll.spriteDefinitions[0];
        // 4x2 pixels at 100 pixels a unit.
        wing.positions = new[] { Vector3.zero, new Vector3(0.04f, 0f, 0f), new Vector3(0f, 0.02f, 0f), new Vector3(0.04f, 0.02f, 0f) };
        wing.texelSize = new Vector2(0.01f, 0.01f);
        var anim = new GameObject("MothAnim").AddComponent<tk2dSpriteAnimation>();
        anim.clips = new[] { new tk2dSpriteAnimationClip { name = "Flutter", frames = new[] { new tk2dSpriteAnimationFrame { spriteCollection = coll, spriteId = 0 } } } };
        string dir = Path.Combine(SpriteLoader.LoadPath, "CanvasTestMoth");
        try
        {
            // Extraction writes a work folder holding one canvas image and returns its path.
            string wip = AnimCanvasAuthoring.ExtractClip(anim.clips[0], 0.5f);
            Assert.NotNull(wip);
            string canvasFile = Assert.Single(Directory.GetFiles(wip, "*.png"));
            var canvas = new Texture2D(2, 2);
            ImageConversion.LoadImage(canvas, File.ReadAllBytes(canvasFile));
            // The wing's own pixels are on the canvas: the atlas names each pixel's place in red and green.
            var px = canvas.GetPixels32();
            // A pixel of (2, 4) is the region's bottom-left atlas pixel, so the sprite itself was
            // copied onto the canvas.
            Assert.Contains(px, c => c.a == 255 && c.r == 2 && c.g == 4);
            // Every visible pixel is painted blue, so the compiled sprite can be checked pixel by
            // pixel.
            for (int i = 0; i < px.Length; i++) if (px[i].a > 0) px[i] = new Color32(0, 0, 255, 255);
            canvas.SetPixels32(px);
            File.WriteAllBytes(canvasFile, canvas.EncodeToPNG());

            // Compiling reads the painted canvas back into the clip's sprite files.
            var outcomes = AnimCanvasCompile.CompileClip(anim.clips[0]);
            Assert.False(AnimCanvasCompile.IsRefused(outcomes));
            // The compiled sprite file is the one outside the work folder.
            string sprite = Directory.GetFiles(dir, "Wing*.png", SearchOption.AllDirectories).Single(f => !f.Contains("_WIP"));
            var written = new Texture2D(2, 2);
            ImageConversion.LoadImage(written, File.ReadAllBytes(sprite));
            // The compiled sprite keeps the sprite's 4x2 size, whatever the canvas size was.
            Assert.Equal((4, 2), (written.width, written.height));
            Assert.All(written.GetPixels32(), c => Assert.Equal(new Color32(0, 0, 255, 255), c));

            SpriteLoader.Reload();                                              // the sprite loader draws it into the atlas
            var rt = Assert.IsType<RenderTexture>(coll.materials[0].mainTexture);
            RenderTexture.active = rt;
            var read = new Texture2D(8, 8);
            read.ReadPixels(new Rect(0, 0, 8, 8), 0, 0);
            RenderTexture.active = null;
            // Pixel (3, 4) lies inside the slot, x 2 to 5 and y 4 to 5, and now holds the painted
            // blue.
            Assert.Equal(new Color32(0, 0, 255, 255), (Color32)read.GetPixel(3, 4));
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            // Reloading after the files are gone takes the compiled sprite back out of the atlas.
            SpriteLoader.Reload();
            Object.Destroy(anim.gameObject);
            Object.Destroy(coll.gameObject);
        }
    }

    /// <summary>The game's reference to the cinematic of that name.</summary>
    private static CinematicVideoReference Video(string name)
    {
        // Only the video file name is set; the handlers match cinematics to files by it.
        var v = ScriptableObject.CreateInstance<CinematicVideoReference>();
        v.VideoFileName = name;
        return v;
    }

    [Fact]
    public void AReplacedCinematicSkipsItsGradeAnimationAndARideVideoServesItsThirtyFpsTwin()
    {
        // Only the 30 fps cut's name has a file.
        string file = Path.Combine(VideoHandler.VideoLoadPath, "StagRide30.mp4");
        Directory.CreateDirectory(VideoHandler.VideoLoadPath);
        File.WriteAllBytes(file, new byte[] { 0 });
        VideoHandler.ReloadVideos = true;
        // The reload flag is handled on a tick.
        StandInEngine.Tick(2);
        var ride = Video("StagRide");
        var stag = new GameObject("Stag").AddComponent<StagTravel>();
        stag.normalVideo = ride;
        stag.normalVideo30FPS = Video("StagRide30");
        var curves = new GameObject("Grade").AddComponent<UnityStandardAssets.ImageEffects.ColorCorrectionCurves>();
        var animator = curves.gameObject.AddComponent<UnityStandardAssets.ImageEffects.ColorCorrectionCurvesAnimator>();
        animator.curves = curves;
        // The grade animator reads its duration from a cinematic player whose clip is the ride's
        // reference.
        animator.getDurationFromCinematic = curves.gameObject.AddComponent<CinematicPlayer>();
        animator.getDurationFromCinematic.videoClip = ride;
        void Play()
        {
            // Saturation is set to 0.3 before each play, so a reset to neutral shows up as 1.
            curves.saturation = 0.3f;
            typeof(UnityStandardAssets.ImageEffects.ColorCorrectionCurvesAnimator)
                .GetMethod("DoPlay", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(animator, null);
        }
        try
        {
            Play();
            Assert.Equal(0.3f, curves.saturation);                  // no file for this name yet: the game's grade plays
            stag.GetVideoReference();                                // the game picks the ride's video
            // The ride's own reference now resolves to the 30 fps twin's file.
            Assert.Equal(file, VideoHandler.FindFor(ride));          // the 30 fps cut's file serves it
            Play();
            Assert.Equal(1f, curves.saturation);                     // neutral curves instead of the animation
            // Neutral curves map each value to itself, so 0.25 stays 0.25.
            Assert.Equal(0.25f, curves.redChannel.Evaluate(0.25f));
            // With grade skipping off, the game's animation plays even for a replaced video.
            Plugin.Config.VideoSkipColorGrading = false;
            Play();
            Assert.Equal(0.3f, curves.saturation);
        }
        finally
        {
            // Restores the setting and removes the file so other tests see no replaced ride.
            Plugin.Config.VideoSkipColorGrading = true;
            File.Delete(file);
            VideoHandler.Reload();
            Object.Destroy(stag.gameObject);
            Object.Destroy(curves.gameObject);
        }
    }

    [Fact]
    public void AReplacedCinematicPlaysItsFileAndAnotherTheGamesClipAsTheVideoSettingsSay()
    {
        string file = Path.Combine(VideoHandler.VideoLoadPath, "Opening.mp4");
        Directory.CreateDirectory(VideoHandler.VideoLoadPath);
        File.WriteAllBytes(file, new byte[] { 0 });
        // A direct reload, rather than the flag and a tick, registers the file at once.
        VideoHandler.Reload();
        CinematicPlayer Cinematic(string name)
        {
            var c = new GameObject(name).AddComponent<CinematicPlayer>();
            c.videoClip = Video(name);
            return c;
        }
        var opening = Cinematic("Opening");
        var ending = Cinematic("Ending");
        try
        {
            opening.Play();
            var player = opening.GetComponent<UnityEngine.Video.VideoPlayer>();
            // A replaced cinematic plays its file by URL.
            Assert.Equal((UnityEngine.Video.VideoSource.Url, file, true), (player.source, player.url, player.isPlaying));
            // With default settings, late frames are dropped and audio goes through an
            // AudioSource.
            Assert.Equal((true, UnityEngine.Video.VideoAudioOutputMode.AudioSource), (player.skipOnDrop, player.audioOutputMode));
            Assert.Same(opening.GetComponent<AudioSource>(), player.GetTargetAudioSource(0));
            ending.Play();
            var game = ending.GetComponent<UnityEngine.Video.VideoPlayer>();
            // Ending has no file, so the game's own clip plays, matched by name.
            Assert.Equal((UnityEngine.Video.VideoSource.VideoClip, "Ending", true), (game.source, game.clip.name, game.isPlaying));
            // Ending, played second, is entry 0 of the video log and Opening entry 1; only Opening
            // is marked replaced.
            Assert.Equal(("Ending", false), (Stitchwork.GUI.Pillars.VideoPillar.LogEntry(0).Name, Stitchwork.GUI.Pillars.VideoPillar.LogEntry(0).Replaced));
            Assert.Equal(("Opening", true), (Stitchwork.GUI.Pillars.VideoPillar.LogEntry(1).Name, Stitchwork.GUI.Pillars.VideoPillar.LogEntry(1).Replaced));

            // Settings changed here take effect on the next Play.
            Plugin.Config.VideoSkipFrameOnDrop = false;
            Plugin.Config.VideoAudioDirect = true;
            opening.Play();
            Assert.Equal((false, UnityEngine.Video.VideoAudioOutputMode.Direct), (player.skipOnDrop, player.audioOutputMode));
            ending.Play();
            // Skipping frames on drop is turned off for the game's clip too, not only for a
            // replaced file.
            Assert.False(game.skipOnDrop);
        }
        finally
        {
            // The defaults are restored so later video tests start from them.
            Plugin.Config.VideoSkipFrameOnDrop = true;
            Plugin.Config.VideoAudioDirect = false;
            File.Delete(file);
            VideoHandler.Reload();
            Object.Destroy(opening.gameObject);
            Object.Destroy(ending.gameObject);
        }
    }

    [Fact]
    public void GradeOffKeepsTheScenesCurvesOffAndOnlyOutsideACinematicGivesThemBack()
    {
        var cameras = new GameObject("GameCameras").AddComponent<GameCameras>();
        cameras.sceneColorManager = new GameObject("SceneColorManager").AddComponent<SceneColorManager>();
        var curves = cameras.sceneColorManager.gameObject.AddComponent<UnityStandardAssets.ImageEffects.ColorCorrectionCurves>();
        // The scene grade finds its curves through GameCameras.instance, which is cleared again in
        // the finally block.
        GameCameras.instance = cameras;
        try
        {
            for (int i = 0; i < 100 && !SceneGrade.Available; i++) StandInEngine.Tick();   // looked up at most once a second
            // Turning the grade off disables the scene's curves.
            SceneGrade.SetGradeOff(true);
            Assert.False(curves.enabled);
            curves.enabled = true;                                   // the game turns them back on after a cutscene
            // A tick turns them off again while the grade stays off.
            StandInEngine.Tick();
            Assert.False(curves.enabled);
            // Inside a cinematic, switching the grade back on still leaves the curves off.
            cameras.IsInCinematic = true;
            SceneGrade.SetGradeOff(false);
            Assert.False(curves.enabled);                            // the cutscene's end gives them back
            cameras.IsInCinematic = false;
            // Once the cinematic is over, switching the grade back on enables them.
            SceneGrade.SetGradeOff(false);
            Assert.True(curves.enabled);
        }
        finally
        {
            // Leaves the grade on so other tests find the curves as the game set them.
            SceneGrade.SetGradeOff(false);
            GameCameras.instance = null;
            Object.Destroy(cameras.gameObject);
            Object.Destroy(curves.gameObject);
        }
    }
}
