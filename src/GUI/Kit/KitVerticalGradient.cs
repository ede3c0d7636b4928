using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit
{
    /// <summary>
    /// Tints a graphic's vertices with a two-colour gradient, bottom to top or left to right,
    /// multiplied over their own colours.
    /// </summary>
    public sealed class KitVerticalGradient : BaseMeshEffect
    {
        /// <summary>
        /// White leaves vertex colours unchanged until Set is called.
        /// </summary>
        Color _top = Color.white;
        Color _bottom = Color.white;
        bool _horizontal;

        public void Set(Color top, Color bottom)
        {
            _top = top;
            _bottom = bottom;
            _horizontal = false;
            if (graphic != null) { graphic.SetVerticesDirty(); }
        }

        /// <summary>The same gradient, running left to right.</summary>
        public void SetHorizontal(Color left, Color right)
        {
            // Left is stored as the bottom colour, so t = 0 at the left edge gives the left
            // colour.
            _bottom = left;
            _top = right;
            _horizontal = true;
            if (graphic != null) { graphic.SetVerticesDirty(); }
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive() || vh.currentVertCount == 0) { return; }

            var r = ((RectTransform)transform).rect;
            var v = default(UIVertex);
            for (int i = 0; i < vh.currentVertCount; i++)
            {
                vh.PopulateUIVertex(ref v, i);
                float t = _horizontal
                    ? Mathf.InverseLerp(r.xMin, r.xMax, v.position.x)
                    : Mathf.InverseLerp(r.yMin, r.yMax, v.position.y);
                // The product includes alpha, so the gradient's alpha fades the graphic too.
                v.color = Color.Lerp(_bottom, _top, t) * (Color32)v.color;
                vh.SetUIVertex(v, i);
            }
        }
    }
}
