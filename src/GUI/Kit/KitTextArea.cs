// A multiline editor. The text is UnityEngine.UI.InputField in Multiline mode inside a ScrollRect that is vertical-only (one RectMask2D viewport, one content,
// one vertical Scrollbar), so long lines wrap rather than scroll sideways.
//
// Fills its parent. Sizing is the enclosing layout's job, which keeps the widget usable wherever it is put.
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit
{
    internal sealed class KitTextArea : MonoBehaviour
    {
        /// <summary>
        /// The same component as Field, kept with its kit type so KeepCaretInView can read
        /// FullTextGenerator, which InputField does not expose.
        /// </summary>
        private KitInputField _field;
        private RectTransform _viewport;
        private RectTransform _content;
        /// <summary>
        /// The Text's rect, inset from the content by the padding. Its width drives the wrapping
        /// that FitContent measures, and its top edge is where KeepCaretInView starts when it
        /// locates a line.
        /// </summary>
        private RectTransform _textRect;

        private string _fitText;     // the fit below was measured against this text ...
        private string _fitComp;     // ... with this IME composition ...
        private float _fitW;         // ... at this width ...
        private float _fitVh;        // ... in this viewport. When none of them has moved the answer cannot have changed, so the preferred-height
                                     // query is not repeated every frame.

        private Text _text;
        /// <summary>
        /// The border added last in Create. LateUpdate tints it with the accent colour while the
        /// field is focused and clears it otherwise.
        /// </summary>
        private Image _edge;
        /// <summary>
        /// The last known caret and anchor. LateUpdate copies them from the field while it is
        /// focused, so Caret and Selection can still answer after focus is lost.
        /// </summary>
        private int _caret;
        private int _anchor;
        /// <summary>
        /// A selection asked for by Select and waiting for the field to be focused. A _pendingCaret
        /// of -1 means nothing is waiting.
        /// </summary>
        private int _pendingAnchor;
        private int _pendingCaret = -1;
        /// <summary>
        /// The frame Select ran on. The pending selection is only applied on a strictly later
        /// frame.
        /// </summary>
        private int _pendingFrame;
        /// <summary>
        /// The caret and text as of the last scroll check, so KeepCaretInView runs only when one of
        /// them moves. Starting at -1 makes the first focused frame count as a move. The text is
        /// compared by reference, so any newly assigned string counts even if its characters are
        /// the same.
        /// </summary>
        private int _seenCaret = -1;
        private string _seenText;
        /// <summary>
        /// Set while SetText writes the field, so the onValueChanged listener does not raise
        /// Changed for that write.
        /// </summary>
        private bool _quiet;

        /// <summary>
        /// The inset of the text and placeholder inside the content, passed through FabricUI.S
        /// before use. KeepCaretInView adds the vertical one back when it turns a line position
        /// into a scroll offset.
        /// </summary>
        private const float PadX = 10f;
        private const float PadY = 8f;

        public KitInputField Field { get; private set; }
        public ScrollRect Scroll { get; private set; }
        /// <summary>
        /// Raised with the new text for each change the field reports, except the one SetText
        /// makes.
        /// </summary>
        public event System.Action<string> Changed;

        public string Text { get { return Field.text; } }

        // Where the caret is. While the field is unfocused this is the last position seen, and SetText resets it to zero.
        public int Caret
        {
            get { return Field.isFocused ? Field.caretPosition : _caret; }
        }

        // The selection as anchor and focus; the caret sits at the focus end.
        public (int anchor, int focus) Selection
        {
            // Unfocused, the pair is rebuilt from _anchor and _caret, which Select, SetText and
            // LateUpdate keep up to date.
            get { return Field.isFocused ? (Field.selectionAnchorPosition, Field.selectionFocusPosition) : (_anchor, _caret); }
        }

        /// <summary>
        /// Builds the widget under a new object in parent. It adds a background well with shadow
        /// and lip, then a ScrollRect whose masked viewport holds a content object carrying the
        /// field, its Text and its placeholder. A vertical scrollbar and a border come last. The
        /// placeholder is empty unless one is given.
        /// </summary>
        public static KitTextArea Create(Transform parent, string name, string placeholder = "")
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            FabricUI.AddLayout(go, -1f, -1f, -1f, FabricUI.S(60f), -1f, 1f, false);

            // A sunken well like the single-line KitInputField.
            var bg = go.AddComponent<Image>();
            bg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(3f), FabricUI.SI(12f));
            bg.type = Image.Type.Sliced;
            bg.color = new Color(0.141f, 0.141f, 0.149f, 0.7f);
            FabricUI.SetStretch(KitParts.Layer(go.transform, "Sunk", KitSprites.InnerShadow(FabricUI.SI(3f), Mathf.Max(1, FabricUI.SI(2f)),
                Mathf.Max(1, FabricUI.SI(3f)), -Mathf.Max(1, FabricUI.SI(1f))), new Color(0f, 0f, 0f, 0.6f), false, false).transform, 0f, 0f, 0f, 0f);

            // A faint strip along the bottom edge, inset at both sides and at least one unit tall.
            var lip = KitParts.Layer(go.transform, "Lip", null, new Color(1f, 1f, 1f, 0.05f), false, false);
            var lipRect = (RectTransform)lip.transform;
            lipRect.anchorMin = Vector2.zero;
            lipRect.anchorMax = new Vector2(1f, 0f);
            lipRect.pivot = new Vector2(0.5f, 0f);
            lipRect.offsetMin = new Vector2(FabricUI.S(3f), 0f);
            lipRect.offsetMax = new Vector2(-FabricUI.S(3f), Mathf.Max(1f, FabricUI.S(1f)));

            var area = go.AddComponent<KitTextArea>();
            area.Scroll = go.AddComponent<ScrollRect>();
            area.Scroll.horizontal = false;
            area.Scroll.vertical = true;
            // Clamped movement stops the content at either end with no elastic overshoot.
            area.Scroll.movementType = ScrollRect.MovementType.Clamped;
            area.Scroll.scrollSensitivity = FabricUI.S(28f);

            var viewport = new GameObject("Viewport", typeof(RectTransform));
            area._viewport = viewport.GetComponent<RectTransform>();
            area._viewport.SetParent(go.transform, false);
            FabricUI.SetStretch(area._viewport, 0f, FabricUI.S(6f), 0f, 0f);
            // RectMask2D clips to the viewport's rectangle, so text scrolled out of it is not
            // drawn.
            viewport.AddComponent<RectMask2D>();
            area.Scroll.viewport = area._viewport;

            var content = new GameObject("Field", typeof(RectTransform));
            content.transform.SetParent(area._viewport, false);
            area._content = (RectTransform)content.transform;
            // Anchored to the top of the viewport. anchoredPosition is the scroll offset, and its sizeDelta.y is where the ScrollRect's range comes from.
            area._content.anchorMin = new Vector2(0f, 1f);
            area._content.anchorMax = new Vector2(1f, 1f);
            area._content.pivot = new Vector2(0.5f, 1f);
            // With stretched horizontal anchors, a zero sizeDelta makes the content exactly as
            // wide as the viewport. Its height starts at zero until FitContent sets it.
            area._content.sizeDelta = Vector2.zero;

            // A graphic held with alpha 0: it gives the InputField something to hit-test and select against without painting over the well.
            var contentImage = content.AddComponent<Image>();
            contentImage.color = Color.clear;
            area.Scroll.content = area._content;

            var textGo = new GameObject("Text", typeof(RectTransform));
            textGo.transform.SetParent(content.transform, false);
            area._text = textGo.AddComponent<Text>();
            area._text.font = FabricUI.GameFont;
            area._text.fontSize = FabricUI.FontSize(16);
            area._text.color = GUIHelper.ColText;
            area._text.lineSpacing = 1.2f;
            // Rich text is off, so markup characters are shown and edited as typed rather than
            // interpreted.
            area._text.supportRichText = false;
            area._text.alignment = TextAnchor.UpperLeft;
            // Lines break at the text width and the height is left free to grow; FitContent
            // measures that height to size the content.
            area._text.horizontalOverflow = HorizontalWrapMode.Wrap;
            area._text.verticalOverflow = VerticalWrapMode.Overflow;
            area._textRect = (RectTransform)textGo.transform;
            FabricUI.SetStretch(area._textRect, FabricUI.S(PadX), FabricUI.S(PadX), FabricUI.S(PadY), FabricUI.S(PadY));

            var placeholderGo = new GameObject("Placeholder", typeof(RectTransform));
            placeholderGo.transform.SetParent(content.transform, false);
            var ph = placeholderGo.AddComponent<Text>();
            ph.font = FabricUI.GameFont;
            ph.fontSize = FabricUI.FontSize(16);
            ph.color = GUIHelper.ColFaint;
            ph.text = placeholder;
            ph.alignment = TextAnchor.UpperLeft;
            ph.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Clicks pass through the placeholder to the clear content graphic underneath.
            ph.raycastTarget = false;
            FabricUI.SetStretch((RectTransform)placeholderGo.transform, FabricUI.S(PadX), FabricUI.S(PadX), FabricUI.S(PadY), FabricUI.S(PadY));

            // The field sits on the content object, so scrolling moves the field, its text and its
            // placeholder together.
            area._field = content.AddComponent<KitInputField>();
            area.Field = area._field;
            area.Field.textComponent = area._text;
            area.Field.placeholder = ph;
            // Enter inserts a line break instead of submitting.
            area.Field.lineType = InputField.LineType.MultiLineNewline;
            area.Field.targetGraphic = contentImage;
            // There is no colour transition; focus is shown by _edge instead.
            area.Field.transition = Selectable.Transition.None;
            area.Field.customCaretColor = true;
            area.Field.caretColor = GUIHelper.ColAccent;
            area.Field.caretWidth = Mathf.Max(1, FabricUI.SI(2f));
            area.Field.selectionColor = new Color(GUIHelper.ColAccent.r, GUIHelper.ColAccent.g, GUIHelper.ColAccent.b, 0.3f);
            // The horizontal tab is refused at the field. Every other character passes through, line feed included.
            area.Field.onValidateInput = (text, index, c) => c == '\t' ? '\0' : c;
            area.Field.onValueChanged.AddListener(v => { if (!area._quiet) area.Changed?.Invoke(v); });

            var scrollbarGo = new GameObject("Scrollbar", typeof(RectTransform));
            scrollbarGo.transform.SetParent(go.transform, false);
            var scrollbarRect = (RectTransform)scrollbarGo.transform;
            scrollbarRect.anchorMin = new Vector2(1f, 0f);
            scrollbarRect.anchorMax = Vector2.one;
            scrollbarRect.pivot = new Vector2(1f, 0.5f);
            scrollbarRect.sizeDelta = new Vector2(FabricUI.S(4f), -FabricUI.S(8f));
            scrollbarRect.anchoredPosition = new Vector2(-FabricUI.S(2f), 0f);

            var slidingArea = new GameObject("Area", typeof(RectTransform));
            slidingArea.transform.SetParent(scrollbarGo.transform, false);
            FabricUI.SetStretch((RectTransform)slidingArea.transform, 0f, 0f, 0f, 0f);

            var handle = new GameObject("Handle", typeof(RectTransform));
            handle.transform.SetParent(slidingArea.transform, false);
            var handleImage = handle.AddComponent<Image>();
            handleImage.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(2f), FabricUI.SI(4f));
            handleImage.type = Image.Type.Sliced;
            handleImage.color = GUIHelper.ColBorderHi;
            FabricUI.SetStretch((RectTransform)handle.transform, 0f, 0f, 0f, 0f);

            var scrollbar = scrollbarGo.AddComponent<Scrollbar>();
            scrollbar.handleRect = (RectTransform)handle.transform;
            scrollbar.targetGraphic = handleImage;
            // BottomToTop matches the ScrollRect's vertical normalized position, where 1 is the
            // top.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            area.Scroll.verticalScrollbar = scrollbar;
            // AutoHide hides the bar while the content is no taller than the viewport, which
            // FitContent's floor makes true for short text.
            area.Scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // The focus ring is added last so it is drawn over the scrollbar.
            area._edge = FabricUI.AddBorder(go, Color.clear, 3, 1);
            return area;
        }

        public void SetText(string s)
        {
            // Not an edit, so not on the undo stack; the field drops its undo history the next time a key is pressed.
            _quiet = true;
            // Null is stored as empty text.
            Field.text = s ?? "";
            _quiet = false;
            // So an unfocused read of Caret reports 0 rather than the position the text has just been cleared of.
            _caret = _anchor = 0;
            // The next key should start at the top rather than wherever it used to be scrolled to.
            _content.anchoredPosition = new Vector2(_content.anchoredPosition.x, 0f);
        }

        /// <summary>
        /// Focuses the field with the caret at the given index and nothing selected.
        /// </summary>
        public void Focus(int caret)
        {
            Select(caret, caret);
        }

        // Select an anchor and a focus. An anchor after the focus is kept as given.
        public void Select(int anchor, int focus)
        {
            // Both ends are clamped to the text. For example, Select(-3, 50) on a 10-character
            // text stores anchor 0 and focus 10. _anchor and _caret are set at once, so Caret and
            // Selection report the request before the field has focused.
            _anchor = _pendingAnchor = Mathf.Clamp(anchor, 0, Field.text.Length);
            _caret = _pendingCaret = Mathf.Clamp(focus, 0, Field.text.Length);
            _pendingFrame = Time.frameCount;
            Field.ActivateInputField();
        }

        // Activating the field sets its own caret, so the pending selection is laid down on a later frame, once the field is focused.
        private void LateUpdate()
        {
            bool focused = Field.isFocused;
            if (focused)
            {
                // For example, if Select ran on frame 100, the selection is applied on frame 101
                // or later, after the field has focused and placed its own caret. It is clamped
                // again because the text may have changed in between.
                if (_pendingCaret >= 0 && Time.frameCount > _pendingFrame)
                {
                    int focus = Mathf.Clamp(_pendingCaret, 0, Field.text.Length);
                    Field.caretPosition = focus;
                    Field.selectionAnchorPosition = Mathf.Clamp(_pendingAnchor, 0, Field.text.Length);
                    Field.selectionFocusPosition = focus;
                    // Redraws the caret and highlight now instead of at the field's next update.
                    Field.ForceLabelUpdate();
                    _pendingCaret = -1;
                }
                _caret = Field.caretPosition;
                _anchor = Field.selectionAnchorPosition;
            }

            _edge.color = focused ? GUIHelper.ColAccent : Color.clear;
            // Runs whether or not the field is focused, so the content height also follows text
            // set while unfocused.
            FitContent();
            if (focused)
            {
                if (_caret != _seenCaret || !ReferenceEquals(Field.text, _seenText))
                {
                    _seenCaret = _caret;
                    _seenText = Field.text;
                    // KeepCaretInView runs after FitContent, so it clamps against the content
                    // height as just updated.
                    KeepCaretInView();
                }
            }
        }

        // The content is as tall as its text plus one line, with a floor of the viewport, so the scrollbar knows how much there is to move and wheeling stops at
        // the end of it. _textRect reports 0 wide until layout has run, so the first pass is skipped.
        //
        // The preferred height is only measured again when the text, the composition, the width or the viewport height has changed.
        private void FitContent()
        {
            float width = _textRect.rect.width;
            // Before layout has run the width reads 0; measuring then would wrap every character
            // onto its own line.
            if (width <= 1f)
            {
                return;
            }
            // An IME composition is drawn in the field but is not yet part of its text, so it is
            // added before measuring. Unfocused, it is ignored.
            string composition = Field.isFocused ? Input.compositionString : "";
            var vp = _viewport.rect;
            if (ReferenceEquals(Field.text, _fitText) && composition == _fitComp
                && Mathf.Approximately(width, _fitW) && Mathf.Approximately(vp.height, _fitVh))
            {
                return;
            }
            _fitText = Field.text;
            _fitComp = composition;
            _fitW = width;
            _fitVh = vp.height;

            // The appended line break makes the measurement one line taller than the text, the
            // extra line the comment above speaks of.
            var useText = Field.text + composition + "\n ";
            // The width is fixed and the height given as 0, leaving it free to be measured.
            var settings = _text.GetGenerationSettings(new Vector2(width, 0f));
            var preferred = _text.cachedTextGeneratorForLayout.GetPreferredHeight(useText, settings);
            // The generator works in pixels, so its result is divided by pixelsPerUnit. For
            // example, 400 px at 2 pixels per unit is 200 units, plus the padding term. If a short
            // text gives less than the viewport height, the viewport height is used, so the scroll
            // range is zero.
            float wanted = Mathf.Max(preferred / _text.pixelsPerUnit + FabricUI.S(16f), _viewport.rect.height);
            // A change under half a unit is ignored, so small float differences do not rewrite
            // sizeDelta every frame.
            if (Mathf.Abs(_content.sizeDelta.y - wanted) > 0.5f)
            {
                _content.sizeDelta = new Vector2(_content.sizeDelta.x, wanted);
            }
        }

        // Scroll just far enough that the caret's line is on screen, and not at all once it is. The field's own generator is used, so what gets measured is the
        // layout the text is drawn with rather than an estimate of it.
        private void KeepCaretInView()
        {
            var gen = _field.FullTextGenerator;
            // Before the field has generated any lines there is nothing to measure against.
            if (gen == null || gen.lineCount == 0)
            {
                return;
            }
            var lines = gen.lines;
            int caret = Field.caretPosition;
            // The last line whose text starts at or before the caret.
            int line = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].startCharIdx <= caret)
                {
                    line = i;
                }
            }
            float pixelsPerUnit = _text.pixelsPerUnit;
            float height = lines[line].height / pixelsPerUnit;
            // lineInfo.topY is measured from the text rect's origin; turn it into a distance down from the top of the content.
            float topY = FabricUI.S(PadY) + (_textRect.rect.yMax - lines[line].topY / pixelsPerUnit);
            float bottomY = topY + height;

            var vp = _viewport.rect;
            float scroll = _content.anchoredPosition.y;
            // One line of margin is kept on either side. For example, with a line height of 20, a
            // topY of 100 and a scroll of 90, 100 - 20 = 80 < 90, so the scroll becomes 80. Below,
            // with a viewport of 150, a scroll of 90 and a bottomY of 230, 250 > 240, so the
            // scroll becomes 250 - 150 = 100.
            if (topY - height < scroll)
            {
                scroll = topY - height;
            }
            else if (bottomY + height > scroll + vp.height)
            {
                scroll = bottomY + height - vp.height;
            }
            // The scroll is kept within the content's range. A content 300 tall in a viewport 150
            // tall allows 0 to 150; a content no taller than the viewport allows only 0.
            scroll = Mathf.Clamp(scroll, 0f, Mathf.Max(0f, _content.sizeDelta.y - vp.height));
            if (Mathf.Abs(scroll - _content.anchoredPosition.y) > 0.5f)
            {
                _content.anchoredPosition = new Vector2(_content.anchoredPosition.x, scroll);
                // Without this the content carries on from where the wheel left it.
                Scroll.velocity = Vector2.zero;
            }
        }
    }
}
