using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using TeamCherry.Localization;
using TeamCherry.NestedFadeGroup;
using Stitchwork.GUI;
using Stitchwork.GUI.Kit;
using Stitchwork.Unity;
using Stitchwork.Util;
using Stitchwork.Handlers;
using static Stitchwork.GUI.FabricUI;
using static Stitchwork.GUI.GUIHelper;
using static Stitchwork.Log;

namespace Stitchwork;

public static partial class AnimationController
{
    // --- The preview stage (Build) ---

    internal static void BuildPreview(Transform col)
    {
        // Clear every memo so the first refresh after a rebuild repaints the atlas, sprite pane,
        // readout and key states instead of trusting values from a torn-down stage.
        _pvShown = default;
        _pvSpriteTex = null;
        _pvReadoutSig = null;
        _pvStale = false; // fresh keys start live: interactable, with their normal tips

        // One slot for both empty passages — Recheck can only reset the stage.
        _pvEmpty = CreateColumn(col, "Empty", 10f, new RectOffset(SI(24f), SI(24f), SI(24f), SI(24f)));
        _pvEmpty.GetComponent<VerticalLayoutGroup>().childAlignment = TextAnchor.MiddleCenter;
        // The trailing 1f gives the empty slot flexible height, so its centred text sits in the
        // middle of the column.
        AddLayout(_pvEmpty, -1f, -1f, -1f, -1f, -1f, 1f);
        var wt = GUIHelper.ColWorldText;
        // The icon takes the world text colour at 80% alpha.
        _pvEmptyIcon = KitParts.Icon(_pvEmpty.transform, "target", new Color(wt.r, wt.g, wt.b, 0.8f), 32f);
        _pvEmptyTitle = KitParts.Label(_pvEmpty.transform, "", 16, ColText, true);
        _pvEmptyTitle.fontStyle = FontStyle.Bold;
        _pvEmptyTitle.alignment = TextAnchor.UpperCenter;
        _pvEmptyHint = KitParts.Label(_pvEmpty.transform, "", 14, ColMuted, true);
        _pvEmptyHint.alignment = TextAnchor.UpperCenter;

        _pvBody = CreateVerticalGroup(col, "Body", 8f);

        _pvAtlas = KitViewport.Create(_pvBody.transform, "Atlas", 284f);
        _pvSprite = KitViewport.Create(_pvBody.transform, "Sprite", 284f);
        _pvSprite.SetLabels(Loc.T("Sprite"), "<color=#FF4FD8>⊹</color> " + Loc.T("pivot"));
        var cfg = Plugin.Config;
        // The first callback repaints the viewports as the control changes; the second writes the
        // choice back to config so it persists.
        _pvBackdrop = KitBackdrop.Create(_pvBody.transform,
            cfg.PreviewBackdropWhite, cfg.PreviewBackdropOpacity,
            (white, opacity) => PaintBackdrop(white, opacity),
            (white, opacity) => { cfg.PreviewBackdropWhite = white; cfg.PreviewBackdropOpacity = opacity; });
        // The viewports keep no backdrop of their own, so paint the stored values once at build.
        PaintBackdrop(cfg.PreviewBackdropWhite, cfg.PreviewBackdropOpacity);
        _pvReadout = KitFrameReadout.Create(_pvBody.transform);
        // Seeking from the readout goes through SeekFrame, so it pauses the game animation just as
        // the step keys do.
        _pvReadout.Seek = SeekFrame;

        var deck = KitDeck.Create(_pvBody.transform);
        // Order matters: RefreshPreview and the line below address keys by index (1 pause, 3
        // freeze, 4 loop).
        _deck = new[]
        {
            DeckKey(deck, "player-skip-back", Loc.T("Prev"), Color.clear, KeyName(cfg.AnimationControllerPrevFrameKey),
                Loc.T("Step back one frame"), () => StepFrame(-1)),
            DeckKey(deck, "player-pause", Loc.T("Pause"), ColAccent, KeyName(cfg.AnimationControllerPauseKey),
                Loc.T("Pause the game animation to step frames"), TogglePause),
            DeckKey(deck, "player-skip-forward", Loc.T("Next"), Color.clear, KeyName(cfg.AnimationControllerNextFrameKey),
                Loc.T("Step forward one frame"), () => StepFrame(1)),
            DeckKey(deck, "snowflake", Loc.T("Freeze"), new Color(0.451f, 0.702f, 1f),
                KeyName(cfg.AnimationControllerFreezeKey), Loc.T("Freeze the object in place"), ToggleFreeze),
            DeckKey(deck, "repeat", Loc.T("Loop"), ColPop1, KeyName(cfg.AnimationControllerLoopKey),
                Loc.T("Loop the clip offline at 12 fps; press again to stop"), ToggleLoop),
        };
        _deck[4].SetValue(string.Format(Loc.T("{0} fps"), Mathf.RoundToInt(PreviewFallbackFps)));

        _pvEdit = KitButton.Create(_pvBody.transform, "Edit", "", () => EditHere(), KitVariant.Edit, KitSize.Small, "pencil");
        RosaryToll.Attach(_pvEdit, EditHere);
        _pvEdit.gameObject.SetActive(false);
        // The memos cleared above make this a full first paint.
        RefreshPreview();
    }

    /// <summary>One preview deck key: runs <paramref name="click"/>, then redraws.</summary>
    private static KitDeckKey DeckKey(Transform deck, string icon, string word, Color light,
        string keycap, string tip, Action click)
    {
        var k = KitDeckKey.Create(deck, icon, word, light, keycap);
        // The action runs before the redraw, so latches and readout show the state it left behind.
        k.Click = () => { click(); RefreshPreview(); };
        KitTip.Set(k.gameObject, tip);
        return k;
    }

    /// <summary>Paints the backdrop swatch on both viewports (they hold no config themselves).</summary>
    private static void PaintBackdrop(bool white, float opacity)
    {
        var c = KitBackdrop.Colour(white, opacity);
        if (_pvAtlas != null) _pvAtlas.SetBackdrop(c);
        if (_pvSprite != null) _pvSprite.SetBackdrop(c);
    }

    /// <summary>Repaints the backdrop control and both viewports from config.</summary>
    internal static void SyncBackdrop()
    {
        // Before BuildPreview this does nothing.
        if (_pvBackdrop == null) return;
        var cfg = Plugin.Config;
        _pvBackdrop.Set(cfg.PreviewBackdropWhite, cfg.PreviewBackdropOpacity);
        PaintBackdrop(cfg.PreviewBackdropWhite, cfg.PreviewBackdropOpacity);
    }

    private static void ToggleLoop()
    {
        // A second press on Loop only stops the offline loop; it never restarts it.
        if (_previewPlaying) { StopPreview(); return; }
        var e = SelectedEntry();
        // The loop starts from the frame currently shown, not from frame 0.
        if (e == null || !TryResolveDisplay(e, out var clip, out _, out _, out var frame, out _)) return;
        // A clip with no frames cannot loop, so the press is ignored.
        if (clip == null || clip.frames == null || clip.frames.Length == 0) return;
        _previewClip = clip;
        _previewFrame = frame;
        _previewClock = 0f;
        _previewFps = ResolvePreviewFps(e, clip);
        _previewPlaying = true;
    }

    /// <summary>Step input: pause the game animation, then seek from its current frame. A clip that
    /// stopped has no game animation to pause — it steps the cached clip in the offline viewport instead.</summary>
    private static void SeekFrame(int target)
    {
        // Any step ends an offline loop first, so the loop cannot overwrite the frame just seeked.
        StopPreview();
        var sel = SelectedEntry();
        if (sel == null) return;
        // A stale entry or one with no live animator steps the cached ViewClip. The animator is
        // left alone.
        if (sel.Stale || sel.Live == null)
        {
            if (sel.ViewClip != null && sel.ViewClip.frames != null && sel.ViewClip.frames.Length > 0)
                sel.ViewFrame = Mathf.Clamp(target, 0, sel.ViewClip.frames.Length - 1);
            return;
        }
        if (!TryGetLiveSelected(out var a) || a.CurrentClip == null) return;
        var count = a.CurrentClip.frames.Length;
        if (count <= 0) return;

        // Pause only on the first step; later steps reuse the paused state.
        if (!Paused)
        {
            Paused = true;
            a.Pause(); // never let a tk2dSpriteAnimator tick back in
        }
        // The flag is raised only for the two calls below and lowered right after them.
        FrameChangeRequested = true;
        a.PlayFromFrame(Mathf.Clamp(target, 0, count - 1));
        a.UpdateAnimation(Time.deltaTime); // applies the new frame right away
        FrameChangeRequested = false;
    }

    // --- Preview: drawing (RefreshPreview only) ---

    private static void FlashDeck(int key)
    {
        if (_deck == null || key < 0 || key >= _deck.Length) return;
        var k = _deck[key];
        if (k != null && k.isActiveAndEnabled) k.Flash();
    }

    /// <summary>
    /// Clearing _pvShown and _pvSpriteTex makes the next real frame repaint both panes, even when
    /// the same sprite comes back.
    /// </summary>
    private static void PreviewEmpty(string title, string hint, bool icon)
    {
        // SetActive only when the state differs, so repeated refreshes touch nothing.
        if (_pvBody.activeSelf) _pvBody.SetActive(false);
        if (!_pvEmpty.activeSelf) _pvEmpty.SetActive(true);
        _pvEmptyIcon.gameObject.SetActive(icon);
        _pvEmptyTitle.text = title;
        // A null or empty hint hides the hint line; the text itself is never left null.
        _pvEmptyHint.gameObject.SetActive(!string.IsNullOrEmpty(hint));
        _pvEmptyHint.text = hint ?? "";
        _pvShown = default;
        _pvSpriteTex = null;
    }

    internal static void RefreshPreview()
    {
        // Before BuildPreview this does nothing.
        if (_pvBody == null) return;

        var e = SelectedEntry();
        // One resolver for both paths: a stopped clip shows its cached clip, greyed, with passive steps.
        if (e == null || !TryResolveDisplay(e, out var clip, out var coll, out var defIndex, out var frame, out var count))
        {
            PreviewEmpty(Loc.T("No object selected"), Loc.T("Pick one in the world, or choose it from the list on the right, to preview its clips here."), true);
            return;
        }
        // An index outside the definitions means the atlas the animator pointed at is gone.
        if (coll == null || coll.spriteDefinitions == null || defIndex < 0 || defIndex >= coll.spriteDefinitions.Length)
        {
            PreviewEmpty(Loc.T("Preview unavailable — the animator's atlas was unloaded."), null, false);
            return;
        }
        var def = coll.spriteDefinitions[defIndex];
        // The instance material wins over the shared one when both exist.
        var m = def.materialInst != null ? def.materialInst : def.material;
        if (m == null || m.mainTexture == null)
        {
            PreviewEmpty(Loc.T("Preview unavailable — material/texture released."), null, false);
            return;
        }
        var tex = m.mainTexture;
        if (_pvEmpty.activeSelf) _pvEmpty.SetActive(false);
        if (!_pvBody.activeSelf) _pvBody.SetActive(true);

        // With fewer than four uvs there is no uv box: the atlas shows whole and the sprite pane
        // gets no texture.
        bool hasUv = def.uvs != null && def.uvs.Length >= 4;
        var uvBox = hasUv ? UvBounds(def.uvs) : new Rect(0f, 0f, 1f, 1f);
        // The memo key: collection, definition, the sprite loader's file-index version and the texture.
        var key = (coll.GetInstanceID(), defIndex, SpriteLoader.FileIndexVersion, tex.GetInstanceID());
        // The tuple compares by value, so the atlas pane repaints only when one of the four parts
        // changes.
        if (key != _pvShown)
        {
            _pvShown = key;
            _pvAtlas.SetTexture(tex, new Rect(0f, 0f, 1f, 1f));
            _pvAtlas.SetUvBox(hasUv ? uvBox : null);
            // Keep the material name up to its first space, e.g. "Hero (Instance)" shows as
            // "Hero".
            _pvAtlas.SetLabels(Loc.T("Atlas"), m.name.Split(' ')[0]);
            _pvSpriteTex = null; // force the sprite pane to repaint
        }

        // Sprite pane: the region upright on its own canvas, else the atlas under its uv box.
        var spr = hasUv ? GetUprightSpriteTex(coll, defIndex, def, tex) : null;
        var newSpriteTex = spr != null ? (Texture)spr : (hasUv ? tex : null);
        // The object cast compares references, not Unity's overloaded equality, so a destroyed
        // texture still counts as different from null.
        if ((object)newSpriteTex != _pvSpriteTex)
        {
            _pvSpriteTex = newSpriteTex;
            // An upright texture shows whole; otherwise only the uv box.
            _pvSprite.SetTexture(newSpriteTex, spr != null ? new Rect(0f, 0f, 1f, 1f) : uvBox);
            // The pivot is set only with a new texture; a degenerate quad passes null.
            _pvSprite.SetPivot(PivotFraction(def));
        }

        // Same stopped test as SeekFrame.
        bool stopped = e.Stale || e.Live == null;
        var clipName = clip != null ? clip.name : e.ClipName;
        var coll2 = ReadoutCollection(e, clip);
        if (stopped)
            coll2 = string.IsNullOrEmpty(coll2) ? Loc.T("stopped") : coll2 + " · " + Loc.T("stopped");

        // The readout repaints only when its own inputs change.
        var readoutSig = clipName + "|" + coll2 + "|" + frame + "|" + count;
        if (readoutSig != _pvReadoutSig)
        {
            _pvReadoutSig = readoutSig;
            _pvReadout.Set(clipName, coll2, frame, count);
        }
        // Pause and freeze never show latched while stopped, whatever their flags hold.
        Latch(_deck[1], Paused && !stopped);
        Latch(_deck[3], Frozen && !stopped);
        Latch(_deck[4], _previewPlaying);
        // Interactable state and tips change only when stopped flips.
        if (stopped != _pvStale)
        {
            _pvStale = stopped;
            _deck[1].Interactable = _deck[3].Interactable = !stopped; // pause/freeze need the object
            var why = Loc.T("Stopped — stepping browses the snapshot.");
            KitTip.Set(_deck[1].gameObject, stopped ? why : Loc.T("Pause the game animation to step frames"));
            KitTip.Set(_deck[3].gameObject, stopped ? why : Loc.T("Freeze the object in place"));
        }
    }

    private static void Latch(KitDeckKey k, bool on) { if (k.Latched != on) k.SetLatched(on); }

    /// <summary>
    /// The axis-aligned box around every uv point, whatever their order or rotation. Needs at least
    /// one point. e.g. (0.5,0.25), (0.75,0.25), (0.5,0.5), (0.75,0.5) gives Rect(0.5, 0.25, 0.25,
    /// 0.25).
    /// </summary>
    private static Rect UvBounds(Vector2[] uvs)
    {
        float minX = uvs[0].x, maxX = minX, minY = uvs[0].y, maxY = minY;
        for (int i = 1; i < uvs.Length; i++)
        {
            minX = Mathf.Min(minX, uvs[i].x); maxX = Mathf.Max(maxX, uvs[i].x);
            minY = Mathf.Min(minY, uvs[i].y); maxY = Mathf.Max(maxY, uvs[i].y);
        }
        return new Rect(minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>
    /// The quad's local origin as a fraction of its own bounds, or null for a missing or
    /// degenerate quad.
    /// </summary>
    private static Vector2? PivotFraction(tk2dSpriteDefinition def)
    {
        var p = def.positions;
        if (p == null || p.Length < 4) return null;
        float minX = p[0].x, maxX = minX, minY = p[0].y, maxY = minY;
        for (int i = 1; i < p.Length; i++)
        {
            minX = Mathf.Min(minX, p[i].x); maxX = Mathf.Max(maxX, p[i].x);
            minY = Mathf.Min(minY, p[i].y); maxY = Mathf.Max(maxY, p[i].y);
        }
        var w = maxX - minX;
        var h = maxY - minY;
        // A collapsed or degenerate quad has no fraction in it (division by zero makes NaN).
        return w < 1e-6f || h < 1e-6f ? null : new Vector2(-minX / w, -minY / h);
    }

    /// <summary>
    /// The collection name shown beside the clip: only for a twin of a duplicate clip name, or a
    /// clip not drawn from the library's dominant collection.
    /// </summary>
    private static string ReadoutCollection(AnimEntry e, tk2dSpriteAnimationClip clip)
    {
        // An empty string means nothing is shown beside the clip.
        if (clip == null || e.Library == null) return "";
        var primary = PrimaryCollectionName(clip);
        if (primary == null) return "";
        // A duplicated name with a twin shows its collection so the two can be told apart.
        if (_lbDupNames.Contains(clip.name) && AnimClipIdentity.HasTwin(clip)) return primary;
        if (!string.Equals(primary, GetDominantCollection(e.Library), StringComparison.Ordinal)) return primary;
        return "";
    }
}
