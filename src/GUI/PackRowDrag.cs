/*
 * Lets one row of a ScrollRect list be dragged to a new place. OnBeginDrag leaves a shaded spacer
 * in the row's slot, takes the card out of layout and puts a shadow behind it. Update then follows
 * the live mouse, scrolls near the viewport edges and moves the spacer to the slot under the card.
 * Drop puts the card where the spacer is, or back at its start on cancel, and reports through the
 * callback only an actual move.
 */
using System;
using Stitchwork.GUI.Kit;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Stitchwork.GUI {
    // One pack row's drag handle: drag to move the row, release to drop, right-click to cancel.
    internal sealed class PackRowDrag : MonoBehaviour,
        IBeginDragHandler, IDragHandler, IEndDragHandler {
        private const float EdgeZone = 36f;
        private const float ScrollRate = 700f;

        /// <summary>
        /// Static, so it reads true while any row is dragging.
        /// </summary>
        public static bool Dragging { get; private set; }

        private ScrollRect _scroll;
        /// <summary>
        /// The row's start index: where the spacer is first placed and where a cancelled drag
        /// returns the card.
        /// </summary>
        private int _index;
        private Action<int, int> _onDrop;

        private RectTransform _card, _content, _viewport;
        private RectTransform _spacer, _shadow;
        private LayoutElement _layout;
        private CanvasGroup _group;
        private float _grabOffset;
        private bool _dragging;
        private static readonly Vector3[] Corners = new Vector3[4];

        public void Init(ScrollRect scroll, int index, Action<int, int> onDrop) {
            _scroll = scroll;
            _index = index;
            _onDrop = onDrop;
            _card = (RectTransform)transform;
        }

        public void OnBeginDrag(PointerEventData e) {
            // Ignores a drag before Init, a second begin mid-drag, and any button but the left.
            // The content's parent is taken as the viewport.
            if (_scroll == null || _dragging || e.button != PointerEventData.InputButton.Left) return;
            _content = _scroll.content;
            _viewport = (RectTransform)_content.parent;
            float height = _card.rect.height;

            // A shaded stand-in holds the card's slot open in the list.
            _spacer = new GameObject("DragSpacer", typeof(RectTransform)).GetComponent<RectTransform>();
            _spacer.SetParent(_content, false);
            var spacerLayout = _spacer.gameObject.AddComponent<LayoutElement>();
            spacerLayout.preferredHeight = spacerLayout.minHeight = height;
            var spacerShade = _spacer.gameObject.AddComponent<Image>();
            spacerShade.sprite = KitAssets.Frame("gap-frame");
            spacerShade.type = Image.Type.Tiled;
            spacerShade.pixelsPerUnitMultiplier = KitAssets.FrameMultiplier;
            spacerShade.color = new Color(GUIHelper.ColBone.r, GUIHelper.ColBone.g, GUIHelper.ColBone.b, 0.30f);
            spacerShade.raycastTarget = false;
            // With no frame sprite the shade is turned off instead of drawing a solid block.
            if (spacerShade.sprite == null) spacerShade.enabled = false;
            _spacer.SetSiblingIndex(_index);

            // The card leaves the layout while it is dragged and is drawn above the other rows.
            _layout = _card.GetComponent<LayoutElement>();
            if (_layout == null) _layout = _card.gameObject.AddComponent<LayoutElement>();
            _layout.ignoreLayout = true;
            _card.SetAsLastSibling();
            _group = _card.GetComponent<CanvasGroup>();
            if (_group == null) _group = _card.gameObject.AddComponent<CanvasGroup>();
            _group.alpha = 0.85f;

            // A soft shadow sits just behind the dragged card.
            _shadow = new GameObject("DragShadow", typeof(RectTransform)).GetComponent<RectTransform>();
            _shadow.SetParent(_content, false);
            _shadow.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            var shadowImage = _shadow.gameObject.AddComponent<Image>();
            shadowImage.sprite = KitSprites.SoftShadow(FabricUI.SI(8), FabricUI.SI(24));
            shadowImage.type = Image.Type.Sliced;
            shadowImage.color = new Color(0f, 0f, 0f, 0.55f);
            shadowImage.raycastTarget = false;
            // Taking the card's index puts the shadow just before it, so both stay at the end with
            // the shadow drawn underneath.
            _shadow.SetSiblingIndex(_card.GetSiblingIndex());
            FollowShadow();

            // Keeps the grab point fixed: card at y -120 and pointer at -100 give -20, so a
            // pointer at -250 places the card at -270.
            _grabOffset = _card.anchoredPosition.y - PointerY(e.position);
            _dragging = Dragging = true;
        }

        // The shadow wraps the card with a margin, shifted slightly down.
        private void FollowShadow() {
            float grow = FabricUI.S(24);
            _shadow.anchorMin = _card.anchorMin;
            _shadow.anchorMax = _card.anchorMax;
            _shadow.pivot = _card.pivot;
            _shadow.sizeDelta = _card.sizeDelta + new Vector2(2f * grow, 2f * grow);
            // Adding grow times (2·pivot - 1) re-centers the enlarged rect for any pivot. With
            // pivot y 1, the extra 2·grow hangs below the top and is lifted by grow, then S(10)
            // lowers it.
            _shadow.anchoredPosition = _card.anchoredPosition + new Vector2(
                grow * (2f * _card.pivot.x - 1f), grow * (2f * _card.pivot.y - 1f) - FabricUI.S(10));
        }

        // Dragging is driven from Update off the pointer's live position, so edge scrolling goes on while the mouse rests.
        public void OnDrag(PointerEventData e) { }

        public void OnEndDrag(PointerEventData e) { Drop(); }

        private void Update() {
            if (!_dragging) return;
            var mouse = UnityEngine.InputSystem.Mouse.current;
            // A released button drops; whichever of this and OnEndDrag runs first wins, and Drop's
            // guard makes the other a no-op.
            if (mouse == null || !mouse.leftButton.isPressed) { Drop(); return; }
            if (Input.GetMouseButtonDown(1)) {
                KitRightClick.Take();
                Drop(true);
                return;
            }

            Vector2 pointer = mouse.position.ReadValue();
            _viewport.GetWorldCorners(Corners);
            float top = Corners[0].y, bottom = Corners[1].y;
            float zone = FabricUI.S(EdgeZone);
            float step = FabricUI.S(ScrollRate) * Time.unscaledDeltaTime;
            float max = Mathf.Max(0f, _content.rect.height - _viewport.rect.height);
            float y = _content.anchoredPosition.y;
            // Near the corner-1 edge y falls and near the corner-0 edge it rises, at ScrollRate
            // scaled units per second. The clamp keeps y within 0..max, and content 1000 high in a
            // 400-high viewport gives a max of 600.
            if (pointer.y > bottom - zone) y -= step; else if (pointer.y < top + zone) y += step;
            _content.anchoredPosition = new Vector2(_content.anchoredPosition.x, Mathf.Clamp(y, 0f, max));
            // Zeroing the velocity stops the ScrollRect's inertia from adding to this scroll.
            _scroll.velocity = Vector2.zero;

            _card.anchoredPosition = new Vector2(_card.anchoredPosition.x, PointerY(pointer) + _grabOffset);
            FollowShadow();

            _card.GetWorldCorners(Corners);
            float middle = (Corners[0].y + Corners[1].y) * 0.5f;
            int slot = 0;
            for (int i = 0; i < _content.childCount; i++) {
                var child = (RectTransform)_content.GetChild(i);
                if (child == _card || child == _spacer || child == _shadow) continue;
                child.GetWorldCorners(Corners);
                // The slot counts the other rows whose middle is above the card's, so a card
                // between the second and third rows' middles gets slot 2.
                if ((Corners[0].y + Corners[1].y) * 0.5f > middle) slot++;
            }
            // The spacer moves only when its slot changes.
            if (_spacer.GetSiblingIndex() != slot) _spacer.SetSiblingIndex(slot);
        }

        private float PointerY(Vector2 screen) {
            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_content, screen, null, out local);
            return local.y;
        }

        private void Drop(bool cancel = false) {
            if (!_dragging) return;
            _dragging = Dragging = false;
            // The spacer's index is read while the card and shadow still sit at the end. Removing
            // the spacer and shadow immediately, not at frame end, lets the card take exactly that
            // index.
            int slot = _spacer != null && !cancel ? _spacer.GetSiblingIndex() : _index;
            if (_spacer != null) DestroyImmediate(_spacer.gameObject);
            if (_shadow != null) DestroyImmediate(_shadow.gameObject);
            _layout.ignoreLayout = false;
            _card.SetSiblingIndex(slot);
            _group.alpha = 1f;
            if (slot != _index) _onDrop(_index, slot);
        }

        private void OnDestroy() {
            // Clears the static flag if the row is destroyed mid-drag, and removes its spacer and
            // shadow.
            if (_dragging) Dragging = false;
            if (_spacer != null) Destroy(_spacer.gameObject);
            if (_shadow != null) Destroy(_shadow.gameObject);
        }
    }
}
