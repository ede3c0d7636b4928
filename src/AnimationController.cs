/*
 * Keeps one entry per animated object name, updated from two directions: Harmony prefixes on every
 * tk2dSpriteAnimator Play, PlayFrom and PlayFromFrame overload register the calling animator, and
 * Update re-reads each live animator's clip and frame every frame. While the selected animator is
 * paused, its Play calls are blocked and stored in _held, and ReleasePause replays them in one
 * batch. StepFrame and PlayClip must issue their own Play calls during a pause, so they raise
 * FrameChangeRequested to get past the prefix. Every change of selection first clears freeze, ends
 * the pause, and resets the search, lens and preview state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using Stitchwork.GUI;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Sprites;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Stitchwork;

[HarmonyPatch]
internal static partial class AnimationController
{
    /// <summary>
    /// Captured by ToggleFreeze and written back to the selected object's position on every Update
    /// while Frozen is set.
    /// </summary>
    private static Vector3 FrozenPosition;
    /// <summary>
    /// Set only by a world pick and cleared by list selection or ClearAnimators; while set,
    /// RegisterAnimator keeps other animators that share its name from taking over the selected
    /// entry.
    /// </summary>
    private static tk2dSpriteAnimator _picked;

    /// <summary>
    /// Once the entry count goes past this, Update evicts stale entries, oldest last-seen first.
    /// </summary>
    private const int MaxEntries = 64;

    private static bool _browseClips = false;

    private static tk2dSpriteCollectionData _lensColl;
    private static string _lensSpriteName;

    /// <summary>
    /// Update advances _previewFrame from unscaled time while this is set, so the preview keeps
    /// running even when the game's timescale is zero.
    /// </summary>
    private static bool _previewPlaying;
    private static tk2dSpriteAnimationClip _previewClip;
    private static int _previewFrame;
    private static float _previewClock;
    /// <summary>
    /// The rate ResolvePreviewFps returns.
    /// </summary>
    private const float PreviewFallbackFps = 12f;

    private static List<tk2dSpriteAnimationClip> _listedClips;

    /// <summary>
    /// Paired with _configLibsScanned so RefreshConfigOverrideLibs rescans once for each active
    /// scene handle rather than on every call.
    /// </summary>
    private static int _configLibsScene;
    private static bool _configLibsScanned;
    private static RenderTexture _spritePreviewRt;
    private static int _thumbsDrawn;
    private const int ThumbCacheCap = 96;
    private const int ThumbRenderSize = 96;
    private const float ObjectRowH = 54f;
    private const float ClipRowH = 30f;
    private const float ClipListH = 210f;
    private const float CollColW = 96f;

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
    private static KitDeckKey[] _deck;
    private static (int id, int frame, int attribs, int frames) _pvShown;
    private static Texture _pvSpriteTex;
    private static string _pvReadoutSig;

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
    private static InputField _lbSearch;
    private static Text _lbCount;
    private static Text _lbNoLib;
    private static Text _lbClipsEmpty;
    private static KitButton _pkChange;
    private static KitButton _pkPick;
    private static KitButton _lbLens;
    private static KitSegmented _lbSort;
    private static KitList _lbClips;
    private static bool _lbReserveColl;
    private static string _lbClipsSig;
    private static float _lbRecentAt;
    private static tk2dSpriteAnimationClip _lbCurrent;
    private static GameObject _lbConsole;

    private static bool _revealPending;
    private static long _lbStampList;
    private static long _lbStampRows;
    private static bool _lbRowsBuilt;

    private static float _lbSlowNoteAt;
    private const float ThumbSlot = 40f;

    private static string _cnKey;
    private static float _cnWsAt;
    private static Transform _cnReuseRow;
    private static KitButton _cnReuse;
    private static Text _cnReuseNote;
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
    private static AnimCanvasCompile.WorkspaceFacts _wcFacts;
    private static tk2dSpriteAnimationClip _wcClip;
    private static string _wcReadyNote;
    private static string _wcGifNote;
    private static bool _wcGifFailed;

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
    internal static string SelectFromWorldPick(tk2dSpriteAnimator animator, tk2dBaseSprite sprite)
    {
        // Ending the pause first replays any Play calls held for the previous selection before the
        // selection moves.
        Frozen = false;
        ReleasePause();
        _picked = animator;
        // Because _picked now equals animator, the ownership guard in RegisterAnimator cannot
        // return early here, so the entry for this name always exists when it is read on the next
        // lines.
        RegisterAnimator(animator);

        var name = animator.gameObject.name;
        var e = _entries[name];

        var clip = animator.CurrentClip;
        if (clip != null)
        {
            // Only a frame index inside the clip is snapshotted; when the current clip is set but
            // the index is out of range, the entry is left as it was and that clip's name is still
            // returned.
            int liveFrame = animator.CurrentFrame;
            if (clip.frames != null && liveFrame >= 0 && liveFrame < clip.frames.Length)
            {
                RefreshSnapshot(e, animator);
                // A null ViewClip means the entry shows live state rather than a held view.
                e.ViewClip = null;
            }
        }
        else if (ClipOfShownSprite(animator, sprite, out clip, out var spriteIndex))
        {
            var match = clip.frames[spriteIndex];
            e.Clip = clip;
            e.Frame = spriteIndex;
            e.FrameColl = match.spriteCollection;
            e.SpriteId = match.spriteId;
            e.ClipName = clip.name;
            e.FrameCount = clip.frames.Length;
            e.Library = animator.Library;
            e.CollName = match.spriteCollection.name;
            e.ViewClip = clip;
            e.ViewFrame = spriteIndex;
            e.Stale = true;
        }

        SelectedAnimator = name;
        _browseClips = true;
        _clipSearch = "";
        ClearLens();
        StopPreview();
        _revealPending = true;
        // Null when no clip is playing and no clip in the library contains the shown sprite.
        return clip?.name;
    }

    /// <summary>
    /// Searches the default clip first, so a sprite shared by several clips resolves to the
    /// default; other clips are tried in library order and the first match wins. Returns false with
    /// frame -1 when the library or its clip array is missing.
    /// </summary>
    internal static bool ClipOfShownSprite(tk2dSpriteAnimator animator, tk2dBaseSprite sprite,
        out tk2dSpriteAnimationClip clip, out int frame)
    {
        clip = null;
        frame = -1;
        var lib = animator.Library;
        if (lib == null || lib.clips == null) return false;

        var coll = sprite.Collection;
        int spriteId = sprite.spriteId;

        var defaultClip = lib.GetClipById(animator.DefaultClipId);
        if (FrameOfSprite(defaultClip, coll, spriteId, out frame))
        {
            clip = defaultClip;
            return true;
        }

        foreach (var c in lib.clips)
        {
            if (FrameOfSprite(c, coll, spriteId, out frame)) { clip = c; return true; }
        }
        return false;
    }

    /// <summary>
    /// Returns the first frame whose collection is the same object as coll and whose sprite id
    /// matches. For example, if frames 2 and 5 both show sprite 7 of coll, frame is 2.
    /// </summary>
    private static bool FrameOfSprite(tk2dSpriteAnimationClip clip,
        tk2dSpriteCollectionData coll, int spriteId, out int frame)
    {
        frame = -1;
        if (clip == null || clip.frames == null) return false;
        for (int i = 0; i < clip.frames.Length; i++)
        {
            if (clip.frames[i].spriteCollection == coll && clip.frames[i].spriteId == spriteId)
            {
                frame = i;
                return true;
            }
        }
        return false;
    }
    
    /// <summary>
    /// Entries are keyed by game object name, so animators sharing a name share one entry and the
    /// most recent to register becomes its Live animator.
    /// </summary>
    public static void RegisterAnimator(tk2dSpriteAnimator animator)
    {
        if (animator == null || animator.gameObject == null) return;

        var name = animator.gameObject.name;

        // An explicit world pick owns its name: other animators sharing that name
        // don't take over the picked entry.
        if (_picked != null && animator != _picked && name == SelectedAnimator)
            return;

        // While the selected entry is paused, its paused animator stays Live so the pause can end
        // on it.
        if (Paused && name == SelectedAnimator && _entries.TryGetValue(name, out var cur) &&
            cur.Live != null && cur.Live != animator)
            return;

        if (!_entries.TryGetValue(name, out var e))
        {
            // Seq records creation order; ClearAnimators resets the counter to zero.
            e = new AnimEntry { Name = name, Seq = _seqCounter++ };
            _entries[name] = e;
        }

        e.Live = animator;
        // Registration counts as being seen live; Update marks the entry stale again if the
        // animator later has no valid frame.
        e.Stale = false;
    }

    /// <summary>
    /// Ends the pause before the entries are cleared, because ReleasePause finds the animator to
    /// resume through the selected entry.
    /// </summary>
    public static void ClearAnimators()
    {
        ReleasePause();
        _entries.Clear();
        SelectedAnimator = null;
        _picked = null;
        Frozen = false;
        _seqCounter = 0;
        _browseClips = false;
        _clipSearch = "";
        ClearLens();
        StopPreview();
        _coverage.Clear();
        ClearThumbCache();
    }
    
    /// <summary>
    /// Each overload gets its own prefix so a held call keeps its clip, start time and fps. Harmony
    /// binds prefix parameters to the original's parameters by name, with __instance supplying the
    /// animator, so the prefix parameter names must match.
    /// </summary>
    public static void ApplyPatches(Harmony harmony)
    {
        // tk2dSpriteAnimator.Play
        harmony.Patch(
            AccessTools.Method(typeof(tk2dSpriteAnimator), "Play"),
            prefix: new HarmonyMethod(typeof(AnimationController), nameof(PlayPatch))
        );

        // tk2dSpriteAnimator.Play with a name
        harmony.Patch(
            AccessTools.Method(typeof(tk2dSpriteAnimator), "Play", new Type[] { typeof(string) }),
            prefix: new HarmonyMethod(typeof(AnimationController), nameof(PlayWithNamePatch))
        );

        // tk2dSpriteAnimator.Play with a clip object
        harmony.Patch(
            AccessTools.Method(typeof(tk2dSpriteAnimator), "Play", new Type[] { typeof(tk2dSpriteAnimationClip) }),
            prefix: new HarmonyMethod(typeof(AnimationController), nameof(PlayWithClipPatch))
        );

        // tk2dSpriteAnimator.PlayFromFrame with a frame index
        harmony.Patch(
            AccessTools.Method(typeof(tk2dSpriteAnimator), "PlayFromFrame", new Type[] { typeof(int) }),
            prefix: new HarmonyMethod(typeof(AnimationController), nameof(PlayFromFramePatch))
        );

        // tk2dSpriteAnimator.PlayFromFrame with a name
        harmony.Patch(
            AccessTools.Method(typeof(tk2dSpriteAnimator), "PlayFromFrame", new Type[] { typeof(string), typeof(int) }),
            prefix: new HarmonyMethod(typeof(AnimationController), nameof(PlayFromFrameWithNamePatch))
        );

        // tk2dSpriteAnimator.PlayFromFrame with a clip object
        harmony.Patch(
            AccessTools.Method(typeof(tk2dSpriteAnimator), "PlayFromFrame", new Type[] { typeof(tk2dSpriteAnimationClip), typeof(int) }),
            prefix: new HarmonyMethod(typeof(AnimationController), nameof(PlayFromFrameWithClipPatch))
        );

        // tk2dSpriteAnimator.PlayFrom with a start time
        harmony.Patch(
            AccessTools.Method(typeof(tk2dSpriteAnimator), "PlayFrom", new Type[] { typeof(float) }),
            prefix: new HarmonyMethod(typeof(AnimationController), nameof(PlayFromPatch))
        );

        // tk2dSpriteAnimator.PlayFrom with a name and start time
        harmony.Patch(
            AccessTools.Method(typeof(tk2dSpriteAnimator), "PlayFrom", new Type[] { typeof(string), typeof(float) }),
            prefix: new HarmonyMethod(typeof(AnimationController), nameof(PlayFromWithNamePatch))
        );

        // tk2dSpriteAnimator.PlayFrom with a clip object and start time
        harmony.Patch(
            AccessTools.Method(typeof(tk2dSpriteAnimator), "PlayFrom", new Type[] { typeof(tk2dSpriteAnimationClip), typeof(float) }),
            prefix: new HarmonyMethod(typeof(AnimationController), nameof(PlayFromWithClipPatch))
        );

        // tk2dSpriteAnimator.Play with a clip object, start time, and overridden fps
        harmony.Patch(
            AccessTools.Method(typeof(tk2dSpriteAnimator), "Play", new Type[] { typeof(tk2dSpriteAnimationClip), typeof(float), typeof(float) }),
            prefix: new HarmonyMethod(typeof(AnimationController), nameof(PlayOverrideFpsPatch))
        );
    }

    /// <summary>
    /// Times PlayGate through PatchClock and returns its answer unchanged.
    /// </summary>
    private static bool PlayPatchInternal(tk2dSpriteAnimator __instance)
    {
        long px = PatchClock.Enter();
        bool r = PlayGate(__instance);
        PatchClock.Exit(5, px);
        return r;
    }

    /// <summary>
    /// Returns false, which blocks the original Play, only when the pause is on, no step or clip
    /// request is running, and the caller's object name equals the selected name; that match is by
    /// name, so any animator sharing it is blocked too.
    /// </summary>
    private static bool PlayGate(tk2dSpriteAnimator __instance)
    {
        long heapBefore = DevProfiler.SnapshotHeapBytes();
        try
        {
            if (__instance != null)
            {
                // Every Play call registers its animator, so objects enter the list as soon as
                // they start any animation.
                RegisterAnimator(__instance);

                if (Paused && !FrameChangeRequested &&
                    SelectedAnimator == __instance.gameObject.name)
                    return false;
            }
            return true;
        }
        finally
        {
            DevProfiler.AddOpPositiveNetHeapDelta("Prefix.tk2dAnim.Play", heapBefore);
        }
    }

    /// <summary>
    /// A prefix returning true lets the original run and the || short-circuits; when the gate
    /// returns false, Hold stores the call and also returns false, so the original is skipped.
    /// Calls without a clip fall back to the current clip or the default clip.
    /// </summary>
    public static bool PlayPatch(tk2dSpriteAnimator __instance) =>
        PlayPatchInternal(__instance) || Hold(__instance, Current(__instance));

    /// <summary>
    /// GetClipByName may yield null; a held call with a null clip is dropped when the pause ends.
    /// </summary>
    public static bool PlayWithNamePatch(tk2dSpriteAnimator __instance, string name) =>
        PlayPatchInternal(__instance) || Hold(__instance, __instance.GetClipByName(name));

    public static bool PlayWithClipPatch(tk2dSpriteAnimator __instance, tk2dSpriteAnimationClip clip) =>
        PlayPatchInternal(__instance) || Hold(__instance, clip);

    public static bool PlayFromFramePatch(tk2dSpriteAnimator __instance, int frame) =>
        PlayPatchInternal(__instance) || HoldFrame(__instance, Current(__instance), frame);

    public static bool PlayFromFrameWithNamePatch(tk2dSpriteAnimator __instance, string name, int frame) =>
        PlayPatchInternal(__instance) || HoldFrame(__instance, __instance.GetClipByName(name), frame);

    public static bool PlayFromFrameWithClipPatch(tk2dSpriteAnimator __instance, tk2dSpriteAnimationClip clip, int frame) =>
        PlayPatchInternal(__instance) || HoldFrame(__instance, clip, frame);

    public static bool PlayFromPatch(tk2dSpriteAnimator __instance, float clipStartTime) =>
        PlayPatchInternal(__instance) || Hold(__instance, Current(__instance), clipStartTime);

    public static bool PlayFromWithNamePatch(tk2dSpriteAnimator __instance, string name, float clipStartTime) =>
        PlayPatchInternal(__instance) || Hold(__instance, __instance.GetClipByName(name), clipStartTime);

    public static bool PlayFromWithClipPatch(tk2dSpriteAnimator __instance, tk2dSpriteAnimationClip clip, float clipStartTime) =>
        PlayPatchInternal(__instance) || Hold(__instance, clip, clipStartTime);

    public static bool PlayOverrideFpsPatch(
        tk2dSpriteAnimator __instance, tk2dSpriteAnimationClip clip, float clipStartTime, float overrideFps) =>
        PlayPatchInternal(__instance) || Hold(__instance, clip, clipStartTime, overrideFps);

    /// <summary>
    /// Keyed by instance id, so a later blocked call replaces an earlier one and only the last Play
    /// per animator is replayed.
    /// </summary>
    private static bool Hold(tk2dSpriteAnimator a, tk2dSpriteAnimationClip clip,
        float start = 0, float fps = 0)
    {
        _held[a.GetInstanceID()] = new HeldPlay { Animator = a, Clip = clip, Start = start, Fps = fps };
        return false;
    }

    /// <summary>
    /// Converts a frame index into a start time just past that frame's boundary. For example, frame
    /// 3 of a 12 fps clip gives 3.001 / 12 ≈ 0.2501 seconds.
    /// </summary>
    private static bool HoldFrame(tk2dSpriteAnimator a, tk2dSpriteAnimationClip clip, int frame) =>
        Hold(a, clip, clip != null ? (frame + 0.001f) / clip.fps : 0);

    /// <summary>
    /// Parameterless Play and PlayFrom calls are held against the clip that is current, or the
    /// default clip when none is.
    /// </summary>
    private static tk2dSpriteAnimationClip Current(tk2dSpriteAnimator a) =>
        a.CurrentClip == null ? a.DefaultClip : a.CurrentClip;

    /// <summary>
    /// True only when the selected entry has a live animator whose game object still exists.
    /// </summary>
    private static bool TryGetLiveSelected(out tk2dSpriteAnimator animator)
    {
        animator = null;
        if (SelectedAnimator != null && _entries.TryGetValue(SelectedAnimator, out var e) &&
            e.Live != null && e.Live.gameObject != null)
        {
            animator = e.Live;
        }
        return animator != null;
    }

    public static void Update()
    {
        // Hotkeys are ignored while a text field has focus so typing in the search box does not
        // trigger them.
        if (!GUIHelper.IsTextFieldFocused)
        {
            if (Input.GetKeyDown(Plugin.Config.AnimationControllerPauseKey))
            {
                TogglePause();
                FlashDeck(DeckPause);
            }
            if (Input.GetKeyDown(Plugin.Config.AnimationControllerFreezeKey))
            {
                ToggleFreeze();
                FlashDeck(DeckFreeze);
            }
            if (Input.GetKeyDown(Plugin.Config.AnimationControllerNextFrameKey))
            {
                StepFrame(1);
                FlashDeck(DeckNext);
            }
            if (Input.GetKeyDown(Plugin.Config.AnimationControllerPrevFrameKey))
            {
                StepFrame(-1);
                FlashDeck(DeckPrev);
            }
            var loopKey = Plugin.Config.AnimationControllerLoopKey;
            // The loop key is optional; KeyCode.None turns it off.
            if (loopKey != KeyCode.None && Input.GetKeyDown(loopKey))
            {
                ToggleLoop();
                FlashDeck(DeckLoop);
            }
        }

        // Rewriting the position every frame holds the object in place against whatever moves it.
        if (Frozen && TryGetLiveSelected(out var frozenAnimator))
        {
            frozenAnimator.gameObject.transform.position = FrozenPosition;
        }

        if (_previewPlaying)
        {
            var pc = _previewClip;
            if (pc == null || pc.frames == null || pc.frames.Length == 0)
            {
                StopPreview();
            }
            else
            {
                int count = pc.frames.Length;
                float period = 1f / _previewFps;
                _previewClock += Time.unscaledDeltaTime;
                // The loop consumes as many periods as have built up, so a long frame advances
                // several preview frames. For example, at 12 fps the period is about 0.0833 s; a
                // 0.2 s delta steps twice and leaves about 0.033 s on the clock.
                while (_previewClock >= period)
                {
                    _previewClock -= period;
                    _previewFrame = (_previewFrame + 1) % count;
                }
            }
        }

        foreach (var e in _entries.Values)
        {
            var a = e.Live;
            // A destroyed animator is dropped from the entry, but the entry stays, stale, with its
            // last snapshot.
            if (a == null || a.gameObject == null)
            {
                e.Live = null;
                MarkStale(e);
                continue;
            }

            // Inactive objects and animators with no clip or an out-of-range frame keep their last
            // snapshot and are marked stale instead of refreshed.
            if (!a.gameObject.activeSelf || a.CurrentClip == null
                || a.CurrentFrame < 0 || a.CurrentFrame >= a.CurrentClip.frames.Length)
            {
                MarkStale(e);
                continue;
            }

            RefreshSnapshot(e, a);
            e.Stale = false;
            // Clearing ViewClip lets a later MarkStale copy a fresh frozen view from this
            // snapshot.
            e.ViewClip = null;
            e.LastSeenRealtime = Time.realtimeSinceStartup;
        }

        if (_entries.Count > MaxEntries)
            EvictOldestStale();
    }

    /// <summary>
    /// Copies the animator's current clip, frame, sprite and library into the entry. The caller
    /// must already have checked that CurrentFrame is inside the clip's frames, since the index is
    /// not checked here.
    /// </summary>
    private static void RefreshSnapshot(AnimEntry e, tk2dSpriteAnimator a)
    {
        var clip = a.CurrentClip;
        int idx = a.CurrentFrame;
        var frame = clip.frames[idx];

        // PlayedAt records the time a clip becomes current, so it is stamped on a clip change
        // rather than on every frame.
        if (e.Clip != clip)
            e.PlayedAt[clip] = Time.realtimeSinceStartup;

        bool collChanged = e.FrameColl != frame.spriteCollection;

        e.Clip = clip;
        e.Frame = idx;
        e.FrameColl = frame.spriteCollection;
        e.SpriteId = frame.spriteId;
        e.ClipName = clip.name;
        e.FrameCount = clip.frames.Length;
        e.Library = a.Library;

        // The collection name is re-read only when the collection changes or no name is stored
        // yet.
        if (e.FrameColl != null && (collChanged || e.CollName == null))
            e.CollName = e.FrameColl.name;
    }

    /// <summary>
    /// Copies the last live clip and frame into the view fields only if no view is set, so a view
    /// already being stepped is not reset by later stale marks.
    /// </summary>
    private static void MarkStale(AnimEntry e)
    {
        e.Stale = true;
        if (e.ViewClip == null && e.Clip != null)
        {
            e.ViewClip = e.Clip;
            e.ViewFrame = e.Frame;
        }
    }

    /// <summary>
    /// Removes only as many entries as the count is over the cap, never the selected entry or
    /// HeroName. For example, with 70 entries the overrun is 6; if only 4 entries qualify, 66
    /// remain.
    /// </summary>
    private static void EvictOldestStale()
    {
        var victims = _entries.Values
            .Where(e => e.Stale && e.Name != SelectedAnimator && e.Name != HeroName)
            .OrderBy(e => e.LastSeenRealtime)
            .ToList();

        int over = _entries.Count - MaxEntries;
        for (int i = 0; i < victims.Count && over > 0; i++, over--)
            _entries.Remove(victims[i].Name);
    }

    private static void SelectAnimator(AnimEntry e)
    {
        Frozen = false;
        ReleasePause();
        SelectedAnimator = e.Name;
        // Clearing _picked turns off the name ownership a world pick had, so any animator with
        // this name can become the entry's Live animator again.
        _picked = null;
        _browseClips = true;
        _clipSearch = "";
        ClearLens();
        StopPreview();
    }

    private static void TogglePause()
    {
        StopPreview();
        if (Paused)
        {
            ReleasePause();
            return;
        }

        // Pausing needs a live selection; with none, the key does nothing.
        if (!TryGetLiveSelected(out var animator)) return;

        Paused = true;
        animator.Pause();
    }

    /// <summary>
    /// Paused is cleared before the held calls are replayed, so those Play calls pass the prefix
    /// instead of being held again, and _held is not changed while it is being enumerated.
    /// </summary>
    private static void ReleasePause()
    {
        if (Paused && TryGetLiveSelected(out var animator))
            animator.Resume();
        Paused = false;

        if (_held.Count == 0) return;

        var replayed = new List<string>();
        foreach (var h in _held.Values)
        {
            // Held calls whose animator is gone or whose clip resolved to null are skipped, and
            // all entries are cleared either way.
            if (h.Animator != null && h.Clip != null)
            {
                h.Animator.Play(h.Clip, h.Start, h.Fps);
                replayed.Add(h.Animator.name + ": " + h.Clip.name);
            }
        }
        _held.Clear();

        Plugin.Logger.LogInfo($"[AnimCtrl] Pause ended: replayed {replayed.Count} held Play call(s): {string.Join(", ", replayed)}.");
    }

    private static void ToggleFreeze()
    {
        if (!TryGetLiveSelected(out var animator)) return;

        Frozen = !Frozen;
        // The position is captured on both toggles; it is only used while Frozen is set.
        FrozenPosition = animator.gameObject.transform.position;
    }

    /// <summary>
    /// Steps one frame at a time with wraparound. For a stale or dead entry it moves only
    /// ViewFrame; for a live one it pauses the animator and then plays the new frame.
    /// </summary>
    private static void StepFrame(int delta)
    {
        StopPreview();

        // A stale entry with no view clip makes this a no-op.
        if (SelectedAnimator != null && _entries.TryGetValue(SelectedAnimator, out var e)
            && (e.Stale || e.Live == null))
        {
            if (e.ViewClip != null && e.ViewClip.frames != null && e.ViewClip.frames.Length > 0)
            {
                int cnt = e.ViewClip.frames.Length;
                // The double modulo keeps negative steps in range. For example, frame 0 stepped by
                // -1 in a 5-frame clip gives ((-1 % 5) + 5) % 5 = 4.
                e.ViewFrame = ((e.ViewFrame + delta) % cnt + cnt) % cnt;
            }
            return;
        }

        if (!TryGetLiveSelected(out var animator) || animator.CurrentClip == null) return;

        // The animator is paused first so its own timing cannot move it off the chosen frame.
        if (!Paused)
        {
            Paused = true;
            animator.Pause();
        }

        int count = animator.CurrentClip.frames.Length;
        if (count <= 0) return;

        int newFrame = ((animator.CurrentFrame + delta) % count + count) % count;

        // The flag opens the pause gate for this one PlayFromFrame, and UpdateAnimation shows the
        // new frame at once even though the animator is paused.
        FrameChangeRequested = true;
        animator.PlayFromFrame(newFrame);
        animator.UpdateAnimation(Time.deltaTime);
        FrameChangeRequested = false;
    }

    private static float ResolvePreviewFps(AnimEntry e, tk2dSpriteAnimationClip clip) => PreviewFallbackFps;

    private static void StopPreview()
    {
        _previewPlaying = false;
        _previewClip = null;
    }

    /// <summary>
    /// -1 marks no sprite chosen for the lens.
    /// </summary>
    private static void ClearLens()
    {
        _lensColl = null;
        _lensSpriteId = -1;
        _lensSpriteName = null;
    }

    private static void SetLens(tk2dSpriteCollectionData coll, int spriteId, string spriteName)
    {
        _lensColl = coll;
        _lensSpriteId = spriteId;
        _lensSpriteName = spriteName;
        _browseClips = true;
        _clipSearch = "";
    }

    /// <summary>
    /// Null when nothing is selected or the selected name has been evicted or cleared.
    /// </summary>
    private static AnimEntry SelectedEntry() =>
        SelectedAnimator != null && _entries.TryGetValue(SelectedAnimator, out var e) ? e : null;

    /// <summary>
    /// For a live animator, it pauses and then plays the clip through the open gate so the clip
    /// shows and stays put; otherwise it only points the entry's view at frame 0 of the clip.
    /// </summary>
    private static void PlayClip(AnimEntry e, tk2dSpriteAnimationClip clip, bool live)
    {
        StopPreview();
        // Stamped on both paths, so picking a clip counts as playing it even when it is only
        // viewed.
        e.PlayedAt[clip] = Time.realtimeSinceStartup;

        if (live && e.Live != null)
        {
            var a = e.Live;
            Paused = true;
            a.Pause();
            FrameChangeRequested = true;
            a.Play(clip);
            a.UpdateAnimation(Time.deltaTime);
            FrameChangeRequested = false;
        }
        else
        {
            e.ViewClip = clip;
            e.ViewFrame = 0;
        }
    }

    /// <summary>
    /// False when there is no collection, whatever the clip holds.
    /// </summary>
    private static bool ClipUsesSprite(tk2dSpriteAnimationClip clip, tk2dSpriteCollectionData coll, int spriteId) =>
        coll != null && FrameOfSprite(clip, coll, spriteId, out _);

    /// <summary>
    /// Does nothing when _heroConfigOverrideLib is null. Otherwise it collects each distinct
    /// library with clips that _heroConfigOverrideLib reads from objects of _heroConfigType,
    /// including inactive ones, which Resources.FindObjectsOfTypeAll also returns.
    /// </summary>
    private static void RefreshConfigOverrideLibs()
    {
        if (_heroConfigOverrideLib == null) return;
        int scene = SceneManager.GetActiveScene().handle;
        // Repeat calls in the same scene return without rescanning.
        if (_configLibsScanned && scene == _configLibsScene) return;
        _configLibsScanned = true;
        _configLibsScene = scene;
        _configOverrideLibs.Clear();
        foreach (var obj in Resources.FindObjectsOfTypeAll(_heroConfigType))
        {
            if (obj == null) continue;
            var lib = _heroConfigOverrideLib.GetValue(obj) as tk2dSpriteAnimation;
            if (lib != null && lib.clips != null && !_configOverrideLibs.Contains(lib))
                _configOverrideLibs.Add(lib);
        }
    }
}
