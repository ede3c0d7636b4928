using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit
{
    // Logs the first value change that reaches a slider while no mouse button is held,
    // with the event system's state and the stack that made the change.
    internal sealed class KitSliderWatch : MonoBehaviour
    {
        // Only the first such change is logged; it is never cleared.
        private bool _noted;
        public bool Quiet;
        public void Watch(Slider s)
        {
            s.onValueChanged.AddListener(v =>
            {
                // A held left button means the visitor is dragging, so only changes from other
                // sources are logged. Quiet covers range changes made by Configure.
                if (_noted || Quiet || Input.GetMouseButton(0))
                    return;
                _noted = true;
                var es = UnityEngine.EventSystems.EventSystem.current;
                var selected = es != null && es.currentSelectedGameObject != null
                    ? es.currentSelectedGameObject.name : "(none)";
                var stack = Environment.StackTrace;
                // Only the first lines of the stack are kept.
                int cut = 0;
                // Stops after 18 newlines, or when none is left and cut becomes -1. With fewer
                // than 18 lines the whole stack is logged.
                for (int i = 0; i < 18 && cut >= 0; i++) cut = stack.IndexOf('\n', cut + 1);
                var parent = transform.parent;
                Plugin.Logger.LogWarning(
                    $"[Kit] slider '{(parent != null ? parent.name : "")}/{name}' changed to {v:0.###} with no mouse button held; " +
                    $"EventSystem.current '{(es != null ? es.name : "none")}', selected '{selected}', frame {Time.frameCount}:\n" +
                    (cut > 0 ? stack.Substring(0, cut) : stack));
            });
        }
    }

    /// <summary>
    /// A slider from <c>min</c> to <c>max</c> with a field for typing the value, a notch at the
    /// neutral value, a dotted notch at zero, the range's ends below the track and a button
    /// that resets to the neutral value.
    /// </summary>
    public sealed class KitLever
    {
        /// <summary>The new value, on every change.</summary>
        public Action<float> Changed;
        /// <summary>The visitor let go of the slider, finished typing, or pressed the reset.</summary>
        public Action Released;
        public GameObject Root { get; private set; }
        public float Value { get; private set; }

        private Slider _slider;
        private InputField _field;
        private RectTransform _notch;
        private RectTransform _dots;
        private RectTransform _reset;
        private GameObject _scale;
        private Text _min, _max;
        private KitButton _resetButton;
        private float _lo, _hi, _neutral;
        private bool _quiet, _resetBelow, _inline;
        private CanvasGroup _group;

        /// <summary>False greys the lever out and stops the slider, the field and the reset from taking input.</summary>
        public bool Interactable
        {
            get => _interactable;
            set
            {
                _interactable = value;
                _slider.interactable = value;
                _field.interactable = value;
                _resetButton.Interactable = value;
                _group.alpha = value ? 1f : 0.45f;
            }
        }
        private bool _interactable = true;

        public static KitLever Create(Transform parent)
        {
            var l = new KitLever();

            l.Root = FabricUI.CreateVerticalGroup(parent, "Lever", spacing: 2);
            // Fades the whole lever at once when it is not interactable.
            l._group = l.Root.AddComponent<CanvasGroup>();
            var track = KitParts.Row(l.Root.transform, "Track", 10f);

            // The track and its notches share one slot.
            var track_field = new GameObject("SliderSlot", typeof(RectTransform));
            track_field.transform.SetParent(track, false);
            FabricUI.AddLayout(track_field, minWidth: 0, minHeight: FabricUI.S(24), preferredHeight: FabricUI.S(24), flexibleWidth: 1);

            // Drawn first, behind the track.
            l._dots = Notch(track_field.transform, "Zero", new Color(GUIHelper.ColMuted.r, GUIHelper.ColMuted.g, GUIHelper.ColMuted.b, 0.7f), dotted: true);
            l._notch = Notch(track_field.transform, "Neutral", GUIHelper.ColFaint, dotted: false);

            var fill_field = FabricUI.CreateHorizontalGroup(track_field.transform, "Fill", 0);
            FabricUI.SetStretch((RectTransform)fill_field.transform);

            l._slider = KitSlider.Create(fill_field.transform, 0f, 1f, 0f,
                v =>
                {
                    // While _quiet is set, slider moves caused by Set, Take or Configure are not
                    // taken as the visitor's.
                    if (!l._quiet) l.Take(v, false);
                },
                () => l.Released?.Invoke());

            var value_field = FabricUI.CreateInputField(track, "Value");
            FabricUI.AddLayout(value_field, FabricUI.S(56), FabricUI.S(26), FabricUI.S(56), FabricUI.S(26));
            l._field = value_field.GetComponent<InputField>();
            l._field.textComponent.alignment = TextAnchor.MiddleRight;
            l._field.textComponent.fontSize = FabricUI.FontSize(13);
            l._field.onValueChanged.AddListener(t =>
            {
                if (l._quiet) return;
                // Commas are read as decimal points, so "1,5" gives 1.5. NaN is refused because
                // Mathf.Clamp would pass it through unchanged. Text that does not parse yet, such
                // as "-" while typing, is ignored and the value stays.
                if (float.TryParse(t.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && !float.IsNaN(v))
                    l.Take(v, true);
            });
            // When editing ends the field shows the value as it was taken: clamped and formatted.
            l._field.onEndEdit.AddListener(_ => { l.ShowField(); l.Released?.Invoke(); });

            // The range's ends below the track, with the reset between them.
            var scale = new GameObject("Scale", typeof(RectTransform));
            scale.transform.SetParent(l.Root.transform, false);
            l._scale = scale;
            FabricUI.AddLayout(scale, minHeight: FabricUI.S(24), preferredHeight: FabricUI.S(24));

            var _in = new GameObject("Inner", typeof(RectTransform));
            _in.transform.SetParent(scale.transform, false);
            // Leaves room under the value field and the row's gap, so the range ends line up with
            // the slider.
            FabricUI.SetStretch((RectTransform)_in.transform, right: FabricUI.S(66));
            l._min = Edge(_in.transform, TextAnchor.MiddleLeft);
            l._max = Edge(_in.transform, TextAnchor.MiddleRight);

            // Positioned by hand in Place(), so kept out of the layout.
            l._resetButton = KitButton.Create(_in.transform, "Reset", "", l.ResetToNeutral, KitVariant.Ghost, KitSize.Small);
            FabricUI.AddLayout(l._resetButton.gameObject, -1, -1, -1, -1, -1, -1, true);
            l._resetButton.FixedHeight = 24f;
            l._resetButton.SetVariant(KitVariant.Ghost, true);
            l._reset = (RectTransform)l._resetButton.transform;
            // Anchored at the left middle so that the x set in Place is measured from the left
            // edge of Inner.
            l._reset.anchorMin = l._reset.anchorMax = new Vector2(0f, 0.5f);
            l._reset.pivot = new Vector2(0.5f, 0.5f);

            l.Root.AddComponent<KitLeverPlacer>().Lever = l;
            return l;
        }

        private static RectTransform Notch(Transform parent, string name, Color c, bool dotted)
        {
            var g = new GameObject(name, typeof(RectTransform));
            g.transform.SetParent(parent, false);
            var r = (RectTransform)g.transform;
            // Anchored to the left edge, full height and S(2) wide, so only its horizontal
            // position changes later.
            r.anchorMin = new Vector2(0f, 0f);
            r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(FabricUI.S(2), 0);
            if (!dotted)
            {
                var img = g.AddComponent<Image>();
                img.color = c;
                img.raycastTarget = false;
                return r;
            }
            // A dotted notch: a column of small dots.
            var col = g.AddComponent<VerticalLayoutGroup>();
            col.spacing = FabricUI.S(2);
            col.childControlWidth = col.childControlHeight = true;
            col.childForceExpandWidth = true;
            col.childForceExpandHeight = false;
            // Six dots of S(2) with S(2) gaps make S(22), inside the slot's S(24). The column does
            // not stretch them.
            for (var i = 0; i < 6; i++)
            {
                var d = new GameObject("Dot", typeof(RectTransform));
                d.transform.SetParent(g.transform, false);
                var dot = d.AddComponent<Image>();
                dot.color = c;
                dot.raycastTarget = false;
                FabricUI.AddLayout(d, minHeight: FabricUI.S(2), preferredHeight: FabricUI.S(2));
            }
            return r;
        }

        private static Text Edge(Transform parent, TextAnchor anchor)
        {
            var t = KitParts.Label(parent, "", 13, GUIHelper.ColFaint);
            t.alignment = anchor;
            FabricUI.SetStretch(t.rectTransform);
            return t;
        }

        /// <summary>
        /// Set the range, the neutral value and the reset's label and tip. The value itself is
        /// installed with <see cref="Set"/>.
        /// </summary>
        public void Configure(float min, float max, float neutral, string resetLabel, string resetTip, bool zeroNotch = false)
        {
            // Until this runs the range is 0..0, so Set clamps every value to 0.
            _lo = min; _hi = max; _neutral = neutral;

            // Moving the range may make the slider clamp and report its value; that is not a change of the visitor's.
            _quiet = true;
            var watch = _slider.GetComponent<KitSliderWatch>();
            // The watch is not added in this class, so it may be absent.
            if (watch != null) watch.Quiet = true;
            _slider.minValue = min;
            _slider.maxValue = max;
            if (watch != null) watch.Quiet = false;
            _quiet = false;

            _min.text = Format(min);
            _max.text = Format(max);
            // The inline reset is an icon, so its label becomes the tip instead.
            if (!_inline) _resetButton.SetLabel(resetLabel);
            KitTip.Set(_resetButton.gameObject, _inline ? resetLabel : resetTip);

            // Zero gets a notch only when the range crosses it.
            _dots.gameObject.SetActive(zeroNotch && min < 0f && max > 0f);
            Place();
        }

        public void Set(float v, bool notify = false)
        {
            // Set never raises Released, and raises Changed only when notify is true.
            Value = Mathf.Clamp(v, _lo, _hi);
            // Held while writing so neither control's listener can feed the value back into Take.
            _quiet = true;
            _slider.SetValueWithoutNotify(Value);
            _field.SetTextWithoutNotify(Format(Value));
            _quiet = false;
            if (notify) Changed?.Invoke(Value);
        }

        private void Take(float v, bool fromField)
        {
            Value = Mathf.Clamp(v, _lo, _hi);
            _quiet = true;
            // Only the other control is refreshed. The field keeps the visitor's text while
            // typing, so "999" stays shown even after the value is clamped to max, until editing
            // ends.
            if (fromField) _slider.SetValueWithoutNotify(Value);
            else _field.SetTextWithoutNotify(Format(Value));
            _quiet = false;
            Changed?.Invoke(Value);
        }

        private void ResetToNeutral()
        {
            // Reports the neutral value through Changed, then Released.
            Set(_neutral, true);
            // A reset counts as a release.
            Released?.Invoke();
        }

        private void ShowField()
        {
            _quiet = true;
            _field.SetTextWithoutNotify(Format(Value));
            _quiet = false;
        }

        /// <summary>Moves the reset into a row of its own below the lever.</summary>
        public KitLever ResetBelow()
        {
            if (_resetBelow) return this;
            _resetBelow = true;
            // In its own row the reset is laid out again rather than placed by hand.
            var row = KitParts.Row(Root.transform, "ResetRow", 0);
            _reset.SetParent(row, false);
            // Back under the row's layout, so Place leaves it alone from here on.
            FabricUI.AddLayout(_reset.gameObject, -1, -1, -1, -1, -1, -1, false);
            return this;
        }

        /// <summary>The name label in front of the track, set by <see cref="Inline"/>.</summary>
        public Text Name { get; private set; }

        /// <summary>Name to the left of the track and an icon reset to the right of the field, all on one row.</summary>
        public KitLever Inline(string name, float nameWidth)
        {
            // Does nothing after ResetBelow or on a second call. Configure and Interactable reach
            // only the reset that exists when they run, so call Inline before Configure.
            if (_inline || _resetBelow) return this;
            _inline = true;

            var row = _field.transform.parent;
            Name = KitParts.Label(row, name, 14, GUIHelper.ColText);
            Name.transform.SetSiblingIndex(0);
            KitParts.Clip(Name);
            FabricUI.AddLayout(Name.gameObject, FabricUI.S(nameWidth), preferredWidth: FabricUI.S(nameWidth));

            UnityEngine.Object.Destroy(_resetButton.gameObject);
            // Created after the field, so it lands at the end of the row, right of the field.
            // Destroy only takes effect at the end of the frame.
            _resetButton = KitButton.Create(row, "Reset", "", ResetToNeutral, KitVariant.Ghost, KitSize.IconSmall, "arrow-back-up-16");
            _resetButton.FixedHeight = 26f;
            _resetButton.SetVariant(KitVariant.Ghost, true);
            _reset = (RectTransform)_resetButton.transform;

            // The scale row is not shown inline.
            _scale.SetActive(false);
            return this;
        }

        internal void Place()
        {
            var span = _hi - _lo;
            // An empty or inverted range would divide by zero or flip, so the notches and the
            // reset keep their last place.
            if (span <= 0f) return;
            // These are fractions of the range. For -1..3 with neutral 1, the neutral notch goes
            // at 0.5 and zero at 0.25.
            var at = (_neutral - _lo) / span;
            KitSlider.PlaceAt(_notch, at);
            KitSlider.PlaceAt(_dots, (-_lo) / span);

            // The reset sits under the neutral notch.
            if (_resetBelow || _inline) return;
            // Wait until the parent has been given a width.
            var w = ((RectTransform)_reset.parent).rect.width;
            // Before layout the width is 0. KitLeverPlacer calls again once the root's width
            // changes.
            if (w < 1f) return;
            // The offset runs from +S(10) at the left end, through 0 at the middle, to -S(10) at
            // the right end. With w = 300, at = 0.25 and a scale of 1, this gives 75 + 5 = 80.
            var x = at * w + FabricUI.S(10f - 20f * at);
            // Held away from the edges.
            var want = FabricUI.S(64f);
            // The bounds are [min(S(64), w/2), max(w - S(64), w/2)]. Below S(128) wide both become
            // w/2, so at w = 100 the reset sits at 50.
            x = Mathf.Clamp(x, Mathf.Min(want, w * 0.5f), Mathf.Max(w - want, w * 0.5f));
            _reset.anchorMin = _reset.anchorMax = new Vector2(0f, 0.5f);
            _reset.anchoredPosition = new Vector2(x, 0);
        }

        private static string Format(float v)
            => v.ToString("0.00", CultureInfo.InvariantCulture);
    }
}
