/*
 * Builds a hidden pop-up colour editor under a host transform and keeps one Color32 Value in step
 * with seven slider rows, their integer fields and a hex field. Each edit from a slider, number
 * field or the hex text writes Value and re-derives the cached hue, saturation and value when it
 * came from an RGB row or the hex. It then calls Show to push the result back into all widgets and
 * raises Changed. Show holds a _quiet flag so its own field writes do not re-enter the edit
 * handlers. Callers create the picker once, Open it against an opener rectangle and poll TickClose
 * each frame to dismiss it.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Stitchwork;
using Stitchwork.Util;

namespace Stitchwork.GUI.Kit
{
    /// <summary>
    /// A pop-up colour picker: RGB or HSV sliders with number fields, an alpha row, a hex
    /// field and a confirm button. Editing one row updates every other row and the hex.
    /// </summary>
    internal sealed class KitColorPicker
    {
        /// <summary>
        /// Raised with the new colour after an edit made in the picker's widgets; Set does not
        /// raise it.
        /// </summary>
        public System.Action<UnityEngine.Color32> Changed;

        public bool IsOpen
        {
            get;
            private set;
        }

        public UnityEngine.Color32 Value
        {
            get;
            private set;
        }

        public static KitColorPicker Create(
            UnityEngine.Transform host,
            string name,
            UnityEngine.Color32 value,
            string confirmLabel,
            System.Action confirm)
        {
            // The host is kept because Open converts the opener's corner into host space and
            // clamps against the host rect.
            KitColorPicker p = new KitColorPicker { _host = host };
            p._root = new GameObject(name, typeof(RectTransform));
            p._root.transform.SetParent(host, false);
            FabricUI.AddLayout(p._root, -1f, -1f, -1f, -1f, -1f, -1f, true);
            RectTransform rt = (RectTransform)p._root.transform;
            // Anchored to the host's top-left with the pivot at the bottom-left, so the local
            // position Open assigns is the card's lower-left corner and the card extends upwards
            // from it.
            rt.anchorMax = new Vector2(0f, 1f);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.pivot = Vector2.zero;
            rt.sizeDelta = new Vector2(FabricUI.S(Width), FabricUI.S(212f));
            {
                Graphic g = KitParts.Layer(p._root.transform, "Shadow",
                    KitSprites.SoftShadow(FabricUI.SI(4f), FabricUI.SI(24f)),
                    new Color(0f, 0f, 0f, 0.5f), false, false);
                FabricUI.SetStretch(g.rectTransform,
                    -FabricUI.S(24f), -FabricUI.S(24f), -FabricUI.S(14f), -FabricUI.S(34f));
            }
            Image card = KitParts.Layer(p._root.transform, "Card",
                FabricUI.CreateRoundedSprite(FabricUI.SI(4f), FabricUI.SI(12f)),
                GUIHelper.ColSurface2, true, false);
            // Makes the card a raycast target, so presses on its empty areas land on the picker
            // rather than on whatever lies behind it.
            card.raycastTarget = true;
            FabricUI.AddBorder(card.gameObject, GUIHelper.ColBorderHi, 4, 1);
            int pad = FabricUI.SI(Pad);
            GameObject col = FabricUI.CreateVerticalGroup(card.transform, "Rows", Gap,
                new RectOffset(pad, pad, pad, pad));
            FabricUI.SetStretch((RectTransform)col.transform, 0f, 0f, 0f, 0f);
            Transform head = KitParts.Row(col.transform, "Head", 8f);
            FabricUI.AddLayout(head.gameObject, -1f, FabricUI.S(HeadH), -1f, FabricUI.S(HeadH), -1f, -1f, false);
            // Index 1 switches to the HSV rows; SetModel also calls Select, so the segmented
            // control follows model changes made in code.
            p._mode = KitSegmented.Create(head, new[] { "RGB", "HSV" }, 0,
                (int i) => p.SetModel(i == 1), true);
            FabricUI.AddLayout(p._mode.Root, FabricUI.S(112f), -1f, FabricUI.S(112f), -1f, -1f, -1f, false);
            KitParts.Spacer(head);
            GameObject hexIn = FabricUI.CreateInputField(head, "Hex", "#RRGGBB");
            FabricUI.AddLayout(hexIn, FabricUI.S(104f), FabricUI.S(FootH), FabricUI.S(104f), FabricUI.S(FootH), -1f, -1f, false);
            p._hex = hexIn.GetComponent<InputField>();
            p._hex.textComponent.fontSize = FabricUI.FontSize(14);
            // Nine characters: a leading '#' plus eight digits for RRGGBBAA.
            p._hex.characterLimit = 9;
            p._hexEdge = FabricUI.AddBorder(hexIn, Color.clear, 3, 1);
            // The hex is parsed on every keystroke; once editing ends, Show re-syncs the widgets
            // from Value and clears any red border left by rejected text.
            p._hex.onValueChanged.AddListener(p.OnHex);
            p._hex.onEndEdit.AddListener((string _) => p.Show());

            for (int i = 0; i < Rows; i++)
            {
                // A per-iteration copy for the lambdas below; capturing the for-loop variable
                // itself would leave every handler seeing 7.
                int row = i;
                Transform hostRow = KitParts.Row(col.transform, "Row" + Names[i], 8f);
                FabricUI.AddLayout(hostRow.gameObject, -1f, FabricUI.S(RowH), -1f, FabricUI.S(RowH), -1f, -1f, false);
                p._rows[i] = hostRow.gameObject;
                Text label = KitParts.Label(hostRow, Names[i], 14, GUIHelper.ColMuted, false);
                FabricUI.AddLayout(label.gameObject, FabricUI.S(14f), -1f, FabricUI.S(14f), -1f, -1f, -1f, false);
                p._sliders[i] = KitSlider.Create(hostRow, 0f, Max[i], 0f, (float v) => p.OnValue(row, v));
                p._sliders[i].wholeNumbers = true;
                GameObject numberIn = FabricUI.CreateInputField(hostRow, "Value", "");
                FabricUI.AddLayout(numberIn, FabricUI.S(52f), FabricUI.S(RowH), FabricUI.S(52f), FabricUI.S(RowH), -1f, -1f, false);
                p._fields[i] = numberIn.GetComponent<InputField>();
                p._fields[i].textComponent.alignment = UnityEngine.TextAnchor.MiddleRight;
                p._fields[i].contentType = InputField.ContentType.IntegerNumber;
                p._fields[i].onValueChanged.AddListener((string t) =>
                {
                    int n;
                    // Text that does not parse, such as an empty field or a lone minus sign, is
                    // ignored; parsed numbers are clamped to the row's range, so typing 300 in the
                    // G row sets 255 while the focused field keeps showing 300.
                    if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                    {
                        p.OnValue(row, UnityEngine.Mathf.Clamp(n, 0f, Max[row]));
                    }
                });
                p._fields[i].onEndEdit.AddListener((string _) => p.Show());
            }
            Transform foot = KitParts.Row(col.transform, "Foot", 0f);
            FabricUI.AddLayout(foot.gameObject, -1f, FabricUI.S(FootH), -1f, FabricUI.S(FootH), -1f, -1f, false);
            KitButton.Create(foot, "Confirm", confirmLabel, confirm,
                KitVariant.Primary, KitSize.Small).Share(1f);

            p.Set(value);
            p.SetModel(false);
            p._root.SetActive(false);
            return p;
        }

        public void Set(UnityEngine.Color32 value)
        {
            this.Value = value;
            this.ReadHsv();
            this.Show();
        }

        /// <summary>
        /// Opens above the opener's top-left corner, kept horizontally inside the host.
        /// </summary>
        public void Open(RectTransform opener)
        {
            this.IsOpen = true;
            this._root.SetActive(true);
            this._root.transform.SetAsLastSibling();
            KitCancel.Wait(this._root, true);
            RectTransform rt = (RectTransform)this._root.transform;
            // Corner 1 of GetWorldCorners is the opener's top-left; it is converted into the
            // host's local space, the same space as the host rect and this root's local position.
            opener.GetWorldCorners(Corners);
            Vector3 a = this._host.InverseTransformPoint(Corners[1]);
            Rect r = ((RectTransform)this._host).rect;
            // Keeps the card's right edge within the host; the Max keeps the range valid when the
            // host is narrower than the card, pinning x to xMin. Example at scale 1: host x from
            // -200 to 200 gives an upper bound of -92, so an opener at x 50 places the card at
            // -92.
            float x = UnityEngine.Mathf.Clamp(a.x, r.xMin, UnityEngine.Mathf.Max(r.xMin, r.xMax - rt.sizeDelta.x));
            rt.localPosition = new Vector3(x, a.y + FabricUI.S(6f), 0f);
            this.Show();
        }

        public void Close()
        {
            this.IsOpen = false;
            if ((UnityEngine.Object)this._root != (UnityEngine.Object)null)
            {
                this._root.SetActive(false);
                KitCancel.Wait(this._root, false);
            }
        }

        /// <summary>
        /// Closes on a primary press outside both this and the opener, and on a secondary
        /// press anywhere. Returns whether this call closed it.
        /// </summary>
        public bool TickClose(UnityEngine.GameObject opener)
        {
            if (!this.IsOpen)
            {
                return false;
            }
            bool right = Input.GetMouseButtonDown(1);
            // Over also requires the object to be active in the hierarchy, so an inactive opener
            // never counts as under the pointer.
            bool outside = Input.GetMouseButtonDown(0) && !Over(this._root) && !Over(opener);
            if (right)
            {
                KitRightClick.Take();
            }
            if (!right && !outside)
            {
                return false;
            }
            this.Close();
            return true;
        }

        /// <summary>
        /// Six digits when fully opaque, otherwise eight with alpha last: (255, 128, 0, 255) gives
        /// #FF8000 and the same colour at alpha 128 gives #FF800080.
        /// </summary>
        public static string Hex(UnityEngine.Color32 c)
        {
            return c.a == 255
                ? string.Format("#{0:X2}{1:X2}{2:X2}", c.r, c.g, c.b)
                : string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", c.r, c.g, c.b, c.a);
        }

        public static bool TryParseHex(string s, out UnityEngine.Color32 c)
        {
            c = default(UnityEngine.Color32);
            if (string.IsNullOrEmpty(s))
            {
                return false;
            }
            if (s[0] == '#')
            {
                s = s.Substring(1);
            }
            if (s.Length != 6 && s.Length != 8)
            {
                return false;
            }
            uint v;
            if (!uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v))
            {
                return false;
            }
            if (s.Length == 6)
            {
                // Six digits carry no alpha, so the value is shifted up one byte and FF appended:
                // FF8000 becomes FF8000FF, read below as r FF, g 80, b 00, a FF.
                v = (v << 8) | 0xFF;
            }
            c = new UnityEngine.Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }

        private static bool Over(UnityEngine.GameObject go)
        {
            return go != (UnityEngine.Object)null && go.activeInHierarchy
                && RectTransformUtility.RectangleContainsScreenPoint((RectTransform)go.transform, Input.mousePosition);
        }

        private void SetModel(bool hsv)
        {
            this._hsv = hsv;
            this._mode.Select(hsv ? 1 : 0);
            // Covers rows 0 to 5 only, so the alpha row stays visible in both modes; '(i >= 3) ==
            // hsv' shows H, S and V in HSV mode and R, G and B otherwise.
            for (int i = 0; i < Alpha; i++)
            {
                this._rows[i].SetActive(i >= 3 == hsv);
            }
        }

        private void OnValue(int row, float value)
        {
            // Set while Show writes the widgets; assigning a field's text raises onValueChanged,
            // which would otherwise call back into this method.
            if (this._quiet)
            {
                return;
            }
            UnityEngine.Color32 c = this.Value;
            if (row == Alpha)
            {
                c.a = (byte)value;
            }
            else if (row < Hue)
            {
                if (row == 0)
                {
                    c.r = (byte)value;
                }
                else if (row == 1)
                {
                    c.g = (byte)value;
                }
                else
                {
                    c.b = (byte)value;
                }
            }
            else
            {
                if (row == 3)
                {
                    this._h = value;
                }
                else if (row == 4)
                {
                    this._s = value;
                }
                else
                {
                    this._v = value;
                }
                // HSV edits rebuild the RGB from all three cached components scaled to 0 to 1, and
                // keep the current alpha.
                UnityEngine.Color32 rgb = (UnityEngine.Color32)UnityEngine.Color.HSVToRGB(
                    UnityEngine.Mathf.Clamp01(this._h / 360f), this._s / 100f, this._v / 100f);
                c = new UnityEngine.Color32(rgb.r, rgb.g, rgb.b, c.a);
            }
            this.Value = c;
            // Only RGB-row edits re-derive the cache; after an HSV edit the entered hue,
            // saturation and value are kept instead of being recomputed from the rounded RGB, so
            // the other HSV sliders do not jump.
            if (row < Hue)
            {
                this.ReadHsv();
            }
            this.Show();
            Action<UnityEngine.Color32> changed = this.Changed;
            if (changed != null)
            {
                changed(this.Value);
            }
        }

        private void OnHex(string text)
        {
            if (this._quiet)
            {
                return;
            }
            UnityEngine.Color32 c;
            // Partial or invalid text only turns the border red and leaves Value unchanged,
            // without raising Changed; the next successful parse or Show clears it.
            if (!TryParseHex(text, out c))
            {
                this._hexEdge.color = GUIHelper.ColDanger;
                return;
            }
            this.Value = c;
            this.ReadHsv();
            this.Show();
            Action<UnityEngine.Color32> changed = this.Changed;
            if (changed != null)
            {
                changed(this.Value);
            }
        }

        private void ReadHsv()
        {
            float h;
            float s;
            float v;
            UnityEngine.Color.RGBToHSV(this.Value, out h, out s, out v);
            // Hue is kept when saturation or value is zero, and saturation is kept when value is
            // zero, since greys and black carry neither; raising V from 0 then restores the
            // earlier colour. Example: red (255, 0, 0) set to black leaves _h 0 and _s 100 with _v
            // 0. Results are rounded to match the whole-number sliders.
            if (s > 0f && v > 0f)
            {
                this._h = UnityEngine.Mathf.Round(h * 360f);
            }
            if (v > 0f)
            {
                this._s = UnityEngine.Mathf.Round(s * 100f);
            }
            this._v = UnityEngine.Mathf.Round(v * 100f);
        }

        private void Show()
        {
            this._quiet = true;
            float[] values = { this.Value.r, this.Value.g, this.Value.b, this._h, this._s, this._v, this.Value.a };
            for (int i = 0; i < Rows; i++)
            {
                this._sliders[i].SetValueWithoutNotify(values[i]);
                // A focused field is left alone so text being typed is not overwritten mid-edit;
                // its onEndEdit handler calls Show again afterwards.
                if (!this._fields[i].isFocused)
                {
                    this._fields[i].text = ((int)values[i]).ToString(CultureInfo.InvariantCulture);
                }
            }
            if (!this._hex.isFocused)
            {
                this._hex.text = Hex(this.Value);
            }
            this._hexEdge.color = UnityEngine.Color.clear;
            this._quiet = false;
        }

        private static readonly string[] Names = { "R", "G", "B", "H", "S", "V", "A" };
        /// <summary>
        /// Slider and field maxima per row, in the same order as Names: channels and alpha 0 to
        /// 255, hue 0 to 360, saturation and value 0 to 100.
        /// </summary>
        private static readonly float[] Max = { 255f, 255f, 255f, 360f, 100f, 100f, 255f };

        private const float Width = 292f;
        private const float Pad = 10f;
        private const float Gap = 6f;
        private const float HeadH = 30f;
        private const float RowH = 26f;
        private const float FootH = 28f;
        /// <summary>
        /// Hue is the first HSV row index and Alpha the last row; OnValue and SetModel split rows
        /// on them.
        /// </summary>
        private const int Hue = 3;
        private const int Alpha = 6;
        private const int Rows = 7;

        private UnityEngine.GameObject _root;
        private UnityEngine.Transform _host;
        private KitSegmented _mode;
        private UnityEngine.UI.InputField _hex;
        private UnityEngine.UI.Image _hexEdge;
        private readonly UnityEngine.GameObject[] _rows = new UnityEngine.GameObject[Rows];
        private readonly UnityEngine.UI.Slider[] _sliders = new UnityEngine.UI.Slider[Rows];
        private readonly UnityEngine.UI.InputField[] _fields = new UnityEngine.UI.InputField[Rows];
        private bool _hsv;
        private bool _quiet;
        /// <summary>
        /// Cached HSV in slider units (hue 0 to 360, saturation and value 0 to 100), held apart
        /// from Value so they survive lossy round trips through RGB.
        /// </summary>
        private float _h;
        private float _s;
        private float _v;

        private static readonly UnityEngine.Vector3[] Corners = new UnityEngine.Vector3[4];

    }
}
