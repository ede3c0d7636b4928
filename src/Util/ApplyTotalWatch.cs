/*
 * A static state machine fed by four calls in order. Click starts a measurement in the Reloads
 * phase. Drained moves it to RoomLoad when a room reload was dispatched, or straight to Tail
 * otherwise. Playable moves RoomLoad to Tail when the matching scene arrives. Frame, called each
 * frame, sorts each frame's wall time by phase and ends the run. End writes one summary line and
 * returns to Idle; a later Click restarts everything from scratch.
 */
using System;
using Stitchwork.Handlers;

namespace Stitchwork.Util;

/// <summary>
/// Measures the gap someone has to sit through after clicking Apply: the reloads, the room load, and
/// the tail afterwards.
/// </summary>
internal static class ApplyTotalWatch
{
    private enum Phase { Idle, Reloads, RoomLoad, Tail }

    private const float TailSec = 3f;
    private const float RoomLoadMaxSec = 60f;  // dispatch → 'playable'; past it the tail never starts
    private const float ReloadsMaxSec = 300f;  // backstop on the reload drain

    private static Phase _phase;
    private static int _clickFrame;        // waits and worsts measure at or after this frame
    private static int _dispatchFrame;
    private static int _playableFrame;
    private static float _clickAt;
    private static float _dispatchAt;
    private static float _playableAt;
    private static float _markAt;
    private static int _markFrame = -1;
    private static string _room = "";
    private static bool _roomReload;

    private static float _reloadWorstMs;
    private static string _reloadWorstWhat = "";
    private static float _tailWorstMs;
    private static int _roomFrames;
    private static double _roomMs;

    /// <summary>The Apply button was clicked.</summary>
    internal static void MarkClick()
    {
        _markFrame = UnityEngine.Time.frameCount;
        _markAt = UnityEngine.Time.realtimeSinceStartup;
    }

    internal static void Click()
    {
        // A dispatch from the button's own click arrives in that frame; anything later
        // was not from the button.
        bool fromMark = _markFrame == UnityEngine.Time.frameCount;
        // Dispatch and playable frames start at int.MaxValue, so until Drained runs every measured
        // frame falls in the reload branch of Frame.
        _phase = Phase.Reloads;
        _clickFrame = UnityEngine.Time.frameCount;
        // For example, MarkClick at frame 500 and 10.20 s followed by Click in frame 500 gives a
        // click time of 10.20 s; a Click in frame 501 uses its own time instead.
        _clickAt = fromMark ? _markAt : UnityEngine.Time.realtimeSinceStartup;
        _dispatchFrame = _playableFrame = int.MaxValue;
        _reloadWorstMs = 0;
        _reloadWorstWhat = "";
        _tailWorstMs = 0;
        _room = "";
        _roomReload = false;
        _roomFrames = 0;
        _roomMs = 0;
    }

    /// <summary>Each frame after the click, with its wall time, the stage that ran, and what ran.</summary>
    internal static void Frame(float wallMs, ReloadCoordinator.ApplyStage stage, string ran)
    {
        if (_phase == Phase.Idle)
            return;
        // The frame measured is taken as the one before the current frame count, so a call in the
        // click's own frame is skipped.
        int gap = UnityEngine.Time.frameCount - 1;
        if (gap < _clickFrame)
            return;
        // The dispatch frame itself still counts toward the reloads; the phase test below keeps
        // the reload timeout from firing once Drained has moved the phase on.
        if (gap <= _dispatchFrame)
        {
            if (wallMs > _reloadWorstMs)
            {
                _reloadWorstMs = wallMs;
                _reloadWorstWhat = ran.Length > 0 ? $"stage {stage}, ran {ran}" : $"stage {stage}";
            }
            if (_phase == Phase.Reloads
                && UnityEngine.Time.realtimeSinceStartup - _clickAt > ReloadsMaxSec)
                End($"the reloads did not drain within {ReloadsMaxSec:F0} s");
        }
        else if (gap < _playableFrame)
        {
            // Frames after dispatch and before playable are summed as the room load; without a
            // room reload, playable is set in the dispatch frame, so this branch never runs.
            _roomFrames++;
            _roomMs += wallMs;
            if (UnityEngine.Time.realtimeSinceStartup - _dispatchAt > RoomLoadMaxSec)
                End($"click to dispatch {_dispatchAt - _clickAt:F1} s, then '{_room}' not "
                    + $"playable within {RoomLoadMaxSec:F0} s");
        }
        else
        {
            if (wallMs > _tailWorstMs)
                _tailWorstMs = wallMs;
            // For example, playable at 20.0 s ends the run on the first frame whose call comes at
            // 23.0 s or later.
            if (UnityEngine.Time.realtimeSinceStartup - _playableAt >= TailSec)
                End($"click to playable {_playableAt - _clickAt:F1} s "
                    + $"(click to dispatch {_dispatchAt - _clickAt:F1} s, "
                    + $"dispatch to playable {_playableAt - _dispatchAt:F1} s)");
        }
    }

    /// <summary>The dispatch finished; the reloads ran in the click and the drain frames after it.</summary>
    internal static void Drained(bool roomReload, string room = "")
    {
        // Only the first Drained after a Click is taken; later ones, or ones with no Click before
        // them, are ignored.
        if (_phase != Phase.Reloads)
            return;
        _dispatchFrame = UnityEngine.Time.frameCount;
        _dispatchAt = UnityEngine.Time.realtimeSinceStartup;
        _roomReload = roomReload;
        _room = room;
        if (roomReload)
            _phase = Phase.RoomLoad;
        else
            SetPlayable();
    }

    /// <summary>A room finished loading; time only counts once it is the room that was dispatched.</summary>
    internal static void Playable(string scene)
    {
        // A scene counts when it equals the dispatched room or continues it with an underscore:
        // for room Town, Town and Town_2 pass but Townhall does not.
        if (_phase != Phase.RoomLoad || scene == null || !scene.StartsWith(_room, StringComparison.Ordinal))
            return;
        if (scene.Length > _room.Length && scene[_room.Length] != '_')
            return;
        SetPlayable();
    }

    private static void SetPlayable()
    {
        _phase = Phase.Tail;
        _playableFrame = UnityEngine.Time.frameCount;
        _playableAt = UnityEngine.Time.realtimeSinceStartup;
    }

    private static void End(string wait)
    {
        _phase = Phase.Idle;
        string room = _roomReload ? $"yes, '{_room}'" : "no";
        Plugin.Logger.LogInfo("[ReloadTiming] apply total: " + wait + "; "
            + $"room reload: {room}; "
            + $"the longest frame of the reloads {_reloadWorstMs:F0} ms ({_reloadWorstWhat}); "
            + $"the room load {_roomFrames} frame(s), {_roomMs:F0} ms; "
            + $"the longest frame in the {TailSec:F0} s after playable {_tailWorstMs:F0} ms");
        VramInventory.AfterApply();
    }
}
