/*
 * Reports whether FsmMaster's graph overlay is visible by reading the plugin's active instance,
 * its overlay field and that overlay's IsVisible property through reflection, resolved once on
 * first use. Between reads OverlayShown returns the cached answer, and any failed lookup leaves
 * the bridge answering false.
 */
using System.Linq;
using System.Reflection;

namespace Stitchwork.Util
{
    /// <summary>
    /// Reads FsmMaster's state: whether its graph overlay is on screen, so Stitchwork's
    /// interface can give way to it. Read at most every 0.25 s.
    /// </summary>
    internal static class FsmMasterBridge
    {
        private static bool _init;
        private static bool _shown;
        private static float _next;

        /// <summary>
        /// Doubles as the ready flag: Init nulls it whenever any other lookup fails, so Read checks
        /// only this one.
        /// </summary>
        private static PropertyInfo _plugin;    // FsmMasterPlugin.ActiveInstanceForPatches
        private static PropertyInfo _visible;   // GraphOverlay.IsVisible
        private static FieldInfo _overlay;      // FsmMasterPlugin._graphOverlay

        internal static bool OverlayShown
        {
            get
            {
                // Unscaled time keeps the check moving while timeScale is 0. Example: a read at
                // 4.0 s serves _shown until 4.25 s.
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
            if (_plugin == null)
                return false;
            // A null active instance, or one that is not a Unity object, counts as not shown.
            if (_plugin.GetValue(null) is not UnityEngine.Object plugin)
                return false;
            // A plugin whose overlay field is still null counts as not shown.
            object overlay = _overlay.GetValue(plugin);
            return overlay != null && _visible.GetValue(overlay) is bool shown && shown;
        }

        private static void Init()
        {
            _init = true;
            Assembly asm = System.AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "FsmMaster");
            if (asm == null)
                return;
            const BindingFlags anyField = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
            const BindingFlags anyStatic = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
            System.Type plugin = asm.GetType("FsmMaster.FsmMasterPlugin");
            _plugin = plugin?.GetProperty("ActiveInstanceForPatches", anyStatic);
            _overlay = plugin?.GetField("_graphOverlay", anyField);
            // Looked up on the field's declared type with instance flags, so Read can call it on
            // the overlay object directly.
            _visible = _overlay?.FieldType.GetProperty("IsVisible", anyField);
            // The bool check on the property type means the `is bool` test in Read can match.
            if (_plugin == null || _overlay == null || _visible == null || _visible.PropertyType != typeof(bool))
            {
                _plugin = null;
                Plugin.Logger.LogWarning("[FsmMaster] FsmMaster is loaded, but its overlay state was not found "
                    + "(a newer version?): Stitchwork's interface does not give way to its overlay.");
                return;
            }
            Plugin.Logger.LogInfo("[FsmMaster] Bridge ready: Stitchwork's interface gives way while "
                + "FsmMaster's overlay shows.");
        }
    }
}
