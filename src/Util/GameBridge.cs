using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Stitchwork.Util;

/// <summary>
/// Bridges to the game's own members (GameManager / SceneLoadInfo scene
/// transitions, pause defusal, HeroController, HUD). The scene-transition,
/// pause and CoreLoop handles resolve by NAME through reflection, so a game
/// update that renames or removes a member degrades the feature to a logged
/// warning instead of a crash. GameManager's instance resolves as a static
/// property (UnsafeInstance, falling back to instance).
/// SetHeroInvincible engages CheatManager.Invincibility as FullInvincible on
/// Silksong, and PlayerData.isInvincible on Hollow Knight.
/// </summary>
public static class GameBridge
{
    /// <summary>True when the running game is Hollow Knight; false for
    /// Silksong. Decides which game's members the bridges read.</summary>
    public static readonly bool IsHK1 =
        IsHollowKnightProcess(BepInEx.Paths.ProcessName);

    /// <summary>Whether the process is Hollow Knight. "Hollow Knight Silksong"
    /// normalizes to "hollowknightsilksong", so the match is exact after
    /// normalizing — never a prefix test, which the sibling name begins
    /// with.</summary>
    private static bool IsHollowKnightProcess(string name)
    {
        // Spaces and underscores are stripped before an exact, case-insensitive compare.
        // "Hollow_Knight" becomes "HollowKnight" and matches; "Hollow Knight Silksong" becomes
        // "HollowKnightSilksong" and does not.
        return name != null
            && string.Equals(
                name.Replace(" ", "").Replace("_", ""),
                "hollowknight",
                System.StringComparison.OrdinalIgnoreCase);
    }

    private static bool _bridgeInit;
    private static Type _gmType;
    private static PropertyInfo _gmInstanceProp;
    private static MethodInfo _gmBeginSceneTransition;
    private static MethodInfo _gmGetSceneNameString;
    private static FieldInfo _gmEntryGateNameField;
    private static MethodInfo _gmIsGamePaused;
    private static MethodInfo _gmPauseGameToggle;
    private static MethodInfo _gmReturnToMenuNoSave;
    private static MethodInfo _gmDoEmergencyQuit;
    private static MethodInfo _gmReturnToMenuCoroutine;
    private static Type _gmRtmSaveModesType;
    private static Type _sliType;
    private static FieldInfo _sliSceneName;
    private static FieldInfo _sliEntryGateName;
    private static FieldInfo _sliIsFirstLevel;
    private static FieldInfo _sliAlwaysUnloadUnusedAssets;
    private static Type _coreLoopType;
    private static MethodInfo _clInvokeNext;
    private static MethodInfo _clInvokeOnGameThread;
    private static bool _warnedGmInstanceThrow;

    /// <summary>
    /// Only the instance property, BeginSceneTransition and the SceneLoadInfo type are required.
    /// The name getter, the gate field and the SceneLoadInfo fields may be missing;
    /// TriggerSceneReloadCurrent then aborts on an empty name or leaves those fields at their
    /// defaults.
    /// </summary>
    public static bool CanReloadScene =>
        _gmInstanceProp != null &&
        _gmBeginSceneTransition != null &&
        _sliType != null;

    /// <summary>True when GameManager.instance is non-null (the
    /// "not-a-menu-scene" proxy). Re-reads the getter every call; throwing
    /// getters are caught and degrade to false so callers don't need
    /// defensive try/catch at every site. Warns once.</summary>
    public static bool IsGameManagerLive
    {
        get
        {
            if (_gmInstanceProp == null) return false;
            // Only TargetInvocationException is caught, which is how reflection wraps an exception
            // thrown inside the getter.
            try { return _gmInstanceProp.GetValue(null) != null; }
            catch (TargetInvocationException tie)
            {
                // The flag limits the warning to the first failure; later failures still return
                // false, just silently.
                if (!_warnedGmInstanceThrow)
                {
                    _warnedGmInstanceThrow = true;
                    Plugin.Logger.LogWarning(
                        $"[GameBridge] GameManager.instance getter threw: {tie.InnerException ?? tie} " +
                        "— IsGameManagerLive degrading to false.");
                }
                return false;
            }
        }
    }

    /// <summary>Tokens whose presence in a scene name (case-insensitive) marks
    /// a main-menu scene.</summary>
    private static readonly string[] MenuSceneTokens = { "menu", "title", "mode_select" };

    public static bool IsInMenuScene =>
        IsMenuSceneName(SceneManager.GetActiveScene().name);

    /// <summary>Whether a scene NAME is a main-menu scene: it contains any of
    /// the menu tokens, case-insensitive. Null or empty is not a menu.</summary>
    public static bool IsMenuSceneName(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        foreach (var tok in MenuSceneTokens)
            if (name.IndexOf(tok, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    /// <summary>Whether a scene NAME is one of the game's "Menu_" scenes
    /// (ordinal prefix match). Null or empty is not.</summary>
    public static bool IsTitleSceneName(string name)
    {
        // Ordinal and case-sensitive: "menu_title" is not a title scene here, though
        // IsMenuSceneName accepts it.
        return !string.IsNullOrEmpty(name)
            && name.StartsWith("Menu_", StringComparison.Ordinal);
    }

    /// <summary>True when a GameManager is live and the active scene is not a
    /// menu scene.</summary>
    public static bool IsInGameScene => IsGameManagerLive && !IsInMenuScene;

    /// <summary>Bind GameManager, SceneLoadInfo and CoreLoop. Call from Awake
    /// after the assembly loads.</summary>
    public static void InitBridge()
    {
        if (_bridgeInit) return;
        // Set before any lookup, so a second call never re-resolves, even when every handle came
        // back null.
        _bridgeInit = true;

        _gmType = Type.GetType("GameManager, Assembly-CSharp");
        if (_gmType != null)
        {
            // UnsafeInstance is tried first and instance only when it is absent; whichever
            // resolves is the one every live check reads.
            _gmInstanceProp = _gmType.GetProperty("UnsafeInstance",
                BindingFlags.Public | BindingFlags.Static)
                ?? _gmType.GetProperty("instance",
                    BindingFlags.Public | BindingFlags.Static);
            _gmBeginSceneTransition = _gmType.GetMethod("BeginSceneTransition",
                BindingFlags.Public | BindingFlags.Instance);
            _gmGetSceneNameString = _gmType.GetMethod("GetSceneNameString",
                BindingFlags.Public | BindingFlags.Instance);
            _gmEntryGateNameField = _gmType.GetField("entryGateName",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            _gmIsGamePaused = _gmType.GetMethod(
                "IsGamePaused", BindingFlags.Public | BindingFlags.Instance,
                null, Type.EmptyTypes, null);
            // PauseGameToggle(bool) — post-pause UI/hero/audio cleanup path.
            _gmPauseGameToggle = _gmType.GetMethod(
                "PauseGameToggle", BindingFlags.Public | BindingFlags.Instance,
                null, new[] { typeof(bool) }, null);
            // ReturnToMainMenuNoSave() — the menu return without saving.
            // DoEmergencyQuit is the fallback when it is missing.
            _gmReturnToMenuNoSave = _gmType.GetMethod(
                "ReturnToMainMenuNoSave", BindingFlags.Public | BindingFlags.Instance,
                null, Type.EmptyTypes, null);
            _gmDoEmergencyQuit = _gmType.GetMethod(
                "DoEmergencyQuit", BindingFlags.Public | BindingFlags.Instance,
                null, Type.EmptyTypes, null);
            // ReturnToMainMenu(ReturnToMainMenuSaveModes, Action<bool>) — the
            // coroutine-shaped teardown, the last fallback when neither
            // no-save handle resolves.
            _gmRtmSaveModesType = _gmType.GetNestedType("ReturnToMainMenuSaveModes",
                BindingFlags.Public);
            // The coroutine overload is looked up by its exact parameter types, which needs the
            // nested enum type first; without that enum the last fallback stays null.
            if (_gmRtmSaveModesType != null)
            {
                _gmReturnToMenuCoroutine = _gmType.GetMethod(
                    "ReturnToMainMenu",
                    BindingFlags.Public | BindingFlags.Instance,
                    null,
                    new[] { _gmRtmSaveModesType, typeof(Action<bool>) },
                    null);
            }
        }

        _sliType = _gmType?.GetNestedType("SceneLoadInfo", BindingFlags.Public);
        if (_sliType != null)
        {
            _sliSceneName = _sliType.GetField("SceneName");
            _sliEntryGateName = _sliType.GetField("EntryGateName");
            _sliIsFirstLevel = _sliType.GetField("IsFirstLevelForPlayer");
            _sliAlwaysUnloadUnusedAssets = _sliType.GetField("AlwaysUnloadUnusedAssets");
        }

        _coreLoopType = Type.GetType("CoreLoop, Assembly-CSharp");
        if (_coreLoopType != null)
        {
            _clInvokeNext = _coreLoopType.GetMethod("InvokeNext",
                BindingFlags.Public | BindingFlags.Static);
            _clInvokeOnGameThread = _coreLoopType.GetMethod("InvokeOnGameThread",
                BindingFlags.Public | BindingFlags.Static);
        }

        if (!CanReloadScene)
        {
            Plugin.Logger.LogWarning(
                "[GameBridge] Scene-reload handles did not fully resolve. " +
                $"gmType={_gmType != null}, instance={_gmInstanceProp != null}, " +
                $"begin={_gmBeginSceneTransition != null}, sli={_sliType != null}");
        }
        if (!CanInvokeNext)
        {
            Plugin.Logger.LogWarning(
                "[GameBridge] CoreLoop handles did not fully resolve. " +
                $"clType={_coreLoopType != null}, invokeNext={_clInvokeNext != null}, " +
                $"invokeOnGameThread={_clInvokeOnGameThread != null}. " +
                "InvokeNext / InvokeOnGameThread will fall back to inline execution.");
        }
    }

    /// <summary>Return to the main menu through the game's own save-free
    /// teardown. Returns false when GameManager is absent or no handle
    /// resolved.</summary>
    public static bool ReturnToMainMenuNoSave()
    {
        object gm = _gmInstanceProp?.GetValue(null);
        if (gm == null)
        {
            Plugin.Logger.LogWarning("[GameBridge] ReturnToMainMenuNoSave: GameManager.instance is null.");
            return false;
        }
        // Fallback order: the no-save method, then DoEmergencyQuit, then the coroutine with
        // DontSave. The first handle that resolved is the only one called.
        if (_gmReturnToMenuNoSave != null)
        {
            _gmReturnToMenuNoSave.Invoke(gm, null);
            Plugin.Logger.LogInfo("[GameBridge] ReturnToMainMenuNoSave dispatched.");
            return true;
        }
        if (_gmDoEmergencyQuit != null)
        {
            _gmDoEmergencyQuit.Invoke(gm, null);
            Plugin.Logger.LogWarning(
                "[GameBridge] ReturnToMainMenuNoSave handle missing — " +
                "dispatched DoEmergencyQuit instead.");
            return true;
        }
        // Missing both of the game's no-save teardown handles — fall to the
        // coroutine ReturnToMainMenu(DontSave) so a missing pair DEGRADES
        // instead of failing.
        if (_gmReturnToMenuCoroutine != null && _gmRtmSaveModesType != null)
        {
            var mb = gm as MonoBehaviour;
            // The name is checked before Enum.Parse because Parse throws on a name the enum lacks.
            // The coroutine is started on the GameManager itself, so it runs under that object.
            if (mb != null && Array.IndexOf(Enum.GetNames(_gmRtmSaveModesType), "DontSave") >= 0)
            {
                var dontSave = Enum.Parse(_gmRtmSaveModesType, "DontSave");
                // The callback argument is passed as null. A non-IEnumerator result falls through
                // to the final warning and false.
                var rtnCo = _gmReturnToMenuCoroutine.Invoke(gm, new object[] { dontSave, null }) as IEnumerator;
                if (rtnCo != null)
                {
                    mb.StartCoroutine(rtnCo);
                    Plugin.Logger.LogInfo(
                        "[GameBridge] ReturnToMainMenu(DontSave) coroutine dispatched (HK1 shape).");
                    return true;
                }
            }
        }
        Plugin.Logger.LogWarning("[GameBridge] No main-menu return handle resolved.");
        return false;
    }

    /// <summary>Toggle damage invincibility. ON: remember the prior state,
    /// engage. OFF: restore only if this bridge engaged it, else false.
    /// Hollow Knight stores it on PlayerData.isInvincible; Silksong on
    /// CheatManager.Invincibility.</summary>
    public static bool SetHeroInvincible(bool on)
    {
        return IsHK1 ? Hk1SetInvincible(on) : SilksongSetInvincible(on);
    }

    /// <summary>Hollow Knight damage guard: PlayerData.isInvincible on
    /// HeroController.playerData.</summary>
    private static bool Hk1SetInvincible(bool on)
    {
        var hero = HeroController.instance;
        var pd = hero == null ? null : hero.playerData;
        if (pd == null) return false;
        if (on)
        {
            // Only the first ON records the prior state. Repeated ON calls leave the saved value
            // alone, so OFF restores the state from before the first ON.
            if (!_guardEngaged)
            {
                // The flag is stored as 1 or 0 because _savedInvincibility is an int shared with
                // the Silksong path, which stores the enum's numeric value.
                _savedInvincibility = pd.isInvincible ? 1 : 0;
                _guardEngaged = true;
                Plugin.Logger.LogInfo(
                    $"[GameBridge] Damage guard engaged: PlayerData.isInvincible {pd.isInvincible} → True.");
            }
            pd.isInvincible = true;
            return true;
        }
        // OFF without a matching ON returns false and leaves PlayerData untouched.
        if (!_guardEngaged) return false;
        pd.isInvincible = _savedInvincibility != 0;
        _guardEngaged = false;
        Plugin.Logger.LogInfo(
            $"[GameBridge] Damage guard released: PlayerData.isInvincible restored to {pd.isInvincible}.");
        return true;
    }

    // Silksong's invincibility lives on CheatManager. NoInlining keeps that
    // reference inside its own method, so the class still loads where the
    // type is absent.
    private static int _savedInvincibility;
    private static bool _guardEngaged;

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool SilksongSetInvincible(bool on)
    {
        if (on)
        {
            if (!_guardEngaged)
            {
                // The enum goes through int so both games can share _savedInvincibility; the cast
                // back on release recovers the same state.
                _savedInvincibility = (int)CheatManager.Invincibility;
                _guardEngaged = true;
                Plugin.Logger.LogInfo(
                    "[GameBridge] Damage guard engaged: CheatManager.Invincibility " +
                    $"{(CheatManager.InvincibilityStates)_savedInvincibility} → FullInvincible.");
            }
            CheatManager.Invincibility = CheatManager.InvincibilityStates.FullInvincible;
            return true;
        }
        // Restore only what this bridge engaged — restoring without having
        // engaged would overwrite a state it never set.
        if (!_guardEngaged)
            return false;
        CheatManager.Invincibility = (CheatManager.InvincibilityStates)_savedInvincibility;
        _guardEngaged = false;
        Plugin.Logger.LogInfo(
            "[GameBridge] Damage guard released: CheatManager.Invincibility " +
            $"restored to {(CheatManager.InvincibilityStates)_savedInvincibility}.");
        return true;
    }

    // Per-type cache of the public mapZone field (null when the type has none).
    private static readonly Dictionary<Type, FieldInfo> _mapZoneFields = new Dictionary<Type, FieldInfo>();

    /// <summary>Map zone of the named scene: the public mapZone field of the
    /// first component carrying one on a "SceneManager"-tagged object in that
    /// scene. Null for "NONE", for an empty name, or when none is found.</summary>
    public static string SceneMapZone(string sceneName)
    {
        if (string.IsNullOrEmpty(sceneName)) return null;
        foreach (var root in GameObject.FindGameObjectsWithTag("SceneManager"))
        {
            // FindGameObjectsWithTag spans all loaded scenes, so roots belonging to other scenes
            // are filtered out by name.
            if (root == null || root.scene.name != sceneName) continue;
            foreach (var mb in root.GetComponents<MonoBehaviour>())
            {
                if (mb == null) continue;
                Type t = mb.GetType();
                // Types without a mapZone field are cached as null too, so each component type is
                // reflected at most once.
                if (!_mapZoneFields.TryGetValue(t, out var fi))
                    _mapZoneFields[t] = fi = t.GetField(
                        "mapZone", BindingFlags.Public | BindingFlags.Instance);
                if (fi == null) continue;
                // ToString gives the member name for an enum value, which is what the "NONE"
                // compare expects.
                string z = fi.GetValue(mb)?.ToString();
                // The search stops at the first component that has the field, even when its value
                // is null. Later components and later tagged roots are never consulted.
                return z == "NONE" ? null : z;
            }
        }
        return null;
    }

    /// <summary>Equipped crest id on Silksong; null on Hollow Knight or
    /// without PlayerData.</summary>
    public static string CrestId(PlayerData pd)
        => pd == null || IsHK1 ? null : SilksongCrest(pd);

    /// <summary>Silksong crest read, kept out of line.</summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static string SilksongCrest(PlayerData pd) => pd.CurrentCrestID;

    /// <summary>Needle upgrades on Silksong; -1 on Hollow Knight or without
    /// PlayerData.</summary>
    public static int NeedleLevel(PlayerData pd)
        => pd == null || IsHK1 ? -1 : SilksongNeedle(pd);

    /// <summary>Silksong needle read, kept out of line.</summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static int SilksongNeedle(PlayerData pd) => pd.nailUpgrades;


    /// <summary>Current HeroController, or null on the menu / between scenes.</summary>
    public static HeroController Hero => HeroController.UnsafeInstance;

    /// <summary>Current GameManager, or null on the menu / between scenes.</summary>
    public static GameManager GameManagerOrNull => GameManager.UnsafeInstance;

    /// <summary>Redraw the HUD: clear each bind-orb frame's crest, hide an
    /// active Reaper effect, recycle the drawn silk chunks, wake disabled FSMs
    /// that answer the reset event and broadcast it. Returns null on success,
    /// or the reason it did nothing ("Hollow Knight" there).</summary>
    public static string RedrawHud()
        => IsHK1 ? "Hollow Knight"
     : SilksongRedrawHud();

    /// <summary>Why RedrawHud would do nothing right now, or null when it would
    /// act — the same checks RedrawHud opens with.</summary>
    public static string HudRedrawBlocker()
        => IsHK1 ? "Hollow Knight"
     : SilksongHudRedrawBlocker();

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static string SilksongHudRedrawBlocker()
    {
        // The same menu-token test as IsInMenuScene, so any active scene whose name contains a
        // token blocks the redraw.
        if (GameManagerOrNull == null || IsInMenuScene) return "not in a game scene";
        if (Hero == null) return "no hero";
        if (!HudCanvas.IsVisible) return "the HUD is hidden";
        return null;
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static string SilksongRedrawHud()
    {
        string blocker = SilksongHudRedrawBlocker();
        if (blocker != null) return blocker;
        // A lookup that fails stays null, so it is retried on every call rather than remembered as
        // missing.
        if (_frameCrest == null)
            _frameCrest = typeof(BindOrbHudFrame).GetField(
                "currentFrameCrest", BindingFlags.Instance | BindingFlags.NonPublic);
        if (_frameReaperFx == null)
            _frameReaperFx = typeof(BindOrbHudFrame).GetField(
                "reaperModeEffect", BindingFlags.Instance | BindingFlags.NonPublic);
        if (_frameCrest == null || _frameReaperFx == null)
            return "a BindOrbHudFrame field was not found";

        int frames = 0, orbs = 0;

        // Clear each frame's crest and hide its Reaper effect when it is active.
        foreach (var frame in UnityEngine.Object.FindObjectsByType<BindOrbHudFrame>(FindObjectsSortMode.None))
        {
            // Clearing the private crest field leaves the frame with no crest recorded.
            _frameCrest.SetValue(frame, null);
            frames++;
            var reaper = _frameReaperFx.GetValue(frame) as Component;
            // Only an effect whose own object is active is hidden and counted, so orbs counts
            // effects actually switched off.
            if (reaper != null && reaper.gameObject.activeSelf)
            {
                reaper.gameObject.SetActive(false);
                orbs++;
            }
        }
        // Recycle the drawn silk chunks so the spool draws them afresh.
        int chunks = UndrawSilk();
        // A disabled FSM does not receive broadcasts: enable every one whose
        // global transitions answer the reset event, then broadcast it.
        int woken = 0;
        foreach (var fsm in UnityEngine.Object.FindObjectsByType<PlayMakerFSM>(FindObjectsSortMode.None))
        {
            // Already-enabled FSMs are skipped, so woken counts only the ones switched on here.
            if (fsm == null || fsm.enabled || !AnswersHudReset(fsm)) continue;
            // Enabled before the broadcast below, since the broadcast reaches only enabled FSMs.
            fsm.enabled = true;
            woken++;
        }
        PlayMakerFSM.BroadcastEvent(HudReset);

        Plugin.Logger.LogInfo(
            $"[HUD] Redraw: {HudReset} sent; {woken} sleeping FSM(s) woken; " +
            $"frame: {frames} reset" + (orbs > 0 ? ", Reaper effect hidden; " : "; ") +
            (chunks >= 0 ? $"{chunks} silk chunk(s) cleared." : "silk chunks kept: SilkSpool fields not found."));
        return null;
    }

    /// <summary>Recycle every drawn silk chunk and the parts chunk, and mark
    /// the spool as not drawn. Returns how many chunks were listed, 0 without
    /// a spool, or -1 when a spool field did not resolve.</summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static int UndrawSilk()
    {
        var spool = SilkSpool.Instance;
        if (spool == null) return 0;
        if (_spoolDrawn == null)
            _spoolDrawn = typeof(SilkSpool).GetField(
                "hasDrawnSpool", BindingFlags.Instance | BindingFlags.NonPublic);
        if (_spoolChunks == null)
            _spoolChunks = typeof(SilkSpool).GetField(
                "silkChunks", BindingFlags.Instance | BindingFlags.NonPublic);
        if (_spoolParts == null)
            _spoolParts = typeof(SilkSpool).GetField(
                "partsChunk", BindingFlags.Instance | BindingFlags.NonPublic);
        if (_spoolUsing == null)
            _spoolUsing = typeof(SilkSpool).GetField(
                "wasUsingChunk", BindingFlags.Instance | BindingFlags.NonPublic);
        if (_spoolDrawn == null || _spoolChunks == null || _spoolParts == null || _spoolUsing == null)
            return -1;

        var chunks = (System.Collections.Generic.List<SilkChunk>)_spoolChunks.GetValue(spool);
        // Counted before clearing, and null entries are counted too, so the result is the list
        // length, not the number recycled.
        int n = chunks.Count;
        foreach (var c in chunks)
            if (c != null) c.gameObject.Recycle();
        // Recycled first, then cleared; clearing first would drop the only references to the chunk
        // objects.
        chunks.Clear();
        var parts = (SilkChunk)_spoolParts.GetValue(spool);
        if (parts != null) parts.gameObject.Recycle();
        _spoolParts.SetValue(spool, null);
        _spoolUsing.SetValue(spool, null);
        // hasDrawnSpool is reset last, after the chunk list and parts slot are emptied.
        _spoolDrawn.SetValue(spool, false);
        return n;
    }

    private static FieldInfo _frameCrest;
    private static FieldInfo _frameReaperFx;
    private static FieldInfo _spoolDrawn, _spoolChunks, _spoolParts, _spoolUsing;
    // Global PlayMaker event broadcast to redraw the HUD.
    private const string HudReset = "HUD APPEAR RESET";
    private static FieldInfo _hk1SceneLoad;

    private static bool AnswersHudReset(PlayMakerFSM fsm)
    {
        foreach (var t in fsm.FsmGlobalTransitions)
            if (t.EventName == HudReset) return true;
        return false;
    }

    /// <summary>The GameManager's last scene load record, or null without a
    /// GameManager.</summary>
    public static SceneLoad LastSceneLoad()
    {
        GameManager gm = GameManagerOrNull;
        if (gm == null) return null;
        if (!IsHK1) return SilksongLastSceneLoad(gm);
        if (_hk1SceneLoad == null)
            _hk1SceneLoad = typeof(GameManager).GetField(
                "sceneLoad", BindingFlags.Instance | BindingFlags.NonPublic);
        // The private field lookup is retried each call while it is missing; a missing field or a
        // non-SceneLoad value yields null.
        return _hk1SceneLoad?.GetValue(gm) as SceneLoad;
    }

    /// <summary>Silksong's GameManager.LastSceneLoad, kept out of line.</summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static SceneLoad SilksongLastSceneLoad(GameManager gm) => gm.LastSceneLoad;

    /// <summary>Mark a scene load to skip the entry sequence. Silksong only;
    /// does nothing on Hollow Knight.</summary>
    public static void SkipEntry(GameManager.SceneLoadInfo info)
    {
        // The IsHK1 test keeps the Silksong-only EntrySkip write from ever being reached on Hollow
        // Knight.
        if (!IsHK1) SilksongSkipEntry(info);
    }

    /// <summary>Silksong's SceneLoadInfo.EntrySkip write, kept out of line.</summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void SilksongSkipEntry(GameManager.SceneLoadInfo info)
    {
        info.EntrySkip = true;
    }

    /// <summary>
    /// If the game is currently paused, force Time.timeScale to 1 and dispatch
    /// the game's own UN-pause path (PauseGameToggle(false)) so a scene
    /// transition started afterwards can tick to completion.
    /// Without this, BeginSceneTransition called while a pause is in effect
    /// can stall because Time.timeScale = 0 freezes the per-frame advance.
    /// </summary>
    public static void DefusePauseIfActive()
    {
        if (_gmInstanceProp == null) return;
        object gm;
        // A throwing getter ends the defusal quietly, with no warning, unlike IsGameManagerLive.
        try { gm = _gmInstanceProp.GetValue(null); }
        catch (TargetInvocationException) { return; }
        if (gm == null) return;
        DefusePauseCore(gm);
    }

    /// <summary>Pause defusal factored out of TriggerSceneReloadCurrent so
    /// other callers can reuse it without the scene-reload chain.</summary>
    private static void DefusePauseCore(object gm)
    {
        if (_gmIsGamePaused == null) return;
        // A throwing or renamed pause probe must not abort the caller: in the
        // scene reload this runs before the transition is dispatched.
        // Swallow + continue.
        bool paused = false;
        // If the probe throws, paused stays false and the method returns with the time scale
        // untouched.
        try { paused = (bool)_gmIsGamePaused.Invoke(gm, null); }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning(
                $"[GameBridge] IsGamePaused probe threw: " +
                $"{(e as TargetInvocationException)?.InnerException ?? e} — " +
                "pause-defuse skipped; scene operations while paused may freeze the transition.");
        }
        if (!paused) return;

        // Restore the time scale BEFORE dispatching the toggle coroutine.
        Time.timeScale = 1f;
        Plugin.Logger.LogInfo(
            "[GameBridge] Game was paused — forced Time.timeScale = 1 so the " +
            "scene-transition coroutine can tick. Dispatching PauseGameToggle(false) " +
            "for UI/hero/audio cleanup.");

        // Also dispatch the game's own pause-teardown coroutine, which undoes
        // the state the pause toggled. This runs AFTER forcing timeScale back
        // so the coroutine's internal waits still tick. If Invoke throws
        // (signature drift, state mismatch), we keep the timeScale override.
        if (_gmPauseGameToggle != null)
        {
            var mb = gm as MonoBehaviour;
            if (mb != null)
            {
                try
                {
                    var co = (IEnumerator)_gmPauseGameToggle.Invoke(gm, new object[] { false });
                    // The coroutine runs on the GameManager's MonoBehaviour. A GameManager that is
                    // not a MonoBehaviour skips the toggle and keeps only the time-scale override.
                    if (co != null) mb.StartCoroutine(co);
                }
                catch (Exception invErr)
                {
                    Plugin.Logger.LogWarning(
                        $"[GameBridge] PauseGameToggle(false) threw: " +
                        $"{(invErr as TargetInvocationException)?.InnerException ?? invErr}. " +
                        "Proceeding with timeScale override only — the next scene op will " +
                        "clean up residual pause UI.");
                }
            }
        }
    }

    /// <summary>
    /// Reload the current scene via the game's own BeginSceneTransition path:
    /// the scene name comes from GetSceneNameString, the gate from the
    /// recorded entry gate (corrected by ReloadGate). Returns false when the
    /// bridge is unavailable, GameManager is absent, the scene name is empty,
    /// the scene has no gate to enter by, or the transition throws.
    /// </summary>
    public static bool TriggerSceneReloadCurrent()
    {
        if (!CanReloadScene)
        {
            Plugin.Logger.LogWarning("[GameBridge] TriggerSceneReloadCurrent: bridge unavailable, skipping.");
            return false;
        }
        object gm = _gmInstanceProp.GetValue(null);
        if (gm == null)
        {
            Plugin.Logger.LogWarning("[GameBridge] TriggerSceneReloadCurrent: GameManager.instance is null.");
            return false;
        }

        // A transition started while paused can stall; defuse the pause first
        // so the transition coroutine gets the frames it needs.
        DefusePauseCore(gm);

        string name = _gmGetSceneNameString != null
            ? (string)_gmGetSceneNameString.Invoke(gm, null) : null;
        string gate = _gmEntryGateNameField != null
            ? (string)_gmEntryGateNameField.GetValue(gm) : null;

        if (string.IsNullOrEmpty(name))
        {
            Plugin.Logger.LogWarning("[GameBridge] TriggerSceneReloadCurrent: scene name is empty, aborting.");
            return false;
        }
        // Reload through the recorded gate when the scene holds it; otherwise
        // through the active gate nearest the hero; skip the reload when the
        // scene has no gate at all.
        string gateOut = ReloadGate(name, gate);
        if (gateOut == null)
        {
            Plugin.Logger.LogInfo(
                $"[GameBridge] Scene reload skipped: '{name}' has no door to enter by (recorded gate '{gate}').");
            return false;
        }
        // When the recorded gate is null, a found door always differs from it, so this message
        // also logs the null case.
        if (gateOut != gate)
        {
            Plugin.Logger.LogInfo(
                $"[GameBridge] Recorded gate '{gate}' is no door of '{name}': " +
                $"the reload enters by the nearest door, '{gateOut}'.");
        }
        gate = gateOut;

        object info;
        // Construction needs a public parameterless constructor; any failure returns false before
        // the transition is attempted.
        try { info = Activator.CreateInstance(_sliType); }
        catch (Exception e) { Plugin.Logger.LogWarning($"[GameBridge] Could not construct SceneLoadInfo: {(e as TargetInvocationException)?.InnerException ?? e}"); return false; }

        // Each field write is skipped when its field did not resolve, leaving that field at its
        // constructor default.
        _sliSceneName?.SetValue(info, name);
        _sliEntryGateName?.SetValue(info, gate ?? "");
        // Every reload is marked as not the player's first level, and unused assets are always
        // unloaded.
        _sliIsFirstLevel?.SetValue(info, false);
        _sliAlwaysUnloadUnusedAssets?.SetValue(info, true);

        try
        {
            _gmBeginSceneTransition.Invoke(gm, new object[] { info });
            Plugin.Logger.LogInfo($"[GameBridge] Scene reload dispatched: '{name}' via gate '{gate ?? string.Empty}'");
            return true;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"[GameBridge] BeginSceneTransition threw: {(e as TargetInvocationException)?.InnerException ?? e}");
            return false;
        }
    }

    /// <summary>
    /// The gate to reload the named scene by: the recorded gate when an active
    /// transition point of that name is in the scene, else the active one
    /// nearest the hero, or null when the scene has none.
    /// </summary>
    private static string ReloadGate(string sceneName, string recorded)
    {
        var hero = Hero;
        // Without a hero the distance is measured from the origin, so a gate is still picked
        // whenever the scene has one.
        Vector2 at = hero != null ? (Vector2)hero.transform.position : Vector2.zero;
        TransitionPoint closest = null;
        float dist = float.MaxValue;
        foreach (TransitionPoint tp in TransitionPoint.TransitionPoints)
        {
            // Inactive or disabled transition points are never candidates, even when one carries
            // the recorded name.
            if (tp == null || !tp.isActiveAndEnabled) continue;
            if (tp.gameObject.scene.name != sceneName) continue;
            // An early return on the recorded name means a matching recorded gate wins even when
            // another door is nearer; the nearest-door search only matters when no active gate
            // carries the recorded name.
            if (tp.name == recorded) return recorded;
            // Squared distance keeps the same ordering as true distance without a square root.
            // With the hero at (0,0), gates at (3,4) and (1,1) score 25 and 2, so the second is
            // chosen.
            float d = ((Vector2)tp.transform.position - at).sqrMagnitude;
            if (d < dist) { dist = d; closest = tp; }
        }
        return closest != null ? closest.name : null;
    }

    /// <summary>
    /// CanInvokeOnGameThread: the CoreLoop.InvokeOnGameThread handle resolved.
    /// CanInvokeNext: both the InvokeNext and InvokeOnGameThread handles
    /// resolved.
    /// </summary>
    public static bool CanInvokeOnGameThread => _clInvokeOnGameThread != null;
    /// <summary>
    /// Both handles are required, though InvokeNext itself checks only its own handle before
    /// falling back.
    /// </summary>
    public static bool CanInvokeNext => _clInvokeNext != null && _clInvokeOnGameThread != null;

    /// <summary>
    /// Queue <paramref name="action"/> through CoreLoop.InvokeNext so it runs
    /// on a later game frame rather than inside the caller's current tick.
    /// Falls back to synchronous execution if the handle is missing or the
    /// call throws.
    /// </summary>
    public static void InvokeNext(Action action)
    {
        // A null action is ignored, with no queuing and no log.
        if (action == null) return;
        if (_clInvokeNext == null)
        {
            // Without the handle the action runs at once, on the caller's own stack and in the
            // current tick, so the deferral is lost.
            action();
            return;
        }
        try
        {
            _clInvokeNext.Invoke(null, new object[] { action });
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning(
                $"[GameBridge] CoreLoop.InvokeNext threw: " +
                $"{(e as TargetInvocationException)?.InnerException ?? e}. Running inline.");
            // After a throw the action runs inline here, so it still runs once on this path.
            action();
        }
    }

    /// <summary>
    /// Run an action on the game thread through CoreLoop.InvokeOnGameThread.
    /// Falls back to synchronous execution if the handle is missing or the
    /// call throws.
    /// </summary>
    public static void InvokeOnGameThread(Action action)
    {
        // A null action is ignored, with no queuing and no log.
        if (action == null) return;
        if (_clInvokeOnGameThread == null)
        {
            // The inline fallback runs on whatever thread called this method.
            action();
            return;
        }
        try
        {
            _clInvokeOnGameThread.Invoke(null, new object[] { action });
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning(
                $"[GameBridge] CoreLoop.InvokeOnGameThread threw: " +
                $"{(e as TargetInvocationException)?.InnerException ?? e}. Running inline.");
            action();
        }
    }
}
