/*
 * Builds the clip console inside AnimationController and refreshes it as the selection changes.
 * The console is a scroll view holding a reuse row, an identity card, a "This sprite" well, a
 * "Whole clip" well and a batch panel. BuildConsole creates the scroll view and calls the three
 * Build helpers in order, and each helper stores its widgets in static fields for the refresh
 * methods. RefreshConsole is the refresh entry: ConsoleTarget decides whether the console shows at
 * all. A composite key limits the per-card refreshes to changes of collection, sprite, clip or
 * file index version, and the workspace facts are reread on a 3-second timer.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using HarmonyLib;
using Stitchwork.GUI;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Util;
using TeamCherry.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.UI;

/// <summary>
/// The clip console: identity card, "This sprite", "Whole clip" and the batch panel.
/// </summary>
public static partial class AnimationController
{
        /// <summary>
        /// Returns the scroll view's root; the widgets go into its content. The content's
        /// VerticalLayoutGroup is read and changed directly, so CreateScrollView must give the
        /// content one.
        /// </summary>
        private static GameObject BuildConsole(Transform parent)
        {
            GameObject core = FabricUI.CreateScrollView(parent, "Console");
            FabricUI.AddLayout(core, -1, -1, -1, FabricUI.S(120f), -1, 1);
            ScrollRect scroll = core.GetComponent<ScrollRect>();
            RectTransform content = scroll.content;
            VerticalLayoutGroup layout = content.GetComponent<VerticalLayoutGroup>();
            layout.spacing = FabricUI.S(8f);
            layout.padding = new RectOffset(0, FabricUI.SI(10), 0, FabricUI.SI(4));
            scroll.scrollSensitivity = FabricUI.S(28f);

            // "Reuse": the Lens button opens the Library on this sprite.
            _cnReuseRow = KitParts.Row(content, "Reuse", 8f);
            // The button is created with empty text, and ArmLensHere runs on click.
            _cnReuse = KitButton.Create(_cnReuseRow, "Lens", "", ArmLensHere,
                variant: KitVariant.Amber, size: KitSize.Small);
            _cnReuseNote = KitParts.Label(_cnReuseRow, Loc.T("Only used here — safe to edit in isolation."), 14, GUIHelper.ColMuted, true);

            // The card is a sliced rounded sprite tinted white at 3% alpha, so it only lightly
            // lifts off the background, with a border drawn over it.
            _cnCard = FabricUI.CreateVerticalGroup(content, "Identity", 5, new RectOffset(FabricUI.SI(10), FabricUI.SI(10), FabricUI.SI(8), FabricUI.SI(8)));
            Image cardSurface = _cnCard.AddComponent<Image>();
            cardSurface.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(5), FabricUI.SI(14));
            cardSurface.type = Image.Type.Sliced;
            cardSurface.color = new Color(1, 1, 1, 0.03f);
            FabricUI.AddBorder(_cnCard, GUIHelper.ColBorder, 5);

            Transform identityRow = KitParts.Row(_cnCard.transform, "Line1", 8f);
            _cnObject = KitParts.Label(identityRow, "", 14, GUIHelper.ColMuted);
            KitParts.Clip(_cnObject);
            FabricUI.AddLayout(_cnObject.gameObject, 0, -1, -1, -1, 1);
            _cnFps = KitParts.Label(identityRow, "", 14, GUIHelper.ColMuted);
            _cnPath = KitParts.Label(_cnCard.transform, "", 13, GUIHelper.ColFaint);
            KitParts.Clip(_cnPath);

            // The content's vertical layout stacks children in sibling order, so these three calls
            // fix the order of the wells below the card.
            BuildThisSprite(content);
            BuildWholeClip(content);
            BuildBatch(content);
            return core;
        }

        /// <summary>
        /// Resolves the selected entry's displayed sprite and points the Library's lens at it. It
        /// returns without doing anything when nothing is selected, the display cannot be resolved,
        /// or the sprite id falls outside the collection's definitions.
        /// </summary>
        private static void ArmLensHere()
        {
            var e = SelectedEntry();
            if (e == null || !TryResolveDisplay(e, out _, out var coll, out var spriteId, out _, out _)) return;
            // The bounds check keeps the definition lookup below from throwing on a stale or
            // negative id.
            if (coll == null || spriteId < 0 || spriteId >= coll.spriteDefinitions.Length) return;
            SetLens(coll, spriteId, coll.spriteDefinitions[spriteId].name);
            // The Library opens with an empty search, scrolled to the top.
            if (_lbSearch != null) _lbSearch.SetTextWithoutNotify("");
            // The text was cleared without notifying, so this call is the one refresh that runs,
            // and it already sees the empty search.
            RefreshLibrary();
            if (_lbClips != null) _lbClips.ScrollTo(0);
        }

        /// <summary>
        /// Builds the per-sprite well: a header with the folder button, the Edit and Detach
        /// actions, the anchor control and two status lines.
        /// </summary>
        private static void BuildThisSprite(Transform parent)
        {
            var well = KitWell.Create(parent, "ThisSprite", 8f, 10f);
            var head = KitParts.Row(well.transform, "Head", 8f);
            KitParts.QuietHeader(head, Loc.T("This sprite"));
            KitParts.Spacer(head);
            _cnFolder = KitButton.Create(head, "Folder", Loc.T("Open folder"), () => OpenSpriteFolder(),
                variant: KitVariant.Default, size: KitSize.Small, icon: "folder");

            var actions = KitParts.Row(well.transform, "Actions", 8f);
            _cnEdit = KitButton.Create(actions, "Edit", "", () => EditHere(), variant: KitVariant.Edit, size: KitSize.Small, icon: "pencil");
            RosaryToll.Attach(_cnEdit, EditHere);
            _cnDetach = KitButton.Create(actions, "Detach", Loc.T("Detach for this clip"), () => DetachHere(),
                size: KitSize.Small, variant: KitVariant.Accent);
            // Edit is given a share of 1.25 against Detach's 1 in the same row.
            KitParts.Share(_cnEdit, 1.25f);
            KitParts.Share(_cnDetach, 1f);

            // Anchors: one segmented control, one button per side plus the center.
            var anchorsRow = KitParts.Row(well.transform, "Anchors", 10f);
            _cnAnchorLabel = KitParts.Label(anchorsRow, Loc.T("Anchor"), 14, GUIHelper.ColMuted);
            // The label, icon and tooltip arrays run in parallel, with index 0 to 4 being top,
            // bottom, left, right and center, so their orders must stay matched.
            _cnAnchors = KitSegmented.Create(anchorsRow, new[] { "", "", "", "", "" }, -1,
                SetAnchorHere, true, new[] { "layout-align-top", "layout-align-bottom", "layout-align-left", "layout-align-right", "focus-centered" },
                new[] { Loc.T("Anchor: top"), Loc.T("Anchor: bottom"), Loc.T("Anchor: left"), Loc.T("Anchor: right"), Loc.T("Anchor: center") });
            FabricUI.AddLayout(_cnAnchors.Root, 0, -1, -1, -1, 1); // attaches to the label's right
            _cnAnchorHint = KitParts.Label(well.transform, "", 14, GUIHelper.ColFaint, true);
            _cnSpriteStatus = KitParts.Label(well.transform, "", 14, GUIHelper.ColWarn, true);
            // The warning line starts hidden.
            _cnSpriteStatus.gameObject.SetActive(false);
        }

        /// <summary>
        /// Builds the canvas round trip well: the workspace row, step one with its note row, the
        /// room and mirror settings, step two with its two compile buttons, the frame-by-frame
        /// section and the GIF export.
        /// </summary>
        private static void BuildWholeClip(Transform parent)
        {
            var well = KitWell.Create(parent, "WholeClip", 8f, 10f);
            var head = KitParts.Row(well.transform, "Head", 8f);
            KitParts.QuietHeader(head, Loc.T("Whole clip"));
            KitParts.Label(head, Loc.T("Canvas round trip"), 14, GUIHelper.ColMuted);

            // The workspace row: its name, its state and a button that opens its folder.
            var wsRow = KitParts.Row(well.transform, "Workspace", 8f);
            KitParts.Label(wsRow, Loc.T("Workspace"), 14, GUIHelper.ColMuted);
            _wcWsName = KitParts.Label(wsRow, "", 13, GUIHelper.ColText);
            // Unlike most labels here, this one catches pointer events.
            _wcWsName.raycastTarget = true;
            KitParts.Clip(_wcWsName);
            FabricUI.AddLayout(_wcWsName.gameObject, 0, -1, -1, -1, 1); // attaches to the label's right
            _wcWsState = KitParts.Label(wsRow, "", 13, GUIHelper.ColConfirmText);
            _wcOpen = KitButton.Create(wsRow, "Open", "", () =>
                {
                    // _wcClip is set by RefreshConsole, so until a clip has been refreshed this
                    // button does nothing.
                    if (_wcClip != null) IOUtil.OpenDeepestExisting(AnimCanvasAuthoring.WipDirFor(_wcClip));
                }, variant: KitVariant.Ghost, size: KitSize.IconSmall, icon: "external-link");
            _wcDetail = KitParts.Label(well.transform, "", 14, GUIHelper.ColMuted, true);

            // Canvas, step one — open the canvas; "As rendered" sits on the note row below it.
            var step1 = KitParts.Row(well.transform, "Step1", 8f);
            _wcBadge1 = Badge(step1, "1");
            _wcStep1 = KitButton.Create(step1, "OpenCanvas", "", Step1, variant: KitVariant.Primary);
            FabricUI.AddLayout(_wcStep1.gameObject, 0, -1, -1, -1, 1);
            // The left padding of 34 matches the 26-wide badge plus the row's spacing of 8, so the
            // note lines up under the step button rather than under the badge.
            _wcStep1NoteRow = FabricUI.CreateHorizontalGroup(well.transform, "Step1Note", 6f, new RectOffset(FabricUI.SI(34), 0, 0, 0));
            _wcStep1Note = KitParts.Label(_wcStep1NoteRow.transform, "", 14, GUIHelper.ColMuted, true);
            FabricUI.AddLayout(_wcStep1Note.gameObject, 0, -1, -1, -1, 1);
            _wcAsRendered = KitButton.Create(_wcStep1NoteRow.transform, "AsRendered", Loc.T("As rendered…"), () => ExtractAndOpen(true),
                variant: KitVariant.Ghost, size: KitSize.Small,
                tooltip: Loc.T("Starts from what the game draws now: your files and every active pack's art. For continuing earlier work."));

            // Canvas room and Mirror, both stored in the config.
            _wcRoom = KitLever.Create(well.transform).Inline(Loc.T("Canvas room"), 112f);
            _wcRoom.Name.raycastTarget = true;
            string roomTip = Loc.T("Room around the art on each side, as a share of its size: 0.50 adds half its width at the left and the right, and half its height above and below. A new extract uses it; a workspace keeps the room it was extracted with.");
            KitTip.Set(_wcRoom.Name.gameObject, roomTip);
            // The lever runs from 0.10 to 1, and 0.5 is the default its caption names.
            _wcRoom.Configure(0.10f, 1f, 0.5f, Loc.T("Default · 0.50"), roomTip);
            // The lever starts from the stored config value.
            _wcRoom.Set(Plugin.Config.CanvasRoom, false);
            // The config is written only when the lever is released, not on every step of a drag.
            _wcRoom.Released = () => Plugin.Config.CanvasRoom = _wcRoom.Value;

            // Unlike the room lever, the switch writes the config on every toggle.
            KitSwitchRow.Create(well.transform, Loc.T("Mirror"), Plugin.Config.CanvasMirror, on => Plugin.Config.CanvasMirror = on,
                Loc.T("On the canvas, Hornet faces right. Mirror turns every frame the other way, and Compile turns the art back. A workspace keeps the facing it was extracted with."), 112f);

            // Canvas, step two — compile back, the step after.
            var step2 = KitParts.Row(well.transform, "Step2", 8f);
            _wcBadge2 = Badge(step2, "2");
            // Both compile buttons call CompileHere, and the flag picks the Appliqué route: false
            // here, true for the accent button.
            _wcCompile = KitButton.Create(step2, "Compile", Loc.T("Compile back"), () => CompileHere(false), variant: KitVariant.Primary,
                tooltip: Loc.T("Writes the edited canvases to the shared sprites: every clip that draws them changes. Unedited canvases are skipped."));
            _wcCompileAppl = KitButton.Create(step2, "CompileAppl", Loc.T("Compile as Appliqué"), () => CompileHere(true), variant: KitVariant.Accent, size: KitSize.Small);
            KitParts.Share(_wcCompile, 1f);
            _wcResult = KitParts.Label(well.transform, "", 14, GUIHelper.ColMuted, true);
            _wcApplOff = KitParts.Label(well.transform, Loc.T("Appliqué is off: turn it on in Settings › Rendering."), 14, GUIHelper.ColWarn, true);

            FabricUI.CreateSeparator(well.transform, "Separator");
            KitParts.Label(well.transform, Loc.T("Frame by frame"), 14, GUIHelper.ColMuted);

            _wcReady = KitButton.Create(well.transform, "Ready", "", () => ReadyHere(), size: KitSize.Small);
            _wcReadyHint = KitParts.Label(well.transform, "", 14, GUIHelper.ColFaint, true);
            KitParts.Label(well.transform, Loc.T("These are the files Compile back writes. Use one route per clip; a compile keeps what it replaces in _displaced."), 14, GUIHelper.ColFaint, true);

            FabricUI.CreateSeparator(well.transform, "Separator");
            _wcGif = KitButton.Create(well.transform, "Gif", Loc.T("Export GIF"), () => GifHere(), size: KitSize.Small);
            _wcGifRow = FabricUI.CreateHorizontalGroup(well.transform, "GifResult", 8f, null);
            _wcGifPath = KitParts.Label(_wcGifRow.transform, "", 14, GUIHelper.ColFaint);
            _wcGifPath.raycastTarget = true;
            KitParts.Clip(_wcGifPath);
            FabricUI.AddLayout(_wcGifPath.gameObject, 0, -1, -1, -1, 1);
            _wcGifFolder = KitButton.Create(_wcGifRow.transform, "GifFolder", Loc.T("Open folder"), () => IOUtil.OpenPath(Path.Combine(Plugin.BasePath, "Showcase")),
                variant: KitVariant.Default, size: KitSize.Small, icon: "folder",
                tooltip: Loc.T("Showcase/ in your file browser"));
            // The GIF result row, holding the path and its folder button, starts hidden.
            _wcGifRow.SetActive(false);
        }

        /// <summary>
        /// Builds the batch panel with two groups: Idle, holding the extract and compile buttons,
        /// the hint, the shader warning and the last outcome, and Running, holding the title, the
        /// current clip, Cancel and the progress bar. RefreshBatch runs on every console refresh.
        /// </summary>
        private static void BuildBatch(Transform parent)
        {
            var panel = FabricUI.CreateVerticalGroup(parent, "Batch", 8f, new RectOffset(FabricUI.SI(10), FabricUI.SI(10), FabricUI.SI(10), FabricUI.SI(10)));
            var surface = panel.AddComponent<Image>();
            surface.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(6), FabricUI.SI(16));
            surface.type = Image.Type.Sliced;
            surface.color = GUIHelper.ColSurface1;
            FabricUI.AddBorder(panel, GUIHelper.ColBorderHi, 6);
            KitParts.QuietHeader(panel.transform, Loc.T("Batch · every listed clip"));

            _btIdle = FabricUI.CreateVerticalGroup(panel.transform, "Idle", 8f, null);
            _btExtract = KitButton.Create(_btIdle.transform, "Extract", "", () => BatchExtract(false),
                variant: KitVariant.Default, size: KitSize.Small, icon: "file-export",
                tooltip: Loc.T("A vanilla canvas for each listed clip without a workspace, in its _WIP folder"));
            _btCompile = KitButton.Create(_btIdle.transform, "CompileAll", "", () => BatchCompile(),
                variant: KitVariant.Default, size: KitSize.Small, icon: "file-import",
                tooltip: Loc.T("Compile back for every listed clip that has a workspace"));
            var hintRow = FabricUI.CreateHorizontalGroup(_btIdle.transform, "Hint", 6f, null);
            _btHint = KitParts.Label(hintRow.transform, "", 14, GUIHelper.ColFaint, true);
            FabricUI.AddLayout(_btHint.gameObject, 0, -1, -1, -1, 1);
            _btAsRendered = KitButton.Create(hintRow.transform, "AsRendered", Loc.T("As rendered…"), () => BatchExtract(true), variant: KitVariant.Ghost, size: KitSize.Small,
                tooltip: Loc.T("Starts from what the game draws now: your files and every active pack's art"));
            _btRotate = KitParts.Label(_btIdle.transform, Loc.T("Needs the Rotate shader from stitchwork.assetbundle, which did not load this session."), 14, GUIHelper.ColWarn, true);
            // The outcome line of the last batch.
            _btOutcome = KitParts.Label(_btIdle.transform, "", 14, GUIHelper.ColConfirmText, true);

            _btRunning = FabricUI.CreateVerticalGroup(panel.transform, "Running", 8f, null);
            var row = KitParts.Row(_btRunning.transform, "Row", 8f);
            _btRunTitle = KitParts.Label(row, "", 14, GUIHelper.ColText);
            _btRunTitle.fontStyle = FontStyle.Bold;
            _btRunClip = KitParts.Label(row, "", 14, GUIHelper.ColFaint);
            KitParts.Clip(_btRunClip);
            FabricUI.AddLayout(_btRunClip.gameObject, 0, -1, -1, -1, 1);
            // Cancel is wired straight to AnimCanvasBatch.Cancel, with no step in between.
            KitButton.Create(row, "Cancel", Loc.T("Cancel"), AnimCanvasBatch.Cancel, variant: KitVariant.Default, size: KitSize.Small);

            // The bar: a track with a child whose anchorMax x is the fraction.
            var track = new GameObject("Progress", typeof(RectTransform));
            track.transform.SetParent(_btRunning.transform, false);
            FabricUI.AddLayout(track, -1, FabricUI.S(6f), -1, FabricUI.S(6f), -1, -1);
            var trackImage = track.AddComponent<Image>();
            trackImage.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(3), FabricUI.SI(6));
            trackImage.type = Image.Type.Sliced;
            trackImage.color = GUIHelper.ColBorder;
            // The RectMask2D clips the bar to the track's rounded rectangle.
            track.AddComponent<RectMask2D>();
            var barGo = new GameObject("Bar", typeof(RectTransform));
            barGo.transform.SetParent(track.transform, false);
            barGo.AddComponent<Image>().color = GUIHelper.ColConfirm;
            _btBar = (RectTransform)barGo.transform;
            _btBar.anchorMin = Vector2.zero;
            // With zero offsets the bar runs from the track's left edge to anchorMax.x of its
            // width: 0 at the start, so it is empty, and 0.4 fills 40%.
            _btBar.anchorMax = new Vector2(0, 1);
            _btBar.offsetMin = _btBar.offsetMax = Vector2.zero;
            KitParts.Label(_btRunning.transform, Loc.T("Single-clip Open canvas and Compile wait until the batch ends."), 14, GUIHelper.ColFaint, true);
        }

    /// <summary>Step number badge: a ring around the number; returns the ring.</summary>
    private static Image Badge(Transform parent, string n)
    {
        var pad = FabricUI.CreateHorizontalGroup(parent, "Badge", 0, null);
        pad.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleCenter;
        FabricUI.AddLayout(pad, FabricUI.S(26f), FabricUI.S(26f), FabricUI.S(26f), FabricUI.S(26f));
        // This image is fully clear and lets clicks pass through, so it draws nothing and takes no
        // input.
        var go = pad.AddComponent<Image>();
        go.color = Color.clear;
        go.raycastTarget = false;
        // The radius of 13 is half the badge's 26-unit size, so the border closes into a circle,
        // the ring that is returned.
        var ring = FabricUI.AddBorder(pad, GUIHelper.ColBorderHi, 13, 1);
        var t = KitParts.Label(pad.transform, n, 13, GUIHelper.ColMuted);
        t.alignment = TextAnchor.MiddleCenter;
        return ring;
    }

    // Skips the update when the variant and height are already set.
    private static void Style(KitButton b, KitVariant v, float height)
    {
        // Approximately is used so that tiny float differences in the height still count as equal
        // and skip the update.
        if (b.Variant == v && Mathf.Approximately(b.FixedHeight, height)) return;
        b.FixedHeight = height;
        b.SetVariant(v, true);
    }

    /// <summary>What this clip can Edit today: its resolved frame, with a material.</summary>
    private static bool ConsoleTarget(AnimEntry e, out tk2dSpriteAnimationClip clip, out tk2dSpriteCollectionData coll, out int spriteId, out tk2dSpriteDefinition def, out string matName)
    {
        def = null;
        matName = null;
        if (!TryResolveDisplay(e, out clip, out coll, out spriteId, out _, out _)) return false;
        if (coll == null || coll.spriteDefinitions == null || spriteId < 0 || spriteId >= coll.spriteDefinitions.Length) return false;
        def = coll.spriteDefinitions[spriteId];
        // The instanced material is used when present, with the shared material as the fallback.
        Material m = def.materialInst != null ? def.materialInst : def.material;
        if (m == null) return false;
        // Only the text before the first space is kept; for example, "atlas0 (Instance)" gives
        // "atlas0".
        matName = m.name.Split(' ')[0];
        return true;
    }

    /// <summary>The external editor's base name for the Edit button; the switch itself is Config.ExternalImageEditor.</summary>
    private static string EditorName()
    {
        var path = Plugin.Config != null ? (Plugin.Config.ExternalImageEditor ?? "").Trim() : "";
        return path.Length > 0 ? Path.GetFileNameWithoutExtension(path) : Loc.T("the system default app for .png");
    }

    /// <summary>
    /// Shows or hides the console for the entry, rebuilds the card parts when the key changes, and
    /// then refreshes the workspace, the Whole clip well and the batch panel.
    /// </summary>
    private static void RefreshConsole(AnimEntry e)
    {
        // Nothing happens until the console has been built.
        if (_lbConsole == null) return;
        bool show = ConsoleTarget(e, out var clip, out var coll, out var spriteId, out var def, out var matName);
        // The preview's Edit button follows the same verdict as the console.
        if (_pvEdit != null && _pvEdit.gameObject.activeSelf != show) _pvEdit.gameObject.SetActive(show);
        if (!show) { if (_lbConsole.activeSelf) _lbConsole.SetActive(false); return; }

        if (!_lbConsole.activeSelf) _lbConsole.SetActive(true);
        // The card's expiry token: collection, sprite, clip and the file index version.
        string key = coll.GetInstanceID() + "/" + spriteId + "/" + (clip != null ? RuntimeHelpers.GetHashCode(clip) : 0) + "/" + SpriteLoader.FileIndexVersion;
        if (key != _cnKey)
        {
            _cnKey = key;
            // The reuse verdict is keyed by collection and sprite alone.
            if (_reuseCacheKey != coll.GetInstanceID() + "/" + spriteId)
            {
                _reuseCacheKey = coll.GetInstanceID() + "/" + spriteId;
                RecomputeReuse(e, coll, spriteId);
            }
            // The anchor cache key is cleared before RefreshAnchorCache runs, so no key from the
            // previous card carries over.
            _anchorCacheKey = null;
            RefreshAnchorCache(coll, matName, def);
            RefreshIdentity(e, clip, coll, spriteId, def, matName);
            RefreshThisSprite(clip, coll, def, matName);
            // A new clip clears its notes and reads its workspace on this tick.
            if (clip != _wcClip) { _wcClip = clip; _wcReadyNote = _wcGifNote = null; _cnWsAt = 0; }
        }
        // The workspace is read again every 3 seconds.
        if (clip != null && Time.unscaledTime >= _cnWsAt) { _cnWsAt = Time.unscaledTime + 3f; _wcFacts = AnimCanvasCompile.ReadWorkspace(clip); }
        // The Whole clip and batch refreshes run on every call, whether or not the key changed.
        RefreshWholeClip(clip);
        RefreshBatch();
    }
}
