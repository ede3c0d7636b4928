using System;
using System.Collections.Generic;
using UnityEngine;
using UI = UnityEngine.UI;

namespace Stitchwork.GUI.Kit;

/// Interpolates a UI value over time toward whatever it's currently set to:
/// assign <c>Target</c> and it tweens there, re-assigning mid-flight starts
/// the next tween from where the value stopped (never a snap back). Each
/// driver decides what moving means (recompute min height, etc.) via the
/// callback, which is also invoked immediately in the constructor.
public sealed class KitValue
{
    private readonly Action<float> _apply;

    private float _from, _start, _seconds;
    private KitEase _ease;
    private bool _active;

    // Settled value, or the target the running tween ends on.
    public float Value { get; private set; }
    public float Target { get; private set; }
    public bool Moving => _active;

    public KitValue(float initial, Action<float> apply)
    {
        Value = Target = initial;
        _apply = apply;
        _apply?.Invoke(initial);
    }

    /// Retargets. Superseding a running tween picks up from the current value.
    public void To(float target, float seconds, KitEase ease, float delay = 0f)
    {
        // Re-assigning the target already being tweened to returns here. Otherwise a caller that
        // sets it every frame would keep resetting the start time and the value would never
        // arrive.
        if (Mathf.Approximately(target, Target) && (_active || Mathf.Approximately(Value, target)))
            return;
        Target = target;
        // A zero or negative duration snaps, which also keeps Step from dividing by zero. Reduced
        // motion snaps every change.
        if (seconds <= 0f || KitTween.ReducedMotion) { Snap(target); return; }
        // The next tween starts from wherever the value is now, so a mid-flight retarget never
        // jumps.
        _from = Value;
        // Unscaled time keeps tweens running while the game's timeScale is 0, and a negative delay
        // is clamped to zero.
        _start = Time.unscaledTime + Mathf.Max(0f, delay);
        _seconds = seconds;
        _ease = ease;
        // The value is only registered with the driver if it isn't already being ticked.
        if (!_active)
        {
            _active = true;
            KitTween.Add(this);
        }
    }

    public void Snap(float value)
    {
        Target = value;
        _active = false;
        Set(value);
    }

    /// Advances one step; returns false once settled.
    internal bool Step(float now)
    {
        if (!_active) return false;
        // While the delay runs, the value holds still but stays in the tick list.
        if (now < _start) return true;
        // For example, a 0.5 s tween that starts at 10.0 has t = 0.5 at time 10.25.
        float t = (now - _start) / _seconds;
        // The last step lands exactly on Target rather than on an eased approximation of it.
        if (t >= 1f) { _active = false; Set(Target); return false; }
        // The lerp is unclamped so eases that overshoot can pass beyond the target.
        Set(Mathf.LerpUnclamped(_from, Target, _ease.Eval(t)));
        return true;
    }

    private void Set(float v)
    {
        Value = v;
        _apply?.Invoke(v);
    }
}

/// Shared driver behind every <see cref="KitValue"/>: a
/// DontDestroyOnLoad object ticks live tweens in Update.
public static class KitTween
{
    private static readonly List<KitValue> _moving = new();
    private static GameObject _driver;

    /// <summary>
    /// Before the config exists, motion counts as allowed.
    /// </summary>
    public static bool ReducedMotion =>
        Plugin.Config != null && Plugin.Config.ReducedMotion;

    internal static void Add(KitValue v)
    {
        _moving.Add(v);
        // The driver is created once, on first use, and is kept across scene loads. If Unity
        // destroys it, this null check sees it as gone and a new one is made.
        if (_driver != null) return;
        _driver = new GameObject("KitTweenDriver");
        UnityEngine.Object.DontDestroyOnLoad(_driver);
        _driver.AddComponent<KitTweenDriver>();
    }

    internal static void Tick()
    {
        float now = Time.unscaledTime;
        // Walking backwards lets RemoveAt drop settled values without skipping the next one.
        for (int i = _moving.Count - 1; i >= 0; i--)
            if (!_moving[i].Step(now)) _moving.RemoveAt(i);
    }
}

internal class KitTweenDriver : MonoBehaviour
{
    private void Update() => KitTween.Tick();
}

/// <summary>
/// The preview shell: a rounded inset media area with its label plates
/// breaking its outer border, a fixed-height texture viewport with optional UV
/// box and pivot crosshair, and a centred message state:
/// <code>
/// +- 12 lead-in -- "FILENAME.EXT" .... "4 x 4" -+
/// |  (inset media area: plates straddle border)  |
/// |          +------ viewport -----+             |
/// |          |  texture + UV + XY  |             |
/// |          +---------------------+             |
/// +----------------------------------------------+
/// </code>
/// </summary>
public sealed class KitViewport : MonoBehaviour
{
    public const float PictureH = 126f;
    private const float NameSpacingEm = 0.1f;

    private UI.Text _name, _info;
    private UI.LayoutElement _nameWidth;
    private GameObject _infoPlate;
    private UI.Image _fill;
    private UI.Text _message;
    private UI.RawImage _picture;
    private UI.AspectRatioFitter _fit;
    private RectTransform _uv, _pivot;

    /// <summary>Plate area rises above parent.</summary>
    public static KitViewport Create(Transform parent, string name, float pictureH = PictureH)
    {
        // The top padding of 12 leaves room under the label plates that sit across the top border.
        var go = FabricUI.CreateVerticalGroup(parent, name, 0f,
            new RectOffset(FabricUI.SI(6), FabricUI.SI(6), FabricUI.SI(12), FabricUI.SI(6)));
        var host = go.AddComponent<KitViewport>();

        // Media area: dark bezel with an inner shadow and raised border.
        var hostImg = go.AddComponent<UI.Image>();
        hostImg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(5), FabricUI.SI(14));
        hostImg.type = UI.Image.Type.Sliced;
        hostImg.color = GUIHelper.ColBezel;
        hostImg.raycastTarget = false;
        FabricUI.AddBorder(go, GUIHelper.ColBorderHi, 5);
        var inset = KitParts.Layer(go.transform, "Inset",
            KitSprites.InnerShadow(FabricUI.SI(5f),
                Mathf.Max(1, FabricUI.SI(2f)), Mathf.Max(1, FabricUI.SI(3f))),
            new Color(0f, 0f, 0f, 0.5f));
        FabricUI.SetStretch((RectTransform)inset.transform, 0f, 0f, 0f, 0f);
        FabricUI.AddLayout(inset.gameObject, -1f, -1f, -1f, -1f, -1f, -1f, true);

        // Bezel corner brackets: small strokes set 2px in from each corner.
        var bracket = new Color(GUIHelper.ColMuted.r, GUIHelper.ColMuted.g,
            GUIHelper.ColMuted.b, 0.5f);
        Vector2[] corners = { new(0f, 1f), new(1f, 1f), new(0f, 0f), new(1f, 0f) };
        foreach (var corner in corners)
        {
            // These signs step each bracket inward from its corner. The top-right corner (1,1),
            // for example, gets an inset of (-2,-2).
            float sx = corner.x == 0f ? 1f : -1f, sy = corner.y == 0f ? 1f : -1f;
            Bar(go.transform, corner, new Vector2(sx * 2f, sy * 2f), new Vector2(8f, 1f), bracket);
            Bar(go.transform, corner, new Vector2(sx * 2f, sy * 2f), new Vector2(1f, 8f), bracket);
        }

        // Picture box: held at the configured height.
        var pic = new GameObject("Picture", typeof(RectTransform));
        pic.transform.SetParent(go.transform, false);
        float pictureS = FabricUI.S(pictureH);
        FabricUI.AddLayout(pic, -1f, pictureS, -1f, pictureS, -1f, -1f, false);
        host._fill = pic.AddComponent<UI.Image>();
        host._fill.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(2), FabricUI.SI(8));
        host._fill.type = UI.Image.Type.Sliced;
        host._fill.color = Color.black;
        // This clips the texture, the UV frame's outer shadow and the crosshair to the picture
        // box.
        pic.AddComponent<UI.RectMask2D>();
        FabricUI.AddBorder(pic, GUIHelper.ColBorder, 2);

        var tex = new GameObject("Texture", typeof(RectTransform));
        tex.transform.SetParent(pic.transform, false);
        host._picture = tex.AddComponent<UI.RawImage>();
        host._picture.raycastTarget = false;
        // The texture stays disabled until SetTexture gets one, so only the black fill shows.
        host._picture.enabled = false;
        host._fit = tex.AddComponent<UI.AspectRatioFitter>();
        // The aspect ratio is replaced in SetTexture. FitInParent letterboxes the texture inside
        // the fixed-height box.
        host._fit.aspectMode = UI.AspectRatioFitter.AspectMode.FitInParent;
        host._fit.aspectRatio = 1f;

        host._message = KitParts.Label(pic.transform, "", 14, GUIHelper.ColFaint, true);
        host._message.alignment = TextAnchor.MiddleCenter;
        FabricUI.SetStretch(host._message.rectTransform, FabricUI.S(10f), FabricUI.S(10f));
        host._message.gameObject.SetActive(false);

        // UV box as a thin outlined frame with a 1px dark outline around it,
        // placed over the texture; hidden until a box is set.
        host._uv = new GameObject("UV", typeof(RectTransform))
            .GetComponent<RectTransform>();
        host._uv.SetParent(tex.transform, false);
        // The dark outline is created first so the coloured line, as a later sibling, draws over
        // it.
        Frame(host._uv, 1f, new Color(0f, 0f, 0f, 0.6f), outside: true);
        Frame(host._uv, 2f, GUIHelper.ColUvBox, outside: false);
        host._uv.gameObject.SetActive(false);

        host._pivot = new GameObject("Pivot", typeof(RectTransform))
            .GetComponent<RectTransform>();
        host._pivot.SetParent(tex.transform, false);
        host._pivot.sizeDelta = new Vector2(FabricUI.S(18f), FabricUI.S(18f));
        Bar(host._pivot, new Vector2(0.5f, 0.5f), Vector2.zero,
            new Vector2(18f, 2f), GUIHelper.ColPivot, centred: true);
        Bar(host._pivot, new Vector2(0.5f, 0.5f), Vector2.zero,
            new Vector2(2f, 18f), GUIHelper.ColPivot, centred: true);
        host._pivot.gameObject.SetActive(false);

        // The name plate always shows, so its GameObject is discarded. The info plate is kept so
        // it can be hidden.
        host._name = Plate(go.transform, new Vector2(0f, 1f), FabricUI.S(12f), out _);
        host._name.fontStyle = FontStyle.Bold;
        host._name.color = GUIHelper.ColText;
        KitLetterSpacing.Set(host._name, NameSpacingEm);
        host._nameWidth = host._name.gameObject.AddComponent<UI.LayoutElement>();
        host._info = Plate(go.transform, new Vector2(1f, 1f), -FabricUI.S(12f), out host._infoPlate);

        return host;
    }

    public void SetLabels(string name, string info)
    {
        _name.text = (name ?? "").ToUpperInvariant();
        int chars = 0;
        foreach (char c in _name.text)
            if (!char.IsWhiteSpace(c)) chars++;
        // The text's preferred width doesn't include the added letter spacing, so the gaps are
        // added here. Whitespace isn't counted. Five letters at fontSize 13 gain 4 × 0.1 × 13 =
        // 5.2. An empty name gains nothing.
        _nameWidth.preferredWidth =
            _name.preferredWidth + Mathf.Max(0, chars - 1) * NameSpacingEm * _name.fontSize;
        _info.text = info ?? "";
        // With no info, the plate is hidden instead of leaving an empty plate on the border.
        _infoPlate.SetActive(!string.IsNullOrEmpty(info));
    }

    /// Null shows the darkened fill; otherwise the texture's UV window of it.
    public void SetTexture(Texture tex, Rect uv)
    {
        bool has = tex != null;
        _picture.enabled = has;
        if (!has) return;
        _picture.texture = tex;
        _picture.uvRect = uv;
        // The aspect ratio is that of the UV window in texels. A 0.5 × 0.25 window of a 256 × 256
        // texture is 128 × 64, giving 2. A zero height falls back to square.
        float w = uv.width * tex.width, h = uv.height * tex.height;
        _fit.aspectRatio = h > 0f ? w / h : 1f;
    }

    public void SetBackdrop(Color c) => _fill.color = c;

    /// Centred note over the picture; null or empty clears it.
    public void SetMessage(string text)
    {
        _message.text = text ?? "";
        _message.gameObject.SetActive(!string.IsNullOrEmpty(text));
    }

    /// Outlined frame around a cell-root UV rect in art UV space (0-1);
    /// null removes the box.
    public void SetUvBox(Rect? box)
    {
        _uv.gameObject.SetActive(box != null);
        if (box == null) return;
        var r = box.Value;
        // Anchoring to the rect's corners with zero offsets makes the box cover exactly that
        // fraction of the texture rect at any size.
        _uv.anchorMin = new Vector2(r.xMin, r.yMin);
        _uv.anchorMax = new Vector2(r.xMax, r.yMax);
        _uv.offsetMin = _uv.offsetMax = Vector2.zero;
    }

    /// Crosshair at the custom UV pivot, art UV space; null hides it.
    public void SetPivot(Vector2? p)
    {
        _pivot.gameObject.SetActive(p != null);
        if (p == null) return;
        _pivot.anchorMin = _pivot.anchorMax = p.Value;
        _pivot.anchoredPosition = Vector2.zero;
    }

    /// A label plate anchored to a far corner, its centre straddling the
    /// border by 1px; the outward inset is the callers' lead-in.
    private static UI.Text Plate(Transform parent, Vector2 anchor, float x, out GameObject plate)
    {
        plate = FabricUI.CreateHorizontalGroup(parent, "Plate", 0f,
            new RectOffset(FabricUI.SI(9), FabricUI.SI(9), 0, 0));
        FabricUI.AddLayout(plate, -1f, -1f, -1f, -1f, -1f, -1f, true);
        var img = plate.AddComponent<UI.Image>();
        img.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(3), FabricUI.SI(8));
        img.type = UI.Image.Type.Sliced;
        img.color = GUIHelper.ColSurface1;
        img.raycastTarget = false;
        FabricUI.AddBorder(plate, GUIHelper.ColBorderHi, 3);
        var fit = plate.AddComponent<UI.ContentSizeFitter>();
        // The plate's width follows its text.
        fit.horizontalFit = UI.ContentSizeFitter.FitMode.PreferredSize;
        var rt = (RectTransform)plate.transform;
        rt.anchorMin = rt.anchorMax = anchor;
        // The x pivot equals the corner, so the plate grows inward from it. The y pivot of 0.5
        // centres the plate on the border line.
        rt.pivot = new Vector2(anchor.x, 0.5f);
        rt.anchoredPosition = new Vector2(x, -FabricUI.S(1f));
        rt.sizeDelta = new Vector2(0f, FabricUI.S(19f));
        return FabricUI.CreateText(plate.transform, "Text", "", 13,
            GUIHelper.ColMuted, TextAnchor.MiddleLeft).GetComponent<UI.Text>();
    }

    /// A thin hollow rectangle around <paramref name="box"/>: outside by
    /// <paramref name="px"/> (the shadow) or inside (the line), as four edges.
    private static void Frame(RectTransform box, float px, Color c, bool outside)
    {
        float d = FabricUI.S(px);
        // Outside, each edge reaches d past the box on both ends, so the corners close. Inside,
        // each edge lies within the box's own bounds.
        Edge(box, new Vector2(0f, 1f), new Vector2(1f, 1f),
            new Vector2(outside ? -d : 0f, outside ? 0f : -d),
            new Vector2(outside ? d : 0f, outside ? d : 0f), c);
        Edge(box, new Vector2(0f, 0f), new Vector2(1f, 0f),
            new Vector2(outside ? -d : 0f, outside ? -d : 0f),
            new Vector2(outside ? d : 0f, outside ? 0f : d), c);
        Edge(box, new Vector2(0f, 0f), new Vector2(0f, 1f),
            new Vector2(outside ? -d : 0f, 0f),
            new Vector2(outside ? 0f : d, 0f), c);
        Edge(box, new Vector2(1f, 0f), new Vector2(1f, 1f),
            new Vector2(outside ? 0f : -d, 0f),
            new Vector2(outside ? d : 0f, 0f), c);
    }

    private static void Edge(RectTransform box, Vector2 a, Vector2 b,
        Vector2 offMin, Vector2 offMax, Color c)
    {
        var go = new GameObject("Edge", typeof(RectTransform));
        go.transform.SetParent(box, false);
        var img = go.AddComponent<UI.Image>();
        img.color = c;
        img.raycastTarget = false;
        var rt = (RectTransform)go.transform;
        rt.anchorMin = a;
        rt.anchorMax = b;
        rt.offsetMin = offMin;
        rt.offsetMax = offMax;
    }

    /// A small stroke anchored to a corner; inset is in unscaled design pixels
    /// and is inflated to physical at placement. Pivot defaults to the corner
    /// (edges grow inward); <paramref name="centred"/> grows symmetric strokes.
    private static void Bar(Transform parent, Vector2 anchor, Vector2 inset,
        Vector2 size, Color c, bool centred = false)
    {
        var go = new GameObject("Bar", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var img = go.AddComponent<UI.Image>();
        img.color = c;
        img.raycastTarget = false;
        FabricUI.AddLayout(go, -1f, -1f, -1f, -1f, -1f, -1f, true);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = anchor;
        rt.pivot = centred ? new Vector2(0.5f, 0.5f) : anchor;
        // Size and inset are given in design pixels and are scaled only here.
        rt.sizeDelta = new Vector2(FabricUI.S(size.x), FabricUI.S(size.y));
        rt.anchoredPosition = new Vector2(FabricUI.S(inset.x), FabricUI.S(inset.y));
    }
}
