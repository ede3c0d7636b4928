/*
 * Reports whether DebugMod's panels are on screen by reading its internals through reflection,
 * resolved once on first use. PanelsShown re-reads at most once per 0.25 s of unscaled time and
 * returns the cached answer in between. Read answers true only when the GUI controller instance
 * and its canvas exist, the canvas is active in the hierarchy, and at least one of the named bool
 * panel switches in DebugMod's settings is true.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Stitchwork.Util
{
    /// <summary>
    /// Reads DebugMod's state
    /// </summary>
    internal static class DebugModBridge
    {
        /// <summary>
        /// Set at the start of Init, so the lookups are tried once per session even when they fail.
        /// </summary>
        private static bool _init;
        private static bool _shown;
        /// <summary>
        /// Unscaled time before which the cached _shown is returned. It starts at 0, so the first
        /// read happens at once.
        /// </summary>
        private static float _next;

        private static FieldInfo _instance;
        private static FieldInfo _canvas;
        private static PropertyInfo _settings;
        /// <summary>
        /// Holds only the listed switches that exist and are bool; empty when the settings type is
        /// absent.
        /// </summary>
        private static PropertyInfo[] _flags;

        internal static bool PanelsShown
        {
            get
            {
                // Unscaled time keeps the check moving while the game's timeScale is 0. Example: a
                // read at 10.0 s serves the cached value until 10.25 s.
                if (UnityEngine.Time.unscaledTime < _next)
                    return _shown;
                _next = UnityEngine.Time.unscaledTime + 0.25f;
                _shown = Read();
                return _shown;
            }
        }

        private static bool Read()
        {
            if (!_init)
                Init();
            // _instance doubles as the ready flag. Init leaves it null when DebugMod is absent and
            // clears it when any lookup fails, so the lines below use _canvas, _settings and
            // _flags without null checks.
            if (_instance == null)
                return false;
            if (_instance.GetValue(null) is not UnityEngine.Object go)
                return false;
            // The extra == null uses Unity's overloaded equality, so a destroyed canvas also
            // counts as not shown.
            if (_canvas.GetValue(go) is not UnityEngine.GameObject canvasGo
                || canvasGo == null || !canvasGo.activeInHierarchy)
                return false;
            object s = _settings.GetValue(null);
            if (s == null)
                return false;
            // no Linq: this runs every ~0.25 s
            foreach (PropertyInfo p in _flags)
                if (p.GetValue(s) is bool b && b)
                    return true;
            return false;
        }

        private static void Init()
        {
            _init = true;
            Assembly asm = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "DebugMod");
            if (asm == null)
                return;
            Type gui = asm.GetType("DebugMod.GUIController");
            Type main = asm.GetType("DebugMod.DebugMod");
            Type set = asm.GetType("DebugMod.Settings");
            _instance = gui?.GetField("_instance",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            _canvas = gui?.GetField("canvas",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            _settings = main?.GetProperty("settings",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            _flags = set == null ? Array.Empty<PropertyInfo>() : new[]
            {
                "MainPanelVisible", "EnemiesPanelVisible", "ConsoleVisible",
                "InfoPanelVisible", "SaveStatePanelVisible"
            }.Select(n => set.GetProperty(n,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                .Where(p => p != null && p.PropertyType == typeof(bool))
                .ToArray();
            // One missing piece disables the whole bridge by nulling _instance, the only field
            // Read checks.
            if (_instance == null || _canvas == null || _settings == null || _flags.Length == 0)
            {
                _instance = null;
                Plugin.Logger.LogWarning("[DebugMod] DebugMod is loaded, but its panel state was not found (a newer version?): "
                    + "Stitchwork's interface does not give way to its panels.");
                return;
            }
            Plugin.Logger.LogInfo($"[DebugMod] Bridge ready ({_flags.Length} panel switches): Stitchwork's interface "
                + "gives way while DebugMod's panels show.");
        }
    }
}
