/*
 * A vertical layout group that, when its children's preferred heights plus spacing overflow the
 * available height, places them itself and shrinks only the flexible children.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Stitchwork.Util;

namespace Stitchwork.GUI.Kit
{
    /// <summary>
    /// A fit-first vertical group: when the natural heights do not fit, the children
    /// that are flexible absorb the whole difference (down to their minimum height),
    /// so the fixed children keep their preferred heights.
    /// </summary>
    internal sealed class KitColumnLayout : VerticalLayoutGroup
    {
        public override void SetLayoutVertical()
        {
            List<RectTransform> list = this.rectChildren;
            float avail = base.rectTransform.rect.height - base.padding.vertical;
            float gaps = base.spacing * UnityEngine.Mathf.Max(0, list.Count - 1);
            float fixedSum = 0f;
            float flexSum = 0f;
            foreach (RectTransform child in list)
            {
                float preferred = LayoutUtility.GetPreferredHeight(child);
                if (LayoutUtility.GetFlexibleHeight(child) > 0f)
                {
                    flexSum += preferred;
                }
                else
                {
                    fixedSum += preferred;
                }
            }
            // The half-unit tolerance keeps rounding noise from triggering the shrink path.
            if (fixedSum + flexSum + gaps <= avail + 0.5f)
            {
                // Every child fits with room over, so the base keeps the remainder
                // split by flex weight: the lists grow into it.
                base.SetLayoutVertical();
                return;
            }
            // Height left for the flexible children, shared in proportion to their preferred
            // heights but never below their minimums. Example: 300 available, fixed 200 and gaps
            // 20 leave 80, so flexible children preferring 100 and 50 get 53.3 and 26.7.
            float fill = UnityEngine.Mathf.Max(0f, avail - fixedSum - gaps);
            // Children stack from the top padding, ignoring childAlignment; if minimum heights
            // still exceed the space, the column runs past the bottom.
            float y = this.padding.top;
            foreach (RectTransform child2 in list)
            {
                float preferred = LayoutUtility.GetPreferredHeight(child2);
                float height = LayoutUtility.GetFlexibleHeight(child2) > 0f
                    ? UnityEngine.Mathf.Max(LayoutUtility.GetMinHeight(child2),
                        flexSum > 0f ? fill * preferred / flexSum : 0f)
                    : preferred;
                base.SetChildAlongAxis(child2, 1, y, height);
                y += height + base.spacing;
            }
        }
    }
}
