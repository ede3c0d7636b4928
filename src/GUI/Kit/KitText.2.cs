/*
 * Gives Unity UI Text extra behaviour: a minimum-height layout hint, ellipsis truncation, and
 * letter spacing done by moving glyph quads. It also builds a scrolling multiline text area.
 * KitTextArea.Create assembles a ScrollRect whose content holds a KitInputField with its Text and
 * placeholder. Each LateUpdate, the area applies a caret queued by Focus, records caret and
 * selection, and sizes the content to the text plus any IME composition. When the caret or text
 * changes, it scrolls the content to keep the caret's line in view. KitInputField.ApplyPatches
 * must run before its Harmony prefix on InputField.KeyPressed can swallow Escape and the Ctrl/Cmd
 * chords claimed through Chord.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit
{
    [RequireComponent(typeof(Text))]
    public sealed class KitTextHeight : MonoBehaviour, ILayoutElement
    {
        Text _text;

        public float minHeight
        {
            get
            {
                // The Text is looked up on first use and kept.
                if (_text == null)
                    _text = GetComponent<Text>();
                // Reports the Text's preferred height as a minimum only when vertical overflow is
                // on; -1 means no opinion in other modes.
                return _text.verticalOverflow == VerticalWrapMode.Overflow ? _text.preferredHeight : -1f;
            }
        }

        /// <summary>
        /// Priority 2 outranks the Text's own layout element, and because every other property
        /// returns -1, only minHeight is taken from here.
        /// </summary>
        public int layoutPriority => 2;

        public float minWidth => -1f;
        public float preferredWidth => -1f;
        public float flexibleWidth => -1f;
        public float preferredHeight => -1f;
        public float flexibleHeight => -1f;

        public void CalculateLayoutInputHorizontal()
        {
        }

        public void CalculateLayoutInputVertical()
        {
        }
    }

    public static class KitText
    {
        /// <summary>
        /// Sets text to s, or to the longest prefix plus "…" that fits maxWidth, found by binary
        /// search over prefix lengths 1 to s.Length-1. Each probe writes the text and reads
        /// preferredWidth, and trailing whitespace is trimmed before the ellipsis. If no prefix
        /// fits, the search leaves keep at 1, so one character plus "…" is set even when it
        /// overflows. s must not be null.
        /// </summary>
        public static void Fit(Text text, string s, float maxWidth)
        {
            text.text = s;
            // Strings shorter than 2 characters, and strings that already fit, are left as they
            // are.
            if (s.Length < 2 || text.preferredWidth <= maxWidth)
            {
                return;
            }

            int lo = 1;
            int hi = s.Length - 1;
            int keep = 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                text.text = s.Substring(0, mid).TrimEnd() + "…";
                if (text.preferredWidth <= maxWidth)
                {
                    keep = mid;
                    lo = mid + 1;
                }
                else
                {
                    hi = mid - 1;
                }
            }
            text.text = s.Substring(0, keep).TrimEnd() + "…";
        }
    }

    /// <summary>
    /// Widens spacing by Em times the font size between glyphs. It does this line by line, shifting
    /// each glyph quad so the line stays anchored to the Text's alignment.
    /// </summary>
    [RequireComponent(typeof(Text))]
    public class KitLetterSpacing : BaseMeshEffect
    {
        public float Em;

        /// <summary>
        /// One scratch list is shared by all instances; QuadLeft and Shift read it, so they only
        /// mean anything during ModifyMesh after the stream is loaded.
        /// </summary>
        static readonly List<UIVertex> _verts = new List<UIVertex>();

        /// <summary>
        /// Reuses an existing component, and marks the vertices dirty so ModifyMesh runs again with
        /// the new spacing.
        /// </summary>
        public static KitLetterSpacing Set(Text text, float em)
        {
            var fx = text.GetComponent<KitLetterSpacing>();
            if (fx == null)
            {
                fx = text.gameObject.AddComponent<KitLetterSpacing>();
            }
            fx.Em = em;
            text.SetVerticesDirty();
            return fx;
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive() || Em == 0f || vh.currentVertCount == 0)
            {
                return;
            }

            var text = GetComponent<Text>();
            float step = Em * text.fontSize;
            float align = AlignFactor(text.alignment);

            _verts.Clear();
            vh.GetUIVertexStream(_verts);
            // The triangle stream has 6 vertices per glyph quad (two triangles).
            int quads = _verts.Count / 6;
            int lineStart = 0;
            float prevLeft = float.MinValue;
            float gap = text.fontSize * 0.5f;
            for (int q = 0; q < quads; q++)
            {
                float left = QuadLeft(q);
                // A quad more than half a font size left of the previous one starts a new line;
                // with font size 20, a jump from left 300 back to 5 starts one.
                if (q > lineStart && left < prevLeft - gap)
                {
                    Shift(lineStart, q, step, align);
                    lineStart = q;
                }
                prevLeft = left;
            }
            // The last line has no following break, so it is shifted here.
            Shift(lineStart, quads, step, align);

            // Replaces the mesh with the shifted stream.
            vh.Clear();
            vh.AddUIVertexTriangleStream(_verts);
        }

        static float QuadLeft(int q)
        {
            float left = float.MaxValue;
            for (int i = q * 6; i < q * 6 + 6; i++)
            {
                left = Mathf.Min(left, _verts[i].position.x);
            }
            return left;
        }

        static void Shift(int from, int to, float step, float align)
        {
            // A line of n quads shifts quad k by start + k*step. With 5 glyphs and step 2, centred
            // text gets -4, -2, 0, 2, 4, so its centre holds still. Right-aligned text gets -8 to
            // 0, and left-aligned gets 0 to 8.
            float start = -(to - from - 1) * step * align;
            for (int q = from; q < to; q++)
            {
                float dx = start + (q - from) * step;
                for (int i = q * 6; i < q * 6 + 6; i++)
                {
                    var v = _verts[i];
                    v.position.x += dx;
                    _verts[i] = v;
                }
            }
        }

        /// <summary>
        /// Fraction of the added width pushed left: 0 for left-aligned and any unlisted anchor, 0.5
        /// for centred, 1 for right-aligned.
        /// </summary>
        static float AlignFactor(TextAnchor a)
        {
            switch (a)
            {
                case TextAnchor.UpperCenter:
                case TextAnchor.MiddleCenter:
                case TextAnchor.LowerCenter:
                    return 0.5f;
                case TextAnchor.UpperRight:
                case TextAnchor.MiddleRight:
                case TextAnchor.LowerRight:
                    return 1f;
                default:
                    return 0f;
            }
        }
    }

    public sealed class KitTextArea : MonoBehaviour
    {
        public InputField Field { get; private set; }
        public ScrollRect Scroll { get; private set; }

        public event System.Action<string> Changed;

        KitInputField _field;
        RectTransform _viewport;
        RectTransform _content;
        RectTransform _textRect;
        /// <summary>
        /// Inputs of the last FitContent pass; if all are unchanged, the next pass returns early.
        /// </summary>
        string _fitText;
        string _fitComp;
        float _fitW;
        float _fitVh;
        Text _text;
        Image _edge;
        int _caret;
        int _anchor;
        /// <summary>
        /// Caret queued by Focus, applied in LateUpdate only in a frame after _pendingFrame; -1
        /// means none is queued.
        /// </summary>
        int _pendingCaret = -1;
        int _pendingFrame;
        /// <summary>
        /// Text and caret last seen by LateUpdate; a change to either triggers KeepCaretInView.
        /// </summary>
        string _seenText;
        int _seenCaret = -1;
        /// <summary>
        /// Set while SetText writes the field so onValueChanged does not raise Changed.
        /// </summary>
        bool _quiet;

        const float PadX = 10f;
        const float PadY = 8f;

        /// <summary>
        /// Builds a rounded frame with an inset-shadow layer and a faint bottom lip, then a
        /// ScrollRect over a masked viewport. The viewport holds the top-anchored content with the
        /// input field, its Text and placeholder. A right-edge scrollbar that hides when not needed
        /// and a border used as the focus ring complete the area.
        /// </summary>
        public static KitTextArea Create(Transform parent, string name, string placeholder = "")
        {
            var root = new GameObject(name, typeof(RectTransform));
            root.transform.SetParent(parent, false);
            FabricUI.AddLayout(root, -1f, -1f, -1f, FabricUI.S(60f), -1f, 1f);

            var frame = root.AddComponent<Image>();
            frame.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(3f), FabricUI.SI(12f));
            frame.type = Image.Type.Sliced;
            frame.color = new Color(0.141f, 0.141f, 0.149f, 0.7f);
            FabricUI.SetStretch(KitParts.Layer(root.transform, "Sunk",
                KitSprites.InnerShadow(FabricUI.SI(3f), Mathf.Max(1, FabricUI.SI(2f)), Mathf.Max(1, FabricUI.SI(3f)),
                    -Mathf.Max(1, FabricUI.SI(1f))),
                new Color(0f, 0f, 0f, 0.6f)).transform);
            var lip = (RectTransform)KitParts.Layer(root.transform, "Lip", null, new Color(1f, 1f, 1f, 0.05f)).transform;
            lip.anchorMin = Vector2.zero;
            lip.anchorMax = new Vector2(1f, 0f);
            lip.pivot = new Vector2(0.5f, 0f);
            lip.offsetMin = new Vector2(FabricUI.S(3f), 0f);
            lip.offsetMax = new Vector2(-FabricUI.S(3f), Mathf.Max(1f, FabricUI.S(1f)));

            var area = root.AddComponent<KitTextArea>();

            // ScrollRect standard: Viewport=RectTransform (stretch, is
            // the mask when RectMask2D is put on it), Content oversized,
            // scrolling moves content within.
            area.Scroll = root.AddComponent<ScrollRect>();
            area.Scroll.horizontal = false;
            area.Scroll.vertical = true;
            area.Scroll.movementType = ScrollRect.MovementType.Clamped;
            area.Scroll.scrollSensitivity = FabricUI.S(28f);

            area._viewport = new GameObject("Viewport", typeof(RectTransform)).GetComponent<RectTransform>();
            area._viewport.SetParent(root.transform, false);
            // right inset leaves room for the 4px scrollbar on the right inner edge.
            FabricUI.SetStretch(area._viewport, 0f, FabricUI.S(6f));
            area._viewport.gameObject.AddComponent<RectMask2D>();
            area.Scroll.viewport = area._viewport;

            var content = new GameObject("Field", typeof(RectTransform));
            content.transform.SetParent(area._viewport, false);
            area._content = (RectTransform)content.transform;
            area._content.anchorMin = new Vector2(0f, 1f);
            area._content.anchorMax = new Vector2(1f, 1f);
            area._content.pivot = new Vector2(0.5f, 1f);
            // Anchored across the viewport's width, the content starts with zero height;
            // FitContent sets the height later.
            area._content.sizeDelta = Vector2.zero;
            var contentBg = content.AddComponent<Image>();
            // A transparent Image still takes raycasts, so clicks anywhere in the content reach
            // the field, which uses it as its target graphic.
            contentBg.color = Color.clear;
            area.Scroll.content = area._content;

            var textGo = new GameObject("Text", typeof(RectTransform));
            textGo.transform.SetParent(content.transform, false);
            area._text = textGo.AddComponent<Text>();
            area._text.font = FabricUI.GameFont;
            area._text.fontSize = FabricUI.FontSize(16);
            area._text.color = GUIHelper.ColText;
            area._text.lineSpacing = 1.2f;
            area._text.supportRichText = false;
            area._text.alignment = TextAnchor.UpperLeft;
            area._text.horizontalOverflow = HorizontalWrapMode.Wrap;
            // The text is not clipped vertically; the content height from FitContent and the
            // viewport mask decide what shows.
            area._text.verticalOverflow = VerticalWrapMode.Overflow;
            area._textRect = (RectTransform)textGo.transform;
            FabricUI.SetStretch(area._textRect, FabricUI.S(PadX), FabricUI.S(PadX), FabricUI.S(PadY), FabricUI.S(PadY));

            var holderGo = new GameObject("Placeholder", typeof(RectTransform));
            holderGo.transform.SetParent(content.transform, false);
            var holder = holderGo.AddComponent<Text>();
            holder.font = FabricUI.GameFont;
            holder.fontSize = FabricUI.FontSize(16);
            holder.color = GUIHelper.ColFaint;
            holder.text = placeholder;
            holder.alignment = TextAnchor.UpperLeft;
            holder.horizontalOverflow = HorizontalWrapMode.Wrap;
            holder.raycastTarget = false;
            FabricUI.SetStretch((RectTransform)holderGo.transform, FabricUI.S(PadX), FabricUI.S(PadX), FabricUI.S(PadY),
                FabricUI.S(PadY));

            area._field = content.AddComponent<KitInputField>();
            area.Field = area._field;
            area.Field.textComponent = area._text;
            area.Field.placeholder = holder;
            area.Field.lineType = InputField.LineType.MultiLineNewline;
            area.Field.targetGraphic = contentBg;
            area.Field.transition = Selectable.Transition.None;
            area.Field.customCaretColor = true;
            area.Field.caretColor = GUIHelper.ColAccent;
            area.Field.caretWidth = Mathf.Max(1, FabricUI.SI(2f));
            area.Field.selectionColor = new Color(GUIHelper.ColAccent.r, GUIHelper.ColAccent.g, GUIHelper.ColAccent.b,
                0.3f);
            // Returning '\0' makes the InputField drop the character, so tabs are never inserted.
            area.Field.onValidateInput = (string text, int index, char c) => c == '\t' ? '\0' : c;
            area.Field.onValueChanged.AddListener((string v) =>
            {
                if (!area._quiet)
                    area.Changed?.Invoke(v);
            });

            // vertical scrollbar: 4px track on the right edge, hidden
            // when the content fits.
            var barGo = new GameObject("Scrollbar", typeof(RectTransform));
            barGo.transform.SetParent(root.transform, false);
            var bar = (RectTransform)barGo.transform;
            bar.anchorMin = new Vector2(1f, 0f);
            bar.anchorMax = Vector2.one;
            bar.pivot = new Vector2(1f, 0.5f);
            bar.sizeDelta = new Vector2(FabricUI.S(4f), -FabricUI.S(8f));
            bar.anchoredPosition = new Vector2(-FabricUI.S(2f), 0f);
            var sliding = new GameObject("Area", typeof(RectTransform));
            sliding.transform.SetParent(barGo.transform, false);
            FabricUI.SetStretch((RectTransform)sliding.transform);
            var handle = new GameObject("Handle", typeof(RectTransform));
            handle.transform.SetParent(sliding.transform, false);
            var handleImg = handle.AddComponent<Image>();
            handleImg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(2f), FabricUI.SI(4f));
            handleImg.type = Image.Type.Sliced;
            handleImg.color = GUIHelper.ColBorderHi;
            FabricUI.SetStretch((RectTransform)handle.transform);
            var barImg = barGo.AddComponent<Scrollbar>();
            barImg.handleRect = (RectTransform)handle.transform;
            barImg.targetGraphic = handleImg;
            barImg.direction = Scrollbar.Direction.BottomToTop;
            area.Scroll.verticalScrollbar = barImg;
            area.Scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // focus ring (AddBorder anchors itself to the host's rect).
            area._edge = FabricUI.AddBorder(root, Color.clear, 3, 1);
            return area;
        }

        public string Text => Field.text;
        /// <summary>
        /// While unfocused, returns the caret recorded by the last LateUpdate or set by SetText or
        /// Focus.
        /// </summary>
        public int Caret => Field.isFocused ? Field.caretPosition : _caret;

        public void SetText(string s)
        {
            _quiet = true;
            Field.text = s ?? "";
            _quiet = false;
            _caret = _anchor = 0;
            // Scrolls back to the top along with resetting caret and anchor.
            _content.anchoredPosition = new Vector2(_content.anchoredPosition.x, 0f);
        }

        public void Focus(int caret)
        {
            // Caret and anchor are equal, so no selection is queued.
            _caret = _anchor = Mathf.Clamp(caret, 0, Field.text.Length);
            _pendingCaret = _caret;
            _pendingFrame = Time.frameCount;
            Field.ActivateInputField();
        }

        void LateUpdate()
        {
            bool focused = Field.isFocused;
            if (focused)
            {
                // The queued caret waits until a later frame, after the field has become active,
                // and is clamped again in case the text changed meanwhile.
                if (_pendingCaret >= 0 && Time.frameCount > _pendingFrame)
                {
                    int pos = Mathf.Clamp(_pendingCaret, 0, Field.text.Length);
                    Field.caretPosition = pos;
                    // Setting anchor and focus to the caret clears any selection; ForceLabelUpdate
                    // redraws the caret and selection right away.
                    Field.selectionAnchorPosition = pos;
                    Field.selectionFocusPosition = pos;
                    Field.ForceLabelUpdate();
                    _pendingCaret = -1;
                }
                _caret = Field.caretPosition;
                _anchor = Field.selectionAnchorPosition;
            }

            _edge.color = focused ? GUIHelper.ColAccent : Color.clear;

            FitContent();

            // horizontal caret offset and selection are already drawn by
            // the InputField; vertical scrolling follows the caret.
            if (focused && (_caret != _seenCaret || (object)Field.text != (object)_seenText))
            {
                _seenCaret = _caret;
                _seenText = Field.text;
                KeepCaretInView();
            }
        }

        // Content height = the height of the text plus the pending IME composition,
        // which is not part of the field's text yet; at least the viewport's height.
        void FitContent()
        {
            float width = _textRect.rect.width;
            // Width is 1 or less before layout has sized the rect; skip until then.
            if (width <= 1f)
            {
                return;
            }
            string comp = Field.isFocused ? Input.compositionString : "";
            float vh = _viewport.rect.height;
            // Skips the measurement unless the text, composition, width or viewport height
            // changed.
            if ((object)Field.text == (object)_fitText && comp == _fitComp
               && Mathf.Approximately(width, _fitW) && Mathf.Approximately(vh, _fitVh))
            {
                return;
            }
            _fitText = Field.text;
            _fitComp = comp;
            _fitW = width;
            _fitVh = vh;
            TextGenerationSettings gs = _text.GetGenerationSettings(new Vector2(width, 0f));
            string all = Field.text + comp;
            // The appended "\n " adds one extra line of room below the text. Dividing by
            // pixelsPerUnit turns generator pixels into rect units, then padding is added. The
            // result is never less than the viewport height, so the content always fills it.
            float needed = Mathf.Max(_text.cachedTextGeneratorForLayout.GetPreferredHeight(all + "\n ", gs) / _text.pixelsPerUnit + FabricUI.S(16f), _viewport.rect.height);
            // Writing only changes over half a unit avoids needless layout rebuilds.
            if (Mathf.Abs(_content.sizeDelta.y - needed) > 0.5f)
            {
                _content.sizeDelta = new Vector2(_content.sizeDelta.x, needed);
            }
        }

        /// <summary>
        /// Finds the caret's line as the last line whose first character is at or before the caret.
        /// It gets that line's top and bottom measured down from the content's top, then scrolls
        /// just enough to keep one line of margin above and below. For example, with view 100,
        /// scroll 0, line top 120 and height 20, the bottom plus margin is 160, so the scroll
        /// becomes 60.
        /// </summary>
        void KeepCaretInView()
        {
            TextGenerator gen = _field.FullTextGenerator;
            if (gen == null || gen.lineCount == 0)
            {
                return;
            }
            IList<UILineInfo> lines = gen.lines;
            int pos = Field.caretPosition;
            int line = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].startCharIdx <= pos)
                {
                    line = i;
                }
            }
            float ppu = _text.pixelsPerUnit;
            float lineH = lines[line].height / ppu;
            float top = FabricUI.S(8f) + (_textRect.rect.yMax - lines[line].topY / ppu);
            float bottom = top + lineH;
            float view = _viewport.rect.height;
            float y = _content.anchoredPosition.y;
            if (top - lineH < y)
            {
                y = top - lineH;
            }
            else if (bottom + lineH > y + view)
            {
                y = bottom + lineH - view;
            }
            // Clamped to the scrollable range, 0 to content height minus view height.
            y = Mathf.Clamp(y, 0f, Mathf.Max(0f, _content.sizeDelta.y - view));
            if (Mathf.Abs(y - _content.anchoredPosition.y) > 0.5f)
            {
                _content.anchoredPosition = new Vector2(_content.anchoredPosition.x, y);
                // Zeroing velocity stops leftover ScrollRect inertia from moving the content away
                // again.
                Scroll.velocity = Vector2.zero;
            }
        }
    }

    public sealed class KitInputField : InputField
    {
        /// <summary>
        /// Consulted for Ctrl/Cmd keypresses; returning true claims the key so it is not applied to
        /// the text.
        /// </summary>
        public System.Func<KeyCode, bool> Chord;

        /// <summary>
        /// Exposes the base class's protected generator for the full text, which KitTextArea reads
        /// for line positions.
        /// </summary>
        public TextGenerator FullTextGenerator => cachedInputTextGenerator;

        internal static void ApplyPatches(HarmonyLib.Harmony harmony)
        {
            // Esc in an InputField would end the edit before the menu can see it;
            // the prefix swallows Esc and the chords the menu claims.
            var keyPressed = HarmonyLib.AccessTools.Method(typeof(InputField), "KeyPressed");
            // KeyPressed is looked up by name through reflection; if it is not found, the field
            // keeps its usual key handling.
            if (keyPressed == null)
            {
                Plugin.Logger.LogWarning("[Kit] InputField.KeyPressed not found: Esc still ends an edit in a text field.");
                return;
            }
            harmony.Patch(keyPressed, prefix:
                new HarmonyLib.HarmonyMethod(typeof(KitInputField), nameof(KeyPressedPrefix)));
        }

        /// <summary>
        /// Harmony prefix: returning true runs the original KeyPressed; returning false skips it
        /// and uses __result. Only KitInputField instances are affected.
        /// </summary>
        static bool KeyPressedPrefix(InputField __instance, Event evt, ref EditState __result)
        {
            if (!(__instance is KitInputField field) || evt == null)
            {
                return true;
            }
            // Esc becomes a no-op keypress: the edit keeps going, the menu sees the Esc.
            bool swallow = evt.keyCode == KeyCode.Escape;
            // Chord: Ctrl/Cmd keypresses the menu claims are not applied to the text.
            if (!swallow && field.Chord != null && (evt.control || evt.command))
            {
                // A keypress without a key code carries only a character: Enter arrives as '\n' or '\r'.
                swallow = evt.keyCode == KeyCode.None
                    ? evt.character == '\n' || evt.character == '\r'
                    : field.Chord(evt.keyCode);
            }
            if (!swallow)
            {
                return true;
            }
            // Continue keeps the field in editing state.
            __result = EditState.Continue;
            return false;
        }

        void Update()
        {
            // A right click while focused ends the edit and leaves the click to the
            // context menu; deselecting keeps the field from holding the selection.
            if (isFocused && Input.GetMouseButtonDown(1))
            {
                KitRightClick.Take();
                DeactivateInputField();
                var es = EventSystem.current;
                // Clears the selection only if it is still this field, so a selection made
                // elsewhere is not cleared.
                if (es != null && es.currentSelectedGameObject == gameObject)
                {
                    es.SetSelectedGameObject(null);
                }
            }
        }
    }
}
