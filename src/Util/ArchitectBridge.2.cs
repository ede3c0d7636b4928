using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using Stitchwork.GUI;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;

namespace Stitchwork.Util
{
  // soft integration with Architect
  public static class ArchitectBridge
  {
    // preload hold

    // Architect's PreloadManager statics are read by reflection
    private static bool _init;
    private static FieldInfo _fiHasPreloaded;
    private static FieldInfo _fiIsLoading;

    public static bool BridgeAvailable => _fiHasPreloaded != null && _fiIsLoading != null;

    // one-time reflection probe; a rename of either field leaves the guard inactive, never broken
    private static void InitBridge()
    {
      // The flag is set before probing, so a failed probe is never retried this session.
      if (_init) return;
      _init = true;

      var type = TypeLookup.Find("Architect.Content.Preloads.PreloadManager", "Architect");
      if (type == null) return; // Architect not installed: guard simply never engages

      _fiHasPreloaded = type.GetField("HasPreloaded", BindingFlags.Public | BindingFlags.Static);
      _fiIsLoading   = type.GetField("IsLoading",    BindingFlags.Public | BindingFlags.Static);

      if (BridgeAvailable)
        Plugin.Logger.LogInfo("[ArchitectBridge] Architect detected — LoadCollection will hold during its preload (mirror of Architect's own PatchworkFix, applied on our side).");
      else
        Plugin.Logger.LogWarning("[ArchitectBridge] Architect detected but PreloadManager.HasPreloaded/IsLoading did not resolve (their internals moved?) — preload guard inactive. Vanilla captures during Architect preload are unguarded this session.");
    }
    
    // episode tracking
    private static bool _inEpisode;
    private static float _episodeStart;
    private static int _suppressedThisEpisode;
    private static bool _stuckReleased;

    // CaptureHandler.LoadCollection calls this
    public static bool ShouldSuppressLoadCollection()
    {
      if (!_init) InitBridge();
      // Once released by a read failure or by the 90 s limit, the guard stays off for the rest of
      // the session.
      if (!BridgeAvailable || _stuckReleased) return false;

      bool shouldHold;
      try
      {
        // Hold while Architect has not finished preloading, or while it is loading again
        // afterwards.
        shouldHold = !(bool)_fiHasPreloaded.GetValue(null) || (bool)_fiIsLoading.GetValue(null);
      }
      catch (Exception ex)
      {
        // the field type changed under us: give up the guard, never break loading
        Plugin.Logger.LogWarning($"[ArchitectBridge] PreloadManager read failed ({ex.Message}) — guard disabled for session.");
        _stuckReleased = true;
        return false;
      }

      if (shouldHold)
      {
        // The first held call opens an episode: it records the start time and resets the count.
        if (!_inEpisode)
        {
          _inEpisode = true;
          _episodeStart = Time.realtimeSinceStartup;
          _suppressedThisEpisode = 0;
          Plugin.Logger.LogDebug("[ArchitectBridge] Architect preloading — holding LoadCollection.");
        }
        else if (Time.realtimeSinceStartup - _episodeStart > 90f)
        {
          _stuckReleased = true;
          _inEpisode = false;
          Plugin.Logger.LogWarning("[ArchitectBridge] Architect has reported 'preloading' for >90 s — releasing the guard for this session so skins aren't suppressed indefinitely. If Architect's preload genuinely runs this long on this machine, report it to us.");
          if (_suppressedThisEpisode > 0)
          {
            SpriteFileWatcher.ReloadSpritesSliced = true;
            SpriteFileWatcher.ReloadSprites = true;
          }
          return false;
        }
        _suppressedThisEpisode++;
        return true;
      }

      // The first call that is not held closes the episode.
      if (_inEpisode)
      {
        _inEpisode = false;
        // An episode that suppressed nothing raises no reload.
        if (_suppressedThisEpisode > 0)
        {
          // arm the sliced reload so skins reach the held collections
          Plugin.Logger.LogInfo($"[ArchitectBridge] Architect preload finished — {_suppressedThisEpisode} suppressed LoadCollection call(s); raising a sliced tk2d reload to apply skins to them.");
          // Both flags are set: a reload is requested, and it runs sliced.
          SpriteFileWatcher.ReloadSpritesSliced = true;
          SpriteFileWatcher.ReloadSprites = true;
        }
      }
      return false;
    }
    // edit-mode bridge

    // probed once: the accessor and whether our toggle guard installed, for the status lines
    private static bool _editProbed;
    private static Func<bool> _isEditing;

    public static bool IsEditing
    {
      get
      {
        // Probed on first read only. If the accessor never resolves, IsEditing is always false.
        if (!_editProbed) { _editProbed = true; ResolveEditBridge(); }
        return _isEditing != null && _isEditing();
      }
    }

    private static void ResolveEditBridge()
    {
      var type = TypeLookup.Find("Architect.Editor.EditManager", "Architect");
      if (type == null) return; // not installed: interface behaves exactly as before

      var field = type.GetField("IsEditing", BindingFlags.Public | BindingFlags.Static);
      // The type check keeps both the compiled field read and the fallback cast valid.
      if (field == null || field.FieldType != typeof(bool))
      {
        Plugin.Logger.LogWarning("[ArchitectBridge] Architect present but EditManager.IsEditing did not resolve — Stitchwork does not give way to its edit mode.");
        return;
      }

      // compiled accessor, reflection fallback
      try { _isEditing = Expression.Lambda<Func<bool>>(Expression.Field(null, field)).Compile(); }
      catch (Exception ex)
      {
        Plugin.Logger.LogWarning($"[ArchitectBridge] EditManager accessor compile failed ({ex.Message}); using reflection fallback.");
        _isEditing = () => (bool)field.GetValue(null);
      }

      Plugin.Logger.LogInfo("[ArchitectBridge] Architect detected — Stitchwork's interface gives way while its editor is in edit mode.");

      // Architect's own edit key runs a list of toggle checks itself;
      // refuse toggles while Stitchwork owns the keys, so typing in a field can't
      // collapse Architect mid-use. added through their field: their list, edited in place
      if (type.GetField("ToggleChecks", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) is List<Func<bool>> toggleChecks)
      {
        // Added to Architect's own list. This check returns false, refusing the toggle, while
        // GameInputBlocked is set.
        toggleChecks.Add(() => !GUIHelper.GameInputBlocked);
        Plugin.Logger.LogInfo("[ArchitectBridge] Architect's edit key does nothing while a Stitchwork text field or key capture has the keys.");
      }
      else
      {
        Plugin.Logger.LogWarning("[ArchitectBridge] EditManager.ToggleChecks did not resolve: typing in a Stitchwork field can toggle Architect's editor.");
      }
    }

    // full reserved set: the edit key itself, their block-select actions, and the quick bar on
    // 1-9 (hotkeys read at press time, never cached)
    private static readonly List<ConfigEntry<KeyCode>> _keybinds = [];
    private static ConfigEntry<KeyCode> _editKey;
    private static bool _keysProbed;

    public static bool UsesEditKey(KeyCode key)
    {
      // Keys 1 to 9 are reserved even when Architect is absent or its settings did not resolve.
      if (key >= KeyCode.Alpha1 && key <= KeyCode.Alpha9) return true;
      ProbeKeybinds();
      foreach (var entry in _keybinds)
        if (entry.Value == key) return true;
      return false;
    }

    public static string EditKeyName
    {
      get
      {
        ProbeKeybinds();
        // Null when there is no edit keybind or it is bound to None.
        return _editKey != null && _editKey.Value != KeyCode.None
          ? KitKeys.Name(_editKey.Value) : null;
      }
    }

    private static void ProbeKeybinds()
    {
      if (_keysProbed) return;
      // Set first, so probing happens at most once, even when Architect is missing.
      _keysProbed = true;

      var settings = TypeLookup.Find("Architect.Storage.Settings", "Architect");
      if (settings == null) return; // Architect not installed: just 1-9

      // every static field typed Keybind holds one keybind (adding bindings later is free):
      // the editor toggle and the block-select actions
      foreach (var keybindField in settings.GetFields(BindingFlags.Public | BindingFlags.Static))
      {
        // Matched by type name because the Keybind type is only reached through reflection.
        if (keybindField.FieldType.Name != "Keybind") continue;
        var value = keybindField.GetValue(null);
        if (value == null) continue;
        // every key entry of a keybind is reserved so any form of the chord
        // leaves a Stitchwork field alone
        foreach (var half in keybindField.FieldType.GetFields(
                   BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
          if (half.GetValue(value) is ConfigEntry<KeyCode> entry)
          {
            // The entry itself is stored, not its value, so a later rebind is seen by UsesEditKey.
            _keybinds.Add(entry);
            if (keybindField.Name == "ToggleEditor")
              _editKey = entry;
          }
      }

      Plugin.Logger.LogInfo($"[ArchitectBridge] Architect's edit keys: {_keybinds.Count} keybinds and the quick bar on 1 to 9" + (_editKey == null ? "; the edit toggle did not resolve." : "."));
    }
  }
}
