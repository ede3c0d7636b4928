/*
 * A themed Unity UI button. Create builds a GameObject with stacked Image layers: shadow, fill,
 * border, hairlines, wash, an icon-and-label row, and a drain strip. SetVariant then reads colours
 * and metrics from Look, applies per-button overrides, paints and resizes. Pointer flags go
 * through RefreshWash into a shared KitPressState, whose callback paints the wash, or for Ghost
 * the fill, border and text. A click runs Click, or, once Arm has stored a confirm action, the
 * first click arms the button and a second runs the action. While armed, Update drains the strip
 * and disarms on timeout, right click or a left click elsewhere.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit
{
    /// <summary>A themed button: colour variants, sizes, a hover/press wash and an optional
    /// press-again-to-confirm mode.</summary>
    public sealed class KitButton : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
    {
        /// <summary>
        /// Changed only through SetVariant. Paint, PaintPress and ArmNow all read it, so it must be
        /// set before they run.
        /// </summary>
        public KitVariant Variant { get; private set; }
        /// <summary>
        /// Set once in Create, before the first SetVariant, because Look, IconOnly and the padding
        /// fallback all read it.
        /// </summary>
        public KitSize    Size    { get; private set; }
        /// <summary>
        /// Invoked by a left click only while no confirm action has been stored by Arm; after Arm,
        /// clicks go to the confirm flow instead.
        /// </summary>
        public Action     Click;

        /// <summary>Overrides for the variant's fill and border colours, applied whenever the
        /// variant is set.</summary>
        public Color? FixedFill, FixedBorder;

        /// <summary>
        /// Disabling dims the whole button to 45% alpha through the CanvasGroup and cancels any
        /// armed state.
        /// </summary>
        public bool Interactable
        {
            get { return _interactable; }
            set
            {
                bool changed = _interactable != value;
                _interactable = value;
                _group.alpha = value ? 1f : 0.45f;
                // Disarm comes first. Its SetVariant restores the rest variant, so the Paint(true)
                // below then snaps straight to the disabled colours instead of tweening.
                if (!value) Disarm();
                // Repaints only on a real change; Paint swaps in the neutral rest colours whenever
                // the button is not interactable.
                if (changed) Paint(true);
                // Always runs, because the press state is fed hover and down only while
                // interactable, which clears any wash left on a disabled button.
                RefreshWash();
            }
        }

        private UnityEngine.UI.Image _fill, _border, _wash, _top, _bottom, _drop, _drain;
        private UnityEngine.UI.Image _icon;
        private UnityEngine.UI.Text  _label;
        private UnityEngine.UI.LayoutElement _layout;
        private UnityEngine.UI.HorizontalLayoutGroup _row;
        private CanvasGroup _group;

        /// <summary>Fixed height, side padding and icon size for this button (-1 = the look's).</summary>
        public float FixedHeight = -1f, FixedPad = -1f, FixedIcon = -1f;
        /// <summary>
        /// A negative value means no flex weight; Resize applies flexing only when this is 0 or
        /// more.
        /// </summary>
        private float _share = -1f;
        /// <summary>
        /// Runs from 0 to 1; its callback lerps the fill from _fillFrom to _fillTo.
        /// </summary>
        private KitValue _fillT;
        private Color _fillFrom, _fillTo;
        /// <summary>
        /// The variant's colours after overrides, cached so Paint can choose between them and the
        /// disabled rest colours.
        /// </summary>
        private Color _lookFill, _lookBorder, _lookText;
        /// <summary>
        /// Hover and left-button-down flags set by the pointer handlers and cleared on exit and on
        /// disable.
        /// </summary>
        private bool _over, _down;
        private bool _interactable = true;
        private KitPressState _press;

        // -------- Two-step: press again to confirm --------

        private Action _confirm;
        private string _restLabel, _armedLabel;
        /// <summary>
        /// The variant shown before arming, which Disarm puts back.
        /// </summary>
        private KitVariant _restVariant;
        /// <summary>
        /// -1 means not armed; otherwise this holds the unscaled time of arming, from which Update
        /// measures age.
        /// </summary>
        private float _armedAt = -1f;
        /// <summary>
        /// If this is 0 or less, the first Update after arming finds age &gt;= seconds and disarms
        /// at once.
        /// </summary>
        private float _armSeconds;

        public bool Armed { get { return _armedAt >= 0f; } }

        /// <summary>
        /// White at 12% alpha, the default border for most variants in Look.
        /// </summary>
        private static readonly Color WhiteLine = new Color(1f, 1f, 1f, 0.12f);

        // -------- Construction --------

        /// <summary>The left button is down on it now.</summary>
        public bool Held => _down;

        /// <summary>
        /// Order matters here: Build creates the layers SetVariant writes to, and Size must be set
        /// before SetVariant reads it.
        /// </summary>
        public static KitButton Create(Transform parent, string name, string label,
                                       Action onClick, KitVariant variant = KitVariant.Default,
                                       KitSize size = KitSize.Normal, string icon = null,
                                       string tooltip = null)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var b = go.AddComponent<KitButton>();
            b.Build(label, icon);
            b.Click = onClick;
            b.Size  = size;
            // instant snaps the fill so a new button does not fade in from the fill layer's
            // initial colour.
            b.SetVariant(variant, instant: true);
            // The tooltip is attached only for a non-empty string.
            if (!string.IsNullOrEmpty(tooltip)) KitTip.Set(go, tooltip);
            return b;
        }

        /// <summary>
        /// The layers are made in a fixed order: shadow, fill, border, top line, bottom line, wash,
        /// content row, drain. The wash's place between fill and row is what keeps it above the
        /// fill and below the content.
        /// </summary>
        private void Build(string label, string icon)
        {
            // The CanvasGroup carries the disabled dimming, and the LayoutElement carries the
            // sizes Resize computes.
            _group  = gameObject.AddComponent<CanvasGroup>();
            _layout = gameObject.AddComponent<LayoutElement>();

            Sprite square = FabricUI.CreateRoundedSprite(FabricUI.SI(4), FabricUI.SI(12));

            // The World drop-shadow sits behind: the soft shape as a black layer, offset down,
            // so the edges stay rounded.
            _drop = KitParts.Layer(transform, "Drop", KitSprites.SoftShadow(FabricUI.SI(4), FabricUI.SI(4)),
                                   new Color(0, 0, 0, 0.35f));
            FabricUI.SetStretch((RectTransform)_drop.transform, -FabricUI.S(4), -FabricUI.S(4), -FabricUI.S(2), -FabricUI.S(6));

            _fill   = KitParts.Layer(transform, "Fill", square, Stitchwork.GUI.GUIHelper.ColSurface2);
            // The fill is the graphic that catches the pointer, so hover and click reach this
            // component across the whole button.
            _fill.raycastTarget = true;
            _border = KitParts.Layer(transform, "Border",
                                     FabricUI.CreateBorderSprite(FabricUI.SI(4), Mathf.Max(1, FabricUI.SI(1)), FabricUI.SI(24)),
                                     Stitchwork.GUI.GUIHelper.ColBorderHi);

            // 1px top highlight, shown on World and Edit, inset one pixel from the edge.
            _top = KitParts.Layer(transform, "TopLine", null, Color.clear);
            // With px 1 the line spans from S(2) to S(1) below the top edge: one pixel thick, one
            // pixel in.
            Edge((RectTransform)_top.transform, top: true, px: 1f);

            // 2px bottom line for Pressed/AccentPressed; it turns accent on AccentPressed.
            _bottom = KitParts.Layer(transform, "BottomLine", null, Stitchwork.GUI.GUIHelper.ColMuted);
            // With px 2 the line runs from the bottom edge up to S(2).
            Edge((RectTransform)_bottom.transform, top: false, px: 2f);

            // The press wash, above the fill so it reads, below the icon and text.
            _wash = KitParts.Layer(transform, "Wash", square, Color.clear);

            // Content row, centred. Its padding and gap come from the look.
            GameObject rowGo = FabricUI.CreateHorizontalGroup(transform, "Row", 6);
            _row = rowGo.GetComponent<HorizontalLayoutGroup>();
            _row.childAlignment = TextAnchor.MiddleCenter;
            FabricUI.SetStretch((RectTransform)rowGo.transform, 0, 0, 0, 0);
            FabricUI.AddLayout(rowGo, -1, -1, -1, -1, -1, -1, true);

            // The icon child exists only when a name is given. SetIcon can therefore never add an
            // icon to a button created without one.
            if (!string.IsNullOrEmpty(icon))
            {
                GameObject iconGo = new GameObject("Icon", typeof(RectTransform));
                iconGo.transform.SetParent(rowGo.transform, false);
                _icon = iconGo.AddComponent<Image>();
                _icon.sprite = KitAssets.ButtonIcon(icon);
                _icon.preserveAspect = true;
                _icon.raycastTarget  = false;
                // A name with no sprite leaves the icon hidden, so Resize counts neither its width
                // nor the gap.
                if (_icon.sprite == null) iconGo.SetActive(false);
                // Its size is set per look in SetVariant.
                iconGo.AddComponent<LayoutElement>();
            }

            // A null label creates no text object, so SetLabel and CapWidth do nothing later. An
            // empty string creates a hidden one that SetLabel can reveal.
            if (label != null)
            {
                _label = FabricUI.CreateText(rowGo.transform, "Label", label, 16, Stitchwork.GUI.GUIHelper.ColText, TextAnchor.MiddleCenter).GetComponent<Text>();
                _label.gameObject.SetActive(label.Length > 0);
            }

            // While armed, a strip along the bottom edge drains as the time runs out.
            _drain = KitParts.Layer(transform, "Drain", null, new Color(1, 1, 1, 0.7f));
            var drainRt = (RectTransform)_drain.transform;
            drainRt.anchorMin = Vector2.zero;
            drainRt.anchorMax = new Vector2(1, 0);
            // Pivot and anchors sit at the bottom-left, so narrowing anchorMax.x in SetDrain
            // shrinks the strip toward the left. For example, 0.25 leaves the left quarter.
            drainRt.pivot     = new Vector2(0, 0);
            drainRt.offsetMin = Vector2.zero;
            drainRt.offsetMax = new Vector2(0, FabricUI.S(3));
            // Hidden until SetVariant(Armed) enables it.
            _drain.enabled = false;

            // Unity's overloaded null check returns true for a destroyed component, so a tween or
            // press callback firing after destruction does nothing.
            _fillT = new KitValue(1f, k => { if (this != null) ApplyFill(Color.Lerp(_fillFrom, _fillTo, k)); });
            _press = new KitPressState(s => { if (this != null) PaintPress(s); });
            // The shrink effect is told the button is live only while it is interactable.
            KitPressShrink.Attach(gameObject).Live = () => _interactable;
        }

        /// <summary>Anchors a hairline of <paramref name="px"/> along the top or bottom edge,
        /// inset 3px from the sides and, at the top, one pixel from the edge.</summary>
        private static void Edge(RectTransform rt, bool top, float px)
        {
            rt.anchorMin = new Vector2(0, top ? 1 : 0);
            rt.anchorMax = new Vector2(1, top ? 1 : 0);
            rt.pivot     = new Vector2(0.5f, top ? 1 : 0);
            // Both sides are inset S(3). Only the top line gets the extra one-pixel drop from the
            // edge.
            rt.offsetMin = new Vector2(FabricUI.S(3), top ? -FabricUI.S(1 + px) : 0);
            rt.offsetMax = new Vector2(-FabricUI.S(3), top ? -FabricUI.S(1) : FabricUI.S(px));
        }

        // -------- Variants --------

        public void SetVariant(KitVariant v, bool instant = false)
        {
            // Stored first because Paint below reads Variant for the Ghost and AccentPressed
            // cases.
            Variant = v;
            Color fill, border, text;
            bool bold;
            int size;
            float height, pad, icon;
            float rowGap;
            (fill, border, text, bold, size, height, pad, rowGap, icon) = Look(v, Size);

            // Per-button overrides win over the variant.
            if (FixedFill.HasValue)   fill   = FixedFill.Value;
            // Overrides apply on every call, including the switch to Armed and back, so FixedFill
            // also replaces the armed danger fill.
            if (FixedBorder.HasValue) border = FixedBorder.Value;

            _lookFill   = fill;
            _lookBorder = border;
            _lookText   = text;

            // Only World and Edit show the top highlight; every other variant clears it.
            _top.color = v == KitVariant.World ? new Color(1, 1, 1, 0.1f)
                       : v == KitVariant.Edit  ? new Color(1, 1, 1, 0.08f)
                       : Color.clear;

            _bottom.enabled = v == KitVariant.Pressed || v == KitVariant.AccentPressed;
            // The drop shadow is shown only for World, not WorldSmall.
            _drop.enabled   = v == KitVariant.World;
            _drain.enabled  = v == KitVariant.Armed;

            if (_label != null)
            {
                _label.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
                _label.fontSize  = FabricUI.FontSize(size);
            }

            if (_icon != null)
            {
                var el = _icon.GetComponent<LayoutElement>();
                // A positive FixedIcon replaces the look's icon size.
                el.preferredWidth = el.preferredHeight = FabricUI.S(FixedIcon > 0f ? FixedIcon : icon);
            }

            // Painting comes before the layout changes, which do not affect colours.
            Paint(instant);
            // Look gives zero padding only for the icon sizes. If such a button still shows a
            // label, it falls back to 10 for IconSmall or 12 otherwise.
            if (!IconOnly && pad == 0f) pad = Size == KitSize.IconSmall ? 10f : 12f;
            // A FixedPad of 0 is honoured, unlike FixedHeight and FixedIcon, which need to be
            // positive.
            if (FixedPad >= 0f) pad = FixedPad;
            _row.spacing = FabricUI.S(rowGap);
            _row.padding = new RectOffset(FabricUI.SI(pad), FabricUI.SI(pad), 0, 0);
            _layout.preferredHeight = _layout.minHeight = FabricUI.S(FixedHeight > 0f ? FixedHeight : height);
            // Resize comes last because it reads the padding, spacing and height set just above.
            Resize();
            // Repaints the wash for the new variant, since Ghost paints hover differently from the
            // others.
            RefreshWash();
        }

        /// <summary>A variant's look at a size: fill / border / text colour / weight / text size /
        /// height / side padding / row gap / icon size.</summary>
        private static (Color fill, Color border, Color text, bool bold, int size, float height, float pad, float rowGap, float icon)
            Look(KitVariant v, KitSize size)
        {
            bool small = size == KitSize.Small || size == KitSize.IconSmall;
            // Icon sizes get no side padding, so an icon-only button comes out square in Resize.
            float padX = size == KitSize.Icon || size == KitSize.IconSmall ? 0
                       : (small ? 10f : 12f);
            float height = small ? 28f : 32f;
            int   label  = small ? 14 : 16;
            Color text = Stitchwork.GUI.GUIHelper.ColText, line = WhiteLine;
            switch (v)
            {
                // Primary ignores the shared height: 28 when small, otherwise 40.
                case KitVariant.Primary: return (Stitchwork.GUI.GUIHelper.ColConfirmFill,    line,          text,            bold: true,  label, small ? 28 : 40, padX, 6, 16);
                case KitVariant.On:      return (Stitchwork.GUI.GUIHelper.ColConfirmFill, line,          text,            bold: false, label, height, padX, 6, 16);
                // World and WorldSmall use fixed metrics whatever the size argument is.
                case KitVariant.World:   return (Stitchwork.GUI.GUIHelper.ColWorldFill,   new Color(1, 1, 1, 0.14f), text,            bold: true,  17,    48, 16, 8, 20);
                case KitVariant.WorldSmall: return (Stitchwork.GUI.GUIHelper.ColWorldFill, new Color(1, 1, 1, 0.14f), text,            bold: true,  14,    28, 10, 6, 16);
                case KitVariant.Danger:  return (Stitchwork.GUI.GUIHelper.ColSurface2, Alpha(Stitchwork.GUI.GUIHelper.ColDanger, 0.6f), Stitchwork.GUI.GUIHelper.ColDangerText,  bold: false, label, height, padX, 6, 16);
                case KitVariant.Armed:   return (Stitchwork.GUI.GUIHelper.ColDangerFill, line,          text,            bold: false, label, height, padX, 6, 16);
                case KitVariant.Heavy:   return (Stitchwork.GUI.GUIHelper.ColAccentFill, line,          text,            bold: false, label, height, padX, 6, 16);
                case KitVariant.Accent:  return (Stitchwork.GUI.GUIHelper.ColSurface2, Alpha(Stitchwork.GUI.GUIHelper.ColAccent, 0.6f), Stitchwork.GUI.GUIHelper.ColAccent,       bold: false, label, height, padX, 6, 16);
                case KitVariant.Amber:   return (Stitchwork.GUI.GUIHelper.ColSurface2, Alpha(Stitchwork.GUI.GUIHelper.ColWarn, 0.6f), Stitchwork.GUI.GUIHelper.ColWarn,         bold: false, label, height, padX, 6, 16);
                case KitVariant.SendBack:return (Stitchwork.GUI.GUIHelper.ColSurface2, Alpha(Stitchwork.GUI.GUIHelper.ColAccent, 0.55f), Stitchwork.GUI.GUIHelper.ColAccentText,   bold: false, label, height, padX, 6, 16);
                case KitVariant.Edit:    return (Stitchwork.GUI.GUIHelper.ColSurface2, Stitchwork.GUI.GUIHelper.ColMuted, text,            bold: true,  label, height, padX, 6, 16);
                case KitVariant.EditOwn: return (Stitchwork.GUI.GUIHelper.ColConfirmFill,    new Color(1, 1, 1, 0.14f), text,   bold: true,  label, height, padX, 6, 16);
                // Ghost is fully transparent at rest; PaintPress fades its fill and border in on
                // hover and press.
                case KitVariant.Ghost:   return (Color.clear,             Color.clear,           Stitchwork.GUI.GUIHelper.ColMuted, bold: false, 14, 28, 8, 6, 16);
                case KitVariant.Quiet:   return (Stitchwork.GUI.GUIHelper.ColSurface2, Stitchwork.GUI.GUIHelper.ColBorderHi, Stitchwork.GUI.GUIHelper.ColMuted, bold: false, 14, height, padX, 6, 16);
                case KitVariant.Pressed: return (Stitchwork.GUI.GUIHelper.ColPressedFill, Stitchwork.GUI.GUIHelper.ColBorderHi, text, bold: false, label, height, padX, 6, 16);
                case KitVariant.AccentPressed: return (Stitchwork.GUI.GUIHelper.ColPressedFill, Stitchwork.GUI.GUIHelper.ColBorderHi, text, bold: false, label, height, padX, 6, 16);
                default:                 return (Stitchwork.GUI.GUIHelper.ColSurface2, Stitchwork.GUI.GUIHelper.ColBorderHi, text, bold: false, label, height, padX, 6, 16);
            }
        }

        public void SetIcon(string name)
        {
            if (_icon == null) return;
            var s = KitAssets.ButtonIcon(name);
            // A name with no sprite keeps the current icon, and a hidden icon stays hidden.
            if (s != null) _icon.sprite = s;
        }

        public void SetLabel(string label)
        {
            // Setting the same text returns early and skips the resize.
            if (_label == null || _label.text == label) return;
            _label.text = label;
            // An empty label hides the text object, and Resize then drops its width and the gap.
            _label.gameObject.SetActive(label.Length > 0);
            Resize();
        }

        /// <summary>Flex weight for the button: its natural width becomes its minimum and it
        /// takes this share of the slot's spare width.</summary>
        public void Share(float weight)
        {
            // A negative weight turns flexing off on the next Resize.
            _share = weight;
            Resize();
        }

        /// <summary>Shrinks the label so the button fits <paramref name="maxWidth"/>, with the full
        /// text on its tooltip. Call after the panel has sized.</summary>
        public void CapWidth(float maxWidth)
        {
            // Does nothing when there is no visible label or the button already fits.
            if (_label == null || !_label.gameObject.activeSelf || _layout.preferredWidth <= maxWidth) return;
            string full = _label.text;
            // The label's target width is its current width minus the overflow. For example, a 180
            // button capped at 150 with a 120 label fits the text to 90.
            KitText.Fit(_label, full, Mathf.Max(0f, _label.preferredWidth - (_layout.preferredWidth - maxWidth)));
            Resize();
            // Keep the shrunk width as the floor.
            _layout.minWidth = _layout.preferredWidth;
            // The tooltip always carries the full text, even if a tooltip was set earlier.
            KitTip.Set(gameObject, full);
        }

        // -------- Interaction --------

        /// <summary>An icon size with no visible label.</summary>
        private bool IconOnly { get { return (Size == KitSize.Icon || Size == KitSize.IconSmall) && (_label == null || !_label.gameObject.activeSelf); } }

        private void Resize()
        {
            // An icon-only button is made square by copying the height into both widths.
            if (IconOnly) { _layout.preferredWidth = _layout.minWidth = _layout.preferredHeight; }
            else
            {
                // Natural width: padding, icon, gap and label.
                _layout.minWidth = -1;
                float w = _row.padding.left + _row.padding.right;
                bool iconShown = _icon != null && _icon.gameObject.activeSelf;
                if (iconShown) w += _icon.GetComponent<LayoutElement>().preferredWidth;
                if (_label != null && _label.gameObject.activeSelf)
                {
                    if (iconShown) w += _row.spacing;
                    // For example, padding 12+12, a 16 icon, a 6 gap and a 40 label give 86.
                    w += _label.preferredWidth;
                }
                _layout.preferredWidth = w;
            }
            // With a weight, the natural width becomes the floor and the weight claims a share of
            // the spare width.
            if (_share >= 0f)
            {
                _layout.minWidth = _layout.preferredWidth;
                _layout.preferredWidth = 0;
                _layout.flexibleWidth  = _share;
            }
            // Outside a layout group, size the rect directly.
            if (_layout.ignoreLayout)
            {
                ((RectTransform)transform).sizeDelta = new Vector2(_layout.preferredWidth, _layout.preferredHeight);
            }
        }

        /// <summary>
        /// When not instant, the fill tweens over 0.08s; border, text and icon colours change at
        /// once.
        /// </summary>
        private void Paint(bool instant)
        {
            // A disabled button, other than Ghost, paints in the neutral rest colours.
            bool rest = !_interactable && Variant != KitVariant.Ghost;
            Color fill   = rest ? Stitchwork.GUI.GUIHelper.ColSurface2   : _lookFill;
            Color border = rest ? Stitchwork.GUI.GUIHelper.ColBorderHi   : _lookBorder;
            Color text   = rest ? Stitchwork.GUI.GUIHelper.ColText       : _lookText;

            // The tween starts from the colour currently shown, so a repaint mid-fade continues
            // smoothly.
            _fillFrom = _fill.color;
            _fillTo   = fill;
            if (instant) _fillT.Snap(1f);
            else { _fillT.Snap(0f); _fillT.To(1f, 0.08f, KitEase.Out); }

            _border.color = border;
            // The bottom line turns accent only for an interactable AccentPressed button.
            _bottom.color = (!rest && Variant == KitVariant.AccentPressed) ? Stitchwork.GUI.GUIHelper.ColAccent : Stitchwork.GUI.GUIHelper.ColMuted;
            if (_label != null) _label.color = text;
            if (_icon != null) _icon.color  = text;
        }

        private static Color Alpha(Color c, float a) { return new Color(c.r, c.g, c.b, a); }

        /// <summary>
        /// Shared by the fill tween and the Ghost hover painting, so both write the same layer.
        /// </summary>
        private void ApplyFill(Color c) { _fill.color = c; }

        public void OnPointerEnter(PointerEventData e) { _over = true; RefreshWash(); }
        /// <summary>
        /// Leaving also clears the pressed flag, so dragging off drops the press wash.
        /// </summary>
        public void OnPointerExit(PointerEventData e)  { _over = false; _down = false; RefreshWash(); }
        /// <summary>
        /// Only the left button counts as held, matching OnPointerClick.
        /// </summary>
        public void OnPointerDown(PointerEventData e)  { if (e.button == PointerEventData.InputButton.Left) { _down = true; RefreshWash(); } }
        /// <summary>
        /// Any button release clears the flag.
        /// </summary>
        public void OnPointerUp(PointerEventData e)    { _down = false; RefreshWash(); }

        /// <summary>Presses the button from the keyboard as a left click would; false when it is not
        /// active and interactable.</summary>
        internal bool PressByKey()
        {
            // Refuses when disabled or when the object or component is inactive, and reports that
            // to the caller.
            if (!_interactable || !isActiveAndEnabled) return false;
            // Builds a synthetic left click on the current EventSystem so keyboard presses follow
            // the same confirm flow.
            OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
            return true;
        }

        public void OnPointerClick(PointerEventData e)
        {
            if (!_interactable || e.button != PointerEventData.InputButton.Left) return;
            if (_confirm != null)
            {
                // Disarm runs before the confirm action, so label and variant are back at rest
                // before the action runs.
                if (Armed) { Disarm(); _confirm(); }
                else ArmNow();
                return;
            }
            if (Click != null) Click();
        }

        /// <summary>Feeds hover and press into the shared press state (see
        /// <see cref="KitPressState"/>) and repaints.</summary>
        private void RefreshWash() { _press.Set(_interactable && _over, _interactable && _down); PaintPress(_press.Value); }

        /// <summary>
        /// Ghost scales with the clamped state: at s = 0.5 its fill and border reach 45% alpha and
        /// the text sits halfway from muted to normal.
        /// </summary>
        private void PaintPress(float s)
        {
            if (Variant == KitVariant.Ghost)
            {
                float t = Mathf.Clamp01(s);
                _wash.color = Color.clear;
                ApplyFill(Alpha(Stitchwork.GUI.GUIHelper.ColSurface2, 0.9f * t));
                _border.color = Alpha(Stitchwork.GUI.GUIHelper.ColBorderHi, 0.9f * t);
                Color c = Color.Lerp(Stitchwork.GUI.GUIHelper.ColMuted, Stitchwork.GUI.GUIHelper.ColText, t);
                if (_label != null) _label.color = c;
                if (_icon != null) _icon.color = c;
                return;
            }
            // Every other variant shows only the wash colour the press state gives.
            _wash.color = KitPressState.Wash(s);
        }

        /// <summary>
        /// Clears hover, press and arming, and snaps the wash off so a re-enabled button does not
        /// resume a stale look.
        /// </summary>
        private void OnDisable() { _over = _down = false; Disarm(); _press.Snap(); PaintPress(0f); }

        // -------- Confirm --------

        public void Arm(string armedLabel, float seconds, Action confirm)
        {
            _armedLabel = armedLabel;
            _armSeconds = seconds;
            // Only stores the settings; the first click arms. Nothing in this class clears
            // _confirm, so Click stays bypassed after this.
            _confirm    = confirm;
        }

        private void ArmNow()
        {
            // The rest variant and label are saved before SetVariant and SetLabel replace them.
            _restVariant = Variant;
            _restLabel   = _label != null ? _label.text : null;
            // Unscaled time keeps the countdown running regardless of Time.timeScale.
            _armedAt     = Time.unscaledTime;
            KitCancel.Wait(this, true);
            // The label is swapped only if the button has one.
            if (_restLabel != null) SetLabel(_armedLabel);
            SetVariant(KitVariant.Armed);
            SetDrain(1.0f);
        }

        private void Disarm()
        {
            // Safe to call repeatedly; the setter, OnDisable, OnPointerClick and Update all call
            // it.
            if (!Armed) return;
            _armedAt = -1f;
            KitCancel.Wait(this, false);
            if (_restLabel != null) SetLabel(_restLabel);
            // Not instant, so the fill fades back from the armed colour.
            SetVariant(_restVariant);
        }

        private void SetDrain(float left)
        {
            var rt = (RectTransform)_drain.transform;
            rt.anchorMax = new Vector2(Mathf.Clamp01(left), 0f);
        }

        private void Update()
        {
            if (!Armed) return;
            float age = Time.unscaledTime - _armedAt;
            // A right click while armed is passed to KitRightClick.Take and then disarms.
            if (Input.GetMouseButtonDown(1))
            {
                KitRightClick.Take();
                Disarm();
            }
            else if (age >= _armSeconds || (Input.GetMouseButtonDown(0) && !_over))
            {
                // Runs on timeout or on a left click away from the button; a left click on it
                // confirms through OnPointerClick.
                Disarm();
            }
            else
            {
                // Reduced motion keeps the strip full instead of draining it.
                SetDrain(KitTween.ReducedMotion ? 1f : 1f - age / _armSeconds);
            }
        }
    }
}
