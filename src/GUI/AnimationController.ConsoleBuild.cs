/*
 * Builds the console half of the animation pane and fills the clip list's rows. BuildConsole
 * creates a scroll view, then stacks the reuse row, the identity card, the "This sprite" well, the
 * "Whole clip" well and the batch band, in that order. Each builder stores its widgets in the
 * partial class's static `_cn`, `_wc` and `_bt` fields, which other code updates later.
 * BindClipRow is called with a row and an index into `_lbClipRows`. It reads the selected entry
 * and `_lbCurrent`, and its click handler writes `_lbCurrent` back, rebinds the list and refreshes
 * the preview and the library.
 */
using System;
using System.IO;
using Stitchwork.GUI;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Util;
using TeamCherry.Localization;
using UnityEngine;
using UnityEngine.UI;
using static Stitchwork.GUI.FabricUI;

namespace Stitchwork.Handlers;

public static partial class AnimationController
{
    /// <summary>
    /// Fills one list row from `_lbClipRows[i]` and its coverage: the per-clip badge, the
    /// collection column, the coverage bar and tooltip, the fitted name, the selection mark and the
    /// click action. With no selected entry, no library, or an index at or past the end of the
    /// list, it returns and leaves the row as it was.
    /// </summary>
    static void BindClipRow(RectTransform row, int i)
    {
        var e = SelectedEntry();
        if (e == null || e.Library == null || i >= _lbClipRows.Count) return;
        var clip = _lbClipRows[i];
        var lib = e.Library;
        var cov = GetCoverage(lib, clip);
        // After a click `_lbCurrent` is set and rows compare by reference. Before that, rows
        // compare by name with the entry's `ClipName`, so every row sharing that name is marked.
        bool current = _lbCurrent != null ? clip == _lbCurrent : clip.name == e.ClipName;

        // A per-clip override means this clip does not draw the shared sprite, so it gets its own badge.
        var applBadge = row.Find("A").gameObject;
        // The tooltip is set only while the badge is shown, so a hidden badge keeps whatever
        // tooltip it had.
        applBadge.SetActive(cov.PerClip > 0);
        if (cov.PerClip > 0)
            KitTip.Set(applBadge, string.Format(Loc.T("Per-clip (Appliqué) frames on hand: {0}/{1}"), cov.PerClip, cov.Frames));

        // The collection a clip lives in, shown only once the list has several to choose from.
        var coll = row.Find("Coll").GetComponent<Text>();
        // With the column off, the collection text and tooltip are left as they were, but the
        // column is hidden.
        coll.gameObject.SetActive(_lbReserveColl);
        string collTip = null;
        if (_lbReserveColl)
        {
            var cg = PrimaryCollectionName(clip);
            // Some clips share a name: the name alone reads alike, so say where it lives.
            bool dup = _lbDupNames.Contains(clip.name);
            // A twin's library name is used only when the clip's name is duplicated in the list
            // and `AnimClipIdentity` reports a twin. Otherwise twin stays null and the collection
            // name is shown.
            string twin = dup && Stitchwork.Handlers.AnimClipIdentity.HasTwin(clip)
                ? Stitchwork.Handlers.AnimClipIdentity.LibraryName(clip) : null;
            // A collection that looks like the dominant one wastes the column, so it shows nothing.
            bool alternate = cg != null
                && (dup || !string.Equals(cg, GetDominantCollection(lib), StringComparison.Ordinal));
            // Examples: cg "A" equal to the dominant collection and no duplicate gives "" and no
            // tooltip. cg "B" that differs from it gives "· B" with tooltip "B". A duplicate with
            // twin "L" gives "· L" with tooltip "A · L". A null cg always gives "".
            string cgShown = !alternate ? "" : twin != null ? "· " + twin : "· " + cg;
            collTip = !alternate ? null : twin != null ? cg + " · " + twin : cg;
            // The text is fitted to the fixed scaled column width `CollColW`, so long collection
            // names are shortened rather than pushing the row wider.
            FitOrSet(coll, cgShown, S(CollColW));
            coll.color = current ? GUIHelper.ColText : GUIHelper.ColFaint;
            KitTip.Set(coll.gameObject, collTip);  // the badge keeps its own: it names what the clip holds
        }

        var refs = row.GetComponent<ClipRowRefs>();
        // The bar shows shared replacements only. Per-clip frames are reported by the badge
        // instead.
        refs.Coverage.Set(cov.Shared, cov.Frames);
        // The "every frame" wording needs `Frames > 0`. An empty clip reads "0 of 0 frames", and
        // 12 of 12 reads "Every frame has a replacement (12)".
        string covTip = cov.Frames > 0 && cov.Shared >= cov.Frames
            ? string.Format(Loc.T("Every frame has a replacement ({0})"), cov.Frames)
            : string.Format(Loc.T("{0} of {1} frames have a replacement"), cov.Shared, cov.Frames);
        if (cov.SharedFromPack > 0)
            covTip += " · " + string.Format(Loc.T("{0} from a pack"), cov.SharedFromPack);
        // Missing names are listed only for partial coverage. With 10 frames, 4 shared and 3
        // missing names, 6 > 3, so ", …" is appended to show that the list is incomplete.
        if (cov.Shared > 0 && cov.Shared < cov.Frames && cov.MissingShared.Count > 0)
            covTip += "\n" + Loc.T("not found") + ": " + string.Join(", ", cov.MissingShared)
                + (cov.Frames - cov.Shared > cov.MissingShared.Count ? ", …" : "");
        KitTip.Set(refs.Coverage.Root, covTip);

        // The other columns are fixed width: the name takes what is left, so the names line up.
        float tail = S(118f) + (cov.PerClip > 0 ? S(26f) : 0f) + (_lbReserveColl ? S(104f) : 0f);
        var nameText = row.Find("Name").GetComponent<Text>();
        FitOrSet(nameText, clip.name, row.rect.width - tail);
        // Only when the row shortened it: at full width the name already reads in full.
        KitTip.Set(nameText.gameObject, nameText.text != clip.name ? clip.name : null);

        KitParts.MarkSelected(row, current);

        // This is computed when the row is bound and captured by the click closure. A click
        // therefore acts on the entry's state as of the last bind, not as of the click.
        bool live = !e.Stale && e.Live != null && e.Live != null && e.Live.gameObject != null;
        // `_lbCurrent` is set before Rebind because BindClipRow reads it to decide which row is
        // marked. Rebinding then moves the mark to the clicked row.
        row.GetComponent<KitClickable>().Click = () =>
        {
            PlayClip(e, clip, live);
            _lbCurrent = clip;
            if (_lbClips != null) _lbClips.Rebind();
            RefreshPreview();
            _cnKey = null;
            RefreshLibrary();
        };
    }

    /// <summary>
    /// Scrolls the list to the current clip. If that clip is not among `_lbClipRows`, for example
    /// when a search has filtered it out, IndexOf gives -1 and nothing scrolls.
    /// </summary>
    internal static void RevealCurrentClip()
    {
        if (_lbClips == null || _lbCurrent == null) return;
        int i = _lbClipRows.IndexOf(_lbCurrent);
        if (i >= 0) _lbClips.ScrollTo(i);
    }

    /// <summary>
    /// The order of the calls below is the order of the sections down the console. The label texts
    /// left empty here are filled in later through the stored fields.
    /// </summary>
    static GameObject BuildConsole(Transform parent)
    {
        var root = FabricUI.CreateScrollView(parent, "Console");
        FabricUI.AddLayout(root, -1f, -1f, -1f, S(120), -1f, 1f);
        var content = root.GetComponent<ScrollRect>().content;
        var vlg = content.GetComponent<VerticalLayoutGroup>();
        vlg.spacing = S(8f);
        vlg.padding = new RectOffset(0, SI(10f), 0, SI(4f));
        root.GetComponent<ScrollRect>().scrollSensitivity = S(28f);

        // The Lens button and its note share a row. The button's empty label is filled in
        // elsewhere.
        _cnReuseRow = KitParts.Row(content, "Reuse", 8);
        _cnReuse = KitButton.Create(_cnReuseRow, "Lens", "", ArmLensHere, KitVariant.Amber, KitSize.Small);
        _cnReuseNote = KitParts.Label(_cnReuseRow, Loc.T("Only used here — safe to edit in isolation."), 14, GUIHelper.ColMuted);

        _cnCard = FabricUI.CreateVerticalGroup(content, "Identity", 5f, new RectOffset(SI(10), SI(10), SI(8), SI(8)));
        var cardImg = _cnCard.AddComponent<Image>();
        cardImg.sprite = FabricUI.CreateRoundedSprite(SI(5), SI(14));
        cardImg.type = Image.Type.Sliced;
        cardImg.color = new Color(1f, 1f, 1f, 0.03f); // a faint seam against the backdrop
        FabricUI.AddBorder(_cnCard, GUIHelper.ColBorder, 5);

        // Object name and fps share the first line. The name is clipped and takes the flexible
        // width, so the fps stays visible at the right.
        var line1 = KitParts.Row(_cnCard.transform, "Line1", 8);
        _cnObject = KitParts.Label(line1, "", 14, GUIHelper.ColMuted, false);
        KitParts.Clip(_cnObject);
        FabricUI.AddLayout(_cnObject.gameObject, 0f, -1f, -1f, -1f, 1f);
        _cnFps = KitParts.Label(line1, "", 14, GUIHelper.ColMuted, false);
        _cnPath = KitParts.Label(_cnCard.transform, "", 13, GUIHelper.ColFaint, false);
        KitParts.Clip(_cnPath);

        BuildThisSprite(content);
        BuildWholeClip(content);
        BuildBatch(content);

        return root;
    }

    // Arm a lens on the selected clip's sprite, whatever library the sprite lives in.
    static void ArmLensHere()
    {
        var e = SelectedEntry();
        // TryResolveDisplay supplies the collection and sprite index actually drawn. The bounds
        // check that follows keeps a stale index from reading outside `spriteDefinitions`.
        if (e == null || !TryResolveDisplay(e, out _, out var col, out int index, out _, out _)) return;
        if (col == null || index < 0 || index >= col.spriteDefinitions.Length) return;
        SetLens(col, index, col.spriteDefinitions[index].name);
        // Clearing the search shows the whole list again, scrolled to the top.
        if (_lbSearch != null) _lbSearch.SetTextWithoutNotify("");
        RefreshLibrary();
        if (_lbClips != null) _lbClips.ScrollTo(0);
    }

    /// <summary>
    /// Builds the single-sprite well: a folder button, the Edit and Detach actions, a hidden spot
    /// label, the anchor selector with its hint, and a hidden warning line.
    /// </summary>
    static void BuildThisSprite(Transform parent)
    {
        var well = KitWell.Create(parent, "ThisSprite");

        var head = KitParts.Row(well.transform, "Head", 8);
        KitParts.QuietHeader(head, Loc.T("This sprite"));
        KitParts.Spacer(head);
        _cnFolder = KitButton.Create(head, "Folder", Loc.T("Open folder"),
            OpenSpriteFolder, KitVariant.Default, KitSize.Small, "folder");

        // Edit takes the larger share of the row; Detach shares what's left.
        var acts = KitParts.Row(well.transform, "Actions", 8);
        _cnEdit = KitButton.Create(acts, "Edit", "", () => EditHere(), KitVariant.Edit, KitSize.Small, "pencil");
        RosaryToll.Attach(_cnEdit, EditHere);
        _cnDetach = KitButton.Create(acts, "Detach", Loc.T("Detach for this clip"), DetachHere,
            KitVariant.Accent, KitSize.Small);
        // The weights 1.25 and 1 split the shared width, so Edit gets 1.25/2.25, about 56% of it,
        // and Detach about 44%.
        KitParts.Share(_cnEdit, 1.25f);
        KitParts.Share(_cnDetach, 1f);

        _cnSpot = KitParts.Label(well.transform, "", 14, GUIHelper.ColFaint);
        _cnSpot.gameObject.SetActive(false);

        var rowA = KitParts.Row(well.transform, "Anchors", 10);
        _cnAnchorLabel = KitParts.Label(rowA, Loc.T("Anchor"), 14, GUIHelper.ColMuted, false);
        // The label, icon and tooltip arrays are parallel by index: top, bottom, left, right,
        // center. A segment's position therefore decides which anchor SetAnchorHere receives. The
        // starting index of -1 is passed here.
        _cnAnchors = KitSegmented.Create(rowA,
            new[] { "", "", "", "", "" }, -1, SetAnchorHere, true,
            new[] { "layout-align-top", "layout-align-bottom", "layout-align-left", "layout-align-right", "focus-centered" },
            new[]
            {
                Loc.T("Anchor: top"), Loc.T("Anchor: bottom"),
                Loc.T("Anchor: left"), Loc.T("Anchor: right"), Loc.T("Anchor: center"),
            });
        FabricUI.AddLayout(_cnAnchors.Root, 0f, -1f, -1f, -1f, 1f);
        _cnAnchorHint = KitParts.Label(well.transform, "", 14, GUIHelper.ColFaint);

        _cnSpriteStatus = KitParts.Label(well.transform, "", 14, GUIHelper.ColWarn);
        _cnSpriteStatus.gameObject.SetActive(false);
    }

    static void BuildWholeClip(Transform parent)
    {
        var well = KitWell.Create(parent, "WholeClip");

        var head = KitParts.Row(well.transform, "Head", 8);
        KitParts.QuietHeader(head, Loc.T("Whole clip"));
        KitParts.Label(head, Loc.T("Canvas round trip"), 14, GUIHelper.ColMuted, false);

        var wsRow = KitParts.Row(well.transform, "Workspace", 8);
        KitParts.Label(wsRow, Loc.T("Workspace"), 14, GUIHelper.ColMuted, false);
        _wcWsName = KitParts.Label(wsRow, "", 13, GUIHelper.ColText, false);
        _wcWsName.raycastTarget = true;   // so the tooltip can cover a clipped path
        KitParts.Clip(_wcWsName);
        FabricUI.AddLayout(_wcWsName.gameObject, 0f, -1f, -1f, -1f, 1f);
        _wcWsState = KitParts.Label(wsRow, "", 13, GUIHelper.ColConfirmText, false);
        // Does nothing until `_wcClip` is set. Otherwise it opens the deepest folder that exists
        // along the clip's WIP path.
        _wcOpen = KitButton.Create(wsRow, "Open", "",
            () => { if (_wcClip != null) IOUtil.OpenDeepestExisting(AnimCanvasAuthoring.WipDirFor(_wcClip)); },
            KitVariant.Ghost, KitSize.IconSmall, "external-link");

        _wcDetail = KitParts.Label(well.transform, "", 14, GUIHelper.ColMuted);

        // Two steps, each numbered: the numbers state the order the buttons will not.
        var step1 = KitParts.Row(well.transform, "Step1", 8);
        _wcBadge1 = Badge(step1, "1");
        _wcStep1 = KitButton.Create(step1, "OpenCanvas", "", Step1, KitVariant.Primary, KitSize.Normal);
        FabricUI.AddLayout(_wcStep1.gameObject, 0f, -1f, -1f, -1f, 1f);
        // "As rendered" is the same extract with `true`, starting from the current drawn art. The
        // plain Step 1 button starts from the vanilla art.
        _wcAsRendered = KitButton.Create(step1, "AsRendered", Loc.T("As rendered"),
            () => ExtractAndOpen(true), KitVariant.Default, KitSize.Small,
            tooltip: Loc.T("Starts from what the game draws now: your files and every active pack's art. For continuing earlier work."));
        // A left pad of 34 matches the 26-wide badge plus the row's 8 spacing, so the note lines
        // up under the Step 1 button.
        _wcStep1NoteRow = FabricUI.CreateHorizontalGroup(well.transform, "Step1Note", 6, new RectOffset(SI(34), 0, 0, 0));
        _wcStep1Note = KitParts.Label(_wcStep1NoteRow.transform, "", 14, GUIHelper.ColMuted);
        FabricUI.AddLayout(_wcStep1Note.gameObject, 0f, -1f, -1f, -1f, 1f);

        _wcRoom = KitLever.Create(well.transform).Inline(Loc.T("Canvas room"), 112f);
        _wcRoom.Name.raycastTarget = true;   // so the label can show its tooltip
        string roomTip = Loc.T("Room around the art on each side, as a share of its size: 0.50 adds " +
                               "half its width at the left and the right, and half its height above " +
                               "and below. A new extract uses it; a workspace keeps the room it was " +
                               "extracted with.");
        KitTip.Set(_wcRoom.Name.gameObject, roomTip);
        // The range runs from 0.1 to 1, with 0.5 as the default. The saved value is applied with
        // `false` as the second argument.
        _wcRoom.Configure(0.1f, 1f, 0.5f, Loc.T("Default · 0.50"), roomTip);
        _wcRoom.Set(Plugin.Config.CanvasRoom, false);
        // The config is written only on release, once per drag, not at every step of the lever.
        _wcRoom.Released = () => Plugin.Config.CanvasRoom = _wcRoom.Value;

        KitSwitchRow.Create(well.transform, Loc.T("Mirror"), Plugin.Config.CanvasMirror,
            on => Plugin.Config.CanvasMirror = on, Loc.T("On the canvas, Hornet faces right. Mirror turns every frame the other way, and Compile turns the art back. A workspace keeps the facing it was extracted with."), 112f);

        var step2 = KitParts.Row(well.transform, "Step2", 8);
        _wcBadge2 = Badge(step2, "2");
        // Shared compile (`false`) and Appliqué compile (`true`) go through the same CompileHere.
        // Only the per-clip flag differs.
        _wcCompile = KitButton.Create(step2, "Compile", Loc.T("Compile back"),
            () => CompileHere(false), KitVariant.Primary, KitSize.Normal, tooltip: Loc.T("Writes the edited canvases to the shared sprites: every clip that draws them changes. Unedited canvases are skipped."));
        _wcCompileAppl = KitButton.Create(step2, "CompileAppl", Loc.T("Compile as Appliqué"),
            () => CompileHere(true), KitVariant.Accent, KitSize.Small);
        // Only Compile takes a share, so it stretches while the smaller Appliqué button keeps its
        // own width.
        KitParts.Share(_wcCompile, 1f);
        _wcResult = KitParts.Label(well.transform, "", 14, GUIHelper.ColMuted);
        _wcApplOff = KitParts.Label(well.transform, Loc.T("Appliqué is off: turn it on in Settings › Rendering."), 14, GUIHelper.ColWarn);

        FabricUI.CreateSeparator(well.transform, "Separator");
        KitParts.Label(well.transform, Loc.T("Frame by frame"), 14, GUIHelper.ColMuted, false);
        _wcReady = KitButton.Create(well.transform, "Ready", "", ReadyHere, KitVariant.Default, KitSize.Small);
        _wcReadyHint = KitParts.Label(well.transform, "", 14, GUIHelper.ColFaint);
        KitParts.Label(well.transform, Loc.T("These are the files Compile back writes. Use one route per clip; a compile keeps what it replaces in _displaced."), 14, GUIHelper.ColFaint);

        FabricUI.CreateSeparator(well.transform, "Separator");
        _wcGif = KitButton.Create(well.transform, "Gif", Loc.T("Export GIF"), GifHere, KitVariant.Default, KitSize.Small);
        // The GIF result row stays hidden until an export fills in its path.
        _wcGifRow = FabricUI.CreateHorizontalGroup(well.transform, "GifResult", 8);
        _wcGifPath = KitParts.Label(_wcGifRow.transform, "", 14, GUIHelper.ColFaint, false);
        _wcGifPath.raycastTarget = true;  // so the tooltip can cover a clipped path
        KitParts.Clip(_wcGifPath);
        FabricUI.AddLayout(_wcGifPath.gameObject, 0f, -1f, -1f, -1f, 1f);
        // Opens the Showcase folder under the plugin's base path.
        _wcGifFolder = KitButton.Create(_wcGifRow.transform, "GifFolder", Loc.T("Open folder"),
            () => IOUtil.OpenPath(Path.Combine(Plugin.BasePath, "Showcase")), KitVariant.Default, KitSize.Small, "folder",
            tooltip: Loc.T("Showcase/ in your file browser"));
        _wcGifRow.SetActive(false);
    }

    /// <summary>
    /// Builds the batch band from two groups: Idle, with the extract and compile buttons and their
    /// notes, and Running, with the title, current clip, Cancel and progress bar. Which group is
    /// shown is switched elsewhere.
    /// </summary>
    static void BuildBatch(Transform parent)
    {
        // A band of its own, set apart from the two wells above.
        var band = FabricUI.CreateVerticalGroup(parent, "Batch", 8, new RectOffset(SI(10), SI(10), SI(10), SI(10)));
        var bg = band.AddComponent<Image>();
        bg.sprite = FabricUI.CreateRoundedSprite(SI(6), SI(16));
        bg.type = Image.Type.Sliced;
        bg.color = GUIHelper.ColSurface1;
        FabricUI.AddBorder(band, GUIHelper.ColBorderHi, 6);
        KitParts.QuietHeader(band.transform, Loc.T("Batch · every listed clip"));

        _btIdle = FabricUI.CreateVerticalGroup(band.transform, "Idle", 8);
        var idleRow = KitParts.Row(_btIdle.transform, "Extract", 8);
        _btExtract = KitButton.Create(idleRow, "Extract", "",
            () => BatchExtract(false), KitVariant.Default, KitSize.Small, "file-export",
            tooltip: Loc.T("A vanilla canvas for each listed clip without a workspace, in its _WIP folder"));
        KitParts.Share(_btExtract, 1f);
        _btAsRendered = KitButton.Create(idleRow, "AsRendered", Loc.T("As rendered"),
            () => BatchExtract(true), KitVariant.Default, KitSize.Small, tooltip: Loc.T("Starts from what the game draws now: your files and every active pack's art"));
        _btCompile = KitButton.Create(_btIdle.transform, "CompileAll", "",
            BatchCompile, KitVariant.Default, KitSize.Small, "file-import", tooltip: Loc.T("Compile back for every listed clip that has a workspace"));
        _btHint = KitParts.Label(_btIdle.transform, "", 14, GUIHelper.ColFaint);
        _btRotate = KitParts.Label(_btIdle.transform, Loc.T("Needs the Rotate shader from stitchwork.assetbundle, which did not load this session."), 14, GUIHelper.ColWarn);
        _btOutcome = KitParts.Label(_btIdle.transform, "", 14, GUIHelper.ColConfirmText);

        // The clip name is clipped so it cannot push Cancel off a narrow pane.
        _btRunning = FabricUI.CreateVerticalGroup(band.transform, "Running", 8);
        var runRow = KitParts.Row(_btRunning.transform, "Row", 8);
        _btRunTitle = KitParts.Label(runRow, "", 14, GUIHelper.ColText, false);
        _btRunTitle.fontStyle = FontStyle.Bold;
        _btRunClip = KitParts.Label(runRow, "", 14, GUIHelper.ColFaint, false);
        KitParts.Clip(_btRunClip);
        FabricUI.AddLayout(_btRunClip.gameObject, 0f, -1f, -1f, -1f, 1f);
        // Cancel is wired straight to AnimCanvasBatch.Cancel, with no pane logic in between.
        KitButton.Create(runRow, "Cancel", Loc.T("Cancel"), AnimCanvasBatch.Cancel, KitVariant.Default, KitSize.Small);

        // Two rects in a masked well: the well clips what is not done yet.
        var track = new GameObject("Progress", typeof(RectTransform));
        track.transform.SetParent(_btRunning.transform, false);
        FabricUI.AddLayout(track, minHeight: S(6), preferredHeight: S(6));
        var trackImg = track.AddComponent<Image>();
        trackImg.sprite = FabricUI.CreateRoundedSprite(SI(3), SI(6));
        trackImg.type = Image.Type.Sliced;
        trackImg.color = GUIHelper.ColBorder;
        track.AddComponent<RectMask2D>();
        // The bar's width comes from `anchorMax.x`. It starts at 0, so with zero offsets it is
        // empty. Setting it to 0.4 fills 40% of the track.
        var fillGo = new GameObject("Bar", typeof(RectTransform));
        fillGo.transform.SetParent(track.transform, false);
        fillGo.AddComponent<Image>().color = GUIHelper.ColConfirm;
        _btBar = (RectTransform)fillGo.transform;
        _btBar.anchorMin = Vector2.zero;
        _btBar.anchorMax = new Vector2(0f, 1f);
        _btBar.offsetMin = _btBar.offsetMax = Vector2.zero;
        KitParts.Label(_btRunning.transform, Loc.T("Single-clip Open canvas and Compile wait until the batch ends."), 14, GUIHelper.ColFaint);
    }

    /// <summary>
    /// Makes a 26×26 numbered step marker. The clear fill exists only to host the border, and a
    /// radius of 13, half of 26, makes it round. The ring image is returned so that callers can
    /// recolor it.
    /// </summary>
    static Image Badge(Transform parent, string n)
    {
        var go = FabricUI.CreateHorizontalGroup(parent, "Badge", 0);
        go.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleCenter;
        FabricUI.AddLayout(go, minWidth: S(26), preferredWidth: S(26), minHeight: S(26), preferredHeight: S(26));
        var rim = go.AddComponent<Image>();
        rim.color = Color.clear;
        rim.raycastTarget = false;
        var r = FabricUI.AddBorder(go, GUIHelper.ColBorderHi, 13);
        var lbl = KitParts.Label(go.transform, n, 13, GUIHelper.ColMuted, false);
        lbl.alignment = TextAnchor.MiddleCenter;
        return r;
    }

    /// <summary>Set a button's variant and height only when either changed, so the per-frame retoken
    /// calls (almost always on a button already right) do not run a full style refresh each time.</summary>
    static void Style(KitButton b, KitVariant v, float height)
    {
        if (b.Variant == v && Mathf.Approximately(b.FixedHeight, height)) return;
        // The height is assigned before SetVariant, so the style refresh that SetVariant runs uses
        // the new height.
        b.FixedHeight = height;
        b.SetVariant(v, true);
    }
}
