/*
 * Harmony prefixes hand each string assigned via TMP_Text's text setter or SetText(string) to
 * FontHandler.NoteTaggedText before the assignment runs.
 */
using HarmonyLib;
using Stitchwork.Handlers;
using TMProOld;

namespace Stitchwork.Handlers;

[HarmonyPatch(typeof(TMP_Text), nameof(TMP_Text.text), MethodType.Setter)]
internal static class TaggedTextSetterPatch
{
    /// <summary>
    /// Returning void, the prefix never skips the original setter and never alters the value.
    /// </summary>
    private static void Prefix(string value) => FontHandler.NoteTaggedText(value);
}

/// <summary>
/// Same hook for the SetText(string) overload.
/// </summary>
[HarmonyPatch(typeof(TMP_Text), nameof(TMP_Text.SetText), [typeof(string)])]
internal static class TaggedSetTextPatch
{
    private static void Prefix(string text) => FontHandler.NoteTaggedText(text);
}
