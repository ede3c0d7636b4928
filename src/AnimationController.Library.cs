using System;
using System.Diagnostics;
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
    // --- The clip library + console (Build) ---

    internal static void BuildLibrary(Transform col)
    {
        // The console key is cleared with the list signatures, so the console also rebuilds in
        // full.
        _lbClipsSig = null; // a rebuild needs one full refresh
        _lbObjectsSig = null;
        _cnKey = null;

        // Stage 1 — nothing is browsed: one button to pick, and the cast the game has animated.
        _lbStage1 = CreateColumn(col, "Objects", 10f);
        AddLayout(_lbStage1, -1f, -1f, -1f, -1f, -1f, 1f);
        WorldPickMode.KeyTip(KitButton.Create(_lbStage1.transform, "Pick", Loc.T("Pick object in world"),
            () => WorldPickMode.Enter(WorldPickMode.Preset.Tk2d),
            KitVariant.World, KitSize.Normal, "target").gameObject);
        _lbHint = KitParts.Label(_lbStage1.transform, Loc.T("Or choose one the game has animated this session:"), 14, ColFaint, true).gameObject;

        _lbObjects = KitList.Create(_lbStage1.transform, "ObjectList", MakeObjectRow, BindObjectRow);
        // An index past the rows gets an empty label.
        _lbObjects.PositionLabel = i => i < _lbObjectRows.Count ? KitList.Prefix(_lbObjectRows[i].Name) : "";
        _lbObjectsEmpty = KitParts.Label(_lbStage1.transform, Loc.T("No animators registered."), 14, ColFaint, true);
        HudRedraw.Button(_lbStage1.transform); // object list only; the clip stage never shows it

        // Stage 2 — one object browsed: its header row, then its clip list with the console.
        _lbStage2 = CreateColumn(col, "Clips", PreviewFallbackFps);
        AddLayout(_lbStage2, -1f, -1f, -1f, -1f, -1f, 1f);

        BuildPickedRow(_lbStage2.transform);
        _pkStopped = KitParts.Label(_lbStage2.transform, Loc.T("(stopped — inspecting the snapshot)"), 13, ColFaint, true);

        _lbNoLib = KitParts.Label(_lbStage2.transform, Loc.T("No clip library on this object."), 14, ColFaint, true);

        // The search row, the lens and sort controls, then the clip list.
        var searchRow = KitParts.Row(_lbStage2.transform, "Search", 8f);
        _lbSearch = KitParts.Field(searchRow, "ClipSearch", (Loc.T("Search clips")), _clipSearch ?? "");
        // Each keystroke stores the query and refreshes the list at once.
        _lbSearch.onValueChanged.AddListener(q => { _clipSearch = q; RefreshLibrary(); });
        _lbCount = KitParts.Label(searchRow, "", 13, ColFaint, false);
        _lbCount.raycastTarget = true; // carries the overflow tooltip; a Text opts out of raycasts
        _lbLens = KitButton.Create(_lbStage2.transform, "Lens", "", () => { ClearLens(); RefreshLibrary(); },
            KitVariant.Amber, KitSize.Small);
        _lbSort = KitSegmented.Create(_lbStage2.transform,
            new[] { Loc.T("Recent"), Loc.T("A–Z"), Loc.T("To-do"), Loc.T("Frames") }, (int)_sort, i =>
            {
                _sort = (ClipSort)i;
                RefreshLibrary();
            });
        _lbClips = KitList.Create(_lbStage2.transform, "ClipList", MakeClipRow, BindClipRow);
        // A null row gets an empty label.
        _lbClips.PositionLabel = i => i < _lbClipRows.Count && _lbClipRows[i] != null
            ? KitList.Prefix(_lbClipRows[i].name) : "";
        // The clip list keeps a fixed height.
        AddLayout(((Component)_lbClips).gameObject, -1f, S(ClipListH), -1f, S(ClipListH), -1f, 0f);
        _lbClipsEmpty = KitParts.Label(_lbStage2.transform, Loc.T("No clips match."), 14, ColFaint, true);

        CreateSeparator(_lbStage2.transform, "Separator");
        _lbConsole = BuildConsole(_lbStage2.transform);

        RefreshLibrary();
    }

    /// <summary>The picked row: icon + name + the rig's home collection + Change + Pick.</summary>
    private static void BuildPickedRow(Transform parent)
    {
        var row = CreateHorizontalGroup(parent, "Picked", 8f, new RectOffset(SI(10f), SI(6f), 0, 0));
        // The row's height is fixed at ThumbSlot.
        AddLayout(row, -1f, S(ThumbSlot), -1f, S(ThumbSlot));
        // A rounded, tinted box with a border.
        var border = row.AddComponent<Image>();
        border.sprite = FabricUI.CreateRoundedSprite(SI(6f), SI(16f));
        border.type = Image.Type.Sliced;
        var worldFill = GUIHelper.ColWorldFill;
        border.color = new Color(worldFill.r, worldFill.g, worldFill.b, 0.12f);
        FabricUI.AddBorder(row, new Color(worldFill.r, worldFill.g, worldFill.b, 0.55f), 6, 1);
        // FitPickedRow measures this row.
        _pkRow = (RectTransform)row.transform;

        var icon = KitParts.Icon(row.transform, "target", GUIHelper.ColWorldText, 16f);
        AddLayout(icon.gameObject, S(16f), S(16f));
        _pkName = KitParts.Label(row.transform, "", 16, ColText, false);
        _pkName.fontStyle = FontStyle.Bold;
        _pkName.raycastTarget = true;
        KitParts.Clip(_pkName);
        _pkSel = KitParts.Label(row.transform, " " + Loc.T("selected"), 16, ColMuted, false);
        _pkColl = KitParts.Label(row.transform, "", 13, ColFaint, false);
        _pkColl.raycastTarget = true; // carries the home-collection tooltip
        KitParts.Clip(_pkColl);
        KitTip.Set(_pkColl.gameObject, Loc.T("Rig collection: most of this object's frames draw from it"));

        var spacer = new GameObject("Spacer", typeof(RectTransform));
        spacer.transform.SetParent(row.transform, false);
        // Zero minimum width with flexible width 1: the spacer absorbs spare width and pushes both
        // buttons to the right edge.
        AddLayout(spacer, 0f, -1f, -1f, -1f, 1f);
        // Back to the object list, or pick another object in the world.
        _pkChange = KitButton.Create(row.transform, "Change", Loc.T("Change"), () => { _browseClips = false; RefreshLibrary(); },
            KitVariant.Ghost, KitSize.Small, null, Loc.T("Back to the objects the game has animated this session"));
        _pkPick = KitButton.Create(row.transform, "Pick", Loc.T("Pick"),
            () => WorldPickMode.Enter(WorldPickMode.Preset.Tk2d),
            KitVariant.WorldSmall, KitSize.Small, "target", Loc.T("Pick another object in the world"));
    }

    /// <summary>
    /// Refits the picked row's two shrinkable texts to the row's width: the name keeps what it needs
    /// up to its preferred width, the collection text yields first and shows only when the rest fits.
    /// </summary>
    private static void FitPickedRow(string name, string coll)
    {
        var w = _pkRow.rect.width;
        // Text is assigned before the width check, so content stays current even while the row has
        // no size yet.
        _pkName.text = name; // Set content unconditionally (assign-then-fit)
        _pkColl.text = coll ?? "";
        if (w < 1f) return;                               // not laid out yet
        // Chrome is a fixed S(80) allowance plus the "selected" label and both buttons. e.g. row
        // 600, chrome 280: avail 320. A name wanting 200 gets 200, leaving 120 for the collection.
        var chrome = S(80f) + _pkSel.preferredWidth
                   + ((RectTransform)_pkChange.transform).rect.width
                   + ((RectTransform)_pkPick.transform).rect.width;
        var avail = Mathf.Max(0f, w - chrome);
        var nameW = Mathf.Min(_pkName.preferredWidth, avail);
        var rest = avail - nameW;
        // The collection shows only when at least S(ThumbSlot) is left after the name.
        var hasColl = !string.IsNullOrEmpty(coll) && rest >= S(ThumbSlot); // hide a collection the row can't fit
        _pkColl.gameObject.SetActive(hasColl);
        // Pin the name to its computed width so the layout cannot grow it back.
        AddLayout(_pkName.gameObject, nameW, -1f, 0f);
        KitText.Fit(_pkName, name, nameW);
        if (hasColl)
        {
            var collW = Mathf.Min(_pkColl.preferredWidth, rest);
            AddLayout(_pkColl.gameObject, collW, -1f, 0f);
            KitText.Fit(_pkColl, coll, collW);
        }
    }

    /// <summary>
    /// Shows the object list, or the browsed object's clip stage, and refreshes the one shown.
    /// </summary>
    internal static void RefreshLibrary()
    {
        if (_lbStage1 == null) return; // page not built yet
        long t0 = Stopwatch.GetTimestamp();
        _lbStampList = _lbStampRows = 0; // assigned between marks, consumed only after all
        _lbRowsBuilt = false;            // true when this refresh constructed rows (rare) vs bind-only
        _thumbsDrawn = 0;                // counted while thumbnails are drawn

        var sel = SelectedEntry();
        // The clip stage needs both browse mode and a selection with a clip name; anything else
        // shows the object list.
        var clips = _browseClips && sel != null && sel.ClipName != null;
        // Each stage is toggled only when its state is wrong, so an unchanged refresh never calls
        // SetActive.
        if (_lbStage1.activeSelf == clips) _lbStage1.SetActive(!clips);
        if (_lbStage2.activeSelf != clips) _lbStage2.SetActive(clips);

        if (clips) RefreshClipStage(sel);
        else RefreshObjectStage();
        // Timing covers whichever stage was refreshed.
        NoteSlowRefresh(clips, t0);
    }

    /// <summary>
    /// A refresh that took 8 ms or more is logged with its phase split — list vs rows vs console —
    /// at most once a second.
    /// </summary>
    private static void NoteSlowRefresh(bool clips, long t0)
    {
        long t3 = Stopwatch.GetTimestamp();
        // MsPerTick turns Stopwatch ticks into milliseconds.
        double totalMs = (t3 - t0) * MsPerTick;
        if (totalMs < 8.0 || Time.unscaledTime < _lbSlowNoteAt) return;
        _lbSlowNoteAt = Time.unscaledTime + 1f;
        // The three-phase split needs the clip stage and a rows stamp; otherwise only the total is
        // reported. e.g. list 2.0, rows 5.0, console 3.0 for a 10 ms refresh.
        var split = clips && _lbStampRows != 0
            ? $"list {(_lbStampList - t0) * MsPerTick:F1}, rows {(_lbStampRows - _lbStampList) * MsPerTick:F1} "
              + $"({(_lbRowsBuilt ? "built again" : "bound again")}), console {(t3 - _lbStampRows) * MsPerTick:F1}"
            : $"rows {totalMs:F1}";
        Plugin.Logger.LogDebug($"[AnimLib] {(clips ? "clip" : "object")} list refresh {totalMs:F1} ms: {split}; "
            + $"{_thumbsDrawn} thumb(s) drawn.");
    }
}
