/*
 * A small round status mark: full, part-filled, empty, ringed or none, in a given colour.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit
{
    public enum KitDotState { None, Empty, Part, Full, Filled, Ringed }

    public sealed class KitDot : MonoBehaviour
    {
        private Image _fill, _ring;
        public KitDotState State { get; private set; }

        public static KitDot Create(Transform parent, float size = 8f)
        {
            var go = new GameObject("Dot", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            FabricUI.AddLayout(go, FabricUI.S(size), FabricUI.S(size), FabricUI.S(size), FabricUI.S(size));
            var dot = go.AddComponent<KitDot>();
            int px = Mathf.Max(2, FabricUI.SI(size));
            dot._ring = KitParts.Layer(go.transform, "Ring", FabricUI.CreateBorderSprite(px / 2, Mathf.Max(1, px / 6), px), GUIHelper.ColFaint);
            dot._fill = KitParts.Layer(go.transform, "Fill", FabricUI.CreateRoundedSprite(px / 2, px), GUIHelper.ColFaint);
            dot.Set(KitDotState.Empty, GUIHelper.ColFaint);
            return dot;
        }

        /// <summary>Full and Filled fill the dot, Part fills it at half strength, Empty and Ringed
        /// draw only its ring, None hides it.</summary>
        public KitDot Set(KitDotState state, Color color)
        {
            State = state;
            bool fill = state == KitDotState.Full || state == KitDotState.Filled || state == KitDotState.Part;
            _fill.enabled = fill;
            _fill.color = state == KitDotState.Part ? new Color(color.r, color.g, color.b, color.a * 0.5f) : color;
            _ring.enabled = state != KitDotState.None;
            _ring.color = color;
            return this;
        }
    }
}
