using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit;

/// <summary>
/// A small rounded tag with a word or a count on it, tinted by its tone: Ok for a replacement in
/// force, Warn for something to look at, Pack for what a pack brings.
/// </summary>
public sealed class KitChip : MonoBehaviour
{
    public Text Label { get; private set; }

    public static KitChip Create(Transform parent, string text, KitChipTone tone)
    {
        var go = FabricUI.CreateHorizontalGroup(parent, "Chip", 0f,
            new RectOffset(FabricUI.SI(6f), FabricUI.SI(6f), FabricUI.SI(1f), FabricUI.SI(1f)));
        var chip = go.AddComponent<KitChip>();
        Color c = Tint(tone);
        var plate = go.AddComponent<Image>();
        plate.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(3f), FabricUI.SI(8f));
        plate.type = Image.Type.Sliced;
        plate.color = new Color(c.r, c.g, c.b, 0.18f);
        chip.Label = KitParts.Label(go.transform, text, 11, c);
        chip.Label.fontStyle = FontStyle.Bold;
        chip.Label.alignment = TextAnchor.MiddleCenter;
        return chip;
    }

    private static Color Tint(KitChipTone tone) => tone switch
    {
        KitChipTone.Ok => GUIHelper.ColConfirm,
        KitChipTone.Warn => GUIHelper.ColWarn,
        KitChipTone.Accent => GUIHelper.ColAccent,
        KitChipTone.Pack => GUIHelper.ColPackBlue,
        _ => GUIHelper.ColMuted,
    };
}
