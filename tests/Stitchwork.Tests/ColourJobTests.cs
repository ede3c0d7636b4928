/*
 * Checks that the colour files read by SlashColourHandler and HeroColourHandler reach the game: a
 * base colour tints a nail slash that has no imbuement, a fire colour is written into the fire
 * imbuement config, and a saturation value reaches the hero renderer's _HeroDesaturation property.
 * Each test writes the handler's RootFile, calls Reload, runs the game side through the Swing
 * subclass or StandInEngine.Tick, then deletes the file and reloads so the game's own values come
 * back. HeroController.instance is static and shared, so every test clears it in its finally
 * block.
 */
using System.IO;
using Stitchwork.Handlers;
using UnityEngine;
using Xunit;

namespace Stitchwork.Tests;

[Collection("Plugin")]
public class ColourJobTests
{
    /// <summary>A nail attack as the game's swing runs it.</summary>
    private sealed class Swing : NailAttackBase
    {
        /// <summary>
        /// Fills the base class's hc and slashSprite fields directly, because the test builds the
        /// swing by hand instead of through the game.
        /// </summary>
        public void Arm(HeroController hero, tk2dSprite sprite) { hc = hero; slashSprite = sprite; }
        /// <summary>
        /// Runs the base class's OnSlashStarting hook, the point at which the test expects the
        /// slash colour to be applied.
        /// </summary>
        public void Start() => OnSlashStarting();
    }

    [Fact]
    public void TheSlashFileTintsAnUnimbuedSlashAndLendsTheFireColourToTheGamesConfig()
    {
        // The handler's folder may not exist yet in a fresh game root, and WriteAllText would fail
        // without it.
        Directory.CreateDirectory(Path.GetDirectoryName(SlashColourHandler.RootFile));
        // Two rules and one line with no colon; the reload must skip the malformed line and still
        // keep both rules. #FF0000 parses to Color.red and #00FF00 to Color.green, which the
        // asserts compare against.
        File.WriteAllText(SlashColourHandler.RootFile, "base: #FF0000\nfire: #00FF00\nnonsense\n");
        var hero = new GameObject("Hero");
        var hc = hero.AddComponent<HeroController>();
        var imbuement = hero.AddComponent<HeroNailImbuement>();
        var fire = ScriptableObject.CreateInstance<NailImbuementConfig>();
        // Only the middle slot holds a config, and the test expects that slot to be the one the
        // fire rule writes to.
        imbuement.nailConfigs = new[] { null, fire, null };
        HeroController.instance = hc;
        try
        {
            // The hero already exists when the file is read, so the fire colour can be written to
            // its config at once; the next test covers a hero that arrives later.
            SlashColourHandler.Reload();
            var slash = new GameObject("Slash");
            var sprite = slash.AddComponent<tk2dSprite>();
            var swing = slash.AddComponent<Swing>();
            swing.Arm(hc, sprite);
            swing.Start();
            Assert.Equal(Color.red, sprite.color);

            imbuement.CurrentElement = NailElements.Fire;     // an imbued swing keeps the game's tint
            // Reset to white first, so the assert after the swing can show that the imbued swing
            // left the sprite alone.
            sprite.color = Color.white;
            swing.Start();
            Assert.Equal(Color.white, sprite.color);
            Assert.Equal(Color.green, fire.NailTintColor);

            // With the file gone, the reload drops every rule, including the fire rule written
            // into the config.
            File.Delete(SlashColourHandler.RootFile);
            SlashColourHandler.Reload();
            Assert.Equal(Color.white, fire.NailTintColor);     // the game's own tint comes back
            imbuement.CurrentElement = NailElements.None;
            swing.Start();
            // Without a base rule, an unimbued swing no longer changes the sprite either.
            Assert.Equal(Color.white, sprite.color);

            File.WriteAllText(SlashColourHandler.RootFile, "fire : #00FF00\n");   // a space before the colon
            SlashColourHandler.Reload();
            // The key is trimmed, so "fire " still matches the fire rule.
            Assert.Equal(Color.green, fire.NailTintColor);
            // Removing a single rule restores the game's tint at once, without a reload.
            SlashColourHandler.RemoveRule("fire");
            Assert.Equal(Color.white, fire.NailTintColor);
            File.Delete(SlashColourHandler.RootFile);
            Object.Destroy(slash);
        }
        finally { HeroController.instance = null; Object.Destroy(hero); }
    }

    [Fact]
    public void AHeroEnteringARoomAfterTheSlashFileWasReadGetsItsFireColour()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SlashColourHandler.RootFile));
        File.WriteAllText(SlashColourHandler.RootFile, "fire: #00FF00\n");
        SlashColourHandler.Reload();                           // no hero yet
        var hero = new GameObject("Hero");
        // Keeps the hero alive across the LoadScene below, as the game's hero persists between
        // rooms.
        Object.DontDestroyOnLoad(hero);
        var imbuement = hero.AddComponent<HeroNailImbuement>();
        var fire = ScriptableObject.CreateInstance<NailImbuementConfig>();
        imbuement.nailConfigs = new[] { null, fire, null };
        HeroController.instance = hero.AddComponent<HeroController>();
        try
        {
            // Entering a room and running a tick is what should push the rules read earlier onto
            // this hero's fire config.
            UnityEngine.SceneManagement.SceneManager.LoadScene("Tut_01");
            StandInEngine.Tick();
            Assert.Equal(Color.green, fire.NailTintColor);
        }
        finally
        {
            // Deleting the file and reloading leaves no rules behind for later tests; Menu_Title
            // puts the scene back where the other tests expect it.
            File.Delete(SlashColourHandler.RootFile);
            SlashColourHandler.Reload();
            HeroController.instance = null;
            Object.Destroy(hero);
            UnityEngine.SceneManagement.SceneManager.LoadScene("Menu_Title");
        }
    }

    [Fact]
    public void TheHeroFileDesaturatesTheHeroAPreviewWinsAndRemovalGivesTheGameBack()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(HeroColourHandler.RootFile));
        File.WriteAllText(HeroColourHandler.RootFile, "saturation: 0.5\n");
        var hero = new GameObject("Hero");
        var hc = hero.AddComponent<HeroController>();
        var renderer = hero.AddComponent<MeshRenderer>();
        hero.AddComponent<tk2dSprite>();
        HeroController.instance = hc;
        // Reads the value back from the renderer's own property block, where the hero lever writes
        // it, instead of from the shared material.
        float Desaturation()
        {
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            return block.GetFloat(Shader.PropertyToID("_HeroDesaturation"));
        }
        try
        {
            HeroColourHandler.Reload();
            StandInEngine.Tick();                             // Plugin.Update ticks the levers
            // The file's saturation 0.5 shows on the renderer as -0.5.
            Assert.Equal(-0.5f, Desaturation());
            // A preview overrides the file's value until cleared: 0.2 shows as -0.2 on the next
            // tick.
            HeroColourHandler.SetPreview(HeroLever.Saturation, 0.2f);
            StandInEngine.Tick();
            Assert.Equal(-0.2f, Desaturation());
            HeroColourHandler.ClearPreview();
            File.Delete(HeroColourHandler.RootFile);
            HeroColourHandler.Reload();
            StandInEngine.Tick();
            // With no preview and no file, the renderer matches the global shader value, so the
            // handler no longer writes its own.
            Assert.Equal(Shader.GetGlobalFloat(Shader.PropertyToID("_HeroDesaturation")), Desaturation());
        }
        finally { HeroController.instance = null; Object.Destroy(hero); StandInEngine.Tick(); }
    }
}
