/*
 * Builds a framed readout with a text row (clip, collection, the FRAME label, current frame and
 * total) above a clickable timeline strip. Set takes the playback state, rebuilds the strip when
 * the frame count or density mode changes, and repaints. LateUpdate tracks the hovered frame,
 * rechecks density after resizes and moves the glow onto the current tick or head. The strip shows
 * either one Image per frame or, when ticks would be too narrow, a single track with anchored head
 * bars. Presses and drags map the pointer's x to a frame and raise Seek; the highlight moves only
 * when the caller passes that frame back through Set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Stitchwork;
using Stitchwork.Util;

namespace Stitchwork.GUI.Kit
{
    /// <summary>
    /// Current frame over total, the clip and its frame collection, and a timeline of
    /// one tick per frame (a single track with a head when the ticks get too narrow)
    /// that seeks on click or drag; the current frame is highlighted with a glow.
    /// </summary>
    internal sealed class KitFrameReadout : MonoBehaviour, IPointerDownHandler, IEventSystemHandler, IDragHandler
    {
        /// <summary>
        /// Receives the frame index chosen by a press or drag, already clamped to 0 through count -
        /// 1.
        /// </summary>
        public System.Action<int> Seek;

        private Text _clip;
        private Text _coll;
        private Text _frame;
        private Text _total;
        private KitFit _fit;
        private RectTransform _ticks;
        private RectTransform _dense;
        private Image _head;
        private Image _hoverHead;
        private bool _isDense;
        private Image _glow;

        public static KitFrameReadout Create(Transform parent)
        {
            GameObject root = FabricUI.CreateVerticalGroup(parent, "FrameReadout", 2f,
                new RectOffset(FabricUI.SI(10f), FabricUI.SI(10f), FabricUI.SI(4f), FabricUI.SI(3f)));
            Image bg = root.AddComponent<Image>();
            bg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(5f), FabricUI.SI(14f));
            bg.type = Image.Type.Sliced;
            bg.color = GUIHelper.ColTape;
            bg.raycastTarget = false;
            FabricUI.AddBorder(root, GUIHelper.ColBorder, 5, 1);
            GameObject inset = new GameObject("Inset", typeof(RectTransform));
            inset.transform.SetParent(root.transform, false);
            Image sunk = inset.AddComponent<Image>();
            sunk.sprite = KitSprites.InnerShadow(FabricUI.SI(5f),
                UnityEngine.Mathf.Max(1, FabricUI.SI(2f)), UnityEngine.Mathf.Max(1, FabricUI.SI(3f)));
            sunk.type = Image.Type.Sliced;
            sunk.color = new Color(0f, 0f, 0f, 0.5f);
            sunk.raycastTarget = false;
            FabricUI.AddLayout(inset, -1f, -1f, -1f, -1f, -1f, -1f, true);
            FabricUI.SetStretch((RectTransform)inset.transform, 0f, 0f, 0f, 0f);

            KitFrameReadout me = root.AddComponent<KitFrameReadout>();
            GameObject top = FabricUI.CreateHorizontalGroup(root.transform, "Top", 0f, null);
            ((HorizontalLayoutGroup)top.GetComponent<HorizontalLayoutGroup>()).childAlignment = TextAnchor.LowerLeft;
            me._clip = KitParts.Label(top.transform, "", 16, GUIHelper.ColText, false);
            me._coll = KitParts.Label(top.transform, "", 13, GUIHelper.ColFaint, false);
            FabricUI.AddLayout(me._coll.gameObject, -1f, -1f, -1f, -1f, 1f, -1f, false);
            Text label = KitParts.Label(top.transform, Loc.T("FRAME"), 13, GUIHelper.ColFaint, false);
            KitLetterSpacing.Set(label, 0.08f);
            // The label gets a fixed width of its text plus a small gap, measured after letter
            // spacing is applied.
            float w = label.preferredWidth + FabricUI.S(11.2f);
            FabricUI.AddLayout(label.gameObject, w, -1f, w, -1f, -1f, -1f, false);
            me._frame = KitParts.Label(top.transform, "", 20, GUIHelper.ColText, false);
            me._frame.fontStyle = FontStyle.Bold;
            me._total = KitParts.Label(top.transform, "", 16, GUIHelper.ColFaint, false);
            me._fit = KitFit.On(top).Add(me._clip, 0f, false).Add(me._coll, 40f, false);

            GameObject strip = new GameObject("Ticks", typeof(RectTransform));
            strip.transform.SetParent(root.transform, false);
            FabricUI.AddLayout(strip, -1f, FabricUI.S(18f), -1f, FabricUI.S(18f), -1f, -1f, false);
            // A transparent Image makes the whole strip, gaps between ticks included, a raycast
            // target for the hit forwarder.
            strip.AddComponent<Image>().color = Color.clear;
            strip.AddComponent<KitFrameReadoutHit>().Owner = me;
            GameObject row = FabricUI.CreateHorizontalGroup(strip.transform, "Row", 2f, null);
            row.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = true;
            me._ticks = (RectTransform)row.transform;
            // The row and the dense layer below are stretched with the same insets, so both modes
            // cover the same area.
            FabricUI.SetStretch(me._ticks, 0f, 0f, FabricUI.S(5f), FabricUI.S(5f));

            GameObject dense = new GameObject("Dense", typeof(RectTransform));
            dense.transform.SetParent(strip.transform, false);
            me._dense = (RectTransform)dense.transform;
            FabricUI.SetStretch(me._dense, 0f, 0f, FabricUI.S(5f), FabricUI.S(5f));
            Sprite barSprite = FabricUI.CreateRoundedSprite(FabricUI.SI(1f), FabricUI.SI(4f));
            // Added in draw order: track, then hover head, then the current head on top.
            KitParts.Layer(me._dense, "Track", barSprite, GUIHelper.ColBorderHi, true, false);
            me._hoverHead = KitParts.Layer(me._dense, "Hover", barSprite, GUIHelper.ColMuted, true, false);
            me._head = KitParts.Layer(me._dense, "Head", barSprite, GUIHelper.ColText, true, false);
            dense.SetActive(false);

            GameObject glow = new GameObject("Glow", typeof(RectTransform));
            glow.transform.SetParent(strip.transform, false);
            glow.transform.SetAsFirstSibling();
            me._glow = glow.AddComponent<Image>();
            me._glow.sprite = KitSprites.Glow(FabricUI.SI(24f));
            me._glow.color = new Color(1f, 1f, 1f, 0.35f);
            me._glow.raycastTarget = false;
            glow.SetActive(false);
            return me;
        }

        public void Set(string clip, string collection, int frame, int total)
        {
            // Shown one-based with two digits, or '--' when there are no frames: frame 4 of 12
            // reads 05 and /12.
            this._frame.text = total > 0 ? (frame + 1).ToString("00") : "--";
            this._total.text = "/" + total.ToString("00");
            this._fit.Set(this._clip, clip);
            this._fit.Set(this._coll, string.IsNullOrEmpty(collection) ? "" : "  " + collection);
            // _fitTotal starts at -1, so the first Set always invalidates the fit; after that only
            // a change in total does.
            if (total != this._fitTotal)
            {
                this._fitTotal = total;
                this._fit.Invalidate();
            }
            // _count also starts at -1, so the first Set builds the strip; afterwards it is
            // rebuilt only for a new count or a switch between ticks and the dense track.
            if (total != this._count || this.DenseFor(total) != this._isDense)
            {
                this.BuildTicks(total);
            }
            this._current = frame;
            this.Paint();
        }

        /// <summary>
        /// Whether the ticks come from the one-bar track rather than one image per
        /// frame. A strip that is not laid out yet falls back to the count: dense above 40.
        /// </summary>
        private bool DenseFor(int total)
        {
            float width = _ticks.rect.width;
            // A tick's width is the strip width less the two-unit gaps, divided by the count.
            // Example at scale 1: a 200-wide strip with 60 frames gives about 1.4 per tick, under
            // MinTick, so dense; 30 frames give about 4.7, so separate ticks.
            return width < 1f
                ? total > 40
                : total > 0 && (width - FabricUI.S(2f) * (total - 1)) / total < FabricUI.S(MinTick);
        }

        /// <summary>Places a head over frame <paramref name="i"/>, one column wide but at least two units. Hidden off either end.</summary>
        private void PlaceHead(Image head, int i)
        {
            bool show = i >= 0 && i < this._count;
            head.gameObject.SetActive(show);
            if (!show)
            {
                return;
            }
            RectTransform rt = head.rectTransform;
            rt.anchorMin = new Vector2((float)i / this._count, 0f);
            rt.anchorMax = new Vector2((float)(i + 1) / this._count, 1f);
            float column = this._dense.rect.width / this._count;
            // Widens a narrow column to at least two units, centred on it: a 100-wide track with
            // 200 frames has 0.5-wide columns, so half is 0.75 and the head spans 2.
            float half = UnityEngine.Mathf.Max(0f, FabricUI.S(2f) - column) * 0.5f;
            rt.offsetMin = new Vector2(-half, 0f);
            rt.offsetMax = new Vector2(half, 0f);
        }

        private void BuildTicks(int total)
        {
            this._count = total;
            foreach (Image old in this._tickImages)
            {
                // Destroy is deferred to the end of the frame, while the list is cleared at once.
                UnityEngine.Object.Destroy(old.gameObject);
            }
            this._tickImages.Clear();
            this._isDense = this.DenseFor(total);
            this._dense.gameObject.SetActive(this._isDense);
            this._ticks.gameObject.SetActive(!this._isDense);
            if (this._isDense)
            {
                // Dense mode creates no tick images, leaving _tickImages empty.
                return;
            }
            // One sprite is shared by all ticks of this build.
            Sprite sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(1f), FabricUI.SI(4f));
            for (int i = 0; i < total; i++)
            {
                GameObject t = new GameObject("Tick", typeof(RectTransform));
                t.transform.SetParent(this._ticks, false);
                Image img = t.AddComponent<Image>();
                img.sprite = sprite;
                img.type = Image.Type.Sliced;
                img.raycastTarget = false;
                FabricUI.AddLayout(t, 0f, -1f, -1f, -1f, 1f, -1f, false);
                this._tickImages.Add(img);
            }
        }

        private void Paint()
        {
            if (this._isDense)
            {
                this.PlaceHead(this._head, this._current);
                // Passing -1 hides the hover head whenever the pointer is over the current frame.
                this.PlaceHead(this._hoverHead, this._hover == this._current ? -1 : this._hover);
            }
            for (int i = 0; i < this._tickImages.Count; i++)
            {
                // Current, hovered and other ticks use the same colours as the dense mode's head,
                // hover head and track.
                this._tickImages[i].color = i == this._current
                    ? GUIHelper.ColText
                    : i == this._hover ? GUIHelper.ColMuted : GUIHelper.ColBorderHi;
            }
            // The glow shows only while the current frame lies inside the strip; in dense mode the
            // bound is the count, since there are no tick images.
            bool show = this._current >= 0 && this._current < (this._isDense ? this._count : this._tickImages.Count);
            this._glow.gameObject.SetActive(show);
        }

        private void LateUpdate()
        {
            // Hover is polled from the mouse every frame, and the strip repaints only when it
            // changes.
            int over = this.TickAt(Input.mousePosition);
            if (over != this._hover)
            {
                this._hover = over;
                this.Paint();
            }
            if (this._count > 0 && this.DenseFor(this._count) != this._isDense)
            {
                // A resize can change whether the ticks fit, so the mode is rechecked here too.
                this.BuildTicks(this._count);
                this.Paint();
            }
            if (this._current < 0 || this._current >= (this._isDense ? this._count : this._tickImages.Count))
            {
                return;
            }
            // The glow follows the current head or tick in world position every frame, so it
            // tracks layout changes, and is sized 16 scaled units wider and 24 tall.
            RectTransform located = this._isDense
                ? this._head.rectTransform : this._tickImages[this._current].rectTransform;
            RectTransform glowRt = this._glow.rectTransform;
            glowRt.position = located.position;
            glowRt.sizeDelta = new Vector2(
                located.rect.width + FabricUI.S(16f), FabricUI.S(24f));
        }

        private int TickAt(Vector2 screen)
        {
            RectTransform strip = (RectTransform)this._ticks.parent;
            // Returns -1, meaning no hover, when there are no frames or the pointer is outside the
            // strip, which is the row's parent.
            if (this._count <= 0 || !RectTransformUtility.RectangleContainsScreenPoint(strip, screen))
            {
                return -1;
            }
            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(this._ticks, screen, null, out local);
            // InverseLerp clamps to 0 to 1, so the far right edge would give count; the outer
            // clamp pulls it back to the last frame. Example: 10 frames and a pointer 35% across
            // give floor(3.5) = 3.
            return UnityEngine.Mathf.Clamp(
                UnityEngine.Mathf.FloorToInt(UnityEngine.Mathf.InverseLerp(
                    this._ticks.rect.xMin, this._ticks.rect.xMax, local.x) * this._count),
                0, this._count - 1);
        }

        public void OnPointerDown(PointerEventData e)
        {
            this.Scrub(e.position);
        }

        public void OnDrag(PointerEventData e)
        {
            this.Scrub(e.position);
        }

        internal void Scrub(Vector2 screen)
        {
            if (this._count <= 0)
            {
                return;
            }
            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(this._ticks, screen, null, out local);
            // Unlike TickAt there is no inside test, so a drag past either end seeks the first or
            // last frame.
            int frame = UnityEngine.Mathf.Clamp(
                UnityEngine.Mathf.FloorToInt(UnityEngine.Mathf.InverseLerp(
                    this._ticks.rect.xMin, this._ticks.rect.xMax, local.x) * this._count),
                0, this._count - 1);
            Action<int> seek = this.Seek;
            if (seek != null)
            {
                seek(frame);
            }
        }

        private int _fitTotal = -1;

        private readonly List<Image> _tickImages = new List<Image>();
        private int _count = -1;
        /// <summary>
        /// -1 means no frame; Paint and LateUpdate then show no highlight and no glow.
        /// </summary>
        private int _current = -1;
        private int _hover = -1;
        /// <summary>
        /// Narrowest tick width, in unscaled units, before DenseFor switches to the single track.
        /// </summary>
        private const float MinTick = 3f;
        private const float TickRowH = 18f;
        private const float TickInset = 5f;
    }

    /// <summary>
    /// Sits on the strip's transparent image and forwards press, drag start and drag to the owner's
    /// Scrub; KitFrameReadout.Create sets Owner.
    /// </summary>
    internal sealed class KitFrameReadoutHit : MonoBehaviour,
        IPointerDownHandler, IEventSystemHandler, IDragHandler, IBeginDragHandler
    {
        public KitFrameReadout Owner;

        public void OnPointerDown(PointerEventData e)
        {
            this.Owner.Scrub(e.position);
        }

        public void OnBeginDrag(PointerEventData e)
        {
            this.Owner.Scrub(e.position);
        }

        public void OnDrag(PointerEventData e)
        {
            this.Owner.Scrub(e.position);
        }
    }
}
