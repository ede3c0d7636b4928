/*
 * Builds a horizontal row of tab labels with a hairline under the whole row and an underline shown
 * only under the selected tab. Clicking a tab that is not already selected calls Select and then
 * raises Changed with that tab's index. Hovering sets a per-tab flag and repaints. Select and the
 * hover handler both end in Paint, which recolours every label and switches each underline from
 * the current selection and hover flags.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit
{
    /// <summary>A row of labels with a line under the selected one and the hover colour on the rest.</summary>
    public sealed class KitTabs
    {
        /// <summary>New selection; only on a click, not on Select.</summary>
        public Action<int> Changed;
        public GameObject Root { get; private set; }
        public int Selected { get; private set; }

        /// <summary>
        /// The three arrays run in parallel, with one slot per label, indexed by tab position.
        /// </summary>
        private Text[] _labels;
        private Image[] _lines;
        private bool[] _hover;

        public static KitTabs Create(Transform parent, string[] labels, int selected, Action<int> changed)
        {
            var t = new KitTabs { Changed = changed };

            t.Root = new GameObject("Tabs", typeof(RectTransform));
            t.Root.transform.SetParent(parent, false);
            var row = t.Root.AddComponent<HorizontalLayoutGroup>();
            row.spacing = FabricUI.S(20);
            row.childControlWidth = row.childControlHeight = true;
            row.childForceExpandWidth = row.childForceExpandHeight = false;
            row.childAlignment = TextAnchor.LowerLeft;

            // One hairline under the whole row, kept out of the layout.
            var rule = new GameObject("Rule", typeof(RectTransform));
            rule.transform.SetParent(t.Root.transform, false);
            var rule_img = rule.AddComponent<Image>();
            rule_img.color = GUIHelper.ColBorder;
            rule_img.raycastTarget = false;
            FabricUI.AddLayout(rule, -1, -1, -1, -1, -1, -1, true);
            var rr = (RectTransform)rule.transform;
            rr.anchorMin = Vector2.zero;
            rr.anchorMax = new Vector2(1, 0);
            rr.pivot = new Vector2(0.5f, 0);
            rr.offsetMin = Vector2.zero;
            // Pinned to the row's bottom edge, stretched to its full width and one unit tall;
            // ignoring layout keeps it from becoming a tab slot.
            rr.offsetMax = new Vector2(0, 1);

            t._labels = new Text[labels.Length];
            t._lines  = new Image[labels.Length];
            t._hover  = new bool[labels.Length];

            for (var i = 0; i < labels.Length; i++)
            {
                // A copy made each pass, because a for-loop variable is shared across iterations
                // and every closure would otherwise see its final value.
                var index = i;

                var tab = FabricUI.CreateHorizontalGroup(t.Root.transform, "Tab", 0, new RectOffset(0, 0, FabricUI.SI(6), FabricUI.SI(8)));
                var bg = tab.AddComponent<Image>();
                // A transparent Image still takes raycasts, so the whole padded tab can receive
                // pointer events.
                bg.color = Color.clear;

                t._labels[i] = KitParts.Label(tab.transform, labels[i], 15, GUIHelper.ColMuted);

                var line = new GameObject("Underline", typeof(RectTransform));
                line.transform.SetParent(tab.transform, false);
                t._lines[i] = line.AddComponent<Image>();
                t._lines[i].color = GUIHelper.ColText;
                t._lines[i].raycastTarget = false;
                FabricUI.AddLayout(line, -1, -1, -1, -1, -1, -1, true);
                var lr = (RectTransform)line.transform;
                lr.anchorMin = Vector2.zero;
                lr.anchorMax = new Vector2(1, 0);
                lr.pivot = new Vector2(0.5f, 0);
                lr.offsetMin = Vector2.zero;
                // A strip two scaled units tall along the tab's bottom, kept out of the tab's own
                // layout.
                lr.offsetMax = new Vector2(0, FabricUI.S(2));

                var hit = tab.AddComponent<KitClickable>();
                hit.Click = () =>
                {
                    // Clicking the current tab does nothing, so Changed fires only when the
                    // selection actually moves.
                    if (index == t.Selected) return;
                    t.Select(index);
                    t.Changed?.Invoke(index);
                };
                hit.Hover = over =>
                {
                    t._hover[index] = over;
                    t.Paint();
                };
            }

            // Going through Select sets the starting tab without raising Changed.
            t.Select(selected);
            return t;
        }

        /// <summary>Move the underline, without notifying anyone.</summary>
        public void Select(int index)
        {
            // An index outside 0 to Length−1 is stored as given, and Paint then underlines no tab.
            Selected = index;
            Paint();
        }

        private void Paint()
        {
            for (var i = 0; i < _labels.Length; i++)
            {
                var sel = i == Selected;
                // With tab 1 selected and the pointer over tab 2, both labels take ColText, but
                // only tab 1 shows its underline.
                _labels[i].color = sel || _hover[i] ? GUIHelper.ColText : GUIHelper.ColMuted;
                _lines[i].enabled = sel;
            }
        }
    }
}
