/*
 * Reports whether any DebugMod panel is on screen, without a compile-time reference to DebugMod.
 * The first read looks up the controller's static instance and its canvas field, the mod's static
 * settings property, and whichever of five bool panel switches exist; later reads reuse them.
 * PanelsShown caches the answer for a quarter second of unscaled time.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Stitchwork.Util;

// The bridge for DebugMod: while one of its panels is open, Stitchwork's interface gives way to them.
internal static class DebugModBridge
{
    // No reference to DebugMod: its panel state is read by reflection - a singleton, its canvas and five
    // settings switches - at most four times a second.
    private static bool _init, _shown;
    private static float _next;
    private static FieldInfo _instance, _canvas;
    private static PropertyInfo _settings;
    private static PropertyInfo[] _flags;

    internal static bool PanelsShown
    {
        get
        {
            if (Time.unscaledTime < _next) return _shown;
            _next = Time.unscaledTime + 0.25f;
            _shown = Read();
            return _shown;
        }
    }

    private static bool Read()
    {
        // The lookup runs once; a failed one leaves _instance null, so every later read returns
        // false straight away.
        if (!_init) Init();
        if (_instance == null) return false;

        // The pattern test only rules out a C# null or another type; the == test uses Unity's
        // equality, which also treats a destroyed object as null.
        if (_instance.GetValue(null) is not UnityEngine.Object gui || gui == null) return false;

        // The settings switches may stay set while DebugMod's canvas is inactive, so they count only while the
        // canvas is active in the hierarchy.
        if (_canvas.GetValue(gui) is not GameObject canvas || canvas == null || !canvas.activeInHierarchy) return false;

        var settings = _settings.GetValue(null);
        if (settings == null) return false;

        // Any one switch set is enough; a switch that reads as anything but true counts as off.
        foreach (var flag in _flags)
            if (flag.GetValue(settings) is true) return true;

        return false;
    }

    private static void Init()
    {
        _init = true;
        var debugMod = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "DebugMod");
        if (debugMod == null) return;

        var gui = debugMod.GetType("DebugMod.GUIController");
        var modType = debugMod.GetType("DebugMod.DebugMod");
        var settingsType = debugMod.GetType("DebugMod.Settings");

        _instance = gui?.GetField("_instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        _canvas = gui?.GetField("canvas", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        _settings = modType?.GetProperty("settings", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        // Only switches found as bool properties are kept, so a build lacking some still works
        // with the rest, and the log below reports how many.
        _flags = settingsType == null
            ? Array.Empty<PropertyInfo>()
            : new[]
                {
                    "MainPanelVisible", "EnemiesPanelVisible", "ConsoleVisible", "InfoPanelVisible",
                    "SaveStatePanelVisible"
                }
                .Select(n => settingsType.GetProperty(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(p => p != null && p.PropertyType == typeof(bool))
                .ToArray();

        // The settings type is not checked on its own: without it _flags is empty, which fails the
        // length test.
        if (_instance == null || _canvas == null || _settings == null || _flags.Length == 0)
        {
            _instance = null;
            Plugin.Logger.LogWarning("[DebugMod] DebugMod is loaded, but its panel state was not found (a" +
                " newer version?): Stitchwork's interface does not give way to its panels.");
            return;
        }

        Plugin.Logger.LogInfo(
            $"[DebugMod] Bridge ready ({_flags.Length} panel switches): Stitchwork's interface gives way while DebugMod's panels show.");
    }
}
