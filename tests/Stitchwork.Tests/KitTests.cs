/*
 * Drives the kit's widgets with simulated clicks and key presses, then checks the value each
 * widget ends up with and what it reported. Each test builds its widgets under an object parented
 * to FabricUI.RootCanvas. Input goes through StandInEngine.Press, Release and Tick and through
 * Pointer.Click. Key captures, dialogs, lists and tooltips act only on a tick, so the tests tick
 * between giving input and asserting. Most tests destroy their host at the end so the next test
 * finds none of these widgets on the canvas.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Stitchwork.GUI;
using Stitchwork.GUI.Kit;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Stitchwork.Tests.Pointer;

namespace Stitchwork.Tests;

/// <summary>
/// Tests in the same xUnit collection share the PluginFixture and never run in parallel with one
/// another.
/// </summary>
[Collection("Plugin")]
public class KitTests
{
    private readonly PluginFixture _fx;
    public KitTests(PluginFixture fx) { _fx = fx; }

    /// <summary>Ticks the key captures each frame, as the settings window does.</summary>
    private sealed class CaptureDriver : MonoBehaviour { private void Update() => KitKeyCapture.Tick(); }

    /// <summary>
    /// One whole tap: the press is seen on one tick and the release on the next, so the key is up
    /// again before the next input.
    /// </summary>
    private static void Frame(KeyCode key)
    {
        StandInEngine.Press(key);
        StandInEngine.Tick();
        StandInEngine.Release(key);
        StandInEngine.Tick();
    }

    [Fact]
    public void AKeyCaptureBindsThePressedKeyAndRefusesWhatItMust()
    {
        // The second argument makes BepInEx save the file as soon as it is created.
        var file = new ConfigFile(Path.Combine(_fx.GameRoot, "kit.cfg"), true);
        var plain = file.Bind("Keys", "Plain", KeyCode.F1, "");
        var chord = file.Bind("Keys", "Chord", KeyChord.Parse("F2"), "");
        var window = new GameObject("Window", typeof(RectTransform));
        window.transform.SetParent(FabricUI.RootCanvas.transform, false);
        window.AddComponent<CaptureDriver>();
        // Both captures take the window for all three transforms and a callback that returns null.
        // They differ only in their entry: a binds a plain KeyCode and b binds a KeyChord.
        var a = KitKeyCapture.Create(window.transform, window.transform, window.transform, plain, "Open", _ => null);
        var b = KitKeyCapture.Create(window.transform, window.transform, window.transform, chord, "Pick", _ => null);

        // Listening starts with the click. The Escape tap leaves it listening with the entry
        // unchanged, and the F5 tap is stored and ends the listening.
        Click(a.gameObject);
        Assert.True(KitKeyCapture.Listening);
        Frame(KeyCode.Escape);                     // Escape is never taken
        Assert.True(KitKeyCapture.Listening);
        Frame(KeyCode.F5);
        Assert.False(KitKeyCapture.Listening);
        Assert.Equal(KeyCode.F5, plain.Value);

        // A chorded entry waits past a bare modifier for the key held with it.
        Click(b.gameObject);
        // Ctrl is held on its own for a tick while the capture still listens. G is then tapped
        // while Ctrl stays down, which gives the stored chord "Ctrl+G".
        StandInEngine.Press(KeyCode.LeftControl);
        StandInEngine.Tick();
        Assert.True(KitKeyCapture.Listening);
        Frame(KeyCode.G);
        StandInEngine.Release(KeyCode.LeftControl);
        Assert.Equal("Ctrl+G", chord.Value.ToString());

        // A right click puts the default back; while listening it only cancels.
        Click(a.gameObject, PointerEventData.InputButton.Right);
        // The capture was idle, so the right click put back F1, the entry's default, in place of
        // F5.
        Assert.Equal(KeyCode.F1, plain.Value);
        Click(a.gameObject);
        // Listening is one static flag, so a right click on b also ends the capture that a
        // started, and b's chord is left as it was.
        Click(b.gameObject, PointerEventData.InputButton.Right);
        Assert.False(KitKeyCapture.Listening);
        Assert.Equal("Ctrl+G", chord.Value.ToString());
        // DestroyImmediate removes the CaptureDriver at once, so no later tick drives these
        // captures.
        Object.DestroyImmediate(window);
    }

    [Fact]
    public void SwitchesSlidersAndSegmentsChangeTheirValueAndCallBack()
    {
        var host = new GameObject("Host", typeof(RectTransform));
        host.transform.SetParent(FabricUI.RootCanvas.transform, false);
        // Every callback from every widget lands here in order, so seen[^1] is always the latest
        // report.
        var seen = new List<object>();

        // The switch starts off and a click turns it on and reports true. Set(false) then changes
        // the state without a callback, so seen holds only that true.
        var sw = KitSwitch.Create(host.transform, false, on => seen.Add(on));
        Click(sw.Root);
        Assert.True(sw.On);
        sw.Set(false);                              // Set does not report
        Assert.Equal(new object[] { true }, seen);

        var slider = KitSlider.Create(host.transform, 0f, 10f, 2f, v => seen.Add(v));
        Assert.Equal(2f, slider.value);
        slider.value = 25f;                          // kept within its range
        // The value set was 25 and the range is 0 to 10, so the callback got the clamped 10.
        Assert.Equal(10f, seen[^1]);

        var seg = KitSegmented.Create(host.transform, new[] { "A", "B", "C" }, 0, i => seen.Add(i));
        // The segments are the root's children in order, so child 2 is "C". Clicking it selects
        // index 2 and reports 2.
        Click(seg.Root.transform.GetChild(2).gameObject);
        Assert.Equal(2, seg.Selected);
        Assert.Equal(2, seen[^1]);
        seg.Interactable = false;
        // With Interactable off, a click on segment 1 changes nothing.
        Click(seg.Root.transform.GetChild(1).gameObject);
        Assert.Equal(2, seg.Selected);

        // A drop list picks a row, closes, and a second press on its anchor only closes.
        var anchor = (RectTransform)new GameObject("Anchor", typeof(RectTransform)).transform;
        anchor.SetParent(host.transform, false);
        // Fill is handed to Toggle to add the two rows. The second row, "Large", has the detail
        // "2x" and false as its flag.
        void Fill() { KitDropList.Item("Small", null, true, () => seen.Add("small")); KitDropList.Item("Large", "2x", false, () => seen.Add("large")); }
        KitDropList.Toggle("size", anchor, host.transform, Fill);
        Assert.True(KitDropList.IsOpen("size"));
        // Of the clickables named "Item", the one at index 1 is expected to be the "Large" row;
        // clicking it runs the row's action and closes the list.
        Click(Object.FindObjectsOfType<KitClickable>().Where(c => c.gameObject.name == "Item").ElementAt(1).gameObject);
        Assert.Equal("large", seen[^1]);
        Assert.False(KitDropList.IsOpen("size"));
        KitDropList.Toggle("size", anchor, host.transform, Fill);
        // The first Toggle opens the "size" list again and the second, with the same key, closes
        // it.
        KitDropList.Toggle("size", anchor, host.transform, Fill);
        Assert.False(KitDropList.IsOpen("size"));
        Object.DestroyImmediate(host);
    }

    [Fact]
    public void ADialogPicksByItsNumberKeyAndARightClickCancelsIt()
    {
        string ran = null;
        bool cancelled = false;
        // Each call builds new options, and every Run lambda writes the same local ran.
        KitDialog.Option[] Options() => new[]
        {
            new KitDialog.Option { Title = "Keep", Detail = "Opens it.", Run = () => ran = "keep" },
            new KitDialog.Option { Title = "Start over", Detail = "Extracts again.", Run = () => ran = "over" },
        };
        // The last argument is the cancel callback.
        KitDialog.Show("Workspace", "It has one already.", Options(), "Keep", () => cancelled = true);
        Assert.True(KitDialog.Open);
        // Alpha1 is released after a single tick, which is too short a hold, so the first option
        // does not run.
        Frame(KeyCode.Alpha1);                               // let go before the hold fills: nothing
        Assert.Null(ran);
        StandInEngine.Press(KeyCode.Alpha2);                 // an answer is held, not tapped
        // Alpha2 stays held for up to 200 ticks until an option runs; number key 2 picks the
        // second option, "over".
        for (int i = 0; i < 200 && ran == null; i++) StandInEngine.Tick();
        StandInEngine.Release(KeyCode.Alpha2);
        StandInEngine.Tick();
        Assert.Equal("over", ran);
        Assert.False(KitDialog.Open);
        Assert.False(cancelled);

        KitDialog.Show("Workspace", "It has one already.", Options(), "Keep", () => cancelled = true);
        // Mouse1 is the right mouse button. It runs the cancel callback and no option, so ran
        // keeps "over" from before.
        Frame(KeyCode.Mouse1);
        Assert.True(cancelled);
        Assert.False(KitDialog.Open);
        Assert.Equal("over", ran);
    }

    [Fact]
    public void AListBindsOnlyTheRowsInViewAndScrollsToARow()
    {
        var host = new GameObject("ListHost", typeof(RectTransform));
        host.transform.SetParent(FabricUI.RootCanvas.transform, false);
        var bound = new HashSet<int>();
        // The first delegate makes a row for a kind under the given parent. The second binds a row
        // to an index, and bound records every index it was called with.
        var list = KitList.Create(host.transform, "Rows",
            (kind, parent) => { var row = new GameObject("Row", typeof(RectTransform)); row.transform.SetParent(parent, false); return (RectTransform)row.transform; },
            (row, i) => bound.Add(i));
        var rt = (RectTransform)list.transform;
        // Centred anchors make sizeDelta the real size, so the view is 200 by 100.
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(200f, 100f);
        // 40 rows of kind 0, each 25 high, make 1000 units of content. The 100-unit view shows
        // about rows 0 to 3, so row 30 is far out of view.
        list.SetItems(Enumerable.Repeat(0, 40).ToList(), Enumerable.Repeat(25f, 40).ToList());
        StandInEngine.Tick();
        Assert.Contains(0, bound);
        Assert.DoesNotContain(30, bound);
        bound.Clear();
        // After scrolling to row 30 and one tick, row 30 is bound and row 0, now out of view, is
        // not.
        list.ScrollTo(30);
        StandInEngine.Tick();
        Assert.Contains(30, bound);
        Assert.DoesNotContain(0, bound);
        Object.DestroyImmediate(host);
    }

    [Fact]
    public void ATooltipShowsItsTextAfterTheHoverDelayAndHidesOnExit()
    {
        var host = new GameObject("TipHost", typeof(RectTransform));
        host.transform.SetParent(FabricUI.RootCanvas.transform, false);
        var tip = KitTip.Set(host, "Opens the folder");
        // Finds any active Text with the tip's text anywhere in the scene.
        bool Shown() => Object.FindObjectsOfType<Text>().Any(t => t.text == "Opens the folder" && t.gameObject.activeInHierarchy);
        // The pointer enter is sent straight to the host through ExecuteEvents, and the tip is not
        // shown at once.
        ExecuteEvents.Execute(host, new PointerEventData(EventSystem.current), ExecuteEvents.pointerEnterHandler);
        Assert.False(Shown());
        // Up to 120 ticks are allowed for the hover delay to pass.
        for (int i = 0; i < 120 && !Shown(); i++) StandInEngine.Tick();
        Assert.True(Shown());
        ExecuteEvents.Execute(host, new PointerEventData(EventSystem.current), ExecuteEvents.pointerExitHandler);
        // After the pointer exit, a single tick is enough for the tip to hide.
        StandInEngine.Tick();
        Assert.False(Shown());
        Object.DestroyImmediate(host);
    }
}
