/*
 * Each parse is handled in two steps around the game's parser. The prefix swaps the text for a
 * version with the tags hidden and counts how many were hidden. The postfix runs Restore over
 * every resulting line only when that count is nonzero. The shared count ties the prefix and
 * postfix of one parse together.
 */
using System.Collections.Generic;
using HarmonyLib;
using Stitchwork.Util;

namespace Stitchwork.Handlers;

/// <summary>
/// Keeps formatting tags in dialogue text that passes through
/// DialogueBox.ParseTextForDialogueLines: they are hidden from the game's parser before it
/// runs and restored on the resulting lines afterwards. Controlled by the
/// DialogueFormatTags setting.
/// </summary>
internal static class DialogueTags
{
    /// <summary>
    /// Reset at the start of each prefix, so a count left from an earlier call cannot trigger a
    /// restore on a later parse.
    /// </summary>
    private static int _hidden;

    public static void ApplyPatches(Harmony harmony)
    {
        var target = AccessTools.Method(typeof(DialogueBox), nameof(DialogueBox.ParseTextForDialogueLines));
        if (target == null)
        {
            // Without the patch, dialogue is parsed only by the game's own code.
            Plugin.Logger.LogWarning("[DialogueTags] DialogueBox.ParseTextForDialogueLines not found; the dialogue box shows no formatting tags.");
            return;
        }

        harmony.Patch(target,
            prefix: new HarmonyMethod(typeof(DialogueTags), nameof(ParsePrefix)),
            postfix: new HarmonyMethod(typeof(DialogueTags), nameof(ParsePostfix)));
    }

    private static void ParsePrefix(ref string text)
    {
        _hidden = 0;
        // With the setting off, the text passes through unchanged and the count stays 0, so the
        // postfix does nothing.
        if (!Plugin.Config.DialogueFormatTags) return;
        // Because text is passed by ref, the game parses the string that Hide returns.
        text = DialogueTagRules.Hide(text, out _hidden);
    }

    private static void ParsePostfix(List<DialogueBox.DialogueLine> __result)
    {
        // Skips restoring when nothing was hidden or the parser returned no list.
        if (_hidden == 0 || __result == null) return;
        for (var i = 0; i < __result.Count; i++)
        {
            var line = __result[i];
            line.Text = DialogueTagRules.Restore(line.Text);
            // Stored back by index so the list holds the edited line.
            __result[i] = line;
        }
        Plugin.Logger.LogDebug($"[DialogueTags] kept {_hidden} formatting tag(s) in a dialogue of {__result.Count} page(s)");
        // Cleared so the next parse starts from zero even if its prefix is skipped.
        _hidden = 0;
    }
}
