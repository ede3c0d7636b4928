/*
 * A postfix runs after each language change on a game font fallback component and hands its font
 * to FontHandler.EnsureShadowFirst.
 */
using HarmonyLib;
using Stitchwork.Handlers;
using TMProOld;

namespace Stitchwork.Handlers;

/// <summary>
/// After a language change, put our injected fallback back in
/// front of this game font's fallback list.
/// </summary>
[HarmonyPatch(typeof(TextMeshProFontFallback), "OnChangedLanguage")]
internal static class FontFallbackRewritePatch
{
    private static void Postfix(TextMeshProFontFallback __instance)
    {
        // Skips components with no font, so EnsureShadowFirst never receives null.
        if (__instance == null || __instance.font == null) return;
        FontHandler.EnsureShadowFirst(__instance.font);
    }
}
