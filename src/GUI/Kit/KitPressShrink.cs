using UnityEngine.EventSystems;

namespace Stitchwork.GUI.Kit
{
    /// <summary>
    /// Click reaction: on a left press the element shrinks to 95% over .06 s, and on release or
    /// pointer exit it grows back over .12 s. Skipped when reduced motion is on.
    /// </summary>
    [UnityEngine.DisallowMultipleComponent]
    public sealed class KitPressShrink : UnityEngine.MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
    {
        public const float Pressed = 0.95f;
        public const float DownSeconds = 0.06f;
        public const float BackSeconds = 0.12f;

        /// <summary>Whether the element should react at all; when null it always does.</summary>
        public System.Func<bool> Live;

        private KitValue _scale;

        /// <summary>Attaches once and returns the component.</summary>
        public static KitPressShrink Attach(UnityEngine.GameObject go)
        {
            var existing = go.GetComponent<KitPressShrink>();
            if (existing != null) return existing;
            return go.AddComponent<KitPressShrink>();
        }

        public void OnPointerDown(PointerEventData e)
        {
            // Right clicks and reduced motion do nothing and create no tween.
            if (e.button != PointerEventData.InputButton.Left || KitTween.ReducedMotion) return;
            if (Live != null && !Live()) return;

            // Created on the first press, starting at full size, so elements never pressed hold no
            // tween.
            if (_scale == null)
                _scale = new KitValue(1f, v => { if (this != null) transform.localScale = new UnityEngine.Vector3(v, v, 1f); });

            _scale.To(Pressed, DownSeconds, KitEase.Out, 0f);
        }

        public void OnPointerUp(PointerEventData e) => Release();
        public void OnPointerExit(PointerEventData e) => Release();

        private void Release()
        {
            // Does nothing if the element was never pressed.
            _scale?.To(1f, BackSeconds, KitEase.Out, 0f);
        }

        private void OnDisable()
        {
            // An element disabled mid-press comes back at full size.
            _scale?.Snap(1f);
        }
    }
}
