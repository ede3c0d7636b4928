using System.Diagnostics;
using UnityEngine;

namespace Stitchwork.Util;

/// <summary>
/// The foreground swap's per-frame time budget, shared across surfaces.
///
/// The window restarts on each new frame. Every surface that reloads in slices draws from the same window rather than each
/// holding its own, so their costs add up against one limit: the configured milliseconds, clamped to 4..60.
/// </summary>
internal static class SliceClock
{
    private static readonly Stopwatch Clock = new();
    private static int  _frame = -1;
    private static int  _workFrame = -1;
    private static double _workMs;

    /// <summary>
    /// Main-thread decode work recorded in the current frame, kept apart from the budget window above.
    /// </summary>
    internal static void AddWork(double ms)
    {
        if (Time.frameCount != _workFrame) { _workFrame = Time.frameCount; _workMs = 0; }
        _workMs += ms;
    }

    /// <summary>
    /// Any frame but the last one recorded reads as no work.
    /// </summary>
    internal static double WorkMs(int frame) => _workFrame == frame ? _workMs : 0;

    internal static bool Spent
    {
        get
        {
            // The window starts at the first read of Spent in a frame, so work before that read is
            // not counted.
            if (Time.frameCount != _frame)
            {
                _frame = Time.frameCount;
                Clock.Restart();
            }
            // A configured value of 0 gives 4 ms, and 100 gives 60 ms.
            return Clock.ElapsedMilliseconds >= Mathf.Clamp(Plugin.Config.SlicedReloadBudgetMs, 4, 60);
        }
    }
}
