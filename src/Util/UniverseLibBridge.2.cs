using System;
using System.Reflection;
using UnityEngine.EventSystems;

namespace Stitchwork.Util;

/// <summary>
/// Input coexistence with UniverseLib (used by UnityExplorer): its <c>EventSystemHelper</c> records the
/// last EventSystem assigned as current (<c>lastEventSystem</c>/<c>lastInputModule</c>) and gives that one
/// back later. This bridge sets Stitchwork's EventSystem as current without leaving it in that record.
/// The fields are found by reflection over loaded assemblies; when UniverseLib is absent it is a plain set.
/// </summary>
internal static class UniverseLibBridge {
    private static bool _init;
    private static FieldInfo _last, _lastModule;

    /// <summary>Make <paramref name="ours"/> the current EventSystem, then restore UniverseLib's prior
    /// record so it does not give Stitchwork's system back.</summary>
    internal static void SetCurrentUnrecorded(EventSystem ours) {
        if (!_init) Init();
        // The prior values are read before the assignment, because setting current is what lets
        // UniverseLib record ours.
        object priorSystem = _last?.GetValue(null);
        object priorModule = _lastModule?.GetValue(null);
        EventSystem.current = ours;
        // Restore the pair only if UniverseLib recorded our set; a missing field degrades to the plain
        // set — logged once at Init.
        if (_last == null || _last.GetValue(null) != ours) return;
        _last.SetValue(null, priorSystem);
        _lastModule?.SetValue(null, priorModule);
    }

    private static void Init() {
        _init = true;
        foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) {
            // Assemblies without the helper type are skipped, and the scan goes on to the next.
            if (!a.GetName().Name.StartsWith("UniverseLib", StringComparison.Ordinal)) continue;
            Type helper = a.GetType("UniverseLib.Input.EventSystemHelper");
            if (helper == null) continue;
            _last = helper.GetField("lastEventSystem",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            _lastModule = helper.GetField("lastInputModule",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // With _last null, SetCurrentUnrecorded returns right after the plain set and never
            // touches _lastModule.
            if (_last == null || _last.FieldType != typeof(EventSystem)) {
                _last = null;
                Plugin.Logger.LogWarning($"[UniverseLib] {a.GetName().Name} is loaded, but its EventSystem record was not found (a newer version?): a controller can act by itself in the menus after a Stitchwork window closes.");
                return;
            }
            Plugin.Logger.LogInfo($"[UniverseLib] Bridge ready ({a.GetName().Name} {a.GetName().Version}): UniverseLib does not keep Stitchwork's EventSystem as the one that it gives back.");
            return;
        }
    }
}
