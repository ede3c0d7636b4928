/*
 * Builds a clickable picker plate: a rounded, bordered horizontal row holding a label and a
 * chevron icon. Its fill colour swaps on hover, and a click runs the given callback.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit
{
    // A picker plate: label, chevron and a click callback.
    public sealed class KitPick
    {
        public RectTransform Rect { get; private set; }
        public Text Label { get; private set; }
        private Image _fill;
        private static readonly Color Hover = new Color(0.204f, 0.204f, 0.22f, 1f);

        /// One host row's worth of height, from the row's own scale.
        public static float Chrome => FabricUI.S(34);

        /// <summary>
        /// Adds layout sizing to the plate and returns the same picker for chaining. When floor is
        /// set, the width is passed again in the slot that is otherwise 0.
        /// </summary>
        public KitPick Column(float preferredWidth, bool floor = false)
        {
            FabricUI.AddLayout(Rect.gameObject, preferredWidth, -1, floor ? preferredWidth : 0, -1, 1, -1, false);
            return this;
        }

        /// Builds the picker plate.
        public static KitPick Create(Transform parent, string name, string label, System.Action onClick, string tooltip = null)
        {
            var p = new KitPick();
            // Padding is 8 on the left and 6 on the right, in scaled units, with children centred
            // vertically.
            var g = FabricUI.CreateHorizontalGroup(parent, name, 4f, new RectOffset(FabricUI.SI(8), FabricUI.SI(6), 0, 0));
            ((HorizontalLayoutGroup)g.GetComponent<HorizontalLayoutGroup>()).childAlignment = TextAnchor.MiddleLeft;
            FabricUI.AddLayout(g, 0, FabricUI.S(28), 0, FabricUI.S(28), 1, -1, false);
            p.Rect = g.transform as RectTransform;
            p._fill = g.AddComponent<Image>();
            p._fill.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(4), FabricUI.SI(12));
            p._fill.type = Image.Type.Sliced;
            p._fill.color = GUIHelper.ColSurface2;
            FabricUI.AddBorder(g, GUIHelper.ColBorderHi);
            p.Label = KitParts.Label(g.transform, label, 14, GUIHelper.ColText);
            KitParts.Clip(p.Label);
            FabricUI.AddLayout(p.Label.gameObject, 0, FabricUI.S(18), 0, -1, 1, -1, false);
            KitParts.Icon(g.transform, "chevron-down", GUIHelper.ColMuted, 16);
            // The hover callback swaps between the Hover colour and the base surface colour. It
            // skips the change if the image has been destroyed.
            var hi = p._fill;
            var c = g.AddComponent<KitClickable>();
            c.Click = onClick;
            c.Hover = on => { if (hi != null) hi.color = on ? Hover : GUIHelper.ColSurface2; };
            // A tooltip is attached only for a non-empty string.
            if (!string.IsNullOrEmpty(tooltip)) KitTip.Set(g, tooltip);
            return p;
        }
    }
}
