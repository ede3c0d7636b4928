/*
 * Builds and keeps up to date a tab of setup rows, actions and a virtual file list, with all of
 * its state held in static fields. Build creates every widget once in top-to-bottom order and ends
 * with one Refresh. Most button handlers change config or call a service, then call Refresh.
 * Refresh re-reads Plugin.Config, PendingActions, PushPull, WorkingRootMigration and the scan
 * data, then shows, hides, retints or refills each widget. The file list is a KitList fed from
 * three parallel lists: RebuildItems fills them and BindRow reads them by index. Refresh does
 * nothing until Build has set the panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Packs;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Stitchwork.GUI.Pillars
{
    /// <summary>
    /// Overview: the home tab. Holds the migration notice, the health checks, the working
    /// folder and image editor choices, the target pack with Push/Pull, new pack and merge
    /// actions, the self-test, and a list of the scanned files and the text glossary.
    ///
    /// Build makes the shell once. Refresh redraws the text and state, rescanning files
    /// when the view is shown. RebuildItems turns the scan and the glossary search into
    /// list rows, and runs only when there is scan data this view has not drawn.
    /// </summary>
    internal static class DashboardPanel
    {
        internal const float RefreshSeconds = 0.5f;
        /// <summary>
        /// Age in seconds after which RefreshHealth re-runs the checks. It is measured on
        /// Time.realtimeSinceStartup, so a paused or slowed game does not hold it back.
        /// </summary>
        private const float HealthSeconds = 10f;

        // --- Layout ------------------------------------------------------------------

        private static KitPanel _panel;
        /// <summary>
        /// The panel's content column. Every Build step appends to it, so the build order is the
        /// on-screen order.
        /// </summary>
        private static RectTransform _col;

        // --- Options -----------------------------------------------------------------

        private static GameObject _mig, _migButtons;
        private static Text _migText;
        private static KitFold _healthFold;
        /// <summary>
        /// Whether the health fold shows its rows. The fold header toggles it, and it starts
        /// closed.
        /// </summary>
        private static bool _healthOpen;
        private static GameObject _healthRows;
        // The checks re-run every HealthSeconds. _healthSig is the last drawing's
        // signature: the rows are laid out again only when it changes.
        private static List<HealthCheck.Item> _health;
        private static string _healthSig;

        // --- Working folder ----------------------------------------------------------

        private static ChoiceRow _wf;
        /// <summary>
        /// Open state of the working-folder body. Its row toggles it, and it starts closed.
        /// </summary>
        private static bool _wfOpen;
        private static GameObject _wfBody;
        private static Text _wfPath, _wfNote, _wfRestart;
        private static InputField _wfField;
        private static KitButton _wfKeepRoot, _wfUseRoot, _wfKeepHere;
        /// <summary>
        /// The message shown under the working-folder controls, where null hides the note.
        /// UseWorkingFolder sets it from SwitchWorkingRoot, and Browse sets it when no file dialog
        /// exists.
        /// </summary>
        private static string _wfNoteText;

        // --- Image editor ------------------------------------------------------------

        private static ChoiceRow _ed;
        private static bool _edOpen;
        private static GameObject _edBody;
        private static Text _edNote, _edLaunch;
        private static InputField _edField;
        private static KitButton _edKeepDefault, _edUseDefault;
        /// <summary>
        /// The image-editor note: set when a typed path is rejected or no file dialog exists, and
        /// cleared to null on any accepted choice.
        /// </summary>
        private static string _edNoteText;

        // --- Target panel ------------------------------------------------------------

        // With no target a clickable box opens the pack list; with one, a bordered
        // box holds the pack's name and the Push/Pull actions.
        private static GameObject _tEmptyRow, _tEmpty, _tSet;
        /// <summary>
        /// The pop-up list of installed packs. BuildTargetList creates it last, so it is the
        /// column's last child and draws over the rows before it.
        /// </summary>
        private static KitPopList _tList;
        private static Image _tSetBorder, _tEmptyEdge;
        private static Text _tEmptyText, _tName, _tSummary, _tNote;
        private static KitBlip _tBlip;
        private static KitButton _push, _pullMerge, _pullReplace, _tNotNow;
        /// <summary>
        /// The name region of the set target box. It is handed to TickClose together with _tEmpty.
        /// </summary>
        private static GameObject _tOpener;

        // --- Self-test ---------------------------------------------------------------

        private static GameObject _selfTest;
        private static Text _selfTestText;

        // --- List --------------------------------------------------------------------

        public static readonly Vector2 Size = new Vector2(440f, 880f);

        /// <summary>
        /// One line of loader counts, rewritten on every Refresh.
        /// </summary>
        private static Text _summary;
        private static KitList _files;

        // The section rows and the glossary are folds inside the list.
        private static bool _glossaryOpen;
        /// <summary>
        /// Keys into DashboardPillar._scannedFiles. An item's Section is an index into this array,
        /// and SectionOpen and SectionTitle follow the same order.
        /// </summary>
        private static readonly string[] SectionKeys =
        {
            "sprites", "t2d", "sounds", "videos", "text",
        };
        // The sprites and the T2D sections start open; the rest start closed.
        private static readonly bool[] SectionOpen = { true, true, false, false, false };
        /// <summary>
        /// The listener maps null to "", so the filter can test Length directly.
        /// </summary>
        private static string _glossarySearch = "";
        /// <summary>
        /// A hidden label kept only to measure wrapped text heights for glossary rows.
        /// </summary>
        private static Text _measure;

        /// <summary>
        /// Row kinds handed to KitList. MakeRow builds one shape per kind, and BindRow fills it.
        /// </summary>
        private const int KindHeader = 0, KindFile = 1, KindSearch = 2, KindTerm = 3;
        private const int KindGlossaryHeader = 4; // only a data kind: it shares the header row shape

        /// <summary>
        /// A clickable settings row with an icon, a label, a right-aligned value, a tooltip, a blip
        /// cue and a turning chevron. The working-folder and image-editor rows are both built from
        /// it.
        /// </summary>
        private sealed class ChoiceRow
        {
            private Image _border, _dashes, _chevron;
            private Text _value;
            private KitTip _tip;
            private KitBlip _blip;
            private KitValue _turn;
            /// <summary>
            /// The last open state passed to Set, so the chevron animates only on a change.
            /// </summary>
            private bool _open;

            /// <summary>
            /// Builds the row under parent and wires onClick to the whole row. Set must be called
            /// afterwards to give it text, colours and state.
            /// </summary>
            public static ChoiceRow Create(Transform parent, string name, string icon,
                                           string label, Action onClick)
            {
                var c = new ChoiceRow();

                var root = FabricUI.CreateHorizontalGroup(parent, name, HealthSeconds,
                    new RectOffset(FabricUI.SI(12f), FabricUI.SI(12f), 0, 0));
                FabricUI.AddLayout(root, -1, FabricUI.S(44f), -1f, FabricUI.S(44f));

                var surface = root.AddComponent<Image>();
                surface.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(6f), FabricUI.SI(16f));
                surface.type = Image.Type.Sliced;
                surface.color = GUIHelper.ColSurface1;

                // Kept so Set can hide it while the dashes show, or turn it to the danger colour.
                c._border = FabricUI.AddBorder(root, GUIHelper.ColBorderHi, 6, 1);

                // The dashed frame replaces the border while the choice is open.
                var dashRect = new GameObject("Dashes", typeof(RectTransform));
                dashRect.transform.SetParent(root.transform, false);
                // The frame is outside the layout and stretched to the row's edges, so it overlays
                // the row without taking a slot in the horizontal group.
                FabricUI.AddLayout(dashRect, ignoreLayout: true);
                FabricUI.SetStretch((RectTransform)dashRect.transform, 0f, 0f, 0f, 0f);
                c._dashes = dashRect.AddComponent<Image>();
                c._dashes.sprite = KitAssets.Frame("stitch-frame");
                c._dashes.type = Image.Type.Tiled;
                c._dashes.pixelsPerUnitMultiplier = KitAssets.FrameMultiplier;
                c._dashes.color = GUIHelper.ColAccent;
                // It is not a raycast target, so clicks pass through it to the row's KitClickable.
                c._dashes.raycastTarget = false;
                // It starts hidden. Set turns it on only for the Open state.
                c._dashes.enabled = false;

                c._blip = KitBlip.Create(root.transform);
                // The cue stays hidden until Set asks for it.
                c._blip.gameObject.SetActive(false);

                KitHover.Attach(root);
                // The whole row is the click target, so a click on the label, the value or the
                // chevron toggles the row alike.
                root.AddComponent<KitClickable>().Click = onClick;
                c._tip = KitTip.Set(root, "");

                KitParts.Icon(root.transform, icon, GUIHelper.ColMuted, 16f);
                KitParts.Label(root.transform, label, 16, GUIHelper.ColText);

                // The value text starts empty; Set fills it on each Refresh.
                c._value = KitParts.Label(root.transform, "", 14, GUIHelper.ColMuted);
                c._value.alignment = TextAnchor.MiddleRight;
                KitParts.Clip(c._value);
                FabricUI.AddLayout(c._value.gameObject, 0f, -1, -1, -1, 1);

                // The chevron turns to show whether the row is open.
                c._chevron = KitParts.Icon(root.transform, "chevron-down", GUIHelper.ColMuted, 16f);
                var chev = c._chevron.rectTransform;
                // A tweened value from 0 to 1 maps to a turn from 0 to 180 degrees. The closure
                // checks chev so that a destroyed icon is skipped.
                c._turn = new KitValue(0f, v =>
                {
                    if (chev) chev.localEulerAngles = new Vector3(0f, 0f, 180f * v);
                });
                return c;
            }

            /// <summary>
            /// Redraws the row from state. Refresh calls it on every pass, so the blip and the
            /// chevron only change when their input changes.
            /// </summary>
            public void Set(string value, Color valueColor, string tip,
                            PendingActions.Choice state, bool open, bool blip)
            {
                var w = _value.rectTransform.rect.width;
                // Before layout has run, the rect width is 0. In that case Fit is skipped and the
                // plain text is set; the next Refresh fits it once a real width exists.
                if (w > 1f) KitText.Fit(_value, value, w); else _value.text = value;
                _value.color = valueColor;

                // Open lights the row's dashes; Broken turns the border to danger.
                var open3 = state == PendingActions.Choice.Open && _dashes.sprite != null;
                // Example: state Open with the frame sprite loaded turns the dashes on and the
                // border off. If the sprite failed to load, the border stays, so the row always
                // keeps a frame.
                _dashes.enabled = open3;
                _border.enabled = !open3;
                _border.color = state == PendingActions.Choice.Broken
                    ? GUIHelper.ColDanger : GUIHelper.ColBorderHi;

                // SetActive is called only on a change.
                if (_blip.gameObject.activeSelf != blip) _blip.gameObject.SetActive(blip);
                _tip.Text = tip;

                // Turn only when the state changed: Refresh re-runs on every scan.
                if (open != _open) _turn.To(open ? 1f : 0f, 0.12f, KitEase.Out);
                _open = open;
            }
        }

        /// <summary>
        /// Creates the whole tab once for the given panel. It must run before Refresh, which
        /// returns at once while _panel is null.
        /// </summary>
        public static void Build(KitPanel panel)
        {
            _panel = panel;
            _col = panel.Content;

            // KitColumnLayout is set up through its HorizontalOrVerticalLayoutGroup base.
            var layout = (HorizontalOrVerticalLayoutGroup)_col.gameObject.AddComponent<KitColumnLayout>();
            layout.spacing = FabricUI.S(12f);
            // Children take the full width but only their preferred height, so the sections stack
            // at their natural size.
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            // A heading, then the panel's own help.
            _healthSig = null;
            // Together with the null health signature, this forgets what an earlier shell drew.
            // The health rows are laid out again, and the first Refresh rebuilds the file list
            // unless the scan time happens to equal -1.
            _scanSeen = -1f;
            DevHub.PanelHelp(panel, _col, 0);
            BuildMigration();
            BuildHealth();
            FabricUI.CreateSeparator(_col, "Separator");
            BuildWorkingFolder();
            BuildImageEditor();
            FabricUI.CreateSeparator(_col, "Separator");
            BuildTarget();
            BuildNewPack();
            BuildMerge();
            FabricUI.CreateSeparator(_col, "Separator");
            BuildSelfTest();

            _summary = KitParts.Label(_col, "", 14, GUIHelper.ColMuted);
            BuildActions();
            BuildFiles();
            // Built last so the pop list is the column's last child and draws over every row above
            // it.
            BuildTargetList();

            // The driver is added only after every widget exists, and the closing Refresh fills in
            // all the text and state.
            panel.gameObject.AddComponent<DashboardDriver>();
            Refresh();
        }

        // --- Migration ----------------------------------------------------------------

        private static void BuildMigration()
        {
            // The well holds the migration warning, its two buttons and, later, the progress or
            // result line.
            _mig = KitWell.Create(_col, "Migration", 8f, HealthSeconds);
            _migText = KitParts.Label(_mig.transform, "", 14, GUIHelper.ColWarn);

            _migButtons = KitParts.Row(_mig.transform, "MigrationButtons").gameObject;
            // Refresh runs right after MigrateNow, so the well redraws from the new migration
            // state.
            KitButton.Create(_migButtons.transform, "Migrate", Loc.T("Migrate now"), () =>
            {
                WorkingRootMigration.MigrateNow();
                Refresh();
            }, KitVariant.Primary);
            KitButton.Create(_migButtons.transform, "OpenOld", Loc.T("Open old folder"), () =>
                IOUtil.OpenPath(Plugin.InstallPath));
        }

        // --- Health -------------------------------------------------------------------

        private static void BuildHealth()
        {
            var well = FabricUI.CreateVerticalGroup(_col, "Health", 4f);
            // The header flips _healthOpen and redraws. Opening lays out the rows if the signature
            // changed since the last drawing.
            _healthFold = KitFold.Create(well.transform, "HealthFold",
                () => { _healthOpen = !_healthOpen; Refresh(); });
            _healthFold.PanelStyle();
            // Filled by RefreshHealth, one row per check, and shown only while the fold is open.
            _healthRows = FabricUI.CreateVerticalGroup(well.transform, "HealthRows", 4f);
        }

        /// <summary>
        /// Ok maps to the confirm colour and Warn to the warn colour. Any other status is muted.
        /// </summary>
        private static Color StatusColor(HealthCheck.Status s)
        {
            switch (s)
            {
                case HealthCheck.Status.Ok: return GUIHelper.ColConfirm;
                case HealthCheck.Status.Warn: return GUIHelper.ColWarn;
                default: return GUIHelper.ColMuted;
            }
        }

        // --- Working folder ------------------------------------------------------------

        private static void BuildWorkingFolder()
        {
            var container = FabricUI.CreateVerticalGroup(_col, "WorkingFolder", 8f);

            // Clicking the row only flips _wfOpen; Refresh then shows or hides the body.
            _wf = ChoiceRow.Create(container.transform, "WorkingFolderRow",
                "folder", Loc.T("Working folder"),
                () => { _wfOpen = !_wfOpen; Refresh(); });

            _wfBody = FabricUI.CreateVerticalGroup(container.transform, "WorkingFolderBody", 8f);

            _wfPath = KitParts.Label(_wfBody.transform, "", 13, GUIHelper.ColText);
            KitParts.Label(_wfBody.transform,
                Loc.T("Your Sprites, Sounds and Text are read from here, and Dumps are written here. The game root sits beside the game install, where mod-manager updates never reach."),
                14, GUIHelper.ColMuted);

            // Refresh decides which of these is visible from the current state.
            var behind = KitParts.Row(_wfBody.transform, "WorkingFolderActions");
            // Keep and Use both adopt the default root by passing "". RefreshWorkingFolder shows
            // exactly one of the two.
            _wfKeepRoot = KitButton.Create(behind, "KeepRoot", Loc.T("Keep game root (recommended)"),
                () => UseWorkingFolder(""), // adopt the default
                KitVariant.Primary);
            _wfUseRoot = KitButton.Create(behind, "UseRoot", Loc.T("Use game root (recommended)"),
                () => UseWorkingFolder(""));
            // Accepts the install-folder fallback: it marks the fallback kept and confirmed
            // without switching roots. With no config, only the Refresh happens.
            _wfKeepHere = KitButton.Create(behind, "KeepHere", Loc.T("Keep it here"), () =>
            {
                if (Plugin.Config != null)
                {
                    Plugin.Config.WorkingFolderFallbackKept = true;
                    Plugin.Config.WorkingFolderConfirmed = true;
                }
                Refresh();
            }, KitVariant.Primary);

            var setRow = KitParts.Row(_wfBody.transform, "WorkingFolderSet");
            _wfField = KitParts.Field(setRow, "WorkingFolderField",
                Loc.T("Custom folder path"), Plugin.Config?.WorkingRootPath ?? "");
            // Only an empty value, meaning back to the default, or a rooted path is passed on. A
            // relative path such as Mods/Work is not.
            Action commit = () =>
            {
                var raw = (_wfField.text ?? "").Trim();
                if (raw.Length == 0 || Path.IsPathRooted(raw)) UseWorkingFolder(raw);
                else Refresh(); // refused: put the stored value back
            };
            // The typed path commits on Set or Enter, not on every keystroke.
            KitButton.Create(setRow, "Set", Loc.T("Set"), commit);
            // Enter runs the same commit as the Set button.
            KitParts.OnEnter(_wfField, commit);
            KitButton.Create(setRow, "Browse", Loc.T("Browse…"), () =>
            {
                // Only a chosen, rooted folder switches the root. A cancel just refreshes, and
                // Unavailable leaves a note asking for a pasted path.
                var pick = NativeFileDialog.TryPickFolder(
                    Loc.T("Choose the working folder"), out var picked);
                if (pick == NativeFileDialog.PickResult.Chosen && Path.IsPathRooted(picked))
                {
                    UseWorkingFolder(picked);
                    return;
                }
                if (pick == NativeFileDialog.PickResult.Unavailable)
                    _wfNoteText = Loc.T("No file dialog on this system. Paste the path instead. (Linux: install zenity or kdialog.)");
                Refresh();
            });
            // Opens Plugin.BasePath, the folder in use, not the text in the field.
            KitButton.Create(setRow, "Open", "", () => IOUtil.OpenPath(Plugin.BasePath),
                KitVariant.Default, KitSize.IconSmall, "folder", Loc.T("Open folder"));

            _wfNote = KitParts.Label(_wfBody.transform, "", 14, GUIHelper.ColWarn);
            // RefreshWorkingFolder shows this line only while the configured root differs from the
            // one in use.
            _wfRestart = KitParts.Label(_wfBody.transform,
                Loc.T("Takes effect on the next game launch."), 14, GUIHelper.ColWarn);
        }

        // "" adopts the default root. A non-null note from SwitchWorkingRoot means the
        // switch was refused.
        private static void UseWorkingFolder(string path)
        {
            // Without a config nothing happens, not even a Refresh.
            if (Plugin.Config == null) return;
            _wfNoteText = Plugin.SwitchWorkingRoot(path);
            // On success the choice is marked confirmed, and the field shows the accepted path,
            // which is "" for the default.
            if (_wfNoteText == null)
            {
                Plugin.Config.WorkingFolderConfirmed = true;
                _wfField.text = path;
            }
            Refresh();
        }

        // --- Image editor ---------------------------------------------------------------

        private static void BuildImageEditor()
        {
            var container = FabricUI.CreateVerticalGroup(_col, "ImageEditor", 8f);

            _ed = ChoiceRow.Create(container.transform, "ImageEditorRow",
                "pencil", Loc.T("Image editor"),
                () => { _edOpen = !_edOpen; Refresh(); });

            _edBody = FabricUI.CreateVerticalGroup(container.transform, "ImageEditorBody", 8f);

            KitParts.Label(_edBody.transform,
                Loc.T("Every Edit button opens its PNG in this program. Saving there reloads it in game."),
                14, GUIHelper.ColMuted);

            var setRow = KitParts.Row(_edBody.transform, "ImageEditorSet");
            // The field starts with the stored editor path, trimmed.
            _edField = KitParts.Field(setRow, "ImageEditorField",
                Loc.T("Program path (.exe)"), (Plugin.Config?.ExternalImageEditor ?? "").Trim());
            Action commit = () =>
            {
                // Spaces are trimmed first, then surrounding double quotes, so a pasted
                // "C:\Tools\paint.exe" with its quotes becomes C:\Tools\paint.exe.
                var raw = (_edField.text ?? "").Trim().Trim('"');
                // Empty means the system default. It is stored as "" and counts as a confirmed
                // choice.
                if (raw.Length == 0)
                {
                    if (Plugin.Config != null)
                    {
                        Plugin.Config.ExternalImageEditor = "";
                        Plugin.Config.ImageEditorConfirmed = true;
                    }
                    _edNoteText = null;
                }
                else if (Path.IsPathRooted(raw) && IOUtil.IsEditorPath(raw))
                {
                    // The path must be rooted and accepted by IsEditorPath. It is then stored and
                    // confirmed. Anything else leaves the config untouched and shows the note
                    // below.
                    if (Plugin.Config != null)
                    {
                        Plugin.Config.ExternalImageEditor = raw;
                        Plugin.Config.ImageEditorConfirmed = true;
                    }
                    _edField.text = raw;
                    _edNoteText = null;
                }
                else
                    _edNoteText = Loc.T("Not found. Paste the full path to the program: the .exe on Windows, the .app on macOS, the binary on Linux.");
                Refresh();
            };
            // Same as the working folder's field: it commits on Set or Enter.
            KitButton.Create(setRow, "Set", Loc.T("Set"), commit);
            KitParts.OnEnter(_edField, commit);
            KitButton.Create(setRow, "Browse", Loc.T("Browse…"), () =>
            {
                // The filter uses the null-separated form: description, then pattern, for each
                // entry, ended by a double null.
                var filter = Loc.T("Programs") + " (*.exe)\0*.exe\0" +
                             Loc.T("All files") + " (*.*)\0*.*\0\0";
                var pick = NativeFileDialog.TryPickFile(
                    Loc.T("Choose the image editor"), filter, out var picked);
                // A chosen file is stored only if IsEditorPath accepts it. A cancel or a rejected
                // pick leaves the config and the note as they were. This check does not require a
                // rooted path.
                if (pick == NativeFileDialog.PickResult.Chosen && IOUtil.IsEditorPath(picked))
                {
                    if (Plugin.Config != null)
                    {
                        Plugin.Config.ExternalImageEditor = picked;
                        Plugin.Config.ImageEditorConfirmed = true;
                    }
                    _edField.text = picked;
                    _edNoteText = null;
                }
                else if (pick == NativeFileDialog.PickResult.Unavailable)
                {
                    _edNoteText = Loc.T("No file dialog on this system. Paste the path instead. (Linux: install zenity or kdialog.)");
                }
                Refresh();
            });

            var behind = KitParts.Row(_edBody.transform, "ImageEditorDefault");
            // Keep and Use both run UseDefault. RefreshImageEditor shows Keep while the choice is
            // open and Use once it is made.
            _edKeepDefault = KitButton.Create(behind, "KeepDefault", Loc.T("Keep system default"), UseDefault,
                KitVariant.Primary);
            _edUseDefault = KitButton.Create(behind, "UseDefault", Loc.T("Use system default"),
                UseDefault, KitVariant.Quiet);

            _edNote = KitParts.Label(_edBody.transform, "", 14, GUIHelper.ColWarn);
            _edLaunch = KitParts.Label(_edBody.transform, "", 14, GUIHelper.ColWarn);
        }

        /// <summary>
        /// Stores "" so Edit falls back to the system's .png handler, marks the choice confirmed,
        /// and clears the field and the note.
        /// </summary>
        private static void UseDefault()
        {
            if (Plugin.Config != null)
            {
                Plugin.Config.ExternalImageEditor = "";
                Plugin.Config.ImageEditorConfirmed = true;
            }
            _edField.text = "";
            _edNoteText = null;
            Refresh();
        }

        // --- Target panel ---------------------------------------------------------------

        private static void BuildTarget()
        {
            // No target: the whole box is a button that opens the pack list.
            _tEmptyRow = KitParts.Row(_col, "TargetEmptyRow").gameObject;
            // The empty-state box that sits in the row beside the Not now button.
            _tEmpty = new GameObject("TargetEmpty", typeof(RectTransform));
            _tEmpty.transform.SetParent(_tEmptyRow.transform, false);
            var empty = _tEmpty;
            FabricUI.AddLayout(empty, 0f, FabricUI.S(64f), -1f, FabricUI.S(64f), 1f);

            // Transparent background, the whole box clickable. The stitched edge comes
            // from the frame atlas and is hidden when the atlas is missing.
            var emptyBg = _tEmpty.AddComponent<Image>();
            emptyBg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(6f), FabricUI.SI(16f));
            emptyBg.type = Image.Type.Sliced;
            // The Image is fully transparent but still receives raycasts, which gives the box its
            // clickable and hoverable area.
            emptyBg.color = Color.clear;
            KitHover.Attach(_tEmpty);

            // A click opens or closes the pack list.
            _tEmpty.AddComponent<KitClickable>().Click = ToggleList;

            var edge = new GameObject("Edge", typeof(RectTransform));
            edge.transform.SetParent(_tEmpty.transform, false);
            _tEmptyEdge = edge.AddComponent<Image>();
            _tEmptyEdge.sprite = KitAssets.Frame("stitch-frame");
            _tEmptyEdge.type = Image.Type.Tiled;
            _tEmptyEdge.pixelsPerUnitMultiplier = KitAssets.FrameMultiplier;
            _tEmptyEdge.raycastTarget = false;
            // Without the atlas sprite the edge is disabled, so the box shows only its text.
            if (_tEmptyEdge.sprite == null) _tEmptyEdge.enabled = false;
            FabricUI.SetStretch((RectTransform)edge.transform, 0f, 0f, 0f, 0f);

            // One label for both empty states.
            _tEmptyText = KitParts.Label(_tEmpty.transform, "", 16, GUIHelper.ColMuted);
            _tEmptyText.alignment = TextAnchor.MiddleCenter;
            FabricUI.SetStretch(_tEmptyText.rectTransform,
                FabricUI.S(12f), FabricUI.S(12f), FabricUI.S(6f), FabricUI.S(6f));

            // RefreshTarget shows the cue only when the target row is the one picked for the blip.
            _tBlip = KitBlip.Create(_tEmpty.transform);

            // Beside the box: skips the choice for now.
            _tNotNow = KitButton.Create(_tEmptyRow.transform, "NotNow",
                Loc.T("Not now"), () =>
            {
                // Marks the target choice as skipped, closes the list and redraws. The flag is
                // written only when a config exists.
                if (Plugin.Config != null) Plugin.Config.TargetPackSkipped = true;
                _tList.IsOpen = false;
                Refresh();
            }, KitVariant.Ghost, tooltip: Loc.T("Push and Pull stay off until you pick a pack."));

            // With a target: a bordered box holding the name and the Push/Pull row.
            _tSet = FabricUI.CreateVerticalGroup(_col, "TargetSet", HealthSeconds,
                new RectOffset(FabricUI.SI(14f), FabricUI.SI(14f), FabricUI.SI(12f), FabricUI.SI(12f)));
            // The surface is not a raycast target. Clicks go to the opener and the buttons inside
            // it.
            var setSurface = _tSet.AddComponent<Image>();
            setSurface.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(6f), FabricUI.SI(16f));
            setSurface.type = Image.Type.Sliced;
            setSurface.color = GUIHelper.ColSurface1;
            setSurface.raycastTarget = false;
            _tSetBorder = FabricUI.AddBorder(_tSet, GUIHelper.ColBorderHi, 6);
            var tName = KitParts.Row(_tSet.transform, "TargetName");
            KitParts.Label(tName, Loc.T("Target pack:"), 14, GUIHelper.ColMuted, false);

            // Opener returns the region and hands back its name label through _tName, which
            // RefreshTarget fits.
            _tOpener = Opener(tName, out _tName);

            // Clearing goes through PushPull.SetTarget(null) and also closes the list.
            KitButton.Create(tName, "Clear", "", () =>
            {
                PushPull.SetTarget(null);
                _tList.IsOpen = false;
                Refresh();
            }, KitVariant.Ghost, KitSize.IconSmall, "x", Loc.T("Clear target pack"));

            var bTarget = KitParts.Row(_tSet.transform, "TargetActions");

            // After a push or a pull, the scan time is set below zero, so the Refresh that follows
            // calls EnsureScanned.
            _push = KitButton.Create(bTarget, "Push", Loc.T("Push"), () =>
            {
                PushPull.Push();
                DashboardPillar._lastScanTime = -999f;
                Refresh();
            });

            _pullMerge = KitButton.Create(bTarget, "PullMerge", Loc.T("Pull (merge)"), () =>
            {
                PushPull.Pull(false);
                DashboardPillar._lastScanTime = -999f;
                Refresh();
            });

            // No plain click action is given. The replace is handed to Arm along with a confirm
            // label and 3f, so it runs only through the armed button.
            _pullReplace = KitButton.Create(bTarget, "PullReplace", Loc.T("Pull (replace)"),
                null, KitVariant.Danger, tooltip: Loc.T("Overwrites the working folder with the pack's files"));
            _pullReplace.Arm(Loc.T("Click to replace"), 3f, () =>
            {
                PushPull.Pull(true);
                DashboardPillar._lastScanTime = -999f;
                Refresh();
            });

            // Push and Pull (merge) get a share of 1 each and Pull (replace) 1.3, so the longer
            // replace label gets more of the row.
            KitParts.Share(_push, 1f);
            KitParts.Share(_pullMerge, 1f);
            KitParts.Share(_pullReplace, 1.3f);

            // RefreshTarget fills both lines and shows each one only when it has text.
            _tNote = KitParts.Label(_tSet.transform, "", 14, GUIHelper.ColMuted);
            _tSummary = KitParts.Label(_tSet.transform, "", 14, GUIHelper.ColFaint);
        }

        // The name region that opens the pack list; its fill shows on hover.
        private static GameObject Opener(Transform parent, out Text name)
        {
            var opener = FabricUI.CreateHorizontalGroup(parent, "Opener", 6f,
                new RectOffset(FabricUI.SI(8f), FabricUI.SI(6f), 0, 0));
            FabricUI.AddLayout(opener, 0f, FabricUI.S(28f), -1f, FabricUI.S(28f), 1f);

            var bg = opener.AddComponent<Image>();
            bg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(4f), FabricUI.SI(12f));
            bg.type = Image.Type.Sliced;
            bg.color = Color.clear;

            var border = FabricUI.AddBorder(opener, Color.clear, 4);

            var click = opener.AddComponent<KitClickable>();
            click.Click = ToggleList;
            // While hovered, the region shows a fill and a border at 0.9 alpha. At rest both are
            // clear, so only the name and the chevron show.
            click.Hover = on =>
            {
                bg.color = on
                    ? new Color(GUIHelper.ColSurface2.r, GUIHelper.ColSurface2.g, GUIHelper.ColSurface2.b, 0.9f)
                    : Color.clear;
                border.color = on
                    ? new Color(GUIHelper.ColBorderHi.r, GUIHelper.ColBorderHi.g, GUIHelper.ColBorderHi.b, 0.9f)
                    : Color.clear;
            };
            // The tip has no text, only a click hint.
            KitTip.Set(opener, null, new KitHint(Loc.T("Change"), KitInput.Click));

            // Returned through out so RefreshTarget can fit the pack's name line to the region.
            name = KitParts.Label(opener.transform, "", 16, GUIHelper.ColText, false);
            KitParts.Clip(name);
            FabricUI.AddLayout(name.gameObject, 0f, -1f, -1f, -1f, 1f);

            KitParts.Icon(opener.transform, "chevron-down", GUIHelper.ColMuted, 16f);
            return opener;
        }

        private static void BuildTargetList()
        {
            _tList = KitPopList.Create(_col, "TargetList");
        }

        // --- New pack --------------------------------------------------------------------

        private static void BuildNewPack()
        {
            var row = KitParts.Row(_col, "NewPackRow");

            // The creator name the new pack's pack.json carries as author, remembered
            // in the config.
            var creator = KitParts.Field(row, "CreatorName",
                Loc.T("Your creator name"), Plugin.Config?.CreatorName ?? "");
            // Stored trimmed when editing ends, not on every keystroke. MakePack can also fill it
            // from the dialog's author.
            creator.onEndEdit.AddListener(t => { if (Plugin.Config != null) Plugin.Config.CreatorName = (t ?? "").Trim(); });
            KitTip.Set(creator.gameObject, Loc.T("New pack writes it into pack.json as the author."));

            // The dialog opens with no error, an empty name and the remembered creator name as the
            // author.
            KitButton.Create(row, "NewPack", Loc.T("New pack"), () => NewPackDialog(null, "", Plugin.Config?.CreatorName ?? ""), icon: "plus", tooltip: null);
        }

        /// <summary>
        /// Shows the new-pack dialog. A non-null error is placed above the help, and name and
        /// author refill the inputs, so a failed attempt keeps what was typed.
        /// </summary>
        private static void NewPackDialog(string error, string name, string author)
        {
            var nameIn = new KitDialog.TextInput { Label = Loc.T("Pack name"), Placeholder = Loc.T("Crystal Hornet"), Value = name };
            var authorIn = new KitDialog.TextInput { Label = Loc.T("Author"), Placeholder = Loc.T("Your creator name"), Value = author };
            var where = Path.DirectorySeparatorChar;
            // Builds the folder preview. Example: a packs root of D:\Packs\ with \ as the
            // separator becomes D:\Packs\<pack name>\Stitchwork once the trailing separator is
            // trimmed.
            var layout = PackLayout.GlobalPacksRoot.TrimEnd(where, Path.AltDirectorySeparatorChar)
                         + where + Loc.T("<pack name>") + where + "Stitchwork";
            var detail = string.Format(Loc.T("Stitchwork makes {0} with a pack.json in it, and Push sends your work there. The pack starts at version 0.1.0: change the version in pack.json when you make updates. For a picture on the pack's card, put a cover.png beside pack.json; 1280 × 400 is the best size."), layout);
            // Two line breaks keep the error apart from the help text.
            if (error != null) detail = error + "\n\n" + detail;

            KitDialog.Show(Loc.T("New pack"), detail, new[]
            {
                new KitDialog.Option
                {
                    Title = Loc.T("Make the pack"),
                    Detail = Loc.T("It becomes the target pack. In the Pack Manager it starts off, as every new pack does."),
                    Run = () => MakePack(nameIn.Value, authorIn.Value),
                },
            }, Loc.T("Make the pack"), inputs: new[] { nameIn, authorIn });
        }

        private static void MakePack(string name, string author)
        {
            // A null directory means failure. The dialog is shown again with the error and the
            // same name and author.
            var dir = PackCreator.Create(name, author, out var error);
            if (dir == null) { NewPackDialog(error, name, author); return; }

            // The author becomes the remembered creator name only when none is set yet and the
            // author is not blank.
            if (Plugin.Config != null && string.IsNullOrWhiteSpace(Plugin.Config.CreatorName)
                && !string.IsNullOrWhiteSpace(author))
                Plugin.Config.CreatorName = author.Trim();

            // Rescan now so the new pack can be selected as the target right away.
            CanvasPackManager.RescanStaged(false);

            // The new pack is looked up by path after the rescan. If no pack matches, the target
            // stays as it was.
            var info = PackManager.AllPacks.FirstOrDefault(p => IOUtil.SamePath(p.Path, dir));
            if (info != null) PushPull.SetTarget(info);
            Refresh();
        }

        // --- Merge packs ------------------------------------------------------------------

        private static void BuildMerge()
        {
            // The note fills the row to the left of the button.
            var row = KitParts.Row(_col, "Merge");
            FabricUI.AddLayout(KitParts.Label(row, Loc.T("Turn conditional packs into one pack with sets."),
                14, GUIHelper.ColMuted).gameObject, 0f, -1f, -1f, -1f, 1f);
            // The button opens CanvasPackManager's merge flow directly.
            KitButton.Create(row, "MergePacks", Loc.T("Merge packs…"), CanvasPackManager.ShowMerge, icon: "package", tooltip: Loc.T("Each chosen pack becomes a set of a new pack"));
        }

        // --- Self-test --------------------------------------------------------------------

        private static void BuildSelfTest()
        {
            // Refresh shows this group only in dev mode.
            _selfTest = FabricUI.CreateVerticalGroup(_col, "SelfTest", 6f);
            KitButton.Create(KitParts.Row(_selfTest.transform, "SelfTestRow"), "Run",
                Loc.T("Run pipeline self-test"), () =>
            {
                // Refresh runs after the test so the label shows PipelineSelfTest.LastSummary.
                PipelineSelfTest.Run();
                Refresh();
            });
            _selfTestText = KitParts.Label(_selfTest.transform, "", 14, GUIHelper.ColMuted);
        }

        // --- Actions ----------------------------------------------------------------------

        private static void BuildActions()
        {
            var actions = KitParts.Row(_col, "Actions");

            var rescan = KitButton.Create(actions, "Rescan", Loc.T("Refresh File Scan"), () =>
            {
                // This uses the same trigger as Push and Pull: a negative scan time makes Refresh
                // call EnsureScanned.
                DashboardPillar._lastScanTime = -999f;
                Refresh();
            });

            // Only sets the two SpriteFileWatcher flags and does not call Refresh.
            var reload = KitButton.Create(actions, "Reload", Loc.T("Reload Sprites"), () =>
            {
                SpriteFileWatcher.ReloadSprites = true;
                SpriteFileWatcher.ReloadT2DSprites = true;
            });

            KitParts.Share(rescan, 1f);
            KitParts.Share(reload, 1f);
        }

        // --- Browse --------------------------------------------------------------------------

        // The scanned files by section, then the glossary of text keys. The sections
        // are KitFold headers inside the list; closed sections say how many.
        private static void BuildFiles()
        {
            // KitList builds rows by kind through MakeRow and fills them by index through BindRow.
            _files = KitList.Create(_col, "Files", MakeRow, BindRow);

            // A hidden label used to measure how tall a glossary term's text wraps.
            _measure = KitParts.Label(_files.transform, "", 13, Color.clear);
            // The label sits outside the layout and stays inactive, so it never takes space or
            // shows. Measure switches it on only briefly.
            FabricUI.AddLayout(_measure.gameObject, ignoreLayout: true);
            _measure.gameObject.SetActive(false);
        }

        /// <summary>
        /// One list entry. Only the fields its Kind needs are set: Section for section headers and
        /// files, File for files, Term for terms.
        /// </summary>
        private struct Item
        {
            public int Kind;            // 0 section header, 1 file, 2 search, 3 term, 4 glossary header
            public int Section;
            public DashboardPillar.FileEntry File;
            public KeyValuePair<string, string> Term;
        }

        /// <summary>
        /// The scan time of the data last turned into rows. Refresh rebuilds when
        /// DashboardPillar._lastScanTime differs from it.
        /// </summary>
        private static float _scanSeen = -1f;
        /// <summary>
        /// _items, _kinds and _heights are parallel, so entry i of each describes row i. KitList
        /// receives only the kinds and heights, and BindRow reads _items[i].
        /// </summary>
        private static readonly List<Item> _items = new List<Item>();
        private static readonly List<int> _kinds = new List<int>();
        private static readonly List<float> _heights = new List<float>();

        // The full rebuild, run when there is scan data this view has not drawn.
        private static void RebuildItems()
        {
            // The scan time is recorded first, so a Refresh during or after the rebuild does not
            // start another one for the same data.
            _scanSeen = DashboardPillar._lastScanTime;
            _items.Clear();
            _kinds.Clear();
            _heights.Clear();

            var dict = DashboardPillar._scannedFiles;
            for (var s = 0; s < SectionKeys.Length; s++)
            {
                // A section whose key is missing from the scan gets no header. A present but empty
                // section still gets a header, and BindRow shows its count as 0.
                if (dict == null || !dict.TryGetValue(SectionKeys[s], out var entries)) continue;
                Add(new Item { Kind = KindHeader, Section = s }, FabricUI.S(30f));
                // A closed section adds only its header.
                if (SectionOpen[s])
                    foreach (var f in entries)
                        Add(new Item { Kind = KindFile, Section = s, File = f }, FabricUI.S(26f));
            }

            // Every text key the game ships, filtered by the search.
            var glossary = Loc.Glossary;
            // The glossary header appears only when the glossary has at least one term.
            if (glossary.Count > 0)
            {
                Add(new Item { Kind = KindGlossaryHeader }, FabricUI.S(30f));
                if (_glossaryOpen)
                {
                    Add(new Item { Kind = KindSearch }, FabricUI.S(40f));
                    // Width for the wrapped value text. 174 is the 150 key column plus 8 left
                    // padding, 8 right padding and 8 spacing in the term row.
                    var w = _files.Scroll.viewport.rect.width - FabricUI.S(174f);
                    foreach (var term in glossary)
                    {
                        // Case-insensitive substring match on the key or the value. An empty
                        // search keeps every term. Example: the search horn matches a key
                        // HORNET_NAME.
                        if (_glossarySearch.Length > 0
                            && term.Key.IndexOf(_glossarySearch, StringComparison.OrdinalIgnoreCase) < 0
                            && term.Value.IndexOf(_glossarySearch, StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        // Row height is the wrapped value height plus 8, from the term row's 4 top
                        // and 4 bottom padding, and never less than 24.
                        Add(new Item { Kind = KindTerm, Term = term },
                            Mathf.Max(FabricUI.S(24f), Measure(term.Value, w) + FabricUI.S(8f)));
                    }
                }
            }
            // Hands KitList the new kinds and heights. BindRow then reads the matching _items
            // entries.
            _files.SetItems(_kinds, _heights);
        }

        /// <summary>
        /// Appends to all three lists together, keeping them the same length. A glossary header
        /// goes to KitList as KindHeader so it reuses the fold row shape, while _items keeps kind 4
        /// so BindRow binds it differently.
        /// </summary>
        private static void Add(Item it, float height)
        {
            _items.Add(it);
            _kinds.Add(it.Kind == KindGlossaryHeader ? KindHeader : it.Kind);
            _heights.Add(height);
        }

        // The wrapped height of a term's text at the given width.
        private static float Measure(string s, float width)
        {
            // The label is active only for this read. preferredHeight is taken at the given width,
            // never less than 80 scaled, with a height of 0, and the label is then hidden again.
            _measure.gameObject.SetActive(true);
            _measure.rectTransform.sizeDelta = new Vector2(Mathf.Max(FabricUI.S(80f), width), 0f);
            _measure.text = s;
            var h = _measure.preferredHeight;
            _measure.gameObject.SetActive(false);
            return h;
        }

        /// <summary>
        /// Builds an empty row of one kind for BindRow to fill. Kind 4 never arrives here because
        /// Add maps it to 0, and every kind other than 0, 1 and 2 gets the term shape.
        /// </summary>
        private static RectTransform MakeRow(int kind, Transform parent)
        {
            switch (kind)
            {
                case KindHeader:
                {
                    var fold = KitFold.Create(parent, "Fold", null);
                    fold.PanelStyle();
                    // FoldRef stores the fold on its root so BindRow can find it from the row.
                    fold.Root.AddComponent<FoldRef>().Fold = fold;
                    return (RectTransform)fold.Root.transform;
                }
                case KindFile:
                {
                    var row = FabricUI.CreateHorizontalGroup(parent, "File", 6f,
                        new RectOffset(FabricUI.SI(8f), FabricUI.SI(8f), 0, 0));
                    var name = KitParts.Label(row.transform, "", 14, GUIHelper.ColText, false);
                    // BindRow finds these children by the names Name and Word.
                    name.gameObject.name = "Name";
                    KitParts.Clip(name);
                    FabricUI.AddLayout(name.gameObject, 0f, -1f, -1f, -1f, 1f);
                    KitDot.Create(row.transform, 10f);
                    var word = KitParts.Label(row.transform, "", 13, GUIHelper.ColMuted, false);
                    word.gameObject.name = "Word";
                    // The status word gets a fixed width of 64.
                    FabricUI.AddLayout(word.gameObject, FabricUI.S(64f));
                    return (RectTransform)row.transform;
                }
                case KindSearch:
                {
                    var row = FabricUI.CreateHorizontalGroup(parent, "Search", 8f,
                        new RectOffset(FabricUI.SI(8f), FabricUI.SI(8f), FabricUI.SI(6f), FabricUI.SI(6f)));
                    KitParts.Label(row.transform, Loc.T("Search:"), 14, GUIHelper.ColMuted, false);
                    // Each keystroke stores the text and rebuilds the items, so the filter applies
                    // as the user types.
                    KitParts.Field(row.transform, "GlossarySearch", "", _glossarySearch)
                        .onValueChanged.AddListener(v =>
                        {
                            _glossarySearch = v ?? "";
                            RebuildItems();
                        });
                    return (RectTransform)row.transform;
                }
                default:
                {
                    var row = FabricUI.CreateHorizontalGroup(parent, "Term", 8f,
                        new RectOffset(FabricUI.SI(8f), FabricUI.SI(8f), FabricUI.SI(4f), FabricUI.SI(4f)));
                    // Upper-left alignment keeps the key at the top when the value wraps onto
                    // several lines.
                    row.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.UpperLeft;
                    var key = KitParts.Label(row.transform, "", 14, GUIHelper.ColAccent);
                    key.gameObject.name = "Key";
                    // This 150 key column is the one RebuildItems subtracts, as part of 174, when
                    // measuring term heights.
                    FabricUI.AddLayout(key.gameObject, FabricUI.S(150f));
                    var value = KitParts.Label(row.transform, "", 13, GUIHelper.ColText);
                    value.gameObject.name = "Value";
                    FabricUI.AddLayout(value.gameObject, 0f, -1f, -1f, -1f, 1f);
                    return (RectTransform)row.transform;
                }
            }
        }

        /// <summary>
        /// Fills an already built row for item index. Header toggles are assigned here on every
        /// bind, so each closure holds the section of the item the row now shows.
        /// </summary>
        private static void BindRow(RectTransform row, int index)
        {
            var it = _items[index];
            var dict = DashboardPillar._scannedFiles;
            switch (it.Kind)
            {
                case KindHeader:
                {
                    var fold = row.GetComponent<FoldRef>().Fold;
                    var s = it.Section;
                    // Counts every entry, so a closed section's header still tells how many files
                    // it holds.
                    var count = dict != null && dict.TryGetValue(SectionKeys[s], out var entries)
                        ? entries.Count : 0;
                    fold.OnToggle = () =>
                    {
                        // Flips the section and rebuilds, which adds or drops that section's file
                        // rows.
                        SectionOpen[s] = !SectionOpen[s];
                        RebuildItems();
                    };
                    fold.Set(SectionTitle(s), count.ToString(), GUIHelper.ColFaint, null, SectionOpen[s], true);
                    return;
                }
                case KindGlossaryHeader:
                {
                    var fold = row.GetComponent<FoldRef>().Fold;
                    fold.OnToggle = () =>
                    {
                        _glossaryOpen = !_glossaryOpen;
                        RebuildItems();
                    };
                    // Shows the glossary's total size, not the number that passes the search.
                    fold.Set(Loc.T("Glossary"), Loc.Glossary.Count.ToString(), GUIHelper.ColFaint, null, _glossaryOpen, true);
                    return;
                }
                case KindFile:
                {
                    var name = row.Find("Name").GetComponent<Text>();
                    // 102 is the 8 and 8 padding, two 6 spacings, the 10 dot and the 64 status
                    // word. Below 1, the name is set without fitting.
                    var w = row.rect.width - FabricUI.S(102f);
                    if (w > 1f) KitText.Fit(name, it.File.Name, w); else name.text = it.File.Name;

                    var dot = row.Find("Dot").GetComponent<KitDot>();
                    var word = row.Find("Word").GetComponent<Text>();
                    // Pending shows a part dot in the warn colour, and Loaded shows a full dot in
                    // the confirm colour. Any other status shows an empty faint dot and the word
                    // on disk.
                    switch (it.File.Status)
                    {
                        case DashboardPillar.FileStatus.Pending:
                            dot.Set(KitDotState.Part, GUIHelper.ColWarn);
                            word.text = Loc.T("pending");
                            break;
                        case DashboardPillar.FileStatus.Loaded:
                            dot.Set(KitDotState.Full, GUIHelper.ColConfirm);
                            word.text = Loc.T("loaded");
                            break;
                        default:
                            dot.Set(KitDotState.None, GUIHelper.ColFaint);
                            word.text = Loc.T("on disk");
                            break;
                    }
                    return;
                }
                case KindTerm:
                    row.Find("Key").GetComponent<Text>().text = it.Term.Key;
                    row.Find("Value").GetComponent<Text>().text = it.Term.Value;
                    return;
            }
        }

        /// <summary>
        /// A small rounded sprite used as the health fold's lead dot.
        /// </summary>
        private static Sprite Dot() => FabricUI.CreateRoundedSprite(FabricUI.SI(6f), FabricUI.SI(12f));

        /// <summary>
        /// Follows the order of SectionKeys. Any index from 4 upward returns Text.
        /// </summary>
        private static string SectionTitle(int s)
        {
            switch (s)
            {
                case 0: return Loc.T("Sprites");
                case 1: return Loc.T("T2D Sprites");
                case 2: return Loc.T("Sounds");
                case 3: return Loc.T("Videos");
                default: return Loc.T("Text");
            }
        }

        // --- Health -----------------------------------------------------------------

        private static float _healthAt = -999f;

        /// <summary>
        /// Starts true, so the first Refresh scans. Shown sets it again.
        /// </summary>
        private static bool _rescan = true;
        // The cue on the one row that needs an answer: -1 none, 0 working folder,
        // 1 image editor, 2 target pack.
        private static int _blip = -1;

        // Called when the panel is shown: rescan, and ask for the role if unset.
        internal static void Shown() => _rescan = _askRole = true;
        /// <summary>
        /// Set by Shown and cleared by the next Refresh, so the role question is asked at most once
        /// per showing.
        /// </summary>
        private static bool _askRole;

        /// <summary>
        /// Redraws every part of the tab from current state. Handlers call it after changing
        /// config, and it returns at once before Build.
        /// </summary>
        public static void Refresh()
        {
            if (_panel == null) return;
            if (_askRole)
            {
                _askRole = false;
                // Asks only when the role is unset and no dialog is open. The flag is already
                // cleared, so a busy dialog skips the question until the next Shown.
                if (Plugin.Config != null && Plugin.Config.Role == StitchworkConfig.Persona.Unset
                    && !KitDialog.Open)
                    AskRole();
            }

            // Only one row gets the cue, picked in this order and only for creators. Example: with
            // the working folder and the target both Open, _blip is 0 and only the working-folder
            // row shows it.
            _blip = !PendingActions.ForCreator ? -1
                : PendingActions.WorkingFolder() == PendingActions.Choice.Open ? 0
                : PendingActions.ImageEditor() == PendingActions.Choice.Open ? 1
                : PendingActions.Target() == PendingActions.Choice.Open ? 2 : -1;

            RefreshMigration();
            RefreshHealth();

            RefreshWorkingFolder();
            RefreshImageEditor();

            RefreshTarget();

            // The self-test group and its summary show only in dev mode.
            var dev = Plugin.Config != null && Plugin.Config.DevMode;
            _selfTest.SetActive(dev);
            if (dev) _selfTestText.text = PipelineSelfTest.LastSummary ?? "";

            // Rewritten on every pass from the current loader counters.
            _summary.text = string.Format(Loc.T("tk2d sprites: {0} in {1} collections · T2D: {2} loaded · Sheets: {3}"),
                SpriteLoader.LoadedSpriteCount, SpriteLoader.LoadedCollectionCount,
                T2DLoader.LoadedT2DSpriteCount, T2DLoader.SpritesheetOverrideCount);

            // Rescan when the view is shown or no scan has run yet; rebuild the rows
            // only when there is scan data this view has not drawn.
            if (_rescan || DashboardPillar._lastScanTime < 0f)
            {
                // Cleared before the scan, so a later Refresh does not scan again unless Shown
                // runs or the scan time is set below zero.
                _rescan = false;
                DashboardPillar.EnsureScanned();
            }
            if (_scanSeen != DashboardPillar._lastScanTime) RebuildItems();
        }

        private static void AskRole()
        {
            KitDialog.Show(Loc.T("How do you use Stitchwork?"),
                Loc.T("Stitchwork is a pack manager for playing with skins, and a toolset for making them. Settings › General › Creator tools changes this later."),
                new[]
                {
                    new KitDialog.Option
                    {
                        Title = Loc.T("I make skins"),
                        Detail = Loc.T("Keep the creator tabs. This panel then helps you set up the working folder, the image editor and a target pack."),
                        Run = () => SetRole(true),
                        Tab = 2,
                    },
                    new KitDialog.Option
                    {
                        Title = Loc.T("I play with skins"),
                        Detail = Loc.T("Hide the creator tabs and their setup choices. Packs (key 1) and Settings stay."),
                        Run = () => SetRole(false),
                        Tab = 0,
                    },
                }, Loc.T("Keep the creator tabs"), null, null, true, 0.5f);
        }

        /// <summary>
        /// Does nothing without a config. The player role hides the creator tabs, sets the Pack
        /// Manager to close after apply and hides the hub instead of redrawing. The creator role
        /// keeps the tabs and redraws.
        /// </summary>
        private static void SetRole(bool creator)
        {
            var cfg = Plugin.Config;
            if (cfg == null) return;
            cfg.Role = creator ? StitchworkConfig.Persona.Creator : StitchworkConfig.Persona.Player;
            cfg.CreatorTabs = creator;
            if (!creator) cfg.PackManagerCloseAfterApply = true;
            Plugin.Logger.LogInfo("[Overview] Role: " + (creator ? "creator" : "player"));

            if (!creator) { Plugin.ShowDevHub = false; }
            else Refresh();
        }

        // The migration copies on a thread; its state is drawn on every refresh.
        private static void RefreshMigration()
        {
            var state = WorkingRootMigration.State;
            // Example: legacy content present with state Idle shows the warning and buttons, and
            // state Done shows the result line. Idle with no legacy content hides the well. Legacy
            // content present during a run shows progress, not the warning.
            var show = WorkingRootMigration.LegacyContentPresent
                       && state != WorkingRootMigration.MigrationState.Running;
            var visible = show || state != WorkingRootMigration.MigrationState.Idle;
            _mig.SetActive(visible);
            if (!visible) return;
            // The buttons appear only with the warning, never beside progress or a result.
            _migButtons.SetActive(show);
            if (show)
            {
                _migText.text = string.Format(Loc.T("Old working files found beside the DLL ({0}) — a mod-manager update DELETES that folder."),
                    string.Join(", ", WorkingRootMigration.FoundNames));
                _migText.color = GUIHelper.ColWarn;
            }
            else if (state == WorkingRootMigration.MigrationState.Running)
            {
                _migText.text = string.Format(Loc.T("Migrating… {0} file(s) copied"), WorkingRootMigration.CopiedCount);
                _migText.color = GUIHelper.ColText;
            }
            else if (state == WorkingRootMigration.MigrationState.Done)
            {
                _migText.text = string.Format(Loc.T("Migration done: {0} copied, {1} already present."),
                    WorkingRootMigration.CopiedCount, WorkingRootMigration.SkippedCount);
                _migText.color = GUIHelper.ColMuted;
            }
            else
            {
                // Any state other than Running or Done, reached here with the warning hidden, is
                // reported as failed with ErrorMessage.
                _migText.text = string.Format(Loc.T("Migration failed: {0}"), WorkingRootMigration.ErrorMessage);
                _migText.color = GUIHelper.ColWarn;
            }
        }

        private static void RefreshHealth()
        {
            // The checks re-run when none exist yet or the last run is more than HealthSeconds
            // old. Refresh calls in between reuse the list.
            if (_health == null || Time.realtimeSinceStartup - _healthAt > HealthSeconds)
            {
                _health = HealthCheck.Run();
                _healthAt = Time.realtimeSinceStartup;
            }

            // Statuses other than Ok and Warn count only toward the total. Example: 5 checks with
            // 3 Ok and 0 Warn read 3/5 checks pass with a confirm dot. With 1 Warn they read 1 of
            // 5 checks need attention.
            var warns = _health.Count(i => i.Status == HealthCheck.Status.Warn);
            var oks = _health.Count(i => i.Status == HealthCheck.Status.Ok);
            var good = warns == 0;

            // One line: the dot carries pass/attention, the count tells how many.
            var dot = good ? GUIHelper.ColConfirm : GUIHelper.ColWarn;
            _healthFold.Set(Loc.T("Health"),
                good
                    ? string.Format(Loc.T("{0}/{1} checks pass"), oks, _health.Count)
                    : string.Format(Loc.T("{0} of {1} checks need attention"), warns, _health.Count),
                good ? GUIHelper.ColMuted : GUIHelper.ColWarn,
                null, _healthOpen, true);
            // The lead dot is confirm when no check warns, and warn otherwise.
            _healthFold.SetLead(Dot(), dot);

            _healthRows.SetActive(_healthOpen);
            if (!_healthOpen) return;

            // The signature joins each check's status, name and detail with |, so any change in
            // text or status forces a redraw.
            var sig = string.Join("|", _health.Select(i => i.Status + i.Name + i.Detail));
            if (sig == _healthSig) return; // nothing drawn has changed
            _healthSig = sig;

            // The rows are rebuilt from scratch, one per check, in the order HealthCheck.Run
            // returned them.
            FabricUI.ClearChildren(_healthRows.transform);
            foreach (var i in _health)
            {
                var row = KitParts.Row(_healthRows.transform, "Probe");
                // Status dot, check name, and the detail.
                ((HorizontalLayoutGroup)row.GetComponent<HorizontalLayoutGroup>()).childAlignment = TextAnchor.UpperLeft;

                KitDot.Create(row, 12f).Set(KitDotState.Full, StatusColor(i.Status));

                var name = KitParts.Label(row, "", 14, GUIHelper.ColText, false);
                KitParts.Clip(name);
                var a = name.gameObject;
                // The name column has a fixed width of 180, and the name is fitted to it. The
                // detail takes the rest of the row.
                FabricUI.AddLayout(a, FabricUI.S(180f), -1f, FabricUI.S(180f));
                KitText.Fit(name, i.Name, FabricUI.S(180f));

                var detail = KitParts.Label(row, i.Detail, 13, GUIHelper.ColFaint);
                FabricUI.AddLayout(detail.gameObject, 0f, -1f, -1f, -1f, 1f);
            }
        }

        private static void RefreshWorkingFolder()
        {
            var raw = Plugin.Config != null ? Plugin.Config.WorkingRootPath : "";
            // Fallback means the folder in use is the install folder, with full paths compared
            // case-insensitively.
            var fallback = string.Equals(Path.GetFullPath(Plugin.BasePath),
                                         Path.GetFullPath(Plugin.InstallPath),
                                         StringComparison.OrdinalIgnoreCase);
            // Custom is false under the fallback even when a path is stored.
            var custom = !fallback && !string.IsNullOrWhiteSpace(raw);

            var ws = PendingActions.WorkingFolder();

            // Branch order matters: Broken wins over the fallback, and the fallback wins over
            // Open. Only the fallback and Open branches can carry the blip.
            if (ws == PendingActions.Choice.Broken)
            {
                _wf.Set(Loc.T("Folder not found"), GUIHelper.ColDangerText,
                        tip: Plugin.BasePath, ws, _wfOpen, false);
            }
            else if (fallback)
            {
                // The tooltip gives the path in use and the warning about updates.
                _wf.Set(Loc.T("Install folder (fallback)"), GUIHelper.ColWarn,
                        Plugin.BasePath + "\n" + Loc.T("A mod-manager update can delete the install folder."),
                        ws, _wfOpen, _blip == 0);
            }
            else if (ws == PendingActions.Choice.Open)
            {
                _wf.Set(Loc.T("Confirm where your files live"), GUIHelper.ColMuted,
                        Plugin.BasePath, ws, _wfOpen, _blip == 0);
            }
            else
            {
                _wf.Set(custom ? Loc.T("Custom folder") : Loc.T("Game root"), GUIHelper.ColMuted,
                        Plugin.BasePath, ws, _wfOpen, false);
            }

            // The body controls are refreshed only while the body is open.
            _wfBody.SetActive(_wfOpen);
            if (!_wfOpen) return;

            _wfPath.text = Plugin.BasePath;
            // Keep shows while the choice is still open; Use shows once it is made.
            var applied = ws == PendingActions.Choice.Open && !fallback;
            _wfKeepRoot.gameObject.SetActive(applied);
            _wfUseRoot.gameObject.SetActive(!applied);
            // Use is clickable only when a custom path is stored.
            _wfUseRoot.Interactable = !string.IsNullOrWhiteSpace(raw);
            // Keep it here is offered only while the fallback is in use and the choice is still
            // open.
            _wfKeepHere.gameObject.SetActive(fallback && ws == PendingActions.Choice.Open);
            _wfNote.gameObject.SetActive(_wfNoteText != null);
            _wfNote.text = _wfNoteText ?? "";

            // The restart line shows only when the configured root differs from the
            // one in use.
            var configured = Plugin.ConfiguredRoot(raw);
            bool differs;
            try { differs = !string.Equals(Path.GetFullPath(configured),
                                           Path.GetFullPath(Plugin.BasePath),
                                           StringComparison.OrdinalIgnoreCase); }
            catch (ArgumentException) { differs = true; }
            _wfRestart.gameObject.SetActive(differs);
        }

        private static void RefreshImageEditor()
        {
            // The stored editor path, trimmed; it is "" when there is no config.
            var raw = Plugin.Config != null ? (Plugin.Config.ExternalImageEditor ?? "").Trim() : "";

            var es = PendingActions.ImageEditor();

            // Broken wins over Open. Only the Open branch can carry the blip. An applied empty
            // path reads as System default, and a stored program shows its file name with the full
            // path as the tip.
            if (es == PendingActions.Choice.Broken)
            {
                _ed.Set(string.Format(Loc.T("{0} not found"), Path.GetFileName(raw)), GUIHelper.ColDangerText,
                        raw, es, _edOpen, false);
            }
            else if (es == PendingActions.Choice.Open)
            {
                _ed.Set(Loc.T("Pick the program Edit opens"), GUIHelper.ColMuted,
                        Loc.T("Opens PNGs with the app your system uses for .png"), es, _edOpen, _blip == 1);
            }
            else if (raw.Length == 0) // Applied, default
                _ed.Set(Loc.T("System default"), GUIHelper.ColMuted,
                        Loc.T("Opens PNGs with the app your system uses for .png"), es, _edOpen, false);
            else
                _ed.Set(Path.GetFileName(raw), GUIHelper.ColMuted, raw, es, _edOpen, false);

            _edBody.SetActive(_edOpen);
            if (!_edOpen) return;

            // At most one of Keep and Use is shown.
            var open = es == PendingActions.Choice.Open;
            // Keep shows while the choice is open and Use once it is made. Use is clickable only
            // with a stored path.
            _edKeepDefault.gameObject.SetActive(open);
            _edUseDefault.gameObject.SetActive(!open);
            _edUseDefault.Interactable = raw.Length > 0;
            _edNote.gameObject.SetActive(_edNoteText != null);
            _edNote.text = _edNoteText ?? "";

            // An editor that failed to start is reported here.
            var launch = IOUtil.LastEditorError;
            // The launch line shows only while IOUtil.LastEditorError is not null.
            _edLaunch.gameObject.SetActive(launch != null);
            if (launch != null)
                _edLaunch.text = string.Format(Loc.T("The last launch failed: {0} The file opened with the system default instead. On Windows, check Smart App Control or your security software."), launch);
        }

        private static void RefreshTarget()
        {
            // ResolveTarget gives the pack found this session, or null.
            var target = PushPull.ResolveTarget();
            var saved = Plugin.Config?.TargetPackPath ?? "";
            // The target is saved, but not found this session.
            var broken = target == null && saved.Length > 0;
            // A broken target still counts as set, so the bordered box shows with its warning
            // instead of the empty box.
            var set = target != null || broken;

            _tEmptyRow.SetActive(!set);
            _tSet.SetActive(set);

            var pick = !set && PendingActions.Target() == PendingActions.Choice.Open;
            // The edge is the text colour while the list is open, the accent while a pick is
            // pending, and otherwise faint at 0.6 alpha.
            _tEmptyEdge.color = _tList.IsOpen ? GUIHelper.ColText
                : pick ? GUIHelper.ColAccent
                : new Color(GUIHelper.ColFaint.r, GUIHelper.ColFaint.g, GUIHelper.ColFaint.b, 0.6f);

            _tEmptyText.text = pick
                ? Loc.T("No target pack — pick one to enable Push/Pull")
                : Loc.T("No target pack · Push and Pull stay off");
            _tEmptyText.color = pick ? GUIHelper.ColMuted : GUIHelper.ColFaint;

            // Not now and the blip appear only while a pick is pending. The blip also needs _blip
            // to be 2.
            _tNotNow.gameObject.SetActive(pick);
            _tBlip.gameObject.SetActive(pick && _blip == 2);

            // Broken example: a saved path C:\Packs\Hornet\ is trimmed to C:\Packs\Hornet and
            // shows Hornet.
            if (set)
            {
                // A missing pack shows its folder's name.
                var line = broken
                    ? System.IO.Path.GetFileName(saved.TrimEnd('/', '\\'))
                    : null;
                // A found pack shows DisplayName, followed by ' · by ' and the author when
                // EffectiveAuthor is not null.
                if (target != null)
                {
                    // Name, then the maker when pack.json carries one.
                    var cb2 = target.EffectiveAuthor;
                    line = cb2 != null
                        ? target.DisplayName + "  ·  " + string.Format(Loc.T("by {0}"), cb2)
                        : target.DisplayName;
                }
                var w = _tName.rectTransform.rect.width;
                // Fit only once layout has given the label a width.
                if (w > 1f) KitText.Fit(_tName, line, w); else _tName.text = line;

                var ro = PushPull.TargetIsReadOnly;
                // A broken target disables all three actions. A read-only one disables only Push.
                _push.Interactable = !broken && !ro;
                _pullMerge.Interactable = !broken;
                _pullReplace.Interactable = !broken;

                _tSetBorder.color = broken ? GUIHelper.ColDanger : GUIHelper.ColBorderHi;

                // The note explains a broken or read-only target. It is null for a normal target,
                // which hides the line.
                var tn = broken
                    ? string.Format(Loc.T("{0} is no longer installed. Pick another pack, or reinstall it and Rescan."), line)
                    : ro
                    ? Loc.T("Customizer pack — read-only; Pull works, Push is disabled.")
                    : null;
                _tNote.gameObject.SetActive(tn != null);
                _tNote.text = tn ?? "";
                _tNote.color = broken ? GUIHelper.ColDangerText : GUIHelper.ColMuted;

                // The last push or pull summary is hidden while the target is broken.
                _tSummary.gameObject.SetActive(!broken && PushPull.LastSummary != null);
                _tSummary.text = PushPull.LastSummary ?? "";
            }

            // The list's rows are refreshed only while it is open, but Sync runs on every pass.
            if (_tList.IsOpen) RefreshList(target);
            _tList.Sync();
        }

        // --- Target list --------------------------------------------------------------

        private static void ToggleList()
        {
            // Toggles the list, then redraws so the edge colour and the rows follow the new state.
            _tList.Toggle();
            Refresh();
        }

        // The rows are rebuilt only when the list's contents change.
        private static void RefreshList(PackInfo target)
        {
            var all = PackManager.AllPacks;
            // The list is anchored under whichever box is visible.
            var anchor = _tSet.activeSelf ? _tSet.transform : _tEmpty.transform;
            var t = (RectTransform)anchor;
            _tList.Place(t, t.rect.width, all.Count, FabricUI.S(24f));
            // The signature joins the count, the target path and every pack path, so adding a
            // pack, removing one or changing the target forces new rows.
            var sig = all.Count + "|" + target?.Path + "|"
                      + string.Join("|", all.Select(p => p.Path));
            if (!_tList.NeedsRows(sig)) return;

            // With no packs, a single label fills the list and the loop below adds nothing.
            if (all.Count == 0)
            {
                var none = KitParts.Label(_tList.Rows, Loc.T("No packs found"), 14, GUIHelper.ColFaint, false);
                none.alignment = TextAnchor.MiddleCenter;
                FabricUI.AddLayout(none.gameObject, -1, FabricUI.S(28f));
            }

            // Row text width is the anchor's width less 32.
            var w = ((RectTransform)anchor).rect.width - FabricUI.S(32f);
            foreach (var p in all) ListRow(p, target, w);
        }

        private static void ListRow(PackInfo p, PackInfo target, float textW)
        {
            // Paths are compared case-insensitively to mark the current target.
            var picked = target != null && string.Equals(p.Path, target.Path, StringComparison.OrdinalIgnoreCase);

            var row = new GameObject("Pack", typeof(RectTransform));
            row.transform.SetParent(_tList.Rows, false);
            FabricUI.AddLayout(row, -1, FabricUI.S(24f), -1f, FabricUI.S(24f));

            var bg = row.AddComponent<Image>();
            var rest = picked
                ? new Color(GUIHelper.ColAccent.r, GUIHelper.ColAccent.g, GUIHelper.ColAccent.b, 0.12f)
                : Color.clear;
            // The current target rests with a 0.12 accent tint, and other rows rest clear.
            bg.color = rest;

            var click = row.AddComponent<KitClickable>();
            // Picking a row sets it as the target, closes the list and redraws.
            click.Click = () =>
            {
                PushPull.SetTarget(p);
                _tList.IsOpen = false;
                Refresh();
            };
            // Only rows that are not the target get a hover handler, so the target keeps its tint.
            if (!picked) click.Hover = on => bg.color = on
                ? GUIHelper.ColSurface1
                : rest;

            // A customizer pack is marked as such.
            var line = PackLayout.IsCustomizerPack(p.Path)
                ? p.DisplayName + "  (" + Loc.T("customizer") + ")"
                : p.DisplayName;
            var by = p.EffectiveAuthor;
            if (by != null) line += "  ·  " + string.Format(Loc.T("by {0}"), by);
            var label = KitParts.Label(row.transform, "", 14, picked ? GUIHelper.ColAccent : GUIHelper.ColText, false);
            FabricUI.SetStretch(label.rectTransform, FabricUI.S(8f), FabricUI.S(8f), 0f, 0f);
            // Fitted to the width computed once in RefreshList for all rows.
            KitText.Fit(label, line, textW);
        }

        /// <summary>
        /// Safe to call before Build, since a null list is skipped.
        /// </summary>
        internal static void CloseList() => _tList?.Close();

        // Closes the open list once the cursor has left it.
        internal static void TickList()
        {
            // Redraws only when TickClose reports true, handing it the empty box and the opener
            // region.
            if (_tList != null && _tList.TickClose(_tEmpty, _tOpener)) Refresh();
        }
    }
}
