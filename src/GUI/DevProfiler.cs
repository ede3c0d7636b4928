/*
 * The dev hub's performance probe. Plugin.Update opens each frame (FrameStart) and closes its own
 * Update (UpdateDone); from these it keeps the last frame's wall
 * time, Stitchwork's share of it, the collects the frame saw and why, a ring of recent frames for
 * FrameGraph, and a log of the frames whose Stitchwork time passed the spike threshold. Timed
 * operations (StartOp/StopOp) nest, and each name keeps its count, total and worst time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Stitchwork.GUI
{
    internal static class DevProfiler
    {
        /// <summary>Stitchwork time in one frame, in ms, from which a frame is logged as a spike.</summary>
        private const float SpikeMs = 5f;
        private const int RingSize = 120, SpikeLogSize = 50;
        internal const int HeapCaptureSeconds = 10;
        internal const int GcStallThresholdMs = 50;

        private static readonly double MsPerTick = 1000.0 / Stopwatch.Frequency;

        internal static float LastFrameWallMs { get; private set; }
        internal static float LastUpdateMs { get; private set; }
        internal static float LastLateUpdateMs { get; private set; }
        internal static float LastUninitMs => (float)FrameSections.Last[FrameSections.Uninit];
        internal static float LastEnforceMs { get; private set; }

        /// <summary>The time the frame's recolour enforcement took (Plugin.LateUpdate).</summary>
        internal static void NoteEnforce(float ms) => LastEnforceMs = ms;
        internal static int LastFrameCollects { get; private set; }
        internal static string LastFrameCollectReason { get; private set; }
        internal static string LastFrameCollectNote { get; private set; }
        internal static float WorstFrameMs { get; private set; }
        internal static float Fps { get; private set; }
        internal static bool PanelShown { get; set; }
        /// <summary>The refresh the lever is being dragged to, NaN when it is not held.</summary>
        internal static float UninitDragValue { get; set; } = float.NaN;
        internal static bool HeapCaptureActive => _heapCaptureEnd > 0f;
        internal static bool GcStallBusy { get; private set; }
        internal static int SpikeCount => _spikes.Count;
        /// <summary>True while a collect this frame already has a name.</summary>
        internal static bool HasCollectLabel => _collectLabel != null;

        private static readonly float[] _ringMs = new float[RingSize];
        private static readonly bool[] _ringSpike = new bool[RingSize];
        private static int _ringCount, _ringNext;
        private static readonly List<string> _spikes = new List<string>();
        private static readonly Stack<long> _ops = new Stack<long>();
        private static readonly Dictionary<string, (int Count, double Total, double Worst, long Heap)> _opStats =
            new Dictionary<string, (int, double, double, long)>();
        private static long _updateStart;
        private static int _collectsAtFrame = -1;
        private static string _collectLabel;
        private static float _heapCaptureEnd;
        private static long _heapCaptureStart, _heapCapturePeak;
        private static string _heapCaptureResult;
        private static string _lastStall;
        private static int _frames;
        private static double _frameMsSum;

        /// <summary>Called first in Plugin.Update: closes the last frame and opens this one.</summary>
        internal static void FrameStart()
        {
            int collects = GC.CollectionCount(0);
            LastFrameWallMs = Time.unscaledDeltaTime * 1000f;
            LastFrameCollects = _collectsAtFrame < 0 ? 0 : collects - _collectsAtFrame;
            _collectsAtFrame = collects;
            if (LastFrameCollects > 0)
            {
                LastFrameCollectReason = _collectLabel ?? "unexpected";
                LastFrameCollectNote = $"{LastFrameCollects} GC collect(s), {LastFrameCollectReason}";
                if (GcStallBusy && LastFrameWallMs >= GcStallThresholdMs)
                {
                    GcStallBusy = false;
                    _lastStall = $"{LastFrameWallMs:F0} ms frame with {LastFrameCollectNote}";
                    Plugin.Logger?.LogInfo("[DevProfiler] GC stall caught: " + _lastStall);
                }
            }
            else LastFrameCollectReason = LastFrameCollectNote = null;
            _collectLabel = null;

            float ours = LastUpdateMs + LastLateUpdateMs;
            bool spike = ours >= SpikeMs;
            if (_frames > 0)
            {
                _ringMs[_ringNext] = LastFrameWallMs;
                _ringSpike[_ringNext] = spike;
                _ringNext = (_ringNext + 1) % RingSize;
                _ringCount = Math.Min(_ringCount + 1, RingSize);
                WorstFrameMs = Math.Max(WorstFrameMs, LastFrameWallMs);
                _frameMsSum += LastFrameWallMs;
                Fps = _frameMsSum > 0 ? (float)(1000.0 * _frames / _frameMsSum) : 0f;
                if (spike)
                {
                    if (_spikes.Count == SpikeLogSize) _spikes.RemoveAt(0);
                    _spikes.Add($"{Time.realtimeSinceStartup:F1} s: {ours:F1} ms (Update {LastUpdateMs:F1}, LateUpdate {LastLateUpdateMs:F1}) in {SceneManager.GetActiveScene().name}");
                }
            }
            _frames++;
            if (HeapCaptureActive)
            {
                _heapCapturePeak = Math.Max(_heapCapturePeak, GC.GetTotalMemory(false));
                if (Time.realtimeSinceStartup >= _heapCaptureEnd)
                {
                    _heapCaptureEnd = 0f;
                    long end = GC.GetTotalMemory(false);
                    _heapCaptureResult = $"{HeapCaptureSeconds} s capture: {Mb(_heapCaptureStart)} to {Mb(end)}, peak {Mb(_heapCapturePeak)}";
                }
            }
            _updateStart = Stopwatch.GetTimestamp();
        }

        internal static void UpdateDone() => LastUpdateMs = (float)((Stopwatch.GetTimestamp() - _updateStart) * MsPerTick);

        internal static void StartOp() => _ops.Push(Stopwatch.GetTimestamp());

        /// <summary>Closes the innermost StartOp; books and returns its time in ms.</summary>
        internal static float StopOp(string name)
        {
            if (_ops.Count == 0) return 0f;
            double ms = (Stopwatch.GetTimestamp() - _ops.Pop()) * MsPerTick;
            _opStats.TryGetValue(name, out var s);
            _opStats[name] = (s.Count + 1, s.Total + ms, Math.Max(s.Worst, ms), s.Heap);
            return (float)ms;
        }

        /// <summary>Names the collect a caller is about to cause, so this frame's note says why.</summary>
        internal static void MarkExpectedCollect(string label) => _collectLabel = label;

        internal static long SnapshotHeapBytes() => GC.GetTotalMemory(false);

        /// <summary>Books the heap growth since <paramref name="before"/> to an operation; shrinking is not booked.</summary>
        internal static void AddOpPositiveNetHeapDelta(string name, long before)
        {
            long delta = GC.GetTotalMemory(false) - before;
            if (delta <= 0) return;
            _opStats.TryGetValue(name, out var s);
            _opStats[name] = (s.Count, s.Total, s.Worst, s.Heap + delta);
        }

        /// <summary>Copies the recent frames, oldest first; returns how many.</summary>
        internal static int CopyFrames(float[] ms, bool[] spike)
        {
            int n = Math.Min(_ringCount, Math.Min(ms.Length, spike.Length));
            for (int i = 0; i < n; i++)
            {
                int at = (_ringNext - n + i + RingSize) % RingSize;
                ms[i] = _ringMs[at];
                spike[i] = _ringSpike[at];
            }
            return n;
        }

        internal static (string, Color) HeapLine()
        {
            long heap = GC.GetTotalMemory(false);
            return (string.Format(Loc.T("Managed heap {0}"), Mb(heap)), heap > 1024L * 1024 * 1024 ? GUIHelper.ColWarn : GUIHelper.ColMuted);
        }

        internal static void FrameDetailLines(List<(string, Color)> lines)
        {
            lines.Clear();
            lines.Add(($"Frame {LastFrameWallMs:F1} ms, worst {WorstFrameMs:F1} ms, {Fps:F0} fps", GUIHelper.ColText));
            lines.Add(($"Stitchwork Update {LastUpdateMs:F2} ms, LateUpdate {LastLateUpdateMs:F2} ms", GUIHelper.ColMuted));
            for (int i = 0; i < FrameSections.Count; i++)
                if (FrameSections.Last[i] >= 0.01) lines.Add(($"  {FrameSections.Names[i]}: {FrameSections.Last[i]:F2} ms", GUIHelper.ColFaint));
            if (LastFrameCollectNote != null) lines.Add((LastFrameCollectNote, GUIHelper.ColWarn));
        }

        internal static void SpikeLines(List<(string, Color)> lines)
        {
            lines.Clear();
            for (int i = _spikes.Count - 1; i >= 0; i--) lines.Add((_spikes[i], GUIHelper.ColWarn));
        }

        internal static void MemoryLines(List<(string, Color)> lines)
        {
            lines.Clear();
            lines.Add(($"Managed heap {Mb(GC.GetTotalMemory(false))}", GUIHelper.ColText));
            lines.Add(($"Collects: gen0 {GC.CollectionCount(0)}, gen1 {GC.CollectionCount(1)}, gen2 {GC.CollectionCount(2)}", GUIHelper.ColMuted));
            if (HeapCaptureActive) lines.Add(("Heap capture running", GUIHelper.ColFaint));
            if (_heapCaptureResult != null) lines.Add((_heapCaptureResult, GUIHelper.ColMuted));
            if (_lastStall != null) lines.Add(("Last GC stall: " + _lastStall, GUIHelper.ColWarn));
        }

        internal static void SceneLines(List<(string, Color)> lines)
        {
            lines.Clear();
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene s = SceneManager.GetSceneAt(i);
                lines.Add(($"{s.name}: {s.rootCount} root objects", GUIHelper.ColText));
            }
        }

        internal static void AssetLines(List<(string, Color)> lines)
        {
            lines.Clear();
            lines.Add(($"Textures {Resources.FindObjectsOfTypeAll<Texture2D>().Length}, render textures {Resources.FindObjectsOfTypeAll<RenderTexture>().Length}", GUIHelper.ColText));
            lines.Add(($"Audio clips {Resources.FindObjectsOfTypeAll<AudioClip>().Length}", GUIHelper.ColMuted));
        }

        internal static void AdvancedLines(List<(string, Color)> lines)
        {
            lines.Clear();
            foreach (var kv in _opStats.OrderByDescending(kv => kv.Value.Total))
                lines.Add(($"{kv.Key}: {kv.Value.Count}x, {kv.Value.Total:F1} ms total, worst {kv.Value.Worst:F1} ms" +
                           (kv.Value.Heap > 0 ? $", heap +{Mb(kv.Value.Heap)}" : ""), GUIHelper.ColMuted));
        }

        internal static void ResetStats()
        {
            WorstFrameMs = 0f;
            _frames = 0;
            _frameMsSum = 0;
            _ringCount = _ringNext = 0;
            _opStats.Clear();
        }

        internal static void ClearSpikes() => _spikes.Clear();

        internal static void ForceCollectNow()
        {
            MarkExpectedCollect("dev hub");
            GC.Collect();
        }

        internal static void ReloadAllSprites() => Handlers.SpriteLoader.Reload();

        internal static void ReloadAudio() => Handlers.AudioHandler.Reload();

        internal static void ReloadText() => Handlers.DialogueHandler.ReloadIfChanged();

        /// <summary>Writes the loaded scenes' object trees to the log.</summary>
        internal static void LogHierarchy()
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene s = SceneManager.GetSceneAt(i);
                sb.AppendLine("[Hierarchy] " + s.name);
                foreach (GameObject root in s.GetRootGameObjects()) Append(sb, root.transform, 1);
            }
            Plugin.Logger.LogInfo(sb.ToString());
        }

        private static void Append(System.Text.StringBuilder sb, Transform t, int depth)
        {
            sb.Append(' ', depth * 2).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (inactive)").AppendLine();
            for (int i = 0; i < t.childCount; i++) Append(sb, t.GetChild(i), depth + 1);
        }

        internal static void ToggleUninitCheck() => Plugin.Config.DisableUninitCheck = !Plugin.Config.DisableUninitCheck;

        internal static void SetUninitRefresh(float seconds) => Plugin.Config.UninitCheckCacheRefreshSeconds = seconds;

        internal static void CaptureHeapWindow()
        {
            if (HeapCaptureActive) return;
            _heapCaptureStart = _heapCapturePeak = GC.GetTotalMemory(false);
            _heapCaptureEnd = Time.realtimeSinceStartup + HeapCaptureSeconds;
        }

        internal static void ToggleGcStallCapture() => GcStallBusy = !GcStallBusy;

        private static string Mb(long bytes) => (bytes / (1024.0 * 1024.0)).ToString("F1") + " MB";
    }
}
