using System;
using System.Collections.Generic;
using Stitchwork.GUI;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit;

// One panel in the new kit: a frame and a page, with a clip above it carrying the grip, the title,
// the lamp and a roll arrow that turns against the panel's edge. Rolled, the panel shrinks against
// the edge it is docked at into a spine, a strip or, floating, a bar.
public sealed class KitPanel : MonoBehaviour
{
    // Per-drag fades. NaN puts the panel back on the global setting.
    public static float FocusedDrag = float.NaN;
    public static float UnfocusedDrag = float.NaN;
    /// <summary>
    /// NaN means no per-drag value is set, and the config value is read each time instead.
    /// </summary>
    private static float Focused => !float.IsNaN(FocusedDrag) ? FocusedDrag : Plugin.Config.PanelOpacityFocused;
    private static float Unfocused => !float.IsNaN(UnfocusedDrag) ? UnfocusedDrag : Plugin.Config.PanelOpacityUnfocused;

    // The body keeps a 14 px pad and the clip side 32 high with its own 14 px hold above it.
    public const float FrameW = 8f, PadTop = 28f, Pad = 14f, ClipRise = 14f, ClipH = 32f;
    // The most opaque a panel gets while a box in it is typed into.
    public const float Typing = 0.8f;

    // How long it takes to roll or unroll, the opacity fades, and the width of the rolled shape.
    private const float RollSeconds = 0.28f, FadeSeconds = 0.16f;
    public const float RollW = 40f;
    // The bar shape's height.
    public const float BarH = 36f;
    // While unrolling, the content stays hidden until the frame is this far along, then fades in.
    private const float UnrollFadeFrom = 0.55f;

    private const float ReadoutSeconds = 0.25f;
    // Each surface's own readout text and tone for the rolled face, picked once a quarter of a second.
    public Func<(string text, Tone tone)> Readout;
    public enum Tone { Muted, Warn, Ok }

    private enum Shape { Spine, Strip, Bar }

    // The seam ring drawn just inside the plate.
    private RectTransform _seam;
    public Rect StageRectNow => StageRect();

    // The page inside the frame: a surface parents into Content, which sits inside it.
    public RectTransform Content { get; private set; }
    public RectTransform Page { get; private set; }
    public CanvasPanelDragger Dragger { get; private set; }

    private readonly Vector3[] _glassCorners = new Vector3[4];

    public bool ContentShown => !_rolled && !_transition;
    public bool Rolled => _rolled;

    private Image _shadow, _frame, _page;
    private RectTransform _rt, _clip;
    private Image _arrowIcon, _arrowHover;
    private KitTip _arrowTip;
    private DockEdge _arrowEdge = (DockEdge)(-1); // never a real edge, so the arrow reads before the first Update
    private CanvasGroup _pageGroup, _clipGroup;
    private GameObject _glassRoot;

    private RawImage _glass, _grain;

    private Color _board, _lamp, _plate;

    // The rolled face draws the tab icon and the title again, so they are kept.
    private int _identity;
    private string _title;

    // The title's letter-spacing tracks its text, so it is kept per label to be set again on each.
    private readonly List<Text> _titles = new();

    // Whether the page's EventSystem is the panel's right now, and the key naming the panel for it.
    private string _esHolder;
    private bool _esHeld;

    // Noted once per letting-go while this panel needs the click handler and one it does not control
    // is current, so a surface still answering to another EventSystem is heard about, never twice.
    private bool _foreignNoted;

    // The opacity follows the mouse over the panel, the clip shape too since it is part of it, and a
    // struck button still counts until the button comes back up, so a drag off the panel does not
    // fade it under the press it is in. A box holding its cursor types.
    private bool _pressHere;

    private KitValue _pa;

    // What the rolling still needs once it lands.
    private KitValue _roll;
    private bool _rolled, _unrolling;
    private Shape _shape;
    private Rect _full, _from, _to;
    private GameObject _face;
    private Text _readout;
    private float _readoutAt;
    private bool _transition;
    private bool _resolved;
    private bool _arrowRolled;
    private RectTransform _side, _close;

    private KitValue _grow;
    private float _grown;
    private float _growWant;

    // The side and close buttons live on the clip, which the spine and strip shapes take away. They
    // are hidden while the panel is rolled and put back when it is unrolled again.
    public void AddClipButton(
        string name, string glyph, System.Action click, string tooltip,
        System.Func<bool> lit = null)
    {
        // The side row is made with the first button. It is hung off the clip's left end, so its
        // right edge sits 8 px outside the clip.
        if (_side == null)
        {
            var row = FabricUI.CreateHorizontalGroup(_clip, "Side", 8, null);
            FabricUI.AddLayout(row, -1, -1, -1, -1, -1, -1, true);
            var f = row.AddComponent<ContentSizeFitter>();
            f.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            f.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _side = row.transform as RectTransform;
            _side.anchorMin = _side.anchorMax = new Vector2(0, 0.5f);
            _side.pivot = new Vector2(1, 0.5f);
            _side.anchoredPosition = new Vector2(-FabricUI.S(8), 0);
            // A row made while rolled stays hidden until Finish shows it after unrolling.
            _side.gameObject.SetActive(!_rolled && !_transition);
        }
        ClipPlate(_side, name, click, tooltip, lit, plate =>
        {
            var t = FabricUI.CreateText(plate, "Glyph", glyph, 15, null, TextAnchor.MiddleCenter).GetComponent<Text>();
            t.fontStyle = FontStyle.Bold;
            t.raycastTarget = false;
            FabricUI.SetStretch(t.transform as RectTransform, 0, 0, 0, 0);
            return t;
        });
    }

    // The close button at the clip's right end, the same size as the others.
    public void AddCloseButton(System.Action close, string tooltip)
    {
        // Only one close button is ever made, and later calls are ignored.
        if (_close != null) return;
        var go = ClipPlate(_clip, "Close", close, tooltip, null, plate => Icon(
            plate, "Icon", KitAssets.PanelIcon("x"), GUIHelper.ColMuted, 16));
        FabricUI.AddLayout(go, -1, -1, -1, -1, -1, -1, true);
        _close = go.transform as RectTransform;
        _close.anchorMin = _close.anchorMax = new Vector2(1, 0.5f);
        _close.pivot = new Vector2(0.5f, 0.5f);
        // Centred 24 px past the clip's right end. At 32 px square, this leaves an 8 px gap.
        _close.anchoredPosition = new Vector2(FabricUI.S(24), 0);
        _close.sizeDelta = new Vector2(FabricUI.S(ClipH), FabricUI.S(ClipH));
        go.SetActive(!_rolled && !_transition);
    }

    private GameObject ClipPlate(
        Transform parent, string name, System.Action click, string tooltip,
        System.Func<bool> lit, System.Func<Transform, Graphic> glyph)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        FabricUI.AddLayout(go, FabricUI.S(ClipH), FabricUI.S(ClipH), -1, -1, -1, -1, false);
        var pill = FabricUI.CreateRoundedSprite(FabricUI.SI(6), FabricUI.SI(16));
        var sh = KitParts.Layer(go.transform, "Ledge", pill, new Color(0, 0, 0, 0.45f), true, true);
        FabricUI.SetStretch(sh.transform as RectTransform, 0, 0, FabricUI.S(3), -FabricUI.S(3));
        var disc = KitParts.Layer(go.transform, "Plate", pill, _plate, true, true);
        disc.raycastTarget = true;
        var border = FabricUI.AddBorder(disc.gameObject, GUIHelper.ColBorderHi, 6, 1);
        var wash = KitParts.Layer(go.transform, "Hover", pill, Color.clear, true, true);
        var g = glyph(go.transform);
        bool over = false;
        void normal()
        {
            // lit is read again only on hover changes and clicks, not every frame.
            bool on = lit != null && lit();
            wash.color = over ? KitHover.HoverTint : Color.clear;
            border.color = over || on ? GUIHelper.ColMuted : GUIHelper.ColBorderHi;
            g.color = over || on ? GUIHelper.ColText : GUIHelper.ColMuted;
        }
        KitPressShrink.Attach(go);
        var hover = go.AddComponent<KitClickable>();
        // The look is refreshed after the click so that a state the click toggled shows at once.
        hover.Click = () => { click?.Invoke(); normal(); };
        hover.Hover = on => { over = on; normal(); };
        KitTip.Set(go, tooltip);
        normal();
        return go;
    }

    // Builds the surface into the canvas root, hidden until the window toggles it.
    public static KitPanel Create(string name, string title, int identity, Vector2 sizeBase)
    {
        var go = new GameObject(name, typeof(RectTransform));
        // The object is made inactive before the component is added, so OnEnable, and with it Fit,
        // which reads Dragger, cannot run until Build has finished.
        go.SetActive(false);
        go.transform.SetParent(FabricUI.RootCanvas.transform, false);
        var panel = go.AddComponent<KitPanel>();
        panel.Build(title, identity, sizeBase);
        return panel;
    }
    // The board is the hem mixed 42% into a dark base.
    public static Color BoardOf(Color hem)
        => new Color(hem.r * 0.42f + 26f / 255f * 0.58f, hem.g * 0.42f + 26f / 255f * 0.58f, hem.b * 0.42f + 27f / 255f * 0.58f, 1f);

    private void Build(string title, int identity, Vector2 sizeBase)
    {
        var (glow, plate, hem) = GUIHelper.TabIdentity[identity];
        _identity = identity;
        _title = title;
        _lamp = glow;
        _plate = plate;
        _board = BoardOf(hem);

        _esHolder = "panel:" + name;
        _rt = (RectTransform)transform;
        _rt.pivot = _rt.anchorMin = _rt.anchorMax = new Vector2(0, 1);
        // The uncapped design height is kept so that Fit can grow the panel back to it once the
        // stage is tall enough again.
        _designH = sizeBase.y;
        _rt.sizeDelta = new Vector2(FabricUI.S(sizeBase.x), FabricUI.S(Mathf.Min(sizeBase.y, FitH())));

        _shadow = KitParts.Layer(transform, "Shadow",
            KitSprites.SoftShadow(FabricUI.SI(10), FabricUI.SI(ClipH)), Color.black, true, false);
        FabricUI.SetStretch(_shadow.transform as RectTransform, -FabricUI.S(ClipH), -FabricUI.S(ClipH), -FabricUI.S(20), -FabricUI.S(44));
        var glassHost = KitParts.Layer(transform, "Glass",
            FabricUI.CreateRoundedSprite(FabricUI.SI(10), FabricUI.SI(ClipH)), Color.white, true, false);
        // The rounded sprite only clips the blur and grain to the panel's corners. Its own white
        // is never drawn.
        glassHost.gameObject.AddComponent<Mask>().showMaskGraphic = false;
        _glassRoot = glassHost.gameObject;
        _glass = KitParts.RawLayer(_glassRoot.transform, "Blur", null, Color.white);
        _grain = KitParts.RawLayer(_glassRoot.transform, "Grain", null, Color.white);
        _glassRoot.SetActive(false);

        _frame = KitParts.Layer(transform, "Frame",
            FabricUI.CreateRoundedSprite(FabricUI.SI(10), FabricUI.SI(ClipH)), _board, true, false);
        _frame.raycastTarget = true; // the whole shape drags the panel, not just its pad

        // The seam is drawn a hair inside the plate, so the plate's own edge cannot hide it.
        _seam = KitParts.Layer(transform, "Seam", KitAssets.Frame("seam-frame"),
                new Color(GUIHelper.ColBone.r, GUIHelper.ColBone.g, GUIHelper.ColBone.b, 0.38f), true, false)
            .transform as RectTransform;
        _seam.GetComponent<Image>().type = Image.Type.Sliced;
        _seam.GetComponent<Image>().pixelsPerUnitMultiplier = KitAssets.FrameMultiplier;
        // A missing seam sprite would draw as a solid rectangle, so the seam is turned off
        // instead.
        if (_seam.GetComponent<Image>().sprite == null) _seam.GetComponent<Image>().enabled = false;
        SetSeamInset(4);

        // The payload plate, inside the frame.
        _page = KitParts.Layer(transform, "Page",
            FabricUI.CreateRoundedSprite(FabricUI.SI(4), FabricUI.SI(16)), GUIHelper.ColSurface, true, false);
        _page.raycastTarget = true;
        _page.gameObject.AddComponent<KitPageSink>(); // swallows a drag that misses every box
        _page.gameObject.AddComponent<RectMask2D>(); // whatever a surface parents in stays inside
        _pageGroup = _page.gameObject.AddComponent<CanvasGroup>();
        Page = _page.transform as RectTransform;
        FabricUI.SetStretch(Page, FabricUI.S(8), FabricUI.S(8), FabricUI.S(8), FabricUI.S(8));

        Content = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
        Content.SetParent(Page, false);
        FabricUI.SetStretch(Content, FabricUI.S(Pad), FabricUI.S(Pad), FabricUI.S(PadTop), FabricUI.S(Pad));

        BuildClip();
        Dragger = gameObject.AddComponent<CanvasPanelDragger>();
        // One voice: the drag circle and the panel state share the lamp's hue.
        Dragger.DockLight = _lamp;
        // The bar re-opens at the slot it is given.
        Dragger.OpenAt = s => UnrollTo(s);
        Dragger.RollHome = (home, edge) => RollHomeTo(home, edge);
        // The panel starts at the unfocused opacity. Update raises it when the pointer or a drag
        // reaches it.
        _pa = new KitValue(Unfocused, p => ApplyOpacity(p));
        _roll = new KitValue(0f, t => ApplyRoll(t));
    }

    // The clip above the frame: the grip, the title, the lamp and the roll arrow on a plate.
    private void BuildClip()
    {
        var clip = FabricUI.CreateHorizontalGroup(transform, "Clip", 8,
            new RectOffset(FabricUI.SI(10), FabricUI.SI(6), 0, 0));
        clip.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleCenter;
        _clip = clip.transform as RectTransform;
        _clip.pivot = _clip.anchorMin = _clip.anchorMax = new Vector2(0.5f, 1);
        // With the pivot at the top, the clip's top is 14 px above the frame. Its 32 px height
        // then reaches 18 px into the frame.
        _clip.anchoredPosition = new Vector2(0, FabricUI.S(ClipRise));
        _clipGroup = clip.AddComponent<CanvasGroup>();
        FabricUI.AddLayout(clip, -1, FabricUI.S(ClipH), FabricUI.S(150), FabricUI.S(ClipH), -1, -1, false);
        var fit = clip.AddComponent<ContentSizeFitter>();
        fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        var pill = FabricUI.CreateRoundedSprite(FabricUI.SI(6), FabricUI.SI(16));
        var ledge = KitParts.Layer(clip.transform, "Ledge", pill, new Color(0, 0, 0, 0.45f), true, true);
        FabricUI.SetStretch(ledge.transform as RectTransform, 0, 0, FabricUI.S(3), -FabricUI.S(3));
        var plate = KitParts.Layer(clip.transform, "Plate", pill, _plate, true, true);
        plate.raycastTarget = true;
        FabricUI.AddBorder(plate.gameObject, GUIHelper.ColBorderHi, 6, 1);

        FabricUI.AddLayout(Icon(clip.transform, "Grip", KitAssets.PanelIcon("grip-vertical"), GUIHelper.ColFaint, 16).gameObject,
            FabricUI.S(16), FabricUI.S(16), -1, -1, -1, -1, false);
        Title(clip.transform);

        var lamp = new GameObject("Lamp", typeof(RectTransform));
        lamp.transform.SetParent(clip.transform, false);
        FabricUI.AddLayout(lamp, FabricUI.S(18), FabricUI.S(6), -1, -1, -1, -1, false);
        var bulb = new GameObject("Bulb", typeof(RectTransform));
        bulb.transform.SetParent(lamp.transform, false);
        FabricUI.SetStretch(bulb.transform as RectTransform, FabricUI.S(2), 0, 0, 0);
        Bulb(bulb.transform);

        var roll = new GameObject("Roll", typeof(RectTransform));
        roll.transform.SetParent(clip.transform, false);
        FabricUI.AddLayout(roll, FabricUI.S(24), FabricUI.S(24), -1, -1, -1, -1, false);
        _arrowHover = KitParts.Layer(roll.transform, "Hover",
            FabricUI.CreateRoundedSprite(FabricUI.SI(4), FabricUI.SI(12)), Color.clear, true, true);
        _arrowHover.raycastTarget = true;
        _arrowIcon = Icon(roll.transform, "Icon", null, GUIHelper.ColMuted, 16);
        var arrowRt = _arrowIcon.transform as RectTransform;
        arrowRt.pivot = arrowRt.anchorMin = arrowRt.anchorMax = new Vector2(0.5f, 0.5f);
        arrowRt.sizeDelta = new Vector2(FabricUI.S(16), FabricUI.S(16));
        var arrow = roll.AddComponent<KitClickable>();
        arrow.Click = () =>
        {
            if (_rolled) Unroll();
            else Roll();
        };
        arrow.Hover = on =>
        {
            _arrowHover.color = on ? KitHover.HoverTint : Color.clear;
            _arrowIcon.color = on ? GUIHelper.ColText : GUIHelper.ColMuted;
        };
        // The tip starts empty. RefreshArrow fills it on the first Update, because of _arrowEdge's
        // starting value.
        _arrowTip = KitTip.Set(roll, "");
        KitTip.Set(clip, null,
            new KitHint(Loc.T("Move, by the title or the frame"), KitInput.Drag),
            new KitHint(Loc.T("Send it home"), KitInput.DoubleClick),
            new KitHint(Loc.T("Cancel a drag"), KitInput.RightClick));
    }

    // Renames every title label the panel has drawn, the clip's and the rolled face's alike.
    public void SetTitle(string title)
    {
        // An unchanged title is skipped, so the labels are not laid out again.
        if (title == _title) return;
        _title = title;
        foreach (var label in _titles)
        {
            // Labels on a destroyed face stay in the list but compare equal to null, so they are
            // skipped.
            if (label == null) continue;
            label.text = title;
            FabricUI.AddLayout(label.gameObject, TitleWidth(label), -1, -1, -1, -1, -1, false);
        }
    }

    private float TitleWidth(Text text)
        => text.preferredWidth + 0.06f * text.fontSize * Mathf.Max(0, _title.Length - 1);

    private Text Title(Transform parent)
    {
        var go = FabricUI.CreateText(parent, "Title", _title, 14, GUIHelper.ColText, TextAnchor.MiddleLeft);
        var text = go.GetComponent<Text>();
        _titles.Add(text);
        text.fontStyle = FontStyle.Bold;
        // This must match the 0.06 in TitleWidth, or the layout width will not fit the drawn text.
        KitLetterSpacing.Set(text, 0.06f);
        FabricUI.AddLayout(go, TitleWidth(text), -1, -1, -1, -1, -1, false);
        return text;
    }

    // The lamp: two glows in the panel's hue around a pale core.
    private void Bulb(Transform parent)
    {
        Glow(parent, "Far", 0.2f, 1, 8);
        Glow(parent, "Near", 0.6f, 0, 4);
        var core = GUIHelper.ColLampCore;
        KitParts.Layer(parent, "Core", FabricUI.CreateRoundedSprite(FabricUI.SI(3), FabricUI.SI(8)),
            new Color(core.r, core.g, core.b, 0.9f), true, true);
    }

    private void Glow(Transform parent, string name, float alpha, float spread, float blur)
    {
        var glow = KitParts.Layer(parent, name, KitSprites.SoftShadow(FabricUI.SI(3 + spread), FabricUI.SI(blur)),
            new Color(_lamp.r, _lamp.g, _lamp.b, alpha), true, true);
        // The glow reaches past the bulb by spread plus blur: 9 px for Far and 4 px for Near.
        float out_ = FabricUI.S(spread + blur);
        FabricUI.SetStretch(glow.transform as RectTransform, -out_, -out_, -out_, -out_);
    }

    private static Image Icon(Transform parent, string name, Sprite sprite, Color color, float sizeBase)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var image = go.AddComponent<Image>();
        image.sprite = sprite;
        image.color = color;
        image.raycastTarget = false;
        image.preserveAspect = true;
        // An image with no sprite would draw a white square. The arrow's icon starts this way
        // until RefreshArrow sets one.
        if (sprite == null) image.enabled = false;
        ((RectTransform)go.transform).sizeDelta = new Vector2(FabricUI.S(sizeBase), FabricUI.S(sizeBase));
        return image;
    }

    // Drawn once per frame the panel is open, a single texture copy and this quad.
    private void SyncGlass()
    {
        var backdrop = KitGlass.Backdrop;
        // No glass is drawn without a backdrop, or while the page is fully faded, as it is during
        // the ends of a roll and when rolled.
        bool on = backdrop != null && _pageGroup.alpha > 0
                  && _pa.Value < 0.999f; // the quad is hidden the moment the opacity has landed
        if (_glassRoot.activeSelf != on) _glassRoot.SetActive(on);
        if (!on) return;
        _glass.texture = backdrop;
        _rt.GetWorldCorners(_glassCorners);
        float w = _glassCorners[2].x - _glassCorners[0].x, h = _glassCorners[2].y - _glassCorners[0].y;
        // This maps the panel's screen corners into the backdrop as fractions of the screen. A
        // panel spanning x 100..500 on a 1000-wide screen samples u 0.1 with width 0.4.
        _glass.uvRect = new Rect(
            _glassCorners[0].x / Screen.width, _glassCorners[0].y / Screen.height,
            w / Screen.width, h / Screen.height);
        _grain.texture = KitGlass.Grain;
        // The grain repeats every 64 px, so a 400 px wide panel tiles it 6.25 times.
        _grain.uvRect = new Rect(0, 0, w / 64f, h / 64f);
        _grain.color = new Color(1, 1, 1, 0.14f * KitGlass.Strength);
    }

    // The frame, the page and the shadow follow the panel's opacity.
    private void ApplyOpacity(float pa)
    {
        if (this == null) return; // the restore lands after the window has closed
        _frame.color = new Color(_board.r, _board.g, _board.b, pa);
        _page.color = new Color(GUIHelper.ColSurface.r, GUIHelper.ColSurface.g, GUIHelper.ColSurface.b, pa);
        _shadow.color = new Color(0f, 0f, 0f, 0.5f * pa);
    }

    // The seam ring inset from the plate by this much.
    private void SetSeamInset(float px) => FabricUI.SetStretch(_seam, FabricUI.S(px), FabricUI.S(px), FabricUI.S(px), FabricUI.S(px));

    // ------------------------------------------------------------------ rolling

    // Rolls the panel against the edge it is docked at: a spine on a side, a strip along another
    // edge, a bar when it floats.
    public void Roll()
    {
        if (_rolled || _transition) return;

        var edge = Dragger.Edge;
        _shape = edge is DockEdge.L or DockEdge.R ? Shape.Spine
            : edge != DockEdge.None ? Shape.Strip : Shape.Bar;
        // The full rect is kept so that unrolling returns to this exact size and place.
        _full = StageRect();
        _from = _full;
        _to = RolledRect(_full, edge);
        _rolled = true;
        _unrolling = false;
        // Locked keeps the dragger from moving the panel while its rect is being animated.
        Dragger.Locked = true;
        if (_side != null) _side.gameObject.SetActive(false);
        if (_close != null) _close.gameObject.SetActive(false);
        // The content pins to the edge it rolls against at the size it has now, so it does not
        // resize with the frame as it narrows.
        PinContent(Content.rect.size);
        Begin();
    }

    private void PinContent(Vector2 size)
    {
        var edge = Dragger.Edge;
        // The content is pinned to the corner it rolls toward: right for R, bottom for BL and BR,
        // otherwise top-left. Its pads are measured from that corner.
        float x = edge == DockEdge.R ? 1 : 0;
        float y = edge is DockEdge.BL or DockEdge.BR ? 0 : 1;
        Content.anchorMin = Content.anchorMax = Content.pivot = new Vector2(x, y);
        Content.anchoredPosition = new Vector2(
            x > 0 ? -FabricUI.S(Pad) : FabricUI.S(Pad),
            y > 0 ? -FabricUI.S(PadTop) : FabricUI.S(Pad));
        // Negative sizes are clamped to 0, for example when the destination is smaller than the
        // frame and pads.
        Content.sizeDelta = new Vector2(Mathf.Max(0, size.x), Mathf.Max(0, size.y));
    }

    private void UnpinContent()
        => FabricUI.SetStretch(Content, FabricUI.S(Pad), FabricUI.S(Pad), FabricUI.S(PadTop), FabricUI.S(Pad));

    private static Rect RolledRect(Rect full, DockEdge edge) => edge switch
    {
        DockEdge.R => new Rect(full.xMax - RollW, full.y, RollW, full.height),
        DockEdge.L => new Rect(full.x, full.y, RollW, full.height),
        DockEdge.None => new Rect(full.x, full.y, full.width, BarH),
        _ => new Rect(full.x, full.yMax - RollW, full.width, RollW),
    };

    // Back out to the full size, at the slot given when there is one. The shape's own rect is drawn
    // in stage space, and the size animates alongside the position.
    public void Unroll() => UnrollTo(null);
    private void UnrollTo(Vector2? slot)
    {
        if (!_rolled || _transition) return;

        var dest = _full;
        _resolved = false;
        if (_shape == Shape.Bar)
        {
            // Where it came down is where it stays, clamped onto the stage, unless a slot was given.
            var d = StageRect();
            // Stage y grows downward. With StageH 1080 and a 600-high panel, the drop point's y is
            // clamped into 110..480. The Max keeps the range valid on a short stage.
            dest.position = slot ?? new Vector2(d.x, Mathf.Clamp(d.y, 110f, Mathf.Max(110f, KitDock.StageH - dest.height)));
            // A bar that had to be moved back onto the stage counts as placed elsewhere, and
            // Finish reports its new position.
            _resolved = slot == null && dest.position != d.position;
        }
        // Docked, it takes a free slot along its edge if another panel already covers the rect it
        // would open at.
        if (Dragger.Edge != DockEdge.None && !Dragger.Floats)
        {
            var others = CanvasPanelDragger.OtherPanels(Dragger, true);
            foreach (var o in others)
                if (o.Overlaps(dest))
                {
                    dest.position = KitDock.Slot(Dragger.Edge, dest, others, KitDock.StageW, KitDock.StageH);
                    _resolved = true;
                    break;
                }
        }
        _from = StageRect();
        _to = dest;
        _rolled = false;
        _unrolling = true;
        Dragger.Locked = true;
        Dragger.FullSize = null;
        // The face goes at once, so its title and readout stop updating before the frame starts
        // growing.
        if (_face != null) { UnityEngine.Object.Destroy(_face); _face = null; _readout = null; }
        SetSeamInset(4);
        // The content is pinned at the size it will have once open, and the page and clip are shown
        // again, faded out until the roll brings them in.
        float scale = GUIHelper.Scale;
        // This is the content size the open layout will give: the page's 8 px inset and the 14 px
        // pads on each side. The width takes PadTop for its two side pads, which matches while
        // PadTop is 2 × Pad. For a 400 × 600 destination it gives 356 × 542, times the scale.
        PinContent(new Vector2((dest.width - 2 * FrameW - PadTop) * scale, (dest.height - 2 * FrameW - PadTop - Pad) * scale));
        _page.gameObject.SetActive(true);
        _pageGroup.alpha = 0;
        _clip.gameObject.SetActive(true);
        // A bar never hid its clip, so it is left visible. The other shapes fade it back in with
        // the content.
        if (_shape != Shape.Bar) _clipGroup.alpha = 0;
        Begin();
    }

    // Re-docking a bar from a restore: it turns into the spine or strip of the edge it is sent to.
    private void RollHomeTo(Vector2 home, DockEdge edge)
    {
        if (!_rolled || _transition || _shape != Shape.Bar) return;
        // Only the position is replaced. The rolled size is kept, and a later unroll opens at
        // home.
        _full.position = home;
        _shape = edge is DockEdge.L or DockEdge.R ? Shape.Spine : Shape.Strip;
        _from = StageRect();
        _to = RolledRect(_full, edge);
        _unrolling = false;
        Dragger.Locked = true;
        Dragger.FullSize = null;
        Begin();
    }

    private void Begin()
    {
        _transition = true;
        // The snap restarts the progress at 0 even after an earlier roll left it at 1.
        _roll.Snap(0);
        _roll.To(1, RollSeconds, KitEase.Out);
    }

    private void ApplyRoll(float t)
    {
        // _roll is created at 0, which applies once during Build. _transition is false then, so
        // the panel's rect is left untouched.
        if (this == null || !_transition) return; // the snap at build time lands before a roll begins
        SetStage(new Rect(
            Mathf.LerpUnclamped(_from.x, _to.x, t), Mathf.LerpUnclamped(_from.y, _to.y, t),
            Mathf.LerpUnclamped(_from.width, _to.width, t), Mathf.LerpUnclamped(_from.height, _to.height, t)));
        // Unrolling holds the content back until the frame is most of the way open and brings it in
        // over the rest; rolling fades it away before the frame narrows.
        float contentAlpha = _unrolling
            ? Mathf.Clamp01((t - UnrollFadeFrom) / (1f - UnrollFadeFrom))
            : 1f - Mathf.Clamp01(t * RollSeconds / FadeSeconds);
        _pageGroup.alpha = contentAlpha;
        // The clip fades with the content, driven from the roll's own progress.
        if (_shape != Shape.Bar) _clipGroup.alpha = contentAlpha;
        // Finish runs only once the tween reports its end value of 1.
        if (t >= 1) Finish();
    }

    private void Finish()
    {
        _transition = false;
        if (_unrolling)
        {
            UnpinContent();
            Dragger.Locked = false;
            if (_side != null) _side.gameObject.SetActive(true);
            if (_close != null) _close.gameObject.SetActive(true);
            // A grow asked for while rolled is finished now that the panel is open again.
            if (_grow != null && !Mathf.Approximately(_grow.Target, _growWant))
                _grow.To(_growWant, RollSeconds, KitEase.Out);
            // Opened in a slot other than the one it was rolled in, the new position is reported.
            if (_resolved) Dragger.Placed?.Invoke(_rt.anchoredPosition, false);
            return;
        }
        // The page is deactivated only once fully rolled. During the roll it is faded, so it is
        // still laid out.
        _page.gameObject.SetActive(false);
        if (_shape == Shape.Bar)
        {
            // The bar keeps its clip: it stays movable and remembers its full size.
            Dragger.Locked = false;
            // FullSize lets the dragger treat the small bar as the full panel it will become.
            Dragger.FullSize = _full.size;
            return;
        }
        _clip.gameObject.SetActive(false);
        SetSeamInset(2);
        BuildFace();
    }

    // ------------------------------------------------------------------ rolling face

    // The rolled shape seen square against the edge: a strip along a top or bottom wall, the face
    // turned sideways along a side wall.
    private void BuildFace()
    {
        _face = new GameObject("Face", typeof(RectTransform));
        _face.transform.SetParent(transform, false);
        // Just above the seam ring, so the lit node is not held back by it.
        _face.transform.SetSiblingIndex(_seam.GetSiblingIndex() + 1);
        FabricUI.SetStretch(_face.transform as RectTransform, FabricUI.S(5), FabricUI.S(5), FabricUI.S(5), FabricUI.S(5));

        var pill = FabricUI.CreateRoundedSprite(FabricUI.SI(6), FabricUI.SI(16));
        var ledge = KitParts.Layer(_face.transform, "Ledge", pill, new Color(0, 0, 0, 0.45f), true, true);
        FabricUI.SetStretch(ledge.transform as RectTransform, 0, 0, FabricUI.S(2), -FabricUI.S(2));
        var bg = KitParts.Layer(_face.transform, "Plate", pill, _plate, true, true);
        bg.raycastTarget = true;
        var border = FabricUI.AddBorder(bg.gameObject, GUIHelper.ColBorderHi, 6, 1);

        var click = _face.AddComponent<KitClickable>();
        click.Click = Unroll;
        click.Hover = on => border.color = on ? GUIHelper.ColMuted : GUIHelper.ColBorderHi;
        KitTip.Set(_face, null, new KitHint(Loc.T("Unroll"), KitInput.Click));

        RectTransform row;
        if (_shape == Shape.Spine)
        {
            // Sideways: the icon at the face's top, the lamp below it, and the title reading along
            // the rest.
            var icon = Icon(_face.transform, "Icon", KitAssets.TabIcon(_identity), _lamp, 20).transform as RectTransform;
            TopCentre(icon, 8);
            var nodeGo = new GameObject("Lamp", typeof(RectTransform));
            var node = nodeGo.GetComponent<RectTransform>();
            node.SetParent(_face.transform, false);
            node.sizeDelta = new Vector2(FabricUI.S(6), FabricUI.S(16));
            TopCentre(node, BarH);
            Bulb(node);
            var run = FabricUI.CreateHorizontalGroup(_face.transform, "Run", 8, null).GetComponent<RectTransform>();
            run.anchorMin = run.anchorMax = new Vector2(0.5f, 1);
            run.pivot = new Vector2(0, 0.5f);
            run.anchoredPosition = new Vector2(0, -FabricUI.S(64));
            // The run is rotated, so its width runs down the spine. The 10 is the face's 5 px
            // inset at each end, and 72 is the room for the icon and lamp. A 500-high panel gives
            // 418.
            run.sizeDelta = new Vector2(FabricUI.S(Mathf.Max(0, _full.height - 10 - 72)), FabricUI.S(30));
            // It is turned -90° about its left-middle pivot, so the title reads downward from 64
            // px below the top.
            run.localRotation = Quaternion.Euler(0, 0, -90);
            row = run;
        }
        else
        {
            row = FabricUI.CreateHorizontalGroup(_face.transform, "Row", 8,
                new RectOffset(FabricUI.SI(10), FabricUI.SI(10), 0, 0)).GetComponent<RectTransform>();
            FabricUI.SetStretch(row, 0, 0, 0, 0);
            FabricUI.AddLayout(Icon(row, "Icon", KitAssets.TabIcon(_identity), _lamp, 20).gameObject,
                FabricUI.S(20), FabricUI.S(20), -1, -1, -1, -1, false);
            // The strip keeps its lamp at the reader's left, after the icon.
            var stripNodeGo = new GameObject("Lamp", typeof(RectTransform));
            stripNodeGo.transform.SetParent(row, false);
            FabricUI.AddLayout(stripNodeGo, FabricUI.S(16), FabricUI.S(6), -1, -1, -1, -1, false);
            Bulb(stripNodeGo.transform);
        }

        Title(row);
        var readout = FabricUI.CreateText(row, "Readout", "", 13, GUIHelper.ColMuted, TextAnchor.MiddleLeft).GetComponent<Text>();
        _readout = readout;
        // Zero makes the first Update fill the readout at once.
        _readoutAt = 0;
    }

    private static void TopCentre(RectTransform rt, float down)
    {
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1);
        rt.pivot = new Vector2(0.5f, 1);
        rt.anchoredPosition = new Vector2(0, -FabricUI.S(down));
    }

    private void RefreshReadout()
    {
        // Unscaled time keeps the readout ticking while the game's time scale is changed or
        // paused.
        _readoutAt = Time.unscaledTime + ReadoutSeconds;
        var (text, tone) =
            Readout?.Invoke() ?? ("", Tone.Muted);
        _readout.text = text ?? "";
        _readout.color = tone == Tone.Warn ? GUIHelper.ColWarn
            : tone == Tone.Ok ? GUIHelper.ColConfirmText : GUIHelper.ColMuted;
    }

    // The arrow names what it does against the edge the panel is at.
    private void RefreshArrow()
    {
        _arrowEdge = Dragger.Edge;
        // The state drawn is recorded, so Update redraws the arrow only when the edge or the
        // rolled state changes.
        _arrowRolled = _rolled;
        string glyph;
        string tip;
        if (_rolled) { glyph = "chevron-down"; tip = Loc.T("Unroll"); }
        else switch (_arrowEdge)
        {
            case DockEdge.L: glyph = "chevron-left"; tip = Loc.T("Roll against the left edge"); break;
            case DockEdge.R: glyph = "chevron-right"; tip = Loc.T("Roll against the right edge"); break;
            case DockEdge.BL: case DockEdge.BR: glyph = "chevron-down"; tip = Loc.T("Roll down onto the bottom edge"); break;
            default: glyph = "chevron-up"; tip = Loc.T("Roll up to the clip"); break;
        }
        _arrowIcon.sprite = KitAssets.PanelIcon(glyph);
        _arrowIcon.enabled = _arrowIcon.sprite != null;
        _arrowTip.Text = tip;
    }

    // Stage space holds positions the canvas-wide scale shares, so the roll's frames are in it.
    private Rect StageRect()
    {
        float s = GUIHelper.Scale;
        // y is negated because the panel is pinned top-left and moves downward in negative
        // anchored y. At scale 1.5, a position of (150, -300) and a size of (600, 900) give (100,
        // 200, 400, 600).
        return new Rect(_rt.anchoredPosition.x / s, -_rt.anchoredPosition.y / s,
            _rt.sizeDelta.x / s, _rt.sizeDelta.y / s);
    }

    private void SetStage(Rect r)
    {
        float s = GUIHelper.Scale;
        _rt.anchoredPosition = new Vector2(r.x * s, -r.y * s);
        _rt.sizeDelta = new Vector2(r.width * s, r.height * s);
    }

    // The lift for a panel whose height changes while its bottom stays where it is, so it grows
    // upward, in stage units. The size is eased over rather than snapped; while the panel is rolled
    // the lift waits until it is open again.
    public void SetGrow(float upBase)
    {
        _grow ??= new KitValue(0, v =>
        {
            if (this == null) return;
            // Only the difference from what was applied before is added. This lets the position
            // and size stay the panel's own while the lift is eased.
            float step = v - _grown;
            _grown = v;
            float s = GUIHelper.Scale;
            // Raising the top and growing the height by the same step keeps the bottom fixed. A
            // step of +20 at scale 1 lifts the top 20 px and adds 20 px of height.
            _rt.anchoredPosition += new Vector2(0, step * s);
            _rt.sizeDelta += new Vector2(0, step * s);
        });
        _growWant = upBase;
        // The wanted lift is still stored, and Finish eases to it once the panel is open again.
        if (_rolled || _transition) return; // filed away, it comes open at the size it last had
        _grow.To(upBase, RollSeconds, KitEase.Out);
    }

    // The lift a panel's height asked of it and has been given.
    public float Grown => _grown;

    // Whether a screen point falls on the panel, its clip or its clip buttons.
    public bool Covers(Vector2 screenPoint)
    {
        if (!isActiveAndEnabled) return false;
        return RectTransformUtility.RectangleContainsScreenPoint(_rt, screenPoint, null)
            || (_clip.gameObject.activeSelf && RectTransformUtility.RectangleContainsScreenPoint(_clip, screenPoint, null))
            || (_side != null && _side.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(_side, screenPoint, null))
            || (_close != null && _close.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(_close, screenPoint, null));
    }

    // Fitted to the stage and counted by the glass whenever it is shown.
    private void OnEnable()
    {
        Fit();
        // This is paired with PanelShown(false) in OnDisable, so the glass's count of shown panels
        // stays balanced.
        KitGlass.PanelShown(true);
    }

    // The panel is kept on the stage at its designed height, or less when the stage is too short;
    // a rolled, rolling or dragged panel is left alone.
    private float _designH;
    /// <summary>
    /// Set only after Fit gets past its early return, so a refit skipped while rolled, rolling or
    /// dragged is tried again on every Update until it runs.
    /// </summary>
    private Vector2 _fitStage = new Vector2(-1, -1);
    // The tallest a panel may be on the stage.
    private static float FitH() => KitDock.StageH - 110f - RollW;

    private void Fit()
    {
        // The stage size is deliberately not recorded here, so this skipped fit stays pending.
        if (_rolled || _transition || Dragger.Moving) return;
        _fitStage = new Vector2(KitDock.StageW, KitDock.StageH);
        var r = StageRect();
        float h = Mathf.Min(_designH + _grown, FitH());
        float x = Mathf.Clamp(r.x, 0, Mathf.Max(0, KitDock.StageW - r.width));
        // With StageH 1080 and h 600, y is held between 110 and 440. The Max keeps the bounds
        // ordered when the stage is shorter than the panel.
        float y = Mathf.Clamp(r.y, 110f, Mathf.Max(110f, KitDock.StageH - RollW - h));
        if (!Mathf.Approximately(h, r.height) || !Mathf.Approximately(x, r.x) || !Mathf.Approximately(y, r.y))
            SetStage(new Rect(x, y, r.width, h));
    }

    private void Update()
    {
        // Refit whenever the stage size changes.
        if (!Mathf.Approximately(_fitStage.x, KitDock.StageW) || !Mathf.Approximately(_fitStage.y, KitDock.StageH)) Fit();
        var mouse = (Vector2)Input.mousePosition;
        bool mouseOver = Covers(mouse);
        // Moving or turning counts as over: the panel stays at full opacity through a drag, a roll and
        // the roll back out, however the cursor gets moved about.
        bool holding = Dragger.Moving || _transition;
        // A selected control inside the panel counts as over too.
        var es = EventSystem.current;
        var selected = es != null ? es.currentSelectedGameObject : null;
        bool selecting = selected != null && selected.transform.IsChildOf(transform);
        bool over = mouseOver || holding || selecting;
        var input = selecting ? selected.GetComponent<InputField>() : null;
        bool typing = input != null && input.isFocused;
        // Typing caps the opacity at 0.8, or at the focused value if that is lower. Otherwise the
        // pointer chooses between focused and unfocused.
        float targetPa = typing ? Mathf.Min(Typing, Focused) : over ? Focused : Unfocused;
        // The tween is started only when the target changes. Restarting it every frame would keep
        // it from arriving.
        if (!Mathf.Approximately(_pa.Target, targetPa))
            _pa.To(targetPa, 0.2f, KitEase.Out);
        SyncGlass();
        if (Dragger.Edge != _arrowEdge || _rolled != _arrowRolled) RefreshArrow();
        if (_readout != null && Time.unscaledTime >= _readoutAt) RefreshReadout();

        // Only while the press is on this panel, and while it is up once it was.
        if (mouseOver && Input.GetMouseButtonDown(0)) _pressHere = true;
        else if (!Input.GetMouseButton(0)) _pressHere = false;
        // The panel needs the click handler while the pointer is on it, a drag or roll still has it,
        // a box in it is typed into, or a press that began on it is still down.
        bool holdFor = mouseOver || holding || typing || _pressHere;
        // While it holds, another EventSystem becoming current is noted once.
        if (holdFor && _esHeld && !FabricUI.OursIsCurrent)
        {
            // The warning is logged once for each stretch of holding. The else branch clears it
            // when the hold ends or the kit's system is current again.
            if (!_foreignNoted)
            {
                _foreignNoted = true;
                var cur = EventSystem.current;
                Plugin.Logger.LogWarning($"[Shell] EventSystem.current is '{(cur != null ? cur.name : "none")}', not Stitchwork's, while '{name}' needs it: its clicks and drags go elsewhere.");
            }
        }
        else
        {
            _foreignNoted = false;
        }
        // Hold runs only on a change, so each take of the EventSystem is matched by one restore.
        if (holdFor != _esHeld)
        {
            Hold(holdFor);
        }
    }

    private void Hold(bool on)
    {
        _esHeld = on;
        // Takes the kit's EventSystem while held and gives back whatever was current on release.
        if (on) FabricUI.MakeEventSystemCurrent(_esHolder);
        else FabricUI.RestoreEventSystem(_esHolder);
    }

    private void OnDisable()
    {
        _pressHere = false;
        // The EventSystem is handed back on hide, so nothing else is left without it.
        if (_esHeld) Hold(false);
        // The panel reopens faded rather than at the opacity it had when hidden.
        _pa?.Snap(Unfocused);
        KitGlass.PanelShown(false);
    }
}
