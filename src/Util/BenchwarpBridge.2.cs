/*
 * Reports whether Benchwarp's menu is showing by reading its GUIController `_instance` static and
 * `IsDisplaying` property through reflection, resolved once from the loaded assembly named
 * Benchwarp. MenuShown caches the read for a quarter second, so frequent callers cost at most
 * about four reflection reads per second. When Benchwarp is absent or its members don't match,
 * `_instance` stays null and every read returns false.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Stitchwork.Util
{
  // gives way to Benchwarp's menu, reading Benchwarp's own state
  internal static class BenchwarpBridge
  {
    private static bool _init, _shown;
    private static float _next;
    private static FieldInfo _instance;
    private static PropertyInfo _displaying;

    internal static bool MenuShown
    {
      get
      {
        // Within the window the cached answer is reused; unscaled time keeps refreshing even when
        // the time scale is zero. A read at 10.0 s is reused until 10.25 s.
        if (Time.unscaledTime < _next) return _shown;
        _next = Time.unscaledTime + 0.25f;
        _shown = Read();
        return _shown;
      }
    }

    private static bool Read()
    {
      if (!_init) Init();
      if (_instance == null) return false;
      // Casting to UnityEngine.Object lets Unity's null check also treat a destroyed controller as
      // null.
      var gui = _instance.GetValue(null) as UnityEngine.Object;
      if (gui == null) return false;
      return _displaying.GetValue(gui) is true;
    }

    private static void Init()
    {
      _init = true;
      var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Benchwarp");
      if (asm == null) return; // not installed: nothing to give way to

      var type = asm.GetType("Benchwarp.Components.GUIController");
      _instance = type?.GetField("_instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
      _displaying = type?.GetProperty("IsDisplaying", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

      // a build whose menu state doesn't match this read: stand down instead of guessing
      if (_instance == null || _displaying == null || _displaying.PropertyType != typeof(bool))
      {
        // Clearing `_instance` is enough to disable the bridge, since Read tests only it; `_init`
        // stays true, so the probe never repeats.
        _instance = null;
        Plugin.Logger.LogWarning("[Benchwarp] Benchwarp is loaded, but its menu state was not found (a newer version?): Stitchwork's interface does not give way to its menu.");
      }
      else
      {
        Plugin.Logger.LogInfo("[Benchwarp] Bridge ready: Stitchwork's interface gives way while Benchwarp's menu shows.");
      }
    }
  }
}
