/*
 * Unit tests for the Stitchwork.Util helpers, each checking literal input against expected output.
 * They cover GIF round trips, rich-text tag editing and hiding, anchor-tag and PNG-header parsing,
 * write-time caching, key-binding descriptions and a byte-capped PNG stash. Files go under the
 * fixture's game root or a fresh temp folder, and the tests that touch shared state, such as the
 * InputHandler instance or a cache cycle, undo it before they return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Stitchwork.Util;
using UnityEngine;
using Xunit;

namespace Stitchwork.Tests;

[Collection("Plugin")]
public class UtilTests
{
    /// <summary>
    /// Shared Plugin collection fixture, used for its game root folder.
    /// </summary>
    private readonly PluginFixture _fx;
    public UtilTests(PluginFixture fx) { _fx = fx; }

    [Fact]
    public void GifEncoderWritesFramesThatDecodeBack()
    {
        var red = new Color32(255, 0, 0, 255);
        var blue = new Color32(0, 0, 255, 255);
        var clear = new Color32(0, 0, 0, 0);
        // Frame one: red on the bottom row, transparent on top; frame two: all blue.
        var f1 = new[] { red, red, clear, clear };
        var f2 = new[] { blue, blue, blue, blue };
        string path = Path.Combine(_fx.GameRoot, "anim.gif");
        // A 2x2 image of two frames, each with a delay of 7, and an opaque black colour as the
        // last argument.
        GifEncoder.Write(path, 2, 2, new List<Color32[]> { f1, f2 }, 7, new Color32(0, 0, 0, 255));

        // Transparent pixels come back as null in the decoded frames.
        var frames = GifReader.Read(File.ReadAllBytes(path), out int w, out int h, out var delays);
        Assert.Equal((2, 2), (w, h));
        Assert.Equal(2, frames.Count);
        Assert.All(delays, d => Assert.Equal(7, d));
        // GIF rows run top-down; the encoder was given bottom-up rows.
        Assert.Equal(new Color32?[] { null, null, red, red }, frames[0]);
        Assert.Equal(new Color32?[] { blue, blue, blue, blue }, frames[1]);
        // An empty frame list is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => GifEncoder.Write(path, 2, 2, new List<Color32[]>(), 7, default));
    }

    [Fact]
    public void TagWrapTogglesATagAroundTheSelectionAndAcrossPages()
    {
        // Start 4 and end 9 select "hello"; the result's Start and End cover the same word inside
        // the new text.
        var on = TagWrap.Toggle("say hello now", 4, 9, "b");
        Assert.Equal("say <b>hello</b> now", on.Text);
        Assert.Equal("hello", on.Text.Substring(on.Start, on.End - on.Start));
        // End is passed before start, and the tag is still found and removed, so the order of the
        // selection ends does not matter.
        var off = TagWrap.Toggle(on.Text, on.End, on.Start, "b");
        Assert.Equal("say hello now", off.Text);

        // A page tag splits the selection into pieces, each wrapped on its own.
        var paged = TagWrap.Toggle("one<page>two", 0, 12, "i");
        Assert.Equal("<i>one</i><page><i>two</i>", paged.Text);

        var sized = TagWrap.Set("big", 0, 3, "size", "120%");
        Assert.Equal("<size=120%>big</size>", sized.Text);
        // ValueAt reads back the value of the tag around the selection.
        Assert.Equal("120%", TagWrap.ValueAt(sized.Text, sized.Start, sized.End, "size"));
        Assert.Equal("big", TagWrap.Clear(sized.Text, sized.Start, sized.End, "size").Text);
        // Clearing a tag that is not there leaves the text as it was.
        Assert.Equal("plain", TagWrap.Clear("plain", 0, 5, "size").Text);
    }

    [Fact]
    public void DialogueTagRulesHideOnlyKnownFormatTagsAndRestoreThem()
    {
        string line = "<b>Hi</b> <Color=red>x</Color> <unknown> <size=40>big</size>";
        string hidden = DialogueTagRules.Hide(line, out int kept);
        Assert.Equal(4, kept);                       // b, /b, size, /size; mixed case and unknown names stay
        Assert.Contains("<Color=red>", hidden);
        Assert.Contains("<unknown>", hidden);
        Assert.DoesNotContain("<b>", hidden);
        // Restore gives back the exact original line.
        Assert.Equal(line, DialogueTagRules.Restore(hidden));

        string plain = "no <tags> here";
        // With nothing to hide, the same string instance comes back.
        Assert.Same(plain, DialogueTagRules.Hide(plain, out kept));
        Assert.Equal(0, kept);
        // An unclosed "<b" is not a tag and stays as written.
        Assert.Equal("a <b", DialogueTagRules.Hide("a <b", out kept));
        Assert.DoesNotContain("<b>", DialogueTagRules.Hide("1 < 2 <b>x</b>", out kept));   // a literal '<' before a tag
        // Only <b> and </b> count in that line.
        Assert.Equal(2, kept);
    }

    [Fact]
    public void IOUtilReadsAnchorTagsAndPngSizes()
    {
        // A trailing code after @ becomes the anchor: r gives right-center, and only the last @
        // splits, so "a@b@T" keeps "a@b" as the name; lower and upper case codes both work.
        Assert.Equal(("arrow", "right-center"), IOUtil.ParseAnchorTag("arrow@r"));
        Assert.Equal(("a@b", "top-center"), IOUtil.ParseAnchorTag("a@b@T"));
        // P followed by x_y gives the anchor "pivot:x:y", negative values included.
        Assert.Equal(("arrow", "pivot:-5:10"), IOUtil.ParseAnchorTag("arrow@P-5_10"));
        // A suffix that is not a known code, or an empty one, leaves the whole text as the name
        // with no anchor.
        Assert.Equal(("email@host", null), IOUtil.ParseAnchorTag("email@host"));
        Assert.Equal(("arrow@", null), IOUtil.ParseAnchorTag("arrow@"));
        Assert.True(IOUtil.TryParsePivotAnchor("pivot:200:100", out int px, out int py));
        Assert.Equal((200, 100), (px, py));
        // Exactly two numbers are accepted, so three fail.
        Assert.False(IOUtil.TryParsePivotAnchor("pivot:1:2:3", out _, out _));

        var tex = new Texture2D(5, 3);
        byte[] png = tex.EncodeToPNG();
        Assert.True(IOUtil.TryReadPngDimensions(png, out int w, out int h));
        Assert.Equal((5, 3), (w, h));
        // Bytes without the PNG signature give false.
        Assert.False(IOUtil.TryReadPngDimensions(Encoding.ASCII.GetBytes("not a png at all, really"), out _, out _));
        // A name made only of spaces and dots reduces to empty.
        Assert.Equal("", IOUtil.SafeFolderName(" ... "));
    }

    [Fact]
    public void FileCacheServesCachedBytesUntilTheFileChanges()
    {
        string path = Path.Combine(_fx.GameRoot, "cache.txt");
        File.WriteAllText(path, "one");
        // Pins the write time so the next write can be made to look unchanged.
        File.SetLastWriteTimeUtc(path, new DateTime(2020, 1, 1));
        Assert.Equal("one", Encoding.ASCII.GetString(FileCache.ReadBytes(path)));

        // Same write time: the cached bytes are served.
        File.WriteAllText(path, "two");
        File.SetLastWriteTimeUtc(path, new DateTime(2020, 1, 1));
        Assert.Equal("one", Encoding.ASCII.GetString(FileCache.ReadBytes(path)));

        // A new write time: read again. Inside a cycle, a path already read is not checked again.
        File.SetLastWriteTimeUtc(path, new DateTime(2021, 1, 1));
        FileCache.BeginCycle();
        Assert.Equal("two", Encoding.ASCII.GetString(FileCache.ReadBytes(path)));
        File.WriteAllText(path, "three");
        Assert.Equal("two", Encoding.ASCII.GetString(FileCache.ReadBytes(path)));
        // Evicting under the game root drops this one cached path, so the next read sees "three"
        // even inside the cycle.
        Assert.Equal(1, FileCache.EvictUnderRoots(new[] { _fx.GameRoot }));
        Assert.Equal("three", Encoding.ASCII.GetString(FileCache.ReadBytes(path)));
        // After the cycle ends, reads check write times again.
        FileCache.EndCycle();

        // A missing file reads as null rather than throwing.
        Assert.Null(FileCache.ReadBytes(Path.Combine(_fx.GameRoot, "missing.txt")));
    }

    [Fact]
    public void GameKeysNameTheGameActionsAKeyAlreadyTriggers()
    {
        var handler = new GameObject("InputHandler").AddComponent<InputHandler>();
        var a = handler.inputActions;
        // Z is bound to both Jump and Attack, so Describe names both.
        a.Jump.AddDefaultBinding(InControl.Key.Z);
        a.Attack.AddDefaultBinding(InControl.Key.Z);
        a.Dash.AddDefaultBinding(InControl.Mouse.RightButton);
        a.Left.AddDefaultBinding(InControl.Key.A);
        a.Left.AddDefaultBinding(InControl.Key.LeftArrow);
        a.Left.AddDefaultBinding(InControl.Key.Shift, InControl.Key.A);   // a combination is not a movement key
        // The expected names are the MainMenu button strings seeded here.
        TeamCherry.Localization.Language.Set("MainMenu", "BUTTON_JUMP", "Jump");
        TeamCherry.Localization.Language.Set("MainMenu", "BUTTON_ATTACK", "Attack");
        TeamCherry.Localization.Language.Set("MainMenu", "BUTTON_DASH", "Dash");
        try
        {
            Assert.Equal("Jump, Attack", GameKeys.Describe(KeyCode.Z));
            Assert.Equal("Dash", GameKeys.Describe(KeyCode.Mouse1));
            // A key nothing uses, and KeyCode.None, both give null.
            Assert.Null(GameKeys.Describe(KeyCode.Q));
            Assert.Null(GameKeys.Describe(KeyCode.None));
            var moves = GameKeys.SilksongMovement();
            // Left lists only its single-key bindings; the Shift+A combination is left out.
            Assert.Equal(new[] { KeyCode.A, KeyCode.LeftArrow }, moves.Left);
        }
        finally { UnityEngine.Object.DestroyImmediate(handler.gameObject); InputHandler.UnsafeInstance = null; }
        Assert.Null(GameKeys.Describe(KeyCode.Z));
    }

    [Fact]
    public void PngStashHoldsAWrittenPngUnderTheCapAndTexUtilReadsTheSamePixels()
    {
        // A fresh temp folder named with a GUID keeps this test's files apart.
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "stash-" + System.Guid.NewGuid().ToString("N"))).FullName;
        var tex = new Texture2D(3, 2);
        var px = new Color32[6];
        // Red steps through 0, 40, ..., 200 so that every pixel differs and the read-back
        // comparison catches any reordering.
        for (int i = 0; i < 6; i++) px[i] = new Color32((byte)(40 * i), 7, 9, 255);
        tex.SetPixels32(px);
        string a = Path.Combine(dir, "a.png"), b = Path.Combine(dir, "b.png");
        File.WriteAllBytes(a, tex.EncodeToPNG());
        File.WriteAllBytes(b, tex.EncodeToPNG());

        var stash = new PngStash();
        // 24 is 3x2 pixels at 4 bytes each; the first request decodes, and the same path again is
        // already held.
        Assert.Equal(PngStash.Ask.Decoded, stash.Request(a, 24));
        Assert.Equal(PngStash.Ask.Held, stash.Request(a, 24));
        Assert.Equal(24, stash.Bytes);
        Assert.Equal(PngStash.Ask.Full, stash.Request(b, 24));       // a second file passes the cap
        // The size of b is still known, although the stash did not hold it.
        Assert.True(stash.TryGetSize(b, out int w, out int h));
        Assert.Equal((3, 2), (w, h));
        // TexUtil returns the written pixels in the same order.
        Assert.Equal(px, TexUtil.LoadFromPNG(a, false).GetPixels32());
        // A missing file is Bad even with a request well under the cap.
        Assert.Equal(PngStash.Ask.Bad, stash.Request(Path.Combine(dir, "missing.png"), 1 << 20));
        stash.Clear();
        Assert.Equal(0, stash.Bytes);
        Directory.Delete(dir, true);
    }
}
