/*
 * A small pulsing mark that draws the eye to something new; it pulses while active.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit
{
    /// <summary>
    /// Builds an 8-unit square holding a rounded accent-coloured core, then each frame resets only
    /// the core's alpha, so the mark pulses whenever its object is active.
    /// </summary>
    public sealed class KitBlip : MonoBehaviour
    {
        private Image _core;

        public static KitBlip Create(Transform parent)
        {
            var go = new GameObject("Blip", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            FabricUI.AddLayout(go, FabricUI.S(8), FabricUI.S(8), FabricUI.S(8), FabricUI.S(8));
            var blip = go.AddComponent<KitBlip>();
            blip._core = KitParts.Layer(go.transform, "Core", FabricUI.CreateRoundedSprite(FabricUI.SI(4), FabricUI.SI(8)), GUIHelper.ColAccent);
            return blip;
        }

        private void Update()
        {
            // Alpha runs from 0.1 to 1 over a cycle of about 1.57 seconds of unscaled time, so a
            // paused game still pulses.
            float a = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 4f);
            var c = _core.color;
            _core.color = new Color(c.r, c.g, c.b, a);
        }
    }
}
