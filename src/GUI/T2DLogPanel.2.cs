using System.Collections.Generic;
using System.Linq;
using Stitchwork.GUI.Kit;
using Stitchwork.GUI.Pillars;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI;

// The T2D trigger log, kitted. The entries live in T2DLog; this is only its
// face: one row per entry, a click jumping to the texture in T2D Textures,
// Clear.
internal static class T2DLogPanel
{
    // Entry-count cap and fade window: the log's presentation limits.
    private const int MaxVisible = 20;
    /// <summary>
    /// Rows past the first MaxVisible take their opacity from the entry's fade over this many
    /// seconds.
    /// </summary>
    private const double FadeSeconds = 8;
    private const float RowH = 36f;

    private static Text _count;
    private static Text _empty;
    private static KitList _list;
    private static string _sig;

    // Entry snapshot the rebinds read: the list's data callback takes an index.
    private static readonly List<T2DLog.T2DLogEntry> _rows = new();

    // Per-row alpha snapshot: Refresh resolves alpha once and the rebind only
    // applies it.
    private static readonly List<float> _alpha = new();

    internal static void Build(Transform col)
    {
        // Cleared so the first Refresh after a build always lays out the new list instead of
        // rebinding rows it never made.
        _sig = null;
        var header = KitParts.Row(col, "Header", 8);
        KitParts.Label(header, Loc.T("T2D trigger log"), 16, GUIHelper.ColText, bold: false);
        _count = KitParts.Label(header, "", 16, GUIHelper.ColFaint, bold: false);
        var spacer = new GameObject("Spacer", typeof(RectTransform));
        spacer.transform.SetParent(header, false);
        FabricUI.AddLayout(spacer, flexibleWidth: 1f);
        KitButton.Create(header, "Clear", Loc.T("Clear"), () =>
        {
            T2DLog.ClearLog();
            Refresh();
        }, KitVariant.Ghost, KitSize.Small);

        KitParts.Label(col, Loc.T("Click an entry to jump to it in T2D Textures."), 14,
            GUIHelper.ColFaint, wrap: true);

        _list = KitList.Create(col, "Entries", MakeRow, BindRow);
        _empty = KitParts.Label(col, Loc.T("No T2D textures triggered yet."), 14,
            GUIHelper.ColFaint, wrap: true);
        Refresh();
    }

    // Rebuilds the snapshot: the list is laid out again only when the set of
    // entries changed, otherwise its rows are just rebound.
    internal static void Refresh()
    {
        if (_list == null) return;
        // Runs before the snapshot, so the rows and alphas below are read after the log has
        // applied these same limits.
        T2DLog.UpdateEntryLifecycle(MaxVisible, FadeSeconds);
        _rows.Clear();
        _alpha.Clear();
        for (int i = 0; i < T2DLog.EntryCount; i++)
        {
            var entry = T2DLog.Entry(i);
            _rows.Add(entry);
            // The first MaxVisible rows are fully opaque. With 25 entries, rows 20 to 24 take
            // their fade opacity.
            _alpha.Add(i < MaxVisible ? 1f : entry.GetFadeOpacity(FadeSeconds));
        }

        _count.text = $"({_rows.Count})";
        _list.gameObject.SetActive(_rows.Count > 0);
        _empty.gameObject.SetActive(_rows.Count == 0);

        // Same names in the same order means the same row count, so a rebind is enough. Alpha
        // changes alone never force a relayout.
        string sig = string.Join("|", _rows.Select(r => r.RawTexName));
        if (sig != _sig)
        {
            _sig = sig;
            var kinds = new List<int>(_rows.Count);
            var heights = new List<float>(_rows.Count);
            // Every row is of the single kind MakeRow builds, at a fixed height scaled by the UI
            // scale.
            for (int i = 0; i < _rows.Count; i++) { kinds.Add(0); heights.Add(FabricUI.S(RowH)); }
            _list.SetItems(kinds, heights);
        }
        else _list.Rebind();
    }

    private static RectTransform MakeRow(int kind, Transform parent)
    {
        var row = FabricUI.CreateHorizontalGroup(parent, "Entry", 0,
            new RectOffset(FabricUI.SI(8), FabricUI.SI(8), FabricUI.SI(7), FabricUI.SI(7)));
        KitParts.SelectableRow(row);
        row.AddComponent<CanvasGroup>(); // the fade: alpha written by BindRow
        var label = KitParts.Label(row.transform, "", 16, GUIHelper.ColText, bold: false);
        label.gameObject.name = "Label";
        KitParts.Clip(label);
        FabricUI.AddLayout(label.gameObject, flexibleWidth: 1f);
        return row.GetComponent<RectTransform>();
    }

    private static void BindRow(RectTransform row, int i)
    {
        var entry = _rows[i];
        var label = row.Find("Label").GetComponent<Text>();
        string text = T2DLog.Label(entry);
        // 16 is the 8 + 8 horizontal padding given in MakeRow. A width of 1 or less means the row
        // has no layout yet, so the text is set unfitted.
        float width = row.rect.width - FabricUI.S(16);
        if (width > 1f) KitText.Fit(label, text, width);
        else label.text = text;
        row.GetComponent<CanvasGroup>().alpha = _alpha[i];
        // Copied into locals so the click keeps this entry's names. _rows is cleared and refilled
        // on every Refresh, so an index would drift.
        string raw = entry.RawTexName;
        string sprite = entry.LastSpriteName;
        row.GetComponent<KitClickable>().Click = () =>
        {
            T2DTextureController.SelectEntry(raw, sprite);
            GraphicsPillar.SwitchToT2DBrowser();
        };
    }
}
