/*
 * Exercises sprite replacement on tk2d collections built in memory. Each test makes an 8x8 red
 * atlas with two sprite definitions, writes PNG files into the working folder, a pack or a clip
 * folder, drives SpriteLoader or a SpriteFileWatcher, and reads the resulting atlas back through a
 * RenderTexture. The tests share plug-in state through the Plugin collection fixture, so each one
 * undoes its config, pack and folder changes and destroys the GameObjects it made. The dump test
 * instead registers scene contents and checks the files written under SpriteDumper.SpriteDumpPath.
 */
using System.IO;
using Stitchwork.Handlers;
using Stitchwork.Packs;
using UnityEngine;
using Xunit;

namespace Stitchwork.Tests;

[Collection("Plugin")]
public class SpriteTests
{
    /// <summary>
    /// Shared Plugin collection fixture, used for its game root folder and for searching the log.
    /// </summary>
    private readonly PluginFixture _fx;
    public SpriteTests(PluginFixture fx) { _fx = fx; }

    // An 8x8 red atlas with "Idle" in its bottom-left quarter and "Run" in its top-right one.
    private static tk2dSpriteCollectionData Collection(string name)
    {
        // The GameObject name is the first folder level the tests write under LoadPath and expect
        // under SpriteDumpPath, and each test uses its own name so their files stay apart.
        var coll = new GameObject(name).AddComponent<tk2dSpriteCollectionData>();
        // Every atlas pixel starts red, so a pixel still reading (255,0,0) after a reload kept the
        // game's art.
        var atlas = Fill(new Texture2D(8, 8), new Color32(255, 0, 0, 255));
        // "atlas0" is the second folder level of the sprite paths and the file name of a pack
        // sheet.
        atlas.name = "atlas0";
        var mat = new Material(Shader.Find("Sprites/Default")) { name = "atlas0 material", mainTexture = atlas };
        coll.materials = new[] { mat };
        // Idle's UVs span 0..0.5 on both axes and Run's span 0.5..1, so on the 8x8 atlas Idle
        // covers pixels 0..3 and Run covers 4..7 in each direction.
        coll.spriteDefinitions = new[] { Def("Idle", 0, 0), Def("Run", 0.5f, 0.5f) };
        return coll;
    }

    /// <summary>
    /// Corners go (u,v), (u+0.5,v), (u,v+0.5), (u+0.5,v+0.5), so every quad is half the atlas wide
    /// and high; the definition carries no material or positions unless a test adds them.
    /// </summary>
    private static tk2dSpriteDefinition Def(string name, float u, float v) => new tk2dSpriteDefinition
    {
        name = name,
        uvs = new[] { new Vector2(u, v), new Vector2(u + 0.5f, v), new Vector2(u, v + 0.5f), new Vector2(u + 0.5f, v + 0.5f) },
    };

    /// <summary>
    /// Returns the same texture so the call can wrap a constructor expression.
    /// </summary>
    private static Texture2D Fill(Texture2D t, Color32 c)
    {
        var px = new Color32[t.width * t.height];
        for (int i = 0; i < px.Length; i++) px[i] = c;
        t.SetPixels32(px);
        return t;
    }

    /// <summary>
    /// Creates the parent folders first, so a test can write straight into a sprite or pack path
    /// that does not exist yet.
    /// </summary>
    private static void WritePng(string path, int w, int h, Color32 c)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, Fill(new Texture2D(w, h), c).EncodeToPNG());
    }

    private static Color32 Pixel(Texture atlas, int x, int y)
    {
        // IsType fails the test unless the material's texture has been swapped for a
        // RenderTexture, for example while it is still the original Texture2D.
        var rt = Assert.IsType<RenderTexture>(atlas);
        // ReadPixels copies from the active render target, so the atlas is made active for the
        // copy and cleared straight after.
        RenderTexture.active = rt;
        var read = new Texture2D(rt.width, rt.height);
        read.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
        RenderTexture.active = null;
        // Coordinates count from the bottom-left, as the UVs do: (1,1) lies in Idle's quarter and
        // (6,6) lies in Run's.
        return read.GetPixel(x, y);
    }

    [Fact]
    public void ASpriteFileIsDrawnIntoItsSlotWhenTheWatcherSeesItAndRemovalRestoresTheAtlas()
    {
        var coll = Collection("SpriteTestKnight");
        // A watcher of its own: another test may have moved the working folder's Sprites folder
        // away from under the plug-in's.
        using var watcher = new SpriteFileWatcher();
        // Kept to tell when the watcher's reload has replaced the texture, and to check that
        // removal brings back this same object.
        Texture vanilla = coll.materials[0].mainTexture;
        // Path shape is LoadPath/<collection>/<texture>/<sprite>.png.
        string file = Path.Combine(SpriteLoader.LoadPath, "SpriteTestKnight", "atlas0", "Idle.png");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        System.Threading.Thread.Sleep(300);       // the watcher takes up the new folder before the file comes
        // A 4x4 file matches Idle's 4x4 slot on the 8x8 atlas.
        WritePng(file, 4, 4, new Color32(0, 0, 255, 255));
        // Polls for at most about 10 seconds (200 x 50 ms), calling StandInEngine.Tick on each
        // pass, and stops as soon as the texture differs from the original.
        for (int i = 0; i < 200 && coll.materials[0].mainTexture == vanilla; i++)
        {
            System.Threading.Thread.Sleep(50);
            StandInEngine.Tick();
        }

        Texture atlas = coll.materials[0].mainTexture;
        Assert.Equal(new Color32(0, 0, 255, 255), Pixel(atlas, 1, 1));     // Idle's slot
        Assert.Equal(new Color32(255, 0, 0, 255), Pixel(atlas, 6, 6));     // Run keeps the game's art
        // Only sprites that had a file count as drawn this cycle, so Run reports false.
        Assert.True(SpriteLoader.WasSpriteDrawnThisCycle("Idle"));
        Assert.False(SpriteLoader.WasSpriteDrawnThisCycle("Run"));

        File.Delete(file);
        // Reload is called directly instead of waiting on the watcher, and the original texture
        // object itself must come back.
        SpriteLoader.Reload();
        Assert.Same(vanilla, coll.materials[0].mainTexture);
        Object.Destroy(coll.gameObject);
    }

    [Fact]
    public void TheWorkingFolderOutranksPacksAndOnlyASheetOfTheAtlasShapeIsUsed()
    {
        // Packs live under the fixture's game root and are found through the global packs path,
        // which the finally block resets to empty.
        string packs = Path.Combine(_fx.GameRoot, "SpritePacks");
        Directory.CreateDirectory(packs);
        Plugin.Config.GlobalPacksPath = packs;
        var coll = Collection("SpriteTestHornet");
        try
        {
            // Silk is the only pack, so after the rescan it sits at index 0, and enabling it makes
            // it the single active path.
            PackCreator.Create("Silk", null, out _);
            PackManager.ReloadAll("test");
            PackManager.AllPacks[0].IsEnabled = true;
            string pack = Assert.Single(PackManager.ActivePackPaths);
            // Sheet path shape is <pack>/Spritesheets/<collection>/<texture>.png, one image for
            // the whole atlas.
            string sheet = Path.Combine(pack, "Spritesheets", "SpriteTestHornet", "atlas0.png");
            WritePng(sheet, 16, 8, new Color32(0, 255, 0, 255));          // not the atlas's shape
            // Idle gets a file in both the working folder (blue) and the pack (dark grey); Run
            // gets no single-sprite file in either.
            WritePng(Path.Combine(SpriteLoader.LoadPath, "SpriteTestHornet", "atlas0", "Idle.png"), 4, 4, new Color32(0, 0, 255, 255));
            WritePng(Path.Combine(pack, "Sprites", "SpriteTestHornet", "atlas0", "Idle.png"), 4, 4, new Color32(9, 9, 9, 255));
            SpriteLoader.Reload();

            // Idle's winning source is the plug-in base path rather than the pack, and it comes
            // from a single sprite file, not a sheet.
            Assert.True(SpriteLoader.TryWinningSource(coll, coll.spriteDefinitions[0], out string source, out bool onSheet));
            Assert.Equal((Plugin.BasePath, false), (source, onSheet));
            // Run has no sprite file, yet its provenance is still Pack, even though its pixels
            // stay red because the sheet was refused.
            Assert.Equal(SpriteLoader.ReplacementSource.Pack, SpriteLoader.GetSpriteProvenance(coll, coll.spriteDefinitions[1]));
            Assert.Equal(new Color32(0, 0, 255, 255), Pixel(coll.materials[0].mainTexture, 1, 1));
            Assert.Equal(new Color32(255, 0, 0, 255), Pixel(coll.materials[0].mainTexture, 6, 6));   // the sheet did not fit
            Assert.True(_fx.Logged("does not fit the atlas"));

            // 16x16 keeps the atlas's square shape at twice the size, so this sheet is accepted
            // where 16x8 was not.
            WritePng(sheet, 16, 16, new Color32(0, 255, 0, 255));         // an upscale of the atlas
            SpriteLoader.Reload();
            // The atlas takes the sheet's size, so every coordinate doubles: Idle's quarter
            // becomes 0..7 and Run's becomes 8..15.
            Assert.Equal((16, 16), (coll.materials[0].mainTexture.width, coll.materials[0].mainTexture.height));
            // (12,12) lies in Run's doubled quarter and takes the sheet's green.
            Assert.Equal(new Color32(0, 255, 0, 255), Pixel(coll.materials[0].mainTexture, 12, 12));
            // (3,3) lies in Idle's doubled quarter, which still shows the working folder's blue
            // over the sheet.
            Assert.Equal(new Color32(0, 0, 255, 255), Pixel(coll.materials[0].mainTexture, 3, 3));
        }
        finally
        {
            Directory.Delete(Path.Combine(SpriteLoader.LoadPath, "SpriteTestHornet"), true);
            Plugin.Config.GlobalPacksPath = "";
            PackManager.ReloadAll("test");
            // Reloads after the packs are rescanned, so no replacement from this test stays
            // loaded.
            SpriteLoader.Reload();
            Object.Destroy(coll.gameObject);
        }
    }

    [Fact]
    public void AClipFileGivesOnlyThatClipItsOwnArtAndRemovalPutsTheFrameBack()
    {
        var coll = Collection("SpriteTestMoth");
        var idle = coll.spriteDefinitions[0];
        // Gives Idle a material and a one-unit quad running from x -0.5 to 0.5 and from y 0 to 1,
        // which the clip sizing below is measured against.
        idle.material = coll.materials[0];
        idle.positions = new[] { new Vector3(-0.5f, 0, 0), new Vector3(0.5f, 0, 0), new Vector3(-0.5f, 1, 0), new Vector3(0.5f, 1, 0) };
        var anim = new GameObject("MothAnim").AddComponent<tk2dSpriteAnimation>();
        // Both clips show spriteId 0 of the same collection, so Idle is shared between Walk and
        // Turn.
        tk2dSpriteAnimationClip Clip(string name) => new tk2dSpriteAnimationClip
            { name = name, frames = new[] { new tk2dSpriteAnimationFrame { spriteCollection = coll, spriteId = 0 } } };
        anim.clips = new[] { Clip("Walk"), Clip("Turn") };
        string dir = Path.Combine(SpriteLoader.LoadPath, "SpriteTestMoth");
        try
        {
            // Path shape is <collection>/Clips/<clip>/<sprite>.png; the 8x4 file is twice as wide
            // as Idle's 4x4 slot and the same height.
            WritePng(Path.Combine(dir, "Clips", "Walk", "Idle.png"), 8, 4, new Color32(0, 0, 255, 255));
            SpriteLoader.Reload();

            var walk = anim.clips[0].frames[0];
            // Walk's frame now points at a separate shadow collection rather than at an edited
            // shared atlas.
            Assert.True(AppliqueLoader.IsShadowCollection(walk.spriteCollection));
            Assert.Same(coll, anim.clips[1].frames[0].spriteCollection);            // the other clip keeps the shared sprite
            Assert.Same(coll.materials[0].mainTexture, idle.material.mainTexture); // and the atlas is untouched
            var def = walk.spriteCollection.spriteDefinitions[walk.spriteId];
            Assert.Equal((8, 4), (def.material.mainTexture.width, def.material.mainTexture.height));
            // Worked numbers: doubling the width turns -0.5..0.5 into -1..1 around x 0, while the
            // bottom stays at 0 and the top at 1 because the height did not change.
            Assert.Equal((-1f, 1f, 1f), (def.positions[0].x, def.positions[1].x, def.positions[2].y)); // twice as wide, grown from the bottom centre
            // The original frame stays retrievable by clip and frame index.
            Assert.True(AppliqueLoader.TryGetReplacedFrame(anim.clips[0], 0, out var vanilla, out int id));
            Assert.Equal((coll, 0), (vanilla, id));
            Assert.True(AppliqueLoader.HasClipOverride(coll, idle, "Walk"));
            Assert.False(AppliqueLoader.HasClipOverride(coll, idle, "Turn"));

            // Deleting the whole collection folder and reloading must put the original collection
            // and id back on Walk's frame.
            Directory.Delete(dir, true);
            SpriteLoader.Reload();
            Assert.Equal((coll, 0), (anim.clips[0].frames[0].spriteCollection, anim.clips[0].frames[0].spriteId));
        }
        finally
        {
            // Guarded because the try body may already have deleted the folder.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            SpriteLoader.Reload();
            Object.Destroy(anim.gameObject);
            Object.Destroy(coll.gameObject);
        }
    }

    [Fact]
    public void EachSceneEnteredWithSpriteDumpingOnWritesItsSpritesOnce()
    {
        // Registers a factory for each scene name; the test expects LoadScene to build that
        // scene's collection from it.
        StandInEngine.SceneContents["Dump_Cave"] = () => Collection("DumpTestCave");
        StandInEngine.SceneContents["Dump_Peak"] = () => Collection("DumpTestPeak");
        string idle = Path.Combine(SpriteDumper.SpriteDumpPath, "DumpTestCave", "atlas0", "Idle.png");
        try
        {
            UnityEngine.SceneManagement.SceneManager.LoadScene("Dump_Cave");
            Assert.False(File.Exists(idle));                          // off: nothing is written
            Plugin.Config.DumpSprites = true;
            // This is the first visit to Dump_Cave with dumping on, so its sprites are written
            // now.
            UnityEngine.SceneManagement.SceneManager.LoadScene("Dump_Cave");
            UnityEngine.SceneManagement.SceneManager.LoadScene("Dump_Peak");
            // LoadImage resizes this 1x1 texture to the PNG's size.
            var png = new Texture2D(1, 1);
            Assert.True(png.LoadImage(File.ReadAllBytes(idle)));
            // 4x4 is Idle's quarter of the 8x8 atlas cut out on its own, and its first pixel is
            // the atlas red.
            Assert.Equal((4, 4), (png.width, png.height));
            Assert.Equal(new Color32(255, 0, 0, 255), png.GetPixels32()[0]);
            Assert.True(File.Exists(Path.Combine(SpriteDumper.SpriteDumpPath, "DumpTestPeak", "atlas0", "Run.png")));
            // Each collection holds two sprites, Idle and Run, hence 2 sprites from 1 collection.
            Assert.True(_fx.Logged("[Dump] Dump_Peak: 2 sprite(s) written from 1 collection(s)."));
            UnityEngine.SceneManagement.SceneManager.LoadScene("Dump_Cave");   // already dumped
            Assert.True(_fx.Logged("[Dump] Dump_Cave: 0 sprite(s) written"));
        }
        finally
        {
            // Runs even after a failed assert, so dumping is not left on for the other tests in
            // the collection.
            Plugin.Config.DumpSprites = false;
            StandInEngine.SceneContents.Clear();
            UnityEngine.SceneManagement.SceneManager.LoadScene("Menu_Title");
        }
    }

}
