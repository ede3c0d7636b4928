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
using Stitchwork.Util;
using Stitchwork.Handlers;
using static Stitchwork.GUI.FabricUI;
using static Stitchwork.GUI.GUIHelper;
using static Stitchwork.Log;

namespace Stitchwork.Handlers;

public static partial class AnimationController
{
    // --- The clip library + console (Build) ---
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
