/*
 * Builds and refreshes the animation inspector's preview panel and library section, and re-anchors
 * a sprite by renaming its image file. BuildPreview and BuildLibrary create the widgets once,
 * reset the change caches (_pvShown, _pvSpriteTex, _pvReadoutSig, _lbClipsSig, _lbObjectsSig) so
 * the first refresh paints everything, then fill them right away. Every deck click, readout seek
 * and backdrop change leads back to RefreshPreview. RefreshPreview resolves the selected entry to
 * a clip, collection and sprite id, and falls back to an empty state when any link is missing. It
 * repaints viewports and the readout only when a cache key, texture reference or signature string
 * changes.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using GlobalEnums;
using HarmonyLib;
using Newtonsoft.Json;
using Stitchwork.GUI;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Util;
using UnityEngine.SceneManagement;

namespace Stitchwork.Handlers;

public static partial class AnimationController
{
    private static string SetAnchorByRename(string anchor)
    {
        // With no sprite file recorded there is nothing to rename, and this is not an error.
        if (_anchorFilePath == null) return null;
        string dir = Path.GetDirectoryName(_anchorFilePath);
        string bare = IOUtil.ParseAnchorTag(Path.GetFileNameWithoutExtension(_anchorFilePath)).Item1;
        string tag = anchor switch
        {
            "top-center" => "@t",
            "left-center" => "@l",
            "right-center" => "@r",
            "center" => "@c",
            _ => "",
        };
        // The extension is always .png, whatever the current file's extension.
        string dest = Path.Combine(dir, bare + tag + ".png");
        // Asking for the anchor the file already carries is a no-op; the comparison ignores case,
        // so a name differing only in case is not moved.
        if (string.Equals(dest, _anchorFilePath, StringComparison.OrdinalIgnoreCase)) return null;
        // File.Move will not overwrite, so a second tagged file for the same sprite has to be
        // removed by hand.
        if (File.Exists(dest))
        {
            Plugin.Logger.LogWarning($"[Anchor] Can't set anchor: '{Path.GetFileName(dest)}' already exists - remove the duplicate first (multiple anchor-tagged files for one sprite).");
            return string.Format(Loc.T("Can't set the anchor: {0} already exists. Remove the duplicate first."), Path.GetFileName(dest));
        }
        try
        {
            File.Move(_anchorFilePath, dest);
            // State is updated only after the move succeeds; clearing _anchorCacheKey makes anchor
            // data be read again from the new path.
            _anchorFilePath = dest;
            _anchorCurrent = anchor;
            _anchorCacheKey = null;
            // Flags a sprite reload and registers the renamed path with the watcher, so the new
            // file is picked up under its new name.
            ReloadToast.Record(ReloadToast.Kind.Sprite, dest, bare);
            SpriteFileWatcher.ReloadSprites = true;
            SpriteFileWatcher.RegisterHotFile(dest, false);
            Plugin.Logger.LogInfo($"[Anchor] {Path.GetFileName(dest)} anchor set to {anchor ?? "bottom (default)"}");
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Only I/O, permission and argument failures are caught and shown; any other exception
            // propagates.
            Plugin.Logger.LogWarning($"[Anchor] rename failed: {ex.Message}");
            return string.Format(Loc.T("Can't set the anchor: {0}"), ex.Message);
        }
    }

    // The preview panel: the picked clip at the object's own frame size, sprite atlas
    // beside it. The playback deck.
    internal static void BuildPreview(Transform col)
    {
        // Clearing these makes RefreshPreview treat atlas, sprite and readout as changed. _pvStale
        // starts false, as fresh keys are live (interactable, with their normal tips), so the
        // deck's tip and interactable block runs on the first refresh of a stopped object.
        _pvShown = default;
        _pvSpriteTex = null;
        _pvReadoutSig = null;
        _pvStale = false;
        _pvEmpty = FabricUI.CreateColumn(col, "Empty", 10, new RectOffset(FabricUI.SI(24), FabricUI.SI(24), FabricUI.SI(24), FabricUI.SI(24)));
        _pvEmpty.GetComponent<VerticalLayoutGroup>().childAlignment = TextAnchor.MiddleCenter;
        FabricUI.AddLayout(_pvEmpty, flexibleWidth: 1);
        Color faint = GUIHelper.ColWorldText;
        _pvEmptyIcon = KitParts.Icon(_pvEmpty.transform, "target", new Color(faint.r, faint.g, faint.b, 0.8f), 32);
        _pvEmptyTitle = KitParts.Label(_pvEmpty.transform, "", 16, GUIHelper.ColText, true);
        _pvEmptyTitle.fontStyle = FontStyle.Bold;
        _pvEmptyTitle.alignment = TextAnchor.UpperCenter;
        _pvEmptyHint = KitParts.Label(_pvEmpty.transform, "", 14, GUIHelper.ColMuted, true);
        _pvEmptyHint.alignment = TextAnchor.UpperCenter;
        _pvBody = FabricUI.CreateVerticalGroup(col, "Body", 5);
        _pvAtlas = KitViewport.Create(_pvBody.transform, "Atlas", 284f);
        _pvSprite = KitViewport.Create(_pvBody.transform, "Sprite", 284f);
        _pvSprite.SetLabels(Loc.T("Sprite"), "<color=#FF4FD8>⊹</color> " + Loc.T("pivot"));
        // The switch starts from _pivotShown and writes each toggle back to it, so the choice
        // survives a rebuild.
        _pvSprite.MakePivotSwitch(_pivotShown,
            on => new KitHint(on ? Loc.T("Hide the pivot mark") : Loc.T("Show the pivot mark"), KitInput.Click),
            on => _pivotShown = on);
        StitchworkConfig cfg = Plugin.Config;
        // The first callback repaints both viewports as the control changes; the second saves the
        // choice to config.
        _pvBackdrop = KitBackdrop.Create(_pvBody.transform,
            cfg.PreviewBackdropWhite, cfg.PreviewBackdropOpacity,
            (white, opacity) => PaintBackdrop(white, opacity),
            (white, opacity) => { cfg.PreviewBackdropWhite = white; cfg.PreviewBackdropOpacity = opacity; });
        // Applies the saved backdrop to both viewports at build time.
        PaintBackdrop(cfg.PreviewBackdropWhite, cfg.PreviewBackdropOpacity);
        _pvReadout = KitFrameReadout.Create(_pvBody.transform);
        // Scrubbing the readout goes through SeekFrame, which pauses a live object or moves a
        // stopped one's remembered frame.
        _pvReadout.Seek = SeekFrame;
        Transform deck = KitDeck.Create(_pvBody.transform);
        // RefreshPreview latches these by index (1 pause, 3 freeze, 4 loop), so the order here
        // must not change.
        _deck =
        [
            DeckKey(deck, "player-skip-back", Loc.T("Prev"), Color.clear, KeyName(cfg.AnimationControllerPrevFrameKey), Loc.T("Step back one frame"), () => StepFrame(-1)),
            DeckKey(deck, "player-pause", Loc.T("Pause"), GUIHelper.ColAccent, KeyName(cfg.AnimationControllerPauseKey), Loc.T("Pause the game animation to step frames"), TogglePause),
            DeckKey(deck, "player-skip-forward", Loc.T("Next"), Color.clear, KeyName(cfg.AnimationControllerNextFrameKey), Loc.T("Step forward one frame"), () => StepFrame(1)),
            DeckKey(deck, "snowflake", Loc.T("Freeze"), new Color(0.451f, 0.702f, 1f), KeyName(cfg.AnimationControllerFreezeKey), Loc.T("Freeze the object in place"), ToggleFreeze),
            DeckKey(deck, "repeat", Loc.T("Loop"), GUIHelper.ColPop1, KeyName(cfg.AnimationControllerLoopKey), Loc.T("Loop the clip offline at 12 fps; press again to stop", (string)null), ToggleLoop),
        ];
        // the fps value shows on the loop tile so it can be read without hunting
        _deck[4].SetValue(string.Format(Loc.T("{0} fps"), Mathf.RoundToInt(PreviewFallbackFps)));
        // Edit on the preview.
        _pvEdit = KitButton.Create(_pvBody.transform, "Edit", "", () => EditHere(), KitVariant.Edit, KitSize.Small, "pencil");
        RosaryToll.Attach(_pvEdit, EditHere);
        _pvEdit.gameObject.SetActive(false);
        // Fills the new panel straight away instead of waiting for the next change.
        RefreshPreview();
    }

    /// <summary>
    /// Builds one deck tile; the keycap text comes from the configured key, and the click runs the
    /// action and then RefreshPreview.
    /// </summary>
    private static KitDeckKey DeckKey(Transform deck, string icon, string word, Color light, string keycap, string tip, Action click)
    {
        KitDeckKey k = KitDeckKey.Create(deck, icon, word, light, keycap);
        // every deck key also refreshes the preview
        k.Click = () => { click(); RefreshPreview(); };
        KitTip.Set(k.gameObject, tip);
        return k;
    }

    /// <summary>
    /// The null checks let this run before the viewports exist.
    /// </summary>
    private static void PaintBackdrop(bool white, float opacity)
    {
        Color c = KitBackdrop.Colour(white, opacity);
        if (_pvAtlas != null) _pvAtlas.SetBackdrop(c);
        if (_pvSprite != null) _pvSprite.SetBackdrop(c);
    }

    // toolbar sets the backdrop; the preview has to learn it without rebuilding
    internal static void SyncBackdrop()
    {
        // Nothing to sync until the preview has been built.
        if (_pvBackdrop == null) return;
        StitchworkConfig cfg = Plugin.Config;
        // The control and the viewports are updated separately; skipping either leaves the
        // toolbar's choice half applied.
        _pvBackdrop.Set(cfg.PreviewBackdropWhite, cfg.PreviewBackdropOpacity);
        PaintBackdrop(cfg.PreviewBackdropWhite, cfg.PreviewBackdropOpacity);
    }

    // the loop needn't be the playing clip
    private static void ToggleLoop()
    {
        // Acts as a toggle: a running offline loop stops. Otherwise the loop starts from the
        // displayed clip and frame.
        if (_previewPlaying) { StopPreview(); return; }
        AnimEntry e = SelectedEntry();
        if (e == null || !TryResolveDisplay(e, out tk2dSpriteAnimationClip clip,
            out _, out _, out int frame, out _)) return;
        // A clip with no frames gives nothing to loop, so no preview starts.
        if (clip == null || clip.frames == null || clip.frames.Length == 0) return;
        _previewClip = clip;
        _previewFrame = frame;
        // The clock restarts at zero so the first advance waits a full frame interval at the
        // resolved fps.
        _previewClock = 0f;
        _previewFps = ResolvePreviewFps(e, clip);
        _previewPlaying = true;
    }

    // catch the object: pause it on the frame, or, stopped, scrub the remembered clip
    private static void SeekFrame(int target)
    {
        // Stops the offline loop first so it cannot move the frame off the seek target.
        StopPreview();
        AnimEntry e = SelectedEntry();
        if (e == null) return;
        // A stopped object only moves its remembered frame, clamped to the clip; with 8 frames a
        // target of 10 becomes 7 and -2 becomes 0.
        if (e.Stale || e.Live == null)
        {
            if (e.ViewClip != null && e.ViewClip.frames != null && e.ViewClip.frames.Length > 0)
                e.ViewFrame = Mathf.Clamp(target, 0, e.ViewClip.frames.Length - 1);
            return;
        }
        if (!TryGetLiveSelected(out tk2dSpriteAnimator anim) || anim.CurrentClip == null) return;
        int count = anim.CurrentClip.frames.Length;
        if (count <= 0) return;
        // The animator is paused before seeking so the chosen frame holds instead of playing on.
        if (!Paused) { Paused = true; anim.Pause(); }
        // FrameChangeRequested is raised only around PlayFromFrame and the single UpdateAnimation
        // call that applies the frame at once.
        FrameChangeRequested = true;
        anim.PlayFromFrame(Mathf.Clamp(target, 0, count - 1));
        anim.UpdateAnimation(Time.deltaTime);
        FrameChangeRequested = false;
    }

    // guarded: the named key may not be one of the buttons built this heat
    private static void FlashDeck(int key)
    {
        // An out-of-range index or a missing or inactive key is ignored, so callers can flash any
        // index.
        if (_deck == null || key < 0 || key >= _deck.Length) return;
        KitDeckKey k = _deck[key];
        if (k != null && k.isActiveAndEnabled) k.Flash();
    }

    /// <summary>
    /// Swaps the body for the empty column, calling SetActive only when the state differs.
    /// </summary>
    private static void PreviewEmpty(string title, string hint, bool icon)
    {
        if (_pvBody.activeSelf) _pvBody.SetActive(false);
        if (!_pvEmpty.activeSelf) _pvEmpty.SetActive(true);
        _pvEmptyIcon.gameObject.SetActive(icon);
        _pvEmptyTitle.text = title;
        _pvEmptyHint.gameObject.SetActive(!string.IsNullOrEmpty(hint));
        _pvEmptyHint.text = hint ?? "";
        // Clearing the caches makes the atlas and sprite repaint when a valid selection returns.
        _pvShown = default;
        _pvSpriteTex = null;
    }

    // the current frame of the picked clip, at the object's own size, with the atlas beside it;
    // changed only when something is
    internal static void RefreshPreview()
    {
        // Before BuildPreview has run there is nothing to refresh.
        if (_pvBody == null) return;
        AnimEntry e = SelectedEntry();
        if (e == null || !TryResolveDisplay(e, out tk2dSpriteAnimationClip clip,
            out tk2dSpriteCollectionData coll, out int spriteId, out int clipFrame, out int frameCount))
        {
            PreviewEmpty(Loc.T("No object selected"),
                Loc.T("Pick one in the world, or choose it from the list on the right, to preview its clips here."), true);
            return;
        }
        // The sprite id must index the collection's definitions; an unloaded atlas fails here
        // rather than throwing below.
        if (coll == null || coll.spriteDefinitions == null || spriteId < 0 || spriteId >= coll.spriteDefinitions.Length)
        {
            PreviewEmpty(Loc.T("Preview unavailable — the animator's atlas was unloaded."), null, false);
            return;
        }
        tk2dSpriteDefinition def = coll.spriteDefinitions[spriteId];
        // the instance material the renderer presents, else the definition's own
        Material mat = def.materialInst != null ? def.materialInst : def.material;
        if (mat == null || mat.mainTexture == null)
        {
            PreviewEmpty(Loc.T("Preview unavailable — material/texture released."), null, false);
            return;
        }
        Texture atlas = mat.mainTexture;
        if (_pvEmpty.activeSelf) _pvEmpty.SetActive(false);
        if (!_pvBody.activeSelf) _pvBody.SetActive(true);

        // the sprite's own rect within the atlas, from its uvs
        Vector2[] uvs = def.uvs;
        // Fewer than four uvs leaves no crop box: the atlas shows whole and the sprite panel gets
        // no texture.
        bool hasUv = uvs != null && uvs.Length >= 4;
        Rect objFrame = hasUv ? UvBounds(uvs) : new Rect(0f, 0f, 1f, 1f);

        // changedness by the atlas and the def's index - never by content
        (int, int, int, int) key = (coll.GetInstanceID(), spriteId, SpriteLoader.FileIndexVersion, atlas.GetInstanceID());
        if (key != _pvShown)
        {
            _pvShown = key;
            _pvAtlas.SetTexture(atlas, new Rect(0f, 0f, 1f, 1f));
            _pvAtlas.SetUvBox(hasUv ? objFrame : (Rect?)null);
            // The label is the material name up to its first space, so "HeroAtlas (Instance)"
            // shows as "HeroAtlas".
            _pvAtlas.SetLabels(Loc.T("Atlas"), mat.name.Split(' ')[0]);
            _pvSpriteTex = null;            // force the sprite panel to repaint below
        }

        // Sprite panel: disk image on an upright trimmed def (uncropped); else the atlas cropped
        // to the object uv rect
        Texture spriteTex = hasUv ? GetUprightSpriteTex(coll, spriteId, def, atlas) : null;
        // The disk image is shown whole; otherwise the atlas is cropped to objFrame; with no uvs
        // the panel gets null.
        Texture paint = spriteTex != null ? spriteTex : hasUv ? atlas : null;
        // Compared by reference, so the sprite texture and pivot are set only when the texture
        // object itself changes.
        if (!ReferenceEquals(paint, _pvSpriteTex))
        {
            _pvSpriteTex = paint;
            _pvSprite.SetTexture(paint, spriteTex != null ? new Rect(0f, 0f, 1f, 1f) : objFrame);
            _pvSprite.SetPivot(PivotFraction(def));
        }

        // the object's last clip when stopped, marked as such
        bool stale = e.Stale || e.Live == null;
        string clipName = clip != null ? clip.name : e.ClipName;
        string collName = ReadoutCollection(e, clip);
        // Marks a stopped object in the readout, so "Knight" becomes "Knight · stopped" and an
        // empty name becomes "stopped".
        if (stale) collName = string.IsNullOrEmpty(collName) ? Loc.T("stopped") : collName + " · " + Loc.T("stopped");
        // All four readout values are joined into one string, so the readout is set only when one
        // of them changes.
        string readoutSig = clipName + "|" + collName + "|" + clipFrame + "|" + frameCount;
        if (readoutSig != _pvReadoutSig)
        {
            _pvReadoutSig = readoutSig;
            _pvReadout.Set(clipName, collName, clipFrame, frameCount);
        }

        // the latch states are derived; the deck is never the source of truth
        Latch(_deck[1], Paused && !stale);
        Latch(_deck[3], Frozen && !stale);
        Latch(_deck[4], _previewPlaying);
        if (stale != _pvStale)
        {
            _pvStale = stale;
            // A stopped object has no live animator, so pause and freeze are disabled with a tip
            // saying why; loop stays usable because it plays offline.
            _deck[1].Interactable = _deck[3].Interactable = !stale;
            var why = Loc.T("This object stopped animating. The frame buttons show its last clip.");
            KitTip.Set(_deck[1].gameObject, stale ? why : Loc.T("Pause the game animation to step frames"));
            KitTip.Set(_deck[3].gameObject, stale ? why : Loc.T("Freeze the object in place"));
        }
    }

    /// <summary>
    /// Calls SetLatched only when the state differs.
    /// </summary>
    private static void Latch(KitDeckKey k, bool on) { if (k.Latched != on) k.SetLatched(on); }

    // uv box (0..1, min/max) of the sprite's own rect within its atlas texture.
    private static Rect UvBounds(Vector2[] uvs)
    {
        // Takes the min and max over every uv regardless of corner order. For uvs (0.25,0.5),
        // (0.5,0.5), (0.25,0.75), (0.5,0.75) this gives Rect(0.25, 0.5, 0.25, 0.25).
        float x0 = uvs[0].x, x1 = uvs[0].x, y0 = uvs[0].y, y1 = uvs[0].y;
        for (int i = 1; i < uvs.Length; i++)
        {
            x0 = Mathf.Min(x0, uvs[i].x); x1 = Mathf.Max(x1, uvs[i].x);
            y0 = Mathf.Min(y0, uvs[i].y); y1 = Mathf.Max(y1, uvs[i].y);
        }
        return new Rect(x0, y0, x1 - x0, y1 - y0);
    }

    // The pivot as a fraction of the trimmed quad, from the def's own positions.
    private static Vector2? PivotFraction(tk2dSpriteDefinition def)
    {
        Vector3[] pos = def.positions;
        if (pos == null || pos.Length < 4) return null;
        float minX = pos[0].x, maxX = pos[0].x, minY = pos[0].y, maxY = pos[0].y;
        for (int i = 1; i < pos.Length; i++)
        {
            minX = Mathf.Min(minX, pos[i].x); maxX = Mathf.Max(maxX, pos[i].x);
            minY = Mathf.Min(minY, pos[i].y); maxY = Mathf.Max(maxY, pos[i].y);
        }
        // A quad with no width or height has no meaningful fraction, and returning null avoids
        // dividing by zero.
        if (maxX - minX < 1e-6f || maxY - minY < 1e-6f) return null;
        // The pivot is the local origin, placed as -min/size on each axis. For x from -8 to 24
        // that is 8/32 = 0.25; for y from 0 to 40 it is 0, the bottom edge. An origin outside the
        // quad gives a value outside 0..1.
        return new Vector2(-minX / (maxX - minX), -minY / (maxY - minY));
    }

    private static string ReadoutCollection(AnimEntry e, tk2dSpriteAnimationClip clip)
    {
        // An empty string means the readout shows no collection.
        if (clip == null || e.Library == null) return "";
        // the collection this clip drew from
        string frameColl = PrimaryCollectionName(clip);
        if (frameColl == null) return "";
        // show the frames' collection only when it is not the rig's
        // (which the title already implies), or to settle a twin
        if (_lbDupNames.Contains(clip.name) && AnimClipIdentity.HasTwin(clip)) return frameColl;
        // The ordinal comparison hides the collection only when it matches the library's dominant
        // one exactly.
        if (!string.Equals(frameColl, GetDominantCollection(e.Library), StringComparison.Ordinal)) return frameColl;
        return "";
    }

    // once per heat: rebuild the library section
    internal static void BuildLibrary(Transform col)
    {
        // Clearing the signatures makes RefreshLibrary rebind both lists on the first refresh
        // after a rebuild.
        _lbClipsSig = null;
        // force a rebind of the object rows
        _lbObjectsSig = null;
        _cnKey = null;
        _lbStage1 = FabricUI.CreateColumn(col, "Objects", 10, null);
        FabricUI.AddLayout(_lbStage1, flexibleWidth: 1);
        WorldPickMode.KeyTip(KitButton.Create(_lbStage1.transform, "Pick",
            Loc.T("Pick object in world"), () => WorldPickMode.Enter(WorldPickMode.Preset.Tk2d),
            KitVariant.World, KitSize.Normal, "target").gameObject);
        _lbHint = KitParts.Label(_lbStage1.transform,
            Loc.T("Or choose one the game has animated this session:"), 14, GUIHelper.ColFaint).gameObject;
        _lbObjects = KitList.Create(_lbStage1.transform, "ObjectList", MakeObjectRow, BindObjectRow);
        // The label comes from the row's name; an index past the rows gives an empty label.
        _lbObjects.PositionLabel = i => i < _lbObjectRows.Count ? KitList.Prefix(_lbObjectRows[i].Name) : "";
        _lbObjectsEmpty = KitParts.Label(_lbStage1.transform, Loc.T("No animators registered."), 14, GUIHelper.ColFaint);
        HudRedraw.Button(_lbStage1.transform);

        _lbStage2 = FabricUI.CreateColumn(col, "Clips", 10, null);
        FabricUI.AddLayout(_lbStage2, flexibleWidth: 1);
        BuildPickedRow(_lbStage2.transform);
        _pkStopped = KitParts.Label(_lbStage2.transform, Loc.T("(stopped: showing its last clip)"), 13, GUIHelper.ColFaint);
        _lbNoLib = KitParts.Label(_lbStage2.transform, Loc.T("No clip library on this object."), 14, GUIHelper.ColFaint);

        Transform search = KitParts.Row(_lbStage2.transform, "Search");
        _lbSearch = KitParts.Field(search, "ClipSearch", Loc.T("Search clips"), _clipSearch ?? "");
        // Every keystroke stores the query and refreshes the list.
        _lbSearch.onValueChanged.AddListener(q => { _clipSearch = q; RefreshLibrary(); });
        _lbCount = KitParts.Label(search, "", 13, GUIHelper.ColFaint, false);
        _lbCount.raycastTarget = true;
        // The button clears the current lens and refreshes the list.
        _lbLens = KitButton.Create(_lbStage2.transform, "Lens", "", () => { ClearLens(); RefreshLibrary(); }, KitVariant.Amber, KitSize.Small);
        // The segment index is cast straight to ClipSort, so the labels must stay in the enum's
        // order.
        _lbSort = KitSegmented.Create(_lbStage2.transform,
            [Loc.T("Recent"), Loc.T("A–Z"), Loc.T("To-do"),Loc.T("Frames")],
            (int)_sort, i => { _sort = (ClipSort)i; RefreshLibrary(); });
        _lbClips = KitList.Create(_lbStage2.transform, "ClipList", MakeClipRow, BindClipRow);
        // Rows may be null, and those get an empty position label.
        _lbClips.PositionLabel = i => i < _lbClipRows.Count && _lbClipRows[i] != null ? KitList.Prefix(_lbClipRows[i].name) : "";
        // The clip list keeps a fixed scaled height and does not stretch with the column.
        FabricUI.AddLayout(_lbClips.gameObject, minHeight: FabricUI.S(ClipListH), preferredHeight: FabricUI.S(ClipListH), flexibleWidth: 0);
        _lbClipsEmpty = KitParts.Label(_lbStage2.transform, Loc.T("No clips match."), 14, GUIHelper.ColFaint);

        FabricUI.CreateSeparator(_lbStage2.transform);
        _lbConsole = BuildConsole(_lbStage2.transform);
        // Fills both stages as soon as they are built.
        RefreshLibrary();
    }

    // the chosen object, shown till the next is chosen
    private static void BuildPickedRow(Transform parent)
    {
        // A tinted, bordered row holding the chosen object's name and collection with the Change
        // and Pick buttons.
        GameObject row = FabricUI.CreateHorizontalGroup(parent, "Picked", 8f, new RectOffset(FabricUI.SI(10), FabricUI.SI(6), 0, 0));
        FabricUI.AddLayout(row, minHeight: FabricUI.S(ThumbSlot), preferredHeight: FabricUI.S(ThumbSlot));
        Image bg = row.AddComponent<Image>();
        bg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(6), FabricUI.SI(16));
        bg.type = Image.Type.Sliced;
        Color wfill = GUIHelper.ColWorldFill;
        bg.color = new Color(wfill.r, wfill.g, wfill.b, 0.12f);
        FabricUI.AddBorder(row, new Color(wfill.r, wfill.g, wfill.b, 0.55f), 6);
        // Kept so other code can reach the row after building.
        _pkRow = (RectTransform)row.transform;
        FabricUI.AddLayout(KitParts.Icon(row.transform, "target", GUIHelper.ColWorldText, 16).gameObject, FabricUI.S(16), FabricUI.S(16));
        _pkName = KitParts.Label(row.transform, "", 16, GUIHelper.ColText, false);
        _pkName.fontStyle = FontStyle.Bold;
        _pkName.raycastTarget = true;
        KitParts.Clip(_pkName);
        _pkSel = KitParts.Label(row.transform, " " + Loc.T("selected"), 16, GUIHelper.ColMuted, false);
        _pkColl = KitParts.Label(row.transform, "", 13, GUIHelper.ColFaint, false);
        _pkColl.raycastTarget = true;
        KitParts.Clip(_pkColl);
        KitTip.Set(_pkColl.gameObject,
            Loc.T("Rig collection: most of this object's frames draw from it"));
        // the name takes the row; Change/Pick hug the right edge
        GameObject gap = new GameObject("Spacer", typeof(RectTransform));
        gap.transform.SetParent(row.transform, false);
        FabricUI.AddLayout(gap, 0f, -1f, -1f, -1f, 1f);
        // Change clears _browseClips and refreshes, returning the library to the object list.
        _pkChange = KitButton.Create(row.transform, "Change", Loc.T("Change"),
            () => { _browseClips = false; RefreshLibrary(); }, KitVariant.Ghost, KitSize.Small, null,
            Loc.T("Back to the objects the game has animated this session"));
        // Pick enters world picking with the same tk2d preset as the object stage's Pick button.
        _pkPick = KitButton.Create(row.transform, "Pick", Loc.T("Pick"),
            () => WorldPickMode.Enter(WorldPickMode.Preset.Tk2d),
            KitVariant.WorldSmall, KitSize.Small, "target", Loc.T("Pick another object in the world"));
    }
}
