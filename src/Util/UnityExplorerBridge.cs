/*
 * The first read of Installed scans the loaded assemblies for the inspector and stores reflection
 * handles to its static menu flag and its menu-key setting; the scan is never retried. MenuShown
 * reads the flag through that handle, keeps the answer for a quarter second between reads, and
 * reports closed whenever the bridge is not installed. ToggleKeyName reads the key from the stored
 * setting object and names it through KitKeys.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace Stitchwork.Util
{
    /// <summary>
    /// Lets Stitchwork's interface give way while the UnityExplorer (or CinematicUnityExplorer)
    /// menu is open, when the GiveWayToUnityExplorer setting asks for that. Read-only reflection
    /// on their menu state: the bridge draws nothing, opens nothing and closes nothing.
    /// </summary>
    internal static class UnityExplorerBridge
    {
        private static bool _init;
        private static bool _shown;
        /// <summary>
        /// Unscaled time before which MenuShown returns the cached _shown; it starts at 0, so the
        /// first read polls.
        /// </summary>
        private static float _next;
        private static PropertyInfo _showMenu;
        private static PropertyInfo _keyValue;
        /// <summary>
        /// The inspector's setting object for the menu key; _keyValue is its Value property.
        /// </summary>
        private static object _toggle;

        /// <summary>
        /// Null until Init finds an assembly; set even when that assembly's menu property is
        /// missing.
        /// </summary>
        internal static string Name { get; private set; }

        internal static bool Installed
        {
            get
            {
                if (!_init)
                {
                    Init();
                }

                // True only when a public static bool ShowMenu was found.
                return _showMenu != null;
            }
        }

        /// <summary>The menu open state, polled at most four times a second.</summary>
        internal static bool MenuShown
        {
            get
            {
                if (Time.unscaledTime < _next)
                {
                    return _shown;
                }

                _next = Time.unscaledTime + 0.25f;
                // When Installed is false, the && stops before _showMenu is read; a value that is
                // not a bool counts as closed.
                _shown = Installed && _showMenu.GetValue(null) is bool open && open;
                return _shown;
            }
        }

        /// <summary>The name of the menu key, for example F7 (null when unknown).</summary>
        internal static string ToggleKeyName =>
            Installed && _keyValue?.GetValue(_toggle) is KeyCode key && key != KeyCode.None
                ? Stitchwork.GUI.Kit.KitKeys.Name(key)
                : null;

        private static void Init()
        {
            // Set first, so a search that finds nothing is not repeated.
            _init = true;

            Assembly asm = null;

            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                var name = a.GetName().Name;

                // The first assembly whose name starts with either prefix is used; the trailing
                // dot means the name must continue past the prefix.
                if (name.StartsWith("UnityExplorer.", StringComparison.Ordinal) ||
                    name.StartsWith("CinematicUnityExplorer.", StringComparison.Ordinal))
                {
                    asm = a;
                    break;
                }
            }

            if (asm == null)
            {
                return;
            }

            Name = asm.GetName().Name.StartsWith("Cinematic", StringComparison.Ordinal) ? "CinematicUnityExplorer" : "UnityExplorer";
            var showMenu = asm.GetType("UnityExplorer.UI.UIManager")?.GetProperty("ShowMenu", BindingFlags.Public | BindingFlags.Static);

            if (showMenu == null || showMenu.PropertyType != typeof(bool))
            {
                Plugin.Logger.LogWarning($"[UnityExplorer] {Name} is loaded, but its menu state was not found (a newer version?): Stitchwork's interface does not give way to its menu.");
                return;
            }

            _showMenu = showMenu;
            // When the setting is not found, _toggle and _keyValue stay null: only the key name is
            // unknown, and the bridge still reports the menu state.
            _toggle = asm.GetType("UnityExplorer.Config.ConfigManager")?.GetField("Master_Toggle", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            _keyValue = _toggle?.GetType().GetProperty("Value", BindingFlags.Public | BindingFlags.Instance);
            Plugin.Logger.LogInfo($"[UnityExplorer] Bridge ready ({Name}): Stitchwork's interface gives way while its menu shows, when the GiveWayToUnityExplorer setting is on.");
        }
    }
}
