/*
 * Builds and refreshes a pair of editing panels: a rail that lists recently shown text lines, and
 * an editor for one line's override, pack comparison and dialogue-changed flags. Each panel holds
 * two sibling builds, game text and the interface translator, and ShowMode shows only the one that
 * InterfaceMode selects. All state is static and shared between the two panels, so a row picked in
 * the rail selects the editor's line through DialogueEditor and RefreshEditor. BuildRecent and
 * BuildEditor must run first; until then every Refresh and Tick method returns early on its null
 * fields. Keyboard chords from the draft field only set pending flags, and the Tick methods
 * consume those flags later.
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
using UnityEngine.UI;

namespace Stitchwork.GUI.Pillars;

/// <summary>
/// Every member is static, so only one rail and one editor exist at a time; building a panel again
/// overwrites the fields that point at the previous one.
/// </summary>
internal static class TextPanels
{
    /// <summary>
    /// Upper limit, in unscaled units, of the extra height Grow adds while a review is open; Grow
    /// returns less when the space above the panel is smaller.
    /// </summary>
    private const float ReviewGrow = 260f;

    // --- Recent ---
    public static readonly Vector2 RecentSize = new(250, 600);
    /// <summary>
    /// Two fixed default sizes, one for each panel.
    /// </summary>
    public static readonly Vector2 EditorSize = new(1100, 440);
    private static InputField _rSearch;
    private static Text _rCount;
    private static KitList _rList;
    private static Text _rEmpty;
    /// <summary>
    /// Row data for the rail's KitList, indexed like the list's items; BindRecentRow reads it by
    /// index, so it must stay in step with _rKinds and _rHeights.
    /// </summary>
    private static readonly List<RecentItem> _rItems = new();
    /// <summary>
    /// Row kind per item: 0 is a log or override entry, 1 is the divider, matching the two branches
    /// of MakeRecentRow.
    /// </summary>
    private static readonly List<int> _rKinds = new();
    /// <summary>
    /// Row heights already passed through FabricUI.S, one per item.
    /// </summary>
    private static readonly List<float> _rHeights = new();
    /// <summary>
    /// Signature of the item set last handed to SetItems; null forces the next refresh to rebuild
    /// the list.
    /// </summary>
    private static string _rSig;
    /// <summary>
    /// Unscaled heights; every use wraps them in FabricUI.S. DividerH also sizes the empty label in
    /// the pack list.
    /// </summary>
    private const float RecentRowH = 48f;
    private const float DividerH = 28f;

    // The panel holds two builds: GameText and the interface's Translate.
    private static KitPanel _recent;
    private static KitSegmented _modes;
    private static GameObject _recentGame, _recentUi, _editorGame, _editorUi;

    /// <summary>
    /// A column that takes the remaining height. Both builds of a panel are made with it as
    /// siblings, and ShowMode turns them on and off.
    /// </summary>
    private static GameObject Mode(Transform col, string name, float gap)
    {
        var g = FabricUI.CreateColumn(col, name, gap);
        FabricUI.AddLayout(g, flexibleHeight: 1);
        return g;
    }

    /// <summary>
    /// Callback of the segmented control: index 1 means Translate, and any other index means game
    /// text.
    /// </summary>
    private static void SetMode(int mode)
    {
        InterfaceMode = mode == 1;
        UiDiagnostics.Note("Text mode " + (InterfaceMode ? "Translate" : "Game text"));
        ShowMode();
    }

    /// <summary>Switch to the interface and stay there.</summary>
    internal static void ShowTranslate()
    {
        // Returning early here skips TextInterface.Shown and the closing of the popups when
        // Translate is already showing.
        if (InterfaceMode) return;
        InterfaceMode = true;
        // Keeps the segmented control in step with the mode; the null check covers an editor that
        // has no rail built yet.
        _modes?.Select(1);
        ShowMode();
    }

    /// <summary>Which build the shared rail shows, and its name.</summary>
    private static void ShowMode()
    {
        var translate = InterfaceMode;
        // Each game build is created together with its interface build, so one null check covers
        // both objects.
        if (_recentGame != null) { _recentGame.SetActive(!translate); _recentUi.SetActive(translate); }
        if (_editorGame != null) { _editorGame.SetActive(!translate); _editorUi.SetActive(translate); }

        // Set_active alone leaves the headings saying Recent and Editor.
        if (_recent != null) _recent.SetTitle(translate ? TextInterface.RailTitle : Loc.T("Recent"));
        if (_editor != null) _editor.SetTitle(translate ? Loc.T("Translation") : Loc.T("Editor"));

        // The editor's pack picker and its grow would cover the interface's own controls.
        if (translate)
        {
            ClosePackList();
            CloseColorPicker();
            if (_editor != null) _editor.SetGrow(0f);
            TextInterface.Shown();
        }
        else
        {
            // Both Refresh methods return early while InterfaceMode is on, so on the way back to
            // game text they run here to catch up on anything that changed meanwhile.
            RefreshRecent();
            RefreshEditor();
            if (_editor != null) Grow(_wasReview);
        }
    }

    /// <summary>
    /// Defaults to game text. Because it is static it survives a rebuild of the panels, and
    /// BuildRecent reads it to choose the starting segment.
    /// </summary>
    internal static bool InterfaceMode { get; private set; }

    /// <summary>
    /// Order matters: the segmented control comes first, then the two mode columns under the same
    /// parent, and ShowMode runs last so the right build shows and the list fills on the first
    /// frame.
    /// </summary>
    public static void BuildRecent(KitPanel panel)
    {
        _recent = panel;
        var col = Column(panel.Content, 12f);

        _modes = KitSegmented.Create(col, new[] { Loc.T("Game text"), Loc.T("Translate") },
            InterfaceMode ? 1 : 0, SetMode);

        _recentGame = Mode(col, "GameText", 12f);
        var recent = _recentGame.transform;
        // Cleared so the first RefreshRecent on this new KitList always calls SetItems, even when
        // the signature equals the one from a previous build.
        _rSig = null;
        _rSearch = KitParts.Field(recent, "Search", Loc.T("Search text"), "");
        // Each keystroke in the search field runs a full refresh of the rail.
        _rSearch.onValueChanged.AddListener(_ => RefreshRecent());
        _rCount = KitParts.Label(recent, "", 13, GUIHelper.ColFaint);

        _rList = KitList.Create(recent, "Entries", MakeRecentRow, BindRecentRow);
        _rEmpty = KitParts.Label(recent, "", 14, GUIHelper.ColFaint, center: true);

        KitButton.Create(recent, "ClearLog", Loc.T("Clear log"), () => { TextLog.ClearLog(); RefreshRecent(); },
            KitVariant.Ghost, KitSize.Small);

        _recentUi = Mode(col, "Translate", 12f);
        TextInterface.BuildList(panel, _recentUi.transform);

        panel.gameObject.AddComponent<TextRecentDriver>();
        ShowMode();
    }

    /// <summary>
    /// Case-insensitive ordinal substring test that treats a null field as no match; RefreshRecent
    /// calls it only with a non-empty query.
    /// </summary>
    private static bool Has(string s, string q) =>
        s != null && s.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;

    internal static void RefreshRecent()
    {
        // Returns when the rail is not built, the plugin config is not loaded yet, or the
        // translator is showing.
        if (_rList == null || Plugin.Config == null || InterfaceMode) return;

        var q = _rSearch.text ?? "";
        // The visible count is kept within 5..50: a configured 100 becomes 50 and a configured 2
        // becomes 5.
        var maxVisible = Mathf.Clamp(Plugin.Config.TextLogMaxVisible, 5, 50);
        var duration = Plugin.Config.TextLogDuration;

        _rItems.Clear();
        if (q.Length == 0)
        {
            // All of it, with lifecycle dimming.
            TextLog.UpdateEntryLifecycle(maxVisible, duration);
            // With no query, every log entry is listed in log order. Entries whose index is below
            // maxVisible are fully opaque; later ones take the entry's fade opacity for the
            // configured duration. With maxVisible 5, entries 0 to 4 show at alpha 1.
            for (var i = 0; i < TextLog.EntryCount; i++)
            {
                var e = TextLog.Entry(i);
                _rItems.Add(new() { Sheet = e.SheetName, Key = e.KeyName, Text = e.Text,
                                     Alpha = i < maxVisible ? 1f : e.GetFadeOpacity(duration) });
            }
            _rCount.text = string.Format(Loc.T("{0} entries · newest first"), TextLog.EntryCount);
        }
        else
        {
            // When searching, show log hits and loaded strings the log has not.
            var shown = new HashSet<string>();
            var inLog = 0;
            for (var i = 0; i < TextLog.EntryCount; i++)
            {
                var e = TextLog.Entry(i);
                // A log entry matches when the query appears in its sheet name, key name or text.
                if (!Has(e.SheetName, q) && !Has(e.KeyName, q) && !Has(e.Text, q)) continue;
                _rItems.Add(new() { Sheet = e.SheetName, Key = e.KeyName, Text = e.Text, Alpha = 1f });
                shown.Add(e.SheetName + "|" + e.KeyName);
                inLog++;
            }

            var extra = 0;
            foreach (var (s, k, t) in DialogueHandler.SearchCache(q, shown))
            {
                // The divider goes in only before the first cache hit, so a search with no extra
                // hits shows no divider at all.
                if (extra == 0) _rItems.Add(new() { Divider = true });
                _rItems.Add(new() { Sheet = s, Key = k, Text = t, Alpha = 1f });
                extra++;
            }

            _rCount.text = string.Format(Loc.T("{0} in the log · {1} in loaded overrides"), inLog, extra);
        }

        // When nothing is listed, the list is hidden and the empty label says either that the
        // search found nothing or that the log is empty.
        var empty = _rItems.Count == 0;
        _rList.gameObject.SetActive(!empty);
        _rEmpty.gameObject.SetActive(empty);
        _rEmpty.text = q.Length > 0 ? Loc.T("No matches in log or loaded overrides.") : Loc.T("No entries yet.");

        // Signature made of the query, the item count and the first item's id, for example
        // "door#3Menu|Title". When it is unchanged, Rebind only refreshes the rows already built,
        // and because they read _rItems at bind time, changed alphas and texts still show.
        var sig = q + "#" + _rItems.Count + (_rItems.Count > 0 ? _rItems[0].Sheet + "|" + _rItems[0].Key : "");
        if (sig == _rSig) { _rList.Rebind(); return; }
        _rSig = sig;

        _rKinds.Clear(); _rHeights.Clear();
        foreach (var it in _rItems)
        {
            // With no log hits the first item is the divider, whose null sheet and key give "|" in
            // the signature.
            _rKinds.Add(it.Divider ? 1 : 0);
            _rHeights.Add(FabricUI.S(it.Divider ? DividerH : RecentRowH));
        }
        _rList.SetItems(_rKinds, _rHeights);
    }

    /// <summary>
    /// BindRecentRow looks up the Id and Line children by name, and the CanvasGroup and
    /// KitClickable on the row, so those names and components must stay.
    /// </summary>
    private static RectTransform MakeRecentRow(int kind, Transform parent)
    {
        if (kind == 1)
        {
            var go = new GameObject("Divider", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = KitParts.Label(go.transform, Loc.T("Loaded overrides, not seen this session"), 13, GUIHelper.ColFaint);
            KitParts.Clip(t);
            // The label is stretched inside the divider row with 8 units of margin on three sides
            // and 2 at the bottom.
            FabricUI.SetStretch(t.rectTransform, FabricUI.S(8f), FabricUI.S(8f), FabricUI.S(8f), FabricUI.S(2f));
            return (RectTransform)go.transform;
        }

        var row = FabricUI.CreateVerticalGroup(parent, "Entry", 2f,
            new RectOffset(FabricUI.SI(8f), FabricUI.SI(8f), FabricUI.SI(7f), FabricUI.SI(7f)));
        KitParts.SelectableRow(row);
        row.AddComponent<CanvasGroup>();
        var id = KitParts.Label(row.transform, "", 13, GUIHelper.ColPackBlue); id.name = "Id";
        KitParts.Clip(id);
        var line = KitParts.Label(row.transform, "", 14, GUIHelper.ColMuted); line.name = "Line";
        line.supportRichText = false; // Game text carries markup-like sequences; show it raw.
        KitParts.Clip(line);
        return (RectTransform)row.transform;
    }

    private static void BindRecentRow(RectTransform row, int i)
    {
        var it = _rItems[i];
        // Dividers have nothing to bind; their text is fixed when they are made.
        if (it.Divider) return;

        // Usable width for the text is the row width minus the 8 + 8 horizontal padding.
        var avail = row.rect.width - FabricUI.S(16f);
        FitText(row.Find("Id").GetComponent<Text>(), it.Sheet + "." + it.Key, avail);
        FitText(row.Find("Line").GetComponent<Text>(),
            (it.Text ?? "").Replace("\n", " ").Replace("\r", ""), avail);

        row.GetComponent<CanvasGroup>().alpha = it.Alpha;
        // Marks the row selected when the editor currently holds this sheet and key, so the
        // highlight follows the editor's selection.
        KitParts.MarkSelected(row, DialogueEditor.HasSelection
            && DialogueEditor.SelectedSheet == it.Sheet && DialogueEditor.SelectedKey == it.Key);

        var clk = row.GetComponent<KitClickable>();
        // The click is assigned again on every bind, because recycled rows move between items; it
        // opens a copy of this item, passing the logged text.
        clk.Click = () => OpenEntry(it.Sheet, it.Key, it.Text, null);
    }

    // --- Editor ---
    private static KitPanel _editor;
    private static RectTransform _col;
    private static KitPopList _packList;
    private static GameObject _packEmpty, _packChip, _editCol, _reviewCol, _emptyLine;
    private static GameObject _idRow, _tagBar, _actions, _result, _resultBackup, _moreGroup;
    private static Text _packName, _idName, _idLang, _status, _resultText;
    private static Image _packEmptyEdge;
    private static KitButton _compare, _open, _delete, _revert, _save, _resultOpen, _resultBackupBtn, _moreButton;
    private static InputField _sheetField, _keyField;
    private static KitTextArea _area;
    private static bool _moreTags;
    /// <summary>
    /// -1 never equals a real selection version, so the first RefreshEditor after a build loads the
    /// draft into the text area.
    /// </summary>
    private static int _seenVersion = -1;
    /// <summary>
    /// True once the user closes the result strip; it resets when a new result object or a new
    /// review arrives.
    /// </summary>
    private static bool _resultDismissed;
    /// <summary>
    /// Review state seen by the last RefreshEditor, used to detect entering and leaving a review.
    /// </summary>
    private static bool _wasReview;
    /// <summary>
    /// Whether the flags drawer was open when a review started, so it can be restored when the
    /// review ends.
    /// </summary>
    private static bool _flagsBeforeReview;
    private static string _mergeStatus;
    /// <summary>
    /// Time the merge status text last changed. Starting at -999 means an editor status is never
    /// treated as older than a merge status before any merge status exists.
    /// </summary>
    private static float _mergeStatusAt = -999f;
    /// <summary>
    /// The result object shown last, compared by reference to spot a new outcome.
    /// </summary>
    private static TextMergePanel.ApplyResult _shownResult;
    /// <summary>
    /// A format key waiting for TickFormatKey; None means none is pending.
    /// </summary>
    private static TextFormat _formatKey = TextFormat.None;
    /// <summary>
    /// Set by Ctrl+S in the draft field and consumed by TickSaveKey.
    /// </summary>
    private static bool _saveKey;
    // --- Color picker ---
    private static KitColorPicker _picker;
    private static KitButton _colorButton;
    private static Image _colorSwatch;
    /// <summary>
    /// Colour used for colour formatting and shown on the swatch; it changes through the picker or
    /// when the picker opens on already coloured text.
    /// </summary>
    private static Color32 _textColor = new(232, 117, 48, 255);
    // --- Tag keys ---
    // -1 when no tag key waits for the editor's tick, else the index of the tag button to insert.
    private static int _tagKey = -1;
    /// <summary>
    /// Frame count of the editor's last TickTagKey in game-text mode; TagKeyDown uses it to tell
    /// whether the editor is live.
    /// </summary>
    private static int _editorFrame = -1;
    // --- Flags drawer ---
    private static bool _flagsOpen;
    private static GameObject _flagStrip, _flagDrawer, _flagChip;
    private static Text _flagChipText, _flagChanged, _flagsEmpty;
    private static InputField _flagFilter;
    private static KitList _flagList;
    /// <summary>
    /// Signature of the last flag list set, in the same way as _rSig.
    /// </summary>
    private static string _flagSig;
    /// <summary>
    /// Name of the enum flag whose option list is expanded, or null when none is.
    /// </summary>
    private static string _openEnum;
    private static bool _storyOnly = true;
    private static readonly List<FlagChange> _flagRows = new();
    private static readonly List<int> _flagKinds = new();
    private static readonly List<float> _flagHeights = new();
    /// <summary>
    /// Text typed into Int and String flag rows, keyed by flag name, so it survives rebinds until
    /// it is set, reverted or cleared.
    /// </summary>
    private static readonly Dictionary<string, string> _flagEdit = new();

    /// <summary>
    /// The review column is made inside the work column beside the editing column, and the flags
    /// strip and drawer are added after it on the body row. The pack list and colour picker are
    /// created last under the editor column, so they come last in the hierarchy and draw over the
    /// earlier children.
    /// </summary>
    public static void BuildEditor(KitPanel panel)
    {
        _editor = panel;
        var root = Column(panel.Content, 10f);
        // Reset so a rebuilt editor reloads the draft and does not see a stale review state.
        _seenVersion = -1;
        _wasReview = false;

        DevHub.PanelHelp(panel, root, 2);

        _editorGame = Mode(root, "GameText", 10f);
        _col = (RectTransform)_editorGame.transform;
        BuildHeader();

        var body = FabricUI.CreateHorizontalGroup(_col, "Body", 14f);
        var bodyH = body.GetComponent<HorizontalLayoutGroup>();
        bodyH.childAlignment = TextAnchor.UpperLeft;
        bodyH.childForceExpandHeight = true;
        FabricUI.AddLayout(body, -1, -1, -1, FabricUI.S(120f), flexibleHeight: 1);

        var work = FabricUI.CreateColumn(body.transform, "Work", 10f);
        FabricUI.AddLayout(work, 0, -1, flexibleWidth: 1);
        BuildEditing(work.transform);
        _reviewCol = FabricUI.CreateColumn(work.transform, "Review", 10f);
        FabricUI.AddLayout(_reviewCol, flexibleHeight: 1);
        // Hidden until RefreshEditor finds a review running; TextReview builds into this column
        // through the transform handed to it on the next line.
        _reviewCol.SetActive(false);
        TextReview.TextPanelsReviewColumn = _reviewCol.transform;
        BuildFlags(body.transform);
        BuildPackList();
        BuildColorPicker();

        // The interface's own layout rides along: only one of the two workspaces shows at a time.
        _editorUi = Mode(root, "Interface", 10f);
        TextInterface.BuildEditor(_editorUi.transform);

        panel.gameObject.AddComponent<TextEditorDriver>();
        ShowMode();
    }

    /// <summary>The readout beside the editor's title in the taskbar.</summary>
    internal static (string Text, KitPanel.Tone Tone) EditorReadout()
    {
        if (InterfaceMode) return TextInterface.Readout();
        var p = TextMergePanel.Plan;
        if (p != null) return (string.Format(Loc.T("{0}/{1} resolved"), p.ResolvedCount, p.Conflicts.Count),
            KitPanel.Tone.Muted);
        return DialogueEditor.DraftDirty
            ? (Loc.T("unsaved"), KitPanel.Tone.Warn)
            : ("", KitPanel.Tone.Muted);
    }

    private static void BuildHeader()
    {
        var header = FabricUI.CreateHorizontalGroup(_col, "Header", 8f);
        FabricUI.AddLayout(header, -1, FabricUI.S(36f), -1, FabricUI.S(36f));

        // Two presentations of the same picker: with no pack chosen, a prompt; with a pack, a chip carrying its name.
        _packEmpty = new GameObject("PackEmpty", typeof(RectTransform));
        _packEmpty.transform.SetParent(header.transform, false);
        FabricUI.AddLayout(_packEmpty, FabricUI.S(560f), -1, -1, FabricUI.S(36f));
        var packEmptyH = _packEmpty.AddComponent<HorizontalLayoutGroup>();
        packEmptyH.padding = new RectOffset(FabricUI.SI(12f), FabricUI.SI(10f), 0, 0);
        packEmptyH.spacing = FabricUI.S(8f);
        packEmptyH.childAlignment = TextAnchor.MiddleLeft;
        packEmptyH.childControlWidth = packEmptyH.childControlHeight = true;
        packEmptyH.childForceExpandWidth = packEmptyH.childForceExpandHeight = false;
        var emptyBtn = _packEmpty.AddComponent<Image>();
        emptyBtn.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(4f), FabricUI.SI(12f));
        emptyBtn.type = Image.Type.Sliced;
        // Resting it is the panel's own colour, so it only reads as a button while it carries the hover.
        emptyBtn.color = Color.clear;
        KitHover.Attach(_packEmpty);
        // Clicking the prompt opens or closes the pack popdown, the same action as clicking the
        // chip.
        _packEmpty.AddComponent<KitClickable>().Click = TogglePackList;

        var edge = new GameObject("Edge", typeof(RectTransform));
        edge.transform.SetParent(_packEmpty.transform, false);
        _packEmptyEdge = edge.AddComponent<Image>();
        // The frame, lit while the list is open.
        _packEmptyEdge.sprite = KitAssets.Frame("stitch-frame");
        _packEmptyEdge.type = Image.Type.Tiled;
        _packEmptyEdge.pixelsPerUnitMultiplier = KitAssets.FrameMultiplier;
        _packEmptyEdge.raycastTarget = false;
        // Without the frame sprite the edge image is turned off instead of drawing a blank image.
        if (_packEmptyEdge.sprite == null) _packEmptyEdge.enabled = false;
        FabricUI.AddLayout(edge, ignoreLayout: true);
        FabricUI.SetStretch((RectTransform)edge.transform, 0, 0, 0, 0);

        var emptyIcon = KitParts.Icon(_packEmpty.transform, "box", GUIHelper.ColMuted);
        // The box icon is shown only when its sprite exists.
        emptyIcon.gameObject.SetActive(KitAssets.ButtonIcon("box") != null);
        var emptyLabel = KitParts.Label(_packEmpty.transform, Loc.T("Choose a pack for your text"), 15, GUIHelper.ColMuted);
        KitParts.Clip(emptyLabel);
        FabricUI.AddLayout(emptyLabel.gameObject, 0, -1, flexibleWidth: 1);
        KitParts.Icon(_packEmpty.transform, "chevron-down", GUIHelper.ColMuted);

        _packChip = FabricUI.CreateHorizontalGroup(header.transform, "PackChip", 8f,
            new RectOffset(FabricUI.SI(10f), FabricUI.SI(8f), 0, 0));
        _packChip.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleLeft;
        FabricUI.AddLayout(_packChip, FabricUI.S(420f), -1, -1, FabricUI.S(36f));
        var chipBg = _packChip.AddComponent<Image>();
        chipBg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(4f), FabricUI.SI(12f));
        chipBg.type = Image.Type.Sliced;
        chipBg.color = GUIHelper.ColSurface1;
        FabricUI.AddBorder(_packChip, GUIHelper.ColBorderHi);
        KitHover.Attach(_packChip);
        _packChip.AddComponent<CanvasGroup>();
        // Clicks on the chip are ignored while a review runs; RefreshEditor also dims the chip
        // then.
        _packChip.AddComponent<KitClickable>().Click = () => { if (!TextMergePanel.ReviewActive) TogglePackList(); };

        var chipIcon = KitParts.Icon(_packChip.transform, "box", GUIHelper.ColMuted);
        chipIcon.gameObject.SetActive(KitAssets.ButtonIcon("box") != null);
        KitParts.Label(_packChip.transform, Loc.T("Pack text"), 14, GUIHelper.ColMuted);
        _packName = KitParts.Label(_packChip.transform, "", 15, GUIHelper.ColText);
        _packName.fontStyle = FontStyle.Bold;
        KitParts.Clip(_packName);
        FabricUI.AddLayout(_packName.gameObject, 0, -1, flexibleWidth: 1);
        KitParts.Icon(_packChip.transform, "chevron-down", GUIHelper.ColMuted);

        _compare = KitButton.Create(header.transform, "Compare", Loc.T("Compare with working folder"), Compare,
            KitVariant.Default, KitSize.Normal, "git-compare", Loc.T("Lists every difference between the working folder and the pack. Nothing is written yet."));
        _compare.FixedHeight = 36f;
        _compare.SetVariant(KitVariant.Default);

        var spacer = new GameObject("Spacer", typeof(RectTransform));
        spacer.transform.SetParent(header.transform, false);
        FabricUI.AddLayout(spacer, flexibleWidth: 1);
        KitParts.Label(header.transform, Loc.T("Sheet"), 14, GUIHelper.ColMuted);
        _sheetField = KitParts.Field(header.transform, "Sheet", "", "");
        Narrow(_sheetField, 120f);

        KitParts.Label(header.transform, Loc.T("Key"), 14, GUIHelper.ColMuted);
        _keyField = KitParts.Field(header.transform, "Key", "", "");
        Narrow(_keyField, 120f);

        _open = KitButton.Create(header.transform, "Open", Loc.T("Open"), OpenTyped, KitVariant.Default, KitSize.Small);
        // The Open button stays disabled until both the sheet and the key hold non-blank text.
        _sheetField.onValueChanged.AddListener(_ => RefreshOpen());
        _keyField.onValueChanged.AddListener(_ => RefreshOpen());
        // onEndEdit also fires when focus is simply lost, so the Enter keys are checked this frame
        // and only Enter opens the typed line.
        _keyField.onEndEdit.AddListener(_ => { if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) OpenTyped(); });
    }

    /// <summary>Holds a required input's preferred width instead of stretching to fill the header.</summary>
    private static void Narrow(InputField f, float w)
    {
        // Minimum and preferred width are both set to the scaled width and flexible width to 0, so
        // the field keeps that width; 120 at a scale of 1 stays 120 wide.
        var le = f.GetComponent<LayoutElement>();
        le.flexibleWidth = 0;
        le.preferredWidth = le.minWidth = FabricUI.S(w);
    }

    private static void RefreshOpen() =>
        _open.Interactable = !string.IsNullOrWhiteSpace(_sheetField.text) && !string.IsNullOrWhiteSpace(_keyField.text);

    private static void OpenTyped()
    {
        if (string.IsNullOrWhiteSpace(_sheetField.text) || string.IsNullOrWhiteSpace(_keyField.text)) return;
        // Sheet and key are trimmed. The fields are cleared only through the callback, which runs
        // once the line opens or is already open, so a save that fails keeps what was typed.
        OpenEntry(_sheetField.text.Trim(), _keyField.text.Trim(), null, () => { _sheetField.text = ""; _keyField.text = ""; });
    }

    /// <summary>Asks before abandoning a dirty draft, everywhere the editor can change selection.</summary>
    private static void OpenEntry(string sheet, string key, string text, Action after)
    {
        // Reopening the line already on screen keeps its dirty draft.
        if (DialogueEditor.HasSelection && DialogueEditor.SelectedSheet == sheet
            && DialogueEditor.SelectedKey == key && DialogueEditor.DraftDirty)
        {
            // The callback still runs, so the typed fields clear even though nothing is reloaded.
            after?.Invoke();
            return;
        }

        // Selects the line, runs the callback, refreshes the editor, then rebinds the rail so its
        // selected highlight moves to the new line.
        void Go()
        {
            DialogueEditor.SelectEntry(sheet, key, text);
            after?.Invoke();
            RefreshEditor();
            if (_rList != null) _rList.Rebind();
        }
        if (!DialogueEditor.DraftDirty) { Go(); return; }

        // Language of the draft as it stands now, named in the dialog as the file the save writes
        // to.
        var prev = DialogueEditor.DraftLang;
        void Save()
        {
            DialogueEditor.SaveDraft();
            // When the save leaves the draft dirty, the current line stays open and the editor is
            // only refreshed; the new line is not opened.
            if (DialogueEditor.DraftDirty) { RefreshEditor(); return; }
            Go();
        }
        KitDialog.Show(string.Format(Loc.T("Your edit to {0}.{1} is not saved"),
                DialogueEditor.SelectedSheet, DialogueEditor.SelectedKey),
            string.Format(Loc.T("Opening {0}.{1} replaces it in the editor."), sheet, key),
            new[]
            {
                new KitDialog.Option { Title = Loc.T("Save, then open"),
                    Detail = string.Format(Loc.T("Writes your edit to {0}.yml first."), prev), Run = Save },
                new KitDialog.Option { Title = Loc.T("Discard my edit"), Danger = true,
                    Detail = string.Format(Loc.T("Opens {0}.{1}. Your edit is lost."), sheet, key), Run = Go },
            },
            Loc.T("Save, then open"));
    }

    /// <summary>
    /// Compares the selected pack with the working folder by starting a review. A dirty draft asks
    /// first whether to save it so it is part of the comparison.
    /// </summary>
    private static void Compare()
    {
        var pack = TextMergePanel.Selected;
        // Does nothing without a chosen pack or while a review is already running.
        if (pack == null || TextMergePanel.ReviewActive) return;
        ClosePackList();

        if (!DialogueEditor.DraftDirty) { StartReview(pack); return; }

        var prev = DialogueEditor.DraftLang;
        KitDialog.Show(string.Format(Loc.T("Your edit to {0}.{1} is not saved"),
                DialogueEditor.SelectedSheet, DialogueEditor.SelectedKey),
            Loc.T("The review takes the editor's place until you push, pull or discard."), new[]
            {
                new KitDialog.Option { Title = Loc.T("Save, then compare"),
                    Detail = string.Format(Loc.T("Writes your edit to {0}.yml first, so the compare includes it."), prev),
                    Run = () => { DialogueEditor.SaveDraft(); if (!DialogueEditor.DraftDirty) StartReview(pack); else RefreshEditor(); } },
                new KitDialog.Option { Title = Loc.T("Compare without it"),
                    Detail = Loc.T("The compare reads the saved file. Your draft waits in the editor."), Run = () => StartReview(pack) },
            },
            Loc.T("Save, then compare"));
    }

    private static void StartReview(PackInfo pack)
    {
        // The result strip is reset only when the scan has actually started a review, then
        // RefreshEditor swaps the editing column for the review column.
        TextMergePanel.StartScan(pack);
        if (TextMergePanel.ReviewActive) _resultDismissed = false;
        RefreshEditor();
    }

    private static void BuildEditing(Transform work)
    {
        _editCol = FabricUI.CreateColumn(work, "Editing", 10f);
        FabricUI.AddLayout(_editCol, flexibleHeight: 1);
        var col = _editCol.transform;

        // Last run's outcome, kept after the review closes.
        _result = FabricUI.CreateHorizontalGroup(col, "Result", 8f, new RectOffset(FabricUI.SI(8f), FabricUI.SI(8f), FabricUI.SI(6f), FabricUI.SI(6f)));
        var rb = _result.AddComponent<Image>();
        rb.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(4f), FabricUI.SI(12f));
        rb.type = Image.Type.Sliced;
        rb.color = new Color(GUIHelper.ColConfirm.r, GUIHelper.ColConfirm.g, GUIHelper.ColConfirm.b, 0.08f);
        FabricUI.AddBorder(_result, new Color(GUIHelper.ColConfirm.r, GUIHelper.ColConfirm.g, GUIHelper.ColConfirm.b, 0.35f));
        _resultText = KitParts.Label(_result.transform, "", 14, GUIHelper.ColConfirmText);
        KitParts.Clip(_resultText);
        FabricUI.AddLayout(_resultText.gameObject, 0, -1, flexibleWidth: 1);
        _resultOpen = KitButton.Create(_result.transform, "OpenFolder", "", () =>
        {
            var r = TextMergePanel.LastResult;
            if (r == null) return;
            // A pushed result opens the pack's Text folder; otherwise it opens the working folder
            // that text is loaded from.
            IOUtil.OpenDeepestExisting(r.Pushed ? Path.Combine(r.PackPath, "Text") : DialogueHandler.TextLoadPath);
        }, size: KitSize.Small, icon: "folder");
        _resultBackupBtn = KitButton.Create(_result.transform, "OpenBackup", Loc.T("Open backup"), () =>
        {
            var r = TextMergePanel.LastResult;
            if (r?.Backup != null) IOUtil.OpenDeepestExisting(r.Backup);
        }, size: KitSize.Small, icon: "folder");
        _resultBackup = _resultBackupBtn.gameObject;
        // Hides the strip; RefreshEditor shows it again when a different result object appears.
        KitButton.Create(_result.transform, "Dismiss", "", () => { _resultDismissed = true; RefreshEditor(); },
            KitVariant.Ghost, KitSize.IconSmall, "x", Loc.T("Close"));

        _idRow = FabricUI.CreateHorizontalGroup(col, "Id", 8f);
        _idRow.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleLeft;
        _idName = KitParts.Label(_idRow.transform, "", 14, GUIHelper.ColPackBlue);
        _idLang = KitParts.Label(_idRow.transform, "", 14, GUIHelper.ColFaint);

        KitButton.Create(_idRow.transform, "Reveal", Loc.T("Open folder"), DialogueEditor.RevealSelected,
            KitVariant.Default, KitSize.Small, "folder",
            Loc.T("Show the file of this line: your working folder's, else the pack's that the game reads it from"));
        _status = KitParts.Label(_idRow.transform, "", 14, GUIHelper.ColConfirmText);
        KitParts.Clip(_status);
        _status.alignment = TextAnchor.MiddleRight;
        FabricUI.AddLayout(_status.gameObject, 0, FabricUI.S(18f), flexibleWidth: 1);

        _area = KitTextArea.Create(col, "Draft", "");
        // Each edit in the field is passed on as the editor's draft, and the Save and Revert
        // buttons are updated to match its dirty state.
        _area.Changed += t =>
        {
            DialogueEditor.SetDraft(t);
            RefreshButtons();
        };
        // Chords only record what was pressed: S raises the save flag and a format key is stored
        // in _formatKey. The work happens later in TickSaveKey and TickFormatKey. Keys with no
        // meaning return false.
        _area.Field.Chord = key =>
        {
            if (key == KeyCode.S) { _saveKey = true; return true; }
            var pending = FormatOfKey(key, KitInputField.ChordShift);
            if (pending == TextFormat.None) return false;
            _formatKey = pending;
            return true;
        };

        // Alt+1.. inserts the matching tag button.
        _area.Field.AltChord = key =>
        {
            // Unity's Alpha1 key code equals the character '1', so Alpha1 gives 0 and Alpha3 gives
            // 2; other keys, keypad digits included, fall outside the range and are rejected.
            var i = (int)key - '1';
            if (i < 0 || i >= DialogueEditor.TagButtons.Count) return false;
            _tagKey = i;
            return true;
        };

        _tagBar = FabricUI.CreateHorizontalGroup(col, "Tags", 6f);
        FabricUI.AddLayout(_tagBar, -1, FabricUI.S(30f), -1, FabricUI.S(30f));

        // The shortcut in each tip is Alt plus i + 1, the same index mapping the Alt chord and
        // TagKeyDown use.
        for (var i = 0; i < DialogueEditor.TagButtons.Count; i++)
        {
            var (tag, label) = DialogueEditor.TagButtons[i];
            var choice = TagButton(_tagBar.transform, tag, TagMeaning(label));
            KitTip.Set(choice, string.Format(Loc.T("Inserts {0} at the caret"), tag),
                new KitHint(Loc.T("insert"), KitInput.Key(Loc.T("Alt")), KitInput.Plus, KitInput.Key((i + 1).ToString())));
        }
        _moreGroup = FabricUI.CreateHorizontalGroup(col, "More", 6f);
        FabricUI.AddLayout(_moreGroup, -1, FabricUI.S(30f), -1, FabricUI.S(30f));
        // Extra tags have no meaning label and no Alt shortcut; their row starts hidden and the
        // More button shows it.
        foreach (var tag in DialogueEditor.MoreTags) TagButton(_moreGroup.transform, tag);
        _moreGroup.SetActive(false);
        _moreButton = KitButton.Create(_tagBar.transform, "MoreToggle", Loc.T("More"), () =>
        {
            _moreTags = !_moreTags;
            _moreGroup.SetActive(_moreTags);
            RefreshButtons();
        }, KitVariant.Ghost, KitSize.Small, icon: "chevron-down");
        BuildColorControl();
        var hint = KitParts.Label(_tagBar.transform, "", 14, GUIHelper.ColFaint);
        hint.name = "Hint";
        KitParts.Clip(hint);
        hint.text = Loc.T("Tags start a new line · line breaks are stripped on save");
        FabricUI.AddLayout(hint.gameObject, flexibleWidth: 1);
        KitFit.On(_tagBar).Add(hint, 60f, false);
        // Labels normally pass clicks through; this one is made raycastable so its tooltip
        // receives hover.
        hint.raycastTarget = true;
        KitTip.Set(hint.gameObject, Loc.T("Each tag starts its own line: a line break goes in before it. Line breaks are display-only and stripped on save."));

        _actions = FabricUI.CreateHorizontalGroup(col, "Actions", 8f);
        _delete = KitButton.Create(_actions.transform, "Delete", Loc.T("Delete override"), null, KitVariant.Danger,
            icon: "trash");
        _delete.Arm(Loc.T("Click to delete"), 3f, () => { DialogueEditor.DeleteSelected(); RefreshEditor(); });

        KitButton.Create(_actions.transform, "Translate", Loc.T("Translate this line"), () =>
        {
            if (DialogueEditor.HasSelection) TextInterface.OpenGameLine(DialogueEditor.SelectedSheet, DialogueEditor.SelectedKey);
        }, KitVariant.Ghost, KitSize.Small, "language", Loc.T("Opens this line in the translator"));

        var spacer = new GameObject("Spacer", typeof(RectTransform));
        spacer.transform.SetParent(_actions.transform, false);
        FabricUI.AddLayout(spacer, flexibleWidth: 1);
        // Legends are created in display order between the spacer and the Revert and Save buttons.
        // The save legend is not given to KitFit, so it never drops out.
        var ctrl = KitInput.Key(Loc.T("Ctrl"));
        var undo = ActionKeys(new KitHint(Loc.T("undo"), ctrl, KitInput.Plus, KitInput.Key("Z")));
        var redo = ActionKeys(new KitHint(Loc.T("redo"), ctrl, KitInput.Plus, KitInput.Key(Loc.T("Shift")), KitInput.Plus, KitInput.Key("Z")));
        var tagKeys = new List<KitInput> { KitInput.Key(Loc.T("Alt")), KitInput.Plus };
        for (var n = 1; n <= DialogueEditor.TagButtons.Count; n++) tagKeys.Add(KitInput.Key(n.ToString()));
        var tags = ActionKeys(new KitHint(Loc.T("tags"), tagKeys.ToArray()));
        // Null when formatting is not offered, and then it is left out of the shortcut list below.
        var format = FormatSupported ? FormatKeys(ctrl) : null;
        ActionKeys(new KitHint(Loc.T("saves"), ctrl, KitInput.Plus, KitInput.Key("S")));

        _revert = KitButton.Create(_actions.transform, "Revert", Loc.T("Revert"),
            () => { DialogueEditor.RevertDraft(); RefreshEditor(); });
        _save = KitButton.Create(_actions.transform, "Save", Loc.T("Save"),
            () => { DialogueEditor.SaveDraft(); RefreshEditor(); }, KitVariant.Primary, KitSize.Normal);
        _save.FixedHeight = 32f;
        _save.SetVariant(KitVariant.Primary);

        // Hints first so a narrow editor drops shortcuts one at a time before giving
        // away a button.
        var shortcuts = KitFit.On(_actions).AddOptional(tags);
        if (format != null) shortcuts.AddOptional(format);
        shortcuts.AddOptional(undo).AddOptional(redo);
        shortcuts.Reserve = FabricUI.S(16f);

        // Lives in the work column beside the editing column; RefreshEditor shows it only when no
        // line is selected and no review runs.
        _emptyLine = KitParts.Label(work,
            Loc.T("Pick a line in Recent, or open a sheet and key above."),
            14, GUIHelper.ColFaint, center: true).gameObject;
        _emptyLine.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
        FabricUI.AddLayout(_emptyLine, flexibleWidth: -1, flexibleHeight: 1);
    }

    /// <summary>A shortcut legend in the actions row, with a little left padding.</summary>
    private static GameObject ActionKeys(KitHint hint)
    {
        // Inline returns the legend's label; its parent is the whole legend group, which is
        // returned so KitFit can hide the legend as one piece.
        var group = KitLegend.Inline(_actions.transform, hint, 13, GUIHelper.ColFaint, gap: 2f, capGap: 4f).transform.parent.gameObject;
        group.GetComponent<HorizontalLayoutGroup>().padding.left = FabricUI.SI(4f);
        return group;
    }

    /// <summary>The meaning shown beside a tag button.</summary>
    private static string TagMeaning(string label) => label switch
    {
        "NPC" => Loc.T("NPC"),
        "Hornet" => Loc.T("Hornet"),
        _ => Loc.T("line break"),
    };

    /// <summary>
    /// Rich text is off so the tag shows as typed. The width is computed by hand: 20 for the 10 +
    /// 10 padding, the tag text's preferred width plus 1, and with a meaning another 6 of spacing
    /// plus the meaning's width plus 1. Tag text 40 and meaning 50 at a scale of 1 give 118.
    /// </summary>
    private static GameObject TagButton(Transform parent, string tag, string meaning = null)
    {
        var go = FabricUI.CreateHorizontalGroup(parent, "Tag", 6f, new RectOffset(FabricUI.SI(10f), FabricUI.SI(10f), 0, 0));
        go.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleCenter;
        FabricUI.AddLayout(go, -1, FabricUI.S(30f), -1, FabricUI.S(30f));
        var img = go.AddComponent<Image>();
        img.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(4f), FabricUI.SI(12f));
        img.type = Image.Type.Sliced;
        img.color = GUIHelper.ColSurface2;
        FabricUI.AddBorder(go, GUIHelper.ColBorderHi);
        KitHover.Attach(go);
        KitPressShrink.Attach(go);
        var text = KitParts.Label(go.transform, tag, 13, GUIHelper.ColAccent);
        text.supportRichText = false;

        // The chip hugs its content.
        var width = FabricUI.S(20f) + text.preferredWidth + 1f;
        if (meaning != null)
        {
            width += FabricUI.S(6f) + KitParts.Label(go.transform, meaning, 14, GUIHelper.ColText).preferredWidth + 1f;
        }
        FabricUI.AddLayout(go, width, -1, width);

        go.AddComponent<KitClickable>().Click = () => InsertTag(tag);
        return go;
    }

    private static void InsertTag(string tag)
    {
        // Nothing is inserted without an open line, which also covers clicks or queued keys that
        // arrive after the selection has gone.
        if (!DialogueEditor.HasSelection) return;
        // Via the field, so history and redo see it.
        var caret = _area.Caret;
        // DialogueEditor.InsertTag returns the new text and the caret position after the tag; the
        // edit is recorded at the old caret, then focus moves to the new one.
        var (text, next) = DialogueEditor.InsertTag(_area.Text, caret, tag);
        _area.Field.SetAsEdit(text, caret);
        _area.Focus(next);
    }

    // --- Text formatting ---

    // Formatting is not offered on the first game.
    private static bool FormatSupported => !GameBridge.IsHK1;

    private static TextFormat FormatOfKey(KeyCode key, bool shift)
    {
        if (!FormatSupported) return TextFormat.None;
        if (!shift) return key switch { KeyCode.B => TextFormat.Bold, KeyCode.I => TextFormat.Italic,
            KeyCode.U => TextFormat.Underline, _ => TextFormat.None };
        return key switch { KeyCode.X => TextFormat.Strike, KeyCode.Period => TextFormat.Larger,
            KeyCode.Comma => TextFormat.Smaller, KeyCode.C => TextFormat.Color, _ => TextFormat.None };
    }

    /// <summary>Applies a pending format key, held off while an input method is composing.</summary>
    internal static void TickFormatKey()
    {
        if (_formatKey == TextFormat.None) return;
        var key = _formatKey;
        // The pending key is cleared before the checks, so a key pressed in translate mode or
        // while an input method is composing is dropped, not kept for later.
        _formatKey = TextFormat.None;
        if (InterfaceMode || !string.IsNullOrEmpty(Input.compositionString)) return;
        ApplyFormat(key);
    }

    private static void ApplyFormat(TextFormat format)
    {
        if (!DialogueEditor.HasSelection) return;
        // The selection ends may come in either order; the log below reports them as Min and Max.
        var sel = _area.Selection;
        var (a, b) = sel;
        var text = _area.Text;

        var r = format switch
        {
            TextFormat.Bold => TagWrap.Toggle(text, a, b, "b"),
            TextFormat.Italic => TagWrap.Toggle(text, a, b, "i"),
            TextFormat.Underline => TagWrap.Toggle(text, a, b, "u"),
            TextFormat.Strike => TagWrap.Toggle(text, a, b, "s"),
            TextFormat.Larger => TagWrap.StepSize(text, a, b, +1),
            TextFormat.Smaller => TagWrap.StepSize(text, a, b, -1),
            _ => TagWrap.Set(text, a, b, "color", KitColorPicker.Hex(_textColor)),
        };

        // TagWrap returns the possibly changed text and the range to select; when the text is
        // unchanged no edit is recorded, but the returned range is still selected.
        if (r.Text != text)
        {
            // Through the field, so undo returns exactly what it held before.
            _area.Field.SetAsEdit(r.Text, a, b);
        }
        _area.Select(r.Start, r.End);
        var swatch = format == TextFormat.Color ? " " + KitColorPicker.Hex(_textColor) : "";
        Plugin.Logger.LogDebug($"[TextFormat] {format}{swatch}: selection {Mathf.Min(a, b)}-{Mathf.Max(a, b)} "
            + $"-> {r.Start}-{r.End}, {text.Length} -> {r.Text.Length} character(s)");
    }

    /// <summary>
    /// Adds the Ctrl+B/I/U legend to the actions row and returns its group for KitFit; the tooltip
    /// lists all seven format keys.
    /// </summary>
    private static GameObject FormatKeys(KitInput ctrl)
    {
        var shift = KitInput.Key(Loc.T("Shift"));
        var styles = new KitHint(Loc.T("format"), ctrl, KitInput.Plus,
            KitInput.Key("B"), KitInput.Key("I"), KitInput.Key("U"));
        var label = KitLegend.Inline(_actions.transform, styles, 13, GUIHelper.ColFaint, gap: 2f, capGap: 4f);
        var group = label.transform.parent.gameObject;
        group.GetComponent<HorizontalLayoutGroup>().padding.left = FabricUI.SI(4f);

        // Raycastable, so the tip with every format key shows.
        label.raycastTarget = true;
        KitTip.Set(label.gameObject, Loc.T("Formats the selected text. The same key again removes bold, italic, underline or strikethrough."),
            new KitHint(Loc.T("bold"), ctrl, KitInput.Plus, KitInput.Key("B")),
            new KitHint(Loc.T("italic"), ctrl, KitInput.Plus, KitInput.Key("I")),
            new KitHint(Loc.T("underline"), ctrl, KitInput.Plus, KitInput.Key("U")),
            new KitHint(Loc.T("strikethrough"), ctrl, KitInput.Plus, shift, KitInput.Plus, KitInput.Key("X")),
            new KitHint(Loc.T("larger"), ctrl, KitInput.Plus, shift, KitInput.Plus, KitInput.Key(".")),
            new KitHint(Loc.T("smaller"), ctrl, KitInput.Plus, shift, KitInput.Plus, KitInput.Key(",")),
            new KitHint(Loc.T("color"), ctrl, KitInput.Plus, shift, KitInput.Plus, KitInput.Key("C")));
        return group;
    }

    /// <summary>A picker button and a swatch beside the tag buttons for the color put on the selection.</summary>
    private static void BuildColorControl()
    {
        // On the first game neither the button nor the swatch is built, and _colorButton and
        // _colorSwatch stay null.
        if (!FormatSupported) return;
        var gap = new GameObject("FormatGap", typeof(RectTransform));
        gap.transform.SetParent(_tagBar.transform, false);
        FabricUI.AddLayout(gap, FabricUI.S(6f), -1, FabricUI.S(6f));
        _colorButton = KitButton.Create(_tagBar.transform, "Color", "", ToggleColorPicker,
            KitVariant.Default, KitSize.IconSmall, "color-picker",
            Loc.T("Sets the color for text. It starts from the color of the selected text when that text has one."));
        _colorButton.FixedHeight = 30f;
        _colorButton.SetVariant(KitVariant.Default);

        var swatch = new GameObject("ColorSquare", typeof(RectTransform));
        swatch.transform.SetParent(_tagBar.transform, false);
        FabricUI.AddLayout(swatch, FabricUI.S(30f), FabricUI.S(30f), FabricUI.S(30f), FabricUI.S(30f));
        _colorSwatch = swatch.AddComponent<Image>();
        _colorSwatch.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(4f), FabricUI.SI(12f));
        _colorSwatch.type = Image.Type.Sliced;
        FabricUI.AddBorder(swatch, new Color(1f, 1f, 1f, 0.18f));
        KitHover.Attach(swatch);
        KitPressShrink.Attach(swatch);
        // The square puts the colour on the selection.
        swatch.AddComponent<KitClickable>().Click = () => ApplyFormat(TextFormat.Color);
        KitTip.Set(swatch, Loc.T("Puts this color on the selected text"),
            new KitHint(Loc.T("color"), KitInput.Key(Loc.T("Ctrl")), KitInput.Plus, KitInput.Key(Loc.T("Shift")), KitInput.Plus, KitInput.Key("C")));
        PaintColorSquare();
    }

    /// <summary>Built once per editor, inside the editor column.</summary>
    private static void BuildColorPicker()
    {
        // Cleared first so that, where formatting is not offered, the Close and Tick methods see
        // no picker from an earlier build.
        _picker = null;
        if (!FormatSupported) return;
        _picker = KitColorPicker.Create(_col, "ColorPicker", _textColor, Loc.T("Color the selection"),
            () => { ApplyFormat(TextFormat.Color); CloseColorPicker(); });
        // Every change in the picker updates the stored colour and the swatch; nothing is applied
        // to the text until the picker's apply action or the swatch runs.
        _picker.Changed = c => { _textColor = c; PaintColorSquare(); };
    }

    private static void PaintColorSquare()
    {
        // Alpha is forced to 255, so the swatch stays opaque whatever alpha the colour holds.
        _colorSwatch.color = new Color32(_textColor.r, _textColor.g, _textColor.b, 255);
    }

    private static void ToggleColorPicker()
    {
        if (_picker.IsOpen)
        {
            CloseColorPicker();
            return;
        }

        // Start from the color the selection already carries.
        var (a, b) = _area.Selection;
        // When the selection already carries a color tag value that parses as hex, the picker
        // starts from it; otherwise the last used colour stays.
        if (KitColorPicker.TryParseHex(TagWrap.ValueAt(_area.Text, a, b, "color"), out var existing))
        {
            _textColor = existing;
            _picker.Set(existing);
            PaintColorSquare();
        }
        _picker.Open((RectTransform)_colorButton.transform);
        PaintColorButton();
    }

    internal static void CloseColorPicker()
    {
        if (_picker == null || !_picker.IsOpen) return;
        _picker.Close();
        PaintColorButton();
    }

    internal static void TickColorPicker()
    {
        // When TickClose reports true, the button is repainted so it drops its selected look.
        if (_picker != null && _picker.TickClose(_colorButton.gameObject)) PaintColorButton();
    }

    private static void PaintColorButton()
    {
        if (_colorButton != null) _colorButton.SetVariant(_picker.IsOpen ? KitVariant.Selected : KitVariant.Default, false);
    }

    /// <summary>Alt+1.. while the editor shows a line: queues that tag button for the editor's tick.</summary>
    internal static bool TagKeyDown()
    {
        // Works only if the editor ticked in game-text mode this frame or the one before: at frame
        // 100 a tick at frame 99 passes, one at 98 does not. A line must also be selected.
        if (Time.frameCount - _editorFrame > 1 || !DialogueEditor.HasSelection) return false;
        if (!Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt)) return false;
        // With Ctrl or AltGr held the key is left alone, so Ctrl+Alt chords and AltGr, which many
        // layouts use to type characters, do not insert tags.
        if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.AltGr)) return false;
        for (var i = 0; i < DialogueEditor.TagButtons.Count; i++)
            if (Input.GetKeyDown((KeyCode)('1' + i))) { _tagKey = i; return true; }
        return false;
    }

    internal static void TickTagKey()
    {
        // A chord pressed while the editor is not up would otherwise land when the player came back.
        if (InterfaceMode) return;
        // The frame is recorded even with nothing pending, since TagKeyDown relies on it to know
        // the editor is live.
        _editorFrame = Time.frameCount;
        if (_tagKey < 0) return;
        var i = _tagKey;
        // The slot is cleared before inserting, so one key press inserts at most once.
        _tagKey = -1;
        InsertTag(DialogueEditor.TagButtons[i].Item1);
    }

    /// <summary>Ctrl+S from the draft field saves a dirty draft.</summary>
    internal static void TickSaveKey()
    {
        if (!_saveKey) return;
        _saveKey = false;
        // A clean draft is not saved again.
        if (!DialogueEditor.DraftDirty) return;
        DialogueEditor.SaveDraft();
        RefreshEditor();
    }

    private static void RefreshButtons()
    {
        // The Save button is created last of the controls used here, so its being null means the
        // editor is not built.
        if (_save == null) return; // Before BuildEditor.
        var dirty = DialogueEditor.DraftDirty;
        _revert.Interactable = dirty;
        _save.Interactable = dirty;
        _save.SetLabel(dirty ? Loc.T("Save") + " *" : Loc.T("Save"));
        // "More" and "Less": the toggle opens or closes its own row.
        _moreButton.SetLabel(_moreTags ? Loc.T("Less") : Loc.T("More"));
        _moreButton.SetIcon(_moreTags ? "chevron-up" : "chevron-down");
    }

    /// <summary>
    /// Taller while a review is open, as far as the space above the panel allows.
    /// </summary>
    private static void Grow(bool review)
    {
        // Called when the review state changes and on the return to game text; every other case,
        // including a rolled-up panel, sets the grow to 0.
        var grow = 0f;
        // A rolled-up panel is not grown.
        if (review && !_editor.Rolled)
        {
            var stage = _editor.StageRectNow;
            var dock = KitDock.KeepClearRect();
            // Stop above the dock when the panel sits over it, else 110 from the top.
            var overlapsDock = stage.x < dock.xMax && stage.xMax > dock.x;
            var floor = overlapsDock ? dock.yMax + 12f : 110f;
            // Space is the stage's y minus the floor. At y 300 with floor 110 the grow is min(260,
            // 190) = 190; beside a dock whose top is 80 the floor is 92, giving 208; a panel below
            // the floor gets 0.
            grow = Mathf.Clamp(Mathf.Min(ReviewGrow, stage.y - floor), 0f, ReviewGrow);
        }
        _editor.SetGrow(grow);
    }

    // --- Pack list (a popdown under the picker). ---

    private static void BuildPackList() => _packList = KitPopList.Create(_col, "PackList");

    private static void TogglePackList()
    {
        _packList.Toggle();
        RefreshEditor();
    }

    internal static void ClosePackList() => _packList?.Close();

    /// <summary>
    /// Packs from the customizer are listed only when they have a Text folder; packs from other
    /// sources are always listed.
    /// </summary>
    private static IEnumerable<PackInfo> ListablePacks() => PackManager.AllPacks
        .Where(p => p.Source != PackSource.Customizer || Directory.Exists(Path.Combine(p.Path, "Text")));

    private static void RefreshPackList()
    {
        var packs = ListablePacks().ToList();
        // Sized to its rows, under whichever of the prompt and the chip is shown.
        var trigger = (RectTransform)(_packChip.activeSelf ? _packChip.transform : _packEmpty.transform);
        _packList.Place(trigger, FabricUI.S(420f), packs.Count, FabricUI.S(26f));

        var selected = TextMergePanel.Selected;
        var prev = PushPull.ResolveTarget();

        // Rebuilt only when something it shows changed.
        var sig = packs.Count + "|" + selected?.Path + string.Join("|",
            packs.Select(p => p.Path + p.IsEnabled));
        if (!_packList.NeedsRows(sig)) return;

        if (packs.Count == 0)
        {
            var empty = KitParts.Label(_packList.Rows,
                Loc.T("No packs found."), 14, GUIHelper.ColFaint);
            empty.alignment = TextAnchor.MiddleCenter;
            FabricUI.AddLayout(empty.gameObject, -1, FabricUI.S(DividerH));
            return;
        }

        foreach (var info in packs)
        {
            // Selection is matched by object identity, not by path.
            var isSelected = selected != null && ReferenceEquals(info, selected);
            var row = FabricUI.CreateHorizontalGroup(_packList.Rows, "Pack", 8f, new RectOffset(FabricUI.SI(8f), FabricUI.SI(8f), 0, 0));
            FabricUI.AddLayout(row, -1, FabricUI.S(26f), -1, FabricUI.S(26f));
            var bg = row.AddComponent<Image>();
            // The selected pack is tinted; unselected rows show a hover instead.
            var rest = isSelected ? new Color(GUIHelper.ColAccent.r, GUIHelper.ColAccent.g, GUIHelper.ColAccent.b, 0.12f) : Color.clear;
            bg.color = rest;
            var click = row.AddComponent<KitClickable>();
            var pick = info;
            // Picking a pack selects it, closes the popdown and refreshes the editor, which
            // updates the chip and shows Compare.
            click.Click = () => { TextMergePanel.Selected = pick; ClosePackList(); RefreshEditor(); };
            if (!isSelected) click.Hover = on => bg.color = on ? GUIHelper.ColSurface1 : rest;

            var nm = KitParts.Label(row.transform, pick.Name, 14, isSelected ? GUIHelper.ColAccent : GUIHelper.ColText);
            KitParts.Clip(nm);
            FabricUI.AddLayout(nm.gameObject, 0, -1, flexibleWidth: 1);

            var bits = new List<string>();
            // Notes after the name: the dashboard's target, a disabled pack, a pack with no Text
            // folder yet, and a customizer pack, joined with dots.
            if (prev != null && ReferenceEquals(pick, prev)) bits.Add(Loc.T("Dashboard target"));
            if (!pick.IsEnabled) bits.Add(Loc.T("pending"));
            if (!Directory.Exists(Path.Combine(pick.Path, "Text"))) bits.Add(Loc.T("no text yet"));
            if (pick.Source == PackSource.Customizer) bits.Add(Loc.T("Customizer · pull only"));
            if (bits.Count > 0)
            {
                KitParts.Label(row.transform, string.Join(" · ", bits), 13, GUIHelper.ColFaint);
            }
        }
    }

    internal static void TickPackList()
    {
        if (_packList == null) return;
        // Given both triggers, so a click on the prompt or chip is handled by their own toggle and
        // not treated as a click outside.
        if (_packList.TickClose(_packEmpty, _packChip))
        {
            ClosePackList();
            RefreshEditor();
        }
    }

    internal static void RefreshEditor()
    {
        // Returns before BuildEditor and while the translator shows; ShowMode calls it again on
        // the way back.
        if (_editor == null || _col == null || InterfaceMode) return; // Before BuildEditor.

        var review = TextMergePanel.ReviewActive;
        var pack = TextMergePanel.Selected;

        // No pack chosen shows the prompt; a chosen pack shows the chip and Compare.
        _packEmpty.SetActive(pack == null);
        _packChip.SetActive(pack != null);
        _compare.gameObject.SetActive(pack != null);
        if (pack != null)
        {
            FitText(_packName, pack.Name, _packName.rectTransform.rect.width);
            // The chip is dimmed to 45% during a review, and Compare is disabled.
            _packChip.GetComponent<CanvasGroup>().alpha = review ? 0.45f : 1f;
            _compare.Interactable = !review;
        }

        // The prompt's frame lights while the list is open.
        _packEmptyEdge.color = _packList.IsOpen
            ? GUIHelper.ColText : new Color(GUIHelper.ColMuted.r, GUIHelper.ColMuted.g, GUIHelper.ColMuted.b, 0.6f);
        // The popdown's rows are rebuilt only while it is open.
        if (_packList.IsOpen) RefreshPackList();
        _packList.Sync();
        RefreshOpen();

        // Entering or leaving a review swaps the flags drawer for the review column.
        if (review != _wasReview)
        {
            _wasReview = review;
            // On entering a review the drawer's open state is saved and the drawer closed before
            // the review column is built; on leaving, the column is cleared and the saved drawer
            // state restored.
            if (review)
            {
                _flagsBeforeReview = _flagsOpen;
                SetFlagsOpen(false);
                TextReview.Build(_reviewCol.transform);
            }
            else
            {
                TextReview.Clear();
                SetFlagsOpen(_flagsBeforeReview);
            }
            // Height changes on these transitions and on the return to game text, not on every refresh.
            Grow(review);
        }
        _reviewCol.SetActive(review);
        if (review) TextReview.RefreshCounts();

        var editing = DialogueEditor.HasSelection;
        _editCol.SetActive(!review && editing);
        _emptyLine.SetActive(!review && !editing);
        // The colour picker closes whenever the editing column hides, so it cannot float over the
        // review or the empty prompt.
        if (review || !editing) CloseColorPicker();

        // An outcome stands until it is dismissed.
        var result = TextMergePanel.LastResult;
        if (!ReferenceEquals(result, _shownResult))
        {
            _shownResult = result;
            _resultDismissed = false; // Every new outcome earns its own toast.
        }
        var shown = result != null && !_resultDismissed;
        _result.SetActive(shown);
        if (shown)
        {
            FitText(_resultText, result.Text, _resultText.rectTransform.rect.width);
            _resultOpen.SetLabel(result.Pushed ? Loc.T("Open pack folder") : Loc.T("Open working folder"));
            KitTip.Set(_resultOpen.gameObject, result.Pushed
                ? string.Format(Loc.T("{0}/Text/ in your file browser"), Path.GetFileName(result.PackPath))
                : Loc.T("Text/ in the working folder in your file browser"));
            _resultBackup.SetActive(result.Backup != null);
            if (result.Backup != null)
                KitTip.Set(_resultBackup, string.Format(result.Pushed
                    ? Loc.T("{0}: the state before this push. Copy it back to undo.")
                    : Loc.T("{0}: the state before this pull. Copy it back to undo."), result.Backup));
        }

        if (editing)
        {
            // The text area is reloaded only when the selection version changes, so text being
            // typed is not overwritten by later refreshes.
            if (DialogueEditor.SelectionVersion != _seenVersion)
            {
                _seenVersion = DialogueEditor.SelectionVersion;
                _area.SetText(DialogueEditor.Draft);
            }
            _idName.text = $"{DialogueEditor.SelectedSheet}.{DialogueEditor.SelectedKey}";
            _idLang.text = string.Format(Loc.T("→ {0}.yml"), DialogueEditor.DraftLang);
        }

        RefreshStatus();
        RefreshButtons();
        RefreshFlags();
    }

    private static void RefreshStatus()
    {
        // The merge status time is taken when its text changes, including when it is cleared.
        var status = TextMergePanel.Status;
        if (status != _mergeStatus)
        {
            _mergeStatus = status;
            _mergeStatusAt = Time.realtimeSinceStartup;
        }

        var (text, error, at) = DialogueEditor.Status;
        var now = Time.realtimeSinceStartup;
        // The editor's own status wins while it is non-empty, under 4 seconds old and not older
        // than the last merge status change. An editor status at 10 s and a merge change at 12 s
        // show the merge status at 12.5 s; each message disappears 4 seconds after it began.
        if (!string.IsNullOrEmpty(text) && now - at < 4f && at >= _mergeStatusAt)
        {
            StatusText(text);
            _status.color = error ? GUIHelper.ColDangerText : GUIHelper.ColConfirmText;
        }
        else if (!string.IsNullOrEmpty(status) && now - _mergeStatusAt < 4f)
        {
            StatusText(status);
            _status.color = GUIHelper.ColMuted;
        }
        else
        {
            _status.text = "";
        }
    }

    /// <remarks>
    /// A zero width means no layout has been read yet, so the text is written plainly.
    /// </remarks>
    private static void StatusText(string s)
    {
        var w = _status.rectTransform.rect.width;
        if (w > 1) KitText.Fit(_status, s, w);
        else _status.text = s;
    }

    // --- Flags drawer ---

    private static void BuildFlags(Transform body)
    {
        // Forces the new flag list to get its items on the first refresh.
        _flagSig = null;
        _flagStrip = new GameObject("FlagStrip", typeof(RectTransform));
        _flagStrip.transform.SetParent(body, false);
        // Collapsed, the flags take a 44-unit strip; open, the drawer below is 380 wide.
        // SetFlagsOpen shows only one of the two.
        FabricUI.AddLayout(_flagStrip, FabricUI.S(44f), -1, FabricUI.S(44f), -1, 0);
        var stripBg = _flagStrip.AddComponent<Image>();
        stripBg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(5f), FabricUI.SI(12f));
        stripBg.type = Image.Type.Sliced;
        stripBg.color = GUIHelper.ColSurface1;
        FabricUI.AddBorder(_flagStrip, GUIHelper.ColBorderHi, 5, 1);
        KitHover.Attach(_flagStrip);
        KitTip.Set(_flagStrip, Loc.T("Flags changed by dialogue"));

        var icon = KitParts.Icon(_flagStrip.transform, "flag", GUIHelper.ColMuted, 18f);
        FabricUI.AddLayout(icon.gameObject, ignoreLayout: true);
        Place(icon.rectTransform, 12f, 18f);
        icon.gameObject.SetActive(icon.sprite != null);

        // The strip's word runs up the side.
        var word = KitParts.Label(_flagStrip.transform, Loc.T("FLAGS"), 13, GUIHelper.ColMuted);
        word.fontStyle = FontStyle.Bold;
        KitLetterSpacing.Set(word, 0.14f);
        var wordRt = word.rectTransform;
        wordRt.anchorMin = wordRt.anchorMax = new Vector2(0.5f, 1f);
        wordRt.pivot = new Vector2(1f, 0.5f);
        wordRt.sizeDelta = new Vector2(FabricUI.S(120f), FabricUI.S(20f));
        wordRt.anchoredPosition = new Vector2(0f, -FabricUI.S(44f));
        // Rotated 90 degrees about a pivot at its right edge, which sits 44 units below the top,
        // so the word reads upward from there along the strip.
        wordRt.localRotation = Quaternion.Euler(0f, 0f, 90f);
        word.alignment = TextAnchor.MiddleRight;

        // Bottom-centred chip counting flags whose value differs from their original; RefreshFlags
        // hides it at zero.
        _flagChip = KitChip.Create(_flagStrip.transform, "", KitChipTone.Warn).gameObject;
        FabricUI.AddLayout(_flagChip, ignoreLayout: true);
        var chipRt = (RectTransform)_flagChip.transform;
        var bottom = new Vector2(0.5f, 0f);
        chipRt.pivot = bottom;
        chipRt.anchorMin = chipRt.anchorMax = bottom;
        chipRt.anchoredPosition = new Vector2(0f, FabricUI.S(12f));
        chipRt.sizeDelta = new Vector2(FabricUI.S(32f), FabricUI.S(20f));
        _flagChipText = _flagChip.GetComponentInChildren<Text>(true);

        var click = _flagStrip.AddComponent<KitClickable>();
        // The drawer cannot be opened during a review, which uses the same space.
        click.Click = () => { if (!TextMergePanel.ReviewActive) SetFlagsOpen(true); };
        click.Hover = on => word.color = on ? GUIHelper.ColText : GUIHelper.ColMuted;

        _flagDrawer = FabricUI.CreateVerticalGroup(body, "FlagDrawer", 8f, new RectOffset(FabricUI.SI(14f), 0, 0, 0));
        FabricUI.AddLayout(_flagDrawer, FabricUI.S(380f), -1, FabricUI.S(380f), -1, 0);

        var line = new GameObject("Line", typeof(RectTransform));
        line.transform.SetParent(_flagDrawer.transform, false);
        line.AddComponent<Image>().color = GUIHelper.ColBorder;
        FabricUI.AddLayout(line, ignoreLayout: true);
        var lineRt = (RectTransform)line.transform;
        lineRt.anchorMin = Vector2.zero;
        lineRt.anchorMax = new Vector2(0f, 1f);
        lineRt.pivot = new Vector2(0f, 0.5f);
        lineRt.offsetMin = Vector2.zero;
        lineRt.offsetMax = new Vector2(Mathf.Max(1f, FabricUI.S(1f)), 0f);

        // The fold button closes the drawer back to the strip.
        var head = KitParts.Row(_flagDrawer.transform, "Head", 8f);
        KitButton.Create(head, "Fold", Loc.T("FLAGS"), () => SetFlagsOpen(false),
            KitVariant.Ghost, KitSize.Small, "chevron-right");
        _flagChanged = KitParts.Label(head, "", 14, GUIHelper.ColMuted);

        var filter = KitParts.Row(_flagDrawer.transform, "Filter", 8f);
        _flagFilter = KitParts.Field(filter, "FlagFilter", Loc.T("Filter flags"), "");
        _flagFilter.onValueChanged.AddListener(_ => RefreshFlags());
        var storyOnly = KitSwitchRow.Create(filter, Loc.T("Story only"), _storyOnly,
            on => { _storyOnly = on; RefreshFlags(); }, null, 0f);
        FabricUI.AddLayout(storyOnly.Root.transform.parent.gameObject, FabricUI.S(130f), -1, flexibleWidth: 0);

        _flagList = KitList.Create(_flagDrawer.transform, "Flags", MakeFlagRow, BindFlagRow);
        _flagsEmpty = KitParts.Label(_flagDrawer.transform, "", 14, GUIHelper.ColFaint, center: true);

        var foot = KitParts.Row(_flagDrawer.transform, "Foot", 8f);
        var resetAll = KitButton.Create(foot, "ResetAll", Loc.T("Reset all"),
            () => { DialogueFlagTracker.RevertAll(); RefreshFlags(); }, KitVariant.Quiet, KitSize.Small);
        var clear = KitButton.Create(foot, "Clear", Loc.T("Clear"),
            () => { DialogueFlagTracker.ClearLog(); _flagEdit.Clear(); RefreshFlags(); }, KitVariant.Ghost, KitSize.Small);
        KitParts.Share(resetAll, 1f);
        KitParts.Share(clear, 1f);
        // Applies the stored state, so a rebuilt editor keeps the drawer open or closed as before.
        SetFlagsOpen(_flagsOpen);
    }

    /// <summary>
    /// Centres a square of the given size at the top of its parent, pushed down by the given
    /// amount, both scaled.
    /// </summary>
    private static void Place(RectTransform rt, float down, float size)
    {
        var top = new Vector2(0.5f, 1f);
        rt.pivot = top;
        rt.anchorMin = rt.anchorMax = top;
        rt.anchoredPosition = new Vector2(0f, -FabricUI.S(down));
        rt.sizeDelta = new Vector2(FabricUI.S(size), FabricUI.S(size));
    }

    private static void SetFlagsOpen(bool open)
    {
        // The state is stored before the null check, so a call before BuildFlags still sets what
        // the build will use.
        _flagsOpen = open;
        if (_flagStrip == null) return;
        _flagStrip.SetActive(!open);
        _flagDrawer.SetActive(open);
        // Forces a full rebuild, since the list may have stayed hidden while its flags changed.
        _flagSig = null;
        RefreshFlags();
    }

    private static void RefreshFlags()
    {
        if (_flagStrip == null) return;

        // The chip counts flags whose current value differs from the original by object.Equals,
        // even while the drawer is closed.
        var changed = DialogueFlagTracker.Changes.Values.Count(c => !object.Equals(c.Current, c.Original));
        _flagChip.SetActive(changed > 0);
        _flagChipText.text = changed.ToString();
        if (!_flagsOpen) return;

        _flagChanged.text = string.Format(Loc.T("Changed: {0}"), DialogueFlagTracker.Count);
        var q = _flagFilter.text ?? "";
        _flagRows.Clear();
        // Rows are filtered to story flags when Story only is on, then by a case-insensitive name
        // match, and ordered by most recent change first.
        _flagRows.AddRange(DialogueFlagTracker.Changes.Values
            .Where(c => !_storyOnly || c.Story)
            .Where(c => q.Length == 0 || c.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderByDescending(c => c.LastChange));

        var empty = _flagRows.Count == 0;
        _flagList.gameObject.SetActive(!empty);
        _flagsEmpty.gameObject.SetActive(empty);
        // Three empty messages: nothing tracked at all, nothing under Story only, or nothing
        // matching the filter.
        _flagsEmpty.text = DialogueFlagTracker.Count == 0
            ? Loc.T("No PlayerData flags changed yet. First-meetings, story beats and quest steps set flags — repeatable greetings usually set none.")
            : _storyOnly
                ? Loc.T("No story/NPC flags changed. Turn off \"Story only\" to see all changes.")
                : Loc.T("No rows match the current filter.");

        // Signature of the filter, the Story only state, the open enum and each row's name and
        // kind; a changed value alone only rebinds, while opening an enum changes row heights and
        // so rebuilds.
        var sig = q + _storyOnly + _openEnum + "#" + string.Join("|", _flagRows.Select(c => c.Name + c.Kind));
        if (sig == _flagSig) { _flagList.Rebind(); return; }
        _flagSig = sig;

        _flagKinds.Clear(); _flagHeights.Clear();
        foreach (var f in _flagRows)
        {
            // Kind 0 is Bool, 2 is Enum, and every other kind, Int and String included, is 1,
            // matching the cases in MakeFlagRow.
            _flagKinds.Add(f.Kind == FlagKind.Bool ? 0 : f.Kind == FlagKind.Enum ? 2 : 1);
            var height = 52f;
            // An open enum row holds one option line per value.
            if (f.Kind == FlagKind.Enum && f.Name == _openEnum && f.Current != null && f.Current.GetType().IsEnum)
                height += Enum.GetValues(f.Current.GetType()).Length * 24f;
            _flagHeights.Add(FabricUI.S(height));
        }
        _flagList.SetItems(_flagKinds, _flagHeights);
    }

    private static RectTransform MakeFlagRow(int kind, Transform parent)
    {
        var row = FabricUI.CreateVerticalGroup(parent, "Flag", 2f,
            new RectOffset(0, FabricUI.SI(4f), FabricUI.SI(6f), FabricUI.SI(6f)));
        // FlagRowRef holds this row's parts so BindFlagRow can reach them without searching by
        // name.
        var r = row.AddComponent<FlagRowRef>();
        var top = KitParts.Row(row.transform, "Top", 8f);
        var left = FabricUI.CreateVerticalGroup(top, "Left", 2f, null);
        FabricUI.AddLayout(left, 0, -1, flexibleWidth: 1);
        r.Name = KitParts.Label(left.transform, "", 14, GUIHelper.ColMuted);
        KitParts.Clip(r.Name);
        r.Orig = KitParts.Label(left.transform, "", 13, GUIHelper.ColFaint);
        KitParts.Clip(r.Orig);

        var right = KitParts.Row(top, "Right", 6f);
        switch (kind)
        {
            case 0:
                r.BoolLabel = KitParts.Label(right, "", 13, GUIHelper.ColText);
                r.Switch = KitSwitch.Create(right, false, null);
                break;
            case 1:
                r.Field = KitParts.Field(right, "Value", "", "");
                Narrow(r.Field, 56f);
                // Typed text is stored under the flag the row is bound to at that moment, so a
                // recycled row writes under its new flag.
                r.Field.onValueChanged.AddListener(v => { if (r.Current != null) _flagEdit[r.Current] = v; });
                r.Set = KitButton.Create(right, "Set", Loc.T("Set"), null, KitVariant.Default, KitSize.Small);
                r.Revert = KitButton.Create(right, "Revert", "", null, KitVariant.Default, KitSize.IconSmall,
                    "refresh", Loc.T("Revert"));
                break;
            default:
                r.Drop = KitButton.Create(right, "Value", "", null, KitVariant.Default, KitSize.Small, "chevron-down");
                r.Revert = KitButton.Create(right, "Revert", "", null, KitVariant.Default, KitSize.IconSmall,
                    "refresh", Loc.T("Revert"));
                // Enum rows get an indented column that BindFlagRow fills with one option line per
                // value.
                r.Options = FabricUI.CreateVerticalGroup(row.transform, "Options", 0f,
                    new RectOffset(FabricUI.SI(24f), 0, 0, 0)).transform;
                break;
        }

        // A one-pixel line along the row's bottom edge at 60% of the border colour, kept out of
        // the layout.
        var rule = new GameObject("Rule", typeof(RectTransform));
        rule.transform.SetParent(row.transform, false);
        rule.AddComponent<Image>().color = new Color(GUIHelper.ColBorder.r, GUIHelper.ColBorder.g, GUIHelper.ColBorder.b, 0.6f);
        FabricUI.AddLayout(rule, ignoreLayout: true);
        var ruleRt = (RectTransform)rule.transform;
        ruleRt.anchorMin = Vector2.zero;
        ruleRt.anchorMax = new Vector2(1f, 0f);
        ruleRt.pivot = new Vector2(0.5f, 0f);
        ruleRt.offsetMin = Vector2.zero;
        ruleRt.offsetMax = new Vector2(0f, Mathf.Max(1f, FabricUI.S(1f)));
        return (RectTransform)row.transform;
    }

    private static void BindFlagRow(RectTransform row, int i)
    {
        var f = _flagRows[i];
        var r = row.GetComponent<FlagRowRef>();
        // The flag name is stored first so the field listener made in MakeFlagRow records edits
        // under this flag.
        r.Current = f.Name;
        var changed = !object.Equals(f.Current, f.Original);
        FitText(r.Name, f.Name, r.Name.rectTransform.rect.width);
        // Changed flags are drawn in the warn colour; with Story only off, unchanged story flags
        // are blue and the rest muted.
        r.Name.color = changed ? GUIHelper.ColWarn : !_storyOnly && f.Story ? GUIHelper.ColPackBlue : GUIHelper.ColMuted;
        r.Orig.text = string.Format(Loc.T("orig: {0}"), f.Original);

        var name = f.Name;
        var kind = f.Kind;
        switch (kind)
        {
            case FlagKind.Bool:
            {
                // A current value that is not a bool reads as False.
                var on = f.Current is bool value && value;
                r.BoolLabel.text = on ? Loc.T("True") : Loc.T("False");
                r.BoolLabel.color = on ? GUIHelper.ColText : GUIHelper.ColFaint;
                r.Switch.Set(on, true);
                // Handlers are assigned again on each bind, because the row may now show a
                // different flag.
                r.Switch.Changed = v => { DialogueFlagTracker.TrySet(name, kind, v); RefreshFlags(); };
                return;
            }
            case FlagKind.Int:
            case FlagKind.String:
                // A half-typed value survives rebinds until it is set or reverted.
                if (!r.Field.isFocused)
                    r.Field.SetTextWithoutNotify(_flagEdit.TryGetValue(name, out var edit) ? edit : f.Current?.ToString() ?? "");
                r.Set.Click = () =>
                {
                    var text = r.Field.text ?? "";
                    // Text that does not parse as an integer sets nothing for an Int flag; the
                    // list just refreshes.
                    if (kind == FlagKind.Int && int.TryParse(text, out var number))
                    {
                        DialogueFlagTracker.TrySet(name, kind, number);
                        _flagEdit.Remove(name);
                    }
                    else if (kind == FlagKind.String)
                    {
                        DialogueFlagTracker.TrySet(name, kind, text);
                        _flagEdit.Remove(name);
                    }
                    RefreshFlags();
                };
                r.Revert.Interactable = changed;
                r.Revert.Click = () =>
                {
                    DialogueFlagTracker.RevertToOriginal(name);
                    _flagEdit.Remove(name);
                    RefreshFlags();
                };
                return;
        }

        r.Drop.SetLabel(f.Current?.ToString() ?? "");
        // Clicking the value opens this enum's options or, when they are open, closes them; the
        // heights change, so the list rebuilds.
        r.Drop.Click = () => { _openEnum = _openEnum == name ? null : name; RefreshFlags(); };
        r.Revert.Interactable = changed;
        r.Revert.Click = () =>
        {
            DialogueFlagTracker.RevertToOriginal(name);
            _openEnum = null;
            RefreshFlags();
        };

        // Options are cleared on every bind and rebuilt only for the open enum whose current value
        // is a real enum type.
        FabricUI.ClearChildren(r.Options);
        if (_openEnum != name || f.Current == null || !f.Current.GetType().IsEnum) return;
        foreach (var value in Enum.GetValues(f.Current.GetType()))
        {
            var v = value;
            // The current value gets a filled confirm-coloured dot, and the others an empty faint
            // dot.
            var picked = object.Equals(v, f.Current);
            var option = FabricUI.CreateHorizontalGroup(r.Options, "Option", 6f);
            FabricUI.AddLayout(option, -1, FabricUI.S(24f), -1, FabricUI.S(24f));
            option.AddComponent<Image>().color = Color.clear;
            KitHover.Attach(option);
            KitDot.Create(option.transform, 8f).Set(picked ? KitDotState.Filled : KitDotState.Empty,
                picked ? GUIHelper.ColConfirm : GUIHelper.ColFaint);
            KitParts.Label(option.transform, v.ToString(), 14, picked ? GUIHelper.ColText : GUIHelper.ColMuted);
            option.AddComponent<KitClickable>().Click = () =>
            {
                DialogueFlagTracker.TrySet(name, kind, v);
                _openEnum = null;
                RefreshFlags();
            };
        }
    }

    /// <summary>
    /// A width of 1 or less means layout has not run yet, so the text is set without fitting; null
    /// becomes an empty string.
    /// </summary>
    private static void FitText(Text t, string s, float w)
    {
        if (w > 1f) KitText.Fit(t, s ?? "", w);
        else t.text = s ?? "";
    }

    /// <summary>
    /// Gives a panel's content a column layout that controls child sizes, stretches children to
    /// full width and leaves their heights at preferred size.
    /// </summary>
    private static Transform Column(RectTransform content, float gap)
    {
        HorizontalOrVerticalLayoutGroup layout = content.gameObject.AddComponent<KitColumnLayout>();
        layout.spacing = FabricUI.S(gap);
        layout.childControlWidth = layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        return content;
    }

    /// <summary>
    /// One rail row; Divider rows use only that flag, and Alpha is the opacity applied through the
    /// row's CanvasGroup.
    /// </summary>
    private struct RecentItem
    {
        public bool Divider;
        public string Sheet;
        public string Key;
        public string Text;
        public float Alpha;
    }

    /// <summary>
    /// Pending format actions; None is what _formatKey holds when no key is waiting.
    /// </summary>
    private enum TextFormat
    {
        None = 0,
        Bold = 1,
        Italic = 2,
        Underline = 3,
        Strike = 4,
        Larger = 5,
        Smaller = 6,
        Color = 7,
    }
}
