/*
 * Checks that a scene's rule file recolours matching renderers in that scene, and that editing or
 * deleting the file reapplies or undoes the change.
 */
using System.IO;
using Stitchwork.Handlers;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Stitchwork.Tests;

[Collection("Plugin")]
public class RecolourTests
{
    [Fact]
    public void ASceneRuleFileRecoloursItsRenderersAndAnEditReloadsThem()
    {
        string file = RecolourHandler.RootFileFor("Bone_01");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // The file holds a comment line, a sprite colour rule and a particle rule.
        File.WriteAllText(file, "# moss\nB0B0C8 -> 75E6FA\nparticle: FF00FF -> 00FF00\n");
        SceneManager.LoadScene("Bone_01");
        var moss = new GameObject("Moss").AddComponent<SpriteRenderer>();
        var rock = new GameObject("Rock").AddComponent<SpriteRenderer>();
        moss.color = new Color32(0xB1, 0xB0, 0xC8, 0xFF);   // within the default tolerance
        rock.color = new Color32(0x20, 0x20, 0x20, 0xFF);
        RecolourHandler.ApplyToScene();

        Assert.Equal("#75E6FAFF", RecolourHandler.ToHex(moss.color));
        // Rock is far from B0B0C8, so it keeps its colour.
        Assert.Equal("#202020FF", RecolourHandler.ToHex(rock.color));

        File.WriteAllText(file, "B0B0C8 -> FF0000\n");
        RecolourHandler.Reload();                              // restores the original, then applies the new rule
        // The new rule matches B0B0C8, not the 75E6FA left by the first rule, so rules are matched
        // against the game's colour.
        Assert.Equal("#FF0000FF", RecolourHandler.ToHex(moss.color));

        File.Delete(file);
        RecolourHandler.Reload();                              // no rules left: the colour is the game's again
        Assert.Equal("#B1B0C8FF", RecolourHandler.ToHex(moss.color));
        SceneManager.LoadScene("Menu_Title");
    }
}
