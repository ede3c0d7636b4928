/*
 * Builds and drives the two Graphics windows. Each window holds one child column per mode, and
 * those columns are turned on and off to match GraphicsPillar.Mode. BuildPreview and BuildLibrary
 * fill the panels and attach driver components. Every frame, each driver calls ShowMode, which
 * switches only when the mode differs from the last one shown, and then refreshes its own panel,
 * with the slower parts on a quarter-second timer. All state is static, so one pair of windows is
 * tracked, and either window can exist without the other.
 */
using HarmonyLib;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Pillars
{
    // The Graphics pillar's two windows: Preview (the animation and T2D previews, and the scene panel
    // in the Colors mode) and Library (each mode's lists). GraphicsPillar.Mode picks which part of
    // each is shown.
    internal static class GraphicsPanels
    {
        public static readonly Vector2 PreviewSize = new Vector2(360f, 890f);
        public static readonly Vector2 LibrarySize = new Vector2(440f, 880f);
        // Height of the preview picture.
        internal const float PictureH = 284f;

        private static KitSegmented _modes;
        private static KitPanel _library;
        private static KitPanel _preview;
        /// <summary>
        /// Preview parts are animation, T2D (shared by both T2D modes) and scene; the library has
        /// one part per mode.
        /// </summary>
        private static GameObject _pvAnim, _pvT2D, _pvScene, _lbAnim, _lbT2D, _lbLog, _lbColors;
        private static string _ended;            // the last finished batch, for LibraryReadout
        /// <summary>
        /// Whether the animation batch was running at the previous LibraryReadout call, used to
        /// catch the moment it stops.
        /// </summary>
        private static bool _wasRunning;

        private static bool T2DMode => GraphicsPillar.Mode == GraphicsPillar.TabT2D
            || GraphicsPillar.Mode == GraphicsPillar.TabT2DLog;

        // Whether the library window is up in a T2D mode.
        internal static bool T2DShown => _library != null && _library.gameObject.activeInHierarchy && T2DMode;

        public static void BuildPreview(KitPanel panel)
        {
            _preview = panel;
            Transform col = Column(panel.Content);
            _pvAnim = Mode(col, "Animation");
            AnimationController.BuildPreview(_pvAnim.transform);
            _pvT2D = Mode(col, "T2D");
            T2DTextureController.BuildPreview(_pvT2D.transform);
            _pvScene = Mode(col, "Scene");
            GraphicsPillar.BuildScenePanel(_pvScene.transform);
            _shownMode = -1;                        // force refresh on first frame
            panel.gameObject.AddComponent<GraphicsPreviewDriver>();
        }

        public static void BuildLibrary(KitPanel panel)
        {
            _library = panel;
            Transform col = Column(panel.Content);
            DevHub.PanelHelp(panel, col, 1);
            // The buttons start on the current mode. Picking one only calls SetMode, and ShowMode
            // then follows the change.
            _modes = KitSegmented.Create(col,
                new[] { Loc.T("Animation"), Loc.T("T2D Textures"), Loc.T("T2D Log"), Loc.T("Colors") }, GraphicsPillar.Mode,
                i => GraphicsPillar.SetMode(i), false);
            _lbAnim = Mode(col, "Animation");
            AnimationController.BuildLibrary(_lbAnim.transform);
            _lbT2D = Mode(col, "T2DTextures");
            T2DTextureController.BuildLibrary(_lbT2D.transform);
            _lbLog = Mode(col, "T2DLog");
            T2DLogPanel.Build(_lbLog.transform);
            _lbColors = Mode(col, "Colors");
            GraphicsPillar.BuildColors(_lbColors.transform);
            // Reset here as well, so building the second window also gets its parts switched in.
            _shownMode = -1;
            panel.gameObject.AddComponent<GraphicsLibraryDriver>();
        }

        // A mode's column, flexible in the panel.
        private static GameObject Mode(Transform col, string name)
        {
            GameObject m = FabricUI.CreateColumn(col, name, 12);
            FabricUI.AddLayout(m, -1f, -1f, -1f, -1f, -1f, 1f, false);
            return m;
        }

        private static int _shownMode = -1;

        // Keeps the mode buttons in step; the parts are switched only when the mode changes.
        internal static void ShowMode()
        {
            int mode = GraphicsPillar.Mode;
            // Checked on every call, before the early return, so the buttons follow a mode set
            // from anywhere.
            if (_modes != null && _modes.Selected != mode)
            {
                _modes.Select(mode);
            }
            // Both drivers call this each frame. Whichever runs first does the switch, and the
            // other returns here.
            if (mode == _shownMode)
            {
                return;
            }
            _shownMode = mode;
            bool anim = mode == GraphicsPillar.TabAnimation, scene = mode == GraphicsPillar.TabMaterials;
            // The three preview parts are built together, so one null check covers them; the same
            // holds for the four library parts.
            if (_pvAnim != null)
            {
                _pvAnim.SetActive(anim);
                // The T2D preview serves both T2D modes, while the library splits them into
                // textures and log.
                _pvT2D.SetActive(T2DMode);
                _pvScene.SetActive(scene);
            }
            if (_lbAnim != null)
            {
                _lbAnim.SetActive(anim);
                _lbT2D.SetActive(mode == GraphicsPillar.TabT2D);
                _lbLog.SetActive(mode == GraphicsPillar.TabT2DLog);
                _lbColors.SetActive(scene);
            }
            if (_preview != null)
            {
                _preview.SetTitle(scene ? Loc.T("Scene") : Loc.T("Preview"));
            }
            // Only the newly shown mode's content is refreshed. T2D Log gets both the T2D refresh
            // and its own log refresh.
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
            if (mode == GraphicsPillar.TabT2DLog)
            {
                T2DLogPanel.Refresh();
            }
            if (scene)
            {
                GraphicsPillar.RefreshColors();
                GraphicsPillar.RefreshScenePanel();
            }
            else
            {
                // Every switch to a mode other than Colors clears the outlines.
                GraphicsPillar.ClearOutlines();
            }
        }

        internal static void RefreshLibrary()
        {
            // A mode outside the four refreshes nothing.
            switch (GraphicsPillar.Mode)
            {
                case GraphicsPillar.TabAnimation: AnimationController.RefreshLibrary(); break;
                case GraphicsPillar.TabT2D: T2DTextureController.RefreshLibrary(); break;
                case GraphicsPillar.TabT2DLog: T2DLogPanel.Refresh(); break;
                case GraphicsPillar.TabMaterials: GraphicsPillar.RefreshColors(); break;
            }
        }

        internal static void RefreshPreview(bool slowTick)
        {
            // The animation preview refreshes on every call; T2D and scene refresh only on the
            // slow tick.
            if (GraphicsPillar.Mode == GraphicsPillar.TabAnimation)
            {
                AnimationController.RefreshPreview();
            }
            else if (slowTick && T2DMode)
            {
                T2DTextureController.RefreshPreview();
            }
            else if (slowTick && GraphicsPillar.Mode == GraphicsPillar.TabMaterials)
            {
                GraphicsPillar.RefreshScenePanel();
            }
        }

        // The library's readout: the animation batch's progress while one runs, then how the last
        // one ended.
        internal static (string text, KitPanel.Tone tone) LibraryReadout()
        {
            bool running = AnimCanvasBatch.IsRunning;
            // The batch has just stopped. Its outcome is kept only if the library is Rolled at
            // that moment.
            if (_wasRunning && !running && _library != null && _library.Rolled)
            {
                _ended = AnimCanvasBatch.Cancelled ? "cancelled" : "done";
            }
            _wasRunning = running;
            // Whenever the library is missing or not Rolled, the kept outcome is dropped, so it
            // stays shown only while Rolled holds.
            if (_library == null || !_library.Rolled)
            {
                _ended = null;
            }
            if (running)
            {
                // While running, an extract batch with 3 of 10 done reads "extract 3/10".
                return (string.Format((AnimCanvasBatch.Mode == AnimCanvasBatch.BatchMode.Extract ? Loc.T("extract {0}/{1}") : Loc.T("compile {0}/{1}")),
                    AnimCanvasBatch.Processed, AnimCanvasBatch.Total), KitPanel.Tone.Muted);
            }
            if (_ended == "done")
            {
                return (Loc.T("done"), KitPanel.Tone.Ok);
            }
            // With no run and no kept outcome, the readout is empty.
            return _ended == "cancelled" ? (Loc.T("cancelled"), KitPanel.Tone.Muted) : ("", KitPanel.Tone.Muted);
        }

        private static Transform Column(RectTransform content)
        {
            // Adds the layout to the content itself and returns that same transform.
            KitColumnLayout col = content.gameObject.AddComponent<KitColumnLayout>();
            col.spacing = FabricUI.S(12f);
            // The layout sizes the children and stretches them to full width, but they keep their
            // preferred heights.
            col.childControlWidth = col.childControlHeight = true;
            col.childForceExpandWidth = true;
            col.childForceExpandHeight = false;
            return content;
        }
    }

    // The preview panel's driver: keeps the shown mode in step and refreshes the previews, the
    // slower ones four times a second.
    internal sealed class GraphicsPreviewDriver : KitPanelDriver
    {
        private float _next;

        private void OnEnable()
        {
            // Zero makes the first Update after enabling do a slow refresh.
            _next = 0f;
        }

        private void Update()
        {
            if (ContentHidden)
            {
                return;
            }
            // The timing mark spans ShowMode and the refresh, and is charged to the preview
            // section.
            long mark = FrameSections.Stamp();
            GraphicsPanels.ShowMode();
            // Four times a second for the slower previews.
            bool slow = Time.unscaledTime >= _next;
            if (slow)
            {
                // The timer uses unscaled time, so a paused or slowed game keeps the rate.
                _next = Time.unscaledTime + 0.25f;
            }
            GraphicsPanels.RefreshPreview(slow);
            FrameSections.AddOutside(FrameSections.OutGraphicsPreview, mark);
        }
    }

    // The library panel's driver: the colour previews pumped in the Colors mode, the library
    // refreshed four times a second.
    internal sealed class GraphicsLibraryDriver : KitPanelDriver
    {
        private float _next;

        private void OnEnable()
        {
            _next = 0f;
        }

        private void Update()
        {
            if (ContentHidden)
            {
                return;
            }
            long mark = FrameSections.Stamp();
            GraphicsPanels.ShowMode();
            // In the Colors mode the colour previews are fed every frame.
            if (GraphicsPillar.Mode == GraphicsPillar.TabMaterials)
            {
                GraphicsPillar.PumpPreviews();
            }
            // AddOutside returns a new mark, so the library section below is timed from here,
            // apart from the pumps.
            mark = FrameSections.AddOutside(FrameSections.OutGraphicsPump, mark);
            if (Time.unscaledTime < _next)
            {
                // Between ticks the frame ends here and adds nothing to the library section.
                return;
            }
            _next = Time.unscaledTime + 0.25f;      // four times a second
            GraphicsPanels.RefreshLibrary();
            FrameSections.AddOutside(FrameSections.OutGraphicsLibrary, mark);
        }
    }
}
