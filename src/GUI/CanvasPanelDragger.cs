using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using Stitchwork.GUI.Kit;

namespace Stitchwork.GUI
{
    // Catches drags and does nothing with them, so they never reach a panel behind.
    internal sealed class DrawerDragStop : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler {
        /// <summary>
        /// Empty handlers are enough: implementing them makes this object the drag target.
        /// </summary>
        public void OnBeginDrag(PointerEventData e) {}
        public void OnDrag(PointerEventData e) {}
        public void OnEndDrag(PointerEventData e) {}
    }

    // The drag behaviour for the mod's own windows. A drop near a seam or a bottom corner docks the
    // panel in the slot KitDock gives it; any other drop leaves it where it was put. A double-click
    // sends it home, a right-click during a drag cancels it back to where the drag began.
    public class CanvasPanelDragger : MonoBehaviour,
        IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler
    {
        // Where to return on a double-click. `Home` gives the panel's position in stage units, read
        // each time. `Placed` reports where a drop or a return left the panel (canvas units) and
        // whether it went home.
        public System.Func<Vector2> Home;
        public System.Action<Vector2, bool> Placed;
        public DockEdge HomeEdge = DockEdge.None;

        // A locked window neither drags nor double-clicks home.
        public bool Locked;

        // A floating window is left out of the solid obstacles other panels dock around.
        public bool Floats;

        // When set, a dock measures the panel at this size and `OpenAt` opens it at the slot;
        // `RollHome` does the same for a return to a docked home.
        public Vector2? FullSize;
        public System.Action<Vector2> OpenAt;
        public System.Action<Vector2, DockEdge> RollHome;

        private Vector2 _pressAt;
        private bool _pressed;

        private const float Settle = 0.14f;

        private Vector2 _offset;
        private Vector2 _start;
        private Vector2 _from;
        private Vector2 _to;
        private Vector2 _slot;
        private DockEdge _target;
        private bool _dragging;
        private bool _cancelled;
        private bool _toHome;
        private KitValue _settle;

        public DockEdge Edge { get; set; }

        public static bool AnyDragging { get; private set; }

        public bool Moving => _dragging || (_settle != null && _settle.Moving);

        public Color DockLight = Color.white;

        /// <summary>
        /// Keyed by panel name, so each name logs at most once while the process runs.
        /// </summary>
        private static readonly HashSet<string> LockedNoted = new HashSet<string>();
        private static readonly HashSet<string> PressNoted = new HashSet<string>();
        /// <summary>
        /// Shared buffer, cleared before each raycast.
        /// </summary>
        private static readonly List<RaycastResult> Hits = new List<RaycastResult>();
        private static readonly List<CanvasPanelDragger> Open = new List<CanvasPanelDragger>();

        public static bool AnyCovers(Vector2 screenPoint) {
            foreach (var d in Open)
                if (RectTransformUtility.RectangleContainsScreenPoint(d.Rt, screenPoint)) return true;
            return false;
        }

        private RectTransform Rt => (RectTransform)transform;

        public void OnBeginDrag(PointerEventData e) {
            if (Locked) {
                if (LockedNoted.Add(name)) Plugin.Logger.LogInfo(
                    $"[Shell] '{name}' is rolled: unroll it to move it.");
                return;
            }

            // Grab it wherever it is, even mid-tween.
            if (_settle != null && _settle.Moving) _settle.Snap(1f);

            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                Rt.parent as RectTransform, e.position, e.pressEventCamera, out var local);
            // The offset keeps the point that was grabbed under the pointer, rather than jumping
            // the panel's pivot to it.
            _offset = Rt.anchoredPosition - local;
            _start = Rt.anchoredPosition;
            _target = DockEdge.None;
            _dragging = AnyDragging = true;
            _cancelled = false;
        }

        public void OnDrag(PointerEventData e) {
            if (!_dragging || _cancelled) return;

            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                Rt.parent as RectTransform, e.position, e.pressEventCamera, out var local);

            var s = GUIHelper.Scale;
            var p = local + _offset;
            // At least 60 scaled units of the panel stay on screen sideways. The top edge stays
            // between 110 stage units from the top and 40 from the stage bottom.
            p.x = Mathf.Clamp(p.x, -Rt.sizeDelta.x + 60f * s, Screen.width - 60f * s);
            p.y = Mathf.Clamp(p.y, -(KitDock.StageH - 40f) * s, -110f * s);
            Rt.anchoredPosition = p;

            // The governing zone and the one slot the dock would give the panel, shown as a rect of
            // the panel's own size (its full size where it has one).
            var screen = new Vector2(e.position.x / s, (Screen.height - e.position.y) / s);
            var rect = StageRect(p);
            var size = FullSize.HasValue ? new Rect(rect.position, FullSize.Value) : rect;

            _target = KitDock.Intent(screen, rect, KitDock.StageW, KitDock.StageH);
            List<int> dots = null;
            if (_target != DockEdge.None) {
                _slot = KitDock.Slot(_target, size, OtherPanels(this, true), KitDock.StageW, KitDock.StageH);

                if (_target == DockEdge.BL || _target == DockEdge.BR)
                    dots = KitDock.CoveredZones(new Rect(_slot.x, _slot.y, size.width, size.height));
            }
            else {
                dots = KitDock.CoveredZones(rect);
            }

            KitDockOverlay.Show(_target, new Rect(_slot.x, _slot.y, size.width, size.height), DockLight, transform, dots);
        }

        public void OnEndDrag(PointerEventData e) {
            // Also ignores an end with no begun drag, as after a locked press.
            if (!_dragging) return;
            _dragging = AnyDragging = false;
            KitDockOverlay.Hide();
            // A cancelled drag is already settling back to _start, and Edge keeps its value from
            // before the drag.
            if (_cancelled) return;

            // Set before the None check, so a free drop clears any earlier dock.
            Edge = _target;
            var s = GUIHelper.Scale;
            // A drop away from every zone keeps the panel where it was left.
            if (_target == DockEdge.None) {
                Placed?.Invoke(Rt.anchoredPosition, false);
                return;
            }

            // The slot KitDock gave the overlay, back in canvas units.
            var target = new Vector2(_slot.x * s, -_slot.y * s);

            // OpenAt gets the slot in stage units while Placed gets canvas units; the panel itself
            // is not moved here.
            if (FullSize.HasValue && OpenAt != null) {
                OpenAt(_slot);
                Placed?.Invoke(target, false);
                return;
            }
            SettleTo(target, false);
        }

        public void OnPointerClick(PointerEventData e) {
            if (e.clickCount == 2) GoHome();
        }

        internal static void SendAllHome() {
            foreach (var d in Open) d.GoHome();
        }

        private void GoHome() {
            if (_dragging || Locked || Home == null) return;

            var home = Home();
            var s = GUIHelper.Scale;
            Edge = HomeEdge;
            if (FullSize.HasValue && RollHome != null && HomeEdge != DockEdge.None) {
                RollHome(home, HomeEdge);
                Placed?.Invoke(new Vector2(home.x * s, -home.y * s), true);
                return;
            }
            SettleTo(new Vector2(home.x * s, -home.y * s), true);
        }

        private void Update() {
            // A press on the topmost panel under the pointer brings it to the front.
            if (Input.GetMouseButtonDown(0) && IsTopmostAt(Input.mousePosition)) {
                Rt.SetAsLastSibling();
                _pressAt = Input.mousePosition;
                _pressed = true;
            }
            // A released button ends the press even if it never moved far.
            if (_pressed && !Input.GetMouseButton(0)) _pressed = false;

            // A press that moved without starting any drag is noted once.
            if (_pressed && !AnyDragging && !PackRowDrag.Dragging &&
                ((Vector2)Input.mousePosition - _pressAt).magnitude > 24f) {
                // Clearing the press limits each press to one note; PressNoted also logs each
                // panel and reason pair only once.
                _pressed = false;
                NotePress();
            }

            // A right-click during a drag cancels it back to where it began.
            if (!_dragging || _cancelled || !Input.GetMouseButtonDown(1)) return;
            KitRightClick.Take();
            _cancelled = true;
            KitDockOverlay.Hide();
            // _dragging stays true until OnEndDrag arrives; _cancelled keeps OnDrag from moving
            // the panel meanwhile.
            SettleTo(_start, false);
        }

        private void NotePress() {
            var current = EventSystem.current;
            string covered;
            if (current == null) covered = "no EventSystem is current";
            else {
                Hits.Clear();
                current.RaycastAll(new PointerEventData(current) { position = _pressAt }, Hits);
                var top = Hits.Count > 0 ? Hits[0].gameObject : null;
                var drags = top != null ? ExecuteEvents.GetEventHandler<IDragHandler>(top) : null;
                covered = top == null ? $"nothing under the pointer on EventSystem '{current.name}'"
                    : drags != null && drags.GetComponent<KitPageSink>() != null
                    ? $"the page ('{top.name}'): drag by the clip or the frame"
                    : drags != null ? null : $"'{top.name}', which takes no drag";
            }
            if (covered != null && PressNoted.Add($"{name}|{covered}")) Plugin.Logger.LogInfo(
                $"[Shell] '{name}': a press moved without a panel drag; it went to {covered}.");
        }

        private bool IsTopmostAt(Vector2 screenPoint) {
            if (!RectTransformUtility.RectangleContainsScreenPoint(Rt, screenPoint)) return false;
            var mySib = Rt.GetSiblingIndex();
            foreach (var o in Open) {
                if (o == this) continue;
                if (o.Rt.GetSiblingIndex() > mySib &&
                    RectTransformUtility.RectangleContainsScreenPoint(o.Rt, screenPoint)) return false;
            }
            return true;
        }

        private void OnEnable() => Open.Add(this);

        /// <summary>
        /// Disabling mid-drag must clear the static AnyDragging, or every panel's press check stays
        /// blocked.
        /// </summary>
        private void OnDisable() {
            Open.Remove(this);
            if (!_dragging) return;
            _dragging = AnyDragging = false;
            KitDockOverlay.Hide();
        }

        private void SettleTo(Vector2 target, bool home) {
            // The tween starts from the current position, so a retarget mid-settle moves on from
            // where the panel is.
            _from = Rt.anchoredPosition;
            _to = target;
            _toHome = home;

            // The callback is built once and reads the fields on each call, so a later SettleTo
            // retargets the same tween.
            if (_settle == null)
                _settle = new KitValue(0f, v => {
                    // The tween can outlive the component; Unity's null check stops writes to a
                    // destroyed panel.
                    if (this == null) return;
                    Rt.anchoredPosition = Vector2.LerpUnclamped(_from, _to, v);
                    // Placed fires only when the tween reaches 1, with the home flag captured when
                    // SettleTo was called.
                    if (v >= 1f) Placed?.Invoke(_to, _toHome);
                });
            _settle.Snap(0f);
            _settle.To(1f, Settle, KitEase.Out, 0f);
        }

        // The panel's rect in the stage: canvas units to origin-top-left stage units.
        private Rect StageRect(Vector2 anchored) {
            var s = GUIHelper.Scale;
            // Canvas y is negative going down, so negating it gives stage y. Anchored (300, -150)
            // at s = 1.5 gives a stage rect at (200, 100).
            return new Rect(anchored.x / s, -anchored.y / s, Rt.sizeDelta.x / s, Rt.sizeDelta.y / s);
        }

        // Every open panel except `self`, in stage units; `solidOnly` leaves the floating ones out.
        internal static List<Rect> OtherPanels(CanvasPanelDragger self, bool solidOnly = false) {
            var rects = new List<Rect>();
            foreach (var p in Open) {
                if (p == self) continue;
                if (!solidOnly || !p.Floats) rects.Add(p.StageRect(p.Rt.anchoredPosition));
            }
            return rects;
        }

        /// <summary>
        /// Refills the caller's list instead of allocating; a null skip includes every open panel.
        /// </summary>
        internal static void OpenRects(List<Rect> into, CanvasPanelDragger skip = null) {
            into.Clear();
            foreach (var p in Open) if (p != skip) into.Add(p.StageRect(p.Rt.anchoredPosition));
        }
    }

    // The frame's own per-frame work: the pack conditions tick here.
    internal sealed class CondDriver : KitPanelDriver {
        private void Update() {
            CanvasPackManager.TickConditions();
            // Conditions tick even while hidden; live updates and covers wait until the content is
            // shown.
            if (ContentHidden) return;
            CanvasPackManager.TickLive();
            if (!CanvasPackManager.PacksPageShown) CanvasPackManager.TickCovers();
        }
    }

    // While the merge sheet is up, a right-click closes it.
    internal sealed class MergeSheetDriver : MonoBehaviour {
        private void Update() {
            if (!Input.GetMouseButtonDown(1)) return;
            KitRightClick.Take();
            CanvasPackManager.CloseMerge();
        }
    }
}
