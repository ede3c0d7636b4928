/*
 * A postfix on TMP's tag validation accepts font tags it rejected, then records them through
 * FontHandler.
 */
using HarmonyLib;
using Stitchwork.Handlers;
using TMProOld;

namespace Stitchwork.Handlers;

/// <summary>
/// TMP rejects markup tags it doesn't know, including the
/// font="..." names that only exist once a language's game font has
/// been copied in. Claim those ourselves and note them.
/// </summary>
[HarmonyPatch(typeof(TMP_Text), "ValidateHtmlTag")]
internal static class UnknownFontTagPatch
{
    private static void Postfix(int[] chars, int startIndex, int endIndex, ref bool __result)
    {
        // Tags TMP already accepted stay untouched, and spans under six characters (startIndex 10,
        // endIndex 15) are skipped before FontHandler inspects them.
        if (__result || endIndex - startIndex < 6) return;
        if (!FontHandler.IsFontTag(chars, startIndex)) return;
        // Only reached for rejected font tags, which are then accepted and noted.
        __result = true;
        FontHandler.NoteUnknownFontTag(chars, startIndex, endIndex);
    }
}
