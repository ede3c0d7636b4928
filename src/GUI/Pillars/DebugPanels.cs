using BepInEx.Configuration;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Util;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Pillars;

/// <summary>
/// The Debug pillar's two wide panels.
///
/// FRAME PROFILER shows the live frame rate, a frame-time graph (<see cref="FrameGraph"/>)
/// and the managed heap, with folds of detail below. The figures refresh four times a
/// second, the folds twice a second, and both can be left running while playing.
///
/// DEV TOOLS holds the dump and convert duties: sprites on scene load, all game text,
/// a full walk of every scene, and splitting replaced sheets into single sprites.
/// </summary>
internal static class DebugPanels
{
    public static readonly Vector2 ProbesSize = new Vector2(230, 600);
    public static readonly Vector2 DumpingSize = new Vector2(440, 880);

    // ================================================================== FRAME PROFILER

    static Text _fps, _worst, _heap;

    sealed class ProbeFold
    {
        public KitFold Fold;
        public GameObject Body;
        public KitLines Lines;
        public bool Open;
        public Action<List<(string, Color)>> Read;
        public Func<string> Count;
        public string Title;
    }

    static ProbeFold[] _folds;

    static readonly List<(string, Color)> _lines = new List<(string, Color)>();

    // uninit check: its refresh lever and the master button behind it
    static KitButton _uninitButton;
    static KitLever _uninitRefresh;
    static float _uninitShown = -1;

    // heap window capture, and the GC stall deep-trace capture
    static KitButton _heapButton, _stallButton;

    /// <summary>The profiler panel's body: every on-screen number, with views that earn their space.</summary>
    public static void BuildProbes(KitPanel panel)
    {
        Transform col = Column(panel.Content);

        Transform fpsRow = KitParts.Row(col, "Fps", 8f);
        // The default style centres its children vertically, which leaves the fps figure
        // floating between its two companion lines. They sit on the figure's baseline.
        fpsRow.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.LowerLeft;
        _fps = KitParts.Label(fpsRow, "", 16, GUIHelper.ColConfirm, false);
        _fps.fontStyle = FontStyle.Bold;
        _worst = KitParts.Label(fpsRow, "", 13, GUIHelper.ColFaint, false);
        FrameGraph.Create(col);
        _heap = KitParts.Label(col, "", 14, GUIHelper.ColMuted);

        // A short, scrolling stack under the figures. Every section inside is closed on
        // entry, so a clean session opens to a fold list and nothing else; the patcher
        // only pays for the numbers they ask for.
        FabricUI.CreateSeparator(col);
        GameObject scrollObj = FabricUI.CreateScrollView(col, "Folds");
        // No flexible height: a panel is a fixed size, so this list is capped and its tail
        // is reached by the wheel instead of growing the panel.
        FabricUI.AddLayout(scrollObj, -1, -1, -1, FabricUI.S(120), -1, 1, false);
        RectTransform folds = scrollObj.GetComponent<ScrollRect>().content;
        ((VerticalLayoutGroup)folds.GetComponent<VerticalLayoutGroup>()).spacing = FabricUI.S(6);

        // Order matters: Frame details, Spike log and Advanced are reached below and in
        // RefreshProbes as _folds[0], [1] and [5].
        _folds = new[]
        {
            Fold(folds, Loc.T("Frame details"), DevProfiler.FrameDetailLines),
            Fold(folds, Loc.T("Spike log"), DevProfiler.SpikeLines, () => DevProfiler.SpikeCount.ToString()),
            Fold(folds, Loc.T("Memory"), DevProfiler.MemoryLines),
            Fold(folds, Loc.T("Scene"), DevProfiler.SceneLines),
            Fold(folds, Loc.T("Stitchwork assets"), DevProfiler.AssetLines),
            Fold(folds, Loc.T("Advanced"), DevProfiler.AdvancedLines),
        };
        // Added to the body after the lines, so the button sits under the figures it resets.
        KitButton.Create(_folds[0].Body.transform, "Reset", Loc.T("Reset stats"),
            DevProfiler.ResetStats, KitVariant.Default, KitSize.Small);
        KitButton.Create(_folds[1].Body.transform, "Clear", Loc.T("Clear"),
            DevProfiler.ClearSpikes, KitVariant.Default, KitSize.Small);
        FabricUI.CreateSeparator(col);
        // An explicit collect, for a clean heap read after loading assets. Small: it
        // belongs below the fold list with the rest of the housekeeping.
        KitButton.Create(col, "ForceGC", Loc.T("Force GC collect"),
            DevProfiler.ForceCollectNow, KitVariant.Default, KitSize.Small);

        // Hot-reload, so a pack edit shows without reloading the game.
        // One header and a siblings row; the context is the one line they all share.
        KitParts.QuietHeader(col, Loc.T("Reload"));
        Transform reload = KitParts.Row(col, "Reload", 6f);
        Share(KitButton.Create(reload, "ReloadSprites", Loc.T("Sprites"),
            DevProfiler.ReloadAllSprites, KitVariant.Default, KitSize.Small, null,
            Loc.T("Reload all sprites")));
        Share(KitButton.Create(reload, "ReloadAudio", Loc.T("Audio"),
            DevProfiler.ReloadAudio, KitVariant.Default, KitSize.Small, null,
            Loc.T("Reload audio")));
        Share(KitButton.Create(reload, "ReloadText", Loc.T("Text"),
            DevProfiler.ReloadText, KitVariant.Default, KitSize.Small, null,
            Loc.T("Reload text")));
        KitButton.Create(col, "LogHierarchy", Loc.T("Log scene hierarchy"),
            DevProfiler.LogHierarchy, KitVariant.Quiet, KitSize.Small, null,
            Loc.T("Writes the loaded scene's object tree to the BepInEx log."));

        // Settings that live in the Advanced fold.
        Transform adv = _folds[5].Body.transform;
        // Refreshed right after the toggle, so the label and visibility flip at once instead of on
        // the next half-second tick.
        _uninitButton = KitButton.Create(adv, "Uninit", "", () => {
            DevProfiler.ToggleUninitCheck();
            RefreshProbes();
        }, KitVariant.Default, KitSize.Small);
        KitParts.Label(adv, Loc.T("Scan refresh, in seconds"), 13, GUIHelper.ColFaint, false);
        // The lever's own Slot gives the wrapping description room to sit below it; the
        // fold pads neither, so the text otherwise runs against the fold's edge.
        _uninitRefresh = KitLever.Create(adv).ResetBelow();
        _uninitRefresh.Configure(0.01f, 1f, 0.05f,
            Loc.T("Default · 0.05"),
            Loc.T("How often the T2D sweep looks for new sprites. Lower finds short effects sooner; each scan costs a few ms in a busy room."));
        // -1 lies outside the lever's 0.01 to 1 range, so the first RefreshProbes always pushes
        // the config value into the lever.
        _uninitShown = -1f;
        // While dragging, only the live value moves; the setting is written on release.
        _uninitRefresh.Changed = v => {
            DevProfiler.UninitDragValue = v;
            RefreshProbes();
        };
        _uninitRefresh.Released = () => {
            // The drag is over, so the live drag value is cleared to NaN and the saved setting
            // applies again.
            DevProfiler.UninitDragValue = float.NaN;
            // Recorded before the config is written, so the next refresh sees the new value as
            // already shown and does not rebuild the lever under the pointer.
            _uninitShown = _uninitRefresh.Value;
            DevProfiler.SetUninitRefresh(_uninitRefresh.Value);
            RefreshProbes();
        };

        _heapButton = KitButton.Create(adv, "HeapCapture", "", () => {
            DevProfiler.CaptureHeapWindow();
            RefreshProbes();
        }, KitVariant.Default, KitSize.Small);
        _stallButton = KitButton.Create(adv, "GcStall", "", () => {
            DevProfiler.ToggleGcStallCapture();
            RefreshProbes();
        }, KitVariant.Default, KitSize.Small);
        HudRedraw.Button(adv);

        // Added last, so the driver's first tick finds every control in place.
        panel.gameObject.AddComponent<ProbesDriver>();
        RefreshProbes();
    }

    /// <summary>A sibling in the reload row: tight padding and an equal share of the row's width.</summary>
    static void Share(KitButton b)
    {
        // The padding is set before the variant is re-applied.
        b.FixedPad = 4f;
        b.SetVariant(b.Variant, true);
        FabricUI.AddLayout(b.gameObject, 0, -1, -1, -1, 1, -1, false);
    }

    static ProbeFold Fold(Transform parent, string title, Action<List<(string, Color)>> read, Func<string> count = null)
    {
        var f = new ProbeFold { Read = read, Count = count, Title = title };
        GameObject box = FabricUI.CreateVerticalGroup(parent, title, 4f);
        // The lambda captures f, so each header toggles only its own fold and redraws straight
        // away.
        f.Fold = KitFold.Create(box.transform, "Fold", () => { f.Open = !f.Open; RefreshProbes(); })
            .PanelStyle();
        f.Body = FabricUI.CreateVerticalGroup(box.transform, "Body", 6f);
        f.Lines = KitLines.Create(f.Body.transform, "Lines", 13, 2f);
        // Hidden at first, matching Open being false, so a new session opens with every fold
        // closed.
        f.Body.SetActive(false);
        return f;
    }

    /// <summary>
    /// The per-frame view a patcher stares at while playing. Deliberately smaller than
    /// <see cref="RefreshProbes"/>: it is what refreshes most often, so it skips the
    /// text-allocating line builders.
    /// </summary>
    internal static void RefreshFast()
    {
        // The labels only exist once BuildProbes has run; the drivers can tick before that.
        if (_fps == null) return;
        float fps = DevProfiler.Fps;
        _fps.text = string.Format(Loc.T("{0} fps"), fps.ToString("F0"));
        // 55 and up reads as smooth, 30 to 55 as a warning, below 30 as danger.
        _fps.color = fps >= 55 ? GUIHelper.ColConfirm
            : fps >= 30 ? GUIHelper.ColWarn
            : GUIHelper.ColDangerText;
        _worst.text = string.Format(Loc.T("worst {0} ms"), DevProfiler.WorstFrameMs.ToString("F1"));
        (string heap, Color heapCol) = DevProfiler.HeapLine();
        _heap.text = heap;
        _heap.color = heapCol;
    }

    internal static void RefreshProbes()
    {
        // Checks both, because the folds and the labels are built at different points in
        // BuildProbes.
        if (_folds == null || _fps == null) return;
        RefreshFast();
        foreach (ProbeFold f in _folds)
        {
            // The title owns its line, and the count goes to the right margin.
            f.Fold.Set(f.Title,
                f.Count?.Invoke() ?? "",
                GUIHelper.ColFaint, null, f.Open);
            f.Body.SetActive(f.Open);
            if (f.Open)
            {
                // All folds fill the one shared _lines list, so a refresh allocates no list per
                // fold.
                f.Read(_lines);
                // The spike log is _folds[1]; an empty log gets a placeholder line instead of a
                // blank body.
                if (f == _folds[1] && _lines.Count == 0)
                    _lines.Add((Loc.T("No spikes recorded (threshold: 5 ms)."), GUIHelper.ColFaint));
                f.Lines.Set(_lines);
            }
        }

        // ------------------------- advanced settings -------------------------
        if (Plugin.Config != null)
        {
            // Shown in dev mode, and whenever the check is off so it can be turned back on.
            _uninitButton.gameObject.SetActive(Plugin.Config.DevMode || Plugin.Config.DisableUninitCheck);
            _uninitButton.SetLabel(Plugin.Config.DisableUninitCheck
                ? Loc.T("Enable UninitCheck") : Loc.T("Disable UninitCheck"));
            // Only re-set when the bound value actually moves: KitLever.Set rebuilds its
            // ticks and marker, and this runs twice a second.
            float cfg = Plugin.Config.UninitCheckCacheRefreshSeconds;
            // Approximately avoids calling Set again over float noise in the stored value.
            if (!Mathf.Approximately(cfg, _uninitShown))
            {
                _uninitShown = cfg;
                _uninitRefresh.Set(cfg);
            }
        }
        _heapButton.SetLabel(string.Format(Loc.T("Capture heap ({0} s)"), DevProfiler.HeapCaptureSeconds));
        // Disabled while a capture runs, so a second one cannot start on top of it.
        _heapButton.Interactable = !DevProfiler.HeapCaptureActive;
        _stallButton.SetLabel(DevProfiler.GcStallBusy
            ? Loc.T("Cancel GC stall capture")
            : Loc.T("Arm GC stall capture"));
        KitTip.Set(_stallButton.gameObject,
            string.Format(Loc.T("Catches a GC stall of {0} ms or more"), DevProfiler.GcStallThresholdMs));
    }

    // ================================================================== DEV TOOLS

    // Kept across rebuilds, so the duties list reopens where it was left.
    static float _dutiesScrollY;

    /// <summary>Dev Tools: a card per duty, everything needed to see it up front.</summary>
    public static void BuildDumping(KitPanel panel)
    {
        Transform col = Column(panel.Content);
        DevHub.PanelHelp(panel, col, 5);

        Transform intro = KitParts.Row(col, "Intro", 10f);
        FabricUI.AddLayout(KitParts.Label(intro,
            KitParts.MarkPaths(Loc.T("Writes vanilla reference to Dumps/ in the working folder.")),
            14, GUIHelper.ColMuted).gameObject, 0, -1, -1, -1, 1, -1, false);
        KitButton.Create(intro, "OpenDumps", Loc.T("Open folder"),
            () => IOUtil.OpenDeepestExisting(SpriteDumper.DumpPath), KitVariant.Default, KitSize.Small,
            "folder", Loc.T("Dumps/ in your file browser"));

        GameObject scrollObj = FabricUI.CreateScrollView(col, "Duties");
        // No flexible height: a panel is a fixed size, so this list is capped and its tail
        // is reached by the wheel instead of growing the panel.
        FabricUI.AddLayout(scrollObj, -1, -1, -1, FabricUI.S(120), -1, 1, false);
        ScrollRect sr = scrollObj.GetComponent<ScrollRect>();
        RectTransform duties = sr.content;
        var dlayout = duties.GetComponent<VerticalLayoutGroup>();
        // Tight and unpadded: each well pads itself.
        dlayout.spacing = FabricUI.S(12);
        dlayout.padding = new RectOffset(0, 0, 0, 0);
        // Rebuilds keep whatever scroll you had.
        duties.anchoredPosition = new Vector2(0, _dutiesScrollY);
        // Recorded on every scroll, so the value is current whenever the panel is torn down.
        sr.onValueChanged.AddListener(_ => _dutiesScrollY = duties.anchoredPosition.y);

        // ------------------------- Sprites at scene load -------------------------
        Transform title;
        Transform w = Duty(duties, Loc.T("Sprites on scene load"), Loc.T("slower loads"), KitChipTone.Neutral, out title);
        _dumpSprites = KitSwitch.Create(title, Plugin.Config.DumpSprites,
            on => { Plugin.Config.DumpSprites = on; RefreshDumping(); });
        Description(w, Loc.T("Every scene you enter writes its sprites to Dumps/Sprites/. Scene loads take longer while it is on."));

        // ------------------------- Text dump -------------------------
        Transform tt;
        Transform tw = Duty(duties, Loc.T("All game text"), Loc.T("seconds"), KitChipTone.Neutral, out tt);
        Description(tw, Loc.T("Every sheet in every language the game ships, as vanilla text, to Dumps/Text/<sheet>/<lang>.yml. The game's language flips while it runs, then comes back."));
        KitButton.Create(tw, "DumpText", Loc.T("Dump all text"),
            () => ReloadToast.ShowTextDump(DialogueHandler.DumpText()), KitVariant.Default, KitSize.Small);

        // ------------------------- Full dump -------------------------
        Transform t2;
        Transform t = Duty(duties, Loc.T("Full dump"), Loc.T("~20 min"), KitChipTone.Warn, out t2);
        Description(t, Loc.T("Visits every scene with sprite dumping on. It ends the session and stops at the main menu; your save file is never written."));
        // No click action here: Arm supplies it. RefreshDumping reads Armed to show the "click
        // again" hint.
        _fullDump = KitButton.Create(t, "FullDump", Loc.T("Full dump"), null, KitVariant.Heavy, KitSize.Small);
        _fullDump.Arm(Loc.T("Click to start"), 4f, () => {
            SceneTraverser.TraverseAllScenes();
            RefreshDumping();
        });
        _fullHint = KitParts.Row(t, "Hint", 4f).gameObject;
        _fullHintText = KitParts.Label(_fullHint.transform, "", 14, GUIHelper.ColWarn);
        FabricUI.AddLayout(_fullHintText.gameObject, 0, -1, -1, -1, 1, -1, false);

        // ------------------------- Convert to loose files -------------------------
        Transform ct2;
        Transform cw = Duty(duties, Loc.T("Convert sheets"), Loc.T("fresh set"), KitChipTone.Neutral, out ct2);
        Description(cw, Loc.T("Splits your active whole-sheet replacements into single sprite PNGs in Converted/, as a fresh set. If it already has files, you choose whether to back them up first. The sheets must be loaded: visit a scene that uses them."));
        _onlyChanged = KitSwitchRow.Create(cw,
            Loc.T("Only sprites that differ from vanilla"),
            Plugin.Config.ConvertOnlyChanged,
            on => Plugin.Config.ConvertOnlyChanged = on);
        KitButton.Create(cw, "Convert", Loc.T("Convert sheets"), Convert, KitVariant.Default, KitSize.Small);
        _convertResult = KitParts.Label(cw, "", 14, GUIHelper.ColConfirmText);

        panel.gameObject.AddComponent<DumpingDriver>();
        RefreshDumping();
    }

    static void Convert()
    {
        if (!DebugPillar.ConvertedHasFiles())
        {
            // Nothing on disk to move: a dialog asking about a backup would protect nothing.
            DebugPillar.ConvertSheets(DebugPillar.ConvertMode.Fresh);
            RefreshDumping();
            return;
        }
        KitDialog.Show(Loc.T("Converted/ already has files from an earlier run"),
            DebugPillar.ConvertedContext(),
            new[]
            {
                new KitDialog.Option
                {
                    Title = Loc.T("Back up, then convert"),
                    Detail = Loc.T("Moves the current files to Converted.backup-{0}/ beside it, then writes a fresh set. Nothing is lost.").Replace("{0}", "[date]"),
                    Run = () => { DebugPillar.ConvertSheets(DebugPillar.ConvertMode.Backup); RefreshDumping(); }
                },
                new KitDialog.Option
                {
                    Title = Loc.T("Replace without a backup"),
                    Danger = true,
                    Detail = Loc.T("Deletes the current files, then writes a fresh set."),
                    Run = () => { DebugPillar.ConvertSheets(DebugPillar.ConvertMode.Replace); RefreshDumping(); }
                }
            },
            Loc.T("Back up, then convert"));
    }

    /// <summary>
    /// A duty is a <see cref="KitWell"/>: the shell every Dev Tools duty rests in. The
    /// title row sits on top with the title and its tag; a spacer after them pushes
    /// anything the caller adds to the row to its right edge.
    /// </summary>
    static Transform Duty(Transform col, string title, string chip, KitChipTone tone,
        out Transform titleRow)
    {
        GameObject well = KitWell.Create(col, title, 6, 10);

        titleRow = KitParts.Row(well.transform, "Title", 8f);
        KitParts.Label(titleRow, title, 16, GUIHelper.ColText, false).fontStyle = FontStyle.Bold;
        KitChip.Create(titleRow, chip, tone);

        // flexibleWidth: the spacer takes the row's slack.
        var spacer = new GameObject("Spacer", typeof(RectTransform));
        // Parented without keeping world position, so the spacer takes the row's layout
        // coordinates.
        spacer.transform.SetParent(titleRow, false);
        FabricUI.AddLayout(spacer, -1, -1, -1, -1, 1, -1, false);

        return well.transform;
    }

    static void Description(Transform well, string text)
    {
        // Paths in the text are marked before it is laid out.
        KitParts.Label(well, KitParts.MarkPaths(text), 14, GUIHelper.ColMuted).lineSpacing = 1.15f;
    }

    static KitSwitch _dumpSprites;
    static KitSwitch _onlyChanged;
    static KitButton _fullDump;
    static GameObject _fullHint;
    static Text _fullHintText;
    static Text _convertResult;

    internal static void RefreshDumping()
    {
        // Nothing to refresh before BuildDumping has run, or while no config is loaded.
        if (_dumpSprites == null || Plugin.Config == null) return;
        bool on = Plugin.Config.DumpSprites;
        bool running = SceneTraverser.IsTraversing;
        // Compared first, so the quarter-second refresh only touches a switch when the config
        // changed somewhere other than this switch.
        if (_dumpSprites.On != on) _dumpSprites.Set(on, true);
        if (_onlyChanged.On != Plugin.Config.ConvertOnlyChanged)
            _onlyChanged.Set(Plugin.Config.ConvertOnlyChanged, true);

        // Gated: the walk opens scenes from the current one, so it needs a save loaded,
        // and it needs scene dumping on or there is nothing to dump.
        bool ready = SceneTraverser.InGame;
        // All three must hold: sprite dumping on, no walk already running, and a game in progress.
        _fullDump.Interactable = on && !running && ready;
        // Precedence: a running walk shows no hint. After that, the missing sprite dump is
        // reported before a missing save, and the armed prompt comes last.
        string hint = running ? null
            : SceneTraverser.StartRefusal
              ?? (_fullDump.Armed ? Loc.T("Click again to start. Your session ends here; the dump stops at the main menu.") : null);
        _fullHint.SetActive(hint != null);
        if (hint != null) _fullHintText.text = hint;

        string done = DebugPillar.LastConvert;
        // Hidden until a conversion has reported something.
        _convertResult.gameObject.SetActive(done != null);
        _convertResult.text = done ?? "";
    }

    /// <summary>Lays the panel's content out as a column: children sized by the layout,
    /// stretched to full width, at their natural height.</summary>
    static Transform Column(RectTransform content)
    {
        HorizontalOrVerticalLayoutGroup layout =
            content.gameObject.AddComponent<KitColumnLayout>();
        layout.spacing = FabricUI.S(12f);
        layout.childControlWidth = layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        // The content is returned as it is; the layout now lives on it.
        return content;
    }
}

/// <summary>
/// Refreshes the profiler panel while it is shown, and tells the profiler so through
/// <see cref="DevProfiler.PanelShown"/>.
/// </summary>
internal sealed class ProbesDriver : KitPanelDriver
{
    float _fast;   // fps / hitch figures
    float _slow;   // the rest

    void OnEnable()
    {
        // Zeroed so the first Update after the panel shows refreshes at once instead of waiting
        // out old deadlines.
        _fast = _slow = 0;
        DevProfiler.PanelShown = true;
    }

    void OnDisable()
    {
        DevProfiler.PanelShown = false;
    }

    void Update()
    {
        // Skipped while the content is hidden, so a collapsed panel costs nothing.
        if (ContentHidden) return;
        // Unscaled time keeps the figures moving while the game's time scale is 0.
        float now = Time.unscaledTime;
        // The slow tick also pushes the fast one back. RefreshProbes already calls RefreshFast, so
        // returning here avoids a second redraw in the same frame.
        if (now >= _slow)
        {
            _slow = now + 0.5f;
            _fast = now + 0.25f;   // the big refresh redraws everything anyway
            DebugPanels.RefreshProbes();
            return;
        }
        if (now >= _fast)
        {
            _fast = now + 0.25f;
            DebugPanels.RefreshFast();
        }
    }
}

internal sealed class DumpingDriver : KitPanelDriver
{
    float _next;

    /// <summary>
    /// Zeroed so the panel refreshes on its first Update after being shown.
    /// </summary>
    void OnEnable() => _next = 0f;

    void Update()
    {
        if (ContentHidden) return;
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 0.25f;
        DebugPanels.RefreshDumping();
    }
}

/// <summary>
/// The frame history pane: one column per recent frame, up to 50 ms, with the 60 fps line
/// across it and spikes tinted. Drawn into a 120x44 texture through a RawImage, the only way
/// to plot arbitrary values while everything else in the mod is a uGUI control; redrawn
/// four times a second.
/// </summary>
internal sealed class FrameGraph : MonoBehaviour
{
    const int W = 120, H = 44;
    const float MaxMs = 50f;
    const float TargetMs = 16.667f;

    Texture2D _tex;
    Color32[] _px;
    float[] _ms;
    bool[] _spike;
    float _next;

    public static FrameGraph Create(Transform parent)
    {
        var go = new GameObject("FrameGraph", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        FabricUI.AddLayout(go, -1, FabricUI.S(44), -1, FabricUI.S(44));

        var bg = go.AddComponent<Image>();
        bg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(3f), FabricUI.SI(8f));
        bg.type = Image.Type.Sliced;
        bg.color = new Color(0.141f, 0.141f, 0.149f, 1f);
        bg.raycastTarget = false;

        var g = go.AddComponent<FrameGraph>();
        g._tex = new Texture2D(W, H, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.DontUnloadUnusedAsset,
            filterMode = FilterMode.Point,   // nearest: the bars are hard-edged, and bilinear
            wrapMode = TextureWrapMode.Clamp,    // would smear them into grey
        };
        // One Color32 per pixel, reused on every redraw, so a redraw allocates nothing.
        g._px = new Color32[W * H];
        g._ms = new float[W];
        g._spike = new bool[W];

        var barsObj = new GameObject("Bars", typeof(RectTransform));
        barsObj.transform.SetParent(go.transform, false);
        var raw = barsObj.AddComponent<RawImage>();
        raw.texture = g._tex;
        raw.raycastTarget = false;
        FabricUI.SetStretch((RectTransform)barsObj.transform, FabricUI.S(3f), FabricUI.S(3f), FabricUI.S(2f), FabricUI.S(2f));
        return g;
    }

    void Update()
    {
        // Unscaled time, so the graph keeps drawing while the game is paused by time scale.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 0.25f;   // four times a second, not every frame
        Redraw();
    }

    void Redraw()
    {
        // Every pixel is cleared first. Bars shift left as frames arrive, so leftovers from the
        // last draw would otherwise stay behind.
        for (int i = 0; i < _px.Length; i++) _px[i] = default;

        int n = DevProfiler.CopyFrames(_ms, _spike);
        for (int i = 0; i < n; i++)
        {
            // Bars are right-aligned, so the newest frame always sits at the right edge. With n =
            // 30, frames fill columns 90 to 119 and columns 0 to 89 stay empty.
            int x = W - n + i;   // oldest at the left, newest at the right
            float ms = _ms[i];
            // Green within the 60 fps budget, amber to 30 fps, red beyond; a spike takes the accent.
            Color32 col = _spike[i]
                ? (Color32)GUIHelper.ColAccent            // stands out without alarm
                : ms <= 18f ? (Color32)GUIHelper.ColConfirm
                : ms <= 33f ? (Color32)GUIHelper.ColWarn
                    : (Color32)GUIHelper.ColDanger;
            // The bar height scales 0 to 50 ms onto 44 rows. 16.7 ms gives 14.7, rounded to 15
            // rows; 100 ms gives 88, clamped to 44. A 0 ms frame still gets one row, so every
            // recorded frame leaves a mark.
            int h = Mathf.Clamp(Mathf.RoundToInt(ms / MaxMs * H), 1, H);
            for (int y = 0; y < h; y++) _px[y * W + x] = col;
        }

        // The 60 fps line, dashed in a faint white, so a bar's height reads against it.
        int target = Mathf.RoundToInt(TargetMs / MaxMs * H);
        // 89 of 255 alpha is about 35 percent: visible over dark bars without hiding them.
        var tint = new Color32(255, 255, 255, 89);
        for (int x = 0; x < W; x++)
            if (x % 5 < 3) _px[target * W + x] = tint;

        _tex.SetPixels32(_px);
        // The texture has no mip chain, so there are no mipmaps to update.
        _tex.Apply(false);   // nothing reads this texture back
    }

    void OnDestroy()
    {
        // The texture is not owned by the GameObject, so it is destroyed explicitly or it outlives
        // the panel.
        if (_tex != null) Destroy(_tex);
    }
}
