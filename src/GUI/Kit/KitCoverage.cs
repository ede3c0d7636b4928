/*
 * The coverage bar of a clip row in the animation editor: how many of a clip's frames have a
 * replacement, as a filled share of a thin track. Set fills it; Root carries the row's tooltip.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit
{
    internal sealed class KitCoverage
    {
        public GameObject Root { get; private set; }
        private RectTransform _fill;
        private Image _fillImage;

        public static KitCoverage Create(Transform parent)
        {
            var root = new GameObject("KitCoverage", typeof(RectTransform));
            root.transform.SetParent(parent, false);
            FabricUI.AddLayout(root, FabricUI.S(48f), FabricUI.S(6f), FabricUI.S(48f), FabricUI.S(6f));
            // The track takes the pointer, so the row's tooltip shows over the bar.
            root.AddComponent<Image>().color = GUIHelper.ColBorder;
            var fill = new GameObject("Fill", typeof(RectTransform));
            fill.transform.SetParent(root.transform, false);
            var image = fill.AddComponent<Image>();
            image.raycastTarget = false;
            var rt = (RectTransform)fill.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = new Vector2(0f, 1f);
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return new KitCoverage { Root = root, _fill = rt, _fillImage = image };
        }

        /// <summary>Fills <paramref name="covered"/> of <paramref name="total"/>; an empty clip shows an empty track.</summary>
        public void Set(int covered, int total)
        {
            float share = total > 0 ? Mathf.Clamp01((float)covered / total) : 0f;
            _fill.anchorMax = new Vector2(share, 1f);
            _fillImage.color = share >= 1f ? GUIHelper.ColConfirm : GUIHelper.ColAccent;
        }
    }
}
