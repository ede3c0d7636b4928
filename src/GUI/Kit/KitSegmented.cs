/*
 * A row of segments of which one is selected (or none, for -1). Clicking a segment selects it and
 * reports its index; Select changes the selection without a report. A segment may carry an icon
 * and a tooltip.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit
{
    /// <summary>
    /// Builds a rounded row in which each option becomes a button segment with an optional icon,
    /// label and tooltip. A click goes through Pick, which ignores it while the row is not
    /// interactable, and otherwise selects the segment and then calls the callback with its index.
    /// Select and the Interactable setter only repaint. Paint sets every segment's background, text
    /// and icon colours and button state from Selected and the interactable flag.
    /// </summary>
    public sealed class KitSegmented
    {
        /// <summary>
        /// One entry per option, in option order, so an entry's position is the index Pick reports;
        /// Label or Icon is null when that segment has none.
        /// </summary>
        private readonly List<(Image Back, Text Label, Image Icon)> _parts = new List<(Image, Text, Image)>();
        private Action<int> _onPick;
        private bool _interactable = true;

        public GameObject Root { get; private set; }
        public int Selected { get; private set; } = -1;

        /// <summary>The width the labels need at their font size, with the padding.</summary>
        public float NaturalWidth
        {
            get
            {
                float w = 0;
                // Each segment adds its label's preferred width plus 20 units of padding, or 24
                // when it has an icon; two label-only segments 40 and 50 wide at scale 1 give 130.
                foreach (var p in _parts) w += (p.Label != null ? p.Label.preferredWidth : 0) + FabricUI.S(p.Icon != null ? 24 : 20);
                return w;
            }
        }

        public bool Interactable
        {
            get => _interactable;
            // Repaints at once, so a disabled row greys its text and icons and turns off its
            // buttons.
            set { _interactable = value; Paint(); }
        }

        /// <param name="stretch">The segments share the row's width instead of keeping their own.</param>
        public static KitSegmented Create(Transform parent, string[] options, int selected, Action<int> onPick,
            bool stretch = false, string[] icons = null, string[] hints = null)
        {
            var s = new KitSegmented { _onPick = onPick };
            s.Root = FabricUI.CreateHorizontalGroup(parent, "Segmented", 0f);
            var bg = s.Root.AddComponent<Image>();
            bg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(6), FabricUI.SI(16));
            bg.type = Image.Type.Sliced;
            bg.color = GUIHelper.ColSurface1;
            var group = s.Root.GetComponent<HorizontalLayoutGroup>();
            group.childForceExpandWidth = stretch;
            group.childControlWidth = true;
            group.childControlHeight = true;
            for (int i = 0; i < options.Length; i++)
            {
                // Copied on each pass so every click handler captures its own segment's index
                // rather than the loop's final value.
                int index = i;
                var seg = new GameObject("Segment" + i, typeof(RectTransform));
                seg.transform.SetParent(s.Root.transform, false);
                var back = seg.AddComponent<Image>();
                back.sprite = bg.sprite;
                back.type = Image.Type.Sliced;
                var hg = seg.AddComponent<HorizontalLayoutGroup>();
                hg.childAlignment = TextAnchor.MiddleCenter;
                hg.padding = new RectOffset(FabricUI.SI(10), FabricUI.SI(10), FabricUI.SI(4), FabricUI.SI(4));
                hg.spacing = FabricUI.S(4);
                // An icon or hint array shorter than options, or an empty entry, leaves that
                // segment without an icon or tooltip.
                Image icon = icons != null && i < icons.Length && !string.IsNullOrEmpty(icons[i])
                    ? KitParts.Icon(seg.transform, icons[i], GUIHelper.ColMuted, 14f) : null;
                // An empty option gives an icon-only segment.
                Text label = string.IsNullOrEmpty(options[i]) ? null
                    : FabricUI.CreateText(seg.transform, "Label", options[i], 13, GUIHelper.ColMuted, TextAnchor.MiddleCenter).GetComponent<Text>();
                FabricUI.AddLayout(seg, minHeight: FabricUI.S(26), flexibleWidth: stretch ? 1f : -1f);
                var button = seg.AddComponent<Button>();
                button.targetGraphic = back;
                button.onClick.AddListener(() => s.Pick(index));
                if (hints != null && i < hints.Length && !string.IsNullOrEmpty(hints[i])) KitTip.Set(seg, hints[i]);
                s._parts.Add((back, label, icon));
            }
            // The starting index is stored as passed, without Select's range check; an index
            // matching no segment paints every segment unselected.
            s.Selected = selected;
            s.Paint();
            return s;
        }

        private void Pick(int index)
        {
            if (!_interactable) return;
            Select(index);
            _onPick?.Invoke(index);
        }

        /// <summary>Selects a segment without reporting it; -1 selects none.</summary>
        public void Select(int index)
        {
            // Any index outside the segments, such as 5 in a three-segment row, becomes -1.
            Selected = index >= 0 && index < _parts.Count ? index : -1;
            Paint();
        }

        public void SetLabel(int index, string text)
        {
            if (index >= 0 && index < _parts.Count && _parts[index].Label != null) _parts[index].Label.text = text;
        }

        private void Paint()
        {
            for (int i = 0; i < _parts.Count; i++)
            {
                bool on = i == Selected;
                var (back, label, icon) = _parts[i];
                // Only the selected segment shows a plate; the rest stay clear over the row's
                // background.
                back.color = on ? GUIHelper.ColSurface2 : Color.clear;
                Color ink = !_interactable ? GUIHelper.ColFaint : on ? GUIHelper.ColText : GUIHelper.ColMuted;
                if (label != null) label.color = ink;
                if (icon != null) icon.color = ink;
                var b = back.GetComponent<Button>();
                if (b != null) b.interactable = _interactable;
            }
        }
    }
}
