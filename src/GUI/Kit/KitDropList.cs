/*
 * Shows one floating pick list under an anchor, with all of its state held in static fields so
 * only one list exists at a time. Toggle closes any open list and stores the key, anchor, fill
 * callback and minimum width. It then builds the card, an optional search field and a scroll view,
 * and Refill runs the fill callback. Header, Item and Note add rows to _rows, which is only set
 * while a list is open. Refill measures the rows to get the height _h, and Place positions the
 * list in the parent's space. The driver on the root calls Tick every LateUpdate, which closes the
 * list or places it again.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit;

// A small floating list attached under an anchor: a searchable list of rows with a card, border
// and shadow. Anchored so its top-left corner meets the anchor's bottom-left, flipped above when
// there's no room below, and at least as wide as the anchor (or the given minimum width). One list
// is open at a time; it closes on a left click outside it and the anchor, and on a right click.
public static class KitDropList
{
    /// <summary>
    /// Cap on the whole list's height, including padding and the search row, before S is applied in
    /// Refill; taller content scrolls.
    /// </summary>
    private const float MaxH   = 260f;
    private const float RowH   = 28f;
    /// <summary>
    /// Reused buffer for GetWorldCorners; Unity fills it as bottom-left, top-left, top-right,
    /// bottom-right.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];

    private static GameObject  _root;
    private static RectTransform _anchor;
    private static RectTransform _rows;
    private static ScrollRect    _scroll;
    private static InputField    _search;
    private static Action        _fill;
    /// <summary>
    /// Tells callers apart so a second Toggle with the same key can be recognised as a click on an
    /// already open list.
    /// </summary>
    private static string        _key;
    private static float         _minWidth;
    /// <summary>
    /// Height worked out in Refill and reused by Place on every frame.
    /// </summary>
    private static float         _h;

    /// <summary>
    /// The fill callback can read this to filter its rows; it is empty when the list has no search
    /// field.
    /// </summary>
    public static string Query => _search != null ? _search.text ?? "" : "";
    public static bool IsOpen(string key) => _root != null && _key == key;

    // Clicking the same anchor again just closes.
    public static void Toggle(string key, RectTransform anchor, Transform host,
        Action fill, string searchPlaceholder = null, float minWidth = 0f)
    {
        // Read before Close, because Close clears _key. Calling Toggle("a", ...) twice finds open
        // true, closes the list and returns.
        var open = IsOpen(key);
        Close();
        if (open || anchor == null || host == null) return;
        _key = key;
        _anchor = anchor;
        _fill = fill;
        _minWidth = minWidth;
        Build(host, searchPlaceholder);
        Refill();
        // Focuses the search field so typing filters at once.
        if (_search != null) _search.ActivateInputField();
    }

    public static void Close()
    {
        // Deactivates before Destroy because Destroy only takes effect at the end of the frame, so
        // the list stops drawing and taking input immediately.
        if (_root != null) { KitCancel.Wait(_root, false); _root.SetActive(false); UnityEngine.Object.Destroy(_root); }
        _root = null;
        _rows = null;
        _anchor = null;
        _scroll = null;
        _search = null;
        _fill = null;
        _key = null;
    }

    public static void Header(string text)
    {
        var row = FabricUI.CreateHorizontalGroup(_rows, "Header", 0f,
            new RectOffset(FabricUI.SI(8), FabricUI.SI(8), FabricUI.SI(7), FabricUI.SI(3)));
        var t = KitParts.Label(row.transform, text, 11, GUIHelper.ColFaint);
        t.fontStyle = FontStyle.Bold;
        KitLetterSpacing.Set(t, 0.06f);
    }

    /// <summary>One selectable row; picking it closes and runs pick.</summary>
    public static void Item(string label, string hint, bool current, Action pick)
    {
        var row = FabricUI.CreateHorizontalGroup(_rows, "Item", 8f,
            new RectOffset(FabricUI.SI(8), FabricUI.SI(8), 0, 0));
        row.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleLeft;
        FabricUI.AddLayout(row, -1, FabricUI.S(RowH), -1, FabricUI.S(RowH));
        var bg = row.AddComponent<Image>();
        bg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(3), FabricUI.SI(10));
        bg.type = Image.Type.Sliced;
        // The current row keeps a faint accent tint at 0.12 alpha, and it gets no Hover handler,
        // so hovering never changes it.
        var rest = current
            ? new Color(GUIHelper.ColAccent.r, GUIHelper.ColAccent.g, GUIHelper.ColAccent.b, 0.12f)
            : Color.clear;
        bg.color = rest;

        var c = row.AddComponent<KitClickable>();
        // Close runs before pick, so a pick that opens another list is not torn down by this
        // click.
        c.Click = () => { Close(); pick?.Invoke(); };
        if (!current)
            c.Hover = on => { if (bg != null) bg.color = on ? GUIHelper.ColSurface1 : rest; };

        var t = KitParts.Label(row.transform, label, 14, current ? GUIHelper.ColAccent : GUIHelper.ColText);
        FabricUI.AddLayout(t.gameObject, -1, FabricUI.S(18), -1, -1, 1f);
        var fit = KitFit.On(row).Add(t);
        // The hint is fitted after the label and is blanked when less than 40 of width is left for
        // it.
        if (!string.IsNullOrEmpty(hint)) fit.Add(KitParts.Label(row.transform, hint, 13, GUIHelper.ColFaint), 40f);
    }

    /// <summary>Footer note under the list; never picks anything.</summary>
    public static void Note(string text)
    {
        var n = FabricUI.CreateHorizontalGroup(_rows, "Note", 0f,
            new RectOffset(FabricUI.SI(8), FabricUI.SI(8), FabricUI.SI(5), FabricUI.SI(5)));
        KitParts.Label(n.transform, text, 13, GUIHelper.ColFaint, true);
    }

    private static void Build(Transform host, string searchPlaceholder)
    {
        _root = new GameObject("DropList", typeof(RectTransform));
        _root.transform.SetParent(host, false);
        FabricUI.AddLayout(_root, -1, -1, -1, -1, -1, -1, true);
        var rt = (RectTransform)_root.transform;
        // Top-left pivot and anchors make anchoredPosition an offset from the parent's top-left,
        // which Place relies on.
        rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
        // Runs the per-frame checks: outside clicks, a vanished anchor, placement.
        _root.AddComponent<KitDropListDriver>();
        KitCancel.Wait(_root, true);

        var shadow = KitParts.Layer(_root.transform, "Shadow",
            KitSprites.SoftShadow(FabricUI.SI(4), FabricUI.SI(24)), new Color(0f, 0f, 0f, 0.5f));
        FabricUI.SetStretch(shadow.rectTransform, -FabricUI.S(24), -FabricUI.S(24), -FabricUI.S(14), -FabricUI.S(34));

        var card = KitParts.Layer(_root.transform, "Card",
            FabricUI.CreateRoundedSprite(FabricUI.SI(4), FabricUI.SI(12)), GUIHelper.ColSurface2);
        card.raycastTarget = true;
        FabricUI.AddBorder(card.gameObject, GUIHelper.ColBorderHi, 4, 1);
        var col = FabricUI.CreateVerticalGroup(card.transform, "Column", 4f,
            new RectOffset(FabricUI.SI(4), FabricUI.SI(4), FabricUI.SI(4), FabricUI.SI(4)));
        FabricUI.SetStretch((RectTransform)col.transform);

        if (searchPlaceholder != null)
        {
            _search = KitParts.Field(col.transform, "Search", searchPlaceholder, "");
            // Each edit of the search text rebuilds every row through Refill.
            _search.onValueChanged.AddListener(_ => Refill());
        }

        _scroll = FabricUI.CreateScrollView(col.transform, "Rows").GetComponent<ScrollRect>();
        _scroll.horizontal = false;
        _rows = _scroll.content;
        var vert = _rows.GetComponent<VerticalLayoutGroup>();
        vert.spacing = 0f;
        vert.padding = new RectOffset(0, 0, 0, 0);
    }

    private static void Refill()
    {
        if (_root == null) return;
        FabricUI.ClearChildren(_rows);
        _fill?.Invoke();
        // Forces layout now so the preferred height below reflects the rows just added.
        LayoutRebuilder.ForceRebuildLayoutImmediate(_rows);
        var pad = FabricUI.S(8);
        // The search row's height plus the column's 4 spacing.
        var head = _search != null ? FabricUI.S(RowH) + FabricUI.S(4) : 0f;
        // Unscaled example: 8 + 32 + 5 rows × 28 = 180, which stays under the cap; with 20 rows it
        // would be 600, which is capped to 260.
        _h = Mathf.Min(FabricUI.S(MaxH), pad + head + LayoutUtility.GetPreferredHeight(_rows));
        // The scroll view gets whatever is left after padding and the search row.
        FabricUI.AddLayout(_scroll.gameObject, -1, Mathf.Max(0f, _h - pad - head), -1, -1, -1, 0f);
        _scroll.verticalNormalizedPosition = 1f;
        Place();
        // Moves the list last among its siblings so it draws above them.
        _root.transform.SetAsLastSibling();
    }

    private static void Place()
    {
        var parent = (RectTransform)_root.transform.parent;
        _anchor.GetWorldCorners(Corners);
        var bl = parent.InverseTransformPoint(Corners[0]);
        var br = parent.InverseTransformPoint(Corners[1]);
        var w = Mathf.Max(_anchor.rect.width, FabricUI.S(_minWidth));
        var room = parent.rect;
        // Shifts the list left so that its right edge does not pass the parent's right edge.
        var x = Mathf.Min(bl.x, room.xMax - w);
        var y = bl.y - FabricUI.S(4);
        // Flips upward only when the list overflows the bottom and fits above. Corners[1] is the
        // anchor's top-left, so an upward list sits 4 above the anchor's top edge. If neither side
        // fits, the list stays below.
        if (y - _h < room.yMin && br.y + FabricUI.S(4) + _h <= room.yMax)
            y = br.y + FabricUI.S(4) + _h;
        var rt = (RectTransform)_root.transform;
        // Converts pivot-relative local points into an offset from the parent's top-left corner.
        rt.anchoredPosition = new Vector2(x - room.xMin, y - room.yMax);
        rt.sizeDelta = new Vector2(w, _h);
    }

    internal static void Tick()
    {
        if (_root == null) return;
        // A destroyed or hidden anchor closes the list rather than leaving it floating.
        if (_anchor == null || !_anchor.gameObject.activeInHierarchy)
        {
            Close();
            return;
        }
        var second = Input.GetMouseButtonDown(1);
        var outside = Input.GetMouseButtonDown(0) && !Over((RectTransform)_root.transform) && !Over(_anchor);
        if (second) KitRightClick.Take();
        if (second || outside) { Close(); return; }
        // Placing the list every frame keeps it attached when the anchor moves or the parent
        // resizes.
        Place();
    }

    private static bool Over(RectTransform rt) =>
        RectTransformUtility.RectangleContainsScreenPoint(rt, Input.mousePosition, null);
}

internal sealed class KitDropListDriver : MonoBehaviour
{
    /// <summary>
    /// LateUpdate runs after Update, so Tick sees this frame's clicks and the anchor's settled
    /// position.
    /// </summary>
    private void LateUpdate() => KitDropList.Tick();
}
