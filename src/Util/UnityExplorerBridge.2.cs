using System;
using System.Reflection;
using UnityEngine;
using Stitchwork.GUI.Kit; // KitKeys — key names for log lines

namespace Stitchwork.Util;

/// <summary>
/// Reads UnityExplorer's menu state (<c>UnityExplorer.UI.UIManager.ShowMenu</c>) and its toggle key
/// (<c>UnityExplorer.Config.ConfigManager.Master_Toggle</c>) by reflection, so Stitchwork's interface
/// can give way while that menu shows. The CinematicUnityExplorer fork is recognised too (same runtime
/// namespaces). No UnityExplorer reference is added to the project; when it is not loaded the bridge is inert.
/// </summary>
internal static class UnityExplorerBridge {
    private static bool _init;
    internal static string Name { get; private set; }   // "UnityExplorer" / "CinematicUnityExplorer" once scanned
    private static PropertyInfo _showMenu;              // UnityExplorer.UI.UIManager.ShowMenu
    private static PropertyInfo _keyValue;              // KeyCode — the configured toggle
    private static object _toggle;                      // the Master_Toggle ConfigElement

    /// <summary>True when UnityExplorer's menu-state property resolved. UnityExplorer absent → false.</summary>
    internal static bool Installed { get { if (!_init) Init(); return _showMenu != null; } }
    private static float _next;
    private static bool _shown;

    /// <summary>True while UnityExplorer's menu shows. Sampled at most once per 0.25s, since it is
    /// read often per frame.</summary>
    internal static bool MenuShown {
        get {
            float now = Time.unscaledTime;
            // _next starts at 0, so the first read always samples.
            if (now < _next) return _shown;
            _next = now + 0.25f;
            bool shown = false;
            // A missing property or a non-bool value counts as not shown.
            if (Installed && _showMenu.GetValue(null) is bool b) shown = b;
            _shown = shown;
            return shown;
        }
    }

    /// <summary>The configured toggle's key as text (e.g. "F7"), or null when unknown.</summary>
    internal static string ToggleKeyName {
        get {
            // A missing Master_Toggle leaves _keyValue null, and KeyCode.None also yields null.
            if (Installed && _keyValue?.GetValue(_toggle) is KeyCode kc && kc != KeyCode.None)
                return KitKeys.Name(kc);
            return null;
        }
    }

    // ── internals ────────────────────────────────────────────────────────────

    private static void Init() {
        _init = true;
        // UnityExplorer ships as UnityExplorer.*, the fork as CinematicUnityExplorer.*; the first match wins.
        Assembly ue = null;
        foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) {
            string n = a.GetName().Name;
            // The trailing dot is part of the prefix, so a name without it never matches.
            if (!n.StartsWith("UnityExplorer.", StringComparison.Ordinal)
                && !n.StartsWith("CinematicUnityExplorer.", StringComparison.Ordinal)) continue;
            ue = a;
            break;
        }
        if (ue == null) return; // UnityExplorer not loaded — inert
        Name = ue.GetName().Name.StartsWith("Cinematic", StringComparison.Ordinal)
            ? "CinematicUnityExplorer" : "UnityExplorer";
        // Both variants are looked up under the UnityExplorer.* type names inside whichever
        // assembly matched.
        Type uiManager = ue.GetType("UnityExplorer.UI.UIManager");
        PropertyInfo show = uiManager?.GetProperty("ShowMenu", BindingFlags.Public | BindingFlags.Static);
        if (show == null || show.PropertyType != typeof(bool)) {
            Plugin.Logger.LogWarning($"[UnityExplorer] {Name} is loaded, but its menu state was not found (a newer version?): Stitchwork's interface does not give way to its menu.");
            return;
        }
        // The menu state is kept even if the toggle lookup below fails. Installed stays true, and
        // only ToggleKeyName returns null.
        _showMenu = show;
        FieldInfo toggle = ue.GetType("UnityExplorer.Config.ConfigManager")?
            .GetField("Master_Toggle", BindingFlags.Public | BindingFlags.Static);
        _toggle = toggle?.GetValue(null);
        _keyValue = _toggle?.GetType().GetProperty("Value", BindingFlags.Public | BindingFlags.Instance);
        Plugin.Logger.LogInfo($"[UnityExplorer] Bridge ready ({Name}): Stitchwork's interface gives way while its menu shows, when the GiveWayToUnityExplorer setting is on.");
    }
}
