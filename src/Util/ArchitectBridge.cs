/*
 * Reads another mod's static state by reflection. Each area is resolved lazily on first use and at
 * most once per session, and a part that does not resolve turns off only its own feature.
 * ShouldSuppressLoadCollection both decides suppression and notices when the preload has ended.
 * The edit-mode check and the edit-key guard are set up together on the first IsEditing read. The
 * sharer's open state and buttons come from one probe, and the key probe collects every keybind
 * entry. Field and property reads are cached as compiled delegates, with reflection reads as
 * fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using BepInEx.Configuration;
using Stitchwork.GUI;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using UnityEngine;

namespace Stitchwork.Util;

/// <summary>
/// Cooperation with Architect, when it is installed:
/// 1. Its preload is observed: while it runs, Stitchwork's LoadCollection calls are suppressed,
///    and once it finishes a sliced reload applies our skins to everything that was held.
/// 2. Its edit mode is yielded to, and its edit key does nothing while a Stitchwork field or
///    key capture has the keys.
/// 3. Its level sharer is cared for: the pull tabs keep clear of its buttons and give way
///    while it is open.
/// </summary>
internal static class ArchitectBridge
{
    // --- Preload bridge -------------------------------------------------------

    private static bool _init;
    private static FieldInfo _fiHasPreloaded; // Architect.Content.Preloads.PreloadManager.HasPreloaded
    private static FieldInfo _fiIsLoading;    // ...PreloadManager.IsLoading

    private static bool _inEpisode;
    private static float _episodeStart;
    private static int _suppressedThisEpisode;
    private static bool _stuckReleased;  // watchdog fired this session — bridge permanently off

    /// <summary>
    /// Both fields must resolve; with either missing, every suppression query answers false.
    /// </summary>
    public static bool BridgeAvailable => _fiHasPreloaded != null && _fiIsLoading != null;

    private static void InitBridge()
    {
        // The flag is set before the lookup, so a missing type is not searched for again.
        if (_init)
            return;
        _init = true;
        Type pm = TypeLookup.Find("Architect.Content.Preloads.PreloadManager", "Architect");
        if (pm == null)
            return; // Architect not installed — bridge stays off forever this session
        _fiHasPreloaded = pm.GetField("HasPreloaded", BindingFlags.Public | BindingFlags.Static);
        _fiIsLoading = pm.GetField("IsLoading", BindingFlags.Public | BindingFlags.Static);
        if (BridgeAvailable)
            Plugin.Logger.LogInfo("[ArchitectBridge] Architect detected — LoadCollection " + "will hold during its preload (mirror of Architect's own PatchworkFix, applied on our side).");
        else
            Plugin.Logger.LogWarning("[ArchitectBridge] Architect detected but PreloadManager.HasPreloaded/IsLoading " + "did not resolve (their internals moved?) — preload guard inactive. Vanilla captures " + "during Architect preload are unguarded this session.");
    }

    /// <summary>True while a LoadCollection call should be suppressed.</summary>
    public static bool ShouldSuppressLoadCollection()
    {
        if (!_init)
            InitBridge();
        if (!BridgeAvailable || _stuckReleased)
            return false;

        bool architectLoading;
        try
        {
            // The preload counts as running while HasPreloaded is still false or IsLoading is
            // true; both are unboxed as bool, so a field of another type ends in the catch below.
            architectLoading = !(bool)_fiHasPreloaded.GetValue(null) || (bool)_fiIsLoading.GetValue(null);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"[ArchitectBridge] PreloadManager read failed ({ex.Message}) — guard disabled for session.");
            // Setting _stuckReleased turns the guard off for the rest of the session, since every
            // later call returns at the check above.
            _stuckReleased = true;
            return false;
        }

        if (architectLoading)
        {
            // The episode clock starts at the first call that sees the preload running, not when
            // the preload itself began.
            if (!_inEpisode)
            {
                _inEpisode = true;
                _episodeStart = Time.realtimeSinceStartup;
                _suppressedThisEpisode = 0;
                Plugin.Logger.LogDebug("[ArchitectBridge] Architect preloading — holding LoadCollection.");
            }
            else if (Time.realtimeSinceStartup - _episodeStart > 90f)
            {
                // For example, an episode opened at 12 s trips here on the first call after 102 s;
                // from then on nothing is suppressed this session, and the call that trips it is
                // not counted.
                _stuckReleased = true;
                _inEpisode = false;
                Plugin.Logger.LogWarning("[ArchitectBridge] Architect has reported 'preloading' for >90 s — releasing " + "the guard for this session so skins aren't suppressed indefinitely. If " + "Architect's preload genuinely runs this long on this machine, report it to us.");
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

        // The end of the preload is only seen on the first call after it, so the reload is raised
        // then rather than at the moment the preload finished.
        if (_inEpisode)
        {
            // Architect's preload just finished: re-apply everything that was held in one sliced pass.
            _inEpisode = false;
            if (_suppressedThisEpisode > 0)
            {
                Plugin.Logger.LogInfo($"[ArchitectBridge] Architect preload finished — {_suppressedThisEpisode} suppressed " + "LoadCollection call(s); raising a sliced tk2d reload to apply skins to them.");
                SpriteFileWatcher.ReloadSpritesSliced = true;
                SpriteFileWatcher.ReloadSprites = true;
            }
        }
        return false;
    }

    // --- Edit mode bridge ------------------------------------------------------

    private static Func<bool> _isEditing;
    private static bool _editProbed;

    /// <summary>True while Architect's editor is in edit mode.</summary>
    public static bool IsEditing
    {
        get
        {
            // The probe runs once and also installs the edit-key check, so that check is added
            // only after the first IsEditing read.
            if (!_editProbed)
            {
                _editProbed = true;
                ResolveEditBridge();
            }
            return _isEditing != null && _isEditing();
        }
    }

    private static void ResolveEditBridge()
    {
        Type editManager = TypeLookup.Find("Architect.Editor.EditManager", "Architect");
        if (editManager == null)
            return;
        // The field must be a public static bool; anything else leaves IsEditing false for the
        // session.
        FieldInfo isEditing = editManager.GetField("IsEditing", BindingFlags.Public | BindingFlags.Static);
        if (isEditing == null || isEditing.FieldType != typeof(bool))
        {
            Plugin.Logger.LogWarning("[ArchitectBridge] Architect present but EditManager.IsEditing did not resolve — " + "Stitchwork does not give way to its edit mode.");
            return;
        }
        // The field is read often, so its read is compiled once. A compile failure falls back
        // to the reflection read.
        try
        {
            // The lambda reads the static field directly, so each call is a delegate call instead
            // of a reflection lookup with boxing.
            _isEditing = Expression.Lambda<Func<bool>>(Expression.Field(null, isEditing)).Compile();
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"[ArchitectBridge] EditManager accessor compile failed ({ex.Message}); using reflection fallback.");
            _isEditing = () => (bool)isEditing.GetValue(null);
        }
        Plugin.Logger.LogInfo("[ArchitectBridge] Architect detected — Stitchwork's interface gives way while its " + "editor is in edit mode.");

        // EditManager.ToggleChecks decides whether the edit key may toggle the editor: the added
        // check keeps it shut while a Stitchwork field or key capture has the keys.
        object toggleChecks = editManager.GetField("ToggleChecks", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
        if (toggleChecks is List<Func<bool>> checks)
        {
            // The check returns false while GUIHelper.GameInputBlocked is set, and it is added
            // only once, since the probe does not run again.
            checks.Add(() => !GUIHelper.GameInputBlocked);
            Plugin.Logger.LogInfo("[ArchitectBridge] Architect's edit key does nothing while a Stitchwork " + "text field or key capture has the keys.");
        }
        else
        {
            Plugin.Logger.LogWarning("[ArchitectBridge] EditManager.ToggleChecks did not resolve: typing in a " + "Stitchwork field can toggle Architect's editor.");
        }
    }

    // --- Level sharer ---------------------------------------------------------

    private static FieldInfo _openBtn;   // SharerManager.OpenSharerBtn
    private static FieldInfo _eraseBtn;  // SharerManager.EraseEditsBtn / _eraseEditsBtn
    private static Func<bool> _sharerOpen;
    private static bool _sharerProbed;
    /// <summary>
    /// Shared four-corner buffer for GetWorldCorners, refilled by each Over call so no array is
    /// allocated per test.
    /// </summary>
    private static readonly Vector3[] _corners = new Vector3[4];

    /// <summary>True while Architect's level sharer is open.</summary>
    public static bool SharerOpen
    {
        get
        {
            ProbeSharer();
            return _sharerOpen != null && _sharerOpen();
        }
    }

    /// <summary>True when a screen point is within the margin of Architect's
    /// "Open Sharer" or "Erase Edits" buttons.</summary>
    public static bool OverSharerButton(Vector2 screen, float margin)
    {
        ProbeSharer();
        // Either button alone is enough; a button whose field did not resolve never counts as
        // covered.
        return Over(_openBtn, screen, margin) || Over(_eraseBtn, screen, margin);
    }

    private static bool Over(FieldInfo f, Vector2 p, float margin)
    {
        // Unity's overloaded == makes a destroyed GameObject compare equal to null, and an
        // inactive button is treated as absent.
        if (f?.GetValue(null) is not GameObject go || go == null || !go.activeInHierarchy)
            return false;
        if (go.transform is not RectTransform rt)
            return false;
        // Corner 0 is bottom-left and corner 2 top-right, so the test is a box grown by the margin
        // on every side: corners (100, 50) and (300, 90) with margin 10 accept x from 90 to 310
        // and y from 40 to 100.
        rt.GetWorldCorners(_corners);
        return p.x >= _corners[0].x - margin && p.x <= _corners[2].x + margin
            && p.y >= _corners[0].y - margin && p.y <= _corners[2].y + margin;
    }

    /// <summary>Reflective read of Architect's SharerManager. A missing piece disables the
    /// features that need it and is logged, never thrown.</summary>
    private static void ProbeSharer()
    {
        if (_sharerProbed)
            return;
        _sharerProbed = true;
        Type t = TypeLookup.Find("Architect.Sharer.SharerManager", "Architect");
        if (t == null)
            return;
        _openBtn = t.GetField("OpenSharerBtn", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
        // The erase button is looked up under either of two field names, public or not.
        _eraseBtn = t.GetField("EraseEditsBtn", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)
                 ?? t.GetField("_eraseEditsBtn", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
        Expression body = null;
        Func<object> slow = null;
        // Names are tried in order, field before property for each, and the first bool match wins,
        // so _sharerOpen takes precedence over SharerOpen.
        foreach (string name in new[] { "_sharerOpen", "SharerOpen" })
        {
            FieldInfo f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            if (f != null && f.FieldType == typeof(bool))
            {
                body = Expression.Field(null, f);
                slow = () => f.GetValue(null);
            }
            else
            {
                PropertyInfo p = t.GetProperty(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                // A property needs a getter, public or not, to be usable here.
                if (p != null && p.PropertyType == typeof(bool) && p.GetGetMethod(true) != null)
                {
                    body = Expression.Property(null, p);
                    slow = () => p.GetValue(null);
                }
            }
            if (body != null)
                break;
        }
        if (body != null)
        {
            try
            {
                _sharerOpen = Expression.Lambda<Func<bool>>(body).Compile();
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning($"[ArchitectBridge] SharerManager accessor compile failed ({ex.Message}); using reflection fallback.");
                // The fallback reads the same field or property that the expression was built
                // from.
                _sharerOpen = () => (bool)slow();
            }
        }
        else
        {
            Plugin.Logger.LogWarning("[ArchitectBridge] SharerManager's open state (_sharerOpen, SharerOpen) " + "did not resolve: Stitchwork does not give way to Architect's level sharer.");
        }
        // The button check is separate from the open state, so the sharer can still be given way
        // to when only the buttons are missing.
        if (_openBtn == null || _eraseBtn == null)
        {
            Plugin.Logger.LogWarning("[ArchitectBridge] SharerManager's buttons did not resolve: the pull " + "tabs can cover them on the title menu.");
        }
        if (_sharerOpen != null && _openBtn != null && _eraseBtn != null)
        {
            Plugin.Logger.LogInfo("[ArchitectBridge] Architect's level sharer found: Stitchwork gives way while " + "it is open, and the pull tabs keep clear of its buttons.");
        }
    }

    // --- Keybinds: number picks, Architect's quick bar -----------------------------

    private static readonly List<ConfigEntry<KeyCode>> _keybinds = new();
    private static ConfigEntry<KeyCode> _editKey;  // Architect's ToggleEditor
    private static bool _keysProbed;

    /// <summary>True when the key is a number (Architect's quick bar) or one of Architect's
    /// keybinds.</summary>
    public static bool UsesEditKey(KeyCode key)
    {
        // KeyCode 49 to 57 are the top-row digits 1 to 9, with 0 left out; they are checked before
        // any probe, so they count as taken even when the other mod is absent.
        if ((int)key >= 49 && (int)key <= 57)
            return true;
        ProbeKeybinds();
        // Entry values are read on every call, so a rebinding made after the probe is still
        // matched.
        foreach (ConfigEntry<KeyCode> c in _keybinds)
            if (c.Value == key)
                return true;
        return false;
    }

    /// <summary>Architect's edit key's name, or null when it is unbound or did not
    /// resolve.</summary>
    public static string EditKeyName
    {
        get
        {
            ProbeKeybinds();
            // The entry's current value is read each time, so a rebinding shows under its new
            // name.
            return _editKey != null && _editKey.Value != KeyCode.None ? KitKeys.Name(_editKey.Value) : null;
        }
    }

    /// <summary>Reflective read of Architect's Settings: the ConfigEntry fields of each
    /// Keybind field.</summary>
    private static void ProbeKeybinds()
    {
        if (_keysProbed)
            return;
        // Set before the search, so a missing Settings type or a read that throws is not retried.
        _keysProbed = true;
        Type settings = TypeLookup.Find("Architect.Storage.Settings", "Architect");
        if (settings == null)
            return;
        foreach (FieldInfo sub in settings.GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            // Keybind fields are picked by the type's short name only; its namespace is not
            // checked.
            if (sub.FieldType.Name != "Keybind")
                continue;
            object k = sub.GetValue(null);
            if (k == null)
                continue;
            // Every instance field of a Keybind that holds a ConfigEntry<KeyCode> is collected, so
            // one Keybind can add several entries; under ToggleEditor the last one found becomes
            // the edit key.
            foreach (FieldInfo f in sub.FieldType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                if (f.GetValue(k) is ConfigEntry<KeyCode> kc)
                {
                    _keybinds.Add(kc);
                    if (sub.Name == "ToggleEditor")
                        _editKey = kc;
                }
        }
        Plugin.Logger.LogInfo($"[ArchitectBridge] Architect's edit keys: {_keybinds.Count} keybinds and the " + "quick bar on 1 to 9" + (_editKey == null ? "; the edit toggle did not resolve." : "."));
    }
}
