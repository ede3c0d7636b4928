/*
 * Writes the poison tint file, reloads it and checks the pouch tint, each tool's hue shift and the
 * pouch component's write, then deletes the file to show the game's values return.
 */
using System.IO;
using Stitchwork.Handlers;
using UnityEngine;
using Xunit;

namespace Stitchwork.Tests;

[Collection("Plugin")]
public class PoisonTintTests
{
    [Fact]
    public void ThePoisonFileTintsPouchesAndShiftsHuePerToolThenBlanket()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PoisonTintHandler.RootFile));
        // The nonsense key does not stop the other lines from applying.
        File.WriteAllText(PoisonTintHandler.RootFile, "tint: 00FF00\nhueshift: 0.25\nhueshift[Needle]: 2\nnonsense: 1\n");
        PoisonTintHandler.Reload();
        var needle = ScriptableObject.CreateInstance<ToolItem>();
        needle.name = "Needle";
        var pin = ScriptableObject.CreateInstance<ToolItem>();
        pin.name = "Pin";
        pin.poisonHueShift = -0.5f;

        Assert.Equal("#00FF00FF", RecolourHandler.ToHex(GlobalSettings.Gameplay.PoisonPouchTintColour));
        Assert.Equal(1f, needle.PoisonHueShift);               // per tool wins, clamped to 1
        Assert.Equal(0.25f, pin.PoisonHueShift);               // the blanket rule for the rest
        // The game's own -0.5 for Pin is kept aside while the file overrides it.
        Assert.True(PoisonTintHandler.TryVanillaHue("Pin", out float vanilla) && vanilla == -0.5f);
        var sprite = new GameObject("Pouch").AddComponent<PoisonTintSpriteRenderer>();
        sprite.UpdatePoison();
        Assert.Equal(0.25f, sprite.LastHueShift);              // the component write takes the blanket value

        File.Delete(PoisonTintHandler.RootFile);
        PoisonTintHandler.Reload();
        // With the file gone, Reload returns Pin to that kept value.
        Assert.Equal(-0.5f, pin.PoisonHueShift);
    }
}
