using System.Collections.Generic;
using Stitchwork.GUI.Kit;
using UnityEngine;

namespace Stitchwork.GUI;

// Watches the native window's size. Once a size has held still, it is checked against the floors below,
// and each unusual size is logged and shown to the player once.
internal static class ScreenSizeWatch
{
    // The lowest screen height treated as usual.
    public const int MinScreenH = 720;
    // Below this frame width, the labelled tabs no longer fit.
    public const float LabelledTabsMinFrameW = 1172f;

    // A change is not a settled size while the window is still being dragged; say it once per size,
    // after the size has stopped moving.
    private const float HoldSeconds = 2f;

    /// <summary>
    /// These start at 0, so the first Tick only records the size and starts the wait.
    /// </summary>
    private static int _w;
    private static int _h;
    private static float _since;
    private static bool _checked;
    private static readonly HashSet<(int, int)> _shown = new();

    internal static void Tick()
    {
        var w = Screen.width;
        var h = Screen.height;
        var now = Time.unscaledTime;
        // Any change, even back to an earlier size, restarts the wait.
        if (w != _w || h != _h)
        {
            _w = w;
            _h = h;
            _since = now;
            _checked = false;
            return;
        }
        // Each settled size is checked once.
        if (_checked || now - _since < HoldSeconds)
        {
            return;
        }
        _checked = true;

        // Panel places are refreshed first, so the frame measured below belongs to the new size.
        DevHub.CheckPanelPlaces();
        var stageW = KitDock.StageW;
        var stageH = KitDock.StageH;
        var (_, frame) = KitDock.GameFrame(stageW, stageH);
        // && binds tighter than ||. A size is usual only if it is tall enough and the frame wide
        // enough. An unusual size already in _shown is skipped, and the set is never cleared, so
        // 1280 × 600 is reported once per process.
        if (h >= MinScreenH && frame.width >= LabelledTabsMinFrameW || !_shown.Add((w, h)))
        {
            return;
        }

        Plugin.Logger.LogInfo($"[ScreenSizeWatch] Unusual screen size: {w}x{h} (scale {GUIHelper.Scale:0.##}, stage {stageW:0}x{stageH:0}, UI frame {frame.width:0} wide)");
        ReloadToast.ShowScreenSize($"{w} × {h}");
    }
}
