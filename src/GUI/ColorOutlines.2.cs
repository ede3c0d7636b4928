/*
 * Draws dashed canvas boxes over the sprite renderers that GraphicsPillar.OutlinesWanted reports,
 * refreshed every LateUpdate. Ensure makes a single instance as the first child of the root
 * canvas, so it renders beneath the other UI. BuildPicked makes the solid picked box and its label
 * plate. Member boxes are created lazily into a pool that is reused frame to frame. Project turns
 * a renderer's bounds into a GUI rect through a per-frame layer-to-camera cache, and Place
 * converts that top-down pixel rect into bottom-left canvas units.
 */
using System.Collections.Generic;
using Stitchwork.GUI.Kit;
using Stitchwork.GUI.Pillars;
using Stitchwork.Handlers;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI;

/// <summary>
/// screen-space boxes over every coloured renderer, drawn on the UI canvas - no
/// material touched, so the scene is never broken. members stay dim; the picked
/// object gets a solid box and a label with its colour code.
/// </summary>
internal sealed class ColorOutlines : MonoBehaviour
{
    /// <summary>
    /// caps member boxes per frame: renderers past the 160th drawn one are skipped, so the pool
    /// never grows beyond this.
    /// </summary>
    const int MaxOutlines = 160;
    static ColorOutlines _inst;
    static Sprite _dashH, _dashV;

    readonly List<RectTransform> _pool = new();
    /// <summary>
    /// cleared every LateUpdate; a cached null means no camera renders that layer, and Project then
    /// fails without another lookup.
    /// </summary>
    readonly Dictionary<int, Camera> _layerCam = new();

    RectTransform _root, _picked, _plate;
    Text _label;
    /// <summary>
    /// the GUIHelper.Scale the boxes were built at; LateUpdate rebuilds everything when it changes.
    /// </summary>
    float _builtScale;

    internal static void Ensure()
    {
        // safe to call repeatedly: it does nothing once built, and nothing until a root canvas
        // exists.
        if (_inst != null || FabricUI.RootCanvas == null) return;
        var go = new GameObject("ColorOutlines", typeof(RectTransform));
        go.transform.SetParent(FabricUI.RootCanvas.transform, false);
        go.transform.SetAsFirstSibling();
        FabricUI.SetStretch((RectTransform)go.transform);
        _inst = go.AddComponent<ColorOutlines>();
        _inst._root = (RectTransform)go.transform;
        _inst.BuildPicked();
    }

    void BuildPicked()
    {
        _builtScale = GUIHelper.Scale;
        Color accent = GUIHelper.ColWorldText;

        _picked = Box("Picked");
        FabricUI.AddBorder(_picked.gameObject, new Color(0, 0, 0, .5f), 5, 1);
        var line = new GameObject("Line", typeof(RectTransform));
        line.transform.SetParent(_picked, false);
        // the accent border sits on its own stretched child so it layers over the dark border
        // added to the box itself.
        FabricUI.SetStretch((RectTransform)line.transform, 1, 1, 1, 1);
        FabricUI.AddBorder(line, accent, 4, 3);

        var pl = FabricUI.CreateHorizontalGroup(_root, "Label", 0f, new RectOffset(FabricUI.SI(6), FabricUI.SI(6), FabricUI.SI(1), FabricUI.SI(1)));
        _plate = (RectTransform)pl.transform;
        // bottom-left anchor and pivot make anchoredPosition a distance from the canvas's
        // bottom-left corner, which is what LateUpdate computes.
        _plate.anchorMin = _plate.anchorMax = Vector2.zero;
        _plate.pivot = new Vector2(0, 0);
        var plateImg = pl.AddComponent<Image>();
        plateImg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(3), FabricUI.SI(8));
        plateImg.type = Image.Type.Sliced;
        plateImg.color = new Color(.031f, .031f, .035f, .88f);
        plateImg.raycastTarget = false;
        FabricUI.AddBorder(pl, accent, 3, 1);
        // fits both axes so the plate grows and shrinks with the label text.
        pl.AddComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        pl.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        _label = KitParts.Label(pl.transform, "", 12, GUIHelper.ColText);
        _label.raycastTarget = false;
    }

    RectTransform Box(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(_root, false);
        var r = (RectTransform)go.transform;
        r.anchorMin = r.anchorMax = Vector2.zero;
        r.pivot = new Vector2(0, 0);
        return r;
    }

    RectTransform Member()
    {
        RectTransform r = Box("Outline");
        FabricUI.AddBorder(r.gameObject, new Color(0, 0, 0, .5f), 4, 1);
        EnsureDashes();
        Color c = GUIHelper.ColWorldText;
        var dim = new Color(c.r, c.g, c.b, .9f);
        // each strip hugs one side: the top strip spans x from 1 to width-1 and y from 3 below the
        // top to 1 below it, a 2-unit line inset by 1.
        Edge(r, _dashH, dim, new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, -3), new Vector2(-1, -1));        // top
        Edge(r, _dashH, dim, new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(-1, 3));          // bottom
        Edge(r, _dashV, dim, new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(3, -1));          // left
        Edge(r, _dashV, dim, new Vector2(1, 0), new Vector2(1, 1), new Vector2(-3, 1), new Vector2(-1, -1));        // right
        return r;
    }

    static void Edge(RectTransform parent, Sprite dash, Color c, Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax)
    {
        var go = new GameObject("Dash", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var img = go.AddComponent<Image>();
        img.sprite = dash;
        img.type = Image.Type.Tiled;
        img.color = c;
        img.raycastTarget = false;
        var rt = (RectTransform)go.transform;
        rt.anchorMin = aMin; rt.anchorMax = aMax; rt.offsetMin = oMin; rt.offsetMax = oMax;
    }

    static void EnsureDashes()
    {
        if (_dashH != null && _dashV != null) return;
        _dashH = DashSprite(10, 2, true);
        _dashV = DashSprite(2, 10, false);
    }

    static Sprite DashSprite(int w, int h, bool horizontal)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontUnloadUnusedAsset, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat };
        // along the dash axis pixels 0-5 are opaque and 6-9 clear, giving 6 on, 4 off; repeat wrap
        // plus a tiled Image repeats it along the edge.
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                tex.SetPixel(x, y, (horizontal ? x : y) < 6 ? Color.white : Color.clear);
        tex.Apply(false, false);
        var s = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect);
        // the sprites are static and shared by every member, so they are kept out of unused-asset
        // unloading.
        s.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return s;
    }

    void LateUpdate()
    {
        if (!Mathf.Approximately(_builtScale, GUIHelper.Scale))
        {
            // Destroy only takes effect at frame end, so each child is deactivated first to vanish
            // at once; the pool is emptied and members are recreated lazily.
            foreach (Transform ch in _root) { var g = ch.gameObject; g.SetActive(false); Destroy(g); }
            _pool.Clear();
            BuildPicked();
        }

        if (!GraphicsPillar.OutlinesWanted(out SpriteRenderer picked, out var all, out Color pickedColour))
        {
            Hide(0);
            _picked.gameObject.SetActive(false);
            _plate.gameObject.SetActive(false);
            return;
        }

        Camera main = Camera.main;
        Camera[] cams = Camera.allCameras;
        // falls back to the first camera when none is tagged main.
        if (main == null && cams.Length > 0) main = cams[0];
        _layerCam.Clear();
        // converts screen pixels to canvas units: a scaleFactor of 2 gives k 0.5, so a 100 px box
        // becomes 50 units; a zero factor uses 1.
        float k = FabricUI.RootCanvas.scaleFactor > 0f ? 1f / FabricUI.RootCanvas.scaleFactor : 1f;

        int used = 0;
        foreach (SpriteRenderer r in all)
        {
            if (used >= MaxOutlines) break;
            // the picked renderer is left out here because it gets the solid box instead.
            if (r == null || r == picked || !r.enabled || !r.gameObject.activeInHierarchy) continue;
            if (!Project(r, main, cams, out Rect gui)) continue;
            // the pool grows by exactly one box when every existing one is already in use.
            if (used == _pool.Count) _pool.Add(Member());
            Place(_pool[used], gui, 3f, k);
            used++;
        }
        Hide(used);

        bool hasPick = picked != null && picked.enabled && picked.gameObject.activeInHierarchy && Project(picked, main, cams, out Rect pickedGui);
        _picked.gameObject.SetActive(hasPick);
        _plate.gameObject.SetActive(hasPick);
        if (!hasPick) return;
        Project(picked, main, cams, out Rect pg);
        Place(_picked, pg, 4f, k);
        // the colour code comes from RecolourHandler.ToHex inside a localised format string.
        _label.text = string.Format(Loc.T("{0} · picked"), RecolourHandler.ToHex(pickedColour));
        // the plate sits just above the picked box's top edge (bottom-left pivot, GUI y flipped)
        _plate.anchoredPosition = new Vector2((pg.x - 4f) * k, (Screen.height - pg.y + 6f) * k);
    }

    /// <summary>the unified gui-space rect of a renderer, rendered by whichever camera owns its layer;
    /// false when it never renders (off-layer, box too small, fully off-screen).</summary>
    bool Project(Renderer r, Camera main, Camera[] all, out Rect gui)
    {
        gui = default;
        int layer = r.gameObject.layer;
        if (!_layerCam.TryGetValue(layer, out Camera cam))
            _layerCam[layer] = cam = WorldPickMode.LayerCamera(layer, main, all);
        if (cam == null) return false;
        gui = WorldPickMode.GuiRectOf(cam, r.bounds);
        // anything under 4 px on either side is treated as not rendered.
        if (gui.width < 4f || gui.height < 4f) return false;
        // an overlap test, so a box partly off-screen still counts.
        return gui.xMax >= 0 && gui.yMax >= 0 && gui.x <= Screen.width && gui.y <= Screen.height;
    }

    static void Place(RectTransform box, Rect gui, float pad, float k)
    {
        box.gameObject.SetActive(true);
        // GUI y runs down from the top and yMax is the bottom edge; with a screen height of 1080,
        // y 100, height 50 and pad 3, the box sits (1080-150-3)*k up, sized (width+6)*k by 56*k.
        box.anchoredPosition = new Vector2((gui.x - pad) * k, (Screen.height - gui.yMax - pad) * k);
        box.sizeDelta = new Vector2((gui.width + 2f * pad) * k, (gui.height + 2f * pad) * k);
    }

    void Hide(int from)
    {
        // only boxes still active are switched off, so already hidden ones are left untouched.
        for (int i = from; i < _pool.Count; i++)
            if (_pool[i].gameObject.activeSelf) _pool[i].gameObject.SetActive(false);
    }
}
