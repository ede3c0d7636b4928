/*
 * Builds and drives the review column for a pending text merge plan taken from TextMergePanel: a
 * header with totals, a virtualised list of sections, conflict cards, new-sheet switches and
 * foldable key lists, and a footer with Discard, Pull and Push. Build lays out the fixed parts and
 * hands the list Make and Bind, which create rows by kind and fill them from flat item records.
 * Row heights are measured on throwaway templates, so CheckWidth must run at a real width (which
 * fills the per-card heights) before RebuildItems can turn the plan into those item records. Edits
 * write straight back into the plan, then Refresh rebinds the visible rows and RefreshCounts
 * rewrites the summary and button states.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Packs;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Pillars;

internal static class TextReview
{
    /// <summary>
    /// Row kinds; the integer value of each is the kind id passed to the list and the index into
    /// _kindH.
    /// </summary>
    private enum K
    {
        HeadChanged,
        HeadSheets,
        HeadIdentical,
        Fold,
        Group,
        Card,
        Sheet,
        Key,
    }

    /// <summary>
    /// Must equal the number of members of K, since Measure builds one template per value from 0 up
    /// to this count.
    /// </summary>
    private const int KindCount = 8;
    /// <summary>
    /// Top inset in unscaled units above each section block; scaled with FabricUI.S or SI wherever
    /// it is applied.
    /// </summary>
    private const float SectionTop = 12f;

    // ---------- Model ----------

    private struct Item
    {
        /// <summary>
        /// Kind of row this record produces; Make and Bind choose the row layout from it.
        /// </summary>
        public K Kind;
        /// <summary>
        /// Index into Conflicts for groups and cards of the changed section, into _sheets for sheet
        /// rows, into _folds for fold headers, and into that fold's Rows for its group and key
        /// rows.
        /// </summary>
        public int Index;
        /// <summary>
        /// Fold index for a fold header and its rows, -1 for everything else; Bind uses a negative
        /// value to read a group's title from Conflicts instead of fold rows.
        /// </summary>
        public int Fold;
        /// <summary>
        /// True only on the very first list item, and only when it is a section, so its top inset
        /// can be dropped.
        /// </summary>
        public bool First;
    }

    /// <summary>
    /// Plan under review; null means nothing is built, and every handler checks it before touching
    /// conflicts.
    /// </summary>
    static TextMerger.Plan _plan;
    private static Text _counts;
    private static Text _breakdown;
    private static Text _resolved;
    private static KitButton _push;
    private static KitButton _pull;
    private static KitList _list;
    /// <summary>
    /// Subtitle for the new-sheets section, chosen once in Build and shown by BindHead.
    /// </summary>
    private static string _sheetsSub;
    /// <summary>
    /// Flat list model rebuilt by RebuildItems; list indices passed to Bind index into it.
    /// </summary>
    private static readonly List<Item> _items = [];
    /// <summary>
    /// Reused buffers of kind ids and heights, one entry per item, handed to KitList.SetItems.
    /// </summary>
    private static readonly List<int> _kinds = [];
    private static readonly List<float> _heights = [];
    /// <summary>
    /// Measured height of a one-line row of each kind at the current width.
    /// </summary>
    static readonly float[] _kindH = new float[KindCount];
    /// <summary>
    /// Height of each conflict card, one per entry in Conflicts, filled by MeasureCards;
    /// RebuildItems reads it for every card item.
    /// </summary>
    private static float[] _cardH = [];
    /// <summary>
    /// Content width the heights were measured at; -1 forces a new measurement on the next
    /// CheckWidth.
    /// </summary>
    private static float _measuredW = -1f;
    /// <summary>
    /// Maps every live row, including measuring templates, to the refs object holding its widgets;
    /// Make adds entries and Drop removes them.
    /// </summary>
    static readonly Dictionary<RectTransform, object> _refs = [];
    /// <summary>
    /// Shared buffers that KitDiff.Mark refills for the working-folder and pack texts of a card on
    /// each call.
    /// </summary>
    static readonly List<Vector2Int> _marksA = [];
    static readonly List<Vector2Int> _marksB = [];

    // -------- folds --------

    private sealed class Fold
    {
        /// <summary>
        /// Header text, subtitle, open state, key count and (sheet, language) to key/value source
        /// for one collapsible list; Build fills them and Clear resets the data.
        /// </summary>
        public string Title;
        public string Sub;
        public bool Open;
        public int Count;
        /// <summary>
        /// Keys grouped by sheet and language; each inner dictionary maps key to value.
        /// </summary>
        public Dictionary<(string Sheet, string Lang), Dictionary<string, string>> Source;
        /// <summary>
        /// Flattened rows: a head row titled "sheet · language" with B null, followed by that
        /// file's key/value rows.
        /// </summary>
        public List<(bool Head, string A, string B)> Rows;

        /// <summary>
        /// Builds Rows once from Source and keeps them until Clear sets Rows to null, so folding
        /// and unfolding reuse the same list. Files are ordered by sheet then language, keys
        /// case-insensitively. Capacity is Count plus one head row per file: a source of
        /// ("UI","en") with 2 keys and ("Items","de") with 1 gives 5 rows, Items · de first.
        /// </summary>
        public void EnsureRows()
        {
            if (Rows != null)
            {
                return;
            }

            Rows = new List<(bool, string, string)>(Count + Source.Count);
            foreach (var kv in Source.OrderBy(k => k.Key.Sheet).ThenBy(k => k.Key.Lang))
            {
                Rows.Add((true, kv.Key.Sheet + " · " + kv.Key.Lang, null));
                foreach (var e in kv.Value.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
                {
                    Rows.Add((false, e.Key, e.Value));
                }
            }
        }
    }

    /// <summary>
    /// Index 0 holds keys found only in the working folder, index 1 keys found only in the pack;
    /// fold ids in items and FoldRefs.Bound index this array.
    /// </summary>
    static readonly Fold[] _folds = [new(), new()];
    /// <summary>
    /// New sheets sorted by sheet then language, each with its key count; Sheet items index into
    /// this list.
    /// </summary>
    private static List<((string, string) Key, int Count)> _sheets = [];

    /// <summary>
    /// Column whose children Clear removes when it is set.
    /// </summary>
    internal static Transform TextPanelsReviewColumn;

    // ---------- Build ----------

    public static void Build(Transform col)
    {
        // Clearing first drops the previous plan's rows and state before a new plan is read; with
        // no plan the column stays empty.
        Clear();
        _plan = TextMergePanel.Plan;
        if (_plan == null)
        {
            return;
        }

        var p = _plan;

        // Header
        var head = KitParts.Row(col, "Head", 10f);
        KitParts.Label(head, string.Format(Loc.T("Working folder → {0}"), p.PackName),
            15, GUIHelper.ColText).fontStyle = FontStyle.Bold;
        // The "new" total adds keys only in the working folder and keys in sheets the pack has no
        // file for.
        _counts = KitParts.Label(head, string.Format(Loc.T("{0} changed · {1} new · {2} only in the pack · {3} identical"), p.Conflicts.Count, p.RootOnlyCount + p.NewSheetCount, p.AddedCount, p.IdenticalCount), 14, GUIHelper.ColMuted);
        KitParts.Clip(_counts);
        _counts.gameObject.AddLayout(preferredWidth: 0f, flexibleWidth: 1f);

        // Two folds for the unambiguous moves, a list for the decisions
        _folds[0].Title = string.Format(Loc.T("New in the working folder ({0})"), p.RootOnlyCount);
        _folds[0].Sub = Loc.T("Push carries these into the pack.");
        _folds[0].Open = true;
        _folds[0].Count = p.RootOnlyCount;
        _folds[0].Source = p.RootOnly;
        _folds[1].Title = string.Format(Loc.T("Only in the pack ({0})"), p.AddedCount);
        _folds[1].Sub = Loc.T("Push leaves them; Pull copies them into the working folder.");
        _folds[1].Open = false;
        _folds[1].Count = p.AddedCount;
        _folds[1].Source = p.Additions;

        // Sorting here fixes the order of the sheet rows and of the Tick all and None actions.
        _sheets = [.. p.NewSheets.OrderBy(k => k.Key.Item1).ThenBy(k => k.Key.Item2).Select(kv => (kv.Key, kv.Value.Count))];
        if (_sheets.Count > 0)
        {
            // The subtitle depends on whether this pack has a Text folder and whether any other
            // pack, compared by path ignoring case, has one.
            var hasText = Directory.Exists(Path.Combine(p.PackPath, "Text"));
            var elsewhere = PackManager.AllPacks.Any(pk =>
                !string.Equals(pk.Path, p.PackPath, StringComparison.OrdinalIgnoreCase) &&
                Directory.Exists(Path.Combine(pk.Path, "Text")));
            _sheetsSub = !hasText
                ? Loc.T("This pack has no text yet: tick the sheets that belong to it.")
                : elsewhere
                    ? Loc.T("Unticked: another pack has text too, so these may be its sheets.")
                    : Loc.T("Ticked: no other pack has text.");
        }

        // The list creates rows through Make and fills them through Bind; it stays empty until
        // CheckWidth measures a real width and RebuildItems supplies items.
        _list = KitList.Create(col, "List", Make, Bind);
        _list.gameObject.AddLayout(minHeight: FabricUI.S(80f));
        _list.gameObject.AddComponent<TextReviewDriver>();

        // Summary line for what Push and Pull will do; RefreshCounts writes its text.
        _breakdown = KitParts.Label(col, "", 14, GUIHelper.ColFaint, ink: true);

        // Resolved status sits beside Discard / Pull / Push
        var foot = KitParts.Row(col, "Foot", 8f);
        _resolved = KitParts.Label(foot, "", 14, GUIHelper.ColWarn);
        var gap = new GameObject("Spacer", typeof(RectTransform));
        gap.transform.SetParent(foot, false);
        gap.AddLayout(flexibleWidth: 1f);

        // Each footer action runs on the merge panel first and then refreshes the editor so it
        // shows the changed files.
        KitButton.Create(foot, "Discard", Loc.T("Discard"), () =>
        {
            TextMergePanel.Discard();
            TextPanels.RefreshEditor();
        }, size: KitSize.Small);
        // Pull and Push start with empty labels; RefreshCounts fills in their counts and enabled
        // states.
        _pull = KitButton.Create(foot, "Pull", "", () =>
        {
            TextMergePanel.Pull();
            TextPanels.RefreshEditor();
        }, size: KitSize.Normal, tooltip: Loc.T("Copies the pack's text into the working folder: keys only in the pack, and changes set to Pack or Custom. Undecided keys stay."));
        _pull.FixedHeight = 32f;
        _pull.SetVariant(KitVariant.Default, true);
        _push = KitButton.Create(foot, "Push", "", () =>
        {
            TextMergePanel.Push();
            TextPanels.RefreshEditor();
        }, KitVariant.Primary);
        _push.FixedHeight = 32f;
        _push.SetVariant(KitVariant.Primary, true);

        // Fills the summary and the footer now, even though the list has no items until its first
        // measurement.
        Refresh();
    }

    /// <summary>
    /// Resets every piece of shared state so a later Build starts from nothing. The list is hidden
    /// before its reference is dropped, _measuredW returns to -1 so the next plan is measured
    /// again, and fold Count set to 0 keeps RebuildItems from listing stale folds. Fold titles and
    /// open states are left for Build to overwrite.
    /// </summary>
    public static void Clear()
    {
        _plan = null;
        if (_list)
        {
            _list.gameObject.SetActive(false);
        }

        _list = null;
        _items.Clear();
        _refs.Clear();
        _measuredW = -1f;
        _cardH = [];
        foreach (var f in _folds)
        {
            f.Source = null;
            f.Rows = null;
            f.Count = 0;
        }

        _sheets = [];
        _resolved = _breakdown = _counts = null;
        _pull = _push = null;
        if (TextPanelsReviewColumn)
        {
            FabricUI.ClearChildren(TextPanelsReviewColumn);
        }
    }

    // ---------- List model ----------

    static bool IsSection(K k) => k == K.HeadChanged || k == K.HeadSheets || k == K.HeadIdentical || k == K.Fold;

    /// <summary>
    /// Records one list item and clears the first flag whatever the kind, so only the first item
    /// added can carry First.
    /// </summary>
    private static void AddItem(K k, int index, int fold, ref bool first) { _items.Add(new Item { Kind = k, Index = index, Fold = fold, First = first && IsSection(k) }); first = false; }

    // The heights are measured from the native rows rather than assumed:
    // fixed per kind, but the card height follows the two values' wrapped
    // line counts.
    private static void RebuildItems()
    {
        // Rebuilds the item list from the plan in a fixed order: changed cards, new sheets, the
        // two folds, then the identical section. Each section is added only when it has entries,
        // and each starts with a section item, so the first item is a section. _cardH must already
        // hold a height for every conflict, which Measure guarantees.
        _items.Clear();
        var first = true;

        if (_plan.Conflicts.Count > 0)
        {
            AddItem(K.HeadChanged, 0, -1, ref first);
            string lastFile = null;
            // A group header is inserted whenever sheet and language differ from the previous
            // conflict: conflicts UI/en, UI/en, Items/de give HeadChanged, Group 0, Card 0, Card
            // 1, Group 2, Card 2. The group keeps the index of its first card, which Bind uses for
            // its title.
            for (var i = 0; i < _plan.Conflicts.Count; i++)
            {
                var c = _plan.Conflicts[i];
                var file = c.Sheet + "|" + c.Lang;
                if (file != lastFile)
                {
                    lastFile = file;
                    AddItem(K.Group, i, -1, ref first);
                }

                AddItem(K.Card, i, -1, ref first);
            }
        }

        if (_sheets.Count > 0)
        {
            AddItem(K.HeadSheets, 0, -1, ref first);
            for (var i = 0; i < _sheets.Count; i++)
            {
                AddItem(K.Sheet, i, -1, ref first);
            }
        }

        for (var fi = 0; fi < _folds.Length; fi++)
        {
            var f = _folds[fi];
            if (f.Count == 0)
            {
                continue;
            }

            // The fold's header is listed even when it is closed; its own rows are built and
            // listed only when it is open.
            AddItem(K.Fold, fi, fi, ref first);
            if (f.Open)
            {
                f.EnsureRows();
                for (var i = 0; i < f.Rows.Count; i++)
                {
                    AddItem(f.Rows[i].Head ? K.Group : K.Key, i, fi, ref first);
                }
            }
        }

        if (_plan.IdenticalCount > 0)
        {
            AddItem(K.HeadIdentical, 0, -1, ref first);
        }

        // Sections sit below a fixed top inset; the first row of the list,
        // when it is a section, carries none
        _kinds.Clear();
        _heights.Clear();
        foreach (var it in _items)
        {
            _kinds.Add((int)it.Kind);
            // That first section's height has its top inset taken off
            var h = it.Kind == K.Card ? _cardH[it.Index] : _kindH[(int)it.Kind];
            // Top later sets that row's inset to 0, so the list height must lose the same scaled
            // amount; with SectionTop 12 at scale 1, a 60-unit head becomes 58+... exactly 48
            // units shorter by 12.
            _heights.Add(it.First ? h - FabricUI.S(SectionTop) : h);
        }
        _list.SetItems(_kinds, _heights);
    }

    /// <summary>Measures the rows at the current content width and rebuilds
    /// the model when that width (or the plan) changes.</summary>
    internal static void CheckWidth()
    {
        if (_list == null || _plan == null)
        {
            return;
        }

        // Widths under one unit mean the content has not been laid out yet; changes under half a
        // unit are treated as the same width, so small jitter does not trigger a rebuild.
        var w = _list.Scroll.content.rect.width;
        if (w < 1f || Mathf.Abs(w - _measuredW) < 0.5f)
        {
            return;
        }

        // Recorded before measuring, so the rebuild runs once per real width change.
        _measuredW = w;
        Measure();
        RebuildItems();
    }

    /// <summary>
    /// Builds one template per kind under the list content, reads its preferred height at the
    /// current width, and destroys it. The card template also sets every per-conflict card height
    /// before it is dropped.
    /// </summary>
    private static void Measure()
    {
        var content = _list.Scroll.content;
        for (var i = 0; i < KindCount; i++)
        {
            var t = Template((K)i, content);
            _kindH[i] = LayoutUtility.GetPreferredHeight(t);
            if (i == (int)K.Card)
            {
                MeasureCards((CardRefs)_refs[t], _kindH[i]);
            }

            Drop(t);
        }
    }

    /// <summary>
    /// Creates a row through Make, stretches it across the top of the parent with zero size delta
    /// so its width follows the content, fills each text with a single character so every label
    /// takes one line, then forces layout so preferred heights are current when read.
    /// </summary>
    private static RectTransform Template(K kind, RectTransform parent)
    {
        var t = Make((int)kind, parent);
        t.anchorMin = new Vector2(0f, 1f);
        t.anchorMax = new Vector2(1f, 1f);
        t.pivot = new Vector2(0.5f, 1f);
        t.sizeDelta = Vector2.zero;
        switch (_refs[t])
        {
            case HeadRefs h:
                h.Title.text = "A";
                if (h.Sub)
                {
                    h.Sub.text = "A";
                }

                break;
            case FoldRefs f:
                f.Kit.Set("A", "", GUIHelper.ColFaint, null, open: false);
                f.Sub.text = "A";
                break;
            case CardRefs cr:
                cr.Key.text = "A";
                cr.Body[0].Set("A");
                cr.Body[1].Set("A");
                break;
            case TextRefs tr:
                tr.A.text = "A";
                if (tr.B)
                {
                    tr.B.text = "A";
                }

                break;
        }

        LayoutRebuilder.ForceRebuildLayoutImmediate(t);
        return t;
    }

    /// <summary>
    /// The refs entry is removed at once; the row is deactivated as well because Object.Destroy
    /// only removes it at the end of the frame.
    /// </summary>
    private static void Drop(RectTransform row)
    {
        _refs.Remove(row);
        row.gameObject.SetActive(false);
        UnityEngine.Object.Destroy(row.gameObject);
    }

    /// <summary>
    /// Derives each card's height from the one-line template: the choice row's preferred height
    /// minus its vertical padding gives one line of body content. Each value adds whatever its
    /// wrapped height at the body's width exceeds that line, never less than zero, and empty values
    /// add nothing. With a 120 card, 18 of content and a working-folder value wrapping to 54, the
    /// extra is 36 and the card is 156. The pack value is measured with the same settings, taken
    /// from the working-folder body.
    /// </summary>
    private static void MeasureCards(CardRefs template, float oneLineCard)
    {
        var body = template.Body[0].Target;
        var row = (RectTransform)template.Body[0].transform.parent;
        var rowPad = row.GetComponent<HorizontalLayoutGroup>().padding;
        var content = LayoutUtility.GetPreferredHeight(row) - rowPad.top - rowPad.bottom;
        var settings = body.GetGenerationSettings(new Vector2(body.GetPixelAdjustedRect().width, 0f));
        var ppu = body.pixelsPerUnit;
        var gen = new TextGenerator();
        // The generator returns pixels, so dividing by pixelsPerUnit gives layout units before the
        // one-line height is taken off.
        float Extra(string s) => string.IsNullOrEmpty(s) ? 0f : Mathf.Max(0f, gen.GetPreferredHeight(s, settings) / ppu - content);

        var cs = _plan.Conflicts;
        _cardH = new float[cs.Count];
        for (var i = 0; i < cs.Count; i++)
        {
            _cardH[i] = oneLineCard + Extra(cs[i].RootValue) + Extra(cs[i].PackValue);
        }
    }

    // ---------- Rows ----------

    private static RectTransform Make(int kind, Transform parent)
    {
        // Builds the row for a kind id and registers its refs; the three heading kinds share
        // MakeHead, and Group falls to the default case.
        RectTransform row;
        object refs;
        switch ((K)kind)
        {
            case K.HeadChanged:
            case K.HeadSheets:
            case K.HeadIdentical:
                (row, refs) = MakeHead((K)kind, parent);
                break;
            case K.Fold:
                (row, refs) = MakeFold(parent);
                break;
            case K.Card:
                (row, refs) = MakeCard(parent);
                break;
            case K.Sheet:
                (row, refs) = MakeSheet(parent);
                break;
            case K.Key:
                (row, refs) = MakeKey(parent);
                break;
            default:
                (row, refs) = MakeGroup(parent);
                break;
        }

        _refs[row] = refs;
        return row;
    }

    /// <summary>
    /// Section heading: title row with two quiet buttons (not for the identical section), a
    /// divider, and a faint sub-line (not for the changed section). BindHead writes only the parts
    /// each kind has. The block starts with the full top inset, which Top changes per binding.
    /// </summary>
    private static (RectTransform, object) MakeHead(K kind, Transform parent)
    {
        var r = new HeadRefs();
        var blockGo = FabricUI.CreateVerticalGroup(parent, "Section", 2f, new RectOffset(FabricUI.SI(2f), FabricUI.SI(2f), FabricUI.SI(SectionTop), FabricUI.SI(4f)));
        r.Block = blockGo.GetComponent<VerticalLayoutGroup>();

        var row = KitParts.Row(blockGo.transform, "Title", 8f);
        r.Title = KitParts.Label(row, "", 14, GUIHelper.ColText);
        r.Title.fontStyle = FontStyle.Bold;
        KitParts.Clip(r.Title);
        r.Title.gameObject.AddLayout(preferredWidth: 0f, flexibleWidth: 1f);
        if (kind != K.HeadIdentical)
        {
            r.A = QuietButton(row, "A");
            r.B = QuietButton(row, "B");
        }

        // A divider below the title row; sub-lines carry supporting text
        var line = new GameObject("Line", typeof(RectTransform));
        line.transform.SetParent(blockGo.transform, false);
        line.AddComponent<Image>().color = GUIHelper.ColBorder;
        // Never thinner than one unit, so the divider stays visible when the scale shrinks it
        // below one.
        line.AddLayout(preferredHeight: Mathf.Max(1f, FabricUI.S(1f)),
            minHeight: Mathf.Max(1f, FabricUI.S(1f)));

        if (kind != K.HeadChanged)
        {
            r.Sub = KitParts.Label(blockGo.transform, "", 13, GUIHelper.ColFaint);
            KitParts.Clip(r.Sub);
        }

        return ((RectTransform)blockGo.transform, r);
    }

    private static KitButton QuietButton(Transform row, string name)
    {
        var b = KitButton.Create(row, name, "", null, KitVariant.Quiet, size: KitSize.Small);
        b.FixedHeight = 24f;
        b.SetVariant(KitVariant.Quiet, true);
        return b;
    }

    /// <summary>
    /// The fold toggle reads r.Bound at click time, so a recycled row flips the fold it currently
    /// shows, then rebuilds the items because its rows appear or disappear.
    /// </summary>
    private static (RectTransform, object) MakeFold(Transform parent)
    {
        var r = new FoldRefs();
        var blockGo = FabricUI.CreateVerticalGroup(parent, "Fold", 2f, new RectOffset(FabricUI.SI(2f), FabricUI.SI(2f), FabricUI.SI(SectionTop), FabricUI.SI(4f)));
        r.Block = blockGo.GetComponent<VerticalLayoutGroup>();
        r.Kit = KitFold.Create(blockGo.transform, "Fold", () =>
        {
            var f = _folds[r.Bound];
            f.Open = !f.Open;
            RebuildItems();
        }).PanelStyle();
        r.Sub = KitParts.Label(blockGo.transform, "", 13, GUIHelper.ColFaint);
        KitParts.Clip(r.Sub);
        return ((RectTransform)blockGo.transform, r);
    }

    /// <summary>
    /// Group label for a file heading inside the changed cards or an open fold, with a minimum
    /// height of 22 scaled units.
    /// </summary>
    private static (RectTransform, object) MakeGroup(Transform parent)
    {
        var go = FabricUI.CreateVerticalGroup(parent, "Group", 0f, new RectOffset(FabricUI.SI(2f), FabricUI.SI(2f), 0, 0));
        var label = KitParts.Label(go.transform, "", 13, GUIHelper.ColFaint);
        KitParts.Clip(label);
        label.gameObject.AddLayout(minHeight: FabricUI.S(22f));
        return ((RectTransform)go.transform, new TextRefs { A = label });
    }

    /// <summary>
    /// Key row for an open fold: a fixed-width key in the pack colour and a clipped value that
    /// fills the remaining width.
    /// </summary>
    private static (RectTransform, object) MakeKey(Transform parent)
    {
        var row = FabricUI.CreateHorizontalGroup(parent, "Key", 8f, new RectOffset(FabricUI.SI(8f), FabricUI.SI(8f), FabricUI.SI(3f), FabricUI.SI(3f)));
        // The key in the same colour as the card's key
        var key = KitParts.Label(row.transform, "", 14, GUIHelper.ColPackBlue);
        KitParts.Clip(key);
        key.gameObject.AddLayout(preferredWidth: FabricUI.S(200f));
        var value = KitParts.Label(row.transform, "", 14, GUIHelper.ColMuted);
        // Rich text off so markup inside a value shows as typed instead of styling the label.
        value.supportRichText = false;
        KitParts.Clip(value);
        value.gameObject.AddLayout(preferredWidth: 0f, flexibleWidth: 1f);
        // Raycasts on, so the full value shows as the hover hint.
        value.raycastTarget = true;
        return ((RectTransform)row.transform, new TextRefs { A = key, B = value });
    }

    /// <summary>
    /// Sheet row: the name, its key count and a switch, inside a slot that keeps a small gap below.
    /// </summary>
    private static (RectTransform, object) MakeSheet(Transform parent)
    {
        var r = new SheetRefs();
        // The slot adds a small gap below the 28 px content row
        var slot = FabricUI.CreateVerticalGroup(parent, "SheetSlot", 0f, new RectOffset(0, 0, 0, FabricUI.SI(4f)));
        var tap = FabricUI.CreateHorizontalGroup(slot.transform, "Sheet", 10f, new RectOffset(FabricUI.SI(2f), FabricUI.SI(2f), 0, 0));
        tap.AddLayout(preferredHeight: FabricUI.S(28f), minHeight: FabricUI.S(28f));
        // A clear image makes the whole 28-unit row receive pointer events, so clicking anywhere
        // on it toggles the switch.
        tap.AddComponent<Image>().color = Color.clear;
        r.Name = KitParts.Label(tap.transform, "", 14, GUIHelper.ColPackBlue);
        r.Count = KitParts.Label(tap.transform, "", 13, GUIHelper.ColFaint);
        r.Count.gameObject.AddLayout(flexibleWidth: 1f);
        r.Switch = KitSwitch.Create(tap.transform, false);
        r.Switch.Root.GetComponent<KitClickable>().Hover = null;  // label + knob show the state; no band
        var tapMb = tap.AddComponent<KitClickable>();
        // The row toggles the switch and forwards hover to it, so the row and the switch act as
        // one control.
        tapMb.Click = () => r.Switch.Toggle();
        tapMb.Hover = on => r.Switch.Hover(on);
        return ((RectTransform)slot.transform, r);
    }

    /// <summary>
    /// Conflict card: the key followed by three choice rows with choice ids 0 (working folder), 1
    /// (pack) and 2 (custom); these ids match the conflict's Choice value.
    /// </summary>
    private static (RectTransform, object) MakeCard(Transform parent)
    {
        var r = new CardRefs();
        var slot = FabricUI.CreateVerticalGroup(parent, "CardSlot", 0f, new RectOffset(0, 0, 0, FabricUI.SI(4f)));
        var go = KitWell.Create(slot.transform, "Key", 2f, 8f);
        go.GetComponent<Image>().color = GUIHelper.ColSurface1;
        r.Key = KitParts.Label(go.transform, "", 14, GUIHelper.ColPackBlue);

        ChoiceRow(go.transform, r, 0, Loc.T("Working folder"));
        ChoiceRow(go.transform, r, 1, Loc.T("Pack"));
        ChoiceRow(go.transform, r, 2, Loc.T("Custom"));
        return ((RectTransform)slot.transform, r);
    }

    /// <summary>
    /// One choice row: a fill that marks the chosen row, a dot, a fixed-width label, and either the
    /// diff-marked text (choices 0 and 1) or the custom field (choice 2). Click and hover guard on
    /// _plan and r.Bound, since a row can exist before any card is bound to it.
    /// </summary>
    private static void ChoiceRow(Transform well, CardRefs r, int choice, string label)
    {
        var row = FabricUI.CreateHorizontalGroup(well, "Choice", 8f, new RectOffset(FabricUI.SI(6f), FabricUI.SI(6f), FabricUI.SI(4f), FabricUI.SI(4f)));
        // Explicit top: the two texts of a pair are centred independently
        // and differ by a pixel, which read as the selection being tilted
        row.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.UpperLeft;
        var fill = row.AddComponent<Image>();
        fill.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(4f), FabricUI.SI(SectionTop));
        fill.type = Image.Type.Sliced;
        fill.color = Color.clear;
        r.Fill[choice] = fill;

        var dotHolder = new GameObject("DotHolder", typeof(RectTransform));
        dotHolder.transform.SetParent(row.transform, false);
        var dh = dotHolder.AddComponent<VerticalLayoutGroup>();
        // The top padding moves the dot down to sit level with the first line of text.
        dh.padding = new RectOffset(0, 0, FabricUI.SI(4f), 0);
        dh.childControlWidth = dh.childControlHeight = true;
        dh.childForceExpandWidth = dh.childForceExpandHeight = false;
        r.Dot[choice] = KitDot.Create(dotHolder.transform, 10f);

        // Fixed column, left-aligned, so the two texts (and Custom) start
        // at one x whichever the languages' lengths
        var name = KitParts.Label(row.transform, label, 14, GUIHelper.ColMuted);
        name.gameObject.AddLayout(preferredWidth: FabricUI.S(choice == 2 ? 122f : 116f));
        r.Label[choice] = name;

        if (choice < 2)
        {
            var body = KitTextMarks.Create(row.transform, "Text", 14, GUIHelper.ColMuted);
            body.gameObject.AddLayout(preferredWidth: 0f, flexibleWidth: 1f);
            r.Body[choice] = body;
        }
        else
        {
            r.Custom = KitParts.Field(row.transform, "Custom", Loc.T("starts from the pack text"), "");
            // Typing stores the custom text on the bound conflict and refreshes only the summary
            // and buttons, without rebinding the list rows.
            r.Custom.onValueChanged.AddListener(v =>
            {
                if (_plan == null || r.Bound < 0)
                {
                    return;
                }

                _plan.Conflicts[r.Bound].CustomValue = v ?? "";
                RefreshCounts();
            });
        }

        var mb = row.AddComponent<KitClickable>();
        mb.Click = () =>
        {
            if (_plan == null || r.Bound < 0)
            {
                return;
            }

            var c = _plan.Conflicts[r.Bound];
            c.Choice = choice;
            // Picking Custom with no custom text yet seeds both the conflict and the field with
            // the pack value, so editing starts from that text.
            if (choice == 2 && string.IsNullOrEmpty(c.CustomValue))
            {
                c.CustomValue = c.PackValue;
                r.Custom.text = c.PackValue;
            }
            Refresh();
        };
        mb.Hover = on =>
        {
            if (_plan == null || r.Bound < 0)
            {
                return;
            }

            // The chosen row keeps its pressed fill; only the other rows get the hover tint.
            if (_plan.Conflicts[r.Bound].Choice != choice)
            {
                fill.color = on ? new Color(1f, 1f, 1f, 0.06f) : Color.clear;
            }
        };
    }

    // ---------- Bind ----------

    private static void Bind(RectTransform row, int index)
    {
        // Fills a recycled row from item _items[index], choosing by its refs type. Heads and folds
        // also reset their top inset from First, to match the height RebuildItems gave them.
        var it = _items[index];
        var p = _plan;
        switch (_refs[row])
        {
            case HeadRefs h:
                Top(h.Block, it.First);
                BindHead(h, it.Kind, p);
                break;
            case FoldRefs f:
                Top(f.Block, it.First);
                f.Bound = it.Index;
                var fold = _folds[it.Index];
                f.Kit.Set(fold.Title, "", GUIHelper.ColFaint, null, open: fold.Open);
                f.Sub.text = fold.Sub;
                break;
            case CardRefs cr:
                BindCard(cr, it.Index);
                break;
            case SheetRefs s:
                var (key, n) = _sheets[it.Index];
                s.Name.text = key.Item1 + " · " + key.Item2;
                s.Count.text = string.Format(Loc.T("{0} keys"), n);
                // Unchecked keys count as not included.
                s.Switch.Set(p.NewSheetInclude.TryGetValue(key, out var inc) && inc, true);
                // The rows rebind as they scroll, so the handler is set each time
                s.Switch.Changed = x =>
                {
                    p.NewSheetInclude[key] = x;
                    Refresh();
                };
                break;
            case TextRefs tr:
                if (it.Kind == K.Key)
                {
                    // Line breaks become spaces so the value stays on one line; the tooltip
                    // carries the full value.
                    var (_, k, v) = _folds[it.Fold].Rows[it.Index];
                    tr.A.text = k;
                    tr.B.text = (v ?? "").Replace("\n", " ");
                    KitTip.Set(tr.B.gameObject, v);
                }
                else
                {
                    // A group with a negative fold belongs to the changed section and is titled
                    // from its first card's conflict; otherwise it shows the fold's head row.
                    var c = it.Fold < 0
                        ? p.Conflicts[it.Index]
                        : null;
                    tr.A.text = c != null
                        ? c.Sheet + " · " + c.Lang
                        : _folds[it.Fold].Rows[it.Index].A;
                }
                break;
        }
    }

    /// <summary>
    /// Sets the block's top padding to 0 for the first item and to the scaled SectionTop otherwise,
    /// skipping the assignment when it already matches.
    /// </summary>
    private static void Top(VerticalLayoutGroup block, bool first)
    {
        var want = first ? 0 : FabricUI.SI(SectionTop);
        if (block.padding.top == want)
        {
            return;
        }

        var pad = block.padding;
        block.padding = new RectOffset(pad.left, pad.right, want, pad.bottom);
    }

    /// <summary>
    /// Writes the title and actions of a heading. The bulk buttons set every conflict to working
    /// folder (0) or pack (1), or include or exclude every new sheet, then refresh. The identical
    /// section only gets a title and sub-line, since MakeHead gives it no buttons.
    /// </summary>
    private static void BindHead(HeadRefs h, K kind, TextMerger.Plan p)
    {
        switch (kind)
        {
            case K.HeadChanged:
                h.Title.text = string.Format(Loc.T("Changed · pick the text the pack keeps ({0})"), p.Conflicts.Count);
                h.A.SetLabel(Loc.T("Take all: working folder"));
                h.A.Click = () =>
                {
                    foreach (var c in p.Conflicts)
                    {
                        c.Choice = 0;
                    }
                    Refresh();
                };
                h.B.SetLabel(Loc.T("Take all: pack"));
                h.B.Click = () =>
                {
                    foreach (var c in p.Conflicts)
                    {
                        c.Choice = 1;
                    }
                    Refresh();
                };
                break;
            case K.HeadSheets:
                h.Title.text = string.Format(Loc.T("New sheets · the pack has no file for these ({0} keys)"), p.NewSheetCount);
                h.Sub.text = _sheetsSub;
                h.A.SetLabel(Loc.T("Tick all"));
                h.A.Click = () =>
                {
                    foreach (var s in _sheets)
                    {
                        p.NewSheetInclude[s.Key] = true;
                    }
                    Refresh();
                };
                h.B.SetLabel(Loc.T("None"));
                h.B.Click = () =>
                {
                    foreach (var s in _sheets)
                    {
                        p.NewSheetInclude[s.Key] = false;
                    }
                    Refresh();
                };
                break;
            default:
                h.Title.text = string.Format(Loc.T("Identical ({0})"), p.IdenticalCount);
                h.Sub.text = Loc.T("The pack has these already; Push removes the working-folder copies.");
                break;
        }
    }

    /// <summary>
    /// The key and diff marks are rebuilt only when the card now shows a different conflict,
    /// because they depend only on the two values. The choice visuals and custom text are written
    /// on every bind, since Refresh rebinds after each choice.
    /// </summary>
    private static void BindCard(CardRefs r, int i)
    {
        var c = _plan.Conflicts[i];
        var changed = r.Bound != i;
        r.Bound = i;
        if (changed)
        {
            r.Key.text = c.Key;
            // The shared mark buffers are refilled on each call, so they are passed to the bodies
            // straight away.
            KitDiff.Mark(c.RootValue, c.PackValue, _marksA, _marksB);
            r.Body[0].Set(c.RootValue, _marksA);
            r.Body[1].Set(c.PackValue, _marksB);
        }

        // Sets the field without notifying, so binding does not run the change listener that
        // writes back into the plan.
        r.Custom.SetTextWithoutNotify(c.CustomValue ?? "");
        for (var ch = 0; ch < 3; ch++)
        {
            var on = c.Choice == ch;
            r.Fill[ch].color = on ? GUIHelper.ColPressedFill : Color.clear;
            r.Dot[ch].Set(on ? KitDotState.Full : KitDotState.Ringed, on ? GUIHelper.ColText : GUIHelper.ColFaint);
            r.Label[ch].color = on ? GUIHelper.ColText : GUIHelper.ColMuted;
            if (ch < 2)
            {
                r.Body[ch].Target.color = on ? GUIHelper.ColText : GUIHelper.ColMuted;
            }
            else
            {
                // The custom field can be edited only while Custom is the chosen option.
                r.Custom.interactable = on;
            }
        }
    }

    // ---------- Refresh ----------

    public static void Refresh()
    {
        // _push is null before Build has made the footer and after Clear, so this returns until
        // the footer exists.
        if (_plan == null || _push == null)
        {
            return;
        }

        // The edited row stays put while its own card's dots move
        if (_list)
        {
            _list.Rebind();
        }

        RefreshCounts();
    }

    /// <summary>
    /// Rewrites the summary, the resolved status and both footer buttons from the plan's counts.
    /// Only non-zero parts are listed: 2 decided, 5 new, 0 in new sheets and 1 identical read "2
    /// decided · 5 new · 1 duplicate". With 4 conflicts and 1 resolved, it adds "3 undecided stay
    /// on both sides."
    /// </summary>
    internal static void RefreshCounts()
    {
        var p = _plan;
        if (p == null || _push == null)
        {
            return;
        }

        var push = p.PushCount;
        List<string> parts = [];
        if (p.ResolvedCount > 0) { parts.Add(string.Format(Loc.T("{0} decided"), p.ResolvedCount)); }
        if (p.RootOnlyCount > 0) { parts.Add(string.Format(Loc.T("{0} new"), p.RootOnlyCount)); }
        if (p.IncludedNewSheetCount > 0) { parts.Add(string.Format(Loc.T("{0} in new sheets"), p.IncludedNewSheetCount)); }
        if (p.IdenticalCount > 0) { parts.Add(string.Format(p.IdenticalCount == 1 ? Loc.T("{0} duplicate") : Loc.T("{0} duplicates"), p.IdenticalCount)); }
        var breakdown = push > 0
            ? string.Format(Loc.T("Push moves {0} keys out of the working folder into the pack: {1}."), push, string.Join(" · ", parts))
            : Loc.T("Push has nothing to move yet.");
        var undecided = p.Conflicts.Count - p.ResolvedCount;
        if (undecided > 0)
        {
            breakdown += " " + string.Format(undecided == 1
                ? Loc.T("{0} undecided stays on both sides.")
                : Loc.T("{0} undecided stay on both sides."), undecided);
        }

        breakdown += " " + Loc.T("Both directions back up first.");
        _breakdown.text = breakdown;

        // The resolved status is hidden when there are no conflicts, and turns from the warning
        // colour to the confirm colour once the plan reports itself resolved.
        _resolved.gameObject.SetActive(p.Conflicts.Count > 0);
        _resolved.text = string.Format(Loc.T("Resolved {0}/{1}"), p.ResolvedCount, p.Conflicts.Count);
        _resolved.color = p.Resolved ? GUIHelper.ColConfirmText : GUIHelper.ColWarn;

        // Push is disabled for Customizer packs or when nothing would move; Pull is disabled only
        // when nothing would be pulled.
        var customizer = p.PackSource == PackSource.Customizer;
        _push.SetLabel(string.Format(Loc.T("Push {0} → pack"), push));
        _push.Interactable = push > 0 && !customizer;
        KitTip.Set(_push.gameObject, customizer
            ? Loc.T("Customizer packs are read-only: Pull works, Push does not.")
            : Loc.T("Writes the chosen text into the pack, then moves those keys out of the working folder. Undecided keys stay."));

        _pull.SetLabel(string.Format(Loc.T("Pull {0} ← pack"), p.PullCount));
        _pull.Interactable = p.PullCount > 0;
    }

    // ---------- Row refs ----------

    private sealed class HeadRefs
    {
        /// <summary>
        /// Vertical group whose top padding Top adjusts per binding.
        /// </summary>
        public VerticalLayoutGroup Block;
        public Text Title;
        public Text Sub;
        public KitButton A;
        public KitButton B;
    }

    private sealed class FoldRefs
    {
        public VerticalLayoutGroup Block;
        public KitFold Kit;
        public Text Sub;
        /// <summary>
        /// Index into _folds of the fold this row currently shows, read by the toggle.
        /// </summary>
        public int Bound;
    }

    private sealed class TextRefs
    {
        /// <summary>
        /// Group rows use only A; key rows use A for the key and B for the value.
        /// </summary>
        public Text A;
        public Text B;
    }

    private sealed class SheetRefs
    {
        /// <summary>
        /// Widgets of one new-sheet row; Bind replaces the switch handler on each bind.
        /// </summary>
        public Text Name;
        public Text Count;
        public KitSwitch Switch;
    }

    private sealed class CardRefs
    {
        public Text Key;
        public InputField Custom;
        /// <summary>
        /// Conflict index the card shows; -1 until first bound, which the click and edit handlers
        /// treat as nothing to change.
        /// </summary>
        public int Bound = -1;
        public Image[] Fill = new Image[3];
        public KitDot[] Dot = new KitDot[3];
        public Text[] Label = new Text[3];
        /// <summary>
        /// Bodies exist only for choices 0 and 1; choice 2 uses Custom instead.
        /// </summary>
        public KitTextMarks[] Body = new KitTextMarks[2];
    }
}
