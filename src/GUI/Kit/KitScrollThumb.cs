/*
 * Takes over the ScrollRect's vertical scrollbar handling. Attach wires the bar so that it writes
 * the scroll position. Each LateUpdate then measures content against viewport: when the content
 * overflows, it shows the bar and narrows the viewport by the gap, and when it fits, it hides the
 * bar and restores the width. KitScrollPress on the bar reports presses back through Pressed.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit;

/// <summary>
/// The Kit scrollbar: a bar on the right edge of the viewport that is shown only while the content
/// is taller than the viewport. It is sized here and writes
/// <see cref="ScrollRect.verticalNormalizedPosition"/> through its <c>onValueChanged</c>.
/// </summary>
internal sealed class KitScrollThumb : MonoBehaviour
{
    private ScrollRect _scroll;
    private RectTransform _viewport;
    private RectTransform _track;
    private float _gap;
    /// <summary>
    /// Starts true, so the first frame in which the content fits hides the bar and gives the strip
    /// back; while the content overflows from the start, the viewport offset is left as built.
    /// </summary>
    private bool _shown = true;

    private const float MinLengthBase = 32f;

    /// <summary>The scrollbar this component drives.</summary>
    public Scrollbar Bar { get; private set; }

    /// <summary>True while the scrollbar is held down.</summary>
    public bool Pressed { get; internal set; }

    internal static KitScrollThumb Attach(ScrollRect scroll, Scrollbar bar, RectTransform viewport, float gap)
    {
        var thumb = scroll.gameObject.AddComponent<KitScrollThumb>();
        thumb._scroll = scroll;
        thumb.Bar = bar;
        thumb._viewport = viewport;
        thumb._track = (RectTransform)bar.transform;
        thumb._gap = gap;

        // The ScrollRect no longer drives the bar; the bar writes the scroll position instead.
        scroll.verticalScrollbar = null;
        bar.onValueChanged.AddListener(v => scroll.verticalNormalizedPosition = v);
        bar.gameObject.AddComponent<KitScrollPress>().Thumb = thumb;
        return thumb;
    }

    /// <summary>Shows it, sizes it and tracks the scroll position while the content is taller than the viewport, reserving the gap; hides it and frees the strip otherwise.</summary>
    private void LateUpdate()
    {
        float contentH = _scroll.content.rect.height;
        float viewportH = _viewport.rect.height;
        // The half-pixel tolerance keeps rounding noise from toggling the bar: content 300.3 high
        // in a viewport 300 high counts as fitting.
        bool needs = contentH > viewportH + 0.5f;
        if (needs != _shown)
        {
            _shown = needs;
            Bar.gameObject.SetActive(needs);
            var om = _viewport.offsetMax;
            _viewport.offsetMax = new Vector2(needs ? -_gap : 0f, om.y);
        }
        if (!needs)
        {
            // A hidden bar cannot be dragged, so any press flag is cleared on every frame it stays
            // hidden.
            Pressed = false;
            return;
        }
        // The handle never gets shorter than the scaled minimum length.
        float trackH = _track.rect.height;
        // Example: if FabricUI.S(MinLengthBase) gives 32 and the track is 400 high, minSize is
        // 0.08, so content 25 times the viewport height (ratio 0.04) still gets a 0.08 handle; a
        // zero-height track skips the division.
        float minSize = trackH > 0f ? Mathf.Min(1f, FabricUI.S(MinLengthBase) / trackH) : 0f;
        Bar.size = Mathf.Max(viewportH / contentH, minSize);
        // Without notify, syncing the bar to the scroll position does not fire onValueChanged and
        // write the same value back.
        Bar.SetValueWithoutNotify(_scroll.verticalNormalizedPosition);
    }
}

/// <summary>Sets <see cref="KitScrollThumb.Pressed"/> while the scrollbar is pressed; release or disabling ends it.</summary>
internal sealed class KitScrollPress : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    internal KitScrollThumb Thumb;
    public void OnPointerDown(PointerEventData e) { if (Thumb != null) Thumb.Pressed = true; }
    public void OnPointerUp(PointerEventData e) { if (Thumb != null) Thumb.Pressed = false; }
    /// <summary>
    /// Hiding the bar disables this object before any pointer-up can arrive, so the press is ended
    /// here instead of staying set.
    /// </summary>
    private void OnDisable() { if (Thumb != null) Thumb.Pressed = false; }
}
