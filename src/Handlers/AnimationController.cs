/*
 * Keeps a registry of tk2d sprite animators keyed by GameObject name and lets one selected
 * animator be paused, stepped frame by frame, frozen in place or shown a chosen clip. Harmony
 * prefixes on each Play, PlayFrom and PlayFromFrame overload register the calling animator. While
 * the selected animator is paused, its clip requests are held per animator instance and re-issued
 * by ReleasePause. Update runs every frame: it reads the hotkeys, pins a frozen animator's
 * position, advances the browse-mode preview clock, snapshots each live entry or marks it stale,
 * and evicts old stale entries. The code's own Play calls on a paused animator must set
 * FrameChangeRequested around the call so the prefixes let them through. Helpers also filter clips
 * by a single sprite, gather the hero's secondary library clips and cache each library's most-used
 * sprite collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using GlobalEnums;
using Stitchwork.GUI;
using Stitchwork.GUI.Kit;
using HarmonyLib;
using InControl;
using Newtonsoft.Json;
using Stitchwork.Handlers;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Stitchwork.Handlers;
[HarmonyPatch]
public static partial class AnimationController
{
    // ==========================================
    // PROPERTIES & FIELDS
    // ==========================================

    #region Fields

    private static Vector3 FrozenPosition;
    /// <summary>
    /// EvictOldestStale never removes the entry with this name, just as it never removes the
    /// selected one.
    /// </summary>
    private const string HeroName = "Hero_Hornet(Clone)";
    /// <summary>
    /// Once the registry holds more than this, Update evicts stale entries. The count can stay
    /// above the cap when too few entries are stale and evictable.
    /// </summary>
    private const int MaxEntries = 64;

    /// <summary>
    /// False = list Objects; true = browse clips of the selected object.
    /// </summary>
    private static bool _browseClips;

    /// <summary>Sprite lens — filter clips to those using this one sprite.</summary>
    private static tk2dSpriteCollectionData _lensColl;
    /// <summary>
    /// SetLens sets this together with _lensColl and _lensSpriteId, and ClearLens resets all three,
    /// with -1 meaning no sprite id.
    /// </summary>
    private static string _lensSpriteName;

    // -- preview (browse-mode playback) --
    private static bool _previewPlaying;
    /// <summary>
    /// The clip that Update advances while _previewPlaying is set; StopPreview clears it.
    /// </summary>
    private static tk2dSpriteAnimationClip _previewClip;
    /// <summary>
    /// Wraps modulo the clip's frame count, so it stays in 0..frames-1.
    /// </summary>
    private static int _previewFrame;
    /// <summary>
    /// Unscaled seconds carried over between Update calls; whole frame durations are taken out of
    /// it and the remainder is kept.
    /// </summary>
    private static float _previewClock;
    /// <summary>
    /// ResolvePreviewFps returns this for every entry and clip.
    /// </summary>
    private const float PreviewFallbackFps = 12f;

    /// <summary>Tree-ordered clip list for keyboard nav/preview.</summary>
    private static List<tk2dSpriteAnimationClip> _listedClips;

    /// <summary>Scene handle the config override libraries were last scanned in.</summary>
    private static int _configLibsScene;
    /// <summary>
    /// Separates "never scanned" from a scene handle that happens to equal the field's default
    /// value.
    /// </summary>
    private static bool _configLibsScanned;

    /// <summary>Off-screen RT for the current frame's sprite.</summary>
    private static RenderTexture _spritePreviewRt;

    /// <summary>Thumbnails drawn this batch.</summary>
    private static int _thumbsDrawn;

    /// <summary>Bound on cached thumbnails.</summary>
    private const int ThumbCacheCap = 96;

    /// <summary>Square RT side thumbnails are rendered at.</summary>
    private const int ThumbRenderSize = 96;

    /// <summary>Fixed row heights.</summary>
    private const float ObjectRowH = 54f;
    private const float ClipRowH = 30f;
    /// <summary>Fixed clip list height.</summary>
    private const float ClipListH = 210f;
    /// <summary>Fixed sprite-thumb column width.</summary>
    private const float CollColW = 96f;

    // Persistent preview chain: empty state and body.
    private static GameObject _pvEmpty;
    private static GameObject _pvBody;
    private static Image _pvEmptyIcon;
    private static Text _pvEmptyTitle;
    private static Text _pvEmptyHint;
    private static KitViewport _pvAtlas;
    private static KitViewport _pvSprite;
    private static KitBackdrop _pvBackdrop;
    private static KitButton _pvEdit;
    private static KitFrameReadout _pvReadout;
    /// <summary>
    /// Update flashes a key by its index whenever the matching hotkey fires.
    /// </summary>
    private static KitDeckKey[] _deck;          // step− | pause | step+ | freeze | loop
    private static (int Coll, int Id, int W, int H) _pvShown;
    private static Texture _pvSpriteTex;
    private static string _pvReadoutSig;

    // Browse-mode list
    private static GameObject _lbStage1;
    private static GameObject _lbStage2;
    private static GameObject _lbHint;
    private static KitList _lbObjects;
    private static Text _lbObjectsEmpty;
    private static string _lbObjectsSig;
    private static RectTransform _pkRow;
    private static Text _pkName;
    private static Text _pkSel;
    private static Text _pkColl;
    private static Text _pkStopped;
    private static KitButton _pkChange;
    private static KitButton _pkPick;
    private static InputField _lbSearch;
    private static Text _lbCount;
    private static Text _lbNoLib;
    private static Text _lbClipsEmpty;
    private static KitButton _lbLens;
    private static KitSegmented _lbSort;
    private static KitList _lbClips;
    /// <summary>True when any visible row carries a sprite thumb — widens the collection
    /// column reserve so all rows' text starts at the same x.</summary>
    private static bool _lbReserveColl;
    private static string _lbClipsSig;
    private static float _lbRecentAt;
    private static tk2dSpriteAnimationClip _lbCurrent;
    private static GameObject _lbConsole;
    /// <summary>
    /// Raised by SelectFromWorldPick after the selection has been reset.
    /// </summary>
    private static bool _revealPending;
    // Status-line micro-profile.
    private static long _lbStampList;
    private static long _lbStampRows;
    private static bool _lbRowsBuilt;
    private static float _lbSlowNoteAt;

    /// <summary>Width of one row's sprite thumb slot.</summary>
    private const float ThumbSlot = 40f;

    // Anchor readout
    private static string _cnKey;
    private static float _cnWsAt;
    private static Transform _cnReuseRow;
    private static KitButton _cnReuse;
    private static Text _cnReuseNote;

    // Capture panel status lines
    private static Text _cnObject;
    private static Text _cnFps;
    private static Text _cnPath;
    private static GameObject _cnCard;
    private static KitButton _cnFolder;
    private static KitButton _cnEdit;
    private static KitButton _cnDetach;
    private static Text _cnAnchorLabel;
    private static Text _cnAnchorHint;
    private static Text _cnSpriteStatus;
    private static Text _cnSpot;
    private static KitSegmented _cnAnchors;

    // Workspace compile controls
    private static Text _wcWsName;
    private static Text _wcWsState;
    private static Text _wcDetail;
    private static Text _wcStep1Note;
    private static Text _wcResult;
    private static Text _wcApplOff;
    private static Text _wcReadyHint;
    private static Text _wcGifPath;
    private static KitButton _wcOpen;
    private static KitButton _wcStep1;
    private static KitButton _wcAsRendered;
    private static KitButton _wcCompile;
    private static KitButton _wcCompileAppl;
    private static KitButton _wcReady;
    private static KitButton _wcGif;
    private static KitButton _wcGifFolder;
    private static Image _wcBadge1;
    private static Image _wcBadge2;
    private static GameObject _wcStep1NoteRow;
    private static GameObject _wcGifRow;
    private static KitLever _wcRoom;
    private static bool _pivotShown;
    private static AnimCanvasCompile.WorkspaceFacts _wcFacts;
    private static tk2dSpriteAnimationClip _wcClip;
    private static string _wcReadyNote;
    private static string _wcGifNote;
    private static bool _wcGifFailed;

    // Batch controls
    private static GameObject _btIdle;
    private static GameObject _btRunning;
    private static KitButton _btExtract;
    private static KitButton _btCompile;
    private static KitButton _btAsRendered;
    private static Text _btHint;
    private static Text _btRotate;
    private static Text _btOutcome;
    private static Text _btRunTitle;
    private static Text _btRunClip;
    private static RectTransform _btBar;
    private static List<tk2dSpriteAnimationClip> _btWs;
    private static string _btOutcomeText;

    #endregion

    // Animation Controller — state and dispatch of selected clip with Harmony patches of tk2dSpriteAnimator clip-swap function for pausing, freezing, frame stepping, looping, playing clip
    #region Animation Controller

    /// <summary>Selects an animator picked in the world and opens its clips.</summary>
    internal static void SelectFromWorldPick(string name)
    {
        // SelectAnimator resets freeze, pause, search, lens and preview first, so the pick starts
        // from a clean clip-browse state.
        SelectAnimator(name);
        _revealPending = true;
    }

    // -- Animator registry ------------------------------------------------

    public static void RegisterAnimator(tk2dSpriteAnimator animator)
    {
        // Entries are keyed by GameObject name, so animators on objects with the same name share
        // one entry, and the last one registered becomes Live.
        if (animator == null || animator.gameObject == null) return;
        var name = animator.gameObject.name;
        // While the selected entry is paused, its paused animator stays Live so the pause can end
        // on it.
        if (Paused && name == SelectedAnimator && _entries.TryGetValue(name, out var cur) &&
            cur.Live != null && cur.Live != animator)
            return;
        // New entries get an increasing Seq from _seqCounter, which ClearAnimators resets to 0.
        if (!_entries.TryGetValue(name, out var entry))
        {
            entry = new AnimEntry { Name = name, Seq = _seqCounter++ };
            _entries[name] = entry;
        }
        // Registering again revives a stale entry; its snapshot is refreshed on the next Update.
        entry.Live = animator;
        entry.Stale = false;
    }

    public static void ClearAnimators()
    {
        // Runs before the registry is cleared, because ReleasePause resumes the selected animator
        // through the entry lookup and re-issues the held plays.
        ReleasePause();
        _entries.Clear();
        SelectedAnimator = null;
        Frozen = false;
        _seqCounter = 0;
        _browseClips = false;
        _clipSearch = "";
        ClearLens();
        StopPreview();
        _coverage.Clear();
        ClearThumbCache();
    }

    // -- Patches ----------------------------------------------------------

    public static void ApplyPatches(Harmony harmony)
    {
        // Each overload gets its own prefix, so a request skipped during a pause is held with its
        // original clip, start time or frame, and fps.
        harmony.Patch(AccessTools.Method(typeof(tk2dSpriteAnimator), nameof(tk2dSpriteAnimator.Play)),
            prefix: new HarmonyMethod(typeof(AnimationController), nameof(PlayPatch)));
        harmony.Patch(AccessTools.Method(typeof(tk2dSpriteAnimator), nameof(tk2dSpriteAnimator.Play), new Type[] { typeof(string) }),
            prefix: new HarmonyMethod(typeof(AnimationController), nameof(PlayWithNamePatch)));
        harmony.Patch(AccessTools.Method(typeof(tk2dSpriteAnimator), nameof(tk2dSpriteAnimator.Play), new Type[] { typeof(tk2dSpriteAnimationClip) }),
            prefix: new HarmonyMethod(typeof(AnimationController), nameof(PlayWithClipPatch)));
        harmony.Patch(AccessTools.Method(typeof(tk2dSpriteAnimator), nameof(tk2dSpriteAnimator.PlayFromFrame), new Type[] { typeof(int) }),
            prefix: new HarmonyMethod(typeof(AnimationController), nameof(PlayFromFramePatch)));
        harmony.Patch(AccessTools.Method(typeof(tk2dSpriteAnimator), nameof(tk2dSpriteAnimator.PlayFromFrame), new Type[] { typeof(string), typeof(int) }),
            prefix: new HarmonyMethod(typeof(AnimationController), nameof(PlayFromFrameWithNamePatch)));
        harmony.Patch(AccessTools.Method(typeof(tk2dSpriteAnimator), nameof(tk2dSpriteAnimator.PlayFromFrame), new Type[] { typeof(tk2dSpriteAnimationClip), typeof(int) }),
            prefix: new HarmonyMethod(typeof(AnimationController), nameof(PlayFromFrameWithClipPatch)));
        harmony.Patch(AccessTools.Method(typeof(tk2dSpriteAnimator), nameof(tk2dSpriteAnimator.PlayFrom), new Type[] { typeof(float) }),
            prefix: new HarmonyMethod(typeof(AnimationController), nameof(PlayFromPatch)));
        harmony.Patch(AccessTools.Method(typeof(tk2dSpriteAnimator), nameof(tk2dSpriteAnimator.PlayFrom), new Type[] { typeof(string), typeof(float) }),
            prefix: new HarmonyMethod(typeof(AnimationController), nameof(PlayFromWithNamePatch)));
        harmony.Patch(AccessTools.Method(typeof(tk2dSpriteAnimator), nameof(tk2dSpriteAnimator.PlayFrom), new Type[] { typeof(tk2dSpriteAnimationClip), typeof(float) }),
            prefix: new HarmonyMethod(typeof(AnimationController), nameof(PlayFromWithClipPatch)));
        // ReleasePause re-issues held requests through this overload. Its prefix lets them run
        // because Paused is cleared before the replay loop.
        harmony.Patch(AccessTools.Method(typeof(tk2dSpriteAnimator), nameof(tk2dSpriteAnimator.Play), new Type[] { typeof(tk2dSpriteAnimationClip), typeof(float), typeof(float) }),
            prefix: new HarmonyMethod(typeof(AnimationController), nameof(PlayOverrideFpsPatch)));
    }

    private static bool PlayPatchInternal(tk2dSpriteAnimator __instance)
    {
        // The heap reading is taken before any work, and the finally block records the positive
        // delta under a fixed label even when the call is suppressed.
        long heapBefore = DevProfiler.SnapshotHeapBytes();
        try
        {
            if (__instance != null)
            {
                // Every Play-family call registers its animator, which is the main way entries
                // enter the registry.
                RegisterAnimator(__instance);
                // Only the selected animator is blocked. FrameChangeRequested lets StepFrame and
                // PlayClip drive it through these same methods while it is paused.
                if (Paused && !FrameChangeRequested &&
                    SelectedAnimator == __instance.gameObject.name)
                    return false; // suppress selected clip swaps while paused
            }
            // True lets the original tk2d method run; a false return from a Harmony prefix skips
            // it.
            return true;
        }
        finally
        {
            DevProfiler.AddOpPositiveNetHeapDelta("Prefix.tk2dAnim.Play", heapBefore);
        }
    }

    // Play* skips (while paused) HOLD the request instead of dropping it, so it is
    // re-issued when the pause is released.
    public static bool PlayPatch(tk2dSpriteAnimator __instance)
    {
        // When the call is allowed it runs unchanged. Otherwise the request is stored by Hold,
        // which returns false and skips the original.
        if (PlayPatchInternal(__instance)) return true;
        // The parameterless Play replays the current clip, or the default clip if none is playing,
        // from time 0.
        return Hold(__instance, Current(__instance), 0f);
    }

    public static bool PlayWithNamePatch(tk2dSpriteAnimator __instance, string name)
    {
        if (PlayPatchInternal(__instance)) return true;
        // A name that matches no clip holds a null clip, and ReleasePause skips that entry on
        // resume.
        return Hold(__instance, __instance.GetClipByName(name), 0f);
    }

    public static bool PlayWithClipPatch(tk2dSpriteAnimator __instance, tk2dSpriteAnimationClip clip)
    {
        if (PlayPatchInternal(__instance)) return true;
        return Hold(__instance, clip, 0f);
    }

    public static bool PlayFromFramePatch(tk2dSpriteAnimator __instance, int frame)
    {
        if (PlayPatchInternal(__instance)) return true;
        // Frame 3 of a 12 fps clip is held as start time 3.001 / 12 ≈ 0.2501 s. A null clip holds
        // start time 0.
        return HoldFrame(__instance, Current(__instance), frame);
    }

    public static bool PlayFromFrameWithNamePatch(tk2dSpriteAnimator __instance, string name, int frame)
    {
        if (PlayPatchInternal(__instance)) return true;
        return HoldFrame(__instance, __instance.GetClipByName(name), frame);
    }

    public static bool PlayFromFrameWithClipPatch(tk2dSpriteAnimator __instance, tk2dSpriteAnimationClip clip, int frame)
    {
        if (PlayPatchInternal(__instance)) return true;
        return HoldFrame(__instance, clip, frame);
    }

    public static bool PlayFromPatch(tk2dSpriteAnimator __instance, float clipStartTime)
    {
        if (PlayPatchInternal(__instance)) return true;
        return Hold(__instance, Current(__instance), clipStartTime);
    }

    public static bool PlayFromWithNamePatch(tk2dSpriteAnimator __instance, string name, float clipStartTime)
    {
        if (PlayPatchInternal(__instance)) return true;
        return Hold(__instance, __instance.GetClipByName(name), clipStartTime);
    }

    public static bool PlayFromWithClipPatch(tk2dSpriteAnimator __instance, tk2dSpriteAnimationClip clip, float clipStartTime)
    {
        if (PlayPatchInternal(__instance)) return true;
        return Hold(__instance, clip, clipStartTime);
    }

    public static bool PlayOverrideFpsPatch(tk2dSpriteAnimator __instance, tk2dSpriteAnimationClip clip, float clipStartTime, float overrideFps)
    {
        if (PlayPatchInternal(__instance)) return true;
        return Hold(__instance, clip, clipStartTime, overrideFps);
    }

    /// <summary>
    /// Records the request for <see cref="TogglePause"/>/<see cref="ReleasePause"/> to re-issue
    /// on resume. Always returns false so the original call is skipped.
    /// </summary>
    private static bool Hold(tk2dSpriteAnimator a, tk2dSpriteAnimationClip clip, float start, float fps = 0f)
    {
        // Keyed by instance id, so only the latest skipped request per animator survives, and
        // earlier ones are overwritten.
        _held[a.GetInstanceID()] = new HeldPlay { Animator = a, Clip = clip, Start = start, Fps = fps };
        return false;
    }

    // Converts the frame index to a start time; the small offset keeps float error from
    // landing on the previous frame when the held play resumes.
    private static bool HoldFrame(tk2dSpriteAnimator a, tk2dSpriteAnimationClip clip, int frame)
        => Hold(a, clip, clip != null ? (frame + 0.001f) / clip.fps : 0f);

    /// <summary>
    /// Falls back to DefaultClip when the animator has no current clip.
    /// </summary>
    private static tk2dSpriteAnimationClip Current(tk2dSpriteAnimator a)
        => a.CurrentClip != null ? a.CurrentClip : a.DefaultClip;

    // -- Input handling ---------------------------------------------------

    private static bool TryGetLiveSelected(out tk2dSpriteAnimator animator)
    {
        // Succeeds only when the selected name has an entry whose Live animator and its GameObject
        // still exist in Unity's sense.
        animator = null;
        if (SelectedAnimator != null && _entries.TryGetValue(SelectedAnimator, out var entry) &&
            entry.Live != null && entry.Live.gameObject != null)
            animator = entry.Live;
        return animator != null;
    }

    public static void Update()
    {
        // Hotkeys are ignored while a text field has focus, so typing in a search box does not
        // pause or step the animation.
        if (!GUIHelper.IsTextFieldFocused)
        {
            if (Input.GetKeyDown(Plugin.Config.AnimationControllerPauseKey)) { TogglePause(); FlashDeck(1); }
            if (Input.GetKeyDown(Plugin.Config.AnimationControllerFreezeKey)) { ToggleFreeze(); FlashDeck(3); }
            if (Input.GetKeyDown(Plugin.Config.AnimationControllerNextFrameKey)) { StepFrame(1); FlashDeck(2); }
            if (Input.GetKeyDown(Plugin.Config.AnimationControllerPrevFrameKey)) { StepFrame(-1); FlashDeck(0); }
            // The loop key is optional; KeyCode.None turns it off.
            var loopKey = Plugin.Config.AnimationControllerLoopKey;
            if (loopKey != KeyCode.None && Input.GetKeyDown(loopKey)) { ToggleLoop(); FlashDeck(4); }
        }

        // Freezing pins only the transform position, re-applied every frame from the value
        // captured when freeze was turned on.
        if (Frozen && TryGetLiveSelected(out var frozen))
            frozen.gameObject.transform.position = FrozenPosition;

        // Advance preview playback using unscaledDeltaTime.
        if (_previewPlaying)
        {
            var clip = _previewClip;
            // A missing or empty preview clip ends playback rather than dividing by zero frames.
            if (clip == null || clip.frames == null || clip.frames.Length == 0)
            {
                StopPreview();
            }
            else
            {
                int frameCount = clip.frames.Length;
                // At 12 fps one frame lasts about 0.0833 s. A 0.2 s hitch advances two frames in
                // the loop below and leaves about 0.033 s on the clock.
                float frameDuration = 1f / _previewFps;
                _previewClock += Time.unscaledDeltaTime;
                while (_previewClock >= frameDuration)
                {
                    _previewClock -= frameDuration;
                    // Wrapping keeps the preview looping endlessly.
                    _previewFrame = (_previewFrame + 1) % frameCount;
                }
            }
        }

        // Snapshot / stale handling for all registered animators.
        foreach (var entry in _entries.Values)
        {
            var animator = entry.Live;

            // Unity's null check also catches destroyed objects. Live is dropped, but the entry is
            // kept as stale so its last clip can still be viewed.
            if (animator == null || animator.gameObject == null)
            {
                entry.Live = null;
                MarkStale(entry);
                continue;
            }

            // Inactive objects and out-of-range frames keep Live, so the entry resumes snapshots
            // when the object is active and valid again.
            if (!animator.gameObject.activeSelf || animator.CurrentClip == null ||
                animator.CurrentFrame < 0 || animator.CurrentFrame >= animator.CurrentClip.frames.Length)
            {
                MarkStale(entry);
                continue;
            }

            // A valid live snapshot replaces any offline view clip, and the realtime stamp orders
            // entries for eviction.
            RefreshSnapshot(entry, animator);
            entry.Stale = false;
            entry.ViewClip = null;
            entry.LastSeenRealtime = Time.realtimeSinceStartup;
        }

        // Eviction runs only after every entry has been refreshed, so staleness is current for
        // this frame.
        if (_entries.Count > MaxEntries)
            EvictOldestStale();
    }

    private static void RefreshSnapshot(AnimEntry e, tk2dSpriteAnimator a)
    {
        var clip = a.CurrentClip;
        var frame = a.CurrentFrame;
        // Update has already checked that the frame index is in range for this clip.
        var fr = clip.frames[frame];

        // PlayedAt is stamped only when the clip reference changes, so re-reading the same clip
        // every frame does not refresh its recency.
        if (!ReferenceEquals(e.Clip, clip))
            e.PlayedAt[clip] = Time.realtimeSinceStartup; // real play, not snapshot refresh
        // Computed before FrameColl is overwritten, since the old reference is needed for the
        // comparison.
        bool collChanged = !ReferenceEquals(e.FrameColl, fr.spriteCollection);
        e.Clip = clip;
        e.Frame = frame;
        e.FrameColl = fr.spriteCollection;
        e.SpriteId = fr.spriteId;
        e.ClipName = clip.name;
        e.FrameCount = clip.frames.Length;
        e.Library = a.Library;
        // The collection name is read again only when the collection changes or no name is stored
        // yet. A null collection keeps the previous name.
        if (e.FrameColl != null && (collChanged || e.CollName == null))
            e.CollName = e.FrameColl.name;
    }

    private static void MarkStale(AnimEntry e)
    {
        e.Stale = true;
        // Update calls this every frame while an entry is stale. Capturing only when ViewClip is
        // unset keeps StepFrame's changes to ViewFrame from being overwritten.
        if (e.ViewClip == null && e.Clip != null)
        {
            e.ViewClip = e.Clip;
            e.ViewFrame = e.Frame;
        }
    }

    private static void EvictOldestStale()
    {
        // The selected and hero entries are never candidates, and the oldest last-seen entries
        // come first. With 66 entries, at most 2 are removed, and fewer if fewer qualify.
        var stale = _entries.Values
            .Where(e => e.Stale && e.Name != SelectedAnimator && e.Name != HeroName)
            .OrderBy(e => e.LastSeenRealtime)
            .ToList();

        int toRemove = _entries.Count - MaxEntries;
        for (int i = 0; i < stale.Count && toRemove > 0; i++, toRemove--)
            _entries.Remove(stale[i].Name);
    }

    /// <summary>Row-click selection, and the world pick's.</summary>
    private static void SelectAnimator(string name)
    {
        // Freeze and pause are released before SelectedAnimator changes, because ReleasePause
        // finds the animator to resume through the current selection.
        Frozen = false;
        ReleasePause();
        SelectedAnimator = name;
        _browseClips = true;
        _clipSearch = "";
        ClearLens();
        StopPreview();
    }

    private static void TogglePause()
    {
        // Pausing or resuming ends browse preview, so only one kind of playback is shown at a
        // time.
        StopPreview();
        if (Paused)
        {
            ReleasePause();
            return;
        }
        // Without a live selected animator, pausing does nothing and Paused stays false.
        if (!TryGetLiveSelected(out var animator)) return;
        Paused = true;
        animator.Pause();
    }

    /// <summary>
    /// Resumes the selected animator and re-issues the latest request held while paused,
    /// so a gameplay trigger that fired inside the skip window isn't lost. Safe to call
    /// when already unpaused.
    /// </summary>
    private static void ReleasePause()
    {
        // Only the selected animator was paused by this code, so only it is resumed. Paused is
        // cleared before the replay so the prefixes pass the re-issued calls.
        if (Paused && TryGetLiveSelected(out var animator))
            animator.Resume();
        Paused = false;
        foreach (var h in _held.Values)
        {
            if (h.Animator == null || h.Clip == null) continue;
            // Held plays are replayed for every animator in the map, not just the selected one,
            // and then the map is emptied.
            h.Animator.Play(h.Clip, h.Start, h.Fps);
        }
        _held.Clear();
    }

    private static void ToggleFreeze()
    {
        if (!TryGetLiveSelected(out var animator)) return;
        // The position is captured when freeze is turned on and when it is turned off. Update
        // reads it only while Frozen is true.
        Frozen = !Frozen;
        FrozenPosition = animator.gameObject.transform.position;
    }

    private static void StepFrame(int delta)
    {
        StopPreview(); // leaving playback for frame editing

        // A stale or detached selection steps through its last seen clip instead.
        if (SelectedAnimator != null && _entries.TryGetValue(SelectedAnimator, out var entry))
        {
            // A stale or detached entry steps through its saved view clip, and the live animator
            // is left alone.
            if (entry.Stale || entry.Live == null)
            {
                if (entry.ViewClip != null && entry.ViewClip.frames != null && entry.ViewClip.frames.Length != 0)
                {
                    int frames = entry.ViewClip.frames.Length;
                    // The double modulo handles negative steps: from frame 0 of a 5-frame clip, (0
                    // - 1) % 5 = -1, then (-1 + 5) % 5 = 4.
                    entry.ViewFrame = ((entry.ViewFrame + delta) % frames + frames) % frames;
                }
                return;
            }
        }

        if (!TryGetLiveSelected(out var animator) || animator.CurrentClip == null) return;
        // Stepping pauses the animator first, so its own playback does not move off the chosen
        // frame.
        if (!Paused) { Paused = true; animator.Pause(); }

        int count = animator.CurrentClip.frames.Length;
        // A clip with no frames would make the modulo below divide by zero.
        if (count <= 0) return;
        int target = ((animator.CurrentFrame + delta) % count + count) % count;

        // Without this flag the paused selection's own PlayFromFrame would be held by the prefix
        // and never run.
        FrameChangeRequested = true;
        animator.PlayFromFrame(target);
        // Drive the clip so the sprite visibly changes.
        animator.UpdateAnimation(Time.deltaTime);
        // Reset right away, so gameplay Play calls during the pause are held again.
        FrameChangeRequested = false;
    }

    /// <summary>Preview rate; currently always the fallback rate.</summary>
    private static float ResolvePreviewFps(AnimEntry e, tk2dSpriteAnimationClip clip)
        => PreviewFallbackFps;

    private static void StopPreview()
    {
        // Clearing the clip as well makes Update's null-clip guard cover any later restart that
        // lacks one.
        _previewPlaying = false;
        _previewClip = null;
    }

    private static void ClearLens()
    {
        _lensColl = null;
        // -1 marks no lens sprite id.
        _lensSpriteId = -1;
        _lensSpriteName = null;
    }

    private static void SetLens(tk2dSpriteCollectionData coll, int spriteId, string spriteName)
    {
        _lensColl = coll;
        _lensSpriteId = spriteId;
        _lensSpriteName = spriteName;
        // Setting a lens switches the panel to clip browsing and clears the search, so the lens
        // alone narrows the list.
        _browseClips = true;
        _clipSearch = "";
    }

    /// <summary>
    /// Null when nothing is selected or the selected name was evicted or cleared.
    /// </summary>
    private static AnimEntry SelectedEntry()
        => SelectedAnimator != null && _entries.TryGetValue(SelectedAnimator, out var e) ? e : null;

    /// <summary>Play a clip: drives the live animator when present, else shows it as the view clip.</summary>
    private static void PlayClip(AnimEntry e, tk2dSpriteAnimationClip clip, bool live)
    {
        StopPreview();
        // The stamp is set even when the clip is only viewed, so recency counts clips picked here
        // as well as clips played live.
        e.PlayedAt[clip] = Time.realtimeSinceStartup;
        if (live && e.Live != null)
        {
            var animator = e.Live;
            // The live animator is paused before the swap, so gameplay Play calls that follow are
            // held instead of replacing the chosen clip.
            Paused = true;
            animator.Pause();
            FrameChangeRequested = true;
            animator.Play(clip);
            animator.UpdateAnimation(Time.deltaTime);
            FrameChangeRequested = false;
        }
        else
        {
            // Without a live animator the clip becomes the offline view clip, starting at frame 0,
            // for StepFrame to walk.
            e.ViewClip = clip;
            e.ViewFrame = 0;
        }
    }

    /// <summary>True if the clip has any frame whose sprite matches.</summary>
    private static bool ClipUsesSprite(tk2dSpriteAnimationClip clip, tk2dSpriteCollectionData coll, int spriteId)
    {
        // Both the collection reference and the sprite id must match. The same id in another
        // collection does not count.
        if (clip == null || clip.frames == null || coll == null) return false;
        foreach (var f in clip.frames)
            if (f.spriteCollection == coll && f.spriteId == spriteId) return true;
        return false;
    }

    // -- Coverage ---------------------------------------------------------

    /// <summary>Override libraries found on the hero config objects. Rescanned per scene load.</summary>
    private static void RefreshConfigOverrideLibs()
    {
        // Without the reflected override-library member there is nothing to scan, and the cached
        // list stays as it is.
        if (_heroConfigOverrideLib == null) return;
        var scene = SceneManager.GetActiveScene().handle;
        // The scan runs at most once per active scene handle, since it searches every loaded
        // object of the config type.
        if (_configLibsScanned && scene == _configLibsScene) return;
        _configLibsScanned = true;
        _configLibsScene = scene;
        _configOverrideLibs.Clear();
        foreach (var cfg in Resources.FindObjectsOfTypeAll(_heroConfigType))
        {
            // The cast to UnityEngine.Object makes the comparison use Unity's null check, so
            // destroyed objects are skipped.
            if (cfg == (UnityEngine.Object)null) continue;
            if (_heroConfigOverrideLib.GetValue(cfg) is tk2dSpriteAnimation lib
                && lib != null && lib.clips != null && !_configOverrideLibs.Contains(lib))
                _configOverrideLibs.Add(lib);
        }
    }

    /// <summary>Clips of the hero's other libraries (the windy override and the config
    /// override libraries) that are not in the main library. Null when there are none.</summary>
    private static IEnumerable<tk2dSpriteAnimationClip> SecondaryLibClips(AnimEntry e, tk2dSpriteAnimation mainLib)
    {
        // Only a live animator that has a HeroAnimationController contributes secondary libraries.
        if (e == null) return null;
        var animator = e.Live;
        if (animator == null) return null;
        var hac = animator.GetComponent<HeroAnimationController>();
        if (hac == null) return null;
        var libs = new List<tk2dSpriteAnimation>();
        // The windy library is read by reflection and counts only if it differs from the main
        // library and has clips.
        if (_windyLibField != null && _windyLibField.GetValue(hac) is tk2dSpriteAnimation lib
            && lib != null && lib != mainLib && lib.clips != null)
            libs.Add(lib);
        RefreshConfigOverrideLibs();
        foreach (var other in _configOverrideLibs)
            if (other != null && other != mainLib && !libs.Contains(other))
                libs.Add(other);
        // Returning null instead of an empty sequence lets callers tell "no secondary libraries"
        // apart with a single check.
        if (libs.Count == 0) return null;
        // Dedup by reference and skip clips the main library already has.
        var mainSet = new HashSet<tk2dSpriteAnimationClip>(mainLib.clips ?? Array.Empty<tk2dSpriteAnimationClip>());
        var seen = new HashSet<tk2dSpriteAnimationClip>();
        // The query runs lazily. seen.Add returns false for a clip already yielded, which drops
        // clips shared by several secondary libraries.
        return libs.SelectMany(l => l.clips).Where(c => c != null
            && !string.IsNullOrEmpty(c.name) && !mainSet.Contains(c) && seen.Add(c));
    }

    /// <summary>Most-used sprite collection of a library, cached until the file index changes.</summary>
    private static string GetDominantCollection(tk2dSpriteAnimation lib)
    {
        // A change in SpriteLoader.FileIndexVersion clears the whole cache, not just one library's
        // entry.
        if (_dominantCollVersion != SpriteLoader.FileIndexVersion)
        {
            _libDominantColl.Clear();
            _dominantCollVersion = SpriteLoader.FileIndexVersion;
        }
        // The cache is keyed by instance id, so a library asset is counted once per index version.
        int key = lib.GetInstanceID();
        if (_libDominantColl.TryGetValue(key, out var v)) return v;
        var counts = new Dictionary<string, int>();
        if (lib.clips != null)
            foreach (var c in lib.clips)
            {
                if (c == null || c.frames == null) continue;
                foreach (var f in c.frames)
                {
                    var coll = f.spriteCollection;
                    if (coll == null) continue;
                    // Counts are kept per collection name, so distinct collections with the same
                    // name add to one total.
                    counts[coll.name] = counts.TryGetValue(coll.name, out var n) ? n + 1 : 1;
                }
            }
        string best = null;
        int bestN = 0;
        foreach (var kv in counts)
            if (kv.Value > bestN) { bestN = kv.Value; best = kv.Key; }
        // A null result is cached too, so an empty library is not rescanned until the index
        // version changes.
        _libDominantColl[key] = best;
        return best;
    }

    #endregion
}
