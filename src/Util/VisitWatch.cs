/*
 * Splits each stay in a scene into five parts: the room's own frames, the entry period, pack
 * applies, scene loading and unfocused time. It writes one summary line when the next scene
 * arrives. OnSceneLoaded only records the new scene. Tick, run once per frame, adds the frame to
 * the current visit; when a scene is pending, it writes the old visit's line and resets every
 * counter through Begin. Only the room's own frames feed the histogram, the threshold counts and
 * the Update timings, while heap change and collects count on every frame.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Stitchwork.GUI;
using Stitchwork.Handlers;
using UnityEngine;

namespace Stitchwork.Util
{
    /// <summary>
    /// What one stay in a room cost: its frame times split into the room's own, its entry, pack
    /// applies, the exit and load, and unfocused time, with the heap's growth and the collects.
    /// Written to Log.txt when a room frame stalled outside the menus, or when verbose logging
    /// is on.
    /// </summary>
    internal static class VisitWatch
    {
        /// <summary>
        /// Holds whether the previous frame had focus, so the first focused frame after returning
        /// still counts as unfocused.
        /// </summary>
        static bool _hadFocus = true;

        const float EntrySec = 5f;
        const float StallMs = 100f;
        const float BinMs = 0.5f;
        const int Bins = 500;   // 250 ms in BinMs steps; the 1% low reads off this histogram
        static string _scene;
        static string _nextScene;
        /// <summary>
        /// Frames before this unscaled time count as entry.
        /// </summary>
        static float _entryUntil;

        // The room's frames go into a 0.5 ms histogram, and its 1% low is read off it rather
        // than from a sort of every frame. A frame past it is folded into the spill's mean.
        static readonly Tally[] _parts =
            { new Tally(), new Tally(), new Tally(), new Tally(), new Tally() };
        static readonly int[] _bins = new int[Bins];
        static int _long, _over16, _over50, _over100;
        static double _longMs, _updateMs, _lateMs;
        static float _updateWorst, _lateWorst;
        static long _heapLast, _grown, _freed;
        static readonly Dictionary<string, (int Frames, float Worst)> _collects =
            new Dictionary<string, (int Frames, float Worst)>(StringComparer.Ordinal);

        /// <summary>The scene just loaded; the visit switches over on the next Tick.</summary>
        internal static void OnSceneLoaded(string scene) => _nextScene = scene;

        /// <summary>Called each frame: tallies the frame, and on a scene change writes the visit's line and starts the next.</summary>
        internal static void Tick()
        {
            // The heap is read every frame, even before the first visit, so the first frame of a
            // visit measures its change from the frame before.
            long heap = GC.GetTotalMemory(false);
            // The frame on which a new scene is reported is still counted for the old visit,
            // before that visit's line is written.
            if (_scene != null) AddFrame(heap);
            _heapLast = heap;
            if (_nextScene == null) return;

            if (_scene != null) WriteLine(_nextScene);
            Begin(_nextScene);
            _nextScene = null;
        }

        /// <summary>One painted frame: its wall time and the heap's move since the last.</summary>
        private static void AddFrame(long heap)
        {
            float ms = DevProfiler.LastFrameWallMs;
            bool focused = Application.isFocused;
            GameManager game = GameBridge.GameManagerOrNull;
            // The order settles overlaps: unfocused wins over an apply, an apply over entry, and
            // entry over a transition. A scene transition within the first five seconds therefore
            // counts as entry.
            var part = Part.Room;
            if (!focused || !_hadFocus) part = Part.NoFocus;
            else if (ReloadCoordinator.Stage != ReloadCoordinator.ApplyStage.None) part = Part.Apply;
            else if (Time.unscaledTime < _entryUntil) part = Part.Entry;
            else if (game != null && game.IsInSceneTransition) part = Part.Load;
            _hadFocus = focused;

            _parts[(int)part].Add(ms);
            if (part == Part.Room)
            {
                // Example: a 12.3 ms frame goes to bin 24, which covers 12.0 to 12.5 ms.
                int bin = (int)(ms / BinMs);
                // A frame of 250 ms or more doesn't fit a bin, so it goes into the spill's count
                // and sum instead.
                if (bin < Bins) _bins[bin]++;
                else { _long++; _longMs += ms; }
                if (ms > 16.7f) _over16++;
                if (ms > 50) _over50++;
                if (ms > StallMs) _over100++;

                float u = DevProfiler.LastUpdateMs, l = DevProfiler.LastLateUpdateMs;
                _updateMs += u; _lateMs += l;
                if (u > _updateWorst) _updateWorst = u;
                if (l > _lateWorst) _lateWorst = l;
            }

            long grew = heap - _heapLast;
            // A fall in the heap adds its size to _freed; no change adds nothing to either total.
            if (grew > 0) _grown += grew; else _freed -= grew;

            if (DevProfiler.LastFrameCollects > 0)
            {
                string reason = DevProfiler.LastFrameCollectReason ?? "?";
                _collects.TryGetValue(reason, out var c);
                // A new reason starts from (0, 0). Frames adds the collects counted this frame,
                // and Worst keeps the slowest frame that had one.
                _collects[reason] = (c.Frames + DevProfiler.LastFrameCollects, Math.Max(c.Worst, ms));
            }
        }

        private static void Begin(string scene)
        {
            _scene = scene;
            _entryUntil = Time.unscaledTime + EntrySec;
            // Clearing resets each Tally to all zeros.
            Array.Clear(_parts, 0, _parts.Length);
            Array.Clear(_bins, 0, Bins);
            _over100 = _over50 = _over16 = _long = 0;
            _lateMs = _updateMs = _longMs = 0;
            _updateWorst = _lateWorst = 0;
            _grown = _freed = 0;
            _collects.Clear();
        }

        /// <summary>The mean of the slowest 1% of frames, off the histogram.</summary>
        private static double WorstPercentMs(int frames)
        {
            // n is 1% of the frames, at least 1. Example: with 1000 frames n is 10. If two spilled
            // frames average 300 ms, they count first, and the other eight come from the highest
            // non-empty bins, each valued at its bin's middle.
            int n = Math.Max(1, frames / 100), left = n; double sum = 0;
            int take = Math.Min(left, _long);
            if (take > 0) { sum += _longMs / _long * take; left -= take; }   // the spill's mean
            for (int b = Bins - 1; b >= 0 && left > 0; b--)
            {
                take = Math.Min(left, _bins[b]);
                sum += (b + 0.5) * BinMs * take;   // the bin's middle
                left -= take;
            }
            return sum / n;
        }

        private static void WriteLine(string nextScene)
        {
            Tally room = _parts[(int)Part.Room];

            // Only a stall outside the menus is logged as info; anything else only when verbose.
            bool interesting = room.Worst >= StallMs && !GameBridge.IsMenuSceneName(_scene);
            if (!interesting && !Log.VerboseEnabled) return;

            double seconds = 0;
            // Summing all five parts makes the visit length include unfocused and loading time.
            foreach (Tally p in _parts) seconds += p.Ms / 1000;
            var sb = new StringBuilder(512);
            sb.Append($"[Visit] '{_scene}' {seconds:F1} s: ");

            if (room.Frames > 0)
            {
                // fps is frames divided by seconds. The 1% low turns the mean of the slowest 1%
                // into fps, so a 40 ms mean reads as 25 fps.
                sb.Append($"room {room.Ms / 1000:F1} s, {room.Frames} frame(s), {room.Frames / (room.Ms / 1000):F0} fps, " +
                    $"1% low {1000 / WorstPercentMs(room.Frames):F0} fps, worst {room.Worst:F1} ms, " +
                    $"over 16.7/33/50/{StallMs:F0} ms: {_over16}/{room.Over33}/{_over50}/{_over100}; " +
                    $"Stitchwork Update {_updateMs / room.Frames:F2} (worst {_updateWorst:F1}) ms, " +
                    $"LateUpdate {_lateMs / room.Frames:F2} (worst {_lateWorst:F1}) ms");
            }
            else sb.Append("room: no frame");

            AppendPart(sb, "entry", Part.Entry);
            AppendPart(sb, "apply", Part.Apply);
            AppendPart(sb, "exit and load of '" + nextScene + "'", Part.Load);
            AppendPart(sb, "no focus", Part.NoFocus);

            sb.Append("; collects:");
            if (_collects.Count == 0) sb.Append(" none");
            bool first = true;
            foreach (var kv in _collects)
            {
                sb.Append(first ? " " : ", ")
                    .Append($"{kv.Key} {kv.Value.Frames} (worst frame {kv.Value.Worst:F1} ms)");
                first = false;
            }
            // Shifting right by 20 gives whole megabytes, truncated; the growth rate is taken over
            // the visit's full length.
            sb.Append($"; heap grown {_grown >> 20} MB, freed {_freed >> 20} MB" +
                (seconds > 0 ? $" ({_grown / 1048576.0 / seconds:F1} MB/s grown)" : "") +
                $"; vSync {QualitySettings.vSyncCount}, targetFrameRate {Application.targetFrameRate}, " +
                $"refresh {Screen.currentResolution.refreshRateRatio.value:F0} Hz");

            if (interesting) Plugin.Logger.LogInfo(sb.ToString());
            else Log.Verbose(sb.ToString());
        }

        private static void AppendPart(StringBuilder sb, string name, Part part)
        {
            Tally p = _parts[(int)part];
            // A part with no frames is left out of the line.
            if (p.Frames == 0) return;
            sb.Append($"; {name}: {p.Ms / 1000:F1} s, {p.Frames} frame(s), worst {p.Worst:F0} ms, {p.Over33} over 33 ms");
        }

        enum Part
        {
            Room,      // the room's own frames, the clock's number
            Entry,     // its first five seconds
            Apply,     // while a pack reload is in progress
            Load,      // losing the old room and reading the new: the game's scene-transition flag
            NoFocus,   // alt-tabbed away
        }

        /// <summary>A part's frames; folded one at a time.</summary>
        private struct Tally
        {
            public int Frames, Over33;
            public double Ms;
            public float Worst;
            public void Add(float ms)
            {
                Frames++; Ms += ms;
                // Every part gets this coarse slow-frame count, because the finer counters and the
                // histogram cover room frames only.
                if (ms > 33.3f) Over33++;
                if (ms > Worst) Worst = ms;
            }
        }
    }
}
