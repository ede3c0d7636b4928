/*
 * Draws a small bar chart of recent frame times into a 120-by-44 texture, which a child RawImage
 * shows. Create builds the object tree and the buffers. Update then redraws at most four times a
 * second from the frames DevProfiler copies out, filling a pixel buffer that is uploaded whole
 * each time.
 */
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Pillars
{
    // The frame-time graph: one column per recorded frame, coloured by its time (accent for a spike),
    // capped at 50 ms, with a dashed line at the 60 FPS frame time.
    internal sealed class FrameGraph : MonoBehaviour
    {
        /// <summary>
        /// Used as the texture's row count and, passed through FabricUI.S, as the layout height.
        /// </summary>
        private const int H = 44;                       // plot height in pixels
        private const float MaxMs = 50f;                // clip ceiling
        private const float TargetMs = 16.667f;         // the 60 FPS line

        private Texture2D _tex;
        private Color32[] _px;
        private float[] _ms;
        private bool[] _spike;
        private float _next;

        public static FrameGraph Create(Transform parent)
        {
            GameObject go = new GameObject("FrameGraph", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            FabricUI.AddLayout(go, -1f, FabricUI.S(H), -1f, FabricUI.S(H), -1f, -1f, false);

            Image bg = go.AddComponent<Image>();
            bg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(3f), FabricUI.SI(8f));
            bg.type = Image.Type.Sliced;
            bg.color = new Color(0.141f, 0.141f, 0.149f, 1f);
            bg.raycastTarget = false;

            FrameGraph fg = go.AddComponent<FrameGraph>();
            // One column per frame, so the width is also how many frames fit; Redraw reads it back
            // from _tex.width.
            const int n = 120;
            fg._tex = new Texture2D(n, H, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontUnloadUnusedAsset };
            fg._tex.filterMode = FilterMode.Point;          // columns stay sharp when scaled
            fg._tex.wrapMode = TextureWrapMode.Clamp;
            fg._px = new Color32[n * H];
            fg._ms = new float[n];
            fg._spike = new bool[n];

            GameObject barsGo = new GameObject("Bars", typeof(RectTransform));
            barsGo.transform.SetParent(go.transform, false);
            RawImage img = barsGo.AddComponent<RawImage>();
            img.texture = fg._tex;
            img.raycastTarget = false;
            FabricUI.SetStretch((RectTransform)barsGo.transform, FabricUI.S(3f), FabricUI.S(3f),
                FabricUI.S(2f), FabricUI.S(2f));
            return fg;
        }

        private void Update()
        {
            // _next starts at zero, so the first Update redraws at once.
            if (Time.unscaledTime < _next)
            {
                return;
            }
            _next = Time.unscaledTime + 0.25f;          // four updates a second
            Redraw();
        }

        private void Redraw()
        {
            int n = _tex.width;
            System.Array.Clear(_px, 0, _px.Length);     // transparent
            int k = DevProfiler.CopyFrames(_ms, _spike);
            for (int i = 0; i < k; i++)
            {
                // Frames are right-aligned. With k = 30 they fill columns 90 to 119, and the left
                // 90 stay clear.
                int col = n - k + i;
                float v = _ms[i];
                Color32 c = _spike[i] ? (Color32)GUIHelper.ColAccent : v <= 18f ? (Color32)GUIHelper.ColConfirm
                    : v <= 33f ? (Color32)GUIHelper.ColWarn : (Color32)GUIHelper.ColDanger;
                // Maps 0 to 50 ms onto 44 rows: 16.7 ms gives 15 rows, 60 ms clamps to 44, and
                // even a tiny time keeps one row visible.
                int bars = Mathf.Clamp(Mathf.RoundToInt(v / MaxMs * H), 1, H);
                for (int r = 0; r < bars; r++)
                {
                    // Row 0 is the bottom of a Unity texture, so bars grow upward.
                    _px[r * n + col] = c;
                }
            }
            // The 60 FPS line, white at 35 %.
            int lineY = Mathf.RoundToInt(TargetMs / MaxMs * H);
            // The line sits on row 15, since 16.667 / 50 × 44 rounds to 15.
            Color32 dash = new Color32(255, 255, 255, 89);
            for (int x = 0; x < n; x++)
            {
                // Three pixels on, two off.
                if (x % 5 < 3)
                {
                    _px[lineY * n + x] = dash;
                }
            }
            _tex.SetPixels32(_px);
            _tex.Apply(false);
        }

        private void OnDestroy()
        {
            if (_tex != null)
            {
                // The texture belongs to no GameObject and is flagged against unused-asset
                // unloading, so it must be destroyed here.
                Destroy(_tex);
            }
        }
    }
}
