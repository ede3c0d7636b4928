/*
 * Sequences the pack's reload flags from Poll, called once a frame: per-frame watchers tick first,
 * then a sliced sprite request moves an apply through Starting, Images and Finishing, and back to
 * None. Sprites and T2D sheets run in the image stage. While finishing, audio, text, fonts, video
 * and colours stop the frame after the first one that did work. Outside an apply every handler
 * runs as its flag rises, and DispatchWhenDrained then sends the deferred scene reload or applied
 * toast. SceneEntryGate shares the room-hold state through RoomMustWait and HoldRoom, and Ran
 * records each frame's work for the long-frame log.
 */
using System.Collections.Generic;
using Stitchwork.GUI;
using Stitchwork.Packs;
using Stitchwork.Util;
using Stitchwork.Watchers;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Stitchwork.Handlers;

/// Runs the pack's reload flags in order and keeps the heavy work out of scene transitions.
/// Phases:
/// 1) Sprites (one synchronous reload, or a sliced reload spread across frames)
/// 2) T2D sheets
/// 3) Audio, text, fonts, video and colours, one a frame during an apply
internal static class ReloadCoordinator
{
    /// <summary>
    /// Set by RequestSceneReloadAfterDrain and kept until no flag is set, no transition is reported
    /// and no room is held; DispatchWhenDrained then clears it and reloads the current scene.
    /// </summary>
    private static bool _pendingSceneDispatch;
    /// <summary>
    /// Set by RequestAppliedToastAfterDrain; unlike the scene dispatch, the toast only waits for
    /// the flags, not for a transition or a held room.
    /// </summary>
    private static bool _pendingAppliedToast;
    /// <summary>
    /// Limits BeginDecodeAhead to one call per image stage; reset whenever an apply starts or goes
    /// back to Images.
    /// </summary>
    private static bool _t2dAheadStarted;
    /// <summary>
    /// Read and cleared by the next Poll.
    /// </summary>
    private static bool _newApply;
    private static bool _spritesOnly;
    /// <summary>
    /// Cleared when Finishing ends, or, when no apply stage ever started, once the sprite flag is
    /// down.
    /// </summary>
    private static bool _userApply;
    /// <summary>
    /// Raised together with FinishDue under the line progress style, so the next ShowAppliedToast
    /// is skipped once.
    /// </summary>
    private static bool _finishShown;
    /// <summary>
    /// Starts at -99, earlier than any realtimeSinceStartup reading, until the first user apply
    /// finishes.
    /// </summary>
    internal static float ApplyFinishAt { get; private set; } = -99f;
    /// Ceiling on how long the transition hold may wait on the game's own report.
    private const float TransitionHoldMax = 15f;
    private static float _transitionSince;
    /// <summary>
    /// The -10 start makes the first read count as a gap, so the clock starts then.
    /// </summary>
    private static int _transitionSeenFrame = -10;
    private static bool _transitionNoted;
    /// Ceiling on how long a room may be held for its reloads.
    private const float RoomHoldMax = 30f;
    private static bool _roomHeld;
    /// <summary>
    /// Real time of the first HoldRoom call of the current hold; RoomHoldMax is measured from here.
    /// </summary>
    private static float _roomHeldAt;

    internal static void RequestSceneReloadAfterDrain()
    {
        _pendingSceneDispatch = true;
    }

    internal static void RequestAppliedToastAfterDrain()
    {
        _pendingAppliedToast = true;
    }

    /// <summary>
    /// Covers flags and the sliced and sheet-swap work, but not Stage, DecodingAhead or pending
    /// audio loads; ReloadsPending adds Stage and DecodingAhead.
    /// </summary>
    private static bool AnyFlagSet =>
        SpriteFileWatcher.ReloadSprites ||
        SpriteFileWatcher.ReloadT2DSprites ||
        AudioFileWatcher.ReloadAudio ||
        TextFileWatcher.ReloadText ||
        FontFileWatcher.ReloadFonts ||
        VideoHandler.ReloadVideos ||
        RecolourHandler.ReloadRequested ||
        SpriteLoader.IsReloadingSliced ||
        T2DLoader.SwappingSheets;

    /// A room is waiting on the reloads; the transition gate reads false meanwhile,
    /// so a held room yields its frames to the pack work.
    internal static bool RoomHeld => _roomHeld;

    /// The room waits for pending reloads when the config asks for it.
    internal static bool RoomMustWait => Plugin.Config.RoomWaitsForReloads && ReloadsPending;

    private static bool ReloadsPending =>
        AnyFlagSet || Stage != ApplyStage.None || T2DLoader.DecodingAhead;

    /// Called once a frame while a scene entry waits: true keeps the room held, false
    /// lets it show. The hold ends when the reloads drain or after RoomHoldMax.
    internal static bool HoldRoom()
    {
        float now = Time.realtimeSinceStartup;
        // The first call of a hold only starts its clock and holds the room for at least that
        // frame.
        if (!_roomHeld) {
            _roomHeld = true;
            _roomHeldAt = now;
            return true;
        }
        string scene = SceneManager.GetActiveScene().name;
        // Pending audio loads keep an existing hold going even though they do not count toward
        // RoomMustWait. Example: held at 10 s with flags still raised, calls return true until 40
        // s, then one warning is logged and the room is released.
        if (ReloadsPending || AudioHandler.LoadsPending) {
            if (now - _roomHeldAt < RoomHoldMax) {
                return true;
            }
            Plugin.Logger.LogWarning(
                $"[SceneEntry] '{scene}' waited {RoomHoldMax:F0} s for its reloads; the room shows now.");
        } else {
            Plugin.Logger.LogInfo(
                $"[SceneEntry] '{scene}' waited {(now - _roomHeldAt) * 1000f:F0} ms for its reloads.");
        }
        // Clearing here lets the next scene entry start a fresh hold and re-opens the transition
        // gate for the reload work.
        _roomHeld = false;
        return false;
    }

    /// True while the game reports a scene transition, for at most TransitionHoldMax;
    /// false while a room is held.
    internal static bool InSceneTransition {
        get {
            // Reading false while a room is held keeps the image and finishing work, and a
            // deferred sliced sprite reload, from waiting on the transition the held room belongs
            // to.
            if (_roomHeld) {
                return false;
            }
            GameManager gm = GameManager.UnsafeInstance;
            bool inGame = gm != null && gm.IsInSceneTransition;
            float now = Time.realtimeSinceStartup;
            int frame = Time.frameCount;
            // A gap of more than a frame between reads restarts the clock.
            if (!inGame || frame - _transitionSeenFrame > 1) {
                _transitionSince = now;
                _transitionNoted = false;
            }
            _transitionSeenFrame = frame;
            // Example: a transition first seen at 5 s reads true until 20 s, then false with a
            // single warning until the report stops or a read gap restarts the clock.
            if (!inGame || now - _transitionSince < TransitionHoldMax) {
                return inGame;
            }
            if (!_transitionNoted) {
                _transitionNoted = true;
                Plugin.Logger.LogWarning(
                    $"[Reload] The game has reported a scene transition for {TransitionHoldMax:F0} s; " +
                    "the pack apply goes on without waiting for it.");
            }
            return false;
        }
    }

    /// Logs the last frame when it ran long during an apply or shortly after it.
    private static void NoteLongFrame()
    {
        // Frames under 100 ms only clear the work recorded for them.
        float ms = DevProfiler.LastFrameWallMs;
        if (ms < 100f) {
            _pollWork = "";
            return;
        }
        // A spike during apply work, or shortly after it, is this machinery's frame.
        if (Stage != ApplyStage.None || Time.realtimeSinceStartup < _watchUntil) {
            // The stage and work come from the previous Poll, and the sliced time is read for
            // frameCount - 1, because the frame being reported is the one that just ended.
            string tag =
                $"[ReloadTiming] apply: a {ms:F0} ms frame (stage {_pollStage}" +
                (_pollWork.Length > 0 ? ", ran " + _pollWork : "") +
                $"; Stitchwork Update {DevProfiler.LastUpdateMs:F0} ms, " +
                $"sliced {SliceClock.WorkMs(Time.frameCount - 1):F0} ms, " +
                $"LateUpdate {DevProfiler.LastLateUpdateMs:F0} ms" +
                (DevProfiler.LastFrameCollects > 0
                    ? "; " + DevProfiler.LastFrameCollectNote
                    : "") +
                ")";
            Plugin.Logger.LogInfo(tag);
        }
        _pollWork = "";
    }

    private static ApplyStage _pollStage;
    private static string _pollWork = "";
    /// <summary>
    /// Set 3 s past the end of a Finishing stage, so long frames just after an apply are still
    /// logged.
    /// </summary>
    private static float _watchUntil;
    /// <summary>
    /// Always returns true so it can sit inside a condition or a return; the first entry of a frame
    /// fixes the stage the frame is logged under.
    /// </summary>
    private static bool Ran(string what)
    {
        if (_pollWork.Length == 0) {
            _pollStage = Stage;
        }
        _pollWork = _pollWork.Length == 0 ? what : _pollWork + ", " + what;
        return true;
    }

    private static void LogTiming(string op, float ms)
    {
        // Logs any operation over 250 ms, and every operation while Finishing.
        if (ms > 250f || Stage == ApplyStage.Finishing) {
            Plugin.Logger.LogInfo($"[ReloadTiming] {op}: {ms:F0} ms");
        }
    }

    /// When the current apply's sprite stage started.
    internal static float ApplyStartedAt { get; private set; }

    /// Which phase the apply is in; None when a reload came from somewhere else.
    internal enum ApplyStage { None, Starting, Images, Finishing }
    /// <summary>
    /// Only Poll moves it: Starting when a sliced sprite apply begins, Images a frame later,
    /// Finishing once the images drain, and None when the finishing handlers find nothing left.
    /// </summary>
    internal static ApplyStage Stage { get; private set; }

    /// A new pack apply began: an apply already past its start goes back to the
    /// image stage on the next poll.
    internal static void NoteNewApply()
    {
        _newApply = true;
        _spritesOnly = false;
    }

    /// True when the current reload is a sprite cycle alone.
    internal static bool SpritesOnly => _spritesOnly;

    /// Raises the sprite, sliced and T2D flags; outside an apply this marks a
    /// sprites-only cycle.
    internal static void RequestSpriteReload()
    {
        // Only a request outside an apply, with the sprite flag still down, marks a sprites-only
        // cycle; a later request while the flag is up changes nothing.
        if (Stage == ApplyStage.None && !SpriteFileWatcher.ReloadSprites) {
            _spritesOnly = true;
        }
        SpriteFileWatcher.ReloadSprites = true;
        SpriteFileWatcher.ReloadSpritesSliced = true;
        SpriteFileWatcher.ReloadT2DSprites = true;
    }

    /// An apply the user asked for: the total watch starts from the click, and the
    /// finish is shown once.
    internal static void NoteUserApply()
    {
        ApplyTotalWatch.Click();
        _userApply = true;
        _spritesOnly = false;
        // Clears any finish left from an earlier apply, so this apply's finish is stamped and
        // shown afresh.
        _finishShown = false;
        FinishDue = false;

    }

    /// Set when a user apply finishes; cleared, with ApplyFinishAt stamped, once no
    /// transition or held room is in the way.
    internal static bool FinishDue { get; private set; }

    /// <summary>
    /// Sums the sliced sprite files with both T2D counters, decode-ahead and sheet swap, for one
    /// progress figure.
    /// </summary>
    internal static int ImagesDone =>
        SpriteLoader.SlicedFilesDone + T2DLoader.AheadDone + T2DLoader.SheetsDone;
    internal static int ImagesTotal =>
        SpriteLoader.SlicedFilesTotal + T2DLoader.AheadTotal + T2DLoader.SheetsTotal;
    /// <summary>
    /// The image stage passes to Finishing only once every one of these is false.
    /// </summary>
    private static bool ImagesBusy =>
        SpriteFileWatcher.ReloadSprites ||
        SpriteLoader.IsReloadingSliced ||
        SpriteFileWatcher.ReloadT2DSprites ||
        T2DLoader.DecodingAhead ||
        T2DLoader.SwappingSheets;

    /// During the image stage on a title scene, while T2D work is pending.
    internal static bool T2DGoesFirst =>
        Stage == ApplyStage.Images &&
        (SpriteFileWatcher.ReloadT2DSprites || T2DLoader.DecodingAhead || T2DLoader.SwappingSheets) &&
        GameBridge.IsTitleSceneName(GUIHelper.ActiveSceneName);

    /// <summary>
    /// Starting is never held, so an apply always reaches Images a frame after it starts, even
    /// mid-transition.
    /// </summary>
    private static bool HoldForTransition =>
        Stage != ApplyStage.None &&
        Stage != ApplyStage.Starting &&
        InSceneTransition;

    /// <summary>
    /// Frame on which Stage last changed or a finishing handler last ran; Starting and Finishing
    /// act only on a later frame, so each step gets a frame of its own.
    /// </summary>
    private static int _stageFrame = -1;

    internal static void Poll()
    {
        // Reports the previous frame with the stage and work noted during it, before NoteLongFrame
        // clears that work.
        ApplyTotalWatch.Frame(DevProfiler.LastFrameWallMs, _pollStage, _pollWork);
        NoteLongFrame();
        // The frame about to run is attributed to what is starting now; a frame that
        // stutters is the previous frame's to own.
        _pollStage = Stage;
        // These drains run through scene transitions and main-menu loading. The pack
        // apply keeps the remaining heavy work behind the transition gate.
        TickEachFrame();
        if (_newApply) {
            _newApply = false;
            // An apply already past its start goes back to the image stage so the new
            // pack's images decode afresh.
            if (Stage == ApplyStage.Images || Stage == ApplyStage.Finishing) {
                _t2dAheadStarted = false;
                T2DLoader.ResetAhead();
                Stage = ApplyStage.Images;
            }
        }
        // Only a sliced sprite request with the sliced option on starts an apply. The return
        // leaves the sprite flag up, so the sliced reload is issued on a following frame once the
        // stage is Images.
        if (SpriteFileWatcher.ReloadSprites &&
            SpriteFileWatcher.ReloadSpritesSliced &&
            Plugin.Config.SlicedSpriteReload &&
            !SpriteLoader.IsReloadingSliced &&
            Stage == ApplyStage.None) {
            Stage = ApplyStage.Starting;
            _stageFrame = Time.frameCount;
            ApplyStartedAt = Time.realtimeSinceStartup;
            _t2dAheadStarted = false;
            T2DLoader.ResetAhead();
            SpriteLoader.ResetSlicedProgress();
            return;
        }
        // A user apply that never entered a stage, such as one served by a synchronous sprite
        // reload, ends once the sprite flag is down.
        if (_userApply && Stage == ApplyStage.None && !SpriteFileWatcher.ReloadSprites) {
            _userApply = false;
        }
        if (_spritesOnly && Stage == ApplyStage.None && !SpriteFileWatcher.ReloadSprites) {
            _spritesOnly = false;
        }
        if (Stage == ApplyStage.Starting) {
            if (Time.frameCount <= _stageFrame) {
                return;
            }
            Stage = ApplyStage.Images;
        }
        if (Stage == ApplyStage.Finishing) {
            if (Time.frameCount <= _stageFrame || HoldForTransition) {
                return;
            }
            // The first handler that did work ends this frame's turn, and the next one gets a
            // later frame. Text and fonts return false when nothing changed, so the chain moves on
            // within the same frame.
            if (RunAudio() || RunText() || RunFont() || RunVideo() || RunColors()) {
                _stageFrame = Time.frameCount;
                return;
            }
            // Reached only when no finishing handler did work; execution falls through so the
            // image checks and the drained dispatch run this same frame.
            Stage = ApplyStage.None;
            _spritesOnly = false;
            _watchUntil = Time.realtimeSinceStartup + 3f;
            // A user apply ends here; with the line progress style, the finish is shown
            // once the transition gate allows it.
            if (_userApply) { _userApply = false;
                if (Plugin.Config.ApplyProgress is ApplyProgressStyle.Line) { FinishDue = true; _finishShown = true; }
            }
        }
        // Runs in Images and outside an apply alike; Starting and Finishing frames either return
        // earlier or have already moved on.
        RunSpriteReload();
        RunT2DReload();
        if (Stage == ApplyStage.Images) {
            // Images ends only when every image job is done and no transition is reported; the
            // return keeps the other handlers and the drained dispatch out of this stage.
            if (!ImagesBusy && !HoldForTransition) {
                Stage = ApplyStage.Finishing;
                _stageFrame = Time.frameCount;
            }
            GCUtil.BumpThresholdForStitchwork();
            return;
        }
        // Outside an apply, audio, text, fonts, videos and colours run as their flags
        // come up.
        RunAudio();
        RunText();
        RunFont();
        RunVideo();
        RunColors();
        GCUtil.BumpThresholdForStitchwork();
        DispatchWhenDrained();
    }

    /// Work that runs every frame regardless of whether reloads are pending.
    private static void TickEachFrame()
    {
        // A pack switch waits out a scene transition.
        if (PackManager.SwitchPending && InSceneTransition) {
            PackManager.RestartSwitchClock();
        }
        SpriteFileWatcher.Tick();
        RecolorFileWatcher.Tick();
        RulesFileWatcher.Tick();
        // Settings edits apply themselves the moment the file is saved; no menu trip
        // needed.
        Plugin.ConfigFileWatcher.Tick();
        TexUtil.TickDecodeLog();
        SpriteLoader.PollDuplicateTest();
        SpriteLoader.PollSpotReport();
        FontHandler.Tick();
        // The sprite toast's flush must run every frame regardless of whether other
        // reloads are active.
        ReloadToast.TickSpriteFlush();

    }

    /// A sliced reload waits out a scene transition; the synchronous one runs at once.
    private static void RunSpriteReload()
    {
        // Only a sliced reload can wait: a synchronous one runs even mid-transition, and a held
        // room makes InSceneTransition read false.
        bool deferSliced =
            SpriteFileWatcher.ReloadSpritesSliced &&
            Plugin.Config.SlicedSpriteReload &&
            InSceneTransition;
        if (SpriteFileWatcher.ReloadSprites && !deferSliced) {
            Plugin.Logger.LogDebug("[Update] ReloadSprites flag set — triggering SpriteLoader.Reload()");
            SpriteFileWatcher.ReloadSprites = false;
            // Read before the sliced flag is cleared; the sliced path hands the work to
            // SpriteLoader, and IsReloadingSliced then keeps the image stage busy until it ends.
            bool wasSlicedFlag = Plugin.Config.SlicedSpriteReload && SpriteFileWatcher.ReloadSpritesSliced;
            SpriteFileWatcher.ReloadSpritesSliced = false;
            ReloadToast.ArmSpriteFlush();
            if (wasSlicedFlag) {
                SpriteLoader.RequestSlicedReload();
                Ran("sprite cycle"); return;
            }
            DevProfiler.StartOp();
            // The file cache cycle is closed in finally so a throwing reload still ends it.
            FileCache.BeginCycle();
            Ran("sprite reload");
            try {
                SpriteLoader.Reload();
            } finally {
                FileCache.EndCycle();
            }
            float ms = DevProfiler.StopOp("SpriteLoader.Reload");
            // Expensive reloads log even when the profiler is off.
            if (ms > 250f) {
                Plugin.Logger.LogInfo(
                    $"[ReloadTiming] SpriteLoader.Reload: {ms:F0} ms (synchronous — one frozen frame)");
            }
            Plugin.Logger.LogDebug($"[Reload] SpriteLoader.Reload completed in {ms:F1}ms");
        }
    }

    private static void RunT2DReload()
    {
        // The first pass in Images only starts the decode ahead and returns; the swap runs on a
        // later frame, once DecodingAhead has dropped.
        if (SpriteFileWatcher.ReloadT2DSprites &&
            Stage == ApplyStage.Images &&
            !_t2dAheadStarted) {
            _t2dAheadStarted = true;
            T2DLoader.BeginDecodeAhead();
            Ran("T2D decode"); return;
        }
        // Outside an apply HoldForTransition is false, so this reload runs even mid-transition.
        if (SpriteFileWatcher.ReloadT2DSprites &&
            !T2DLoader.DecodingAhead &&
            !HoldForTransition) {
            Plugin.Logger.LogDebug("[Update] ReloadT2DSprites flag set — triggering T2DLoader.ReloadSpritesInScene()");
            SpriteFileWatcher.ReloadT2DSprites = false;
            List<string> t2dChanges = SpriteFileWatcher.TakeT2DChanges();
            DevProfiler.StartOp();
            FileCache.BeginCycle();
            Ran("T2D reload");
            bool targeted = false;
            try {
                // A targeted reload is tried only outside an apply; within an apply, or when the
                // targeted attempt fails, the full scene pass runs.
                targeted = Stage == ApplyStage.None &&
                    T2DLoader.TryTargetedReload(t2dChanges);
                if (!targeted) {
                    T2DLoader.ReloadSpritesInScene(Stage == ApplyStage.Images);
                }
            } finally {
                FileCache.EndCycle();
            }
            // A targeted reload skips the scene-load refresh, cursor refresh and deferred apply
            // passes that the full pass runs below.
            if (targeted) {
                DevProfiler.StopOp("T2DLoader.TryTargetedReload");
                ReloadToast.Flush(ReloadToast.Kind.T2D);
                T2DTextureController.RequestRefresh();
                return;
            }
            float ms = DevProfiler.StopOp("T2DLoader.ReloadSpritesInScene");
            if (ms > 250f) {
                Plugin.Logger.LogInfo(
                    $"[ReloadTiming] T2DLoader.ReloadSpritesInScene: {ms:F0} ms");
            }
            Plugin.Logger.LogDebug($"[Reload] T2DLoader.ReloadSpritesInScene completed in {ms:F1}ms");
            ReloadToast.Flush(ReloadToast.Kind.T2D);
            T2DLoader.OnSceneLoaded();
            T2DTextureController.RequestRefresh();
            T2DLoader.RefreshSubstitutedCursor();
            Plugin.ScheduleDeferredApplyPasses();
            // A collect is forced only in non-incremental GC mode with heap pressure above 0.7,
            // and is marked as expected just before it runs.
            if (!GCUtil.IsIncrementalMode && GCUtil.HeapPressure > 0.7) {
                DevProfiler.MarkExpectedCollect("t2d-reload");
                GCUtil.ForceCollect();
            }
        }
    }

    /// Both conditions gate the dispatch so we never reload into a transitioning
    /// scene.
    private static void DispatchWhenDrained()
    {
        // The finish stamp waits for any pending scene dispatch, so it lands after that dispatch,
        // not before it.
        if (FinishDue && !_pendingSceneDispatch && !InSceneTransition && !_roomHeld) {
            FinishDue = false;
            ApplyFinishAt = Time.realtimeSinceStartup;
        }
        if (_pendingSceneDispatch && !AnyFlagSet && !InSceneTransition && !_roomHeld) {
            _pendingSceneDispatch = false;
            // The flags may drain after the player has left the game scene; then there
            // is nothing to reload.
            if (!GameBridge.IsInGameScene) {
                Plugin.Logger.LogInfo(
                    "[Reload] Deferred scene reload dropped — no longer in a game scene.");
                ApplyTotalWatch.Drained(false, "");
            } else if (Ran("scene reload") && GameBridge.TriggerSceneReloadCurrent()) {
                Plugin.Logger.LogInfo("[Reload] Reloads drained — pack-apply scene reload dispatched.");
                ApplyTotalWatch.Drained(true, GUIHelper.ActiveSceneName);
                ShowAppliedToast();
            } else {
                Plugin.Logger.LogInfo("[Reload] Reloads drained; no scene reload (see the GameBridge line) — applied in place.");
                ApplyTotalWatch.Drained(false, "");
                ShowAppliedToast();
            }
        }
        // Reloads applied in place need no scene reload — show the toast directly.
        if (_pendingAppliedToast && !AnyFlagSet) {
            _pendingAppliedToast = false;
            Plugin.Logger.LogInfo("[Reload] Reloads drained — pack apply done in place.");
            ApplyTotalWatch.Drained(false, "");
            ShowAppliedToast();
        }
        // And the roll-up when an apply drained without any flow above raising it.
        if (!AnyFlagSet && !_pendingSceneDispatch && !_pendingAppliedToast && Stage == ApplyStage.None) {
            ApplyTotalWatch.Drained(false, "");
        }
        if (PackManager.SwitchPending && !AnyFlagSet) {
            // Each reload flow that observed the switch has drained; the next one
            // started fresh is an ordinary one by then.
            PackManager.EndSwitch();
        }
    }

    /// Shows the pack-applied toast unless the finish line already did.
    private static void ShowAppliedToast()
    {
        if (_finishShown) {
            // The finish was already shown; skip it once.
            _finishShown = false;
            return;
        }
        ReloadToast.ShowPackApplied();
    }

    private static bool RunAudio()
    {
        // Returns true only when it ran, so in Finishing the frame ends after it.
        if (!AudioFileWatcher.ReloadAudio) {
            return false;
        }
        AudioFileWatcher.ReloadAudio = false;
        DevProfiler.StartOp();
        FileCache.BeginCycle();
        try {
            AudioHandler.Reload();
        } finally {
            FileCache.EndCycle();
        }
        LogTiming("AudioHandler.Reload", DevProfiler.StopOp("AudioHandler.Reload"));
        Ran("audio");
        ReloadToast.Flush(ReloadToast.Kind.Audio);
        // Same forced-collect rule as the T2D reload: non-incremental GC mode and heap pressure
        // above 0.7.
        if (!GCUtil.IsIncrementalMode && GCUtil.HeapPressure > 0.7) {
            DevProfiler.MarkExpectedCollect("audio-reload");
            GCUtil.ForceCollect();
        }
        return true;
    }

    /// A file that did not change costs a stat on the text folder, not the scene rebuild.
    private static bool RunText()
    {
        if (!TextFileWatcher.ReloadText) {
            return false;
        }
        TextFileWatcher.ReloadText = false;
        DevProfiler.StartOp();
        FileCache.BeginCycle();
        bool changed;
        try {
            changed = DialogueHandler.ReloadIfChanged();
        } finally {
            FileCache.EndCycle();
        }
        float ms = DevProfiler.StopOp("DialogueHandler.Reload");
        ReloadToast.Flush(ReloadToast.Kind.Text);
        // Returning false on an unchanged file lets Finishing go on to fonts in the same frame
        // without a font charset check.
        if (!changed) {
            LogTiming("DialogueHandler.Reload: skipped, no text file changed; the check", ms);
            return false;
        }
        LogTiming("DialogueHandler.Reload", ms);
        Ran("text");
        // Fresh text may carry glyphs the current font atlas lacks.
        FontHandler.NoteCharsetGrew();
        return true;
    }

    /// Character-only adds extend the atlas in place first; anything it cannot cover
    /// falls through to the full rebuild.
    private static bool RunFont()
    {
        // With no font flag but a pending charset, the in-place extension is tried first; if it
        // fails, the flag is raised and the full reload runs in this same call.
        if (!FontFileWatcher.ReloadFonts && FontHandler.CharsetPending) {
            DevProfiler.StartOp();
            bool extended;
            try {
                extended = FontHandler.ExtendCharset();
            } finally {
                DevProfiler.StopOp("FontHandler.ExtendCharset");
            }
            if (extended) {
                return Ran("font characters");
            }
            FontFileWatcher.ReloadFonts = true;
        }
        if (!FontFileWatcher.ReloadFonts) {
            return false;
        }
        FontFileWatcher.ReloadFonts = false;
        DevProfiler.StartOp();
        bool changed;
        try {
            changed = FontHandler.Reload();
        } finally {
            DevProfiler.StopOp("FontHandler.Reload");
        }
        ReloadToast.Flush(ReloadToast.Kind.Font);
        // No font file and no game font of ours to swap back: nothing ran.
        if (!changed) {
            // Logged only at the end of an apply.
            if (Stage == ApplyStage.Finishing) {
                Plugin.Logger.LogInfo(
                    "[ReloadTiming] FontHandler.Reload: skipped, no font file and no font of ours in use");
            }
            // Returning false lets the finishing chain go on to video in the same frame.
            return false;
        }
        Ran("fonts");
        return true;
    }

    private static bool RunVideo()
    {
        if (!VideoHandler.ReloadVideos) {
            return false;
        }
        VideoHandler.ReloadVideos = false;
        DevProfiler.StartOp();
        FileCache.BeginCycle();
        try {
            VideoHandler.Reload();
        } finally {
            FileCache.EndCycle();
        }
        LogTiming("VideoHandler.Reload", DevProfiler.StopOp("VideoHandler.Reload"));
        Ran("video");
        return true;
    }

    private static bool RunColors()
    {
        // One request reloads the recolour, slash, poison-tint and hero colours in that order.
        if (!RecolourHandler.ReloadRequested) {
            return false;
        }
        RecolourHandler.ReloadRequested = false;
        DevProfiler.StartOp();
        try {
            RecolourHandler.Reload();
        } finally {
            LogTiming("RecolourHandler.Reload", DevProfiler.StopOp("RecolourHandler.Reload"));
        }
        DevProfiler.StartOp();
        try {
            SlashColourHandler.Reload();
        } finally {
            DevProfiler.StopOp("SlashColourHandler.Reload");
        }
        DevProfiler.StartOp();
        try {
            PoisonTintHandler.Reload();
        } finally {
            DevProfiler.StopOp("PoisonTintHandler.Reload");
        }

        // The only colour reload not timed by the profiler.
        HeroColourHandler.Reload();
        Ran("colors");
        return true;
    }
}
