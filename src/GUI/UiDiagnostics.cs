using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Stitchwork.Handlers;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Stitchwork.GUI;

// The UI's health monitor: keeps a trail of UI events in a ring buffer, checks
// the UI's health once a second (root canvas, font, EventSystem and its focus,
// a stuck text field, missing panels), probes every click on a panel, and logs
// a snapshot (rate-limited) whenever a check trips or a Stitchwork error is
// logged. A line also marks the moment a failure clears.
internal static class UiDiagnostics
{
    /// <summary>
    /// The ring keeps the latest 512 notes; older ones are overwritten.
    /// </summary>
    private const int Cap = 512;
    /// <summary>
    /// Snapshots that are not forced are at least 30 seconds apart.
    /// </summary>
    private const float DumpGap = 30f;

    private static readonly string[] _ring = new string[Cap];
    private static int _count;
    /// <summary>
    /// Far in the past, so the first snapshot is never held back by the gap: at t = 5, 5 - (-999) =
    /// 1004.
    /// </summary>
    private static float _lastDump = -999f;
    private static float _nextCheck;
    private static float _lastInput;
    /// <summary>
    /// -1 means no text field holds the focus.
    /// </summary>
    private static float _focusSince = -1f;
    private static float _lastKeyNote = -999f;
    private static bool _init;
    private static bool _inDump;
    /// <summary>
    /// A canvas, EventSystem or font counts as lost only after it has been seen once. Startup,
    /// before they exist, reports nothing.
    /// </summary>
    private static bool _canvasSeen, _esSeen, _fontSeen;
    private static Text _sample;
    private static int _exceptions;
    private static string _lastException;
    private static string _gameLang;

    private static readonly List<RaycastResult> _hits = new();
    private static readonly Dictionary<string, string> _fails = new(StringComparer.Ordinal);

    internal static void Init()
    {
        // Guards against subscribing the log handler twice.
        if (_init) return;
        _init = true;
        Application.logMessageReceived += OnUnityLog;
        Note("diagnostics on");
    }

    internal static void Note(string what)
    {
        // Slot is _count modulo Cap: the 513th note (_count 512) overwrites slot 0.
        _ring[_count % Cap] = $"{Time.realtimeSinceStartup,8:F1}s f{Time.frameCount} {what}";
        _count++;
    }

    // Note the game's language the moment it changes, and run the health
    // checks right away.
    internal static void GameLanguageChanged()
    {
        string now = DialogueHandler.CurrentLangCode;
        // A repeated call with the same code notes and logs nothing.
        if (now == _gameLang) return;
        string from = _gameLang ?? "(start)";
        _gameLang = now;
        Note($"game language {from} -> {now}");

        Plugin.Logger.LogInfo($"[Lang] The game's language: {from} -> {now}. " +
            $"UI font {FontState()}; root canvas {(FabricUI.IsReady ? "alive" : "absent")}.");
        _nextCheck = 0f; // look at it now, not a second from now
    }

    internal static void Tick()
    {
        // Input.anyKeyDown also fires for mouse buttons, so this is the last key or click.
        if (Input.anyKeyDown) _lastInput = Time.realtimeSinceStartup;
        // A click gets a probe of its own: the health checks below describe the
        // state, and this one records whether the click that just landed could
        // have reached the UI at all.
        if (Input.GetMouseButtonDown(0)) ProbeClick();

        // At most one check per second of real time, whatever the time scale.
        if (Time.realtimeSinceStartup < _nextCheck) return;
        _nextCheck = Time.realtimeSinceStartup + 1f;
        Check();
    }

    private static void Check()
    {
        // Survey the root canvas. Each failure is reported when it appears and
        // again only when it changes or clears.
        Canvas root = FabricUI.IsReady ? FabricUI.RootCanvas : null;
        if (root != null) _canvasSeen = true;
        Part("canvas",
            _canvasSeen && (root == null || !root.enabled || !root.gameObject.activeInHierarchy)
                ? $"the root canvas is {(root == null ? "destroyed" : !root.enabled ? "disabled" : "inactive")}"
                : null);

        // Picks a sample label again when the old one is destroyed or no longer under the current
        // root canvas.
        if (root != null &&
            (_sample == null || !_sample.transform.IsChildOf(root.transform)))
            _sample = root.GetComponentInChildren<Text>(true);

        // The shared UI font, or failing that a sample label's font.
        string font = null;
        // Once the shared font has been seen, only its loss is reported. The sample label's font
        // is checked only while the shared font never appeared.
        if (FabricUI.UiFont != null) _fontSeen = true;
        else if (_fontSeen) font = $"the UI font is destroyed ({FabricUI.UiFontName})";
        else if (_sample != null && _sample.font == null)
            font = $"a label's font is destroyed ('{_sample.name}' under '{Path(_sample.transform)}')";
        Part("font", font);

        EventSystem own = FabricUI.OwnEventSystem;
        if (own != null) _esSeen = true;
        Part("eventsystem", _esSeen && own == null ? $"Stitchwork's EventSystem is destroyed" : null);

        // An EventSystem that believes it has no focus while the game has it
        // ignores every click.
        Part("es-focus", own != null && own.isActiveAndEnabled && !own.isFocused && Application.isFocused
            ? "Stitchwork's EventSystem thinks the game has no focus: its module ignores every click"
            : null);

        // A text field holding the focus with no key or click for 120 seconds.
        bool focused = GUIHelper.IsTextFieldFocused;
        if (focused && _focusSince < 0f) _focusSince = Time.realtimeSinceStartup;
        // Losing focus restarts the timer, so each focus period is timed from its own start.
        if (!focused) _focusSince = -1f;
        // Idle time runs from the later of focus start and last input. Focus at 100 s with a key
        // at 150 s trips at about 270 s.
        bool stuck = focused && Time.realtimeSinceStartup - Mathf.Max(_focusSince, _lastInput) > 120f;
        var sel = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        Part("focus", stuck
            ? $"a text field has the focus and no key or click came for 120 s ('{(sel != null ? sel.name : "none")}')"
            : null);

        // Missing panels are reported only when they are missing on two checks
        // in a row.
        string missing = DevHub.MissingPanels();
        // _panelsMissed still holds the previous check's result, so one missing result alone
        // reports nothing.
        Part("panels", missing != null && _panelsMissed ? missing : null);
        _panelsMissed = missing != null;
    }
    private static bool _panelsMissed;

    // One health check's verdict: null means fine. A change - broke, recovered, a
    // different kind of broken - is one line of log and one note in the buffer. Only
    // a change: a failure that stays for minutes must not occupy every slot of the
    // buffer.
    private static void Part(string part, string failure)
    {
        // An unchanged failure returns early: one log line per change, however long it lasts.
        bool was = _fails.TryGetValue(part, out string old);
        if (failure == null)
        {
            if (!was) return;
            _fails.Remove(part);
            Note($"health: {part} is back");
            Plugin.Logger.LogInfo($"[UiHealth] {part} is back (was: {old}).");
            return;
        }

        if (was && old == failure) return;
        _fails[part] = failure;
        Note($"health: {part}: {failure}");
        Plugin.Logger.LogWarning($"[UiHealth] {part}: {failure}");
        // A new or changed failure asks for a snapshot, which is still subject to DumpGap.
        Dump($"{part}: {failure}", false);
    }

    // A click on a panel: recorded, and checked for whether it could reach our
    // UI at all.
    private static void ProbeClick()
    {
        var root = FabricUI.IsReady ? FabricUI.RootCanvas : null;
        if (root == null) return;
        Vector2 m = Input.mousePosition;
        string panel = DevHub.PanelAt(m)
                       ?? (CanvasPackManager.CoversScreenPoint(m) ? "Packs" : null);
        // Only clicks over a Dev Hub panel or the Packs canvas are probed.
        if (panel == null) return;

        GameObject top = TopHit(m);
        bool ours = top != null && top.transform.IsChildOf(root.transform);
        EventSystem cur = EventSystem.current;
        string curName = cur != null ? cur.name : "none";
        Note($"click on {panel}: top '{(top != null ? top.name : "none")}'" +
             $"{(ours ? "" : " (not ours)")}{Inert(top)}, current '{curName}'");

        string failure = null;
        // Another EventSystem being current is reported ahead of what the ray hit.
        if (!FabricUI.OursIsCurrent) failure = $"a click on {panel} went to EventSystem '{curName}', not Stitchwork's";
        else if (!ours) failure = $"a click on {panel} hit '{(top != null ? Path(top.transform) + "/" + top.name : "nothing")}' first";
        // A click that reaches our UI clears an earlier click failure.
        Part("click", failure);
    }

    // What the event system's raycasters hit first at this point.
    private static GameObject TopHit(Vector2 m)
    {
        // Prefers Stitchwork's own EventSystem, so the probe shows what it would hit.
        EventSystem es = FabricUI.OwnEventSystem != null ? FabricUI.OwnEventSystem : EventSystem.current;
        if (es == null) return null;
        _hits.Clear();
        // _hits is shared; Describe reports its count right after calling this.
        es.RaycastAll(new PointerEventData(es) { position = m }, _hits);
        return _hits.Count > 0 ? _hits[0].gameObject : null;
    }

    // Whether the control under the pointer cannot react to a click.
    private static string Inert(GameObject top)
    {
        if (top == null) return "";
        var sel = top.GetComponentInParent<Selectable>();
        // The nearest Selectable at or above the hit decides it. No Selectable, or an interactable
        // one, adds nothing.
        if (sel == null || sel.IsInteractable()) return "";
        return $" ('{sel.name}' is not interactable)";
    }

    // Refusals while typing are noted at most once per five seconds: a held key
    // must not be what fills the buffer.
    internal static void KeyIgnored(string why, bool typing)
    {
        float t = Time.realtimeSinceStartup;
        // Only refusals while typing are throttled; the others are always noted.
        if (typing && t - _lastKeyNote < 5f) return;
        if (typing) _lastKeyNote = t;
        var sel = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        Note($"hotkey ignored: {why}" +
             (typing ? $" ('{(sel != null ? Path(sel.transform) + "/" + sel.name : "none")}')" : ""));
    }

    private static void OnUnityLog(string message, string stack, LogType type)
    {
        // Dump logs through Unity, which raises this handler again.
        if (_inDump) return; // our own snapshot must not recurse
        // Warnings and plain logs are ignored.
        if (type != LogType.Exception && type != LogType.Error && type != LogType.Assert) return;
        // Errors that do not mention Stitchwork are not ours
        if ((stack == null || stack.IndexOf("Stitchwork", System.StringComparison.Ordinal) < 0) &&
            (message == null || message.IndexOf("Stitchwork", System.StringComparison.Ordinal) < 0))
            return;

        _exceptions++;
        // Only the first line of message and stack is kept.
        string head = (message ?? "").Split('\n')[0];
        string at = (stack ?? "").Split('\n')[0];
        _lastException = $"{head} at {at}";
        Note($"{type}: {_lastException}");
        Dump($"a {type} in Stitchwork code: {_lastException}", false);
    }

    internal static void Dump(string why, bool force)
    {
        float t = Time.realtimeSinceStartup;
        // force skips the 30-second gap but never a dump already in progress.
        if (_inDump || (!force && t - _lastDump < DumpGap)) return;
        _inDump = true;
        // Stamped before building, so a snapshot that throws still counts toward the gap.
        _lastDump = t;

        try
        {
            var sb = new StringBuilder();
            sb.Append("[UiHealth] Snapshot: ").Append(why).Append('\n');
            Describe(sb);
            sb.Append("  Last UI events (oldest first):\n");
            // With _count 600, i runs 88 to 599: slots 88 to 511, then 0 to 87, oldest first.
            int shown = Math.Min(_count, Cap);
            for (int i = _count - shown; i < _count; i++) sb.Append("    ").Append(_ring[i % Cap]).Append('\n');
            Plugin.Logger.LogInfo(sb.ToString());
        }
        finally { _inDump = false; }
    }

    private static void Describe(StringBuilder sb)
    {
        var root = FabricUI.IsReady ? FabricUI.RootCanvas : null;
        sb.Append("  Canvas: ");
        if (root == null) sb.Append("none");
        else
        {
            sb.Append($"enabled={root.enabled} active={root.gameObject.activeInHierarchy} " +
                      $"order={root.sortingOrder} scale={root.scaleFactor:F2} children={root.transform.childCount} " +
                      $"screen={Screen.width}x{Screen.height} uiScale={GUIHelper.Scale:F2}");
        }

        sb.Append('\n');

        sb.Append("  Font: " + FontState() +
                  $"; a label's font: {(_sample == null ? "(no label)" : _sample.font == null ? "destroyed" : "'" + _sample.font.name + "'")}\n");

        EventSystem own = FabricUI.OwnEventSystem, cur = EventSystem.current;
        sb.Append("  EventSystem: ours=" +
                  (own == null
                      ? "none"
                      : (own.gameObject.activeSelf ? "on" : "off") + (own.isFocused ? "" : ",unfocused")) +
                  $" current='{(cur != null ? cur.name : "none")}' " +
                  $"holders=[{string.Join(", ", FabricUI.EsHolders)}] " +
                  $"selected='{(cur != null && cur.currentSelectedGameObject != null ? cur.currentSelectedGameObject.name : "none")}' " +
                  $"textFocus={GUIHelper.IsTextFieldFocused} inputBlocked={GUIHelper.GameInputBlocked}\n");

        sb.Append($"  Dev Hub: shown={Plugin.ShowDevHub} tab={Plugin.DevHubTab} " +
                  $"panels: {DevHub.DescribePanels()}\n");

        sb.Append($"  Packs: visible={CanvasPackManager.IsVisible}; dialog={Kit.KitDialog.Open}; " +
                  $"pick mode={WorldPickMode.Active}; translate={Pillars.TextPanels.InterfaceMode}\n");

        sb.Append($"  Languages: game={DialogueHandler.CurrentLangCode} " +
                  $"ui={Loc.ActiveCode} (setting '{Plugin.Config?.UILanguage}') generation={Loc.Generation}\n");

        sb.Append($"  Scene='{SceneManager.GetActiveScene().name}' timeScale={Time.timeScale:F2} " +
                  $"cursor visible={Cursor.visible} lock={Cursor.lockState} app focused={Application.isFocused}\n");

        Vector2 m = Input.mousePosition;
        GameObject top = TopHit(m);
        var curM = EventSystem.current;
        BaseInputModule mod = curM != null ? curM.currentInputModule : null;
        sb.Append($"  Pointer: {m.x:F0},{m.y:F0} over panel={DevHub.PanelAt(m) ?? (CanvasPackManager.CoversScreenPoint(m) ? "Packs" : "none")} ")
          .Append($"top='{(top != null ? Path(top.transform) + "/" + top.name : "none")}'{Inert(top)} hits={_hits.Count} ")
          .Append($"module='{(mod != null ? mod.GetType().Name + (mod.isActiveAndEnabled ? "" : " (off)") : "none")}'\n");

        sb.Append($"  Stitchwork errors this session: {_exceptions}" +
                  $"{(_lastException != null ? "; last: " + _lastException : "")}\n");

        if (_fails.Count > 0) sb.Append("  Failing now: " + string.Join("; ", Fails()) + "\n");
    }

    private static IEnumerable<string> Fails()
    {
        foreach (var kv in _fails) yield return $"{kv.Key}: {kv.Value}";
    }

    private static string FontState()
    {
        var f = FabricUI.UiFont;
        return f != null ? $"'{f.name}' #{f.GetInstanceID()}" : $"'{FabricUI.UiFontName}' destroyed";
    }

    private static string Path(Transform t)
    {
        var parts = new List<string>();
        // At most four ancestors, root side first. The transform's own name is left out; callers
        // append it.
        for (var p = t.parent; p != null && parts.Count < 4; p = p.parent) parts.Insert(0, p.name);
        return string.Join("/", parts);
    }
}
