using Stitchwork.GUI.Kit;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI
{
    /// <summary>
    /// The reload receipt (<see cref="ReloadToast"/>): one framed plate listing the files of the
    /// whole-set reload with a marker each, fading after a few seconds.
    ///
    /// <para>Bottom-centre, above the Job progress plate while it shows
    /// (<see cref="JobProgress.PlateTop"/>), else a fixed distance above the bottom edge.
    /// Top-right when the toast asks for <see cref="ReloadToast.Place.TopRight"/>.</para>
    ///
    /// <para>Hovering freezes the fade and reveals a close (<c>x-sm</c>); a click closes.
    /// The chrome is rebuilt when the UI scale changes.</para>
    /// </summary>
    internal sealed class ReloadToastView : MonoBehaviour
    {
        private const float W = 400f;
        private const float Bottom = 36f;
        private const float Gap = 8f;
        private const float In = .16f;
        private const float Out = .2f;
        private const float Rise = 8f;
        private const float RightFrac = .117f;
        private const float TopFrac = .068f;
        // Time left to read once the cursor leaves the receipt
        private const float LeaveGrace = 1f;

        private static ReloadToastView _inst;

        private KitPlate _plate;
        private Transform _body;
        private RectTransform _drain;
        private Image _drainImg;
        private Image _close;

        // When the receipt first showed; shifted forward while the cursor rests on it
        private float _shownAt;

        // The scale the chrome was built at, rebuilt when GUIHelper.Scale moves
        private float _builtScale;

        // Unscaled clock: the fade outlives the gameplay pauses the receipt is built to wait out
        private float _lastNow;
        /// <summary>
        /// -1 means no toast has been shown into this chrome yet.
        /// </summary>
        private int _shownVersion = -1;
        private bool _hover;
        private bool _dismissed;

        // The stack's position, eased towards its target and never snapped, so the receipt
        // follows the Job progress plate when it moves
        private float _y = -1f;

        internal static void Ensure()
        {
            // This can be called repeatedly. It does nothing once built, or while there is no root
            // canvas.
            if (_inst != null || FabricUI.RootCanvas == null) return;

            GameObject host = new GameObject("ReloadToast",
                typeof(RectTransform));
            host.transform.SetParent(FabricUI.RootCanvas.transform, false);
            FabricUI.SetStretch((RectTransform)host.transform, 0, 0, 0, 0);
            _inst = host.AddComponent<ReloadToastView>();
            _inst.Build();
        }

        private void Build()
        {
            _builtScale = GUIHelper.Scale;
            int pi = FabricUI.SI(16f), pv = FabricUI.SI(11f), pb = FabricUI.SI(12f);
            _plate = KitPlate.Create(transform, "Plate", W,
                new RectOffset(pi, pi, pv, pb), 6f, 15, 0.94f);

            // Bottom-centre, the Job promise's rule
            RectTransform rt = _plate.Rect;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);

            // Nothing acts on it and no clicks pass through
            _plate.Group.blocksRaycasts = true;
            _plate.Group.interactable = false;
            rt.GetComponent<Image>().raycastTarget = true;

            // The close: a plate child near the top-right corner, shown only while hovered,
            // hidden now and after every rebuild
            GameObject cb = new GameObject("Close", typeof(RectTransform));
            cb.transform.SetParent(rt, false);
            FabricUI.AddLayout(cb, -1f, -1f, -1f, -1f, -1f, -1f, true);
            _close = cb.AddComponent<Image>();
            _close.sprite = KitAssets.ButtonIcon("x-sm");
            _close.color = GUIHelper.ColMuted;
            _close.preserveAspect = true;
            _close.raycastTarget = false;
            RectTransform cr = (RectTransform)cb.transform;
            cr.anchorMin = cr.anchorMax = cr.pivot = Vector2.one;
            cr.sizeDelta = new Vector2(FabricUI.S(13f), FabricUI.S(13f));
            cr.anchoredPosition = new Vector2(-FabricUI.S(16f), -FabricUI.S(15f));
            cb.SetActive(false);

            GameObject body = FabricUI.CreateVerticalGroup(rt, "Body", 6f);
            _body = body.transform;

            GameObject dr = new GameObject("Drain", typeof(RectTransform));
            dr.transform.SetParent(rt, false);
            FabricUI.AddLayout(dr, -1f, -1f, -1f, -1f, -1f, -1f, true);
            _drainImg = dr.AddComponent<Image>();
            _drainImg.raycastTarget = false;
            _drain = (RectTransform)dr.transform;
            _drain.anchorMin = _drain.anchorMax = _drain.pivot = Vector2.zero;

            _plate.SetActive(false);
            _shownVersion = -1;
        }

        private void LateUpdate()
        {
            // Rebuild the chrome when the UI scale changes
            if (!Mathf.Approximately(_builtScale, GUIHelper.Scale))
            {
                foreach (Transform c in transform) Destroy(c.gameObject);
                // Build sets _shownVersion to -1, so the current toast is filled into the new
                // chrome just below and its fade restarts. Destroy is deferred, so the old
                // children last until the end of this frame.
                Build();
            }
            KitOrder.KeepOnTop(transform);
            ReloadToast.Toast current = ReloadToast.Current;
            float now = Time.realtimeSinceStartup;

            // A new Version shows the receipt again even if it is the same toast object. A new
            // toast also clears a dismissal and restarts the fade.
            if (current != null && ReloadToast.Version != _shownVersion)
            {
                _shownVersion = ReloadToast.Version;
                _shownAt = now;
                _dismissed = false;
                Fill(current);
                _plate.SetActive(true);
            }

            // The fade's clock stops while the cursor rests on the receipt; the step is capped
            // so a long frame does not count against the fade.
            float dt = _lastNow > 0 ? Mathf.Min(now - _lastNow, .25f) : 0f;
            _lastNow = now;
            // The clock above is sampled every frame, even while hidden, so dt never spans a
            // stretch when the receipt was hidden.
            if (current == null || !_plate.Rect.gameObject.activeSelf) return;

            float t = now - _shownAt;
            float s = current.Seconds;

            bool hovered = _hover;
            _hover = !_dismissed && PointerOnPlate();
            if (_hover)
            {
                // The fade clock stops only once the fade-in has finished, so a hover during the
                // first In seconds still lets the receipt finish appearing.
                if (t >= In) _shownAt += dt;
                // Hovering during the fade-out pulls the clock back to the end of the reading
                // time, so a receipt that was already fading comes back.
                if (t > s) _shownAt = now - s;
                if (Input.GetMouseButtonDown(0))
                {
                    _dismissed = true;
                    _hover = false;
                    // A click jumps straight to the start of the fade-out. Clearing _hover hides
                    // the close mark in the same frame.
                    _shownAt = now - s;
                }
            }
            // Leaving the receipt leaves at most the grace before the fade starts
            else if (hovered && !_dismissed && t > s - LeaveGrace) _shownAt = now - (s - LeaveGrace);

            // The close shows while the receipt is hovered, in place of the plate's tag
            if (_close.gameObject.activeSelf != _hover)
            {
                _close.gameObject.SetActive(_hover);
                // The close mark and the tag share the top-right corner, so only one of them
                // shows.
                _plate.Tag.enabled = !_hover;
            }

            t = now - _shownAt; // a click may have ended the wait this frame
            if (t > s + Out) { _plate.SetActive(false); return; }

            bool ideated = KitTween.ReducedMotion;
            float ui = ideated ? 1f : KitEase.Out.Eval(t / In);
            // Alpha follows the fade-in up to s seconds, then falls to zero over Out seconds.
            // Reduced motion skips only the fade-in and the rise; the fade-out still runs.
            float den = t <= s ? ui : 1f - KitEase.Out.Eval((t - s) / Out);
            _plate.Group.alpha = den;
            // This is the rise offset. At t = 0 it is the full Rise (8 at scale 1), and it shrinks
            // to 0 as the fade-in completes.
            float ride = (1f - ui) * FabricUI.S(Rise);

            if (current.Place == ReloadToast.Place.TopRight)
            {
                // The offsets are fractions of the canvas height, because the host stretches over
                // the canvas. A 1080-high canvas puts the receipt about 126 in from the right and
                // 73 down from the top.
                float fh = ((RectTransform)transform).rect.height;
                _plate.Rect.anchoredPosition = new Vector2(
                    -RightFrac * fh, -TopFrac * fh + ride);
            }
            else
            {
                float jobTop = JobProgress.PlateTop;
                float target = jobTop >= 0
                    ? jobTop + FabricUI.S(Gap)
                    : FabricUI.S(Bottom);
                // The first frame (_y starts at -1) and reduced motion place it at once. Otherwise
                // it moves at least S(W) per second, or fast enough to close the gap within In
                // seconds: a 200 gap moves at 1250 per second.
                _y = _y < 0 | ideated
                    ? target
                    : Mathf.MoveTowards(_y, target,
                        Mathf.Max(FabricUI.S(W), Mathf.Abs(target - _y) / In) * Time.unscaledDeltaTime);
                // Subtracting the rise makes the receipt come up from below. In the top-right
                // branch it is added instead, so it settles down from above.
                _plate.Rect.anchoredPosition = new Vector2(0, _y - ride);
            }

            _drain.gameObject.SetActive(!ideated);
            if (!ideated)
            {
                float pad = FabricUI.S(10f);
                float track = _plate.Rect.rect.width - 2 * pad;
                // The drain sits at least one pixel above the bottom edge and is at least one
                // pixel high at any scale.
                _drain.anchoredPosition = new Vector2(pad, Mathf.Max(1, FabricUI.S(1f)));
                // The drain's width is the share of reading time left: a 400-wide plate has a 380
                // track, so at half of s it is 190. It stops while hovered because t stops.
                _drain.sizeDelta = new Vector2(
                    track * Mathf.Clamp01(1f - t / s),
                    Mathf.Max(1, FabricUI.S(2f)));
            }
            _plate.Follow();
        }

        private void Fill(ReloadToast.Toast t)
        {
            RectTransform rt = _plate.Rect;
            bool right = t.Place == ReloadToast.Place.TopRight;
            // Anchors are set for each toast because consecutive toasts may ask for different
            // places.
            rt.anchorMin = rt.anchorMax = right
                ? Vector2.one
                : new Vector2(0.5f, 0f);
            rt.pivot = right ? Vector2.one : new Vector2(0.5f, 0f);
            _plate.Title.text = t.Title;
            _plate.Title.color = t.Verdict;
            _plate.Tag.text = t.Tag;
            _plate.SetLamp(t.Lamp);
            _drainImg.color = new Color(t.Verdict.r, t.Verdict.g, t.Verdict.b, .5f);

            Transform body = _body;
            FabricUI.ClearChildren(body);
            // One row per file: drawn and added get a confirm-coloured mark, removed a muted
            // cross, anything else a danger cross with its text next to it
            foreach ((string filename, ReloadToast.Mark mark) in t.Files)
            {
                Transform row = KitParts.Row(body, "File", 8f);

                GameObject m = new GameObject("Mark", typeof(RectTransform));
                m.transform.SetParent(row, false);
                FabricUI.AddLayout(m, FabricUI.S(14f), FabricUI.S(14f), FabricUI.S(14f), -1, -1, -1, false);
                // A Clear mark keeps an empty slot of the same size, so the file names stay
                // aligned.
                if (mark != ReloadToast.Mark.Clear)
                {
                    Image img = m.AddComponent<Image>();
                    img.sprite = KitAssets.ButtonIcon(mark == ReloadToast.Mark.Drawn ? "check"
                        : mark == ReloadToast.Mark.Added ? "plus"
                        : "x-sm");
                    img.color = mark == ReloadToast.Mark.Drawn | mark == ReloadToast.Mark.Added
                        ? GUIHelper.ColConfirmText
                        : mark == ReloadToast.Mark.Removed
                            ? GUIHelper.ColMuted
                            : GUIHelper.ColDangerText;
                    img.preserveAspect = true;
                    img.raycastTarget = false;
                }

                UnityEngine.UI.Text name = KitParts.Label(
                    row, filename, 13, GUIHelper.ColMuted, ink: false);
                // File names show markup characters as they are. Counts is the only line that
                // turns rich text back on.
                name.supportRichText = false;
                KitParts.Clip(name);
                // Flexible width lets the name take the space left in the row and clip, instead of
                // pushing the not-drawn label out.
                FabricUI.AddLayout(name.gameObject, 0f, -1f, -1f, -1f, 1f, -1f, false);

                if (mark == ReloadToast.Mark.NotDrawn)
                    KitParts.Label(row, Loc.T("not drawn"), 12, GUIHelper.ColDangerText, ink: false);
            }

            // Files beyond the list are counted, never hidden
            if (t.More > 0)
                Indented(string.Format(Loc.T("+{0} more"), t.More), 12, GUIHelper.ColFaint);
            if (t.Counts != null)
                Indented(t.Counts, 13, GUIHelper.ColMuted).supportRichText = true;
            if (t.Line != null) Indented(t.Line, 13, GUIHelper.ColMuted);
            if (t.Why != null) Indented(t.Why, 12, GUIHelper.ColFaint);

            body.gameObject.SetActive(body.childCount > 0);
        }

        /// <summary>Whether the cursor is on the plate; only while the cursor is visible or the
        /// Stitchwork UI is open.</summary>
        private bool PointerOnPlate()
        {
            // With the cursor hidden, the mouse position can rest over the plate without the
            // player pointing at it.
            if (!Cursor.visible && !Stitchwork.Plugin.StitchworkUiOpen) return false;
            return RectTransformUtility.RectangleContainsScreenPoint(
                _plate.Rect, Input.mousePosition);
        }

        /// <summary>One detail line, indented like the menus' continuation rows, word-wrapped:
        /// the plate is 400pt, name + why lines are unbounded in principle.</summary>
        private Text Indented(string text, int size, Color c)
        {
            GameObject row = FabricUI.CreateHorizontalGroup(
                _body, "Line", 0f, new RectOffset(FabricUI.SI(22f), 0, 0, 0));
            Text t = KitParts.Label(row.transform, text, size, c, ink: true);
            t.supportRichText = false;
            FabricUI.AddLayout(t.gameObject, 0f, -1f, -1f, -1f, 1f, -1f, false);
            return t;
        }
    }
}
