/*
 * Builds left-aligned horizontal rows of key caps, one cap per input. Inline places such a cap row
 * in front of a verb label, inside another left-aligned row, and returns the verb's Text so the
 * caller can change it later.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit;

/// <summary>
/// Key caps followed by a verb, laid out in a row.
/// </summary>
public static class KitLegend
{
    public static Text Inline(Transform row, KitHint hint, int size, Color color, float gap = 6f, float capGap = 4f)
    {
        var legend = FabricUI.CreateHorizontalGroup(row, "Legend", gap);
        legend.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleLeft;
        Caps(legend.transform, hint.Keys, capGap);
        return KitParts.Label(legend.transform, hint.Verb, size, color, false);
    }

    public static RectTransform Caps(Transform parent, KitInput[] keys, float gap = 4f)
    {
        var caps = FabricUI.CreateHorizontalGroup(parent, "Caps", gap);
        caps.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleLeft;
        // A null key array still yields an empty, left-aligned caps group.
        if (keys != null)
            foreach (var key in keys)
                KitKeycap.CreateInput(caps.transform, key);
        return (RectTransform)caps.transform;
    }
}
