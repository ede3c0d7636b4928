using System;
using UnityEngine;

namespace Stitchwork.Util
{
    /// <summary>
    /// What Stitchwork actually spent each frame, measured on the frame rate the game
    /// really gets (1.3.23). Ten seconds after a scene loads, then every fifteen seconds,
    /// the frames seen since the last line are summarised in one verbose log line: the
    /// rate, the 1% low, the slowest frame, how many frames took over 33.3 ms, our own
    /// Update and LateUpdate with their parts, the worst sections, the open interface and
    /// the settings the frames are paced by. Without verbose logging the window is
    /// dropped unread.
    /// </summary>
    internal static class FrameWatch
    {
        internal static void OnSceneLoaded(string scene)
        {
            _scene = scene;
            _nextLine = Time.unscaledTime + FirstSec;
            Reset();
        }

        /// <summary>Once per frame: adds the last frame's timings to the window and logs the line when it is due.</summary>
        internal static void Tick()
        {
            // Nothing is gathered until the first scene has loaded.
            if (_nextLine < 0f) return;
            float wall = Stitchwork.GUI.DevProfiler.LastFrameWallMs;
            float update = Stitchwork.GUI.DevProfiler.LastUpdateMs;
            float late = Stitchwork.GUI.DevProfiler.LastLateUpdateMs;
            float uninit = Stitchwork.GUI.DevProfiler.LastUninitMs;
            float enforce = Stitchwork.GUI.DevProfiler.LastEnforceMs;
            // Frames past MaxFrames still count toward the rate and averages, but not toward the
            // 1% low or the worst frame. For example, 144 fps over 15 s is 2160 frames, which is
            // more than 2048.
            if (_frames < MaxFrames) _wall[_frames] = wall;
            _frames++;
            if (wall > SlowMs) _slow++;
            _updateMs += update; _lateMs += late; _uninitMs += uninit; _enforceMs += enforce;
            _updateMax = Math.Max(_updateMax, update); _lateMax = Math.Max(_lateMax, late);
            _uninitMax = Math.Max(_uninitMax, uninit); _enforceMax = Math.Max(_enforceMax, enforce);
            for (int i = 0; i < FrameSections.Count; i++)
                _partWorst[i] = Math.Max(_partWorst[i], FrameSections.Last[i]);
            for (int i = 0; i < FrameSections.OutCount; i++)
                _outWorst[i] = Math.Max(_outWorst[i], FrameSections.Out[i]);

            // the open interface: nothing, a panel, or a Dev Hub tab; a change within
            // the window is counted as a state of its own (-2)
            int ui = UiState();
            // A value of -1 means no state has been seen yet in this window.
            if (_ui == -1) _ui = ui;
            else if (_ui != ui) _ui = -2;

            float now = Time.unscaledTime;
            // Any window older than WindowSec is restarted while its line is not yet due. A logged
            // span is therefore normally the frames since the previous line.
            if (now - _windowStart > WindowSec && now < _nextLine) Reset();   // a stale window from a long pause
            if (now < _nextLine || _frames == 0) return;
            // Rescheduled and discarded without verbose logging, so the sort and the formatting
            // are skipped.
            if (!Log.VerboseEnabled) { _nextLine = now + RepeatSec; Reset(); return; }

            int count = Math.Min(_frames, MaxFrames);
            // Sorting in place loses the arrival order, which is fine because Reset follows.
            Array.Sort(_wall, 0, count);
            // For example, 900 frames give a tail of 9, and a 20 ms mean over those is a 1% low of
            // 50 fps. Under 200 frames the tail is one, the worst frame alone.
            int tail = Math.Max(1, count / 100);   // the slowest 1% of the window
            double low = 0; for (int i = count - tail; i < count; i++) low += _wall[i];
            float span = now - _windowStart;
            Log.Verbose($"[Frames] '{_scene}', open: {UiName(_ui)}: {_frames / span:F0} fps over {span:F1} s, 1% low {1000.0 / (low / tail):F0} fps, " +
                $"worst {_wall[count - 1]:F1} ms, {_slow} frame(s) over {SlowMs:F0} ms; " +
                $"Stitchwork Update {_updateMs / _frames:F2} (worst {_updateMax:F1}) ms, LateUpdate {_lateMs / _frames:F2} (worst {_lateMax:F1}) ms, " +
                $"of them uninit check {_uninitMs / _frames:F2} (worst {_uninitMax:F1}) ms, enforce {_enforceMs / _frames:F2} (worst {_enforceMax:F1}) ms; " +
                $"the worst part of our Update in each kind: {FrameSections.Top(_partWorst)} ms; " +
                $"of our panels: {FrameSections.TopOut(_outWorst)} ms; " +
                $"targetFrameRate {Application.targetFrameRate}, vSync {QualitySettings.vSyncCount}, " +
                $"refresh {Screen.currentResolution.refreshRateRatio.value:F0} Hz");
            _nextLine = now + RepeatSec;
            Reset();
        }

        private static void Reset()
        {
            _windowStart = Time.unscaledTime;
            _frames = _slow = 0; _updateMs = _lateMs = _uninitMs = _enforceMs = 0; _updateMax = _lateMax = _uninitMax = _enforceMax = 0;
            System.Array.Clear(_partWorst, 0, _partWorst.Length);
            System.Array.Clear(_outWorst, 0, _outWorst.Length);
            _ui = -1;
        }

        private static int UiState()
        {
            if (!Plugin.ShowDevHub)
                return Stitchwork.GUI.CanvasPackManager.IsVisible
                    ? 1
                    : Stitchwork.GUI.SettingsWindow.IsVisible
                        ? 2 : 0;
            // Dev Hub tabs start at 10 so they never collide with 0-2. A tab past the end of
            // HubTabs prints "?".
            return 10 + Plugin.DevHubTab;
        }

        private static string UiName(int ui) => ui switch
        {
            0 => "nothing",
            1 => "Pack Manager",
            2 => "Settings",
            -2 => "changed in the window",
            _ when ui >= 10 && ui - 10 < HubTabs.Length => "Dev Hub " + HubTabs[ui - 10],
            _ => "?",
        };

        private const float FirstSec = 10f;     // so a start's own hitch sits at the head of its line
        private const float RepeatSec = 15f;    // one line per fifteen seconds after that
        /// <summary>
        /// The longest a window may run before its line is due without being restarted.
        /// </summary>
        private const float WindowSec = RepeatSec;
        /// <summary>
        /// About one frame at 30 fps.
        /// </summary>
        private const float SlowMs = 33.3f;
        /// <summary>
        /// Capacity of _wall; later frames in a window are counted but not stored.
        /// </summary>
        private const int MaxFrames = 2048;

        private static float _nextLine = -1f;   // -1 until the first scene loads
        private static string _scene;
        private static float _windowStart;
        private static int _frames, _slow;
        private static double _updateMs, _lateMs, _uninitMs, _enforceMs;
        private static float _updateMax, _lateMax, _uninitMax, _enforceMax;
        private static readonly float[] _wall = new float[MaxFrames];
        private static readonly double[] _partWorst = new double[FrameSections.Count];
        private static readonly double[] _outWorst = new double[FrameSections.OutCount];
        private static int _ui = -1;

        private static readonly string[] HubTabs = { "Dashboard", "Graphics", "Text", "Video", "Audio", "Utilities" };
    }
}
