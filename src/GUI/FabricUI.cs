/*
 * Builds the interface's pieces: the one root canvas every window hangs under, Stitchwork's own
 * event system (made current while a window holds it, the game's put back when the last holder
 * lets go), scaled sizes, text, groups, scroll views, input fields, layout entries and the rounded
 * and bordered sprites the windows are drawn with. Sizes are written in unscaled units and passed
 * through S or SI.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Stitchwork.GUI;

internal static class FabricUI
{
    private static Canvas _root;
    private static EventSystem _own, _previous;
    private static readonly List<string> _holders = new List<string>();
    private static Font _uiFont;
    private static readonly Dictionary<(int, int, int), Sprite> _sprites = new Dictionary<(int, int, int), Sprite>();

    /// <summary>The font the windows write in.</summary>
    public const string UiFontName = "Arial";

    public static float S(float v) => v * GUIHelper.Scale;
    public static int SI(float v) => Mathf.RoundToInt(v * GUIHelper.Scale);
    public static int FontSize(int size) => Mathf.Max(1, SI(size));

    public static bool IsReady => _root != null;
    public static bool Hidden { get; private set; }

    /// <summary>The canvas every window is built under; made on first use and kept across scenes.</summary>
    public static Canvas RootCanvas
    {
        get
        {
            if (_root != null) return _root;
            var go = new GameObject("Stitchwork_UI", typeof(RectTransform));
            UnityEngine.Object.DontDestroyOnLoad(go);
            _root = go.AddComponent<Canvas>();
            _root.renderMode = RenderMode.ScreenSpaceOverlay;
            _root.sortingOrder = 30000;
            go.AddComponent<CanvasScaler>();
            go.AddComponent<GraphicRaycaster>();
            var rt = (RectTransform)go.transform;
            rt.sizeDelta = new Vector2(Screen.width, Screen.height);
            _root.enabled = !Hidden;
            return _root;
        }
    }

    /// <summary>Hides every window at once, as when another tool's menu takes the screen.</summary>
    public static void SetHidden(bool hidden)
    {
        Hidden = hidden;
        if (_root != null) _root.enabled = !hidden;
    }

    /// <summary>Stitchwork's event system, kept across scenes; disabled while no window holds it.</summary>
    public static EventSystem OwnEventSystem
    {
        get
        {
            if (_own != null) return _own;
            var go = new GameObject("Stitchwork_EventSystem");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _own = go.AddComponent<StitchworkEventSystem>();
            _own.sendNavigationEvents = false;
            _own.enabled = false;
            return _own;
        }
    }

    public static IReadOnlyList<string> EsHolders => _holders;
    public static bool OursIsCurrent => _own != null && EventSystem.current == _own;

    /// <summary>Makes Stitchwork's event system current for a holder, remembering the game's.</summary>
    public static void MakeEventSystemCurrent(string holder)
    {
        if (!_holders.Contains(holder)) _holders.Add(holder);
        var own = OwnEventSystem;
        if (EventSystem.current != own) _previous = EventSystem.current;
        own.enabled = true;
        Util.UniverseLibBridge.SetCurrentUnrecorded(own);
    }

    /// <summary>Lets go for a holder; the last one out puts the game's event system back.</summary>
    public static void RestoreEventSystem(string holder)
    {
        _holders.Remove(holder);
        if (_holders.Count > 0 || _own == null) return;
        _own.enabled = false;
        if (EventSystem.current == _own || EventSystem.current == null) EventSystem.current = _previous;
        _previous = null;
    }

    public static Font UiFont => _uiFont != null ? _uiFont : (_uiFont = Font.CreateDynamicFontFromOSFont(UiFontName, 16));

    /// <summary>The game's own text font where one is loaded, else the UI font.</summary>
    public static Font GameFont
    {
        get
        {
            foreach (var f in Resources.FindObjectsOfTypeAll<Font>())
                if (f != _uiFont) return f;
            return UiFont;
        }
    }

    public static GameObject CreateText(Transform parent, string name, string text, int size, Color? color, TextAnchor anchor)
    {
        var go = New(parent, name);
        var t = go.AddComponent<Text>();
        t.font = UiFont;
        t.text = text ?? "";
        t.fontSize = FontSize(size);
        t.color = color ?? GUIHelper.ColText;
        t.alignment = anchor;
        t.raycastTarget = false;
        return go;
    }

    public static GameObject CreateHorizontalGroup(Transform parent, string name, float spacing = 0f, RectOffset padding = null) =>
        Group<HorizontalLayoutGroup>(parent, name, spacing, padding);

    public static GameObject CreateVerticalGroup(Transform parent, string name, float spacing = 0f, RectOffset padding = null) =>
        Group<VerticalLayoutGroup>(parent, name, spacing, padding);

    /// <summary>A vertical group that fits its height to its rows.</summary>
    public static GameObject CreateColumn(Transform parent, string name, float spacing = 0f, RectOffset padding = null)
    {
        var go = CreateVerticalGroup(parent, name, S(spacing), padding);
        go.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        return go;
    }

    private static GameObject Group<T>(Transform parent, string name, float spacing, RectOffset padding) where T : HorizontalOrVerticalLayoutGroup
    {
        var go = New(parent, name);
        var g = go.AddComponent<T>();
        g.spacing = spacing;
        g.padding = padding ?? new RectOffset();
        g.childForceExpandWidth = false;
        g.childForceExpandHeight = false;
        return go;
    }

    /// <summary>A one-pixel line across its group.</summary>
    public static GameObject CreateSeparator(Transform parent, string name = "Separator")
    {
        var go = New(parent, name);
        go.AddComponent<Image>().color = GUIHelper.ColBorder;
        AddLayout(go, -1f, 1f, -1f, 1f, 1f, -1f, false);
        return go;
    }

    /// <summary>A vertical scroll view; its ScrollRect's content is a column that grows with its rows.</summary>
    public static GameObject CreateScrollView(Transform parent, string name)
    {
        var go = New(parent, name);
        var scroll = go.AddComponent<ScrollRect>();
        scroll.horizontal = false;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        var viewport = New(go.transform, "Viewport");
        SetStretch((RectTransform)viewport.transform);
        viewport.AddComponent<RectMask2D>();
        viewport.AddComponent<Image>().color = Color.clear;
        var content = CreateVerticalGroup(viewport.transform, "Content");
        var crt = (RectTransform)content.transform;
        crt.anchorMin = new Vector2(0, 1);
        crt.anchorMax = new Vector2(1, 1);
        crt.pivot = new Vector2(0.5f, 1);
        content.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        scroll.viewport = (RectTransform)viewport.transform;
        scroll.content = crt;
        return go;
    }

    public static GameObject CreateInputField(Transform parent, string name, string placeholder = "", Action<string> onEndEdit = null)
    {
        var go = New(parent, name);
        go.AddComponent<Image>().color = GUIHelper.ColSurface1;
        var field = go.AddComponent<InputField>();
        var text = CreateText(go.transform, "Text", "", 14, GUIHelper.ColText, TextAnchor.MiddleLeft).GetComponent<Text>();
        text.supportRichText = false;
        SetStretch(text.rectTransform, S(6), S(6), 0, 0);
        var hint = CreateText(go.transform, "Placeholder", placeholder ?? "", 14, GUIHelper.ColFaint, TextAnchor.MiddleLeft).GetComponent<Text>();
        SetStretch(hint.rectTransform, S(6), S(6), 0, 0);
        field.textComponent = text;
        field.placeholder = hint;
        if (onEndEdit != null) field.onEndEdit.AddListener(v => onEndEdit(v));
        return go;
    }

    /// <summary>The object's layout entry, added when missing; -1 leaves a value unset.</summary>
    public static LayoutElement AddLayout(GameObject go, float minWidth = -1f, float minHeight = -1f, float preferredWidth = -1f,
        float preferredHeight = -1f, float flexibleWidth = -1f, float flexibleHeight = -1f, bool ignoreLayout = false)
    {
        var le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
        le.minWidth = minWidth;
        le.minHeight = minHeight;
        le.preferredWidth = preferredWidth;
        le.preferredHeight = preferredHeight;
        le.flexibleWidth = flexibleWidth;
        le.flexibleHeight = flexibleHeight;
        le.ignoreLayout = ignoreLayout;
        return le;
    }

    /// <summary>Stretches a rectangle over its parent, inset by the given margins.</summary>
    public static RectTransform SetStretch(Transform t, float left = 0f, float right = 0f, float top = 0f, float bottom = 0f)
    {
        var rt = (RectTransform)t;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.offsetMin = new Vector2(left, bottom);
        rt.offsetMax = new Vector2(-right, -top);
        return rt;
    }

    /// <summary>A rounded outline laid over the object, filling it.</summary>
    public static Image AddBorder(GameObject go, Color color, int radius = 4, int thickness = 1)
    {
        var edge = New(go.transform, "Border");
        SetStretch((RectTransform)edge.transform);
        var img = edge.AddComponent<Image>();
        img.sprite = CreateBorderSprite(SI(radius), Mathf.Max(1, SI(thickness)), SI(radius) * 2 + 4);
        img.type = Image.Type.Sliced;
        img.color = color;
        img.raycastTarget = false;
        AddLayout(edge, ignoreLayout: true);
        return img;
    }

    public static void ClearChildren(Transform parent)
    {
        for (int i = parent.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(parent.GetChild(i).gameObject);
    }

    /// <summary>A white rounded rectangle, nine-sliced at its corners.</summary>
    public static Sprite CreateRoundedSprite(int radius, int size) => RoundSprite(radius, 0, size);

    /// <summary>The rounded rectangle's outline only, <paramref name="thickness"/> pixels wide.</summary>
    public static Sprite CreateBorderSprite(int radius, int thickness, int size) => RoundSprite(radius, Mathf.Max(1, thickness), size);

    private static Sprite RoundSprite(int radius, int thickness, int size)
    {
        radius = Mathf.Max(0, radius);
        size = Mathf.Max(size, radius * 2 + 2);
        if (_sprites.TryGetValue((radius, thickness, size), out var cached) && cached != null) return cached;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        var px = new Color32[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float outer = Coverage(x, y, size, radius, 0f);
                float inner = thickness > 0 ? Coverage(x, y, size, Mathf.Max(0, radius - thickness), thickness) : 0f;
                px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(255 * Mathf.Clamp01(outer - inner)));
            }
        tex.SetPixels32(px);
        tex.Apply();
        float b = radius + thickness;
        var sprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(b, b, b, b));
        _sprites[(radius, thickness, size)] = sprite;
        return sprite;
    }

    /// <summary>How much of pixel (x, y) lies inside a rounded square inset by <paramref name="inset"/>.</summary>
    private static float Coverage(int x, int y, int size, float radius, float inset)
    {
        float lo = inset, hi = size - inset, px = x + 0.5f, py = y + 0.5f;
        if (px < lo || px > hi || py < lo || py > hi) return 0f;
        float cx = Mathf.Clamp(px, lo + radius, hi - radius), cy = Mathf.Clamp(py, lo + radius, hi - radius);
        float d = Mathf.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));
        return Mathf.Clamp01(radius + 0.5f - d);
    }

    private static GameObject New(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }
}

/// <summary><see cref="FabricUI.AddLayout"/> as an extension, for the callers that write <c>go.AddLayout(...)</c>.</summary>
public static class FabricLayoutExtensions
{
    public static LayoutElement AddLayout(this GameObject go, float minWidth = -1f, float minHeight = -1f, float preferredWidth = -1f,
        float preferredHeight = -1f, float flexibleWidth = -1f, float flexibleHeight = -1f, bool ignoreLayout = false) =>
        FabricUI.AddLayout(go, minWidth, minHeight, preferredWidth, preferredHeight, flexibleWidth, flexibleHeight, ignoreLayout);
}
