/*
 * Draws overlay boxes in screen space around sprite renderers for the recolour tools. Ensure
 * builds one full-canvas object as the first child of Fabric's root canvas, with the picked box
 * and its colour label. Each LateUpdate asks GraphicsPillar.OutlinesWanted for the picked
 * renderer, the drawn list and the picked colour. Each renderer's bounds are projected through the
 * camera for its layer, looked up once per layer each frame. Pooled dashed rings are then laid
 * over the results, and pool entries left over are hidden. Screen pixels, with y down, are turned
 * into bottom-left canvas units through the canvas scale factor, and every box is rebuilt when the
 * interface scale changes.
 */
using System.Collections.Generic;
using Stitchwork.GUI.Kit;
using Stitchwork.GUI.Pillars;
using Stitchwork.Handlers;
using Stitchwork.Util;
using UnityEngine;
using UI = UnityEngine.UI;

namespace Stitchwork.GUI
{
    /// <summary>
    /// Draws a dashed outline around every sprite renderer the recolour path draws in,
    /// and a solid box around the picked renderer, labelled with its colour.
    /// </summary>
    ///
    /// <remarks>
    /// <para>
    /// Each outlined renderer is projected onto the screen with its own layer's camera, the
    /// same projection <see cref="WorldPickMode"/> picks with, and a box is laid over it.
    /// The boxes come from a pool, at most <see cref="MaxOutlines"/> a frame.
    /// </para>
    /// </remarks>
    /// <seealso cref="GraphicsPillar.OutlinesWanted"/>
    /// <seealso cref="WorldPickMode"/>
    internal sealed class ColorOutlines : MonoBehaviour
    {
        /// <summary>The one instance, once it has been built.</summary>
        private static ColorOutlines _inst;

        /// <summary>At most this many renderers are outlined a frame.</summary>
        private const int MaxOutlines = 160;

        /// <summary>The dash of the ring around a renderer, six pixels on, four off.</summary>
        private static Sprite _dashH;

        /// <inheritdoc cref="_dashH"/>
        private static Sprite _dashV;


        /// <summary>The container every box is laid in.</summary>
        private RectTransform _root;

        /// <summary>The picked renderer's box.</summary>
        private RectTransform _picked;

        /// <summary>The picked one's colour, above its box.</summary>
        private RectTransform _plate;

        /// <summary>
        /// The text inside _plate that shows the picked colour as hex; it is rebuilt together with
        /// the plate.
        /// </summary>
        private UI.Text _label;

        /// <summary>The pool of rings, one per drawn renderer.</summary>
        private readonly List<RectTransform> _pool = new List<RectTransform>();

        /// <summary>The camera looked up for each layer this frame.</summary>
        private readonly Dictionary<int, Camera> _layerCam = new Dictionary<int, Camera>();

        /// <summary>The interface scale the boxes were built with.</summary>
        private float _builtScale;


        /// <summary>
        /// Starts the boxes once Fabric's canvas is there.
        /// </summary>
        internal static void Ensure()
        {
            // Does nothing until the canvas exists and only builds once, so it can be called
            // repeatedly.
            if (_inst != null || FabricUI.RootCanvas == null) return;
            var go = new GameObject("ColorOutlines", typeof(RectTransform));
            go.transform.SetParent(FabricUI.RootCanvas.transform, false);
            // As the canvas's first child the outlines are drawn before, and so behind, every
            // other child of the canvas.
            go.transform.SetAsFirstSibling();
            // Zero insets stretch the container over the whole canvas, so canvas positions can be
            // used directly as anchored positions of boxes anchored at its bottom left.
            FabricUI.SetStretch((RectTransform)go.transform, 0f, 0f, 0f, 0f);
            _inst = go.AddComponent<ColorOutlines>();
            _inst._root = (RectTransform)go.transform;
            _inst.BuildPicked();
        }

        /// <summary>The box around the picked renderer, and its colour label.</summary>
        private void BuildPicked()
        {
            // The scale is stored here so LateUpdate can tell when it has changed and rebuild.
            _builtScale = GUIHelper.Scale;
            Color theme = GUIHelper.ColWorldText;
            _picked = Box("Picked");
            FabricUI.AddBorder(_picked.gameObject, new Color(0f, 0f, 0f, 0.5f), 5, 1);
            var line = new GameObject("Line", typeof(RectTransform));
            line.transform.SetParent(_picked, false);
            // The coloured line is inset one unit inside the picked box's own border on every
            // side.
            FabricUI.SetStretch((RectTransform)line.transform, 1f, 1f, 1f, 1f);
            FabricUI.AddBorder(line, theme, 4, 3);

            var plate = FabricUI.CreateHorizontalGroup(_root, "Label", 0f,
                new RectOffset(
                    FabricUI.SI(6f),
                    FabricUI.SI(6f),
                    FabricUI.SI(1f),
                    FabricUI.SI(1f)));
            _plate = (RectTransform)plate.transform;
            // Bottom-left anchor and pivot make anchoredPosition the plate's lower left corner,
            // which LateUpdate sets just above the picked box.
            _plate.anchorMin = _plate.anchorMax = Vector2.zero;
            _plate.pivot = new Vector2(0f, 0f);
            var image = plate.AddComponent<UI.Image>();
            image.sprite = FabricUI.CreateRoundedSprite(
                FabricUI.SI(3f),
                FabricUI.SI(8f));
            image.type = UI.Image.Type.Sliced;
            image.color = new Color(0.031f, 0.031f, 0.035f, 0.88f);
            image.raycastTarget = false;
            FabricUI.AddBorder(plate, theme, 3, 1);
            // Both fits use preferred size, so the plate grows and shrinks with the label's text
            // plus the padding.
            plate.AddComponent<UI.ContentSizeFitter>().horizontalFit = UI.ContentSizeFitter.FitMode.PreferredSize;
            plate.GetComponent<UI.ContentSizeFitter>().verticalFit = UI.ContentSizeFitter.FitMode.PreferredSize;
            _label = KitParts.Label(plate.transform, "", 12, GUIHelper.ColText, false);
            // Neither the plate nor the label takes raycasts, so the overlay does not block clicks
            // on what lies under it.
            _label.raycastTarget = false;
        }

        /// <summary>An empty box under the root, anchored at the bottom left.</summary>
        ///
        /// <param name="name">Its game object name.</param>
        private RectTransform Box(string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(_root, false);
            var box = (RectTransform)go.transform;
            // With both anchors and the pivot at the bottom left, anchoredPosition is the box's
            // lower left corner and sizeDelta its full size.
            box.anchorMin = box.anchorMax = Vector2.zero;
            box.pivot = new Vector2(0f, 0f);
            return box;
        }

        /// <summary>One drawn renderer's ring, its four edges already dashed.</summary>
        private RectTransform Member()
        {
            var box = Box("Outline");
            FabricUI.AddBorder(box.gameObject, new Color(0f, 0f, 0f, 0.5f), 4, 1);
            // The dash tiles are only built when the first ring is made.
            EnsureDashes();
            Color c = GUIHelper.ColWorldText;
            var theme = new Color(c.r, c.g, c.b, 0.9f);
            // Top edge: the full width less one unit at each end, from three units below the top
            // up to one unit below it, so two units thick.
            Edge(box, _dashH, theme, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, -3f), new Vector2(-1f, -1f));
            // Bottom edge: the same two-unit strip, one to three units above the bottom.
            Edge(box, _dashH, theme, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-1f, 3f));
            // Left edge: a two-unit strip from one to three units in from the left, one unit short
            // of the top and bottom.
            Edge(box, _dashV, theme, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(3f, -1f));
            // Right edge: a two-unit strip from three to one units in from the right.
            Edge(box, _dashV, theme, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-3f, 1f), new Vector2(-1f, -1f));
            return box;
        }

        /// <summary>One edge, stretched along its side, <paramref name="dash"/> tiled along it.</summary>
        ///
        /// <param name="parent">Whose edge.</param>
        /// <param name="dash">The tile.</param>
        /// <param name="c">What each dash is drawn in.</param>
        /// <param name="aMin">Its lower left anchor.</param>
        /// <param name="aMax">Its upper right anchor.</param>
        /// <param name="oMin">The offset of its lower left corner.</param>
        /// <param name="oMax">The offset of its upper right corner.</param>
        private static void Edge(RectTransform parent, Sprite dash, Color c, Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax)
        {
            var go = new GameObject("Dash", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var image = go.AddComponent<UI.Image>();
            image.sprite = dash;
            // Tiled draws the dash repeatedly along the stretched edge instead of stretching one
            // dash over it.
            image.type = UI.Image.Type.Tiled;
            image.color = c;
            image.raycastTarget = false;
            var rect = (RectTransform)go.transform;
            rect.anchorMin = aMin;
            rect.anchorMax = aMax;
            rect.offsetMin = oMin;
            rect.offsetMax = oMax;
        }

        /// <summary>The two tiles the ring is drawn with, built once.</summary>
        private static void EnsureDashes()
        {
            // The sprites are static, so every instance and every rebuild after a scale change
            // reuses them.
            if (_dashH != null && _dashV != null) return;
            _dashH = DashSprite(10, 2, true);
            _dashV = DashSprite(2, 10, false);
        }

        /// <summary>The ring's tile, <paramref name="w"/> by <paramref name="h"/>, dashed along its long way.</summary>
        ///
        /// <param name="w">Its width.</param>
        /// <param name="h">And its height.</param>
        /// <param name="horizontal">The dash runs along the width.</param>
        private static Sprite DashSprite(int w, int h, bool horizontal)
        {
            // DontUnloadUnusedAsset keeps the texture from being freed when unused assets are
            // unloaded, while the static sprite still points at it.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontUnloadUnusedAsset };
            // Point filtering keeps the dash edges hard instead of blurring them across the tile.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Repeat;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Along the long side, pixels 0 to 5 are white and 6 to 9 clear. For example a
                    // 10 by 2 tile is six pixels on and four off, and the Image colour tints the
                    // white part.
                    tex.SetPixel(x, y,
                        (horizontal ? x : y) < 6 ? Color.white : Color.clear);
                }
            }

            tex.Apply(false, false);
            // The sprite covers the whole texture, so one tile is exactly one dash and one gap.
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, w, h),
                new Vector2(0.5f, 0.5f),
                100f, 0, SpriteMeshType.FullRect);
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }

        /// <summary>
        /// Lays one box over each drawn renderer and the picked box over the picked one,
        /// and hides the rest of the pool. The boxes are rebuilt when the interface
        /// scale has changed.
        /// </summary>
        private void LateUpdate()
        {
            // Approximately is used so small float noise in the scale does not trigger a rebuild
            // every frame.
            if (!Mathf.Approximately(_builtScale, GUIHelper.Scale))
            {
                foreach (Transform child in _root)
                {
                    // Destroy only runs at the end of the frame, so each child is deactivated
                    // first to keep it from being drawn this frame.
                    child.gameObject.SetActive(false);
                    Destroy(child.gameObject);
                }

                // The pool refills lazily through Member, so the rings come back at the new scale
                // as they are needed.
                _pool.Clear();
                BuildPicked();
            }

            if (!GraphicsPillar.OutlinesWanted(
                    out SpriteRenderer picked, out List<SpriteRenderer> drawn, out Color pc))
            {
                // Every ring is hidden as well as the picked box and label, so nothing stays on
                // screen while no outlines are wanted.
                Hide(0);
                _picked.gameObject.SetActive(false);
                _plate.gameObject.SetActive(false);
                return;
            }

            // Projected with the camera each renderer's layer is seen through, like
            // WorldPickMode's own picking, and the overlay's pixel scale for the size of
            // the boxes and the labels.
            var main = Camera.main;
            var cams = Camera.allCameras;
            // Without a main camera the first camera in the list stands in, and main stays null if
            // there are no cameras at all.
            if (main == null && cams.Length > 0) main = cams[0];
            // The cache is cleared each frame so a layer's camera is looked up again when cameras
            // change.
            _layerCam.Clear();
            // k turns screen pixels into canvas units. For example a scale factor of 2 gives k =
            // 0.5, and a zero or negative factor falls back to 1.
            float k = FabricUI.RootCanvas.scaleFactor > 0f ? 1f / FabricUI.RootCanvas.scaleFactor : 1f;

            int n = 0;
            foreach (var r in drawn)
            {
                // At most MaxOutlines rings are placed; further renderers in the list get no ring
                // this frame.
                if (n >= MaxOutlines) break;

                // The picked renderer is skipped here because it gets its own box below. Skipped,
                // hidden, off-screen or tiny renderers do not use up a pool slot.
                if (r == null || r == picked || !r.enabled
                    || !r.gameObject.activeInHierarchy
                    || !Project(r, main, cams, out Rect gui)) continue;
                // The pool only grows when every existing ring is in use, so it ends up as large
                // as the busiest frame needs.
                if (n == _pool.Count) _pool.Add(Member());
                Place(_pool[n], gui, 3f, k);
                n++;
            }

            // Rings from index n up were used on an earlier frame but not this one, so they are
            // hidden.
            Hide(n);

            // The picked one's own box over the rest, with its colour above it.
            bool any = picked != null && picked.enabled && picked.gameObject.activeInHierarchy
                       && Project(picked, main, cams, out Rect g);
            // The box and the plate are shown or hidden together.
            _picked.gameObject.SetActive(any);
            _plate.gameObject.SetActive(any);
            if (!any) return;

            // The compiler does not treat g as assigned after the && chain above, so the
            // projection is repeated; the layer's camera is already cached from the first call.
            Project(picked, main, cams, out g);
            Place(_picked, g, 4f, k);
            // The picked colour is shown as hex inside a localised text.
            _label.text = string.Format(Loc.T("{0} · picked"), RecolourHandler.ToHex(pc));
            // The plate sits at the left of the picked box, which is padded by 4, with its bottom
            // 6 pixels above the renderer's top. For example with a screen height of 1080, g.y 100
            // and k 1, it sits at 986, two pixels above the box's top at 984.
            _plate.anchoredPosition = new Vector2(
                (g.x - 4f) * k,
                (Screen.height - g.y + 6f) * k);
        }

        /// <summary>
        /// The GUI rectangle of a renderer's bounds, with the camera its layer is seen
        /// through looked for once for this layer.
        /// </summary>
        ///
        /// <param name="r">The renderer.</param>
        /// <param name="main">The main camera.</param>
        ///
        /// <param name="all">Every camera to look in.</param>
        /// <param name="gui">Its rectangle, y down from the top left.</param>
        private bool Project(Renderer r, Camera main, Camera[] all, out Rect gui)
        {
            gui = default;
            // The camera is looked up by the object's layer, with the same helper WorldPickMode
            // uses.
            int l = r.gameObject.layer;
            if (!_layerCam.TryGetValue(l, out Camera cam))
            {
                // A null result is cached too, so a layer with no camera is not looked up again
                // this frame.
                _layerCam[l] = cam = WorldPickMode.LayerCamera(l, main, all);
            }

            if (cam == null) return false;
            gui = WorldPickMode.GuiRectOf(cam, r.bounds);
            // Rectangles under 4 pixels wide or tall are rejected. Each box is padded on every
            // side, so a box would otherwise be mostly padding.
            if (gui.width < 4f || gui.height < 4f) return false;
            // Only rectangles wholly off screen are rejected. For example x = -50 with width 40
            // gives xMax = -10 and is dropped, while a rectangle crossing the edge is kept.
            return gui.xMax >= 0f && gui.yMax >= 0f
                && gui.x <= Screen.width && gui.y <= Screen.height;
        }

        /// <summary>Lays one box over a projected rectangle, padded on every side.</summary>
        ///
        /// <param name="box">The box.</param>
        private static void Place(RectTransform box, Rect gui, float pad, float k)
        {
            // Pooled boxes may have been hidden by Hide on an earlier frame, so each one is
            // switched on when it is placed.
            box.gameObject.SetActive(true);
            // GUI y runs down from the top and the box is anchored at the bottom left, so the
            // bottom edge is Screen.height - yMax - pad. For example height 1080, y 100, height 50
            // and pad 3 give 927, which becomes 463.5 with k = 0.5.
            box.anchoredPosition = new Vector2(
                (gui.x - pad) * k, (Screen.height - gui.yMax - pad) * k);
            // The size adds the padding on both sides. For example a 40 by 50 rectangle with pad 3
            // becomes 46 by 56 pixels before scaling by k.
            box.sizeDelta = new Vector2((gui.width + 2f * pad) * k, (gui.height + 2f * pad) * k);
        }

        /// <summary>Hides the boxes past <paramref name="from"/>.</summary>
        private void Hide(int from)
        {
            for (int i = from; i < _pool.Count; i++)
            {
                // Only active boxes are switched off, so boxes that are already hidden are not
                // touched again.
                if (_pool[i].gameObject.activeSelf) _pool[i].gameObject.SetActive(false);
            }
        }
    }
}
