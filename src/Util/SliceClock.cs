/*
 * Keeps two per-frame tallies, each reset on its first use in a new frame: the upscale
 * milliseconds that AddWork adds, and a stopwatch that Spent restarts and compares against the
 * budget.
 */
using System.Diagnostics;
using Stitchwork.Handlers;
using UnityEngine;

namespace Stitchwork.Util;

/// <summary>
/// Per-frame time budget for the incremental scene passes, and the upscale work spent in the
/// current frame.
/// </summary>
internal static class SliceClock {
	private static readonly Stopwatch Clock = new();
	private static int _frame = -1;

	/// <summary>Upscale work spent in the current frame, in milliseconds.</summary>
	private static int _workFrame = -1;
	private static double _workMs;
	internal static void AddWork(double ms) {
		if (Time.frameCount != _workFrame) {
			_workFrame = Time.frameCount;
			_workMs = 0;
		}
		_workMs += ms;
	}
	/// <summary>
	/// Asking about any frame other than the last one AddWork touched gives 0.
	/// </summary>
	internal static double WorkMs(int frame) => frame == _workFrame ? _workMs : 0;

	internal static bool Spent {
		get {
			// The stopwatch starts at the first read of Spent in a frame, so time spent before
			// that read is not counted.
			if (Time.frameCount != _frame) {
				_frame = Time.frameCount;
				Clock.Restart();
			}
			// While a room is held the budget is 60 ms; otherwise the configured budget,
			// clamped to 4–60 ms.
			return Clock.ElapsedMilliseconds >= (ReloadCoordinator.RoomHeld ? 60 : Mathf.Clamp(Plugin.Config.SlicedReloadBudgetMs, 4, 60));
		}
	}
}
