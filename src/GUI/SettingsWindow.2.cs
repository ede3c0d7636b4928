/*
 * Builds the Keys section of the settings page from the static KeyGroups table, as one of the
 * section builders that Build calls. For each row it looks up a KeyCode entry under "Keybinds" in
 * the plugin's config file, then builds a cell with translated words and a capture field. Cells
 * are laid out two to a row. Every capture that was built goes into one list, and that list is
 * shared by the Defaults button, which resets them all, and by a closure in _refresh, which
 * repaints them when the config changes. Rows whose entry is missing are logged and left as empty
 * cells.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Packs;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI
{
    /// <summary>
    /// The keys page of the settings panel: every shortcut, in groups,
    /// each bound to its config entry.
    /// </summary>
    public static partial class SettingsWindow
    {
        /// <summary>
        /// One shortcut's description. Key is the entry name under "Keybinds". Label, Note and Tip
        /// are localisation keys that are translated when the page is built. Note and Tip may be
        /// null, and the matching part is then not built.
        /// </summary>
        private readonly struct KeyRow
        {
            public readonly string Key, Label, Note, Tip;
            public KeyRow(string key, string label, string note = null, string tip = null)
            { Key = key; Label = label; Note = note; Tip = tip; }
        }

        /// <summary>
        /// The tip shared by all the tab rows. KeyCell fills {0} with the row's translated label,
        /// so the Packs row reads "Opens the Packs tab, or closes it" in English.
        /// </summary>
        private static readonly string TabTip = Loc.Key("Opens the {0} tab, or closes it");

        /// <summary>
        /// Each tuple gives a heading title, an optional faint description and the rows under it.
        /// Array order is page order, both for the groups and for the rows within each group.
        /// </summary>
        private static readonly (string Title, string Desc, KeyRow[] Keys)[] KeyGroups =
        {
            (Loc.Key("Tabs"), null, new[]
            {
                new KeyRow("ShowPackManager", Loc.Key("Packs"), null, TabTip),
                new KeyRow("DevHubDashboard", Loc.Key("Dashboard"), null, TabTip),
                new KeyRow("DevHubGraphics", Loc.Key("Graphics"), null, TabTip),
                new KeyRow("DevHubText", Loc.Key("Text"), null, TabTip),
                new KeyRow("DevHubVideo", Loc.Key("Video"), null, TabTip),
                new KeyRow("DevHubAudio", Loc.Key("Audio"), null, TabTip),
                new KeyRow("DevHubPerformance", Loc.Key("Utilities"), null, TabTip),
                new KeyRow("ShowSettings", Loc.Key("Settings"), null, TabTip),
            }),
            (Loc.Key("In the world"), null, new[]
            {
                new KeyRow("WorldPick", Loc.Key("World pick"), null,
                    Loc.Key("Click an object in the world to open it in the Graphics tab. Press again, or right-click, to cancel")),
            }),
            (Loc.Key("Animation"), Loc.Key("with an animator selected"), new[]
            {
                new KeyRow("AnimationControllerPauseKey", Loc.Key("Pause"), null, Loc.Key("Pauses the selected animation, or plays it again")),
                new KeyRow("AnimationControllerFreezeKey", Loc.Key("Freeze"), null, Loc.Key("Holds the selected animation's object in place, or lets it go")),
                new KeyRow("AnimationControllerPrevFrameKey", Loc.Key("Previous frame"), null, Loc.Key("One frame back in the selected animation. A playing animation pauses first")),
                new KeyRow("AnimationControllerNextFrameKey", Loc.Key("Next frame"), null, Loc.Key("One frame on in the selected animation. A playing animation pauses first")),
                new KeyRow("AnimationControllerLoopKey", Loc.Key("Loop"), null, Loc.Key("Loops the selected clip at 12 fps, or stops the loop. No key by default")),
            }),
            (Loc.Key("Dumping"), null, new[]
            {
                new KeyRow("FullDumpKey", Loc.Key("Full dump"),
                    Loc.Key("hold"), Loc.Key("Hold it for 1.5 seconds to start the full dump. It works only with sprite dumping on, from a game in progress")),
                new KeyRow("FullDumpCancelKey", Loc.Key("Cancel a dump"),
                    Loc.Key("hold"), Loc.Key("Hold it for about a second to stop a running full dump. The progress is kept")),
            })
        };

        /// <summary>
        /// The keyboard: every shortcut, in groups, two to a row, with a
        /// Defaults button in the section's title row that resets them all.
        /// </summary>
        private static void BuildKeys(Transform page)
        {
            // NewSection also gives back the title row, so the Defaults button can sit beside the
            // section heading instead of inside the well.
            var section = NewSection(page, Loc.T("Keys"), out var titleRow);
            // The lambdas below capture this list itself, so they see every capture that is added
            // to it after the button is created.
            var captures = new List<KitKeyCapture>();

            // The reset sits behind Arm with a "Click again to reset" label, so that one stray
            // click on Defaults does not wipe the bindings.
            KitButton.Create(titleRow, "Defaults", Loc.T("Defaults"),
                    null, KitVariant.Ghost, KitSize.Small)
                .Arm(Loc.T("Click again to reset"), 3f,
                    () =>
                    {
                        // Any capture still listening for a key is stopped before the entries
                        // change underneath it.
                        KitKeyCapture.Cancel();
                        // Each write raises the config file's SettingChanged, which marks the page
                        // dirty, so the next Tick repaints the captures with their default keys.
                        foreach (var c in captures)
                            c.Entry.Value = (KeyCode)c.Entry.DefaultValue;
                    });

            foreach (var (title, desc, keys) in KeyGroups)
            {
                // A heading row holds the bold group title and, when the description is not null,
                // a smaller faint note beside it.
                var heading = KitParts.Row(section, "Group", 6f);
                KitParts.Label(heading, Loc.T(title), 13, GUIHelper.ColMuted, false).fontStyle = FontStyle.Bold;
                if (desc != null) KitParts.Label(heading, Loc.T(desc), 12, GUIHelper.ColFaint, false);

                // Two columns beside each other, each filling its half: a
                // page that long in one column is a wheel turn every time
                // you want a key.
                for (int i = 0; i < keys.Length; i += 2)
                {
                    // childForceExpandWidth makes the two cells share the pair row equally.
                    var pair = FabricUI.CreateHorizontalGroup(section, "Pair", 16f);
                    pair.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = true;
                    FabricUI.AddLayout(pair, -1, -1, -1, FabricUI.S(34), -1, -1);
                    // With 5 keys, the pairs hold keys (0,1), (2,3) and then (4, nothing). The
                    // loop always makes two cells per pair.
                    for (int j = i; j < i + 2; j++)
                    {
                        var cell = FabricUI.CreateHorizontalGroup(pair.transform, "Cell", 8f);
                        FabricUI.AddLayout(cell, 0f, -1, 0f, -1, 1f, -1);
                        // The cell is created before this check, so the last key of an odd-sized
                        // group keeps half the width and does not stretch across the row.
                        if (j >= keys.Length) continue;
                        // The pair and the section are passed on because KitKeyCapture.Create
                        // takes them along with the cell.
                        var capture = KeyCell(cell.transform, pair.transform, section, keys[j]);
                        if (capture != null) captures.Add(capture);
                    }
                }
            }

            // Registered once per build. Build clears _refresh before each rebuild, so old
            // captures are not repainted.
            _refresh.Add(() => { foreach (var c in captures) if (c != null) c.Repaint(); });
        }

        /// <summary>
        /// One key's cell: its words and its capture field. Returns the
        /// capture, or null when its entry is not in the file.
        /// </summary>
        private static KitKeyCapture KeyCell(
            Transform cell, Transform pair, Transform well, KeyRow row)
        {
            // With no entry, the cell stays empty, and the row is never added to captures, so
            // Defaults and the refresh both skip it.
            if (!Plugin.Config.File.TryGetEntry<KeyCode>(
                "Keybinds", row.Key, out var entry)) { Missing("Keybinds", row.Key); return null; }

            // The words share the row's full width; it is only the
            // capture field that stays its size.
            var texts = FabricUI.CreateVerticalGroup(cell, "Texts", 0f);
            // A flexible width of 1 lets the words take all the room the fixed-size capture field
            // leaves.
            FabricUI.AddLayout(texts, 0f, -1f, -1f, -1f, 1f, -1f);
            if (row.Tip != null)
            {
                // Raycastable, so the words show it too, not only the well.
                texts.AddComponent<Image>().color = Color.clear;
                // The tip is translated first and then formatted with the translated label, which
                // is how TabTip names each tab.
                KitTip.Set(texts, string.Format(Loc.T(row.Tip), Loc.T(row.Label)));
            }
            KitParts.Clip(KitParts.Label(texts.transform, Loc.T(row.Label), 14, GUIHelper.ColText, false));
            if (row.Note != null)
                KitParts.Label(texts.transform, Loc.T(row.Note), 12, GUIHelper.ColFaint, false);

            // GameKeys.Describe is handed over as the function that turns a key into display text.
            return KitKeyCapture.Create(cell, pair, well, entry, Loc.T(row.Label), GameKeys.Describe);
        }
    }
}
