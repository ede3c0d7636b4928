using System;
using System.Collections.Generic;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit;

/// <summary>
/// A clip's playhead. With few frames there is a row of ticks. The current tick is lit and has a glow
/// behind it, and the tick under the pointer is muted. With many frames there is one dense track, with
/// a head at the current frame. Scrubbing either one calls `Seek(index)`.
/// </summary>
public sealed class KitFrameReadout : MonoBehaviour, IPointerDownHandler, IDragHandler
{
    /// <summary>
    /// Receives a zero-based frame index, always clamped to 0..count-1, and it never fires while
    /// there are no frames.
    /// </summary>
    public Action<int> Seek;

    private KitFit _fit;
    private Text _clip, _coll, _frame, _total;
    private RectTransform _ticks;                                 // the dense track, stretched under the row
    private RectTransform _dense;                                 // holds the head overlay
    private Image _head, _hoverHead;                              // accent / muted, moved rather than recoloured
    private bool _isDense;                            // re-checked as the track's width changes
    private readonly List<Image> _tickImages = new();
    private Image _glow;                                          // one behind the current tick (block cursor)
    /// <summary>
    /// Starts at -1 so the first Set always invalidates the fit, even for a total of 0.
    /// </summary>
    private int _fitTotal = -1;
    /// <summary>
    /// -1 means nothing is built yet, so the first Set always runs BuildTicks. _current and _hover
    /// use -1 for no frame.
    /// </summary>
    private int _count = -1;
    private int _current = -1;
    private int _hover = -1;

    /// <summary>A group too narrow to separate would draw one joined bar; dense, read the strip.</summary>
    private const float MinTick = 3f;
    private const float TickRowH = 24f;
    /// <summary>Horizontal inset of the tick track inside the row.</summary>
    private const float TickInset = 8f;

    public static KitFrameReadout Create(Transform parent)
    {
        var go = FabricUI.CreateVerticalGroup(parent, "FrameReadout", 2f,
            new RectOffset(FabricUI.SI(10f), FabricUI.SI(10f), FabricUI.SI(6f), FabricUI.SI(4f)));

        var bg = go.AddComponent<Image>();
        bg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(5f), FabricUI.SI(14f));
        bg.type = Image.Type.Sliced;
        bg.color = GUIHelper.ColTape;
        bg.raycastTarget = false;
        FabricUI.AddBorder(go, GUIHelper.ColBorder, 5);

        var inset = new GameObject("Inset", typeof(RectTransform));
        inset.transform.SetParent(go.transform, false);
        var lip = inset.AddComponent<Image>();
        lip.sprite = KitSprites.InnerShadow(FabricUI.SI(5f), Mathf.Max(1, FabricUI.SI(2f)), Mathf.Max(1, FabricUI.SI(3f)), 0);
        lip.type = Image.Type.Sliced;
        lip.color = new Color(0, 0, 0, 0.5f);
        lip.raycastTarget = false;
        FabricUI.AddLayout(inset, -1, -1, -1, -1, -1, -1, true);
        FabricUI.SetStretch((RectTransform)inset.transform, 0, 0, 0, 0);

        var who = go.AddComponent<KitFrameReadout>();

        // the indicator row first (StitchworkUI.jsx 1446-1453): the clip name, the collection after
        // it, FRAME, the current frame at 20px and /total
        var top = FabricUI.CreateHorizontalGroup(go.transform, "Top", 0f, null);
        top.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.LowerLeft;
        who._clip = KitParts.Label(top.transform, "CLIP_NAME", 16, GUIHelper.ColText, false);
        who._coll = KitParts.Label(top.transform, "", 13, GUIHelper.ColFaint, false);
        FabricUI.AddLayout(who._coll.gameObject, -1, -1, -1, -1, 1, -1, false);
        var keep = KitParts.Label(top.transform, Loc.T("FRAME"), 13, GUIHelper.ColFaint, false);
        KitLetterSpacing.Set(keep, 0.08f);
        var keepW = keep.preferredWidth + FabricUI.S(11.2f);
        FabricUI.AddLayout(keep.gameObject, keepW, -1, keepW, -1, -1, -1, false);
        who._frame = KitParts.Label(top.transform, "CURRENT_FRAME", 20, GUIHelper.ColText, false);
        who._frame.fontStyle = FontStyle.Bold;
        who._total = KitParts.Label(top.transform, "TOTAL_FRAMES", 16, GUIHelper.ColFaint, false);

        who._fit = KitFit.On(top)
            .Add(who._clip, 0)
            .Add(who._coll, 40);

        // the tick row; scrubbing anywhere on it fires Seek (the pointer lives on a transparent hit
        // image)
        var row = new GameObject("Ticks", typeof(RectTransform));
        row.transform.SetParent(go.transform, false);
        FabricUI.AddLayout(row, -1, FabricUI.S(TickRowH), -1, FabricUI.S(TickRowH), -1, -1, false);
        row.AddComponent<Image>().color = Color.clear;
        var tickHit = row.AddComponent<KitFrameReadoutHit>();
        tickHit.Owner = who;
        var strip = FabricUI.CreateHorizontalGroup(row.transform, "Row", 2f, null);
        strip.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = true;
        who._ticks = (RectTransform)strip.transform;
        FabricUI.SetStretch(who._ticks, 0, 0, FabricUI.S(TickInset), FabricUI.S(TickInset));

        // the dense presentation, one rounded slot with a head at the current frame and a muted
        // one under the pointer; both overlay the track the ticks would have filled
        var dense = new GameObject("Dense", typeof(RectTransform));
        dense.transform.SetParent(row.transform, false);
        who._dense = (RectTransform)dense.transform;
        FabricUI.SetStretch(who._dense, 0, 0, FabricUI.S(TickInset), FabricUI.S(TickInset));
        var slot = FabricUI.CreateRoundedSprite(FabricUI.SI(1f), FabricUI.SI(4f));
        KitParts.Layer(who._dense, "Track", slot, GUIHelper.ColBorderHi, true);
        who._hoverHead = KitParts.Layer(who._dense, "Hover", slot, GUIHelper.ColMuted, true);
        who._head = KitParts.Layer(who._dense, "Head", slot, GUIHelper.ColText, true);
        dense.SetActive(false);

        var glow = new GameObject("Glow", typeof(RectTransform));
        glow.transform.SetParent(row.transform, false);
        glow.transform.SetAsFirstSibling();
        who._glow = glow.AddComponent<Image>();
        who._glow.sprite = KitSprites.Glow(FabricUI.SI(TickRowH));
        who._glow.color = new Color(1, 1, 1, 0.35f);
        who._glow.raycastTarget = false;
        glow.SetActive(false);

        return who;
    }

    /// <summary>Crossover: ticks while they can still be told apart.</summary>
    private bool DenseFor(int total)
    {
        var width = _ticks.rect.width;
        if (width < 1)
        {
            // A non-positive total still returns false here.
            return total > 40;   // not laid out yet; a guess the next frame's size corrects
        }

        // This is the width left per tick once the gaps between ticks are taken out. With a
        // 200-wide track, a gap of 2 and a minimum of 3, 50 frames leave (200 - 98) / 50 = 2.04
        // each, so the track goes dense. 40 frames leave 3.05 each, so they stay ticks.
        return total > 0 && (width - FabricUI.S(2f) * (total - 1)) / total < FabricUI.S(MinTick);
    }

    private void PlaceHead(Image head, int i)
    {
        // Any index outside 0.._count-1 hides the head. This is how a hover of -1, or a hover on
        // the current frame, disappears.
        var on = i >= 0 && i < _count;
        head.gameObject.SetActive(on);
        if (!on)
        {
            return;
        }
        var r = head.rectTransform;
        // The track is cut into _count equal slots and the head's anchors span slot i. _count is
        // at least 1 here, because i lies in 0.._count-1.
        r.anchorMin = new Vector2((float)i / _count, 0);
        r.anchorMax = new Vector2((float)(i + 1) / _count, 1);
        // a head at least 2px wide, however narrow its slot
        var slot = _dense.rect.width / _count;
        // With a 120-wide track and 200 frames, each slot is 0.6 wide. pad is then (2 - 0.6) / 2 =
        // 0.7 on each side, so the head is 2 wide. Slots already 2 or wider get no pad.
        var pad = Mathf.Max(0f, FabricUI.S(2f) - slot) * 0.5f;
        r.offsetMin = new Vector2(-pad, 0);
        r.offsetMax = new Vector2(pad, 0);
    }

    public void Set(string clip, string collection, int frame, int total)
    {
        // The shown frame is one-based and padded to two digits, so frame 4 shows "05" and frame
        // 122 shows "123". A total of 0 shows "--".
        _frame.text = total > 0 ? (frame + 1).ToString("00") : "--";
        _total.text = "/" + total.ToString("00");
        _fit.Set(_clip, clip);
        _fit.Set(_coll, string.IsNullOrEmpty(collection) ? "" : "  " + collection);
        // The fit is recomputed only when the total changes, not on every frame update.
        if (total != _fitTotal)
        {
            _fitTotal = total;
            _fit.Invalidate();
        }

        // A rebuild happens when the frame count changes, or when the current width has moved the
        // track across the dense threshold.
        if (total != _count || DenseFor(total) != _isDense)
        {
            BuildTicks(total);
        }
        // _current is stored after any rebuild, so Paint colours the new ticks and not the
        // destroyed ones.
        _current = frame;
        Paint();
    }

    private void BuildTicks(int total)
    {
        _count = total;
        // Destroy only takes effect at the end of the frame. Clearing the list at once keeps Paint
        // and LateUpdate off the old ticks.
        foreach (var img in _tickImages)
        {
            Destroy(img.gameObject);
        }
        _tickImages.Clear();

        _isDense = DenseFor(total);
        _dense.gameObject.SetActive(_isDense);
        _ticks.gameObject.SetActive(!_isDense);
        // A dense track keeps no tick images, so the tick loop in Paint does nothing then.
        if (_isDense)
        {
            return;
        }

        // One sprite is shared by every tick of this build.
        var sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(1f), FabricUI.SI(4f));
        for (int i = 0; i < total; i++)
        {
            var tick = new GameObject("Tick", typeof(RectTransform));
            tick.transform.SetParent(_ticks, false);
            var img = tick.AddComponent<Image>();
            img.sprite = sprite;
            img.type = Image.Type.Sliced;
            img.raycastTarget = false;
            FabricUI.AddLayout(tick, 0, -1, -1, -1, 1, -1, false);
            _tickImages.Add(img);
        }
    }

    private void Paint()
    {
        if (_isDense)
        {
            PlaceHead(_head, _current);
            // When the pointer is over the current frame, the muted head is hidden rather than
            // drawn over the lit one.
            PlaceHead(_hoverHead, _hover == _current ? -1 : _hover);
        }

        for (int i = 0; i < _tickImages.Count; i++)
        {
            // The current frame wins over hover. Every other tick falls back to the border colour.
            _tickImages[i].color = i == _current ? GUIHelper.ColText
                : i == _hover ? GUIHelper.ColMuted : GUIHelper.ColBorderHi;
        }

        // The glow shows only when the current frame names a real tick or dense slot.
        var under = _current >= 0 && _current < (_isDense ? _count : _tickImages.Count);
        _glow.gameObject.SetActive(under);
    }

    private void LateUpdate()
    {
        // The hover is polled every frame, so the muted tick follows the pointer even when no
        // button is held.
        var under = TickAt(Input.mousePosition);
        if (under != _hover)
        {
            _hover = under;
            Paint();
        }
        // Set checks density only when it is called, so a track that gets laid out or resized
        // between calls is re-checked here.
        if (_count > 0 && DenseFor(_count) != _isDense)
        {
            BuildTicks(_count);
            Paint();
        }
        // This bounds check comes before indexing _tickImages, which is empty when the track is
        // dense.
        if (_current < 0 || _current >= (_isDense ? _count : _tickImages.Count))
        {
            return;
        }
        var head = _isDense ? _head.rectTransform : _tickImages[_current].rectTransform;
        var g = _glow.rectTransform;
        // The glow follows its head every frame, because layout can move the ticks after they are
        // built. It is 16 wider than the head and as tall as the row.
        g.position = head.position;
        g.sizeDelta = new Vector2(head.rect.width + FabricUI.S(16f), FabricUI.S(TickRowH));
    }

    private int TickAt(Vector2 screen)
    {
        // Hover counts anywhere over the whole row, insets included, while the index maps across
        // the inset track. A pointer over an inset therefore clamps to the first or last frame.
        var area = (RectTransform)_ticks.parent;
        if (_count <= 0 || !RectTransformUtility.RectangleContainsScreenPoint(area, screen, null))
        {
            return -1;
        }
        // A null camera is what RectTransformUtility expects for a Screen Space Overlay canvas.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(_ticks, screen, null, out var local);
        // With a track from -100 to 100, a pointer at x 0 over 10 frames gives 0.5 * 10 = frame 5.
        // At the right edge it gives 10, which clamps to 9.
        return Mathf.Clamp(Mathf.FloorToInt(Mathf.InverseLerp(_ticks.rect.xMin, _ticks.rect.xMax, local.x) * _count), 0, _count - 1);
    }

    public void OnPointerDown(PointerEventData e) => Scrub(e.position);
    public void OnDrag(PointerEventData e) => Scrub(e.position);

    internal void Scrub(Vector2 screen)
    {
        // With no frames, the clamp range would be 0..-1, so nothing is sent.
        if (_count <= 0)
        {
            return;
        }
        RectTransformUtility.ScreenPointToLocalPointInRectangle(_ticks, screen, null, out var local);
        // This is the same mapping as TickAt, but without the containment test, so a drag past
        // either end keeps seeking the first or last frame. Seek can fire many times with the same
        // index during one drag.
        var i = Mathf.Clamp(Mathf.FloorToInt(Mathf.InverseLerp(_ticks.rect.xMin, _ticks.rect.xMax, local.x) * _count), 0, _count - 1);
        Seek?.Invoke(i);
    }
}

/// <summary>The tick row's transparent drag target; it hands the pointer on to its readout.</summary>
internal sealed class KitFrameReadoutHit : MonoBehaviour, IPointerDownHandler, IBeginDragHandler, IDragHandler
{
    /// <summary>
    /// Set by KitFrameReadout.Create. Every handler below assumes it is not null.
    /// </summary>
    public KitFrameReadout Owner;

    public void OnPointerDown(PointerEventData e) => Owner.Scrub(e.position);
    public void OnBeginDrag(PointerEventData e) => Owner.Scrub(e.position);
    public void OnDrag(PointerEventData e) => Owner.Scrub(e.position);
}
