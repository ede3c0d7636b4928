using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit;

/// <summary>
/// A sunken surface that holds its controls inset from its own edge.
/// </summary>
public static class KitWell
{
    /// <summary>A vertical group with a sunken well behind it.</summary>
    public static GameObject Create(Transform parent, string name, float spacing = 8f, float padding = 10f)
    {
        // Padding is scaled and rounded to whole pixels before it becomes the RectOffset.
        int p = FabricUI.SI(padding);
        GameObject group = FabricUI.CreateVerticalGroup(parent, name, spacing, new RectOffset(p, p, p, p));
        Image bg = group.AddComponent<Image>();
        bg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(6), FabricUI.SI(16));
        bg.type = Image.Type.Sliced;
        bg.color = new Color(0f, 0f, 0f, .12f);
        // The well's fill never takes pointer events away from what it holds.
        bg.raycastTarget = false;
        FabricUI.AddBorder(group, new Color(0, 0, 0, .35f), 6);
        // An inner shadow inside the edge gives the well its weight.
        KitParts.Layer(group.transform, "Inset", KitSprites.InnerShadow(FabricUI.SI(6), Mathf.Max(1, FabricUI.SI(1)), Mathf.Max(1, FabricUI.SI(3))),
            new Color(0f, 0f, 0f, .45f), true, true);
        // A faint lip along the bottom edge, the receding side catching the light.
        RectTransform lip = KitParts.Layer(group.transform, "Lip", null, new Color(1f, 1f, 1f, .045f))
            .rectTransform;
        // Hangs 1 unit below the bottom edge, inset 6 from each side to clear the rounded corners.
        lip.anchorMin = new Vector2(0, 0);
        lip.anchorMax = new Vector2(1, 0);
        lip.pivot = new Vector2(.5f, 1f);
        lip.offsetMin = new Vector2(FabricUI.S(6), -FabricUI.S(1));
        lip.offsetMax = new Vector2(-FabricUI.S(6), 0);
        return group;
    }
}
