using System;
using System.Reflection;
using UnityEngine;

namespace Stitchwork.Util;

/// <summary>
/// Reports a game scene that finishes loading without becoming playable, and game time that stops with no pause.
///
/// A scene counts as playable once the GameManager's state is PLAYING or CUTSCENE. The first report comes 8 s after the load,
/// further ones every 10 s, at most three per load. Nothing is said while things go as expected.
/// </summary>
internal static class SceneEntryWatch
{
    private const float StallSec = 8f;
    private const float RepeatSec = 10f;
    private const float TimeStopSec = 5f;
    private const int MaxReports = 3;

    private static string _scene;
    private static float _loadedAt = -1f;
    private static float _nextReport;
    private static int _reports;
    private static float _timeStoppedSince = -1f;

    internal static void OnSceneLoaded(string scene)
    {
        // A menu scene is not watched, and loading one also ends the watch of any earlier scene.
        if (GameBridge.IsMenuSceneName(scene)) { _loadedAt = -1f; return; }
        _scene       = scene;
        _loadedAt    = Time.unscaledTime;
        // A scene loaded at 100 s gets its first report no earlier than 108 s.
        _nextReport  = _loadedAt + StallSec;
        _reports     = 0;
    }

    internal static void Tick()
    {
        var gm = GameBridge.GameManagerOrNull;
        if (gm == null)
        {
            // With no GameManager, the warning uses the same count and schedule as Report.
            if (_loadedAt >= 0f && Time.unscaledTime >= _nextReport && _reports < MaxReports)
            {
                _reports++;
                _nextReport = Time.unscaledTime + RepeatSec;
                Plugin.Logger.LogWarning($"[SceneEntry] '{_scene}' {Time.unscaledTime - _loadedAt:F0} s after its load, and no GameManager.");
            }
            return;
        }

        // Reflection lookups run once, after a GameManager first exists; members not found stay
        // null.
        Bind();

        // Zero time scale with GameManager.isPaused set is an ordinary pause; with it clear, the world is frozen and that is reported.
        if (Time.timeScale == 0f && GameBridge.IsInGameScene)
        {
            // If isPaused is not found, every zero time scale counts as stopped time.
            if (_gmPaused == null || !(bool)_gmPaused.GetValue(gm))
            {
                // The first stopped frame only marks the start, so a report needs 5 s of
                // continuous stop. These reports share the limit of three per load.
                if (_timeStoppedSince < 0f) _timeStoppedSince = Time.unscaledTime;
                else if (Time.unscaledTime - _timeStoppedSince >= TimeStopSec && _reports < MaxReports && Time.unscaledTime >= _nextReport)
                    Report(gm, $"game time stopped for {Time.unscaledTime - _timeStoppedSince:F0} s with no pause");
            }
            else _timeStoppedSince = -1f;
        }
        else _timeStoppedSince = -1f;

        // The time-stop check above runs even when no load is being watched.
        if (_loadedAt < 0f) return;
        var state = State(gm);
        if (state == "PLAYING" || state == "CUTSCENE")
        {
            // A scene that enters a cutscene is playable too; a failed load reaches neither state.
            Plugin.Logger.LogInfo($"[SceneEntry] '{_scene}' playable after {Time.unscaledTime - _loadedAt:F1} s " + $"(state {state}, timeScale {Time.timeScale:0.##}).");
            // Ending the watch here stops stall reports until the next non-menu load.
            _loadedAt = -1f;
            return;
        }
        // Reports repeat 10 s apart, for example at 8, 18 and 28 s after the load, then stop.
        if (Time.unscaledTime >= _nextReport && _reports < MaxReports)
            Report(gm, $"'{_scene}' not playable {Time.unscaledTime - _loadedAt:F0} s after its load");
    }

    private static void Report(GameManager gm, string why)
    {
        _reports++;
        _nextReport = Time.unscaledTime + RepeatSec;
        var sb = new System.Text.StringBuilder($"[SceneEntry] {why}: state {State(gm)}");
        sb.Append($", paused={Get(_gmPaused, gm)}, inTransition={Get(_gmInTransition, gm)}, loading={Get(_gmLoading, gm)}")
          .Append($", timeSlowedCount={Get(_gmSlowed, gm)}, Time.timeScale={Time.timeScale:0.###}");
        sb.Append("\n  ").Append(DescribeTime());
        sb.Append("\n  ").Append(MenuReturnWatch.DescribeOrderedLoads());
        Plugin.Logger.LogWarning(sb.ToString());
    }

    // The TimeManager's static time-scale fields and its list of time-control instances, read by reflection.
    private static string DescribeTime()
    {
        object F(string name) =>
            _timeManager.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)?.GetValue(null);

        // This check comes before any call to F, which dereferences _timeManager.
        if (_timeManager == null) return "TimeManager: not in this game build";
        var sb = new System.Text.StringBuilder("TimeManager: ");
        sb.Append($"timeScale={F("_timeScale")} cameraShake={F("_cameraShakeTimeScale")} debug={F("_debugTimeScale")} ")
          .Append($"platformBackground={F("_platformBackgroundTimeScale")} cheatMenuOpen={F("_isCheatMenuOpen")}");
        if (F("_timeControlInstances") is System.Collections.IList list)
        {
            // A property that is not found prints empty rather than ending the report.
            sb.Append($"; {list.Count} time-control entr{(list.Count == 1 ? "y" : "ies")}");
            foreach (var entry in list)
            {
                var type = entry.GetType();
                sb.Append($" [{type.GetProperty("TimeScale")?.GetValue(entry)} {type.GetProperty("ControlType")?.GetValue(entry)}]");
            }
        }
        return sb.ToString();
    }

    private static string State(GameManager gm)
    {
        // The property is preferred, and the field is looked up only when the property is missing.
        // When neither exists, this returns "?".
        var v = _gmState != null ? _gmState.GetValue(gm) : _gmStateField?.GetValue(gm);
        return v?.ToString() ?? "?";
    }

    /// <summary>
    /// A member not found prints as "?".
    /// </summary>
    private static object Get(MemberInfo m, object o)
        => m is FieldInfo f ? f.GetValue(o) : m is PropertyInfo p ? p.GetValue(o) : "?";

    private static bool _bound;
    private static PropertyInfo _gmState, _gmInTransition;
    private static FieldInfo    _gmStateField, _gmPaused, _gmLoading, _gmSlowed;
    private static Type         _timeManager;

    private static void Bind()
    {
        if (_bound) return;
        // The flag is set before the lookups, so members that are not found are not searched for
        // again on every tick.
        _bound = true;
        var gmType = typeof(GameManager);
        _gmState        = gmType.GetProperty("GameState", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        _gmStateField   = _gmState == null ? gmType.GetField("gameState", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) : null;
        _gmInTransition = gmType.GetProperty("IsInSceneTransition", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        _gmPaused       = gmType.GetField("isPaused", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        _gmLoading      = gmType.GetField("isLoading", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        _gmSlowed       = gmType.GetField("timeSlowedCount", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        // TimeManager is looked up in the game's assembly; it stays null where that build has none.
        _timeManager    = gmType.Assembly.GetType("TimeManager");
    }
}
