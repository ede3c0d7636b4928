/*
 * Builds the Graphics preview and library panels, giving each panel one column per mode, and
 * switches between those columns to match GraphicsPillar.Mode (0 Animation, 1 T2D Textures, 2 T2D
 * Log, 3 Colors). Two drivers attached to the panels call ShowMode on every visible frame. They
 * then refresh on a quarter-second tick of unscaled time. ShowMode caches the mode it last applied
 * in _shownMode, and both Build methods reset that cache so the next frame reapplies every toggle.
 * LibraryReadout turns the animation batch's progress into a status line.
 */
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Pillars;

internal static class GraphicsPanels
{
    private static KitSegmented _modes;
    private static KitPanel _library, _preview;
    private static GameObject _pvAnim, _pvT2D, _pvScene, _lbAnim, _lbT2D, _lbLog, _lbColors;
    public static readonly Vector2 PreviewSize = new(360f, 890f);
    public static readonly Vector2 LibrarySize = new(440f, 880f);
    internal const float PictureH = 284f;
    /// <summary>
    /// A value of -1 means no mode has been applied, so the next ShowMode call cannot take the
    /// early return.
    /// </summary>
    private static int _shownMode = -1;

    /// <summary>
    /// Both T2D Textures and T2D Log use the single T2D preview column.
    /// </summary>
    private static bool T2DMode => GraphicsPillar.Mode is 1 or 2;

    internal static bool T2DShown =>
        _library != null && _library.gameObject.activeInHierarchy && T2DMode;

    public static void BuildPreview(KitPanel panel)
    {
        _preview = panel;
        var c = Column(panel.Content);
        _pvAnim = Mode(c, "Animation");
        AnimationController.BuildPreview(_pvAnim.transform);
        _pvT2D = Mode(c, "T2D");
        T2DTextureController.BuildPreview(_pvT2D.transform);
        _pvScene = Mode(c, "Scene");
        GraphicsPillar.BuildScenePanel(_pvScene.transform);
        _shownMode = -1;
        panel.gameObject.AddComponent<GraphicsPreviewDriver>();
    }

    public static void BuildLibrary(KitPanel panel)
    {
        _library = panel;
        var c = Column(panel.Content);
        DevHub.PanelHelp(panel, c, 1);

        // A button's index is the mode number; clicks go to SetMode, and ShowMode pushes outside
        // changes back into the buttons.
        _modes = KitSegmented.Create(c, [
            Loc.T("Animation"), Loc.T("T2D Textures"), Loc.T("T2D Log"), Loc.T("Colors")],
            GraphicsPillar.Mode, GraphicsPillar.SetMode);

        _lbAnim = Mode(c, "Animation");
        AnimationController.BuildLibrary(_lbAnim.transform);
        _lbT2D = Mode(c, "T2DTextures");
        T2DTextureController.BuildLibrary(_lbT2D.transform);
        _lbLog = Mode(c, "T2DLog");
        T2DLogPanel.Build(_lbLog.transform);
        _lbColors = Mode(c, "Colors");
        GraphicsPillar.BuildColors(_lbColors.transform);
        _shownMode = -1;
        panel.gameObject.AddComponent<GraphicsLibraryDriver>();
    }

    private static GameObject Mode(Transform col, string name)
    {
        var go = FabricUI.CreateColumn(col, name);
        FabricUI.AddLayout(go, flexibleWidth: 1f);
        return go;
    }

    internal static void ShowMode()
    {
        int mode = GraphicsPillar.Mode;
        // Only a mode change made elsewhere needs syncing back to the buttons.
        if (_modes != null && _modes.Selected != mode) _modes.Select(mode);
        // All the toggling and refreshing below runs only on the frame the mode actually changes.
        if (mode == _shownMode) return;
        _shownMode = mode;
        bool anim = mode == 0, colors = mode == 3;
        // Either panel may be built without the other, and each Build sets all of its columns
        // together, so checking one field covers its siblings.
        if (_pvAnim != null)
        {
            _pvAnim.SetActive(anim);
            _pvT2D.SetActive(T2DMode);
            _pvScene.SetActive(colors);
        }
        if (_lbAnim != null) { _lbAnim.SetActive(anim); _lbT2D.SetActive(mode == 1); _lbLog.SetActive(mode == 2); _lbColors.SetActive(colors); }
        if (_preview != null) _preview.SetTitle(colors ? Loc.T("Scene") : Loc.T("Preview"));
        if (anim)
        {
            AnimationController.SyncBackdrop();
            AnimationController.RefreshLibrary();
        }
        else if (T2DMode)
        {
            T2DTextureController.SyncBackdrop();
            T2DTextureController.RefreshLibrary();
            T2DTextureController.RefreshPreview();
        }
        // Mode 2 has already gone through the T2D branch above; the log panel gets an extra
        // refresh here.
        if (mode == 2) T2DLogPanel.Refresh();
        if (colors)
        {
            GraphicsPillar.RefreshColors();
            GraphicsPillar.RefreshScenePanel();
        }
        else GraphicsPillar.ClearOutlines();
    }

    internal static void RefreshLibrary()
    {
        switch (GraphicsPillar.Mode)
        {
            case 0: AnimationController.RefreshLibrary(); break;
            case 1: T2DTextureController.RefreshLibrary(); break;
            case 2: T2DLogPanel.Refresh(); break;
            case 3: GraphicsPillar.RefreshColors(); break;
        }
    }

    /// <summary>
    /// The animation preview refreshes every frame, while T2D (modes 1 and 2) and the scene panel
    /// refresh only on slow ticks.
    /// </summary>
    internal static void RefreshPreview(bool slowTick)
    {
        if (GraphicsPillar.Mode == 0) AnimationController.RefreshPreview();
        else if (slowTick && T2DMode) T2DTextureController.RefreshPreview();
        else if (slowTick && GraphicsPillar.Mode == 3) GraphicsPillar.RefreshScenePanel();
    }

    private static bool _wasRunning;
    private static string _ended;

    /// <summary>
    /// When a batch stops running while the library is rolled, _ended latches "done" or
    /// "cancelled". For example, running true then false with Cancelled false shows "done" until
    /// the library is no longer rolled.
    /// </summary>
    internal static (string text, KitPanel.Tone tone) LibraryReadout()
    {
        bool running = AnimCanvasBatch.IsRunning;
        if (_wasRunning && !running && _library != null && _library.Rolled)
            _ended = AnimCanvasBatch.Cancelled ? "cancelled" : "done";
        _wasRunning = running;
        if (_library == null || !_library.Rolled) _ended = null;

        if (running)
            return (string.Format(AnimCanvasBatch.Mode == AnimCanvasBatch.BatchMode.Extract ? Loc.T("extract {0}/{1}") : Loc.T("compile {0}/{1}"), AnimCanvasBatch.Processed, AnimCanvasBatch.Total),
                KitPanel.Tone.Muted);
        if (_ended == "done") return (Loc.T("done"), KitPanel.Tone.Ok);
        return _ended == "cancelled" ? (Loc.T("cancelled"), KitPanel.Tone.Muted) : ("", KitPanel.Tone.Muted);
    }

    private static Transform Column(RectTransform content)
    {
        var layout = content.gameObject.AddComponent<KitColumnLayout>();
        layout.spacing = FabricUI.S(12f);
        layout.childControlWidth = layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        return content;
    }
}

// Does nothing while the panel's content is hidden.
internal sealed class GraphicsPreviewDriver : KitPanelDriver
{
    /// <summary>
    /// Holds the unscaled time of the next slow tick; zeroing it on enable makes the first visible
    /// frame a slow one.
    /// </summary>
    private float _next;
    private void OnEnable() => _next = 0f;

    private void Update()
    {
        if (ContentHidden) return;
        long hook = FrameSections.Stamp();

        GraphicsPanels.ShowMode();
        // Unscaled time keeps the 0.25 s tick going even while the game's time scale is 0.
        bool slow = Time.unscaledTime >= _next;
        if (slow) _next = Time.unscaledTime + 0.25f;
        GraphicsPanels.RefreshPreview(slow);

        FrameSections.AddOutside(0, hook);
    }
}

internal sealed class GraphicsLibraryDriver : KitPanelDriver
{
    private float _next;
    private void OnEnable() => _next = 0f;

    private void Update()
    {
        if (ContentHidden) return;
        long hook = FrameSections.Stamp();

        GraphicsPanels.ShowMode();
        if (GraphicsPillar.Mode == 3) GraphicsPillar.PumpPreviews();
        // The returned stamp becomes the new start, so section 2 below measures only the library
        // refresh.
        hook = FrameSections.AddOutside(1, hook);

        // Library refreshes are limited to four per second; on other frames section 2 is not
        // recorded.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 0.25f;
        GraphicsPanels.RefreshLibrary();
        FrameSections.AddOutside(2, hook);
    }
}
