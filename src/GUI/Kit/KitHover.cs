using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit
{
    /// <summary>
    /// Hover and press feedback: a white wash on pointer enter, a dark one on press, in place of the
    /// selectable's own colour transition.
    /// </summary>
    [DisallowMultipleComponent]
    public class KitHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        public static readonly Color HoverTint = new Color(1f, 1f, 1f, 0.08f);
        public static readonly Color PressTint = new Color(0f, 0f, 0f, 0.18f);

        private Image _overlay;
        private Selectable _selectable;
        private bool _over, _down;
        private KitPressState _state;

        /// <summary>Attaches once and returns the component; adds a stretched overlay image as the first child.</summary>
        public static KitHover Attach(GameObject go)
        {
            // A second Attach returns the existing component instead of adding another overlay.
            var existing = go.GetComponent<KitHover>();
            if (existing != null) return existing;

            var src = go.GetComponent<Image>();

            var ov = new GameObject(go.name + "_Hover", typeof(RectTransform));
            ov.transform.SetParent(go.transform, false);
            // As the first child, the wash draws over the element's own image but under its
            // content.
            ov.transform.SetAsFirstSibling();
            var img = ov.AddComponent<Image>();
            // Copying the sprite and type keeps the wash the same shape as the element.
            if (src != null) { img.sprite = src.sprite; img.type = src.type; }
            // The overlay must not catch pointer events meant for the element itself.
            img.raycastTarget = false;
            // Hidden until the pointer gives it a tint.
            img.enabled = false;

            var r = ov.GetComponent<RectTransform>();
            FabricUI.SetStretch(r, 0, 0, 0, 0);
            FabricUI.AddLayout(ov, -1, -1, -1, -1, -1, -1, true);

            var hover = go.AddComponent<KitHover>();
            hover._overlay = img;
            hover._selectable = go.GetComponent<Selectable>();
            // Turns off the selectable's own colour change so it does not stack with the wash.
            if (hover._selectable != null)
                hover._selectable.transition = Selectable.Transition.None;

            // 60 ms in, 180 ms out.
            hover._state = new KitPressState(s =>
            {
                // The tween can outlive the overlay image.
                if (img == null) return;
                // Near zero the image is switched off rather than drawn fully transparent.
                img.enabled = s > 0.001f;
                img.color = KitPressState.Wash(s);
            });

            return hover;
        }

        public void OnPointerEnter(PointerEventData e) { _over = true; Refresh(); }
        /// <summary>
        /// Leaving also clears the press, so dragging off a held element does not stay dark.
        /// </summary>
        public void OnPointerExit(PointerEventData e) { _over = false; _down = false; Refresh(); }
        /// <summary>
        /// Only a left press darkens.
        /// </summary>
        public void OnPointerDown(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) { _down = true; Refresh(); } }
        public void OnPointerUp(PointerEventData e) { _down = false; Refresh(); }

        /// <summary>
        /// A re-enabled element starts idle rather than mid-fade.
        /// </summary>
        private void OnDisable() { _over = false; _down = false; _state?.Snap(); }

        private void Refresh()
        {
            // Null when the component was added without Attach.
            if (_state == null) return;
            // Disabled elements show no feedback.
            bool live = _selectable == null || _selectable.IsInteractable();
            _state.Set(live && _over, live && _down);
        }
    }

    /// <summary>
    /// The press feedback's value over one tween, so the wash and anything else reading it follow
    /// the same curve and finish on the same frame.
    /// </summary>
    public sealed class KitPressState
    {
        public const float InSeconds = 0.06f;
        public const float OutSeconds = 0.18f;

        private readonly KitValue _v;

        public KitPressState(System.Action<float> apply)
        {
            _v = new KitValue(0f, apply);
        }

        /// <summary>0 idle, 1 hover, 2 pressed.</summary>
        public float Value { get { return _v.Value; } }

        public void Set(bool over, bool down)
        {
            // A press outranks hover.
            float s = down ? 2f : over ? 1f : 0f;
            // Any nonzero target, including press back to hover, uses the fast time; only the
            // return to idle is slow.
            _v.To(s, s > 0f ? InSeconds : OutSeconds, KitEase.Out, 0f);
        }

        public void Snap()
        {
            _v.Snap(0f);
        }

        /// <summary>The wash for a value: the hover tint fading out as the press tint fades in.</summary>
        public static Color Wash(float s)
        {
            // For example, 0.5 gives white at alpha 0.04, and 1.5 gives the halfway mix: grey 0.5
            // at alpha 0.13.
            return s <= 1f
                ? new Color(1f, 1f, 1f, KitHover.HoverTint.a * Mathf.Max(0f, s))
                : Color.Lerp(KitHover.HoverTint, KitHover.PressTint, s - 1f);
        }
    }
}
