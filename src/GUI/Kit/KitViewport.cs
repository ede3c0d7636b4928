/*
 * Builds, in Create, a framed picture viewport: a padded vertical group with a rounded frame, an
 * inset shadow and corner marks, then a masked picture area with a backdrop fill. Inside it sit a
 * RawImage kept to the source's proportions by an AspectRatioFitter, a centred message, and,
 * parented to the texture, a UV box and a pivot cross, plus name and info plates pinned to the top
 * corners. Pages then drive it through the setters, which all use fields only Create fills, so
 * instances come from Create. The cross shows only while a pivot is set and the shown flag is on.
 * The flag starts on and only the button from MakePivotSwitch flips it. Because the UV box and
 * cross are children of the fitted texture rect, their 0-1 anchors follow the visible texture, not
 * the whole picture area.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit
{
    /// <summary>
    /// The section viewport every picture page shares, built the same way the boundary
    /// fabric is made - a Sliced UI.Image with a border - so the picture and its
    /// surround show the frame the Stitchwork window carries.
    /// A RawImage bleeds past its source rect; the RectMask2D clips it.
    /// </summary>
    internal sealed class KitViewport : MonoBehaviour
    {
        /// <summary>
        /// _pivotSet records whether SetPivot was given a point; _pivotShown is the switch state;
        /// the cross needs both.
        /// </summary>
        private bool _pivotSet, _pivotShown = true;
        private Text _name, _info;
        private LayoutElement _nameWidth;
        private LayoutElement _pictureHeight;
        private GameObject _infoPlate;
        private Image _fill;
        private Text _message;
        private RawImage _picture;
        private AspectRatioFitter _fit;
        private RectTransform _uv, _pivot;
        public const float PictureH = 126f;
        private const float NameSpacingEm = 0.1f;
        /// <summary>
        /// Alpha of the info text while the pivot cross is switched off.
        /// </summary>
        private const float HiddenAlpha = 0.4f;

        public static KitViewport Create(Transform parent, string name, float pictureH = PictureH)
        {
            // The top padding is twice the others, leaving room for the corner plates, which are
            // centred on the top edge.
            GameObject go = FabricUI.CreateVerticalGroup(parent, name, 0f, new RectOffset(
                FabricUI.SI(6f), FabricUI.SI(6f), FabricUI.SI(12f), FabricUI.SI(6f)));
            KitViewport v = go.AddComponent<KitViewport>();

            // The fabric boundary - a rounded Sliced frame, so the picture and its
            // surround read as one frame.
            Image frame = go.AddComponent<Image>();
            frame.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(5f), FabricUI.SI(14f));
            frame.type = Image.Type.Sliced;
            frame.color = GUIHelper.ColBezel;
            frame.raycastTarget = false;
            FabricUI.AddBorder(go, GUIHelper.ColBorderHi, 5, 1);

            // Tight inset shadow on the four edges, a seam of shade around the picture.
            // A sprite, not a rect: a bar across the middle draws a line.
            Image inset = KitParts.Layer(go.transform, "Inset",
                KitSprites.InnerShadow(FabricUI.SI(5f), Mathf.Max(1, FabricUI.SI(2f)), Mathf.Max(1, FabricUI.SI(3f)), 0),
                new Color(0f, 0f, 0f, 0.5f), false, false);
            FabricUI.SetStretch(inset.transform, 0f, 0f, 0f, 0f);
            FabricUI.AddLayout(inset.gameObject, ignoreLayout: true);

            // Corner marks in the theme's faint hue, in from the frame the way a crosshair's
            // corner brackets sit in - a cheap cue that the frame is a boundary, not a box.
            Color mark = new Color(GUIHelper.ColMuted.r, GUIHelper.ColMuted.g, GUIHelper.ColMuted.b, 0.5f);
            foreach (Vector2 corner in new[] {
                new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 0f), new Vector2(1f, 0f) })
            {
                // Signs point each mark inward: +1 at a left or bottom edge, -1 at a right or top
                // one, so the top-right corner (1,1) gets an offset of (-2,-2).
                float inX = corner.x == 0f ? 1f : -1f;
                float inY = corner.y == 0f ? 1f : -1f;
                // Two bars per corner, 8 by 1 and 1 by 8, form an L bracket; Bar puts their pivot
                // at the corner so they grow inward.
                Bar(go.transform, corner, new Vector2(inX * 2f, inY * 2f), new Vector2(8f, 1f), mark);
                Bar(go.transform, corner, new Vector2(inX * 2f, inY * 2f), new Vector2(1f, 8f), mark);
            }

            GameObject picture = new GameObject("Picture", typeof(RectTransform));
            picture.transform.SetParent(go.transform, false);
            // The picture's minimum and preferred heights start equal, so it holds full height
            // until LetShrink lowers the minimum.
            v._pictureHeight = FabricUI.AddLayout(picture, -1f, FabricUI.S(pictureH),
                preferredHeight: FabricUI.S(pictureH));
            // Black backdrop behind the picture.
            v._fill = picture.AddComponent<Image>();
            v._fill.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(2f), FabricUI.SI(8f));
            v._fill.type = Image.Type.Sliced;
            v._fill.color = Color.black;
            // The mask clips the texture, UV box and pivot cross to the picture rect.
            picture.AddComponent<RectMask2D>();
            // A flat border under the mask, drawn as one straight line per edge.
            FabricUI.AddBorder(picture, GUIHelper.ColBorder, 2, 1);

            GameObject texture = new GameObject("Texture", typeof(RectTransform));
            texture.transform.SetParent(picture.transform, false);
            v._picture = texture.AddComponent<RawImage>();
            // Hidden until SetTexture supplies a texture.
            v._picture.raycastTarget = false; v._picture.enabled = false;
            v._fit = texture.AddComponent<AspectRatioFitter>();
            // An aspect of 1 stands until SetTexture works out the real one; FitInParent keeps the
            // whole texture inside the picture area.
            v._fit.aspectMode = AspectRatioFitter.AspectMode.FitInParent; v._fit.aspectRatio = 1f;

            // The message sits over the texture, and stands quiet on
            // the backdrop fill where there is none.
            v._message = KitParts.Label(picture.transform, "", 14, GUIHelper.ColFaint, true);
            v._message.alignment = TextAnchor.MiddleCenter;
            // Stretched across the picture with 10 units of margin left and right, so centred text
            // wraps clear of the border.
            FabricUI.SetStretch(v._message.rectTransform, FabricUI.S(10f), FabricUI.S(10f), 0f, 0f);
            v._message.gameObject.SetActive(false);

            // Parts of the source the output does not use: a dim outside box, a lit one
            // inside it. Hidden until a page sets them.
            v._uv = new GameObject("UV", typeof(RectTransform)).GetComponent<RectTransform>();
            v._uv.SetParent(texture.transform, false);
            // A 1-unit dark line just outside the box and a 2-unit coloured line just inside it,
            // so the box reads on light and dark pixels alike.
            Frame(v._uv, 1f, new Color(0f, 0f, 0f, 0.6f), outside: true);
            Frame(v._uv, 2f, GUIHelper.ColUvBox, outside: false);
            v._uv.gameObject.SetActive(false);

            // Where an item's pivot is, read across the whole texture rather than just
            // the display window.
            v._pivot = new GameObject("Pivot", typeof(RectTransform)).GetComponent<RectTransform>();
            v._pivot.SetParent(texture.transform, false);
            // An 18-unit square holding two centred bars that cross at its middle.
            v._pivot.sizeDelta = new Vector2(FabricUI.S(18f), FabricUI.S(18f));
            Bar(v._pivot, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(18f, 2f), GUIHelper.ColPivot, centred: true);
            Bar(v._pivot, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(2f, 18f), GUIHelper.ColPivot, centred: true);
            v._pivot.gameObject.SetActive(false);

            // The plates carry the picture's frame: fabric, not a flat fill.
            v._name = Plate(go.transform, new Vector2(0f, 1f), FabricUI.S(12f), out GameObject namePlate);
            // The name plate sits 12 units in from the left corner; the info plate below mirrors
            // it 12 units in from the right.
            v._name.fontStyle = FontStyle.Bold; v._name.color = GUIHelper.ColText;
            KitLetterSpacing.Set(v._name, NameSpacingEm);
            // The name's own layout element counts the letter-spacing its measured width leaves out.
            v._nameWidth = v._name.gameObject.AddComponent<LayoutElement>();
            v._info = Plate(go.transform, new Vector2(1f, 1f), -FabricUI.S(12f), out v._infoPlate);
            return v;
        }

        /// <summary>Turns the info plate into a switch that shows or hides the pivot cross.</summary>
        /// <param name="shown">Whether the cross starts shown.</param>
        /// <param name="hint">The tooltip for each state.</param>
        public void MakePivotSwitch(bool shown, System.Func<bool, KitHint> hint, System.Action<bool> changed)
        {
            _pivotShown = shown;
            _pivot.gameObject.SetActive(_pivotSet && _pivotShown);
            // Plate turned raycasts off; the switch needs them on to receive clicks.
            _infoPlate.GetComponent<Image>().raycastTarget = true;
            KitHover.Attach(_infoPlate);
            // The fade sits on the text alone, so only the label dims while the plate stays solid.
            CanvasGroup fade = _info.gameObject.AddComponent<CanvasGroup>();
            KitTip tip = KitTip.Set(_infoPlate, null, new[] { hint(shown) });
            fade.alpha = shown ? 1f : HiddenAlpha;
            // Each click flips the state, then updates the fade, tooltip and cross before
            // reporting the new state through changed.
            _infoPlate.AddComponent<Button>().onClick.AddListener(() =>
            {
                _pivotShown = !_pivotShown;
                fade.alpha = _pivotShown ? 1f : HiddenAlpha;
                tip.Hints = new[] { hint(_pivotShown) };
                // Switching on still leaves the cross hidden while no pivot is set.
                _pivot.gameObject.SetActive(_pivotSet && _pivotShown);
                changed(_pivotShown);
            });
        }

        /// <summary>A plate of the themed fabric, hugging its text and pinned to a corner, so no
        /// Text of this class ever stands alone with faked padding.</summary>
        private static Text Plate(Transform parent, Vector2 anchor, float x, out GameObject plate)
        {
            plate = FabricUI.CreateHorizontalGroup(parent, "Plate", 0f, new RectOffset(
                FabricUI.SI(9f), FabricUI.SI(9f), 0, 0));
            // Ignoring layout keeps the plate out of the vertical group's stacking, so only its
            // anchors place it.
            FabricUI.AddLayout(plate, ignoreLayout: true);
            Image back = plate.AddComponent<Image>();
            back.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(3f), FabricUI.SI(8f));
            back.type = Image.Type.Sliced; back.color = GUIHelper.ColSurface1; back.raycastTarget = false;
            FabricUI.AddBorder(plate, GUIHelper.ColBorderHi, 3, 1);
            // Width hugs the text plus 9 units of padding per side; height stays fixed at 19
            // through sizeDelta.
            plate.AddComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;

            RectTransform rt = plate.transform as RectTransform;
            rt.anchorMin = rt.anchorMax = anchor;
            // Pivot x matches anchor x, so the left plate grows rightward from its corner and the
            // right plate leftward; pivot y 0.5 centres it on the top edge.
            rt.pivot = new Vector2(anchor.x, 0.5f);
            rt.anchoredPosition = new Vector2(x, -FabricUI.S(1f));
            rt.sizeDelta = new Vector2(0f, FabricUI.S(19f));
            return FabricUI.CreateText(plate.transform, "Text", "", 13, GUIHelper.ColMuted, TextAnchor.MiddleLeft)
                .GetComponent<Text>();
        }

        /// <summary>A hairline around one of the UV box's rects.</summary>
        private static void Frame(RectTransform box, float px, Color c, bool outside)
        {
            // For the top edge outside, anchors (0,1)-(1,1) with offsets (-d,0) and (d,d) give a
            // strip d tall above the box, running d past both ends to close the corners; inside,
            // offsets (0,-d) and (0,0) give a strip just below the top.
            float d = FabricUI.S(px);
            Edge(box, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(outside ? -d : 0f, outside ? 0f : -d), new Vector2(outside ? d : 0f, outside ? d : 0f), c);
            Edge(box, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(outside ? -d : 0f, outside ? -d : 0f), new Vector2(outside ? d : 0f, outside ? 0f : d), c);
            // The side edges only span the box's height, since the outside top and bottom strips
            // already fill the corners.
            Edge(box, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(outside ? -d : 0f, 0f), new Vector2(outside ? 0f : d, 0f), c);
            Edge(box, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(outside ? 0f : -d, 0f), new Vector2(outside ? d : 0f, 0f), c);
        }

        private static void Edge(RectTransform box, Vector2 a, Vector2 b, Vector2 offMin, Vector2 offMax, Color c)
        {
            GameObject go = new GameObject("Edge", typeof(RectTransform));
            go.transform.SetParent(box, false);
            Image i = go.AddComponent<Image>(); i.color = c; i.raycastTarget = false;
            RectTransform rt = go.transform as RectTransform;
            // Anchors a to b lay the strip along one side; the offsets give its thickness and
            // place it inside or outside.
            rt.anchorMin = a; rt.anchorMax = b; rt.offsetMin = offMin; rt.offsetMax = offMax;
        }

        /// <summary>A flat-colour mark at a fraction of a parent rect, scaled to the screen.</summary>
        private static void Bar(Transform parent, Vector2 anchor, Vector2 inset, Vector2 size, Color c,
            bool centred = false)
        {
            GameObject go = new GameObject("Bar", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Image image = go.AddComponent<Image>(); image.color = c; image.raycastTarget = false;
            FabricUI.AddLayout(go, ignoreLayout: true);
            RectTransform rt = go.transform as RectTransform;
            rt.anchorMin = rt.anchorMax = anchor;
            // With the pivot at the anchor, the inset counts from that corner and the bar extends
            // inward; centred bars straddle the anchor instead.
            rt.pivot = centred ? new Vector2(0.5f, 0.5f) : anchor;
            rt.sizeDelta = new Vector2(FabricUI.S(size.x), FabricUI.S(size.y));
            rt.anchoredPosition = new Vector2(FabricUI.S(inset.x), FabricUI.S(inset.y));
        }

        public void SetLabels(string name, string info)
        {
            // Null becomes empty; the name shows upper-cased.
            _name.text = (name ?? "").ToUpperInvariant();
            // Spacing sits only between glyphs, so whitespace is not counted.
            int glyphs = 0;
            foreach (char c in _name.text) if (!char.IsWhiteSpace(c)) glyphs++;
            // Spacing falls between glyphs, so n glyphs get n-1 gaps. For "AB C" at font size 13,
            // that is 3 glyphs and 2 × 0.1 × 13 = 2.6 extra units; an empty name adds nothing.
            _nameWidth.preferredWidth = _name.preferredWidth + Mathf.Max(0, glyphs - 1) * NameSpacingEm * _name.fontSize;
            _info.text = info ?? "";
            // A null or empty info hides the whole plate, including any pivot switch built on it.
            _infoPlate.SetActive(!string.IsNullOrEmpty(info));
        }

        /// <summary>Give the picture's space up when the page is narrower than its preferred height,
        /// instead of holding it at full size.</summary>
        public void LetShrink(float minPictureH)
        {
            // A minimum below the preferred height lets the layout squeeze the picture down to
            // this when space runs short.
            _pictureHeight.minHeight = FabricUI.S(minPictureH);
            FabricUI.AddLayout(gameObject, flexibleHeight: 0.001f); // prod the parent into re-flowing
        }

        public void SetTexture(Texture tex, Rect uv)
        {
            // A null texture only hides the RawImage; the old texture and aspect stay set, and the
            // backdrop and message still show.
            bool shown = tex != null;
            _picture.enabled = shown;
            if (!shown) return;
            _picture.texture = tex;
            _picture.uvRect = uv;
            // The aspect comes from the used region in pixels: a 256×128 texture with uv width 0.5
            // and height 1 gives 128/128 = 1. A zero-height region falls back to 1.
            float w = uv.width * tex.width, h = uv.height * tex.height;
            _fit.aspectRatio = h > 0f ? w / h : 1f;
        }

        public void SetBackdrop(Color c) => _fill.color = c;

        public void SetMessage(string text)
        {
            _message.text = text ?? "";
            // Null or empty text hides the message so it does not cover the picture.
            _message.gameObject.SetActive(!string.IsNullOrEmpty(text));
        }

        /// <param name="box">The rect in 0-1 of the texture; null hides the box.</param>
        public void SetUvBox(Rect? box)
        {
            _uv.gameObject.SetActive(box.HasValue);
            if (!box.HasValue) return;
            Rect r = box.Value;
            // Anchors at the box's fractions with zero offsets make it match the region exactly: x
            // 0.25, y 0.5, width 0.5, height 0.25 spans anchors (0.25,0.5) to (0.75,0.75) of the
            // texture.
            _uv.anchorMin = new Vector2(r.xMin, r.yMin);
            _uv.anchorMax = new Vector2(r.xMax, r.yMax);
            _uv.offsetMin = _uv.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Where an item's pivot is, 0-1 across the whole texture; null hides the cross.
        /// </summary>
        public void SetPivot(Vector2? p)
        {
            _pivotSet = p.HasValue;
            // The point is remembered even while the switch hides the cross, so switching back on
            // shows it in place.
            _pivot.gameObject.SetActive(_pivotSet && _pivotShown);
            if (!p.HasValue) return;
            _pivot.anchorMin = _pivot.anchorMax = p.Value;
            // With both anchors on the point and a zero position, the cross's centre pivot lands
            // on the pivot point.
            _pivot.anchoredPosition = Vector2.zero;
        }
    }
}
