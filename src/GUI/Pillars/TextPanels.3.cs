using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stitchwork.GUI;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Menus;
using Stitchwork.Packs;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.UI;
using Loc = Stitchwork.Util.Loc;

namespace Stitchwork.GUI.Pillars
{
    /// <summary>
    ///     The Text pillar's two panels. Recent lists the text the game resolved, newest first, and
    ///     searches it together with the loaded overrides; a click opens the line in the editor.
    ///     Editor edits the selected line for the pack picked in its dropdown, compares that pack
    ///     with the working folder in the same column, and holds the drawer of flags changed by
    ///     dialogue. Picking another line while the draft is unsaved asks first.
    ///     Controls at the top of Recent switch both panels between Game text and Translate.
    /// </summary>
    internal static class TextPanels
    {
        /// <summary>The size each panel opens at.</summary>
        public static readonly Vector2 RecentSize = new(250, 600);
        public static readonly Vector2 EditorSize = new(1100, 440);

        private const float RecentRowH = 48f;
        private const float DividerH = 28f;

        private static RectTransform _col; // The editor column.
        // Log search
        private static InputField _rSearch;
        private static Text _rCount;
        private static Text _rEmpty;
        private static KitList _rList;
        private static string _rSig;

        // View model for the log: divider rows between this session's hits and the loaded-override hits.
        private static readonly List<RecentItem> _rItems = new();
        private static readonly List<int> _rKinds = new();
        private static readonly List<float> _rHeights = new();

        private static int _seenVersion = -1;
        private static KitPanel _recent; // The recent panel: the mode switcher lives at its top.

        private static KitSegmented _modes;
        private static GameObject _recentGame; // The Game text body in the shared panel.
        private static GameObject _recentUi; // The Translate body (TextInterface) in the same panel.
        private static GameObject _editorGame; // The Editing/Review body in the same panel.
        private static GameObject _editorUi; // The Interface body (TextInterface) in the same panel.
        private static KitPanel _editor; // The editor panel.
        private static GameObject _packEmpty; // shows until a pack is picked
        private static GameObject _packChip; // shows once one is picked
        private static KitPopList _packList;

        private static GameObject _editCol; // Result, line id, draft, tags, actions.
        private static GameObject _reviewCol; // The review, built by TextReview.

        // The flag drawer: a vertical strip in the body row that opens into a drawer.
        private static GameObject _flagStrip;
        private static GameObject _flagDrawer;

        // The header: which pack to edit and which key. Always shown.
        private static Image
            _packEmptyEdge; // Drawn around _packEmpty.

        private static Text _packName;
        private static KitButton _compare;

        private static KitButton _open;
        private static InputField _sheetField;
        private static InputField _keyField;

        // The body: Editing, or the review when a comparison is up, swapped in place (see Grow).
        private static GameObject _emptyLine;
        private static GameObject _idRow;
        private static Text _idName;
        private static Text _idLang;
        private static Text _status;
        private static KitTextArea _area;
        private static GameObject _actions;

        private static KitButton _delete;
        private static KitButton _revert;
        private static KitButton _save;
        private static GameObject _result; // Shows after an action: where it went, and the backup.
        private static Text _resultText;

        // Opens the pack's own folder after a push, the working one after a pull.
        private static KitButton _resultOpen;
        private static GameObject _resultBackup;
        private static KitButton _resultBackupBtn;

        // The shorthand bar: the common tags, with the rest behind More.
        private static GameObject _tagBar;
        private static GameObject _moreGroup;
        private static KitButton _moreButton;
        private static bool _moreTags;

        private static bool _resultDismissed; // Closed with its x until a new result lands.
        private static bool _wasReview;
        private static bool _flagsBeforeReview; // The flag drawer's state across a comparison.
        private static string _mergeStatus;

        private static float
            _mergeStatusAt = -999f; // When the merge status last changed, so an older message yields to a newer one.

        // The result last shown, so a new one clears the dismissal.
        private static TextMergePanel.ApplyResult
            _shownResult;

        private static bool _saveKey; // Raised by the draft field's save chord, consumed in TickSaveKey.
        private static bool _flagsOpen;
        private static GameObject _flagChip;
        private static Text _flagChipText;
        private static Text _flagChanged;
        private static Text _flagsEmpty;
        private static InputField _flagFilter;
        private static KitList _flagList;
        private static string _flagSig;

        // Story flags only by default; off shows every change.
        private static bool _storyOnly = true;
        private static readonly List<FlagChange> _flagRows = new();
        private static readonly List<int> _flagKinds = new();
        private static readonly List<float> _flagHeights = new();

        // Ints and strings type freely, so the typed value waits here until committed.
        private static readonly Dictionary<string, string> _flagEdit = new();
        private static string
            _openEnum; // The enum flag with its option rows down, one at a time.

        // True while both panels show Translate.
        internal static bool InterfaceMode { get; private set; }

        // Each mode's body lives in one child of its panel, and ShowMode swaps which one shows.
        // Both build up front and in full, so nothing rebuilds at the switch.
        private static GameObject Mode(Transform col, string name, float gap)
        {
            var box = FabricUI.CreateColumn(col, name, gap);
            FabricUI.AddLayout(box, flexibleHeight: 1);
            return box;
        }

        // ----- Mode switcher ------------------------------------------------------------------

        private static void SetMode(int mode)
        {
            // Index 1 is Translate, matching the segment order given in BuildRecent.
            InterfaceMode = mode == 1;
            UiDiagnostics.Note("Text mode " + (InterfaceMode ? "Translate" : "Game text"));
            ShowMode();
        }

        // Switches to Translate from outside the switcher, moving the switcher along.
        internal static void ShowTranslate()
        {
            // Already in Translate: nothing to switch.
            if (InterfaceMode)
                return;
            InterfaceMode = true;
            // Moves the switcher's highlight; InterfaceMode is already set above, so ShowMode sees
            // Translate either way.
            if (_modes != null)
                _modes.Select(1);
            ShowMode();
        }

        private static void ShowMode()
        {
            var translate = InterfaceMode;
            if (_recentGame != null)
            {
                _recentGame.SetActive(!translate);
                _recentUi.SetActive(translate);
            }

            if (_editorGame != null)
            {
                _editorGame.SetActive(!translate);
                _editorUi.SetActive(translate);
            }

            if (_recent != null)
                _recent.SetTitle(translate ? TextInterface.RailTitle : Loc.T("Recent"));
            if (_editor != null)
                _editor.SetTitle(translate ? Loc.T("Translation") : Loc.T("Editor"));

            // Translate: the pack list is closed and any review grow dropped, since the game-text
            // body they belong to is hidden.
            if (translate)
            {
                ClosePackList();

                if (_editor != null)
                    _editor.SetGrow(0);
                TextInterface.Shown();
            }
            else
            {
                // Both refreshes return early while Translate is on, so they are run here on the
                // way back.
                RefreshRecent();
                RefreshEditor();
            }
        }

        // ----- Recent ---------------------------------------------------------------------------

        public static void BuildRecent(KitPanel panel)
        {
            _recent = panel;
            var full = Column(panel.Content, 12);

            _modes = KitSegmented.Create(full, new[] { Loc.T("Game text"), Loc.T("Translate") },
                InterfaceMode ? 1 : 0, SetMode);

            _recentGame = Mode(full, "GameText", 12);
            var box = _recentGame.transform;
            // A rebuilt panel has an empty list, so the signature is reset to force the first
            // SetItems.
            _rSig = null;
            _rSearch = KitParts.Field(box, "Search", Loc.T("Search text"));
            _rSearch.onValueChanged.AddListener(_ => RefreshRecent());
            _rCount = KitParts.Label(box, "", 13, GUIHelper.ColFaint);
            _rList = KitList.Create(box, "Entries", MakeRecentRow, BindRecentRow);
            _rEmpty = KitParts.Label(box, "", 14, GUIHelper.ColFaint, true);
            KitButton.Create(box, "ClearLog", Loc.T("Clear log"), () =>
            {
                TextLog.ClearLog();
                RefreshRecent();
            }, KitVariant.Ghost, KitSize.Small);

            _recentUi = Mode(full, "Translate", 12);
            TextInterface.BuildList(panel, _recentUi.transform);

            panel.gameObject.AddComponent<TextRecentDriver>();
            ShowMode();
        }

        private static bool Has(string s, string q)
        {
            return s != null && s.IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static void RefreshRecent()
        {
            // Nothing to fill before the panel is built, without a config, or while Translate
            // hides this body.
            if (_rList == null || Plugin.Config is null || InterfaceMode)
                return;
            var q = _rSearch.text ?? "";
            // Keeps the display cap between 5 and 50: a setting of 100 shows 50, 0 shows 5.
            var cap = Mathf.Clamp(Plugin.Config.TextLogMaxVisible, 5, 50);

            // Entries past the display cap fade by their age over the log's duration.
            var duration = Plugin.Config.TextLogDuration;
            _rItems.Clear();
            if (q.Length == 0)
            {
                // Only the unfiltered log applies the lifecycle with the cap and duration;
                // searches list every logged entry at full opacity.
                TextLog.UpdateEntryLifecycle(cap, duration);
                for (var i = 0; i < TextLog.EntryCount; i++)
                {
                    var e = TextLog.Entry(i);
                    // Entries below the cap show fully; later ones fade by age. With a cap of 20,
                    // entries 0 to 19 are opaque and 20 onward fade.
                    _rItems.Add(new RecentItem { Sheet = e.SheetName, Key = e.KeyName, Text = e.Text,
                        Alpha = i < cap ? 1f : e.GetFadeOpacity(duration) });
                }
                _rCount.text = string.Format(Loc.T("{0} entries · newest first"), TextLog.EntryCount);
            }
            else
            {
                var seen = new HashSet<string>();
                var loggedHits = 0;
                var loaded = 0;
                for (var i = 0; i < TextLog.EntryCount; ++i)
                {
                    var entry = TextLog.Entry(i);
                    if (!Has(entry.SheetName, q) && !Has(entry.KeyName, q) && !Has(entry.Text, q))
                        continue;
                    _rItems.Add(new RecentItem
                    {
                        Sheet = entry.SheetName, Key = entry.KeyName, Text = entry.Text, Alpha = 1f
                    });

                    // Sheet and key joined with "|" mark the log's hits, so the override search
                    // below can skip lines already listed.
                    seen.Add(entry.SheetName + "|" + entry.KeyName);
                    ++loggedHits;
                }

                // After the log rows, a divider, then the loaded-override matches the log does not hold.
                foreach (var (sheet, key, text) in DialogueHandler.SearchCache(q, seen))
                {
                    // The divider goes in once, before the first override hit; with no override
                    // hits there is none.
                    if (loaded == 0)
                        _rItems.Add(new RecentItem { Divider = true });
                    _rItems.Add(new RecentItem { Sheet = sheet, Key = key, Text = text, Alpha = 1f });
                    ++loaded;
                }

                _rCount.text = string.Format(Loc.T("{0} in the log · {1} in loaded overrides"),
                    loggedHits, loaded);
            }

            // An empty result hides the list and shows a message that depends on whether a query
            // is set.
            var empty = _rItems.Count == 0;
            _rList.gameObject.SetActive(!empty);
            _rEmpty.gameObject.SetActive(empty);
            _rEmpty.text = q.Length > 0 ? Loc.T("No matches in log or loaded overrides.") : Loc.T("No entries yet.");

            // The signature holds the query, the count and the head row: a changed list rebuilds,
            // an unchanged one only rebinds.
            var sig = q + "#" + _rItems.Count + (_rItems.Count > 0 ? _rItems[0].Sheet + "|" + _rItems[0].Key : "");
            // The signature joins the query, the item count and the first row's sheet and key,
            // e.g. "bench#3Intro|Greet" for three hits headed by Intro.Greet. Kinds and heights
            // are rebuilt only when it changes; otherwise Rebind re-reads _rItems, so changed text
            // or alpha still shows.
            if (sig == _rSig)
            {
                _rList.Rebind();
                return;
            }

            // Kinds and heights must stay index-aligned with _rItems, since BindRecentRow looks
            // rows up by the same index.
            _rSig = sig;
            _rKinds.Clear();
            _rHeights.Clear();
            foreach (var r in _rItems)
            {
                // Kind 1 is the divider and 0 an entry, as MakeRecentRow builds them.
                _rKinds.Add(r.Divider ? 1 : 0);
                _rHeights.Add(FabricUI.S(r.Divider ? DividerH : RecentRowH));
            }

            _rList.SetItems(_rKinds, _rHeights);
        }

        // Rows hold two clipped lines (Id 13, Line 14) under the row padding.

        private static RectTransform MakeRecentRow(int kind, Transform parent)
        {
            // Divider rows have a single label and no click or selection handling.
            if (kind == 1)
            {
                var d = new GameObject("Divider", typeof(RectTransform));
                d.transform.SetParent(parent, false);
                var label = KitParts.Label(d.transform, Loc.T("Loaded overrides, not seen this session"), 13,
                    GUIHelper.ColFaint);
                KitParts.Clip(label);
                FabricUI.SetStretch(label.rectTransform, FabricUI.S(8), FabricUI.S(8), FabricUI.S(8), FabricUI.S(2));
                return (RectTransform)d.transform;
            }

            var row = FabricUI.CreateVerticalGroup(parent, "Entry", 2, new RectOffset(FabricUI.SI(8), FabricUI.SI(8),
                FabricUI.SI(7), FabricUI.SI(7)));
            KitParts.SelectableRow(row);
            // The CanvasGroup carries the fade alpha set in BindRecentRow.
            row.AddComponent<CanvasGroup>();
            // Sheet + key (blue), then the text (muted).
            var id = KitParts.Label(row.transform, "", 13, GUIHelper.ColPackBlue);
            id.gameObject.name = "Id";
            KitParts.Clip(id);
            var line = KitParts.Label(row.transform, "", 14, GUIHelper.ColMuted);
            line.gameObject.name = "Line";
            line.supportRichText = false;
            KitParts.Clip(line);
            return (RectTransform)row.transform;
        }

        private static void BindRecentRow(RectTransform row, int i)
        {
            var it = _rItems[i];
            // Dividers have nothing to bind.
            if (it.Divider)
                return;
            var w = row.rect.width - FabricUI.S(16); // Inside the row's padding.
            FitText(row.Find("Id").GetComponent<Text>(), it.Sheet + "." + it.Key, w);
            // Line breaks become spaces so each entry stays on one row; carriage returns are
            // dropped.
            FitText(row.Find("Line").GetComponent<Text>(), (it.Text ?? "").Replace("\n", " ").Replace("\r", ""), w);
            row.GetComponent<CanvasGroup>().alpha = it.Alpha;
            KitParts.MarkSelected(row,
                DialogueEditor.HasSelection && DialogueEditor.SelectedSheet == it.Sheet &&
                DialogueEditor.SelectedKey == it.Key);

            // Copies for the click closure, so a later rebind of this row cannot change what an
            // earlier click opens.
            var sheet = it.Sheet;
            var key = it.Key;
            var text = it.Text;
            var clickable = row.GetComponent<KitClickable>();

            // Every row opens its line in the editor.
            clickable.Click = () => OpenEntry(sheet, key, text, null);
        }

        // ----- Editor ---------------------------------------------------------------------------

        public static void BuildEditor(KitPanel panel)
        {
            _editor = panel;
            var full = Column(panel.Content, 10);

            // Reset on every build so the new draft area loads the current draft and the review
            // state is compared afresh.
            _seenVersion = -1;
            // With a review already running at build, the first refresh sees a change and builds
            // the review column.
            _wasReview = false;
            DevHub.PanelHelp(panel, full, 2);

            _editorGame = Mode(full, "GameText", 10);
            _col = (RectTransform)_editorGame.transform;

            BuildHeader();

            // The work column, then the flag strip and drawer beside it.
            var row = FabricUI.CreateHorizontalGroup(_col, "Body", 14);
            var rowLayout = row.GetComponent<HorizontalLayoutGroup>();
            rowLayout.childAlignment = TextAnchor.UpperLeft;
            rowLayout.childForceExpandHeight = true;
            FabricUI.AddLayout(row, preferredHeight: FabricUI.S(120f), flexibleHeight: 1);
            var work = FabricUI.CreateColumn(row.transform, "Work", 10);
            FabricUI.AddLayout(work, 0, flexibleWidth: 1);

            // Editing and the review share this column: a comparison takes the rows the
            // editor's fields and tags had held.
            BuildEditing(work.transform);

            _reviewCol = FabricUI.CreateColumn(work.transform, "Review", 10);
            FabricUI.AddLayout(_reviewCol, flexibleHeight: 1);
            _reviewCol.SetActive(false);
            TextReview.TextPanelsReviewColumn = _reviewCol.transform;

            BuildFlags(row.transform);

            BuildPackList();

            // The Translate body: the interface editor.
            _editorUi = Mode(full, "Interface", 10);
            TextInterface.BuildEditor(_editorUi.transform);

            panel.gameObject.AddComponent<TextEditorDriver>();
            ShowMode();
        }

        internal static (string, KitPanel.Tone) EditorReadout()
        {
            if (InterfaceMode)
                return TextInterface.Readout();
            var plan = TextMergePanel.Plan;

            // Review counts take priority over the unsaved mark, e.g. "3/7 resolved".
            if (plan != null)
                return (string.Format(Loc.T("{0}/{1} resolved"), plan.ResolvedCount,
                    plan.Conflicts.Count), KitPanel.Tone.Muted);
            if (DialogueEditor.DraftDirty)
                return (Loc.T("unsaved"), KitPanel.Tone.Warn);
            return ("", KitPanel.Tone.Muted);
        }

        // One line: the pack control, Compare, then a sheet and key to open.

        private static void BuildHeader()
        {
            var row = FabricUI.CreateHorizontalGroup(_col, "Header", 8);
            FabricUI.AddLayout(row, minHeight: FabricUI.S(36), preferredHeight: FabricUI.S(36));

            // The pack control: the chip when a pack is picked, the empty prompt before.
            _packEmpty = new GameObject("PackEmpty", typeof(RectTransform));
            _packEmpty.transform.SetParent(row.transform, false);
            FabricUI.AddLayout(_packEmpty, FabricUI.S(560), preferredHeight: FabricUI.S(36));
            var chipLayout = _packEmpty.AddComponent<HorizontalLayoutGroup>();
            chipLayout.padding = new RectOffset(FabricUI.SI(12), FabricUI.SI(10), 0, 0);
            chipLayout.spacing = FabricUI.S(8);
            chipLayout.childAlignment = TextAnchor.MiddleLeft;
            chipLayout.childControlWidth = chipLayout.childControlHeight = true;
            chipLayout.childForceExpandWidth = chipLayout.childForceExpandHeight = false;
            var chipBg = _packEmpty.AddComponent<Image>();
            chipBg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(4), FabricUI.SI(12));
            chipBg.type = Image.Type.Sliced;
            // Transparent, but still a raycast target in Unity UI, so the whole prompt area takes
            // the click.
            chipBg.color = Color.clear;
            KitHover.Attach(_packEmpty);
            _packEmpty.AddComponent<KitClickable>().Click = TogglePackList;
            // A frame child drawn around the control.
            var edge = new GameObject("Edge", typeof(RectTransform));
            edge.transform.SetParent(_packEmpty.transform, false);
            _packEmptyEdge = edge.AddComponent<Image>();
            _packEmptyEdge.sprite = KitAssets.Frame("stitch-frame");
            _packEmptyEdge.type = Image.Type.Tiled;
            _packEmptyEdge.pixelsPerUnitMultiplier = KitAssets.FrameMultiplier;
            _packEmptyEdge.raycastTarget = false;
            // Without the frame sprite the edge is hidden instead of drawn empty.
            if (_packEmptyEdge.sprite == null)
                _packEmptyEdge.enabled = false;
            FabricUI.AddLayout(edge, ignoreLayout: true);
            FabricUI.SetStretch((RectTransform)edge.transform, 0, 0, 0, 0);
            // The icon is hidden when no "box" sprite exists, so the prompt does not show a blank
            // gap.
            KitParts.Icon(_packEmpty.transform, "box", GUIHelper.ColMuted, 16)
                .gameObject.SetActive(KitAssets.ButtonIcon("box") != null);
            var prompt = KitParts.Label(_packEmpty.transform, Loc.T("Choose a pack for your text"), 15,
                GUIHelper.ColMuted);
            KitParts.Clip(prompt);
            FabricUI.AddLayout(prompt.gameObject, 0, flexibleWidth: 1);
            KitParts.Icon(_packEmpty.transform, "chevron-down", GUIHelper.ColMuted, 16);

            _packChip = FabricUI.CreateHorizontalGroup(row.transform, "PackChip", 8,
                new RectOffset(FabricUI.SI(10), FabricUI.SI(8), 0, 0));
            _packChip.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleLeft;
            FabricUI.AddLayout(_packChip, FabricUI.S(420), preferredHeight: FabricUI.S(36));
            var chipImg = _packChip.AddComponent<Image>();
            chipImg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(4), FabricUI.SI(12));
            chipImg.type = Image.Type.Sliced;
            chipImg.color = GUIHelper.ColSurface1;
            FabricUI.AddBorder(_packChip, GUIHelper.ColBorderHi);
            KitHover.Attach(_packChip);
            _packChip.AddComponent<CanvasGroup>();
            var chipClick = _packChip.AddComponent<KitClickable>();
            chipClick.Click = () =>
            {
                // Locked while a review runs.
                if (!TextMergePanel.ReviewActive)
                    TogglePackList();
            };
            KitParts.Icon(_packChip.transform, "box", GUIHelper.ColMuted, 16)
                .gameObject.SetActive(KitAssets.ButtonIcon("box") != null);
            KitParts.Label(_packChip.transform, Loc.T("Pack text"), 14, GUIHelper.ColMuted);

            // Clipped, so a long name cannot push the other controls.
            _packName = KitParts.Label(_packChip.transform, "", 15, GUIHelper.ColText);
            _packName.fontStyle = FontStyle.Bold;
            KitParts.Clip(_packName);
            FabricUI.AddLayout(_packName.gameObject, 0, flexibleWidth: 1);
            KitParts.Icon(_packChip.transform, "chevron-down", GUIHelper.ColMuted, 16);

            _compare = KitButton.Create(row.transform, "Compare",
                Loc.T("Compare with working folder"), Compare, KitVariant.Default,
                KitSize.Normal, "git-compare",
                Loc.T("Lists every difference between the working folder and the pack. Nothing is written yet."));
            _compare.FixedHeight = 36;
            _compare.SetVariant(KitVariant.Default, true);
            var spacer = new GameObject("Spacer", typeof(RectTransform));
            spacer.transform.SetParent(row.transform, false);
            FabricUI.AddLayout(spacer, flexibleWidth: 1);

            KitParts.Label(row.transform, Loc.T("Sheet"), 14, GUIHelper.ColMuted);
            _sheetField = KitParts.Field(row.transform, "Sheet", "", "");
            Narrow(_sheetField, 120f);
            KitParts.Label(row.transform, Loc.T("Key"), 14, GUIHelper.ColMuted);
            _keyField = KitParts.Field(row.transform, "Key", "", "");
            Narrow(_keyField, 120f);
            _open = KitButton.Create(row.transform, "Open", Loc.T("Open"), OpenTyped);
            _sheetField.onValueChanged.AddListener(_ => RefreshOpen());
            _keyField.onValueChanged.AddListener(_ => RefreshOpen());
            _keyField.onEndEdit.AddListener(_ =>
            {
                // onEndEdit also fires when focus is lost; only Enter opens the key.
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                    OpenTyped();
            });
        }

        // Fixes a field at a design width.

        private static void Narrow(InputField f, float w)
        {
            var le = f.GetComponent<LayoutElement>();
            le.flexibleWidth = 0;
            le.preferredWidth = le.minWidth = FabricUI.S(w);
        }

        // Open is enabled once both fields hold a sheet name and a key.

        private static void RefreshOpen()
        {
            // Whitespace alone does not count as a sheet or key.
            _open.Interactable = !string.IsNullOrWhiteSpace(_sheetField.text) &&
                                 !string.IsNullOrWhiteSpace(_keyField.text);
        }

        private static void OpenTyped()
        {
            if (string.IsNullOrWhiteSpace(_sheetField.text) || string.IsNullOrWhiteSpace(_keyField.text))
                return;
            // Trimmed, so stray spaces around a pasted name still match.
            OpenEntry(_sheetField.text.Trim(), _keyField.text.Trim(), null, () =>
            {
                _sheetField.text = "";
                _keyField.text = "";
            });
        }

        // ----- Review ---------------------------------------------------------------------------

        /// <summary>
        ///     Opens an entry in the editor, saving the draft first when the user chose to. The shared
        ///     core of a log line, a dialogue match and a typed key: all of them replace the editor's
        ///     selection, which is exactly what loses an unsaved edit.
        ///     Already on the entry with a dirty draft, it keeps the draft and only runs after.
        ///     After runs on every outcome that changes the selection: the typed fields' cleanup.
        /// </summary>
        private static void OpenEntry(string sheet, string key, string text, System.Action after)
        {
            void Navigate()
            {
                // Selecting first bumps the selection version, so the RefreshEditor below reloads
                // the draft area with the new line.
                DialogueEditor.SelectEntry(sheet, key, text);
                // Runs before RefreshEditor, so the cleared fields are already empty when Open's
                // enabled state is recomputed.
                after?.Invoke();
                RefreshEditor();
                if (_rList != null)
                    _rList.Rebind(); // Repaint the selected row without a full rebuild.
            }

            // Already on this entry with unsaved text: the draft and selection stay, and only
            // after runs, which clears the typed sheet and key fields.
            if (DialogueEditor.HasSelection && DialogueEditor.SelectedSheet == sheet &&
                DialogueEditor.SelectedKey == key && DialogueEditor.DraftDirty)
            {
                after?.Invoke();
                return;
            }

            // Clean draft: nothing can be lost, so no dialog.
            if (!DialogueEditor.DraftDirty)
            {
                Navigate();
                return;
            }

            KitDialog.Show(
                string.Format(Loc.T("Your edit to {0}.{1} is not saved"), DialogueEditor.SelectedSheet,
                    DialogueEditor.SelectedKey),
                string.Format(Loc.T("Opening {0}.{1} replaces it in the editor."), sheet, key),
                new[]
                {
                    new KitDialog.Option
                    {
                        Title = Loc.T("Save, then open"),
                        Detail = string.Format(Loc.T("Writes your edit to {0}.yml first."), DialogueEditor.DraftLang),
                        Run = () =>
                        {
                            // SaveDraft may leave the draft dirty; the check below reads
                            // DraftDirty afterwards and does not assume the save went through.
                            DialogueEditor.SaveDraft();
                            // A declined save leaves the draft dirty: stay on it.
                            if (!DialogueEditor.DraftDirty)
                                Navigate();
                            else
                                RefreshEditor();
                        }
                    },
                    new KitDialog.Option
                    {
                        Title = Loc.T("Discard my edit"),
                        Danger = true,
                        Detail = string.Format(Loc.T("Opens {0}.{1}. Your edit is lost."), sheet, key),
                        Run = Navigate
                    },
                },
                Loc.T("Save, then open"));
        }

        /// <summary>
        ///     Starts a review of the selected pack against the working folder, offering to save an
        ///     unsaved draft first.
        /// </summary>
        private static void Compare()
        {
            var pack = TextMergePanel.Selected;
            // Guards the button and any other caller alike: no pack, or a review already running,
            // does nothing.
            if (pack == null || TextMergePanel.ReviewActive)
                return;
            ClosePackList();

            if (!DialogueEditor.DraftDirty)
            {
                StartReview(pack);
                return;
            }

            var save = string.Format(Loc.T("Writes your edit to {0}.yml first, so the compare includes it."),
                DialogueEditor.DraftLang);
            KitDialog.Show(
                string.Format(Loc.T("Your edit to {0}.{1} is not saved"), DialogueEditor.SelectedSheet,
                    DialogueEditor.SelectedKey),
                Loc.T("The review takes the editor's place until you push, pull or discard."),
                new[]
                {
                    new KitDialog.Option
                    {
                        Title = Loc.T("Save, then compare"),
                        Detail = save,
                        Run = () =>
                        {
                            DialogueEditor.SaveDraft();
                            // A declined save leaves the draft dirty, as in OpenEntry above.
                            if (!DialogueEditor.DraftDirty)
                                StartReview(pack);
                            else
                                RefreshEditor();
                        }
                    },
                    new KitDialog.Option
                    {
                        Title = Loc.T("Compare without it"),
                        Detail = Loc.T("The compare reads the saved file. Your draft waits in the editor."),
                        Run = () => StartReview(pack)
                    },
                }, Loc.T("Save, then compare"));
        }

        private static void StartReview(PackInfo pack)
        {
            TextMergePanel.StartScan(pack);
            // StartScan may not start a review; the last result's dismissal is cleared only when
            // one did start.
            if (TextMergePanel.ReviewActive)
                _resultDismissed = false;
            RefreshEditor();
        }

        private static void BuildEditing(Transform work)
        {
            _editCol = FabricUI.CreateColumn(work, "Editing", 10);
            FabricUI.AddLayout(_editCol, flexibleHeight: 1);
            var box = _editCol.transform;

            // The last push or pull, on a card with a dismiss x.
            _result = FabricUI.CreateHorizontalGroup(box, "Result", 8,
                new RectOffset(FabricUI.SI(8), FabricUI.SI(8), FabricUI.SI(6), FabricUI.SI(6)));
            var done = _result.AddComponent<Image>();
            done.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(4), FabricUI.SI(12));
            done.type = Image.Type.Sliced;
            done.color = new Color(GUIHelper.ColConfirm.r, GUIHelper.ColConfirm.g, GUIHelper.ColConfirm.b,
                0.08f);
            FabricUI.AddBorder(_result, new Color(GUIHelper.ColConfirm.r, GUIHelper.ColConfirm.g,
                GUIHelper.ColConfirm.b, 0.35f));
            _resultText = KitParts.Label(_result.transform, "", 14, GUIHelper.ColConfirmText);
            KitParts.Clip(_resultText);
            FabricUI.AddLayout(_resultText.gameObject, 0, flexibleWidth: 1);

            // Labelled for its target: the pack's Text after a push, the working folder after a pull.
            _resultOpen = KitButton.Create(_result.transform, "OpenFolder", "", () =>
            {
                var r = TextMergePanel.LastResult;
                if (r == null)
                    return;
                // A push opens the pack's Text folder, a pull the working folder the game loads
                // text from.
                IOUtil.OpenDeepestExisting(r.Pushed ? Path.Combine(r.PackPath, "Text") : DialogueHandler.TextLoadPath);
            }, KitVariant.Default, KitSize.Small, "folder");
            _resultBackupBtn = KitButton.Create(_result.transform, "OpenBackup", Loc.T("Open backup"), () =>
            {
                var r = TextMergePanel.LastResult;
                if (r != null && r.Backup != null)
                    IOUtil.OpenDeepestExisting(r.Backup);
            }, KitVariant.Default, KitSize.Small, "folder");
            _resultBackup = _resultBackupBtn.gameObject;

            KitButton.Create(_result.transform, "Dismiss", "", () =>
            {
                _resultDismissed = true;
                RefreshEditor();
            }, KitVariant.Ghost, KitSize.IconSmall, "x", Loc.T("Close"));

            // Which line is in the editor, the file the save writes, and the status line.
            _idRow = FabricUI.CreateHorizontalGroup(box, "Id", 8);
            _idRow.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleLeft;
            _idName = KitParts.Label(_idRow.transform, "", 14, GUIHelper.ColPackBlue);
            _idLang = KitParts.Label(_idRow.transform, "", 14, GUIHelper.ColFaint);
            KitButton.Create(_idRow.transform, "Reveal", "", DialogueEditor.RevealSelected, KitVariant.Ghost,
                KitSize.IconSmall, "folder",
                Loc.T("Show the file of this line: your working folder's, else the pack's that the game reads it from"));
            _status = KitParts.Label(_idRow.transform, "", 14, GUIHelper.ColConfirmText);
            KitParts.Clip(_status);
            _status.alignment = TextAnchor.MiddleRight; // A long message ends at the right instead of running off it.
            FabricUI.AddLayout(_status.gameObject, 0, FabricUI.S(18), flexibleWidth: 1);

            _area = KitTextArea.Create(box, "Draft", "");
            _area.Changed += t =>
            {
                DialogueEditor.SetDraft(t);
                RefreshButtons();
            };
            // The save chord in the draft field, handled in TickSaveKey.
            ((KitInputField)_area.Field).Chord = key =>
            {
                // Only S is claimed; any other key returns false and is left to the field.
                if (key != KeyCode.S)
                    return false;
                // The save runs later in TickSaveKey, outside the field's key handling.
                _saveKey = true;
                return true;
            };

            // Tags on one line: labelled chips for the common ones, the rest behind More.
            _tagBar = FabricUI.CreateHorizontalGroup(box, "Tags", 6);
            FabricUI.AddLayout(_tagBar, minHeight: FabricUI.S(30), preferredHeight: FabricUI.S(30));
            foreach (var (tag, label) in DialogueEditor.TagButtons)
                TagButton(_tagBar.transform, tag, TagMeaning(label));

            _moreGroup = FabricUI.CreateHorizontalGroup(box, "More", 6);
            FabricUI.AddLayout(_moreGroup, minHeight: FabricUI.S(30), preferredHeight: FabricUI.S(30));
            foreach (var tag in DialogueEditor.MoreTags)
                TagButton(_moreGroup.transform, tag);
            _moreGroup.SetActive(false);
            _moreButton = KitButton.Create(_tagBar.transform, "MoreToggle", Loc.T("More"), () =>
            {
                _moreTags = !_moreTags;
                _moreGroup.SetActive(_moreTags);
                RefreshButtons();
            }, KitVariant.Ghost, KitSize.Small, "chevron-down");

            var hint = KitParts.Label(_tagBar.transform, "", 14, GUIHelper.ColFaint);
            hint.gameObject.name = "Hint";
            KitParts.Clip(hint);
            hint.text = Loc.T("Tags start a new line · line breaks are stripped on save");
            FabricUI.AddLayout(hint.gameObject, flexibleWidth: 1);
            KitFit.On(_tagBar).Add(hint, 60);
            // The hint carries the full rule as a tooltip.
            hint.raycastTarget = true;
            KitTip.Set(hint.gameObject,
                Loc.T("Each tag starts its own line: a line break goes in before it. Line breaks are display-only and stripped on save."));

            _actions = FabricUI.CreateHorizontalGroup(box, "Actions", 8);

            // Delete removes the selected override; it arms before it acts.
            _delete = KitButton.Create(_actions.transform, "Delete", Loc.T("Delete override"), null,
                KitVariant.Danger, KitSize.Small, "trash");
            _delete.Arm(Loc.T("Click to delete"), 3,
                () => { DialogueEditor.DeleteSelected(); RefreshEditor(); });

            // Translate, left in a ghost variant: it navigates, it does not write.
            KitButton.Create(_actions.transform, "Translate", Loc.T("Translate this line"), () =>
            {
                if (DialogueEditor.HasSelection)
                    TextInterface.OpenGameLine(DialogueEditor.SelectedSheet, DialogueEditor.SelectedKey);
            }, KitVariant.Ghost, KitSize.Small, "language", Loc.T("Opens this line in the translator"));

            var actionSpacer = new GameObject("Spacer", typeof(RectTransform));
            actionSpacer.transform.SetParent(_actions.transform, false);
            FabricUI.AddLayout(actionSpacer, flexibleWidth: 1);
            KitLegend.Inline(_actions.transform,
                new KitHint(Loc.T("saves"), new[] { KitInput.Key(Loc.T("Ctrl")), KitInput.Plus, KitInput.Key("S") }),
                13, GUIHelper.ColFaint, 6f);

            _revert = KitButton.Create(_actions.transform, "Revert", Loc.T("Revert"), () =>
            {
                DialogueEditor.RevertDraft();
                RefreshEditor();
            });
            _save = KitButton.Create(_actions.transform, "Save", Loc.T("Save"), () =>
            {
                DialogueEditor.SaveDraft();
                RefreshEditor();
            }, KitVariant.Primary, KitSize.Normal);
            _save.FixedHeight = 32;
            _save.SetVariant(KitVariant.Primary, true);

            _emptyLine = KitParts.Label(work,
                Loc.T("Pick a line in Recent, or open a sheet and key above."), 14,
                GUIHelper.ColFaint, true).gameObject;
            _emptyLine.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
            FabricUI.AddLayout(_emptyLine, flexibleHeight: 1);
        }

        /// <summary>What a tag does, in display terms, for the meaning beside its glyph.</summary>

        private static string TagMeaning(string label)
        {
            return label switch
            {
                "NPC" => Loc.T("NPC"),
                "Hornet" => Loc.T("Hornet"),
                _ => Loc.T("line break")
            };
        }

        private static void TagButton(Transform parent, string tag, string meaning = null)
        {
            // A chip with the tag's glyph, and its meaning beside it so it reads without a tip.
            var chip = FabricUI.CreateHorizontalGroup(parent, "Tag", 6,
                new RectOffset(FabricUI.SI(10), FabricUI.SI(10), 0, 0));
            chip.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleCenter;
            FabricUI.AddLayout(chip, minHeight: FabricUI.S(30), preferredHeight: FabricUI.S(30));
            var bg = chip.AddComponent<Image>();
            bg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(4), FabricUI.SI(12));
            bg.type = Image.Type.Sliced;
            bg.color = GUIHelper.ColSurface2;
            FabricUI.AddBorder(chip, GUIHelper.ColBorderHi);
            KitHover.Attach(chip);
            KitPressShrink.Attach(chip);
            var glyph = KitParts.Label(chip.transform, tag, 13, GUIHelper.ColAccent);
            glyph.supportRichText = false; // The tags contain angle brackets.
            // Worked width at scale 1: a glyph 30 wide with a meaning 40 wide gives 20 + 30 + 1 +
            // 6 + 40 + 1 = 98.
            var width = FabricUI.S(20) + glyph.preferredWidth + 1; // Button padding plus a subpixel margin.
            // The meaning label is created only when a meaning is given; More tags show the glyph
            // alone.
            if (meaning != null)
                width += FabricUI.S(6) + KitParts.Label(chip.transform, meaning, 14, GUIHelper.ColText).preferredWidth + 1;
            FabricUI.AddLayout(chip, width, minWidth: width);
            chip.AddComponent<KitClickable>().Click = () =>
            {
                // Tags go into the draft only while a line is open.
                if (!DialogueEditor.HasSelection)
                    return;
                // InsertTag returns both the new text and the caret position; the caret is
                // restored after the text is set.
                var (text, caret) = DialogueEditor.InsertTag(_area.Text, _area.Caret, tag);
                _area.Field.text = text;
                _area.Focus(caret);
            };
        }

        /// <summary>The pack dropdown, a KitPopList on the editor column.</summary>
        private static void BuildPackList()
        {
            _packList = KitPopList.Create(_col, "PackList");
        }

        private static void TogglePackList()
        {
            _packList.Toggle();
            RefreshEditor();
        }
        internal static void ClosePackList() => _packList?.Close();

        // Every pack is listed, also those without Text yet; the Customizer's only once it has a
        // Text folder.

        private static IEnumerable<PackInfo> ListablePacks()
        {
            return PackManager.AllPacks.Where(p =>
                p.Source != PackSource.Customizer || Directory.Exists(Path.Combine(p.Path, "Text")));
        }
        private static void RefreshPackList()
        {
            var packs = ListablePacks().ToList();
            // The list anchors under whichever control is visible: the chip once a pack is picked,
            // the prompt before that.
            var anchor = (RectTransform)(_packChip.activeSelf ? _packChip.transform : _packEmpty.transform);
            _packList.Place(anchor, FabricUI.S(420), packs.Count, FabricUI.S(26));

            // The rows rebuild when the packs, their enabled state or the selected pack change.
            var active = TextMergePanel.Selected;
            var dashboard = PushPull.ResolveTarget();
            // Example: two packs with the first selected gives "2|<first path><first
            // path>True<second path>False".
            var sig = packs.Count + "|" + active?.Path + string.Join("|",
                packs.Select(p => p.Path + p.IsEnabled));
            if (!_packList.NeedsRows(sig))
                return;

            if (packs.Count == 0)
            {
                var label = KitParts.Label(_packList.Rows, Loc.T("No packs found."), 14, GUIHelper.ColFaint);
                label.alignment = TextAnchor.MiddleCenter;
                FabricUI.AddLayout(label.gameObject, minHeight: FabricUI.S(DividerH));
                return;
            }

            foreach (var p in packs)
            {
                // By reference: the selected pack is the very object from the pack list.
                var mark = active != null && ReferenceEquals(p, active);
                var row = FabricUI.CreateHorizontalGroup(_packList.Rows, "Pack", 8,
                    new RectOffset(FabricUI.SI(8), FabricUI.SI(8), 0, 0));
                FabricUI.AddLayout(row, minHeight: FabricUI.S(26), preferredHeight: FabricUI.S(26));
                var bg = row.AddComponent<Image>();
                var rest = mark ? new Color(GUIHelper.ColAccent.r, GUIHelper.ColAccent.g, GUIHelper.ColAccent.b, 0.12f) : Color.clear;
                // The marked row keeps its accent tint and gets no hover change.
                bg.color = rest;
                var pick = row.AddComponent<KitClickable>();
                var choice = p;
                pick.Click = () =>
                {
                    TextMergePanel.Selected = choice;
                    ClosePackList();
                    RefreshEditor();
                };
                if (!mark)
                    pick.Hover = on => bg.color = on ? GUIHelper.ColSurface1 : rest;

                var name = KitParts.Label(row.transform, p.Name, 14, mark ? GUIHelper.ColAccent : GUIHelper.ColText);
                KitParts.Clip(name);
                FabricUI.AddLayout(name.gameObject, 0, flexibleWidth: 1);

                var tags = new List<string>();
                // By identity: the dashboard pack's own entry.
                if (dashboard != null && ReferenceEquals(p, dashboard)) tags.Add(Loc.T("Dashboard target"));
                if (!p.IsEnabled) tags.Add(Loc.T("pending"));
                if (!Directory.Exists(Path.Combine(p.Path, "Text"))) tags.Add(Loc.T("no text yet"));
                if (p.Source == PackSource.Customizer) tags.Add(Loc.T("Customizer · pull only"));
                if (tags.Count > 0)
                    KitParts.Label(row.transform, string.Join(" · ", tags), 13, GUIHelper.ColFaint);
            }
        }

        internal static void TickPackList()
        {
            // Closes on a click outside, with both header controls passed as exemptions.
            if (_packList != null && _packList.TickClose(_packEmpty, _packChip))
            {
                ClosePackList();
                RefreshEditor();
            }
        }

        /// <summary>
        ///     The editor's refresh: the pack control, the review, the result line, the selected line,
        ///     the status line, the buttons and the flags.
        /// </summary>
        internal static void RefreshEditor()
        {
            if (_editor == null || _col == null || InterfaceMode)
                return;
            var review = TextMergePanel.ReviewActive;
            var pack = TextMergePanel.Selected;

            // The empty prompt and the pack chip share the row's start: only one is shown.
            _packEmpty.SetActive(pack == null);
            _packChip.SetActive(pack != null);
            // Hidden with no pack; while a review runs it is shown but not clickable.
            _compare.gameObject.SetActive(pack != null); // Nothing to compare against without one.
            if (pack != null)
            {
                // Fits to the label's current width; before layout FitText just sets the name.
                var clip = _packName.rectTransform.rect.width;
                FitText(_packName, pack.Name, clip);
                _packChip.GetComponent<CanvasGroup>().alpha = review ? 0.45f : 1f;
                _compare.Interactable = !review;
            }

            // The border reads brighter while the list is open.
            _packEmptyEdge.color = _packList.IsOpen
                ? GUIHelper.ColText
                : new Color(GUIHelper.ColMuted.r, GUIHelper.ColMuted.g, GUIHelper.ColMuted.b, 0.6f);

            // The rows only refresh while the list is open.
            if (_packList.IsOpen)
                RefreshPackList();
            _packList.Sync();
            RefreshOpen();

            // The review is built, torn down and the panel regrown only on a change of state, not
            // on every refresh; _wasReview tracks the last state seen.
            if (review != _wasReview)
            {
                _wasReview = review;
                if (review)
                {
                    // The drawer's open state is stored before it is forced shut, so leaving the
                    // review restores whatever the user had.
                    _flagsBeforeReview = _flagsOpen;
                    SetFlagsOpen(false);
                    TextReview.Build(_reviewCol.transform);
                }
                else
                {
                    TextReview.Clear();
                    SetFlagsOpen(_flagsBeforeReview);
                }

                Grow(review);
            }

            _reviewCol.SetActive(review);
            // Counts are refreshed on every pass while the review is up.
            if (review)
                TextReview.RefreshCounts();

            var open = DialogueEditor.HasSelection;
            _editCol.SetActive(!review && open);
            _emptyLine.SetActive(!review && !open);

            // Kept across switches (_shownResult), dismissed only by its own x or by the next action.
            var result = TextMergePanel.LastResult;
            // By reference: a new result object, even with the same text, clears an earlier
            // dismissal.
            if (!ReferenceEquals(result, _shownResult))
            {
                _shownResult = result;
                _resultDismissed = false;
            }

            // A dismissed result stays hidden until a different result object arrives.
            var showResult = result != null && !_resultDismissed;
            _result.SetActive(showResult);
            if (showResult)
            {
                FitText(_resultText, result.Text, _resultText.rectTransform.rect.width);
                _resultOpen.SetLabel(result.Pushed ? Loc.T("Open pack folder") : Loc.T("Open working folder"));
                KitTip.Set(_resultOpen.gameObject,
                    result.Pushed
                        ? string.Format(Loc.T("{0}/Text/ in your file browser"), Path.GetFileName(result.PackPath))
                        : Loc.T("Text/ in the working folder in your file browser"));
                // The backup button appears only when the action left a backup.
                _resultBackup.SetActive(result.Backup != null);
                if (result.Backup != null)
                    KitTip.Set(_resultBackup,
                        string.Format(result.Pushed
                            ? Loc.T("{0}: the state before this push. Copy it back to undo.")
                            : Loc.T("{0}: the state before this pull. Copy it back to undo."), result.Backup));
            }

            if (open)
            {
                // The draft follows the selection when it changes, not every refresh, so typing survives.
                if (DialogueEditor.SelectionVersion != _seenVersion)
                {
                    // BuildEditor resets _seenVersion to -1, so the first refresh after a build
                    // always loads the draft into the area.
                    _seenVersion = DialogueEditor.SelectionVersion;
                    _area.SetText(DialogueEditor.Draft);
                }

                _idName.text = DialogueEditor.SelectedSheet + "." + DialogueEditor.SelectedKey;
                // Names the file the save writes.
                _idLang.text = string.Format(Loc.T("→ {0}.yml"), DialogueEditor.DraftLang);
            }

            RefreshStatus();
            RefreshButtons();
            RefreshFlags();
        }

        /// <summary>
        ///     Writes the status line. The Merger's message and the editor's race for the same Text:
        ///     the newer one wins, since each is timed from when it was set. Danger shows red.
        /// </summary>
        private static void RefreshStatus()
        {
            var merge = TextMergePanel.Status;
            // The merge message is timed only when its text changes, so repeating the same message
            // does not restart its 4 seconds.
            if (merge != _mergeStatus)
            {
                _mergeStatus = merge;
                // _mergeStatusAt starts at -999, so before any merge message a fresh draft message
                // always passes the age check.
                _mergeStatusAt = Time.realtimeSinceStartup;
            }

            var (draft, danger, draftAt) = DialogueEditor.Status;
            var now = Time.realtimeSinceStartup;
            // The draft message shows for 4 seconds and only if it is no older than the merge
            // message; on a tie the draft wins. Example: merge set at 10.0 s, draft at 12.0 s: at
            // 13 s the draft shows, at 16.5 s neither does.
            if (!string.IsNullOrEmpty(draft) && now - draftAt < 4f && draftAt >= _mergeStatusAt)
            {
                StatusText(draft);
                _status.color = danger ? GUIHelper.ColDangerText : GUIHelper.ColConfirmText;
            }
            else if (!string.IsNullOrEmpty(merge) && now - _mergeStatusAt < 4f)
            {
                StatusText(merge);
                _status.color = GUIHelper.ColMuted;
            }
            else
            {
                // Both messages expired, or none set: the line is blank.
                _status.text = "";
            }
        }

        /// <summary>Fits a status line into the label's own rect.</summary>

        private static void StatusText(string s)
        {
            var w = _status.rectTransform.rect.width;
            // Before layout the rect has no width, so the text is set unfitted.
            if (w > 1f)
                KitText.Fit(_status, s, w);
            else
                _status.text = s;
        }

        /// <summary>
        ///     Runs the save the draft field's chord raised, outside the field's own key handling.
        /// </summary>
        internal static void TickSaveKey()
        {
            if (!_saveKey)
                return;
            // The flag is consumed even when nothing is dirty, so an old chord cannot trigger a
            // later save.
            _saveKey = false;
            // No write for a clean draft, so an idle Ctrl+S changes nothing.
            if (!DialogueEditor.DraftDirty)
                return;
            DialogueEditor.SaveDraft();
            RefreshEditor();
        }

        // ----- Shared pieces --------------------------------------------------------------------

        private static void RefreshButtons()
        {
            if (_save == null)
                return;
            var dirty = DialogueEditor.DraftDirty;
            _revert.Interactable = dirty;
            _save.Interactable = dirty;
            // The asterisk marks unsaved text on the button itself.
            _save.SetLabel(dirty ? Loc.T("Save") + " *" : Loc.T("Save"));
            _moreButton.SetLabel(_moreTags ? Loc.T("Less") : Loc.T("More"));
            _moreButton.SetIcon(_moreTags ? "chevron-up" : "chevron-down");
        }

        // ----- Review lists ---------------------------------------------------------------------

        /// <summary>How far the editor panel grows upward while a review shows.</summary>
        private const float ReviewGrow = 260f;

        private static void Grow(bool review)
        {
            var grow = 0f;
            // Review off, or a rolled panel, leaves grow at 0, so SetGrow below also undoes an
            // earlier grow.
            if (review && !_editor.Rolled)
            {
                // A rolled panel has no height to measure.
                var r = _editor.StageRectNow;

                // The grow stops short of the docked band above the panel, or of the screen's top.
                var band = KitDock.KeepClearRect(0);
                // When the docked band overlaps the panel horizontally, the top limit is 12 below
                // the band's bottom; otherwise it is a fixed 110.
                var above = r.x < band.xMax && r.xMax > band.x ? band.yMax + 12f : 110f;
                // Example: r.y 300 with no overlapping band gives min(260, 300 - 110) = 190. r.y
                // 100 gives -10, clamped to 0. Room for more than 260 still stops at ReviewGrow.
                grow = Mathf.Clamp(Mathf.Min(ReviewGrow, r.y - above), 0, ReviewGrow);
            }

            // The panel is always given the computed value, so leaving a review shrinks it back.
            _editor.SetGrow(grow);
        }

        private static void BuildFlags(Transform body)
        {
            // A rebuilt drawer has an empty list, so the signature is reset to force SetItems.
            _flagSig = null;

            // The folded strip: an icon, the vertical FLAGS label and the changed-count chip.
            _flagStrip = new GameObject("FlagStrip", typeof(RectTransform));
            _flagStrip.transform.SetParent(body, false);
            FabricUI.AddLayout(_flagStrip, FabricUI.S(44), minWidth: FabricUI.S(44), flexibleWidth: 0);
            var sImg = _flagStrip.AddComponent<Image>();
            sImg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(5), FabricUI.SI(12));
            sImg.type = Image.Type.Sliced;
            sImg.color = GUIHelper.ColSurface1;
            FabricUI.AddBorder(_flagStrip, GUIHelper.ColBorderHi, 5, 1);
            KitHover.Attach(_flagStrip);
            KitTip.Set(_flagStrip, Loc.T("Flags changed by dialogue"));

            var icon = KitParts.Icon(_flagStrip.transform, "flag", GUIHelper.ColMuted, 18);
            FabricUI.AddLayout(icon.gameObject, ignoreLayout: true);
            Place(icon.rectTransform, 12, 18);
            icon.gameObject.SetActive(icon.sprite != null);

            // The label reads up the strip, below the icon.
            var word = KitParts.Label(_flagStrip.transform, Loc.T("FLAGS"), 13, GUIHelper.ColMuted);
            word.fontStyle = FontStyle.Bold;
            KitLetterSpacing.Set(word, 0.14f);
            var wordRt = word.rectTransform;
            wordRt.anchorMin = wordRt.anchorMax = new Vector2(0.5f, 1f);
            wordRt.pivot = new Vector2(1f, 0.5f);
            wordRt.sizeDelta = new Vector2(FabricUI.S(120f), FabricUI.S(20f));
            wordRt.anchoredPosition = new Vector2(0, -FabricUI.S(44f)); // Clear of the icon above it.
            wordRt.localRotation = Quaternion.Euler(0, 0, 90);
            word.alignment = TextAnchor.MiddleRight;

            // The chip: the count of changed flags, at the strip's foot, in the warn tone.
            _flagChip = KitChip.Create(_flagStrip.transform, "", KitChipTone.Warn).gameObject;
            FabricUI.AddLayout(_flagChip, ignoreLayout: true);
            var chipRt = (RectTransform)_flagChip.transform;
            chipRt.pivot = chipRt.anchorMax = chipRt.anchorMin = new Vector2(0.5f, 0f);
            chipRt.anchoredPosition = new Vector2(0, FabricUI.S(12));
            chipRt.sizeDelta = new Vector2(FabricUI.S(32), FabricUI.S(20));
            _flagChipText = _flagChip.GetComponentInChildren<Text>();
            var click = _flagStrip.AddComponent<KitClickable>();
            // Closed at review start, the drawer stays closed until the review ends.
            click.Click = () => { if (!TextMergePanel.ReviewActive) SetFlagsOpen(true); };
            click.Hover = on => word.color = on ? GUIHelper.ColText : GUIHelper.ColMuted;

            // The drawer, shown in the strip's place when open.
            _flagDrawer = FabricUI.CreateVerticalGroup(body, "FlagDrawer", 8, new RectOffset(FabricUI.SI(14), 0, 0, 0));
            FabricUI.AddLayout(_flagDrawer, FabricUI.S(380), minWidth: FabricUI.S(380), flexibleWidth: 0);

            // The divider line along the drawer's left edge.
            var divider = new GameObject("Line", typeof(RectTransform));
            divider.transform.SetParent(_flagDrawer.transform, false);
            divider.AddComponent<Image>().color = GUIHelper.ColBorder;
            FabricUI.AddLayout(divider, ignoreLayout: true);
            var dRt = (RectTransform)divider.transform;
            dRt.anchorMin = Vector2.zero;
            dRt.anchorMax = new Vector2(0, 1);
            dRt.pivot = new Vector2(0f, 0.5f);
            dRt.offsetMin = Vector2.zero;
            // At least one pixel wide at any UI scale, so the line never vanishes.
            dRt.offsetMax = new Vector2(Mathf.Max(1f, FabricUI.S(1)), 0);
            var head = KitParts.Row(_flagDrawer.transform, "Head", 8);

            KitButton.Create(head, "Fold", Loc.T("FLAGS"), () => SetFlagsOpen(false), KitVariant.Ghost,
                KitSize.Small, "chevron-right");
            _flagChanged = KitParts.Label(head, "", 14, GUIHelper.ColMuted);

            var filters = KitParts.Row(_flagDrawer.transform, "Filter", 8);
            _flagFilter = KitParts.Field(filters, "FlagFilter", Loc.T("Filter flags"));
            _flagFilter.onValueChanged.AddListener(_ => RefreshFlags());
            var story = KitSwitchRow.Create(filters, Loc.T("Story only"), _storyOnly,
                on => { _storyOnly = on; RefreshFlags(); });
            // A fixed width, so the filter field keeps the rest of the row.
            FabricUI.AddLayout(story.Root.transform.parent.gameObject, FabricUI.S(130), flexibleWidth: 0);

            _flagList = KitList.Create(_flagDrawer.transform, "Flags", MakeFlagRow, BindFlagRow);
            _flagsEmpty = KitParts.Label(_flagDrawer.transform, "", 14, GUIHelper.ColFaint, true);

            var foot = KitParts.Row(_flagDrawer.transform, "Foot", 8);
            var resetAll = KitButton.Create(foot, "ResetAll", Loc.T("Reset all"), () =>
            {
                DialogueFlagTracker.RevertAll();
                RefreshFlags();
            }, KitVariant.Quiet, KitSize.Small);
            var clear = KitButton.Create(foot, "Clear", Loc.T("Clear"), () =>
            {
                DialogueFlagTracker.ClearLog();
                // Pending typed values belong to the cleared log, so they go with it.
                _flagEdit.Clear();
                RefreshFlags();
            }, KitVariant.Ghost, KitSize.Small);
            KitParts.Share(resetAll, 1);
            KitParts.Share(clear, 1);

            // Applies the state kept across rebuilds instead of always opening folded.
            SetFlagsOpen(_flagsOpen);
        }

        /// <summary>Pins a square at the top centre of its parent, down from the top.</summary>
        private static void Place(RectTransform rt, float down, float size)
        {
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0, -FabricUI.S(down));
            rt.sizeDelta = new Vector2(FabricUI.S(size), FabricUI.S(size));
        }

        // ----- Flag drawer ----------------------------------------------------------------------

        /// <summary>
        ///     Folded, else open, both one click away: the drawer is not a panel of its own, and the
        ///     fold state is never saved.
        /// </summary>
        private static void SetFlagsOpen(bool open)
        {
            _flagsOpen = open;
            // The open state is stored before the build, and BuildFlags applies it at the end.
            if (_flagStrip == null)
                return;
            _flagStrip.SetActive(!open);
            _flagDrawer.SetActive(open);

            // Opening re-reads the tracker, whose log can have changed while this was folded.
            _flagSig = null;
            RefreshFlags();
        }

        private static void RefreshFlags()
        {
            if (_flagStrip == null)
                return;
            // Counts flags whose current value differs from the original; Equals also handles null
            // on either side. The chip updates even while the drawer is folded.
            var changed = DialogueFlagTracker.Changes.Values.Count(c => !Equals(c.Current, c.Original));
            _flagChip.SetActive(changed > 0);
            _flagChipText.text = changed.ToString();
            // Folded: only the strip's chip is kept current; the list waits until SetFlagsOpen
            // re-reads it.
            if (!_flagsOpen)
                return;

            // This count comes from the tracker, not from the filtered rows.
            _flagChanged.text = string.Format(Loc.T("Changed: {0}"), DialogueFlagTracker.Count);
            var q = _flagFilter.text ?? "";
            _flagRows.Clear();
            _flagRows.AddRange(DialogueFlagTracker.Changes.Values
                .Where(c => !_storyOnly || c.Story)
                .Where(c => q.Length == 0 || c.Name.IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderByDescending(c => c.LastChange));

            var empty = _flagRows.Count == 0;
            _flagList.gameObject.SetActive(!empty);
            _flagsEmpty.gameObject.SetActive(empty);
            _flagsEmpty.text = DialogueFlagTracker.Count == 0
                ? Loc.T("No PlayerData flags changed yet. First-meetings, story beats and quest steps set flags — repeatable greetings usually set none.")
                : _storyOnly
                    ? Loc.T("No story/NPC flags changed. Turn off \"Story only\" to see all changes.")
                    : Loc.T("No rows match the current filter.");

            // _openEnum is part of the signature because an open enum row is taller; toggling it
            // must rebuild heights, not just rebind.
            var sig = q + _storyOnly + _openEnum + "#" + string.Join("|",
                _flagRows.Select(c => c.Name + c.Kind));
            if (sig == _flagSig)
            {
                _flagList.Rebind();
                return;
            }

            _flagSig = sig;
            _flagKinds.Clear();
            _flagHeights.Clear();
            foreach (var c in _flagRows)
            {
                // Bool maps to kind 0, Enum to 2, everything else to 1: the same numbering
                // MakeFlagRow switches on.
                _flagKinds.Add(c.Kind == FlagKind.Bool ? 0 : c.Kind == FlagKind.Enum ? 2 : 1);
                var design = 52f; // Name + original, plus the row's padding and rule.
                // Same condition as the option rows in BindFlagRow, so the extra height is
                // reserved only where options are actually drawn.
                if (c.Kind == FlagKind.Enum && c.Name == _openEnum && c.Current != null &&
                    c.Current.GetType().IsEnum)
                    design += System.Enum.GetValues(c.Current.GetType()).Length * 24f;
                _flagHeights.Add(FabricUI.S(design));
            }

            _flagList.SetItems(_flagKinds, _flagHeights);
        }

        private static RectTransform MakeFlagRow(int kind, Transform parent)
        {
            var row = FabricUI.CreateVerticalGroup(parent, "Flag", 2, new RectOffset(0, FabricUI.SI(4),
                FabricUI.SI(6), FabricUI.SI(6)));
            var refs = row.AddComponent<FlagRowRef>();

            var top = KitParts.Row(row.transform, "Top", 8);
            var left = FabricUI.CreateVerticalGroup(top, "Left", 2);
            FabricUI.AddLayout(left, 0, flexibleWidth: 1);
            // Clipped, since the drawer is no wide panel and a long name must not wrap.
            refs.Name = KitParts.Label(left.transform, "", 14, GUIHelper.ColMuted);
            KitParts.Clip(refs.Name);
            refs.Orig = KitParts.Label(left.transform, "", 13, GUIHelper.ColFaint);
            KitParts.Clip(refs.Orig);

            var right = KitParts.Row(top, "Right", 6);
            switch (kind)
            {
                case 0:
                    refs.BoolLabel = KitParts.Label(right, "", 13, GUIHelper.ColText);
                    refs.Switch = KitSwitch.Create(right);
                    break;
                case 1:
                    refs.Field = KitParts.Field(right, "Value", "", "");
                    Narrow(refs.Field, 56f);
                    refs.Field.onValueChanged.AddListener(v =>
                    {
                        // Null until the first bind; typing into an unbound row records nothing.
                        if (refs.Current != null)
                            _flagEdit[refs.Current] = v;
                    });
                    refs.Set = KitButton.Create(right, "Set", Loc.T("Set"), null, KitVariant.Default,
                        KitSize.Small);
                    refs.Revert = KitButton.Create(right, "Revert", "", null, KitVariant.Default,
                        KitSize.IconSmall, "refresh", Loc.T("Revert"));
                    break;
                default:
                    refs.Drop = KitButton.Create(right, "Value", "", null, KitVariant.Default, KitSize.Small,
                        "chevron-down");
                    refs.Revert = KitButton.Create(right, "Revert", "", null, KitVariant.Default,
                        KitSize.IconSmall, "refresh", Loc.T("Revert"));
                    // The enum's options, indented under the row.
                    refs.Options =
                        FabricUI.CreateVerticalGroup(row.transform, "Options", 0, new RectOffset(FabricUI.SI(24), 0, 0, 0)).transform;
                    break;
            }

            // The rule last, so it draws over the children's padding.
            var rule = new GameObject("Rule", typeof(RectTransform));
            rule.transform.SetParent(row.transform, false);
            rule.AddComponent<Image>().color = new Color(GUIHelper.ColBorder.r, GUIHelper.ColBorder.g, GUIHelper.ColBorder.b, 0.6f);
            FabricUI.AddLayout(rule, ignoreLayout: true);
            var rRt = (RectTransform)rule.transform;
            rRt.anchorMin = Vector2.zero;
            rRt.anchorMax = new Vector2(1, 0);
            rRt.pivot = new Vector2(0.5f, 0f);
            rRt.offsetMin = Vector2.zero;
            rRt.offsetMax = new Vector2(0, Mathf.Max(1f, FabricUI.S(1)));

            return (RectTransform)row.transform;
        }

        private static void BindFlagRow(RectTransform row, int i)
        {
            var c = _flagRows[i];
            var refs = row.GetComponent<FlagRowRef>();
            // Rows are recycled, so the row's flag name is set on every bind; the field's change
            // listener writes _flagEdit under this name.
            refs.Current = c.Name;

            var changed = !Equals(c.Current, c.Original);
            FitText(refs.Name, c.Name, refs.Name.rectTransform.rect.width);
            refs.Name.color = changed ? GUIHelper.ColWarn :
                // Without the Story filter, story flags stand out in blue.
                !_storyOnly && c.Story ? GUIHelper.ColPackBlue : GUIHelper.ColMuted;
            refs.Orig.text = string.Format(Loc.T("orig: {0}"), c.Original);

            var name = c.Name;
            var kind = c.Kind;
            switch (kind)
            {
                case FlagKind.Bool:
                {
                    // A current value that is not a bool shows as False.
                    var val = c.Current is bool b && b;
                    refs.BoolLabel.text = val ? Loc.T("True") : Loc.T("False");
                    refs.BoolLabel.color = val ? GUIHelper.ColText : GUIHelper.ColFaint;
                    refs.Switch.Set(val, false);
                    refs.Switch.Changed = v =>
                    {
                        DialogueFlagTracker.TrySet(name, kind, v);
                        RefreshFlags();
                    };
                    break;
                }
                case FlagKind.Int or FlagKind.String:
                {
                    // A focused field keeps what the user is typing; otherwise it shows a pending
                    // edit first, then the current value, else empty.
                    if (!refs.Field.isFocused)
                        refs.Field.SetTextWithoutNotify(_flagEdit.TryGetValue(name, out var t) ? t : c.Current?.ToString() ?? "");
                    refs.Set.Click = () =>
                    {
                        var v = refs.Field.text ?? "";
                        if (kind == FlagKind.Int) // Unparseable text keeps its flag and edit both.
                        {
                            if (int.TryParse(v, out var n))
                            {
                                DialogueFlagTracker.TrySet(name, kind, n);
                                _flagEdit.Remove(name);
                            }
                        }
                        else
                        {
                            DialogueFlagTracker.TrySet(name, kind, v);
                            _flagEdit.Remove(name);
                        }

                        RefreshFlags();
                    };
                    refs.Revert.Interactable = changed;
                    refs.Revert.Click = () =>
                    {
                        DialogueFlagTracker.RevertToOriginal(name);
                        _flagEdit.Remove(name);
                        RefreshFlags();
                    };
                    break;
                }
                default: // Enum
                {
                    refs.Drop.SetLabel(c.Current?.ToString() ?? "");
                    refs.Drop.Click = () =>
                    {
                        // Only one enum is open at a time: opening one closes the other, and
                        // clicking the open one folds it.
                        _openEnum = _openEnum == name ? null : name;
                        RefreshFlags();
                    };
                    refs.Revert.Interactable = changed;
                    refs.Revert.Click = () =>
                    {
                        DialogueFlagTracker.RevertToOriginal(name);
                        // Reverting closes the options so the row returns to its folded height.
                        _openEnum = null;
                        RefreshFlags();
                    };
                    // Option rows are cleared on every bind because a recycled row may carry the
                    // options of another enum.
                    FabricUI.ClearChildren(refs.Options);
                    if (_openEnum == name && c.Current != null && c.Current.GetType().IsEnum)
                    {
                        foreach (var opt in System.Enum.GetValues(c.Current.GetType()))
                        {
                            var o = opt;
                            // Equals compares boxed enum values, so the selected option is found
                            // by value.
                            var sel = Equals(o, c.Current);
                            var item = FabricUI.CreateHorizontalGroup(refs.Options, "Option", 6);
                            FabricUI.AddLayout(item, minHeight: FabricUI.S(24), preferredHeight: FabricUI.S(24));
                            // A transparent Image still takes raycasts in Unity UI, so the whole
                            // option row is clickable, not only its label.
                            item.AddComponent<Image>().color = Color.clear;
                            KitHover.Attach(item);
                            KitDot.Create(item.transform).Set(sel ? KitDotState.On : KitDotState.Absent,
                                sel ? GUIHelper.ColConfirm : GUIHelper.ColFaint);
                            KitParts.Label(item.transform, o.ToString(), 14, sel ? GUIHelper.ColText : GUIHelper.ColMuted);
                            item.AddComponent<KitClickable>().Click = () =>
                            {
                                DialogueFlagTracker.TrySet(name, kind, o);
                                _openEnum = null;
                                RefreshFlags();
                            };
                        }
                    }

                    break;
                }
            }
        }

        /// <summary>
        ///     Fits a string into a width once the label has one; before layout it just sets it.
        /// </summary>
        private static void FitText(Text t, string s, float w)
        {
            // Null text is shown as empty in both branches.
            if (w > 1f)
                KitText.Fit(t, s ?? "", w);
            else
                t.text = s ?? "";
        }

        /// <summary>Lays the panel's content out as one column.</summary>
        private static Transform Column(RectTransform content, float gap)
        {
            var col = content.gameObject.AddComponent<KitColumnLayout>();
            col.spacing = FabricUI.S(gap);
            col.childControlWidth = col.childControlHeight = true;
            col.childForceExpandWidth = true;
            col.childForceExpandHeight = false;
            return content;
        }

        /// <summary>
        /// One row of the Recent list: either a divider, with no sheet, key or text, or a logged or
        /// override line with its fade alpha.
        /// </summary>
        private struct RecentItem
        {
            public bool Divider;
            public string Sheet;
            public string Key;
            public string Text;
            public float Alpha;
        }
    }
}
