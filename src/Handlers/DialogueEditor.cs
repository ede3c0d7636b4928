/*
 * The state of the dev hub's line editor: the game line picked (sheet and key), its draft in the
 * game's current language, and the override file the draft is saved to, Text/<Sheet>/<LANG>.yml
 * in the working folder (GameText.OverrideFile). SaveDraft puts the line into that file, keeping
 * every other line, and drops DialogueHandler's cache of the sheet so the game shows it at once;
 * DeleteSelected takes the line out again. Status holds the last outcome for the panel to show.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stitchwork.Util;
using UnityEngine;

namespace Stitchwork.Handlers
{
    internal static class DialogueEditor
    {
        /// <summary>The tags with a button and an Alt+number key, with what each one starts.</summary>
        internal static readonly List<(string, string)> TagButtons = new List<(string, string)>
        {
            ("<page>", "NPC"), ("<hpage>", "Hornet"), ("<br>", "br"),
        };

        /// <summary>Tags behind the More button.</summary>
        internal static readonly string[] MoreTags = { "<b>", "</b>", "<i>", "</i>" };

        internal static bool HasSelection => SelectedKey != null;
        internal static string SelectedSheet { get; private set; }
        internal static string SelectedKey { get; private set; }
        internal static string Draft { get; private set; } = "";
        /// <summary>The language the draft is written in, the game's when the line was picked.</summary>
        internal static string DraftLang { get; private set; }
        /// <summary>Moves on with every change of the line or of its saved text, so the panel reloads the area.</summary>
        internal static int SelectionVersion { get; private set; }
        internal static bool DraftDirty => HasSelection && Draft != _saved;
        internal static (string, bool, float) Status { get; private set; } = ("", false, 0f);

        private static string _saved = "";

        private static string FilePath => GameText.OverrideFile(SelectedSheet, DraftLang);

        internal static void SelectEntry(string sheet, string key, string text)
        {
            SelectedSheet = sheet;
            SelectedKey = key;
            DraftLang = DialogueHandler.CurrentLangCode;
            _saved = Draft = Saved(text);
            SelectionVersion++;
        }

        internal static void SetDraft(string text) => Draft = text ?? "";

        internal static void RevertDraft()
        {
            Draft = _saved;
            SelectionVersion++;
        }

        internal static void SaveDraft()
        {
            if (!HasSelection) return;
            string value = StripSoftWraps(Draft);
            if (Rewrite(lines => SheetLine.Put(lines, SelectedKey, SelectedKey + ": " + SheetLine.Quote(value)), Loc.T("Saved")))
            {
                _saved = Draft = value;
                SelectionVersion++;
            }
        }

        /// <summary>Takes the line out of the override file, so the game's own text shows again.</summary>
        internal static void DeleteSelected()
        {
            if (!HasSelection) return;
            string key = SelectedKey;
            if (Rewrite(lines => lines.RemoveAll(l => SheetLine.TryEntry(l, out string k, out _) && k == key), Loc.T("Deleted")))
            {
                _saved = Draft = DialogueHandler.GameText(SelectedSheet, key) ?? "";
                SelectionVersion++;
            }
        }

        internal static void RevealSelected()
        {
            if (!HasSelection) return;
            if (File.Exists(FilePath)) IOUtil.RevealPath(FilePath);
            else Application.OpenURL(IOUtil.FileUrl(DialogueHandler.TextLoadPath));
        }

        /// <summary>Puts <paramref name="tag"/> at the caret; gives the new text and the caret after the tag.</summary>
        internal static (string, int) InsertTag(string text, int caret, string tag)
        {
            text ??= "";
            caret = Mathf.Clamp(caret, 0, text.Length);
            return (text.Insert(caret, tag), caret + tag.Length);
        }

        /// <summary>Line breaks typed in the editor are for reading only; the game breaks lines at &lt;br&gt;.</summary>
        internal static string StripSoftWraps(string text) => (text ?? "").Replace("\r", "").Replace("\n", "");

        /// <summary>The line's text in the override file, else the text the game shows.</summary>
        private static string Saved(string shown)
        {
            if (File.Exists(FilePath))
                foreach (string line in File.ReadAllLines(FilePath))
                    if (SheetLine.TryEntry(line, out string k, out string rest) && k == SelectedKey)
                        return SheetLine.Unquote(rest);
            return shown ?? TeamCherry.Localization.Language.Get(SelectedKey, SelectedSheet) ?? "";
        }

        private static bool Rewrite(Action<List<string>> edit, string done)
        {
            try
            {
                var lines = File.Exists(FilePath) ? File.ReadAllLines(FilePath).ToList() : new List<string>();
                edit(lines);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllLines(FilePath, lines);
                DialogueHandler.InvalidateCache(SelectedSheet, DraftLang);
                Status = ($"{done}: {SelectedSheet}.{SelectedKey}", false, Time.realtimeSinceStartup);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Status = (e.Message, true, Time.realtimeSinceStartup);
                return false;
            }
        }
    }
}
