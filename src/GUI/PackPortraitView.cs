/*
 * Shows one pack's strip on a card as a RawImage anchored to the card's bottom-right corner. It
 * steps through the cells while the pointer is over the card and rests on the first cell
 * otherwise. Attach builds the image, adds or reuses the view and asks PackPortraits for the pack;
 * Update watches Version and swaps the texture when Get returns a different strip.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Stitchwork.GUI;

// A card's picture: it plays while the pointer is over the card, and it
// asks for its strip every frame, because a strip arrives while the card
// is still on screen and the built ones may be cleared at any time.

[DisallowMultipleComponent]
internal sealed class PackPortraitView : MonoBehaviour,
    IPointerEnterHandler, IPointerExitHandler
{
    private string _pack;
    private RawImage _img;
    private PackPortraits.Strip _strip;
    private float _height;
    private float _time;
    private bool _over;
    /// <summary>
    /// Starts at -1, which Version never equals, so the first Update always reads the strip.
    /// </summary>
    private int _seen = -1;
    /// <summary>
    /// Starts at -1 so the first computed frame always sets uvRect.
    /// </summary>
    private int _frame = -1;

    internal static void Attach(GameObject card, string packPath,
                                float height, Vector2 inset)
    {
        // Offset from the card's bottom-right corner, named by the sign
        // the anchoring below takes: -x puts the picture that far inside the
        // right edge, +y that far above the bottom.
        // Anchored to the card's own bottom-right corner and never moved
        // after that: a strip is as wide as its pose, the card is not. The
        // width grows to the left; the right edge stays where the inset
        // put it.
        GameObject go = new("Portrait", typeof(RectTransform));
        go.transform.SetParent(card.transform, false);
        FabricUI.AddLayout(go, -1f, -1f, -1f, -1f, -1f, -1f, true);
        RectTransform rt = (RectTransform)go.transform;
        rt.pivot = new Vector2(1f, 0f);
        rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
        rt.anchoredPosition = new Vector2(-inset.x, inset.y);
        RawImage img = go.AddComponent<RawImage>();
        img.raycastTarget = false;
        // Hidden until a strip is shown.
        img.enabled = false;

        PackPortraitView view = card.GetComponent<PackPortraitView>();
        if (view == null)
        {
            view = card.AddComponent<PackPortraitView>();
        }
        else if (view._img != null)
        {
            Destroy(view._img.gameObject);
        }
        view._pack = packPath;
        view._img = img;
        view._height = height;
        view._seen = -1;
        view._strip = null;
        PackPortraits.Want(packPath);
    }

    public void OnPointerEnter(PointerEventData e) => _over = true;

    public void OnPointerExit(PointerEventData e) => _over = false;

    /// <summary>
    /// A card disabled mid-hover may get no exit event, so hover is cleared here.
    /// </summary>
    private void OnDisable() => _over = false;

    // ------------------------------------------------- runs every frame ----

    private void Update()
    {
        if (_img == null)
        {
            return;
        }
        if (_seen != PackPortraits.Version)
        {
            // A strip finished or the built ones were cleared: this
            // card's strip is read again.
            _seen = PackPortraits.Version;
            PackPortraits.Strip s = PackPortraits.Get(_pack);
            if (!ReferenceEquals(s, _strip))
            {
                Show(s);
            }
        }
        if (_strip == null)
        {
            return;
        }
        // Time falls back to zero when the pointer leaves, so each hover starts at the first
        // frame.
        _time = _over ? _time + Time.unscaledDeltaTime : 0f;
        // For example, at 12 fps with 8 frames, 1.0 s of hover gives (int)12 % 8 = frame 4.
        int frame = _over
            ? (int)(_time * _strip.Fps) % _strip.Frames
            : 0;
        if (frame == _frame)
        {
            return;
        }
        _frame = frame;
        // Frame 4 of 8 shows x from 0.5 with a width of 0.125.
        _img.uvRect = new Rect((float)frame / _strip.Frames, 0f,
                               1f / _strip.Frames, 1f);
    }

    private void Show(PackPortraits.Strip strip)
    {
        _strip = strip;
        _frame = -1;
        _img.enabled = strip != null;
        if (strip == null)
        {
            _img.texture = null;
            return;
        }
        _img.texture = strip.Tex;
        // The card keeps one height for every pack; the width follows
        // the strip's cell aspect.
        _img.rectTransform.sizeDelta = new Vector2(_height * strip.Aspect,
                                                   _height);
    }
}
