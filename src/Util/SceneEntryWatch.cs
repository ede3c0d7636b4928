/*
 * OnSceneLoaded arms a watch on one scene. OnSceneUnloaded for that scene disarms it, and so does
 * the scene reaching a playable state. Each Tick checks the armed scene against its deadline and,
 * separately, watches for game time stopped with no pause. Both checks share one report counter
 * and one next-report time, and these are reset only when a non-menu scene loads. GameManager
 * members are read by reflection, bound on the first Tick that finds a GameManager.
 */
using System.Reflection;
using System.Text;
using Stitchwork.Handlers;
using UnityEngine;

namespace Stitchwork.Util;

/// <summary>
/// Reports a scene load that leaves the player stuck where they arrived: a room whose
/// GameManager never reaches a playable state, or one that never appears at all, and game
/// time stopped with no pause. It only reports; it does not try to recover.
/// </summary>
internal static class SceneEntryWatch {
	internal static void OnSceneLoaded(string scene) {
		if (GameBridge.IsMenuSceneName(scene)) {
			// Loading a menu scene disarms the watch; a _loadedAt of -1 means nothing is watched.
			_loadedAt = -1f;
			return;
		}
		_scene = scene;
		// All timing uses unscaled time, which keeps advancing while Time.timeScale is 0, the case
		// this class watches for.
		_loadedAt = Time.unscaledTime;
		_nextReport = _loadedAt + StallSec;
		_reports = 0;
	}

	internal static void OnSceneUnloaded(string scene) {
		// An unload of any other scene leaves the watch armed.
		if (_loadedAt >= 0f && scene == _scene) _loadedAt = -1f;
	}

	internal static void Tick() {
		var gm = GameBridge.GameManagerOrNull;
		if (gm == null) {
			// Without a GameManager only the armed scene's deadline is checked; e.g. a scene
			// loaded at t=100 s is reported at 108, 118 and 128 s, and then no more.
			if (_loadedAt >= 0f && Time.unscaledTime >= _nextReport && _reports < MaxReports) {
				_reports++;
				_nextReport = Time.unscaledTime + RepeatSec;
				Plugin.Logger.LogWarning($"[SceneEntry] '{_scene}' {Time.unscaledTime - _loadedAt:F0} s after its load, and no GameManager.");
			}
			return;
		}
		Bind();
		// Time.timeScale == 0 in a game scene with the game not paused: the game may or may not
		// be playable underneath, so say what it is.
		if (Time.timeScale == 0f && GameBridge.IsInGameScene && (_gmPaused == null || !(bool)_gmPaused.GetValue(gm))) {
			// The first tick with time stopped only starts the timer; a report also needs
			// TimeStopSec to pass and a report slot still open.
			if (_timeStoppedSince < 0f) _timeStoppedSince = Time.unscaledTime;
			else if (Time.unscaledTime - _timeStoppedSince >= TimeStopSec && _reports < MaxReports && Time.unscaledTime >= _nextReport)
				Report(gm, $"game time stopped for {Time.unscaledTime - _timeStoppedSince:F0} s with no pause");
		} else _timeStoppedSince = -1f;
		if (_loadedAt < 0f) return;
		var state = State(gm);
		// Only these two state names count as playable, matched on the state value's ToString
		// text.
		if (state == "PLAYING" || state == "CUTSCENE") {
			Plugin.Logger.LogInfo($"[SceneEntry] '{_scene}' playable after {Time.unscaledTime - _loadedAt:F1} s "
				+ $"(state {state}, timeScale {Time.timeScale:0.##}).");
			_loadedAt = -1f;
			ApplyTotalWatch.Playable(_scene);
			VramInventory.AtRoom(_scene);
			return;
		}
		// A room held by the reload coordinator is not stalled; push the report back.
		if (ReloadCoordinator.RoomHeld) _nextReport = Time.unscaledTime + StallSec;
		if (Time.unscaledTime >= _nextReport && _reports < MaxReports)
			Report(gm, $"'{_scene}' not playable {Time.unscaledTime - _loadedAt:F0} s after its load");
	}

	private static void Report(GameManager gm, string why) {
		_reports++;
		// Every report uses one of MaxReports and moves the shared deadline RepeatSec ahead.
		_nextReport = Time.unscaledTime + RepeatSec;
		var b = new StringBuilder("[SceneEntry] " + why + ": state " + State(gm));
		b.Append($", paused={Get(_gmPaused, gm)}, inTransition={Get(_gmInTransition, gm)}, loading={Get(_gmLoading, gm)}")
			.Append($", timeSlowedCount={Get(_gmSlowed, gm)}, Time.timeScale={Time.timeScale:0.###}");
		b.Append("\n  ").Append(DescribeTime());
		b.Append("\n  ").Append(MenuReturnWatch.DescribeOrderedLoads());
		Plugin.Logger.LogWarning(b.ToString());
	}

	/// <summary>
	/// The TimeManager's own state: its time scales and its time-control entries. Bound by
	/// reflection, looked up in the assembly that holds GameManager.
	/// </summary>
	private static string DescribeTime() {
		if (_timeManager == null) return "TimeManager: not in this game build";
		// A field that is not found reads as null, which the interpolations below print as empty
		// text.
		object F(string name) => _timeManager.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
		var b = new StringBuilder("TimeManager: ");
		b.Append($"timeScale={F("_timeScale")} cameraShake={F("_cameraShakeTimeScale")} debug={F("_debugTimeScale")} ")
			.Append($"platformBackground={F("_platformBackgroundTimeScale")} cheatMenuOpen={F("_isCheatMenuOpen")}");
		if (F("_timeControlInstances") is System.Collections.IList list) {
			b.Append($"; {list.Count} time-control entr{(list.Count == 1 ? "y" : "ies")}");
			foreach (var entry in list) {
				var t = entry.GetType();
				// Entries are read by property name, and a missing property prints as empty.
				b.Append($" [{t.GetProperty("TimeScale")?.GetValue(entry)} {t.GetProperty("ControlType")?.GetValue(entry)}]");
			}
		}
		return b.ToString();
	}

	private static string State(GameManager gm) {
		// The GameState property is preferred, and the field is bound only when that property is
		// missing. The result is "?" when neither exists or the value is null.
		var v = _gmState != null ? _gmState.GetValue(gm) : _gmStateField?.GetValue(gm);
		return v?.ToString() ?? "?";
	}

	/// <summary>
	/// A member that was not bound is null, matches the discard arm, and reads as "?".
	/// </summary>
	private static object Get(MemberInfo m, object o) => m switch {
		FieldInfo f => f.GetValue(o),
		PropertyInfo p => p.GetValue(o),
		_ => "?",
	};

	private static void Bind() {
		// Binding runs once; members that do not exist stay null and are handled where they are
		// read.
		if (_bound) return;
		_bound = true;
		var t = typeof(GameManager);
		const BindingFlags Priv = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
		_gmState = t.GetProperty("GameState", Priv);
		_gmStateField = _gmState == null ? t.GetField("gameState", Priv) : null;
		_gmInTransition = t.GetProperty("IsInSceneTransition", Priv);
		_gmPaused = t.GetField("isPaused", Priv);
		_gmLoading = t.GetField("isLoading", Priv);
		_gmSlowed = t.GetField("timeSlowedCount", Priv);
		_timeManager = t.Assembly.GetType("TimeManager");
	}

	/// <summary>
	/// A value of -1 means not running, for both the armed scene and the stopped-time timer.
	/// </summary>
	private static float _loadedAt = -1f, _timeStoppedSince = -1f;

	/// <summary>The thresholds are loose on purpose — a slow room legitimately sits in the loading states.</summary>
	private const float StallSec = 8f, RepeatSec = 10f, TimeStopSec = 5f;

	/// <summary>Three reports — the first, then two repeats — not a steady drip.</summary>
	private const int MaxReports = 3;

	private static string _scene;
	private static float _nextReport;
	private static int _reports;

	private static bool _bound;
	private static PropertyInfo _gmState, _gmInTransition;
	private static FieldInfo _gmStateField, _gmPaused, _gmLoading, _gmSlowed;
	private static System.Type _timeManager;
}
