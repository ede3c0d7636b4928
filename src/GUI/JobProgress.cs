using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Packs;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;

namespace Stitchwork.GUI {
    // Progress card docked at the bottom of the screen while a long job runs.
    internal sealed class JobProgress : MonoBehaviour {
        private const float W = 480f;
        // Fixed distance from the canvas bottom to the card's bottom edge, in design pixels.
        private const float Bottom = 36f;
        // Seconds a finished batch or dump card stays on screen.
        private const float BatchLinger = 2.5f;
        private const float DumpLinger = 20f;
        // Fade-out time after the linger; also the lit lamp glow's alpha.
        private const float Fade = 0.2f;
        // Seconds a pack job runs before the card appears.
        private const float CleanDelay = 0.3f;
        // Seconds a reload runs before its card appears.
        private const float ApplyDelay = 1f;
        private const float BarH = 12f;
        private const float BarR = 3f;
        // The stitch rows' inset from the track's ends
        private const float StitchInset = 6f;
        // Distance of the stitch rows below the track's top edge
        private const float StitchTop = 3f;
        private const float StitchH = 6f;
        // Needle pin: PinBox is the pin's side, NotchD the side of the tinted notch under the needle.
        private const float PinBox = 64f;
        private const float NotchD = 16f;
        // Tab ids of the hub
        private const int TabPacks = 0;
        private const int TabGraphics = 2;
        private const int TabDebug = 6;
        private static JobProgress _inst;
        private RectTransform _plate, _sweep, _fill, _shadow, _bar, _needle;
        /// <summary>
        /// Top edge of the card in the card's anchored space while it shows, and −1 while it is
        /// hidden.
        /// </summary>
        internal static float PlateTop => _inst != null && _inst._plate.gameObject.activeSelf ? _inst._plate.anchoredPosition.y + _inst._plate.rect.height : -1f;
        private CanvasGroup _group;
        // Lamp glows, the end knot and the pin's notch
        private Image _lampGlow, _lampNear, _knot, _notch;
        private Text _title, _unit, _count, _total, _now, _elapsed, _hintBefore, _hintAfter;
        private GameObject _counter, _keycap, _hintRow, _cutEdge;
        private Text _keyText;
        private float _frac; // smoothed fill fraction
        // Scale the layout was built at; a change (UIScale slider, saved scale) rebuilds it
        private float _builtScale;
        // Tape layers: Guide and Stitch share the tile's V axis; Stitch's width is the fill's minus StitchInset, Guide spans the track's inner width.
        private RawImage _guide, _stitch;
        private KitVerticalGradient _fillShade;
        private Vector2 _stitchTile;
        private Color _lamp;
        private int _tab = -1;
        private int _seenRuns = -1;
        private float _batchEndedAt = -99f;

        internal static void Ensure() {
            // Repeated calls do nothing once a card exists. Without a root canvas nothing is
            // built, and a later call can try again.
            if (_inst != null || FabricUI.RootCanvas == null) return;
            var go = new GameObject("JobProgress", typeof(RectTransform));
            go.transform.SetParent(FabricUI.RootCanvas.transform, false);
            // Stretched over the whole canvas so the plate can anchor to the canvas bottom.
            FabricUI.SetStretch((RectTransform)go.transform);
            _inst = go.AddComponent<JobProgress>();
            _inst.Build();
        }

        private void Build() {
            _builtScale = GUIHelper.Scale;
            // The plate hangs from the bottom edge.
            var plateGo = FabricUI.CreateVerticalGroup(transform, "Plate", 8f,
                new RectOffset(FabricUI.SI(16f), FabricUI.SI(16f), FabricUI.SI(11f), FabricUI.SI(10f)));
            _plate = (RectTransform)plateGo.transform;
            // Anchored and pivoted at bottom centre: the card grows upward from Bottom as its
            // content grows.
            _plate.anchorMin = _plate.anchorMax = new Vector2(0.5f, 0f);
            _plate.pivot = new Vector2(0.5f, 0f);
            _plate.anchoredPosition = new Vector2(0f, FabricUI.S(Bottom));
            _plate.sizeDelta = new Vector2(FabricUI.S(W), 0f);
            plateGo.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _group = plateGo.AddComponent<CanvasGroup>();
            // The card never takes clicks or focus from the UI under it.
            _group.blocksRaycasts = false;
            _group.interactable = false;
            var bg = plateGo.AddComponent<Image>();
            bg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(10f), FabricUI.SI(24f));
            bg.type = Image.Type.Sliced;
            bg.color = new Color(GUIHelper.ColSurface.r, GUIHelper.ColSurface.g, GUIHelper.ColSurface.b, 0.94f);
            bg.raycastTarget = false;
            FabricUI.AddBorder(plateGo, GUIHelper.ColBorderHi, 10, 1);
            // The plate's soft shadow: a sibling behind the plate, shown with it and faded with the plate's CanvasGroup.
            var shadow = KitParts.Layer(transform, "Shadow", KitSprites.SoftShadow(FabricUI.SI(10f), FabricUI.SI(32f)),
                new Color(0f, 0f, 0f, 0.5f), true, false);
            // Inserting the shadow at the plate's index pushes the plate one slot later, so the
            // shadow draws behind it. Placing it after the plate would cover the card.
            shadow.transform.SetSiblingIndex(plateGo.transform.GetSiblingIndex());
            _shadow = shadow.rectTransform;
            _shadow.anchorMin = _shadow.anchorMax = _plate.anchorMin;
            _shadow.pivot = _plate.pivot;
            shadow.gameObject.SetActive(false);
            // The hold sweep: a danger tint behind the rows, widened by Sweep().
            var sweep = KitParts.Layer(plateGo.transform, "Sweep",
                FabricUI.CreateRoundedSprite(FabricUI.SI(10f), FabricUI.SI(24f)),
                new Color(GUIHelper.ColDanger.r, GUIHelper.ColDanger.g, GUIHelper.ColDanger.b, 0.18f));
            // Kept out of the vertical group so the sweep lies behind the rows instead of taking a
            // row.
            FabricUI.AddLayout(sweep.gameObject, ignoreLayout: true);
            _sweep = sweep.rectTransform;
            _sweep.anchorMin = Vector2.zero;
            _sweep.anchorMax = new Vector2(0f, 1f);
            _sweep.offsetMin = _sweep.offsetMax = Vector2.zero;
            // Head row
            var head = KitParts.Row(plateGo.transform, "Head", 8f);
            // Lamp
            var lamp = new GameObject("Lamp", typeof(RectTransform));
            lamp.transform.SetParent(head, false);
            FabricUI.AddLayout(lamp, FabricUI.S(14f), FabricUI.S(5f), FabricUI.S(14f), FabricUI.S(5f), ignoreLayout: false);
            _lampGlow = Glow(lamp.transform, 8f, 1f, Fade);
            _lampNear = Glow(lamp.transform, 4f, 0f, 0.6f);
            FabricUI.SetStretch(KitParts.Layer(lamp.transform, "Core",
                FabricUI.CreateRoundedSprite(FabricUI.SI(3f), FabricUI.SI(8f)),
                new Color(GUIHelper.ColLampCore.r, GUIHelper.ColLampCore.g, GUIHelper.ColLampCore.b, 0.9f)).rectTransform);
            _title = KitParts.Label(head, "", 15, GUIHelper.ColText);
            _title.fontStyle = FontStyle.Bold;
            // A long item name must not displace the count beside it: the title is flexible width and clips at the plate edge.
            KitParts.Clip(_title);
            FabricUI.AddLayout(_title.gameObject, minWidth: 0f, flexibleWidth: 1);
            // Counter
            var counterRow = FabricUI.CreateHorizontalGroup(head, "Counter", 0, null);
            // Bottom-aligned so the 12 pt unit and the 18 pt numbers share a bottom edge.
            counterRow.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.LowerRight;
            _counter = counterRow;
            _unit = KitParts.Label(counterRow.transform, "", 12, GUIHelper.ColFaint);
            KitLetterSpacing.Set(_unit, 0.08f);
            // Gap between the unit word and the numbers
            var gap = new GameObject("Gap", typeof(RectTransform));
            gap.transform.SetParent(counterRow.transform, false);
            FabricUI.AddLayout(gap, FabricUI.S(6f), ignoreLayout: false);
            _count = KitParts.Label(counterRow.transform, "", 18, GUIHelper.ColText);
            _count.fontStyle = FontStyle.Bold;
            _total = KitParts.Label(counterRow.transform, "", 18, GUIHelper.ColFaint);
            // Tape: track, guide row, shaded fill with its stitch row, cut edge and end knot
            var barGo = new GameObject("Bar", typeof(RectTransform));
            barGo.transform.SetParent(plateGo.transform, false);
            FabricUI.AddLayout(barGo, preferredHeight: FabricUI.S(BarH), minHeight: FabricUI.S(BarH));
            _bar = (RectTransform)barGo.transform;
            var frame = KitParts.Layer(_bar, "Track", FabricUI.CreateRoundedSprite(FabricUI.SI(3f), FabricUI.SI(6f)), GUIHelper.ColTape);
            // The mask clips the fill, the rows and the knot to the track's rounded shape.
            frame.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            KitParts.Layer(frame.transform, "Inset", KitSprites.InnerShadow(FabricUI.SI(3f), 1, Mathf.Max(1, FabricUI.SI(3f))), new Color(0f, 0f, 0f, 0.7f));
            _guide = StitchRow(frame.transform, "Guide", FabricUI.S(StitchInset), FabricUI.S(StitchInset));
            var fillGo = KitParts.Layer(frame.transform, "Fill", sprite: null, Color.white);
            _fillShade = fillGo.gameObject.AddComponent<KitVerticalGradient>();
            _fill = fillGo.rectTransform;
            _fill.anchorMin = Vector2.zero;
            _fill.anchorMax = new Vector2(0f, 1f);
            _fill.offsetMin = _fill.offsetMax = Vector2.zero;
            _stitch = StitchRow(_fill, "Stitch", 0f, 0f);
            var stitchRect = _stitch.rectTransform;
            // Anchored top-left with an explicit size, set by SewRows, instead of stretching with
            // the fill.
            stitchRect.anchorMin = stitchRect.anchorMax = stitchRect.pivot = new Vector2(0f, 1f);
            stitchRect.anchoredPosition = new Vector2(FabricUI.S(StitchInset), -FabricUI.S(StitchTop));
            // The cut edge over the fill's end
            var cut = KitParts.Layer(_fill, "Cut", sprite: null, new Color(0f, 0f, 0f, 0.35f));
            var cutRect = cut.rectTransform;
            cutRect.anchorMin = new Vector2(1f, 0f);
            cutRect.anchorMax = Vector2.one;
            cutRect.pivot = new Vector2(1f, 0.5f);
            // A 1 px strip pinned to the fill's right end, so it moves with the fill.
            cutRect.sizeDelta = new Vector2(FabricUI.S(1f), 0f);
            cutRect.anchoredPosition = Vector2.zero;
            _cutEdge = cut.gameObject;
            _knot = KitParts.Layer(frame.transform, "Knot", FabricUI.CreateRoundedSprite(FabricUI.SI(3f), FabricUI.SI(6f)),
                Color.white);
            var knot = _knot.rectTransform;
            knot.anchorMin = knot.anchorMax = new Vector2(1f, 0.5f);
            knot.pivot = new Vector2(1f, 0.5f);
            knot.sizeDelta = new Vector2(FabricUI.S(6f), FabricUI.S(6f));
            knot.anchoredPosition = new Vector2(-FabricUI.S(3f), 0f);
            FabricUI.AddBorder(_knot.gameObject, new Color(0f, 0f, 0f, 0.4f), 3, 1);
            _knot.gameObject.SetActive(false);
            // The needle pin over a tinted notch, riding the fill's end; a child of the plate
            var needleSprite = KitAssets.NeedlePin;
            // Cleared before the sprite check so a rebuild without a needle sprite drops handles
            // to the destroyed pin and notch.
            _needle = null;
            _notch = null;
            if (needleSprite != null) {
                var pinGo = new GameObject("Pin", typeof(RectTransform));
                pinGo.transform.SetParent(_plate, false);
                // Kept out of the plate's layout so the pin floats over the rows instead of taking
                // a row.
                FabricUI.AddLayout(pinGo, ignoreLayout: true);
                _needle = (RectTransform)pinGo.transform;
                _needle.anchorMin = _needle.anchorMax = _needle.pivot = new Vector2(0.5f, 0.5f);
                _needle.sizeDelta = new Vector2(FabricUI.S(PinBox), FabricUI.S(PinBox));
                // inset = (64 − 16) / 2 = 24 design px, so the notch is centred in the pin box.
                // The shadow reaches shadowPad past the notch and is shifted by edge along one
                // axis.
                float inset = FabricUI.S((PinBox - NotchD) / 2f), edge = FabricUI.S(2f), shadowPad = FabricUI.S(5f);
                FabricUI.SetStretch(KitParts.Layer(_needle, "Shadow", KitSprites.SoftShadow(FabricUI.SI(8f), FabricUI.SI(5f)),
                    new Color(0f, 0f, 0f, 0.5f)).rectTransform, inset - shadowPad, inset - shadowPad, inset - shadowPad + edge, inset - shadowPad - edge);
                _notch = KitParts.Layer(_needle, "Notch",
                    FabricUI.CreateRoundedSprite(FabricUI.SI(8f), FabricUI.SI(NotchD)), Color.white);
                FabricUI.SetStretch(_notch.rectTransform, inset, inset, inset, inset);
                FabricUI.AddBorder(_notch.gameObject, new Color(0f, 0f, 0f, 0.55f), 8, 1);
                KitParts.Layer(_needle, "Needle", needleSprite, Color.white);
                pinGo.SetActive(false);
            }
            // Forces ApplyTab to re-tint the freshly built layers on the next Open, even for the
            // same tab.
            _tab = -1;
            // Now line: what the job is on, and how long it has run
            var now = KitParts.Row(plateGo.transform, "Now", 8f);
            _now = KitParts.Label(now, "", 14, GUIHelper.ColMuted);
            KitParts.Clip(_now);
            FabricUI.AddLayout(_now.gameObject, minWidth: 0f, flexibleWidth: 1);
            _elapsed = KitParts.Label(now, "", 13, GUIHelper.ColFaint);
            // Hint line: plain text, with a keycap in place of {0}
            var hint = KitParts.Row(plateGo.transform, "Hint", 4f);
            _hintRow = hint.gameObject;
            _hintBefore = KitParts.Label(hint, "", 13, GUIHelper.ColFaint);
            _keyText = KitKeycap.Create(hint, "", faint: false);
            _keycap = _keyText.transform.parent.gameObject;
            _hintAfter = KitParts.Label(hint, "", 13, GUIHelper.ColFaint);
            _hintAfter.alignment = TextAnchor.MiddleRight;
            FabricUI.AddLayout(_hintAfter.gameObject, minWidth: 0f, flexibleWidth: 1);
            // Last sibling draws last, over the rows.
            if (_needle) _needle.SetAsLastSibling();   // above the rows
            plateGo.SetActive(false);
        }

        // A soft round glow around the lamp
        private Image Glow(Transform parent, float blur, float spread, float alpha) {
            var g = KitParts.Layer(parent, "Glow", KitSprites.SoftShadow(FabricUI.SI(3f + spread), FabricUI.SI(blur)), new Color(1f, 1f, 1f, alpha));
            // The glow reaches spread + blur past the lamp on each side, e.g. 9 design px for the
            // outer glow.
            float inset = FabricUI.S(spread + blur);
            FabricUI.SetStretch(g.rectTransform, -inset, -inset, -inset, -inset);
            return g;
        }

        private void LateUpdate() {
            // Destroy takes effect at the end of the frame, so the old and new children coexist
            // briefly. The fields below are rebound by Build, not by the destroyed objects.
            if (!Mathf.Approximately(_builtScale, GUIHelper.Scale)) {
                foreach (Transform child in transform) Destroy(child.gameObject);
                Build();   // everything is sized in pixels; rebuilding beats resizing every handle
            }
            KitOrder.KeepOnTop(transform);   // across new canvases and canvas order shifts
            float now = Time.realtimeSinceStartup;
            // _seenRuns starts at -1, so the first reading only records the count. Only later
            // changes stamp _batchEndedAt and start the outcome linger.
            if (AnimCanvasBatch.Runs != _seenRuns) {
                if (_seenRuns >= 0) _batchEndedAt = now;   // a finished run lingers
                _seenRuns = AnimCanvasBatch.Runs;
            }
            // First match wins, which makes this chain the display priority. A running dump
            // outranks every other job, and the dump's outcome card (DumpLinger + Fade = 20.2 s)
            // outranks the batch's. Pack jobs and reloads appear only after their delay, so short
            // jobs never flash a card.
            if (SceneTraverser.IsTraversing) ShowDump(now);
            else if (SceneTraverser.StartHoldFraction > 0f) ShowDumpStart();
            else if (AnimCanvasBatch.IsRunning) ShowBatch(now);
            else if (EdgeCleaner.Running && now - EdgeCleaner.StartedAt >= CleanDelay) ShowClean(now);
            else if (PackConverter.Running && now - PackConverter.StartedAt >= CleanDelay) ShowConvert(now);
            else if (PackMerger.Running && now - PackMerger.StartedAt >= CleanDelay) ShowMerge(now);
            else if (ApplyRuns && Plugin.Config.ApplyProgress == ApplyProgressStyle.Plate
                && now - ApplyStartedAt >= ApplyDelay) ShowApply(now);
            else if (!string.IsNullOrEmpty(SceneTraverser.TerminalTitle) && now - SceneTraverser.TerminalAt < DumpLinger + Fade)
                ShowEnd(TabDebug, SceneTraverser.TerminalTitle, SceneTraverser.TerminalDetail, SceneTraverser.TerminalFrac,
                    now - SceneTraverser.TerminalAt, DumpLinger, SceneTraverser.TerminalWhole);   // outcome card for a finished, cancelled or failed dump
            else if (now - _batchEndedAt < BatchLinger + Fade) ShowBatchEnd(now - _batchEndedAt);
            else if (_plate.gameObject.activeSelf) _plate.gameObject.SetActive(false);
            bool shadow = _plate.gameObject.activeSelf;
            if (_shadow.gameObject.activeSelf != shadow) _shadow.gameObject.SetActive(shadow);
            if (!shadow) return;
            float blur = FabricUI.S(32f);
            // The shadow extends one blur width past each side, e.g. at scale 1 a 480 x 100 card
            // gets a 544 x 164 shadow.
            _shadow.sizeDelta = _plate.rect.size + new Vector2(2f * blur, 2f * blur);
            // Lowered by the blur plus BarH below the plate's own position, so the shadow sits
            // low.
            _shadow.anchoredPosition = _plate.anchoredPosition + new Vector2(0f, -blur - FabricUI.S(BarH));
            // The shadow is a sibling, not a child of the plate, so the CanvasGroup fade does not
            // reach it. Its alpha is scaled by hand to match, e.g. group alpha 0.5 gives 0.25.
            _shadow.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f * _group.alpha);
        }

        // Shows the card for one job. unit/done/total drive the counter (a null unit hides it); lit lights the lamp; end marks an outcome card, whole a complete run.
        private void Open(int tab, string title, string unit, int done, int total, float frac, bool lit, bool waiting = false, bool end = false, bool whole = false) {
            bool opening = !_plate.gameObject.activeSelf;
            if (opening) {
                _plate.gameObject.SetActive(true);
                _frac = frac;   // a card opening in motion starts there, not from last job's stale fraction
            }
            ApplyTab(tab);
            _group.alpha = 1f;   // a card taking over mid-linger restores the plate
            ((RectTransform)_now.transform.parent).gameObject.SetActive(true);
            _lampGlow.color = new Color(_lamp.r, _lamp.g, _lamp.b, lit ? Fade : 0f);
            _lampNear.color = new Color(_lamp.r, _lamp.g, _lamp.b, lit ? 0.6f : 0f);
            if (_title.text != title) {
                // A title that has not been laid out yet has width 0. Rebuilding first gives Fit
                // the real width; the Max(1) guards a still-zero result.
                if (opening || _title.rectTransform.rect.width < 1f) LayoutRebuilder.ForceRebuildLayoutImmediate(_plate);
                KitText.Fit(_title, title, Mathf.Max(1f, _title.rectTransform.rect.width));
            }
            _counter.SetActive(unit != null);
            if (unit != null) {
                _unit.text = unit;
                // E.g. total 120 gives width 3, so done 7 shows as "007/120". A total of 0 still
                // gives width 1.
                int w = Mathf.Max(1, total.ToString().Length);   // zero-padded so the digits hold still as they rise
                _count.text = done.ToString().PadLeft(w, '0');
                _total.text = "/" + total;
            }
            // MoveTowards at 1/0.16 per second: the bar crosses its full length in 0.16 s, e.g. a
            // jump from 0.2 to 0.6 takes about 0.064 s. Reduced motion snaps to the target.
            _frac = KitTween.ReducedMotion ? frac : Mathf.MoveTowards(_frac, frac, Time.unscaledDeltaTime / 0.16f);
            float fraction = Mathf.Clamp01(_frac);
            _fill.anchorMax = new Vector2(fraction, 1f);
            // The knot marks a complete run at 100%; otherwise the cut edge closes the fill.
            bool knotted = end && whole && fraction >= 0.999f;
            _knot.gameObject.SetActive(knotted);
            _cutEdge.SetActive(!knotted);
            SewRows();
            // Below 0.001 the bar is empty and the needle would sit on the track's left edge, so
            // it is hidden.
            PlacePin(fraction, show: !end && fraction > 0.001f);   // an outcome card hides the needle
        }

        // Tints the card for the job's tab and loads the tab's stitch texture; a tab without one keeps the previous texture.
        private void ApplyTab(int tab) {
            if (tab == _tab) return;
            _tab = tab;
            var c = GUIHelper.TabIdentity[tab];
            _lamp = c.ink;
            // Fill shades from the tab ink lightened 7% at one end to ink darkened 14% at the
            // other.
            _fillShade.Set(Color.Lerp(c.ink, Color.white, 0.07f), Color.Lerp(c.ink, Color.black, 0.14f));
            var bone = GUIHelper.ColBone;
            _guide.color = new Color(bone.r, bone.g, bone.b, 0.09f);
            _stitch.color = new Color(_lamp.r, _lamp.g, _lamp.b, 0.92f);
            _knot.color = new Color(_lamp.r, _lamp.g, _lamp.b, 0.95f);
            if (_notch) _notch.color = new Color(_lamp.r, _lamp.g, _lamp.b, 1f);
            // The out parameter overwrites _stitchTile even when no sprite comes back. SewRows
            // hides both rows whenever the tile width is not positive.
            var sprite = EdgeTabShell.TabStitch(tab, out _stitchTile);
            if (sprite == null) return;
            _guide.texture = _stitch.texture = sprite.texture;
        }

        // A RawImage row tiling the stitch, StitchH tall and StitchTop below its parent's top edge.
        private static RawImage StitchRow(Transform parent, string name, float left, float right) {
            var stitchGo = new GameObject(name, typeof(RectTransform));
            stitchGo.transform.SetParent(parent, false);
            var line = stitchGo.AddComponent<RawImage>();
            line.raycastTarget = false;
            var lineRect = line.rectTransform;
            lineRect.anchorMin = new Vector2(0f, 1f);
            lineRect.anchorMax = Vector2.one;
            lineRect.pivot = new Vector2(0.5f, 1f);
            // The row spans from StitchTop to StitchTop + StitchH below the parent's top: 3 to 9
            // design px.
            lineRect.offsetMin = new Vector2(left, -FabricUI.S(StitchH + StitchTop));
            lineRect.offsetMax = new Vector2(-right, -FabricUI.S(StitchTop));
            return line;
        }

        // Sizes the stitch row to the fill and tiles both rows at the stitch texture's width.
        private void SewRows() {
            float housing = _guide.rectTransform.rect.width;
            // The stitch row starts StitchInset in from the fill's left edge, so it is that much
            // shorter than the fill, and never longer than the guide. E.g. at scale 1 a 200 px
            // fill gives 194.
            float stitch = Mathf.Clamp(_fill.rect.width - FabricUI.S(StitchInset), 0f, Mathf.Max(0f, housing));
            _stitch.rectTransform.sizeDelta = new Vector2(stitch, FabricUI.S(StitchH));
            bool sewn = _stitchTile.x > 0f;
            _guide.enabled = sewn && housing > 0f;
            _stitch.enabled = sewn && stitch > 0f;
            if (!sewn) return;
            // The U range is width over tile width, so the texture repeats once per tile, e.g. 444
            // px over a 12 px tile is 37 stitches. The division only runs when the tile width is
            // positive.
            _guide.uvRect = new Rect(0f, 0f, housing / _stitchTile.x, 1f);
            _stitch.uvRect = new Rect(0f, 0f, stitch / _stitchTile.x, 1f);
        }

        // Moves the needle to frac along the bar.
        private void PlacePin(float frac, bool show) {
            if (_needle == null) return;
            if (_needle.gameObject.activeSelf != show) _needle.gameObject.SetActive(show);
            if (!show) return;
            var track = _bar.rect;
            // The needle is a child of the plate, not the bar, so the point is taken from bar
            // space through world space into plate space. It reads the bar's current layout, so it
            // lags one layout pass behind size changes.
            var worldPin = _bar.TransformPoint(new Vector3(track.xMin + track.width * frac, track.center.y, 0f));
            _needle.localPosition = _plate.InverseTransformPoint(worldPin);
        }

        // key replaces the {0} in text with a keycap box; null, or no {0} in text, prints the line plain.
        private void Hint(string text, string key = null, bool warn = false) {
            _hintRow.SetActive(!string.IsNullOrEmpty(text));
            if (string.IsNullOrEmpty(text)) return;
            // Ordinal search finds the literal "{0}". A null key skips the search and prints the
            // line plain.
            int keyAt = key != null ? text.IndexOf("{0}", System.StringComparison.Ordinal) : -1;
            _keycap.SetActive(keyAt >= 0);
            // Hidden when {0} opens the text, and also in the plain case, where the whole line
            // goes to _hintAfter.
            _hintBefore.gameObject.SetActive(keyAt > 0);
            var line = warn ? GUIHelper.ColDangerText : GUIHelper.ColFaint;
            _hintBefore.color = _hintAfter.color = line;
            if (keyAt >= 0) {
                _hintBefore.text = text.Substring(0, keyAt).TrimEnd();
                _keyText.text = key;
                // The 3 skips the "{0}" itself.
                _hintAfter.text = text.Substring(keyAt + 3).TrimStart();
            } else {
                _hintAfter.text = text;
            }
        }

        // minutes < 0 hides the elapsed time
        private void Now(string item, float minutes) {
            // A marked-up name is set as it is, not fitted.
            float width = _now.rectTransform.rect.width;
            // Before the first layout the width is 0, so the text is set unfitted rather than
            // fitted to nothing.
            if (width > 1f && !item.Contains("<color")) KitText.Fit(_now, item, width);
            else _now.text = item;
            // One decimal place, e.g. 90 s gives "1.5 min".
            _elapsed.text = minutes < 0f ? "" : string.Format(
                Loc.T("{0} min", null), minutes.ToString("0.0"));
        }

        // The hold sweep: a danger tint across the first frac of the plate, hidden at 0.
        private void Sweep(float frac) {
            // Hidden at 0 or below.
            _sweep.gameObject.SetActive(frac > 0f);
            _sweep.anchorMax = new Vector2(Mathf.Clamp01(frac), 1f);
        }

        // Full dump: scene count, current scene and the hold-to-cancel hint.
        private void ShowDump(float now) {
            int total = SceneTraverser.Total, done = SceneTraverser.Processed;
            float cancelHold = SceneTraverser.CancelHoldFraction;
            // A zero total gives an empty bar instead of dividing by zero.
            Open(TabDebug, Loc.T("Full dump"), Loc.T("SCENE"), done, total, total > 0 ? (float)done / total : 0f, lit: true, waiting: cancelHold > 0f);
            var name = SceneTraverser.CurrentScene ?? "";
            if (!string.IsNullOrEmpty(SceneTraverser.SubProgress)) name += "  ·  " + string.Format(Loc.T("{0} collections"), SceneTraverser.SubProgress);
            Now(name, (now - SceneTraverser.StartedAt) / 60f);
            Sweep(cancelHold);
            if (cancelHold > 0f) Hint(Loc.T("Keep holding to cancel…"), warn: true);
            else Hint(Loc.T("Hold {0} to cancel · progress is saved"), SceneTraverser.CancelKeyName);
        }

        // While the start key is being held, before the dump begins.
        private void ShowDumpStart() {
            // A null unit hides the counter; the lamp is unlit before the dump starts.
            Open(TabDebug, Loc.T("Full dump"), null, 0, 0, 0f, false);
            Now(Loc.T("Your session ends here; the dump stops at the main menu."), -1f);
            Sweep(SceneTraverser.StartHoldFraction);
            Hint(Loc.T("Keep holding {0} to start…"), SceneTraverser.StartKeyName, warn: true);
        }

        // Canvas extract / compile batch, counted by clip.
        private void ShowBatch(float now) {
            bool extract = AnimCanvasBatch.Mode == AnimCanvasBatch.BatchMode.Extract;
            int total = AnimCanvasBatch.Total, done = AnimCanvasBatch.Processed;
            Open(TabGraphics, extract ? Loc.T("Canvas extract") : Loc.T("Canvas compile"), Loc.T("CLIP"), done, total, total > 0 ? (float)done / total : 0f, lit: true);
            var clip = AnimCanvasBatch.CurrentClip ?? "";
            if (AnimCanvasBatch.Skipped > 0 || AnimCanvasBatch.Failed > 0)
                clip += "  ·  " + string.Format(Loc.T("{0} ok"), AnimCanvasBatch.Ok) + "  ·  <color=#FFBF33>" + string.Format(Loc.T("{0} skipped"), AnimCanvasBatch.Skipped) + "</color>  ·  <color=#EC6B91>" + string.Format(Loc.T("{0} failed"), AnimCanvasBatch.Failed) + "</color>";
            Now(clip, (now - AnimCanvasBatch.StartedAt) / 60f);
            Sweep(0f);
            // Cancel lives on the batch card; keep this plate purely informational.
            Hint(Loc.T("Cancel from the batch card in Graphics › Library."));
        }

        // Pack jobs: counted by file, no hint.
        private void ShowClean(float now) {
            int total = EdgeCleaner.Total, done = EdgeCleaner.Processed;
            Open(TabPacks, Loc.T("Cleaning sprite edges"), Loc.T("PNG"), done, total, total > 0 ? (float)done / total : 0f, lit: true);
            Now(EdgeCleaner.Current ?? "", (now - EdgeCleaner.StartedAt) / 60f);
            Sweep(0f);
            Hint(null);
        }

        private void ShowConvert(float now) {
            int total = PackConverter.Total, done = PackConverter.Processed;
            Open(TabPacks, Loc.T("Converting a pack"), Loc.T("FILES"), done, total, total > 0 ? (float)done / total : 0f, lit: true);
            Now(PackConverter.Current ?? "", (now - PackConverter.StartedAt) / 60f);
            Sweep(0f);
            Hint(null);
        }

        private void ShowMerge(float now) {
            int total = PackMerger.Total, done = PackMerger.Processed;
            Open(TabPacks, Loc.T("Merging packs"), Loc.T("FILES"), done, total, total > 0 ? (float)done / total : 0f, lit: true);
            Now(PackMerger.Current ?? "", (now - PackMerger.StartedAt) / 60f);
            Sweep(0f);
            Hint(null);
        }

        // Any part of the sprite reload is running
        internal static bool ApplyRuns => ReloadCoordinator.Stage != ReloadCoordinator.ApplyStage.None || SpriteLoader.IsReloadingSliced;
        // Start of whichever part is running
        private static float ApplyStartedAt => ReloadCoordinator.Stage == ReloadCoordinator.ApplyStage.None ? SpriteLoader.SlicedStartedAt : ReloadCoordinator.ApplyStartedAt;
        // The sliced sweep's file counts while the coordinator is idle, else the coordinator's
        private static int ApplyDone => ReloadCoordinator.Stage == ReloadCoordinator.ApplyStage.None ? SpriteLoader.SlicedFilesDone : ReloadCoordinator.ImagesDone;
        private static int ApplyTotal => ReloadCoordinator.Stage == ReloadCoordinator.ApplyStage.None ? SpriteLoader.SlicedFilesTotal : ReloadCoordinator.ImagesTotal;
        // Full while the reload is finishing
        internal static float ApplyFraction => ReloadCoordinator.Stage == ReloadCoordinator.ApplyStage.Finishing ? 1f : ApplyTotal <= 0 ? 0f : (float)ApplyDone / ApplyTotal;

        // Sprite reload: counted while a file count is known, otherwise without a counter
        private void ShowApply(float now) {
            int total = ApplyTotal;
            Sweep(0f);
            Hint(Loc.T("The game can stutter and some sprites can look wrong until this is complete. This is normal."));
            // Without a known file count the counter is hidden rather than showing "0/0".
            Open(TabGraphics, Loc.T("Applying sprites"), total > 0 ? Loc.T("PNG") : null,
                ApplyDone, total, ApplyFraction, lit: true);
            // The bar is forced full by ApplyFraction here, and no elapsed time is shown.
            if (ReloadCoordinator.Stage == ReloadCoordinator.ApplyStage.Finishing) { Now(Loc.T("Finishing…"), -1f); return; }
            string current = SpriteLoader.IsReloadingSliced && SpriteLoader.SlicedCurrent.Length > 0 ? SpriteLoader.SlicedCurrent : T2DLoader.AheadCurrent;
            Now(current ?? "", (now - ApplyStartedAt) / 60f);
        }

        // Outcome card for a finished, cancelled or failed job: held for the linger, then faded out.
        private void ShowEnd(int tab, string title, string detail, float frac, float age, float linger, bool whole) {
            // Outcome cards have no counter and an unlit lamp.
            Open(tab, title, null, 0, 0, frac, false, end: true, whole: whole);
            Now("", -1f);
            ((RectTransform)_now.transform.parent).gameObject.SetActive(false);   // both lines empty: the second row closes up
            Sweep(0f);
            Hint(detail);
            // Alpha holds at 1 through the linger, then eases out over Fade seconds, e.g. a 2.5 s
            // linger at age 2.6 is halfway. Callers stop calling once age reaches linger + Fade.
            _group.alpha = age <= linger ? 1f : 1f - KitEase.Out.Eval((age - linger) / Fade);
        }

        private void ShowBatchEnd(float age) {
            bool extract = AnimCanvasBatch.Mode == AnimCanvasBatch.BatchMode.Extract;
            int total = AnimCanvasBatch.Total, done = AnimCanvasBatch.Processed;
            // Measured from the batch start to the stamped end, not to now, so the minutes stay
            // fixed while the card lingers. Clamped at 0.
            float min = Mathf.Max(0f, (_batchEndedAt - AnimCanvasBatch.StartedAt) / 60f);
            ShowEnd(TabGraphics,
                AnimCanvasBatch.Cancelled ? (extract ? Loc.T("Canvas extract cancelled") : Loc.T("Canvas compile cancelled"))
                    : (extract ? Loc.T("Canvas extract finished") : Loc.T("Canvas compile finished")),
                AnimCanvasBatch.Cancelled
                    ? string.Format(extract ? Loc.T("Stopped at clip {0} of {1}. The finished workspaces stay.") : Loc.T("Stopped at clip {0} of {1}. The clips already compiled stay compiled."), done, total)
                    : string.Format(Loc.T("{0} clips in {1} min."), done, min.ToString("0.0")),
                total > 0 ? (float)done / total : 1f, age, BatchLinger, whole: !AnimCanvasBatch.Cancelled);
        }
    }
}
