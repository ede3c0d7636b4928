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
        public void Arm(HeroController hero, tk2dSprite sprite) { hc = hero; slashSprite = sprite; }
        public void Start() => OnSlashStarting();
    }

    [Fact]
    public void TheSlashFileTintsAnUnimbuedSlashAndLendsTheFireColourToTheGamesConfig()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SlashColourHandler.RootFile));
        File.WriteAllText(SlashColourHandler.RootFile, "base: #FF0000\nfire: #00FF00\nnonsense\n");
        var hero = new GameObject("Hero");
        var hc = hero.AddComponent<HeroController>();
        var imbuement = hero.AddComponent<HeroNailImbuement>();
        var fire = ScriptableObject.CreateInstance<NailImbuementConfig>();
        imbuement.nailConfigs = new[] { null, fire, null };
        HeroController.instance = hc;
        try
        {
            SlashColourHandler.Reload();
            var slash = new GameObject("Slash");
            var sprite = slash.AddComponent<tk2dSprite>();
            var swing = slash.AddComponent<Swing>();
            swing.Arm(hc, sprite);
            swing.Start();
            Assert.Equal(Color.red, sprite.color);

            imbuement.CurrentElement = NailElements.Fire;     // an imbued swing keeps the game's tint
            sprite.color = Color.white;
            swing.Start();
            Assert.Equal(Color.white, sprite.color);
            Assert.Equal(Color.green, fire.NailTintColor);

            File.Delete(SlashColourHandler.RootFile);
            SlashColourHandler.Reload();
            Assert.Equal(Color.white, fire.NailTintColor);     // the game's own tint comes back
            imbuement.CurrentElement = NailElements.None;
            swing.Start();
            Assert.Equal(Color.white, sprite.color);
            Object.Destroy(slash);
        }
        finally { HeroController.instance = null; Object.Destroy(hero); }
    }
}
