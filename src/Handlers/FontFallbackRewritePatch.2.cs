namespace Stitchwork.Handlers;
//
// Since: v0.9.1
// Every time the language changes, the font's fallback list is rebuilt, so the shadow font
// is put back first afterwards.
//

using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(TextMeshProFontFallback), "OnChangedLanguage")]
internal static class FontFallbackRewritePatch
{
    /// <summary>
    /// Runs after the font's own OnChangedLanguage,
    /// that is made when the language is loaded, and sets the fallback back together.
    /// </summary>
    private static void Postfix(TextMeshProFontFallback __instance)
    {
        // Unity's == also treats a destroyed component or font as null, so a fallback that is
        // being torn down is skipped.
        if (__instance == null || __instance.font == null)
        {
            return;
        }
        FontHandler.EnsureShadowFirst(__instance.font);
    }
}
