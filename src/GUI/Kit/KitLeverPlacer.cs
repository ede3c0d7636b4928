using UnityEngine;

namespace Stitchwork.GUI.Kit
{
    /// <summary>The reset hangs off a fraction of the track, which is only known once the lever has been laid out.</summary>
    internal sealed class KitLeverPlacer : MonoBehaviour
    {
        public KitLever Lever;
        /// <summary>
        /// Starts at -1 so the first frame always places, even at width 0.
        /// </summary>
        private float _w = -1f;
        private void LateUpdate()
        {
            // Only re-place when the width has changed.
            var w = ((RectTransform)transform).rect.width;
            // Changes under half a pixel are ignored, so small layout jitter does not re-place
            // every frame.
            if (Mathf.Abs(w - _w) < 0.5f) return;
            _w = w;
            Lever.Place();
        }
    }
}
