/*
 * Reports whether Benchwarp's menu is on screen without a compile-time reference to Benchwarp. The
 * first read finds the assembly, the controller type, its static instance field and its
 * IsDisplaying property by reflection, and later reads reuse what was found. MenuShown caches the
 * answer for a quarter second of unscaled time.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Stitchwork.Util;

// The bridge for Benchwarp: while its menu shows, Stitchwork's interface gives way to it - the same split the
// DebugMod bridge makes.
internal static class BenchwarpBridge
{
    // No reference to Benchwarp: its menu state is read by reflection - its singleton, and whether that singleton
    // is there and its interface showing - at most four times a second.
    private static bool _init, _shown;
    private static float _next;
    private static FieldInfo _instance;
    private static PropertyInfo _displaying;

    internal static bool MenuShown
    {
        get
        {
            // Unscaled time lets the cache expire while the game is paused or slowed; _next starts
            // at 0, so the first call always reads.
            if (Time.unscaledTime < _next) return _shown;
            _next = Time.unscaledTime + 0.25f;
            _shown = Read();
            return _shown;
        }
    }

    private static bool Read()
    {
        // The lookup runs once, and what it finds or fails to find stands for the rest of the
        // process.
        if (!_init) Init();
        if (_instance == null) return false;

        // The pattern test only rules out a C# null or another type; the == test uses Unity's
        // equality, which also treats a destroyed object as null.
        if (_instance.GetValue(null) is not UnityEngine.Object menu || menu == null) return false;

        return _displaying.GetValue(menu) is true;
    }

    private static void Init()
    {
        _init = true;
        var benchwarp = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Benchwarp");
        if (benchwarp == null) return;

        var gui = benchwarp.GetType("Benchwarp.Components.GUIController");

        _instance = gui?.GetField("_instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        _displaying = gui?.GetProperty("IsDisplaying", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        if (_instance == null || _displaying == null || _displaying.PropertyType != typeof(bool))
        {
            _instance = null;
            Plugin.Logger.LogWarning("[Benchwarp] Benchwarp is loaded, but its menu state was not found (a" +
                " newer version?): Stitchwork's interface does not give way to its menu.");
            return;
        }

        Plugin.Logger.LogInfo("[Benchwarp] Bridge ready: Stitchwork's interface gives way while Benchwarp's" +
            " menu shows.");
    }
}
