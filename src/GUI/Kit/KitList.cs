using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit;

// Vertical list that keeps only the rows near the viewport mounted.
//
// Rows here are laid out by a binary search over precomputed tops and
// mount/unmount as the viewport crosses them, so the mounted count stays a
// screenful no matter how long the list grows.
//
// Direct children of Content are recycled and placed by anchoredPosition and
// sizeDelta, with their anchors and pivot set when they are first made.
public sealed class KitList : MonoBehaviour
{
    public ScrollRect Scroll { get; private set; }

    private RectTransform _content;
    private RectTransform _viewport;
    private Func<int, Transform, RectTransform> _make;
    private Action<RectTransform, int> _bind;

    private int[] _kinds = Array.Empty<int>();
    private float[] _tops = Array.Empty<float>();
    private float[] _heights = Array.Empty<float>();
    private int _count;

    private float _viewportH = -1f;

    // One stack per kind: a recycled row keeps its shape, so a swatch row never
    // hands back a title row.
    private readonly Dictionary<int, Stack<RectTransform>> _pool = new();
    private readonly Dictionary<int, (int Kind, RectTransform Rect)> _live = new();
    private readonly List<int> _leaving = new();

    public static KitList Create(Transform parent, string name,
        Func<int, Transform, RectTransform> make, Action<RectTransform, int> bind)
    {
        var go = FabricUI.CreateScrollView(parent, name);
        var list = go.AddComponent<KitList>();
        list.Scroll = go.GetComponent<ScrollRect>();
        list._content = list.Scroll.content;
        list._viewport = list.Scroll.viewport;

        // FabricUI's Content stacks children, so its layout machinery would
        // fight the manual placement.
        DestroyImmediate(list._content.GetComponent<VerticalLayoutGroup>());
        DestroyImmediate(list._content.GetComponent<ContentSizeFitter>());

        list._make = make;
        list._bind = bind;
        list.Scroll.scrollSensitivity = FabricUI.S(28f);
        list.Scroll.onValueChanged.AddListener(_ => list.Place());
        FabricUI.AddLayout(go, -1f, -1f, -1f, FabricUI.S(60f), -1f, 1f, false);
        return list;
    }

    // Every row's kind and height for the whole list, in order. Heights are
    // caller-decided because the rows differ in shape.
    public void SetItems(IList<int> kinds, IList<float> heights)
    {
        _count = kinds.Count;
        // The arrays only grow and are reused for shorter lists, so entries at or past _count are
        // stale and every loop stops at _count.
        if (_kinds.Length < _count)
        {
            _kinds = new int[_count];
            _tops = new float[_count];
            _heights = new float[_count];
        }

        var y = 0f;
        for (var i = 0; i < _count; i++)
        {
            _kinds[i] = kinds[i];
            _heights[i] = heights[i];
            _tops[i] = y;
            y += heights[i];
        }
        _content.sizeDelta = new Vector2(_content.sizeDelta.x, y);

        // Rows are few and recycling is cheap; anything that changed shape goes
        // back, and everything left standing is rebound in case only its
        // payload changed.
        _leaving.Clear();
        // Indexes are collected first because Release removes from _live, and changing a
        // Dictionary while enumerating it throws.
        foreach (var kv in _live)
            if (kv.Key >= _count || _kinds[kv.Key] != kv.Value.Kind)
                _leaving.Add(kv.Key);
        foreach (var i in _leaving) Release(i);
        // Rows that kept their kind keep their object, so they are rebound here in case their
        // payload changed.
        foreach (var kv in _live) _bind(kv.Value.Rect, kv.Key);

        Place();
    }

    // Lands row `index` mid-viewport.
    public void ScrollTo(int index)
    {
        if (index < 0 || index >= _count) return;
        var max = Mathf.Max(0f, _content.sizeDelta.y - _viewport.rect.height);
        // The row is centred in the viewport, then clamped to the scroll range. A top of 400, a
        // height of 40 and a viewport of 200 give 400 - 80 = 320.
        var y = Mathf.Clamp(_tops[index] - (_viewport.rect.height - _heights[index]) * 0.5f, 0f, max);
        _content.anchoredPosition = new Vector2(_content.anchoredPosition.x, y);
        // Without this, leftover inertia would carry the list past the target.
        Scroll.velocity = Vector2.zero;
        Place();
    }

    // Repaints mounted rows in place, for changes SetItems won't pick up
    // because the heights and kinds haven't changed.
    public void Rebind()
    {
        foreach (var kv in _live) _bind(kv.Value.Rect, kv.Key);
    }

    private void Place()
    {
        // Elastic overscroll above the start makes y negative, so it is clamped to 0.
        var top = Mathf.Max(0f, _content.anchoredPosition.y);
        var bottom = top + _viewport.rect.height;
        var first = First(top);

        _leaving.Clear();
        foreach (var kv in _live)
            if (kv.Key < first || _tops[kv.Key] >= bottom)
                _leaving.Add(kv.Key);
        foreach (var i in _leaving) Release(i);

        for (var i = first; i < _count && _tops[i] < bottom; i++)
        {
            if (_live.ContainsKey(i)) continue;
            var rt = Take(_kinds[i]);
            rt.anchoredPosition = new Vector2(0, -_tops[i]);
            rt.sizeDelta = new Vector2(0, _heights[i]);
            _live[i] = (_kinds[i], rt);
            _bind(rt, i);
        }

        // Mounted rows follow their slot's current top and height.
        foreach (var kv in _live)
        {
            kv.Value.Rect.anchoredPosition = new Vector2(0, -_tops[kv.Key]);
            kv.Value.Rect.sizeDelta = new Vector2(0, _heights[kv.Key]);
        }
    }

    // First row whose bottom edge reaches `y`.
    private int First(float y)
    {
        var lo = 0;
        var hi = _count - 1;
        var at = _count;
        while (lo <= hi)
        {
            var mid = (lo + hi) / 2;
            // The test is strict, so a row whose bottom equals y is skipped. Tops 0, 30, 60 with
            // heights of 30 and y = 30 give index 1. If no row reaches y, the result is _count.
            if (_tops[mid] + _heights[mid] > y) { at = mid; hi = mid - 1; }
            else lo = mid + 1;
        }
        return at;
    }

    private RectTransform Take(int kind)
    {
        if (_pool.TryGetValue(kind, out var stack) && stack.Count > 0)
        {
            var rt = stack.Pop();
            rt.gameObject.SetActive(true);
            return rt;
        }

        var made = _make(kind, _content);
        // With top-stretch anchors and a top pivot, anchoredPosition.y = -top and sizeDelta.x = 0
        // fill the width exactly.
        made.anchorMin = new Vector2(0f, 1f);
        made.anchorMax = new Vector2(1f, 1f);
        made.pivot = new Vector2(0.5f, 1f);
        return made;
    }

    private void Release(int index)
    {
        var (kind, rt) = _live[index];
        _live.Remove(index);
        rt.gameObject.SetActive(false);
        if (!_pool.TryGetValue(kind, out var stack)) _pool[kind] = stack = new Stack<RectTransform>();
        stack.Push(rt);
    }

    private void LateUpdate()
    {
        var h = _viewport.rect.height;
        // _viewportH starts at -1, so the first frame always places rows. Changes under half a
        // unit are ignored.
        if (Mathf.Abs(h - _viewportH) > 0.5f)
        {
            _viewportH = h;
            Place();
        }

        UpdatePositionTag();
    }

    // Leading part of a name: up to its second '_', ' ' or '-' within the
    // first 24 characters, and never longer than 18 characters.
    public static string Prefix(string name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        var cut = -1;
        var words = 0;
        for (var i = 0; i < name.Length && i < 24; i++)
        {
            var c = name[i];
            if (c is not ('_' or ' ' or '-')) continue;
            // "big_red_fox" cuts at the second '_' and gives "big_red". If there are fewer than
            // two separators, the cut falls at 18 characters or the end of the name.
            if (++words == 2) { cut = i; break; }
        }
        if (cut < 0) cut = Mathf.Min(name.Length, 18);
        return name.Substring(0, Mathf.Min(cut, 18));
    }

    // Row under the viewport's middle line. -1 for an empty list.
    public int ItemAtMiddle()
    {
        if (_count == 0) return -1;
        var y = Mathf.Max(0f, _content.anchoredPosition.y) + _viewport.rect.height * 0.5f;
        // First returns _count when the middle line lies below the last row, so the result is
        // clamped to the last row.
        return Mathf.Min(First(y), _count - 1);
    }

    private const float TagHoldSeconds = 0.5f;
    private const float TagFadeSeconds = 0.2f;

    private KitScrollThumb _thumb;
    private RectTransform _tag;
    private Text _tagText;
    private CanvasGroup _tagGroup;
    private float _releasedAt = -10f;
    private int _tagIndex = -1;
    private readonly Vector3[] _corners = new Vector3[4];

    // Colours for the rich-text split in Toned.
    private static readonly string MutedHex = ColorUtility.ToHtmlStringRGB(GUIHelper.ColMuted);
    private static readonly string FaintHex = ColorUtility.ToHtmlStringRGB(GUIHelper.ColFaint);

    // Text for the chip that follows the drag thumb, per row index. The string
    // comes from the caller; the chip shows nothing while this is unset.
    public Func<int, string> PositionLabel;

    // Rides the drag handle: hidden at rest, shown while the thumb is pressed,
    // kept for half a second after release, then faded out over 0.2s.
    private void UpdatePositionTag()
    {
        if (PositionLabel == null) return;
        if (_thumb == null) _thumb = GetComponent<KitScrollThumb>();
        if (_thumb == null) return;

        // While pressed, the timestamp refreshes every frame, so the hold only counts from
        // release. The initial -10 keeps the chip hidden at start. At 0.6s after release, alpha is
        // 1 - 0.1/0.2 = 0.5.
        if (_thumb.Pressed) _releasedAt = Time.unscaledTime;
        var since = Time.unscaledTime - _releasedAt;
        var alpha = since <= TagHoldSeconds
            ? 1f
            : Mathf.Clamp01(1f - (since - TagHoldSeconds) / TagFadeSeconds);

        if (alpha <= 0f || _count == 0 || !_thumb.Bar.gameObject.activeInHierarchy)
        {
            if (_tag != null && _tag.gameObject.activeSelf) _tag.gameObject.SetActive(false);
            return;
        }
        if (_tag == null) BuildTag();
        // Resetting the index forces the text and width to be recomputed after the chip was
        // hidden.
        if (!_tag.gameObject.activeSelf) { _tag.gameObject.SetActive(true); _tagIndex = -1; }
        _tagGroup.alpha = alpha;

        var idx = ItemAtMiddle();
        if (idx != _tagIndex)
        {
            _tagIndex = idx;
            _tagText.text = idx >= 0 ? Toned(PositionLabel(idx) ?? "") : "";

            // Width tracks the text plus padding, never narrower than the
            // minimum chip width.
            var w = _tagText.preferredWidth + FabricUI.S(20f);
            _tag.sizeDelta = new Vector2(Mathf.Max(w, FabricUI.S(40f)), FabricUI.S(26f));
        }

        // Level with the middle of the handle's left edge, inset from the
        // list's right side.
        _thumb.Bar.handleRect.GetWorldCorners(_corners);
        var mid = (_corners[0] + _corners[1]) * 0.5f;
        var local = (RectTransform)transform;
        // The chip is anchored at the list's vertical centre, so y is measured from the rect's
        // centre.
        var y = local.InverseTransformPoint(mid).y - local.rect.center.y;
        _tag.anchoredPosition = new Vector2(-FabricUI.S(16f), y);
    }

    // Splits a label at its first " · ": the part before it is muted, the
    // separator faint and the rest left in the text colour.
    //
    // A label without that separator, or one carrying a `<`, prints flat with
    // rich text off.
    private string Toned(string label)
    {
        var cut = label.IndexOf(" · ", StringComparison.Ordinal);
        // cut > 0 leaves a label that starts with the separator flat. A '<' in the label would mix
        // with the added colour tags.
        var rich = cut > 0 && label.IndexOf('<') < 0;
        _tagText.supportRichText = rich;
        if (!rich) return label;
        return $"<color=#{MutedHex}>{label.Substring(0, cut)}</color>" +
               $"<color=#{FaintHex}> · </color>{label.Substring(cut + 3)}";
    }

    private void BuildTag()
    {
        var go = new GameObject("PositionTag", typeof(RectTransform));
        go.transform.SetParent(transform, false);
        _tag = (RectTransform)go.transform;
        _tag.anchorMin = _tag.anchorMax = new Vector2(1f, 0.5f);
        _tag.pivot = new Vector2(1f, 0.5f);

        var img = go.AddComponent<Image>();
        img.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(6f), FabricUI.SI(16f));
        img.type = Image.Type.Sliced;
        img.color = new Color(GUIHelper.ColSurface2.r, GUIHelper.ColSurface2.g, GUIHelper.ColSurface2.b, 0.96f);
        img.raycastTarget = false;
        FabricUI.AddBorder(go, GUIHelper.ColBorderHi, 6, 1);

        _tagGroup = go.AddComponent<CanvasGroup>();
        // The chip passes pointer events through so it never blocks the drag on the handle beneath
        // it.
        _tagGroup.blocksRaycasts = false;

        _tagText = KitParts.Label(go.transform, "", 14, GUIHelper.ColText, false);
        _tagText.alignment = TextAnchor.MiddleCenter;
        FabricUI.AddLayout(_tagText.gameObject, -1f, -1f, -1f, -1f, -1f, -1f, true);
        FabricUI.SetStretch(_tagText.rectTransform, FabricUI.S(10f), FabricUI.S(10f), 0f, 0f);
    }
}
