using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit
{
    /// <summary>
    /// A vertical stack that shrinks the children that OPT IN (<c>flexibleHeight</c>) when the
    /// measured height does not fit - and only those.
    /// </summary>
    /// <remarks>
    /// Everything else keeps its preferred height. When all children fit, the base vertical
    /// layout runs unchanged; otherwise the flexible children share the room that is left in
    /// proportion to their preferred heights, never below their minimum.
    /// </remarks>
    public sealed class KitColumnLayout : VerticalLayoutGroup
    {
        public override void SetLayoutVertical()
        {
            var rects = rectChildren;
            // The space available for children, padding excluded.
            float avail   = rectTransform.rect.height - padding.vertical;
            // Total spacing across n-1 gaps; with no children it stays zero.
            float spacing = this.spacing * Mathf.Max(0, rects.Count - 1);

            float fixedH = 0f, flexTotal = 0f;
            foreach (RectTransform rt in rects)
            {
                float h = LayoutUtility.GetPreferredHeight(rt);
                // Children with a flexible height above zero are the only ones that shrink.
                if (LayoutUtility.GetFlexibleHeight(rt) > 0f) flexTotal += h; else fixedH += h;
            }

            // The half-pixel slack stops rounding from forcing the shrink path when the children
            // just fit.
            if (fixedH + flexTotal + spacing <= avail + 0.5f) { base.SetLayoutVertical(); return; }

            // The height left for flexible children once fixed children and gaps are taken.
            float room = Mathf.Max(0f, avail - fixedH - spacing);
            float y = padding.top;
            foreach (RectTransform rt in rects)
            {
                float h = LayoutUtility.GetPreferredHeight(rt);
                float ch = LayoutUtility.GetFlexibleHeight(rt) > 0f
                         ? Mathf.Max(LayoutUtility.GetMinHeight(rt), flexTotal > 0f ? room * h / flexTotal : 0f)
                         : h;
                SetChildAlongAxis(rt, 1, y, ch);
                y += ch + this.spacing;
            }
        }
    }
}
