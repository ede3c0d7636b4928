/*
 * A key drawn as a small cap with its name on it, for legends and hints; pointer inputs get their
 * word ("Click", "Wheel") on the cap, and Plus is a bare "+" between caps.
 */
using UnityEngine;
using UnityEngine.UI;
using Stitchwork.Util;

namespace Stitchwork.GUI.Kit
{
    internal static class KitKeycap
    {
        /// <summary>A cap reading <paramref name="label"/>; returns the cap's text, whose parent is the cap.</summary>
        public static Text Create(Transform parent, string label, bool faint)
        {
            var cap = FabricUI.CreateHorizontalGroup(parent, "Keycap", 0f,
                new RectOffset(FabricUI.SI(5), FabricUI.SI(5), FabricUI.SI(1), FabricUI.SI(2)));
            var group = cap.GetComponent<HorizontalLayoutGroup>();
            group.childAlignment = TextAnchor.MiddleCenter;
            group.childControlWidth = group.childControlHeight = true;
            var bg = cap.AddComponent<Image>();
            bg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(3), FabricUI.SI(10));
            bg.type = Image.Type.Sliced;
            bg.color = GUIHelper.ColSurface2;
            FabricUI.AddBorder(cap, GUIHelper.ColBorderHi, 3, 1);
            FabricUI.AddLayout(cap, minWidth: FabricUI.S(18), minHeight: FabricUI.S(18));
            var text = FabricUI.CreateText(cap.transform, "Key", label ?? "", 12,
                faint ? GUIHelper.ColFaint : GUIHelper.ColText, TextAnchor.MiddleCenter).GetComponent<Text>();
            return text;
        }

        public static Text CreateInput(Transform parent, KitInput input)
        {
            if (input.Kind == KitInputKind.Plus)
                return FabricUI.CreateText(parent, "Plus", "+", 12, GUIHelper.ColFaint, TextAnchor.MiddleCenter).GetComponent<Text>();
            return Create(parent, Word(input), false);
        }

        private static string Word(KitInput input)
        {
            switch (input.Kind)
            {
                case KitInputKind.Key: return input.Name ?? KitKeys.Name(input.Code);
                case KitInputKind.Click: return Loc.T("Click");
                case KitInputKind.DoubleClick: return Loc.T("Double-click");
                case KitInputKind.RightClick: return Loc.T("Right-click");
                case KitInputKind.Drag: return Loc.T("Drag");
                case KitInputKind.Wheel: return Loc.T("Wheel");
                default: return "";
            }
        }
    }
}
