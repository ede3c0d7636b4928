/*
 * Runs a translation tab over two sources: the game's own lines, and Stitchwork's language files.
 * Each source keeps its own selection and filter in a SrcState. Load reads the current source's
 * entries into _all, then RefreshBench, RefreshList and RefreshEditor redraw the top bench, the
 * grouped virtual list and the editor from that shared state, and most actions end by calling Load
 * or those refreshes. Unsaved text lives in _drafts, keyed by language and string key, so it stays
 * across changes of string, source or language until a write succeeds or Revert drops it. Keyboard
 * chords from the typing fields are queued and run later by TickChord, and Tick reloads a language
 * file changed on disk only while it has no unsaved drafts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Util;
using Stitchwork;
using TeamCherry.Localization;
using UnityEngine;
using UnityEngine.UI;
using static Stitchwork.GUI.Kit.KitAssets;
using static Stitchwork.GUI.FabricUI;
using static Stitchwork.Util.Loc;
using Entry = Stitchwork.Util.LocFile.Entry;
using State = Stitchwork.Util.LocFile.State;
using Mark = Stitchwork.Util.LocFile.Mark;

namespace Stitchwork.GUI.Pillars;

/// <summary>
/// The translation tab: the strings of a language file, or the game's own lines, listed by state, with an editor for one string
/// beside its reference, the placeholders it must keep, and the actions that save, pass, keep or send it back.
/// </summary>
internal static class TextInterface
{
    private const float LangRowH = 26f;
    private static string _code; // the language being edited
    private static string _target; // the game's language your lines are written for
    private static string _uiBefore; // Stitchwork's own language before "Show in the UI" was switched on

    private static KitSegmented _sources;
    private static GameObject _stitchGroup, _gameGroup, _stitchLive, _gameLive; // the bench's parts by source
    private static GameObject _dropdown;
    private static RectTransform _dropRows, _dropAnchor; // the panel the rows are built in, and the control the panel hangs under
    private static Text _langName, _langFile, _refCode, _refName, _tgtCode, _tgtName, _liveText;
    private static Image _liveDot;
    private static KitSwitch _showInUi;
    private static KitButton _play, _folder;
    private static GameObject _langButton, _refButton, _tgtButton;
    /// <summary>
    /// _dropOpen says whether the one shared list is showing; _settingUi is true only while
    /// RefreshBench moves the switch to match the config, so ShowInUi ignores that call.
    /// </summary>
    private static bool _dropOpen, _settingUi;
    private static string _liveShown; // the language code shown last, so the row is not rebuilt every frame
    /// <summary>
    /// Fills the open list's rows; RefreshDropdown clears the rows and calls it again each time, so
    /// the rows match the state at that moment.
    /// </summary>
    private static Action _dropFill;
    private static GameObject _newForm; // the form that starts a language's file, shown where the editor is
    /// <summary>
    /// While true, RefreshEditor shows the new-language form in place of both the editor and the
    /// pick prompt.
    /// </summary>
    private static bool _newOpen;
    private static InputField _newCode, _newName;
    private static Text _newCodeHint, _newMessage;
    private static KitButton _create;

    /// <summary>
    /// The fixed heights, before scaling by S, that RefreshList hands to the list for a string row
    /// and for a heading.
    /// </summary>
    private const float RowH = 48f;
    private const float HeaderH = 26f;
    /// <summary>
    /// Indexes into the filter control, in its order Review, To do, All; All is index 2 and has no
    /// constant, so OpenGameLine writes it as the literal 2.
    /// </summary>
    private const int FilterReview = 0, FilterToDo = 1;
    /// <summary>
    /// Codes held in _pendingChord; 0 means nothing is pending.
    /// </summary>
    private const int ChordSave = 1, ChordUp = 2, ChordDown = 3;
    /// <summary>
    /// _areaKey is the key whose text the typing area holds, and setting it to null makes the next
    /// RefreshEditor refill the area; _chipSig is the signature of the chips drawn last.
    /// </summary>
    private static string _areaKey, _note, _chipSig; // _note is said in the state chip about the row just saved
    /// <summary>
    /// The colour the state chip wears while _note is set: rose for an error, otherwise the colour
    /// of what was done.
    /// </summary>
    private static Color _noteColor;
    private static int _pendingChord; // Ctrl+Enter, arrows: what to do once, off the focused field's frame
    private static DateTime _fileTime; // the stamp on the file, to catch an edit made from outside

    private static KitPanel _railPanel; // the column itself, so a change of source can rename what the tab says
    private static RectTransform _doneFill, _draftFill; // inside the bar: what is done, and what is in review
    private static Text _progress, _toReview, _empty;
    private static KitSegmented _filters;
    private static InputField _search;
    private static KitList _list;
    private static GameObject _work, _pick, _noteRow, _strip, _gameRow;
    private static Image _chipFill;
    private static Text _source, _file, _chipText, _leftHeader, _transHeader, _phLabel, _phHint, _stripText, _keysVerb, _gameHeader, _gameLine;
    private static Transform _chips;
    private static KitTextMarks _englishText, _areaMarks;
    private static InputField _noteField;
    private static KitTextArea _area;
    private static KitButton _primary, _revise, _revert, _same, _prev, _next, _removeOverride;

    /// <summary>
    /// A language code: two or three lowercase letters, optionally a separator and two to eight
    /// letters or digits. "pt-br" and "zh_tw" match; "english" does not, because a fourth letter
    /// must follow a - or _; uppercase fails, so callers lowercase first.
    /// </summary>
    private static readonly Regex CodeRx = new(@"^[a-z]{2,3}([-_][a-z0-9]{2,8})?$", RegexOptions.Compiled);
    // the languages the game itself offers, which Auto picks a file of ours for
    private static readonly string[] GameCodes = { "en", "fr", "de", "es", "it", "pt", "ru", "ja", "ko", "zh", "zh_tw" };
    /// <summary>
    /// The language files found on disk, without "auto" and "en"; LoadLanguages rebuilds it.
    /// </summary>
    private static List<string> _codes = new();
    /// <summary>
    /// Kept uppercase as the game names it; NameOf lowercases it before looking up the native name.
    /// </summary>
    private static string _ref = "EN"; // what the Game source shows beside your line
    private static readonly Dictionary<string, int> _gamePct = new(StringComparer.Ordinal); // a game language's percentage done, once it has been read
    /// <summary>
    /// Reused buffer for GetWorldCorners, which fills it in Unity's order with the bottom-left
    /// corner first.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];
    /// <summary>
    /// Matches numbered placeholders such as {0} or {12}, the only tokens a Stitchwork string is
    /// checked for.
    /// </summary>
    private static readonly Regex PlaceholderRx = new(@"\{\d+\}", RegexOptions.Compiled);
    /// <summary>
    /// Matches a game tag of one to thirty-one characters between angle brackets, whose first
    /// character is neither a space nor a bracket, such as &lt;b&gt; or &lt;/color&gt;, or a
    /// numbered placeholder; "&lt; b&gt;" is not taken as a tag.
    /// </summary>
    private static readonly Regex GameTokenRx = new(@"<[^<>\s][^<>]{0,30}>|\{\d+\}", RegexOptions.Compiled);
    /// <summary>
    /// The key colour at 12% opacity, painted under the tokens in the reference and in the typing
    /// area.
    /// </summary>
    private static readonly Color MarkWash = new(GUIHelper.ColKey.r, GUIHelper.ColKey.g, GUIHelper.ColKey.b, 0.12f);
    private static readonly Color Rose = GUIHelper.ColDangerText;
    private static readonly Color DraftBlue = GUIHelper.ColPackBlue;
    /// <summary>
    /// The source the tab opens on; SwitchSource, OpenNewLanguage and OpenGameLine change it.
    /// </summary>
    private static Src _src = Src.Stitchwork;
    /// <summary>
    /// Indexed by (int)Src, so Game uses slot 0 and Stitchwork slot 1.
    /// </summary>
    private static readonly SrcState[] _states = { new(), new() }; // one per source, so switching keeps each one's place
    /// <summary>
    /// The current source's entries in the order they were read; _shown is the subset that passes
    /// the filter, the search and the folding, in the same order.
    /// </summary>
    private static readonly List<Entry> _all = new();
    private static readonly List<Entry> _shown = new();
    private static readonly List<Item> _items = new(); // the groups and the strings, in the order they are drawn
    /// <summary>
    /// Each loaded key's English, rebuilt by Load and passed to LocFile.Save.
    /// </summary>
    private static readonly Dictionary<string, string> _english = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by DraftId, so the same key in two languages, or in a file and in the game's text,
    /// holds separate drafts.
    /// </summary>
    private static readonly Dictionary<string, string> _drafts = new(StringComparer.Ordinal); // the translation being worked on, not yet written
    /// <summary>
    /// Only the Game source folds its sheets, and a search shows folded rows anyway.
    /// </summary>
    private static readonly HashSet<string> _folded = new(StringComparer.Ordinal); // the sheets folded away
    /// <summary>
    /// Parallel to _items: kind 1 for a heading and 0 for a string row, and each item's scaled
    /// height; both lists are reused between refreshes.
    /// </summary>
    private static readonly List<int> _kinds = new();
    private static readonly List<float> _heights = new();

    /// <summary>
    /// Rebuilds the list of files and keeps the open code while its file still exists; otherwise it
    /// prefers the active UI language, then the first file, then null, which makes the bench offer
    /// a new language.
    /// </summary>
    private static void LoadLanguages()
    {
        _codes = new List<string>();
        foreach (var code in Loc.DiscoverLanguages())
        {
            if (code == "auto" || code == "en") continue; // English is built in, not a file to translate
            _codes.Add(code);
        }

        if (_code == null || !_codes.Contains(_code))
            _code = _codes.Contains(Loc.ActiveCode) ? Loc.ActiveCode : _codes.Count > 0 ? _codes[0] : null;
    }

    /// <summary>
    /// For the open Stitchwork file it counts the loaded entries, and for any other code it reads
    /// that file again. Integer division rounds down, so 2 done of 3 gives 66, and a file with no
    /// entries gives 0 instead of dividing by zero.
    /// </summary>
    private static int Percent(string code)
    {
        var entries = code == _code && !Game ? _all : LocFile.Read(code);
        int done = 0;
        foreach (var e in entries)
            if (Done(e)) done++;
        return entries.Count > 0 ? done * 100 / entries.Count : 0;
    }

    #region Languages

    /// <summary>
    /// Builds the bench above the editor. The Stitchwork controls and the Game controls exist side
    /// by side, and RefreshBench shows one set or the other by source.
    /// </summary>
    private static void BuildBench(Transform col)
    {
        var row = KitParts.Row(col, "Bench", 8f);
        row.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleLeft;
        AddLayout(row.gameObject, -1, S(32), -1, S(32), -1, -1, false);

        // The segment order, Game then Stitchwork, matches the Src values 0 and 1, so the index is
        // cast straight to a source.
        _sources = KitSegmented.Create(row, new[] { T("Game"), T("Stitchwork") }, (int)_src, i => SwitchSource((Src)i), true, null, null);
        AddLayout(_sources.Root, S(200), -1, -1, -1, 0, -1, false);

        _stitchGroup = KitParts.Row(row, "Stitchwork", 8f).gameObject;
        // With no language file yet, the button opens the new-language form instead of an empty
        // list.
        _langButton = LangButton(_stitchGroup.transform, 220f, out _langName, out _langFile,
            () => { if (_code == null) OpenNewLanguage(); else OpenList(_langButton, StitchworkList); });
        KitTip.Set(_langButton, T("The language file you are translating"));
        _gameGroup = KitParts.Row(row, "Game", 8f).gameObject;
        KitParts.Label(_gameGroup.transform, T("From"), 13, GUIHelper.ColFaint, false);
        _refButton = LangButton(_gameGroup.transform, 150f, out _refCode, out _refName, () => OpenList(_refButton, () => GameList(false)));
        KitParts.Label(_gameGroup.transform, "→", 13, GUIHelper.ColFaint, false);
        _tgtButton = LangButton(_gameGroup.transform, 150f, out _tgtCode, out _tgtName, () => OpenList(_tgtButton, () => GameList(true)));

        // A flexible spacer that pushes the switch, the live readout and the folder button to the
        // right end of the row.
        var space = new GameObject("Spacer", typeof(RectTransform));
        space.transform.SetParent(row, false);
        AddLayout(space, -1, -1, -1, -1, 1, -1, false);
        _stitchLive = KitParts.Row(row, "ShowInUi", 8f).gameObject;
        // Its change handler is ShowInUi, which RefreshBench keeps from acting while it sets the
        // switch itself.
        _showInUi = KitSwitchRow.Create(_stitchLive.transform, T("Show in the UI"), false, ShowInUi,
            T("Stitchwork's own text shows this language while it is on"), 0f);

        // whether the game runs in the language your lines are for
        _gameLive = KitParts.Row(row, "Live", 8f).gameObject;
        // The status dot, green while the game runs in the target language and faint otherwise, as
        // RefreshLive sets it.
        var dotGo = new GameObject("Dot", typeof(RectTransform));
        dotGo.transform.SetParent(_gameLive.transform, false);
        AddLayout(dotGo, S(7), S(7), S(7), S(7), -1, -1, false);
        _liveDot = dotGo.AddComponent<Image>();
        _liveDot.sprite = CreateRoundedSprite(SI(3.5f), SI(8));
        _liveDot.raycastTarget = false;
        _liveText = KitParts.Label(_gameLive.transform, "", 13, GUIHelper.ColFaint, false);
        _liveText.raycastTarget = true; // the label carries its own tip

        // Shown by RefreshLive only when the game runs in another language and a target is picked.
        _play = KitButton.Create(_gameLive.transform, "Play", "", PlayInTarget, KitVariant.Default, KitSize.Small, null,
            T("Switches the game's language, as its own options do"));
        _folder = KitButton.Create(row, "Folder", "", OpenFolder, KitVariant.Ghost, KitSize.IconSmall, "folder", null);

        // A thin fixed gap between the bench and the work area below it.
        var gap = new GameObject("Gap", typeof(RectTransform));
        gap.transform.SetParent(col, false);
        AddLayout(gap, -1, S(2), -1, S(2), -1, -1, false);
    }

    /// <summary>
    /// Builds one clickable language control and hands back its bold code or name label and its
    /// smaller caption, so RefreshBench can rewrite them. The caption is clipped and flexible, so a
    /// long name shrinks while the chevron stays in view.
    /// </summary>
    private static GameObject LangButton(Transform parent, float width, out Text main, out Text sub, Action click)
    {
        var button = CreateHorizontalGroup(parent, "LanguageButton", 8f, new RectOffset(SI(12), SI(10), 0, 0));
        button.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleLeft;
        AddLayout(button, S(width), S(32), -1, S(32), -1, -1, false);
        var fill = button.AddComponent<Image>();
        fill.sprite = CreateRoundedSprite(SI(6), SI(16));
        fill.type = Image.Type.Sliced;
        fill.color = GUIHelper.ColSurface1;
        AddBorder(button, GUIHelper.ColBorderHi, 6, 1);
        KitHover.Attach(button);
        button.AddComponent<KitClickable>().Click = click;
        main = KitParts.Label(button.transform, "", 14, GUIHelper.ColText, false);
        main.fontStyle = FontStyle.Bold;
        sub = KitParts.Label(button.transform, "", 12, GUIHelper.ColFaint, false);
        KitParts.Clip(sub);
        AddLayout(sub.gameObject, 0, -1, -1, -1, 1, -1, false);
        KitParts.Icon(button.transform, "chevron-down", GUIHelper.ColMuted, 16f);
        return button;
    }

    /// <summary>
    /// Choosing the source already shown does nothing. Otherwise it closes the list and the form,
    /// then Load reads the other source, and St now points at that source's own SrcState, so its
    /// selection and filter come back as they were left.
    /// </summary>
    private static void SwitchSource(Src s)
    {
        if (s == _src) return;
        _src = s;
        UiDiagnostics.Note($"Translate source {s}");
        _dropOpen = false;
        _newOpen = false;
        // Cleared so the old query does not filter the other source's list.
        if (_search != null) _search.text = "";
        Load();
    }

    /// <summary>
    /// Returns until BuildBench has created the controls, since Load can run earlier.
    /// </summary>
    private static void RefreshBench()
    {
        if (_sources == null || _stitchGroup == null) return;
        _sources.Select((int)_src);
        _stitchGroup.SetActive(!Game);
        // The Show in the UI switch appears only for the Stitchwork source, and only when a file
        // is open.
        _stitchLive.SetActive(!Game && _code != null);
        _gameGroup.SetActive(Game);
        _gameLive.SetActive(Game);
        if (Game)
        {
            _refCode.text = _ref; _refName.text = NameOf(_ref);
            _tgtCode.text = _target ?? ""; _tgtName.text = _target != null ? NameOf(_target) : "";
            KitTip.Set(_folder.gameObject, string.Format(T("Opens {0} in your working folder: send your file from there"), "Text/"));
            RefreshLive(true);
        }
        else
        {
            _langName.text = _code != null ? Loc.NativeName(_code) : T("New language…");
            _langFile.text = _code != null ? _code + ".yml" : "";
            _settingUi = true; // setting the switch from the config is not a choice to act on
            // The switch reads on when the config's UI language is this code, compared without
            // regard to case.
            _showInUi.Set(_code != null && string.Equals(Plugin.Config?.UILanguage, _code, StringComparison.OrdinalIgnoreCase), true);
            _settingUi = false;
            KitTip.Set(_folder.gameObject, string.Format(T("Opens {0} in your working folder: send your file from there"), "Lang/"));
        }
    }
    /// <summary>
    /// Turning it on remembers the UI language that was set, then uses the open file's code.
    /// Turning it off restores that language, or "auto" when nothing was remembered, as when
    /// RefreshBench found the switch already on from the config.
    /// </summary>
    private static void ShowInUi(bool on)
    {
        if (_settingUi || Plugin.Config == null || _code == null) return;
        if (on)
        {
            _uiBefore = Plugin.Config.UILanguage;
            Plugin.Config.UILanguage = _code;
        }
        else
            Plugin.Config.UILanguage = _uiBefore ?? "auto";
    }

    /// <summary>Called every frame while the tab is shown, since the game's own language change has no event to hook.</summary>
    internal static void TickLive()
    {
        // Works only while the Game source is shown and its live readout is visible.
        if (!Game || _gameLive == null || !_gameLive.activeInHierarchy) return;
        RefreshLive(false);
    }
    /// <summary>
    /// Compares the game's current language with the target and redraws the dot, label, tip and
    /// Play button. Without force it returns at once while the language is the one shown last.
    /// </summary>
    private static void RefreshLive(bool force)
    {
        var active = DialogueHandler.CurrentLangCode;
        if (!force && active == _liveShown) return;
        _liveShown = active;
        bool live = active == _target;
        _liveDot.color = live ? GUIHelper.ColConfirmText : GUIHelper.ColFaint;
        _liveText.text = live ? T("Live in game") : string.Format(T("Game runs in {0}"), active);
        _liveText.color = live ? GUIHelper.ColConfirmText : GUIHelper.ColFaint;
        KitTip.Set(_liveText.gameObject, string.Format(T("Your lines show while the game runs in {0}"), _target));
        _play.gameObject.SetActive(!live && _target != null); // nothing to switch while the game runs in this language, nothing to switch to without one
        if (_target != null) _play.SetLabel(string.Format(T("Play in {0}"), _target));
    }
    /// <summary>
    /// Needs a target and the game's language system running; the readout is then redrawn at once
    /// instead of waiting for the next tick.
    /// </summary>
    private static void PlayInTarget()
    {
        if (_target == null || !DialogueHandler.GameLanguageAlive) return;
        Language.SwitchLanguage(_target); // the call the game's own option makes
        RefreshLive(true);
    }
    /// <summary>
    /// The Game source opens the game's text folder, and a Stitchwork file opens the folder of
    /// language tables.
    /// </summary>
    private static void OpenFolder()
    {
        // the folder the game reads its files from
        var folder = Game ? DialogueHandler.TextLoadPath : Loc.TablesDir;
        // Created first, so opening it does not fail when it is missing.
        IOUtil.EnsureDirectoryExists(folder);
        IOUtil.OpenPath(folder);
    }

    /// <summary>The open list, built into the panel and anchored under the control it belongs to. One instance serves all three controls.</summary>
    private static void BuildDropdown(Transform col)
    {
        // Starts closed and unanchored; OpenList sets both later.
        _dropOpen = false;
        _dropAnchor = null;
        _dropdown = new GameObject("LanguageList", typeof(RectTransform));
        _dropdown.transform.SetParent(col, false);
        AddLayout(_dropdown, -1, -1, -1, -1, -1, -1, true); // placed by hand, not by the parent's vertical group
        var box = (RectTransform)_dropdown.transform;
        // A top-left pivot and anchor, so RefreshDropdown can place the card's top-left corner
        // just under its control.
        box.pivot = new Vector2(0f, 1f);
        box.anchorMin = box.anchorMax = new Vector2(0f, 1f);
        // The shadow is stretched past the card's edges by these offsets, more at the bottom than
        // at the top.
        SetStretch(KitParts.Layer(_dropdown.transform, "Shadow", KitSprites.SoftShadow(SI(4), SI(24)), new Color(0f, 0f, 0f, 0.5f), true, true).rectTransform,
            -S(24), -S(24), -S(14), -S(34));
        var card = KitParts.Layer(_dropdown.transform, "Card", CreateRoundedSprite(SI(4), SI(12)), GUIHelper.ColSurface2, true, true);
        AddBorder(card.gameObject, GUIHelper.ColBorderHi, 4, 1);
        var rows = CreateVerticalGroup(card.transform, "Rows", 0f, new RectOffset(SI(4), SI(4), SI(4), SI(4)));
        SetStretch((RectTransform)rows.transform, 0, 0, 0, 0);
        _dropRows = (RectTransform)rows.transform;
        // Hidden until OpenList opens it.
        _dropdown.SetActive(false);
    }

    /// <summary>
    /// Opens the shared list under a control and fills it with the given rows. From closed it
    /// opens; pressing the same control while it is open closes it; pressing another control keeps
    /// it open and moves it under that one.
    /// </summary>
    private static void OpenList(GameObject anchor, Action fill)
    {
        _dropOpen = !_dropOpen || _dropAnchor != anchor.transform; // pressing the same one again closes it
        _dropAnchor = (RectTransform)anchor.transform;
        _dropFill = fill;
        RefreshDropdown();
    }
    /// <summary>
    /// Shows or hides the list, then, when open, rebuilds its rows, places it under its control and
    /// sizes it to its rows.
    /// </summary>
    private static void RefreshDropdown()
    {
        _dropdown.SetActive(_dropOpen);
        KitCancel.Wait(_dropdown, _dropOpen);
        if (!_dropOpen) return;
        // The rows are rebuilt on each open, so percentages and the current mark reflect the
        // moment of opening.
        ClearChildren(_dropRows);
        _dropFill();
        // The list's parent is the column, so the anchor's bottom-left world corner is turned into
        // the column's local space and the card sits two scaled units below it.
        var canvas = (RectTransform)_dropdown.transform.parent;
        _dropAnchor.GetWorldCorners(Corners);
        var under = canvas.InverseTransformPoint(Corners[0]);
        var box = (RectTransform)_dropdown.transform;
        box.localPosition = new Vector3(under.x, under.y - S(2), 0f);
        LayoutRebuilder.ForceRebuildLayoutImmediate(_dropRows); // the card's height is the rows', known only after a layout pass
        float height = LayoutUtility.GetPreferredHeight(_dropRows);
        // At least as wide as the control, and never narrower than 300 scaled units.
        box.sizeDelta = new Vector2(Mathf.Max(_dropAnchor.rect.width, S(300)), height);
        _dropdown.transform.SetAsLastSibling(); // drawn over its siblings
    }
    /// <summary>
    /// The one way the list closes, which also hides the card through RefreshDropdown.
    /// </summary>
    private static void CloseList()
    {
        _dropOpen = false;
        if (_dropdown != null) RefreshDropdown();
    }

    /// <summary>
    /// Lets other panels close the list only when it is open.
    /// </summary>
    internal static void CloseLists() { if (_dropOpen) CloseList(); }
    /// <summary>
    /// Run each frame while the list is open: a right click anywhere closes it, as does a left
    /// click outside both the list and its control. A left click on the control itself is left to
    /// OpenList's toggle.
    /// </summary>
    internal static void TickLists()
    {
        if (!_dropOpen) return;
        // A list whose card or control has gone is marked closed and left alone.
        if (_dropdown == null || _dropAnchor == null) { _dropOpen = false; return; }
        // A right click is handled as an escape here and taken with KitRightClick.Take before the
        // list closes.
        bool escape = Input.GetMouseButtonDown(1);
        bool outside = Input.GetMouseButtonDown(0) && !Over(_dropdown) && !Over(_dropAnchor.gameObject);
        if (escape) KitRightClick.Take();
        if (escape || outside) CloseList();
    }
    /// <summary>
    /// An object that is null or inactive never counts as under the mouse.
    /// </summary>
    private static bool Over(GameObject go) => go != null && go.activeInHierarchy &&
                                                RectTransformUtility.RectangleContainsScreenPoint((RectTransform)go.transform,
                                                    Input.mousePosition, null);
    /// <summary>
    /// One row of the shared list. The current row wears an accent tint and gets no hover change;
    /// the others light up on hover. The code column appears only when a code is given, while
    /// StitchworkList passes null and puts the code in the right-hand caption.
    /// </summary>
    private static void ListRow(string code, string name, string right, bool current, Action pick)
    {
        var row = CreateHorizontalGroup(_dropRows, "Row", 8f, new RectOffset(SI(8), SI(8), 0, 0));
        row.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleLeft;
        AddLayout(row, -1, S(26), -1, S(26), -1, -1, false);
        var bg = row.AddComponent<Image>();
        var rest = current ? new Color(GUIHelper.ColAccent.r, GUIHelper.ColAccent.g, GUIHelper.ColAccent.b, 0.12f) : Color.clear;
        bg.color = rest;
        var click = row.AddComponent<KitClickable>();
        // The list closes before pick runs, so a pick that calls Load starts with it already shut.
        click.Click = () => { CloseList(); pick(); };
        if (!current) click.Hover = on => bg.color = on ? GUIHelper.ColSurface1 : rest;
        var col = current ? GUIHelper.ColAccent : GUIHelper.ColText;
        // Rows without a code leave out the fixed code column, so the name starts at the left
        // edge.
        if (code != null)
        {
            var c = KitParts.Label(row.transform, code, 13, col, false);
            c.fontStyle = FontStyle.Bold;
            AddLayout(c.gameObject, S(52), -1, S(52), -1, -1, -1, false);
        }
        var n = KitParts.Label(row.transform, name, 14, col, false);
        KitParts.Clip(n);
        AddLayout(n.gameObject, 0, -1, -1, -1, 1, -1, false);
        if (!string.IsNullOrEmpty(right)) KitParts.Label(row.transform, right, 13, GUIHelper.ColFaint, false);
    }
    /// <summary>
    /// A divider between groups of rows.
    /// </summary>
    private static void Hairline()
    {
        var line = new GameObject("Hairline", typeof(RectTransform));
        line.transform.SetParent(_dropRows, false);
        line.AddComponent<Image>().color = GUIHelper.ColBorder;
        // At least one pixel tall even when the scale makes one unit thinner.
        AddLayout(line, -1, Mathf.Max(1f, S(1)), -1, Mathf.Max(1f, S(1)), -1, -1, false);
    }

    /// <summary>
    /// One row per language file, with its native name, its code and its percentage done, then a
    /// New language row. Percent reads each file that is not open, so opening this list reads them
    /// all.
    /// </summary>
    private static void StitchworkList()
    {
        foreach (var code in _codes)
        {
            var pick = code;
            ListRow(null, Loc.NativeName(code), $"{code} · {Percent(code)}%", code == _code, () =>
            {
                // Picking the open file changes nothing and does not reload it.
                if (pick == _code) return;
                _code = pick;
                // the UI follows the file while "Show in the UI" is on
                if (_showInUi.On) Plugin.Config.UILanguage = _code;
                Load();
            });
        }
        // The divider appears only when there are language rows above it.
        if (_codes.Count > 0) Hairline();
        // The New row is built here rather than through ListRow, because it has an icon and no
        // code or caption.
        var row = CreateHorizontalGroup(_dropRows, "New", 8f, new RectOffset(SI(8), SI(8), 0, 0));
        row.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleLeft;
        AddLayout(row, -1, S(26), -1, S(26), -1, -1, false);
        var bg = row.AddComponent<Image>();
        bg.color = Color.clear;
        var click = row.AddComponent<KitClickable>();
        click.Click = () => { CloseList(); OpenNewLanguage(); };
        click.Hover = on => bg.color = on ? GUIHelper.ColSurface1 : Color.clear;
        KitParts.Icon(row.transform, "plus", GUIHelper.ColMuted, 16f);
        KitParts.Label(row.transform, T("New language…"), 14, GUIHelper.ColMuted, false);
    }

    /// <summary>Every language the game has, by its own name; the "to" list shows the percentage done of those already read.</summary>
    private static void GameList(bool target)
    {
        // Both lists offer the same languages: the reference list ticks _ref, and the target list
        // ticks _target.
        foreach (var code in GameText.Languages())
        {
            var pick = code;
            // A percentage shows only in the target list, and only for languages that RefreshList
            // has counted while they were the target.
            var right = target && _gamePct.TryGetValue(code, out var pct) ? pct + "%" : null;
            ListRow(code, NameOf(code), right, code == (target ? _target : _ref), () =>
            {
                if (target) _target = pick; else _ref = pick;
                Load();
            });
        }
        // Only the target list gets the note on languages the game lacks.
        if (!target) return;
        Hairline();
        KitParts.Label(_dropRows, T("A language the game lacks goes over one of its slots: pick the one you will play in, often EN, and keep EN as the reference."), 12, GUIHelper.ColFaint, true)
            .gameObject.AddComponent<LayoutElement>().minHeight = S(40);
    }

    /// <summary>
    /// Builds the hidden form that starts a language file, with code and name fields, a note, a
    /// message line and Cancel and Create.
    /// </summary>
    private static void BuildNewLanguage(Transform col)
    {
        _newForm = CreateVerticalGroup(col, "NewLanguage", 12f, null);
        // Flexible in height, so it fills the place the editor leaves.
        AddLayout(_newForm, -1, -1, -1, -1, -1, 1, false);
        var form = _newForm.transform;
        KitParts.QuietHeader(form, T("New language"));

        _newCode = FieldRow(form, T("Code"), "ja, pt-br", out _newCodeHint);
        _newName = FieldRow(form, T("Name"), "Português (Brasil)", out var nameHint);
        nameHint.text = T("as its speakers write it; the language list shows it");

        KitParts.Label(form, T("Every string starts as to do, holding its English, so the file works from the first save. It goes in Lang/ in your working folder, so a mod update leaves it alone. When you are done, send the file to the mod's author."), 14, GUIHelper.ColFaint, true);
        _newMessage = KitParts.Label(form, "", 13, GUIHelper.ColFaint, true);

        // A flexible spacer that holds the actions at the bottom of the form.
        var fill = new GameObject("Spacer", typeof(RectTransform));
        fill.transform.SetParent(form, false);
        AddLayout(fill, -1, -1, -1, -1, -1, 1, false);

        var actions = KitParts.Row(form, "Foot", 8f);
        var space = new GameObject("Spacer", typeof(RectTransform));
        space.transform.SetParent(actions, false);
        AddLayout(space, -1, -1, -1, -1, 1, -1, false);
        KitButton.Create(actions, "Cancel", T("Cancel"), () => { _newOpen = false; RefreshEditor(); }, KitVariant.Ghost, KitSize.Small, null, null);
        _create = KitButton.Create(actions, "Create", "", CreateLanguage, KitVariant.Default, KitSize.Normal, null, null);
        _create.FixedHeight = 32f;

        // Each keystroke in either field checks the form again, and ending an edit with Enter
        // tries to create; ending it any other way, such as clicking away, only leaves the text as
        // typed.
        foreach (var field in new[] { _newCode, _newName })
        {
            field.onValueChanged.AddListener(_ => RefreshNewLanguage());
            // onEndEdit also fires on leaving the field, so the key test tells a press of Enter
            // from a click elsewhere.
            field.onEndEdit.AddListener(_ => { if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) CreateLanguage(); });
        }
        // Hidden until OpenNewLanguage shows it.
        _newForm.SetActive(false);
    }

    /// <summary>
    /// A label fixed at 52 scaled units, the field at 240, and a flexible, clipped hint that the
    /// caller fills.
    /// </summary>
    private static InputField FieldRow(Transform parent, string label, string placeholder, out Text hint)
    {
        var row = KitParts.Row(parent, label, 10f);
        AddLayout(KitParts.Label(row, label, 14, GUIHelper.ColMuted, false).gameObject, S(52), -1, S(52), -1, -1, -1, false);
        var field = KitParts.Field(row, label, placeholder, "");
        AddLayout(field.gameObject, S(240), -1, -1, -1, 0, -1, false);
        hint = KitParts.Label(row, "", 13, GUIHelper.ColFaint, false);
        KitParts.Clip(hint);
        AddLayout(hint.gameObject, 0, -1, -1, -1, 1, -1, false);
        return field;
    }

    /// <summary>
    /// Sets the source to Stitchwork directly rather than through SwitchSource, so nothing is
    /// reloaded here; it clears both fields and lets RefreshEditor show the form.
    /// </summary>
    private static void OpenNewLanguage()
    {
        // The form only makes Stitchwork files, so the bench and editor switch to that source with
        // it.
        _src = Src.Stitchwork;
        _newOpen = true;
        _newCode.text = "";
        _newName.text = "";
        RefreshEditor();
    }
    /// <summary>
    /// Checks the typed code and name in order and returns the first failure's message: the code's
    /// shape, English, an existing file, then the name. For example, " PT-BR " is trimmed and
    /// lowered to "pt-br" and passes the shape check. On success the message tells whether Auto
    /// will pick the file.
    /// </summary>
    private static (bool ok, string message) CheckNew()
    {
        string code = (_newCode.text ?? "").Trim().ToLowerInvariant();
        string name = (_newName.text ?? "").Trim();
        // Runs after lowering, so uppercase typing does not fail here.
        if (!CodeRx.IsMatch(code))
            return (false, T("Use two or three letters, then a region after - or _ if it needs one, like pt-br."));
        if (code == "en" || code == "auto")
            return (false, T("English needs no file: it is built in."));
        // Any table file already found for the code counts as existing.
        if (Loc.TableFiles(code).Count > 0)
            return (false, string.Format(T("{0} exists already: pick it in the language list."), code + ".yml"));
        if (name.Length == 0)
            return (false, T("Give the language its own name, as its speakers write it."));
        // "fr" is one of the game's codes, so Auto takes it; "pt-br" is not, so it has to be
        // picked in the setting.
        return (true, Array.IndexOf(GameCodes, code) >= 0
            ? T("Auto picks it when the game runs in this language.")
            : T("Pick it in Stitchwork's language setting to use it."));
    }
    /// <summary>
    /// Redraws the form after each keystroke: the hint shows the file name, "….yml" while the code
    /// is empty, and the Create button is enabled and primary only when CheckNew passes.
    /// </summary>
    private static void RefreshNewLanguage()
    {
        string stem = (_newCode.text ?? "").Trim().ToLowerInvariant();
        string code = stem.Length > 0 ? stem : "…";
        _newCodeHint.supportRichText = true;
        _newCodeHint.text = string.Format(T("lowercase; the file becomes {0}"), "<b>" + code + ".yml</b>");
        var (ok, message) = CheckNew();
        // The message stays empty until something is typed, so a fresh form does not open with an
        // error in rose.
        bool typed = stem.Length > 0 || (_newName.text ?? "").Length > 0;
        _newMessage.text = typed ? message : "";
        _newMessage.color = ok ? GUIHelper.ColConfirmText : Rose;
        _create.SetLabel(string.Format(T("Create {0}"), code + ".yml"));
        _create.SetVariant(ok ? KitVariant.Primary : KitVariant.Default, false);
        _create.Interactable = ok;
    }
    /// <summary>
    /// Creates the file and opens it, first checking again, because Enter in a field reaches here
    /// whatever the button's state.
    /// </summary>
    private static void CreateLanguage()
    {
        // Reads only ok; the message itself is shown by RefreshNewLanguage.
        var (ok, _) = CheckNew();
        if (!ok) return;
        string code = _newCode.text.Trim().ToLowerInvariant();
        // On failure the form stays open and shows the error.
        if (!LocFile.CreateLanguage(code, _newName.text.Trim(), out var error))
        {
            _newMessage.text = string.Format(T("Could not save: {0}"), error);
            _newMessage.color = Rose;
            return;
        }
        // Closes the form and rereads the languages, so the new code is in _codes before it is
        // selected.
        _newOpen = false;
        LoadLanguages();
        _code = code;
        St.Filter = FilterToDo; // a new file holds a line per English string, all to do
        St.FilterChosen = true;
        St.Selected = null;
        Load();
    }

    /// <summary>Opens the tab on one of the game's lines, with every string shown and its sheet unfolded.</summary>
    internal static void OpenGameLine(string sheet, string key)
    {
        _src = Src.Game;
        // Defaults the target to the game's current language when none has been picked yet.
        _target ??= GameText.Current;
        _states[(int)Src.Game].Filter = 2; // every string
        _states[(int)Src.Game].FilterChosen = true;
        // Selects by "sheet.key", the form of the game's entry keys that Find and ScrollTo compare
        // against.
        _states[(int)Src.Game].Selected = sheet + "." + key;
        // Unfolds the sheet, so its row is in the list when ScrollTo looks for it.
        _folded.Remove(sheet);
        _newOpen = false;
        // Shows the tab first, then Load rebuilds the list, and only then can ScrollTo find the
        // row.
        TextPanels.ShowTranslate();
        Load();
        ScrollTo(sheet + "." + key);
    }

    #endregion

    #region The list

    /// <summary>
    /// The state of whichever source is current, so it follows each change of _src.
    /// </summary>
    private static SrcState St => _states[(int)_src];
    private static bool Game => _src == Src.Game;

    /// <summary>The whole left column, which holds the file's progress above the list.</summary>
    internal static void BuildList(KitPanel panel, Transform col)
    {
        _railPanel = panel;
        // The language list has to be known before the first Load picks a file.
        LoadLanguages();
        BuildProgress(col);
        // Picking a filter marks it as chosen, so Load keeps it instead of choosing one for the
        // file.
        _filters = KitSegmented.Create(col, new[] { T("Review"), T("To do"), T("All") }, St.Filter, i =>
        {
            St.Filter = i;
            St.FilterChosen = true; // you chose it, so a file you open next is shown as you left it
            RefreshList();
        }, true, null, new[] { T("Machine drafts that wait for your review"), T("No translation yet, or sent back for revision"), T("Every string") });
        _search = KitParts.Field(col, "Search", "", "");
        _search.onValueChanged.AddListener(_ => RefreshList());
        // The list builds rows with MakeRow and fills them with BindRow as they scroll into view.
        _list = KitList.Create(col, "Strings", MakeRow, BindRow);

        _empty = KitParts.Label(col, "", 14, GUIHelper.ColFaint, true);

        col.gameObject.AddComponent<TextInterfaceDriver>();
    }

    /// <summary>What the tab is called for the current source.</summary>
    internal static string RailTitle => Game ? T("Lines") : T("Strings");

    /// <summary>How much is done, and how many machine drafts wait for review.</summary>
    private static void BuildProgress(Transform col)
    {
        // The bar on top and a row of labels under it; RefreshList sets the fills' anchors and the
        // texts.
        var panel = CreateVerticalGroup(col, "Progress", 5f, null);
        var bar = new GameObject("Bar", typeof(RectTransform));
        bar.transform.SetParent(panel.transform, false);
        AddLayout(bar, -1, S(6f), -1, S(6f), -1, -1, false);
        var track = bar.AddComponent<Image>();
        track.sprite = CreateRoundedSprite(SI(3), SI(8));
        track.type = Image.Type.Sliced;
        // A dark track under the fills.
        track.color = new Color(0.055f, 0.059f, 0.063f, 1f);
        track.raycastTarget = false;
        KitParts.Layer(bar.transform, "Inset", KitSprites.InnerShadow(SI(3), 1, Mathf.Max(1, SI(2)), 0), new Color(0f, 0f, 0f, 0.7f), true, true);
        // the draft band is laid before the filled bar, so the finished part covers it where they meet
        _draftFill = KitParts.Layer(bar.transform, "Drafts", CreateRoundedSprite(SI(3), SI(8)), new Color(DraftBlue.r, DraftBlue.g, DraftBlue.b, 0.7f), true, true).rectTransform;
        // A white image tinted by a horizontal gradient, green across the finished share.
        var fill = KitParts.Layer(bar.transform, "Done", CreateRoundedSprite(SI(3), SI(8)), Color.white, true, true);
        fill.gameObject.AddComponent<KitVerticalGradient>().SetHorizontal(GUIHelper.ColConfirmFill, GUIHelper.ColConfirm);
        _doneFill = fill.rectTransform;

        var labels = KitParts.Row(panel.transform, "Labels", 8f);
        _progress = KitParts.Label(labels, "", 13, GUIHelper.ColFaint, false);
        KitParts.Clip(_progress);
        AddLayout(_progress.gameObject, 0, -1, -1, -1, 1, -1, false);
        // Hidden by RefreshList while there is nothing to review.
        _toReview = KitParts.Label(labels, "", 13, DraftBlue, false); // the colour the drafts in the list wear
    }
    /// <summary>
    /// Reads the current source's entries and redraws everything from them: the game's lines for
    /// the reference and target, or the open language file, or none when no file exists.
    /// </summary>
    internal static void Load()
    {
        List<Entry> read = null;
        try
        {
            if (Game)
            {
                // A first look at the Game source takes the game's running language as the target.
                _target ??= GameText.Current;
                read = GameText.Read(_ref, _target);
            }
            else if (_code != null)
                read = LocFile.Read(_code);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // a file that cannot be read right now is read again on the next check
            Plugin.Logger.LogWarning($"[Translate] Cannot read the source now ({ex.Message}); the next check tries again.");
            // On a failed read the entries on screen stay as they were, and a default stamp
            // differs from any real write time, so the next Tick calls Load again.
            _fileTime = default;
            return;
        }
        // Cleared only after a good read, so a failed read above leaves the list untouched.
        _all.Clear();
        _english.Clear();
        if (read != null) _all.AddRange(read);
        // Only language files are watched for outside edits; the game's text is not stamped.
        if (!Game && _code != null) _fileTime = FileTime();
        // With duplicate keys the last entry's English wins.
        foreach (var e in _all) _english[e.Key] = e.English;

        // Drops a selection whose key is not in the entries just read.
        if (St.Selected != null && Find(St.Selected) == null) St.Selected = null;
        _areaKey = null; // force the editor to repopulate from the new language
        if (!St.FilterChosen) // a file with nothing waiting for review opens on what there is to do
        {
            // Opens on Review when any machine draft waits, and otherwise on To do.
            bool draft = false;
            foreach (var e in _all)
                if (e.State == State.Draft) { draft = true; break; }
            St.Filter = draft ? FilterReview : FilterToDo;
        }
        // The controls can still be missing when BuildEditor calls Load before BuildList has run.
        _filters?.Select(St.Filter);
        if (_search != null)
        {
            if (_search.placeholder is Text hint)
                hint.text = Game ? T("Search keys and lines") : T("Search strings");
        }
        if (_railPanel != null) _railPanel.SetTitle(RailTitle);
        RefreshBench();
        RefreshList();
        RefreshEditor();
    }

    /// <summary>
    /// Runs when the tab is opened: a fresh read, then the drafts noted as seen.
    /// </summary>
    internal static void Shown() { Load(); MarkSeen(); }

    /// <summary>
    /// Passes the keys of every machine draft in the open file to PendingActions.DraftsSeen; the
    /// Game source and a tab with no file are skipped.
    /// </summary>
    private static void MarkSeen()
    {
        if (Game || _code == null) return;
        var drafts = new List<string>();
        foreach (var e in _all)
            if (e.State == State.Draft) drafts.Add(e.Key);
        PendingActions.DraftsSeen(_code, drafts);
    }

    /// <summary>
    /// The newest write time among the code's table files, or the default value when it has none.
    /// </summary>
    private static DateTime FileTime()
    {
        DateTime latest = default;
        foreach (var path in Loc.TableFiles(_code))
        {
            var time = File.GetLastWriteTimeUtc(path);
            if (time > latest) latest = time;
        }
        return latest;
    }

    /// <summary>
    /// Reloads the open file when it changed on disk, unless there are unsaved drafts for it, which a reload would lose.
    /// </summary>
    internal static void Tick()
    {
        // Only a Stitchwork file is watched, and only when one is open.
        if (Game || _code == null) return;
        DateTime stamp = FileTime();
        // Compares stamps, not contents, so any new write time counts as a change.
        if (stamp == _fileTime) return;
        // The new stamp is stored even when drafts hold the reload back, so that change alone does
        // not reload the file later.
        _fileTime = stamp;
        // A reload rebuilds the entries beside the drafts, so the drafts must be empty for it to
        // run.
        if (DraftCount() == 0) { Load(); MarkSeen(); }
    }

    /// <summary>
    /// A linear search of the loaded entries by key, returning null when none has it.
    /// </summary>
    private static Entry Find(string key)
    {
        foreach (var e in _all) if (e.Key == key) return e;
        return null;
    }

    /// <summary>
    /// Counted as done in the bar and in Percent.
    /// </summary>
    private static bool Done(Entry e) => e.State == State.Done || e.State == State.Same || e.State == State.Kept;

    /// <summary>
    /// The To do filter's states; Draft and Missing fall in neither group, so they show only under
    /// Review or All.
    /// </summary>
    private static bool ToDo(Entry e) => e.State == State.ToDo || e.State == State.Untranslated || e.State == State.Mismatch || e.State == State.Revise;

    /// <summary>
    /// Whether the translation keeps the reference's placeholders, and for the game's text its tags too.
    /// </summary>
    private static bool TokensOk(string reference, string text)
    {
        // A Stitchwork string is checked for its numbered placeholders only, while the game's text
        // is checked with its tags as well.
        if (!Game) return LocFile.Placeholders(reference, text, out _, out _);
        return GameText.TokensMatch(reference, text);
    }
    /// <summary>
    /// Case-insensitive, and a null text never matches.
    /// </summary>
    private static bool Has(string s, string q) => s != null && s.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// A small grey count appended to a filter's label as rich text, such as " 12".
    /// </summary>
    private static string Count(int n) => string.Format(" <size={0}><color=#8F8F97>{1}</color></size>", FontSize(11), n);

    /// <summary>
    /// Rebuilds what the list shows. One pass over _all counts each state, applies filter, search
    /// and folding, and counts each source's strings; a second builds _items with a heading before
    /// each source's run, then hands kinds and heights to the list.
    /// </summary>
    internal static void RefreshList()
    {
        if (_list == null) return;
        string query = _search.text ?? "";
        _shown.Clear();
        int drafts = 0, toDo = 0, done = 0;
        var groups = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var e in _all)
        {
            if (e.State == State.Draft) drafts++;
            if (ToDo(e)) toDo++;
            if (Done(e)) done++;
            bool inFilter = St.Filter == FilterReview ? e.State == State.Draft : St.Filter == FilterToDo ? ToDo(e) : true;
            if (!inFilter && !_drafts.ContainsKey(DraftId(e.Key))) continue; // a string you are writing stays in view
            // A search looks at the English, the saved value, the key and the game's line, any one
            // of which can match.
            if (query.Length > 0 && !Has(e.English, query) && !Has(e.Value, query) && !Has(e.Key, query) && !Has(e.GameLine, query)) continue;
            // Strings without a source are grouped under the empty name, which BindRow shows as a
            // dash.
            string source = e.Source ?? "";
            groups.TryGetValue(source, out int count);
            groups[source] = count + 1;
            // Groups are counted before folding, so a folded sheet keeps its heading and count
            // while its rows are left out; folding applies only to the Game source and is ignored
            // during a search.
            if (!Game || query.Length != 0 || !_folded.Contains(e.Source)) _shown.Add(e);
        }
        _filters.SetLabel(0, T("Review") + Count(drafts));
        _filters.SetLabel(1, T("To do") + Count(toDo));
        _filters.SetLabel(2, T("All") + Count(_all.Count));
        // At least 1, so an empty source gives zero shares instead of dividing by zero. With 40
        // done and 10 drafts out of 100, the done fill spans 0 to 0.4 and the draft band 0.4 to
        // 0.5.
        int total = Mathf.Max(1, _all.Count);
        float doneShare = (float)done / total;
        float draftShare = (float)drafts / total;
        _doneFill.anchorMax = new Vector2(doneShare, 1f);
        _draftFill.anchorMin = new Vector2(doneShare, 0f);
        _draftFill.anchorMax = new Vector2(doneShare + draftShare, 1f);
        _progress.text = string.Format(T("{0} of {1} done"), done, _all.Count);
        // Remembers the target's percentage for the target list in GameList.
        if (Game && _target != null && _all.Count > 0) _gamePct[_target] = done * 100 / _all.Count;
        _toReview.gameObject.SetActive(drafts > 0);
        _toReview.text = string.Format(T("{0} to review"), drafts);

        // a heading before each source's strings, in the file's order
        _items.Clear();
        // _all and _shown are walked together: a heading is added when the source changes, then
        // the shown strings that follow with that source; _shown keeps _all's order, so each run
        // lines up with its heading.
        string last = null;
        int next = 0;
        foreach (var e in _all)
        {
            string source = e.Source ?? "";
            if (!groups.ContainsKey(source) || source == last) continue;
            last = source;
            _items.Add(new Item { Header = true, Source = source, Count = groups[source] });
            // A folded sheet adds its heading here with no rows after it.
            while (next < _shown.Count && (_shown[next].Source ?? "") == source)
                _items.Add(new Item { Entry = _shown[next++] });
        }

        // Empty means no string passed the filter and the search; a list of folded sheets still
        // shows their headings.
        bool empty = groups.Count == 0;
        _list.gameObject.SetActive(!empty);
        _empty.gameObject.SetActive(empty);
        // Checked in order: no file at all, then a search with no match, then an empty Review,
        // then nothing left to do.
        _empty.text = !Game && _code == null ? T("No language file yet. Start one with New language…")
            : query.Length > 0 ? (Game ? T("No line matches.") : T("No string matches."))
            : St.Filter == FilterReview ? T("No draft waits for review.")
            : Game ? T("Nothing to do here.") : T("Nothing to do in this file.");

        // The heights are scaled when the list is built, so a change of scale takes effect on the
        // next refresh.
        _kinds.Clear();
        _heights.Clear();
        foreach (var item in _items)
        {
            _kinds.Add(item.Header ? 1 : 0);
            _heights.Add(S(item.Header ? HeaderH : RowH));
        }
        _list.SetItems(_kinds, _heights);
    }

    /// <summary>A row's visuals are built once and bound as it passes under the viewport.</summary>
    private static RectTransform MakeRow(int kind, Transform parent)
    {
        // Kind 1 builds a heading with a chevron, a name and a count; kind 0 builds a string row.
        // The children are named, so BindRow finds them by name.
        if (kind == 1)
        {
            var group = CreateHorizontalGroup(parent, "Group", 6f, new RectOffset(SI(8), SI(8), SI(9), SI(3)));
            group.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.LowerLeft;
            group.AddComponent<Image>().color = Color.clear;
            // The heading's click is set or cleared in BindRow, since only the game's sheets fold.
            group.AddComponent<KitClickable>();
            KitParts.Icon(group.transform, "chevron-down", GUIHelper.ColFaint, 12f).gameObject.name = "Chevron";
            var file = KitParts.Label(group.transform, "", 12, GUIHelper.ColFaint, false);
            file.gameObject.name = "File";
            KitParts.Clip(file);
            AddLayout(file.gameObject, 0, -1, -1, -1, 1, -1, false);
            KitParts.Label(group.transform, "", 12, GUIHelper.ColFaint, false).gameObject.name = "Count";
            return (RectTransform)group.transform;
        }
        // A string row: the mark, then the English over the translation, each clipped to one line.
        var row = CreateHorizontalGroup(parent, "String", 8f, new RectOffset(SI(8), SI(8), SI(6), SI(6)));
        row.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.UpperLeft;
        KitParts.SelectableRow(row);
        BuildMark(row.transform);
        var lines = CreateVerticalGroup(row.transform, "Lines", 2f, null);
        AddLayout(lines, 0, -1, -1, -1, 1, -1, false);
        var english = KitParts.Label(lines.transform, "", 13, GUIHelper.ColMuted, false);
        english.gameObject.name = "English";
        english.supportRichText = false; // tags read as typed
        KitParts.Clip(english);
        var translation = KitParts.Label(lines.transform, "", 14, GUIHelper.ColText, false);
        translation.gameObject.name = "Translation";
        translation.supportRichText = false;
        KitParts.Clip(translation);
        return (RectTransform)row.transform;
    }

    /// <summary>The mark that leads a row: an icon, the "=" of an unchanged string, or the dot of an unsaved one.</summary>
    private static void BuildMark(Transform row)
    {
        var mark = new GameObject("Mark", typeof(RectTransform));
        mark.transform.SetParent(row, false);
        AddLayout(mark, S(14), S(17), S(14), S(17), -1, -1, false);
        mark.AddComponent<Image>().color = Color.clear;
        // Set empty here, so the mark has a KitTip that BindRow can write each row's tip into.
        KitTip.Set(mark, "");
        var icon = KitParts.Layer(mark.transform, "Icon", null, Color.white, true, true);
        icon.preserveAspect = true;
        icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        icon.rectTransform.sizeDelta = new Vector2(S(14), S(14));
        var same = KitParts.Label(mark.transform, "=", 14, GUIHelper.ColFaint, false);
        same.gameObject.name = "Same";
        same.fontStyle = FontStyle.Bold;
        same.alignment = TextAnchor.MiddleCenter;
        SetStretch(same.rectTransform, 0, 0, 0, 0);
        var dot = (RectTransform)KitDot.Create(mark.transform, 8f).transform;
        dot.anchorMin = dot.anchorMax = new Vector2(0.5f, 0.5f);
        dot.sizeDelta = new Vector2(S(8), S(8));
    }

    /// <summary>The icon for a state that has one.</summary>
    private static string IconOf(Look look) => look switch
    {
        Look.Check => "check",
        Look.Ring => "mark-ring",
        Look.Draft => "mark-draft",
        Look.Back => "arrow-back-up",
        Look.Alert => "alert-triangle",
        _ => null // an unchanged string gets the "=" instead, and an unsaved one the dot
    };

    /// <summary>
    /// What one string's row reads as: the mark that leads it, its colour, the text under it, the colour of that text, whether the
    /// text is a quieter caption rather than the line itself, and what the mark says when hovered.
    /// </summary>
    private static (Look look, Color mark, string text, Color textColor, bool quiet, string tip) View(Entry e)
    {
        // a draft of your own goes in front of everything
        if (_drafts.TryGetValue(DraftId(e.Key), out var drafted)) return (Look.Dot, GUIHelper.ColWarn, OneLine(drafted), GUIHelper.ColText, false, T("unsaved"));
        // Without an unsaved draft, the saved state picks the look.
        switch (e.State)
        {
            case State.Missing:
                return (Look.Ring, GUIHelper.ColWarn, T("not in the file yet"), GUIHelper.ColFaint, true, T("not in the file yet"));
            case State.ToDo:
                // An untranslated game line still has the game's text, so it shows that line; a
                // file's to-do string shows a faint caption instead.
                return Game
                    ? (Look.Ring, GUIHelper.ColWarn, OneLine(e.GameLine), GUIHelper.ColMuted, false, T("to do"))
                    : (Look.Ring, GUIHelper.ColWarn, T("to do"), GUIHelper.ColFaint, true, T("to do"));
            case State.Kept:
                return (Look.Same, GUIHelper.ColFaint, OneLine(e.GameLine), GUIHelper.ColText, false, T("kept"));
            case State.Same:
                return (Look.Same, GUIHelper.ColFaint, T("same as English"), GUIHelper.ColFaint, true, T("same as English"));
            case State.Draft:
                // a draft whose placeholders do not match cannot be passed, so it reads as an alert
                return TokensOk(e.English, e.Value)
                    ? (Look.Draft, DraftBlue, OneLine(e.Value), GUIHelper.ColText, false, T("draft"))
                    : (Look.Alert, Rose, OneLine(e.Value), Rose, false, T("draft · placeholders differ"));
            case State.Revise:
                // the note it was sent back with, where there is one
                return (Look.Back, GUIHelper.ColAccent, string.IsNullOrEmpty(e.Note) ? T("sent back for revision") : OneLine(e.Note), GUIHelper.ColAccentText, true, T("sent back"));
            case State.Mismatch:
                return (Look.Alert, Rose, OneLine(e.Value), Rose, false, T("placeholders differ"));
            // Every other state, Done included, reads as translated, with its saved value under
            // the English.
            default:
                return (Look.Check, GUIHelper.ColConfirmText, OneLine(e.Value), GUIHelper.ColText, false, T("translated"));
        }
    }

    /// <summary>
    /// Fills a reused row for item i. Rows are recycled while scrolling, so each part a row can
    /// show is set or hidden here, and the click handler is replaced each time.
    /// </summary>
    private static void BindRow(RectTransform row, int i)
    {
        var item = _items[i];
        if (item.Header)
        {
            bool folds = Game && item.Source != null; // the game's sheets fold away
            var chevron = row.Find("Chevron").GetComponent<Image>();
            chevron.gameObject.SetActive(folds);
            if (folds) chevron.sprite = ButtonIcon(_folded.Contains(item.Source) ? "chevron-right" : "chevron-down");
            // The heading's name gets the row's width less room for the count, and for the chevron
            // when there is one.
            float fileWidth = row.rect.width - S(folds ? 76f : 60f);
            Fit(row.Find("File").GetComponent<Text>(), string.IsNullOrEmpty(item.Source) ? "—" : item.Source, fileWidth);
            row.Find("Count").GetComponent<Text>().text = item.Count.ToString();
            string sheet = item.Source;
            // Headings that do not fold get a null handler, so a recycled row does not keep an old
            // sheet's toggle.
            row.GetComponent<KitClickable>().Click = folds ? new Action(() =>
            {
                // Remove returns false when the sheet was not folded, so one click folds an open
                // sheet and unfolds a folded one.
                if (!_folded.Remove(sheet)) _folded.Add(sheet);
                RefreshList();
            }) : null;
            return;
        }
        var e = item.Entry;
        var view = View(e);
        var mark = row.Find("Mark");
        var icon = mark.Find("Icon").GetComponent<Image>();
        // Null for the "=" and dot looks, which hides the icon.
        string name = IconOf(view.look);
        icon.gameObject.SetActive(name != null);
        if (name != null)
        {
            icon.sprite = view.look == Look.Alert ? PanelIcon(name) : ButtonIcon(name);
            icon.color = view.mark;
        }
        mark.Find("Same").gameObject.SetActive(view.look == Look.Same);
        // Looks through inactive children too, since the dot is hidden on most rows.
        var dot = mark.GetComponentInChildren<KitDot>(true);
        dot.gameObject.SetActive(view.look == Look.Dot);
        if (view.look == Look.Dot) dot.Set(KitDotState.Full, view.mark);
        mark.GetComponent<KitTip>().Text = view.tip;
        var lines = row.Find("Lines");
        // Read from the laid-out row; before layout the width can be zero, and Fit then sets the
        // text without fitting.
        float width = ((RectTransform)lines).rect.width;
        Fit(lines.Find("English").GetComponent<Text>(), OneLine(e.English), width);
        var translation = lines.Find("Translation").GetComponent<Text>();
        translation.fontSize = FontSize(view.quiet ? 13 : 14);
        translation.color = view.textColor;
        Fit(translation, view.text, width);
        // The selected string is highlighted, and clicking a row opens it in the editor.
        KitParts.MarkSelected(row, e.Key == St.Selected);
        string key = e.Key;
        row.GetComponent<KitClickable>().Click = () => Open(key);
    }

    /// <summary>
    /// Removes carriage returns and shows each line break as a pilcrow, so "a\r\nb" reads "a ¶ b"
    /// on one line.
    /// </summary>
    private static string OneLine(string s) => (s ?? "").Replace("\r", "").Replace("\n", " ¶ ");

    /// <summary>
    /// Fits the text to the width once the width is known, and otherwise sets it whole.
    /// </summary>
    private static void Fit(Text t, string s, float w)
    {
        if (w > 1f) { KitText.Fit(t, s ?? "", w); return; }
        t.text = s ?? "";
    }

    #endregion

    #region The editor panel

    /// <summary>
    /// Builds the right-hand column: the bench, then the editor's work area, the pick prompt, the
    /// new-language form and the shared list, and ends with Load, so the column shows the current
    /// source at once.
    /// </summary>
    internal static void BuildEditor(Transform col)
    {
        BuildBench(col);
        _work = CreateVerticalGroup(col, "Work", 10f, null);
        AddLayout(_work, -1, -1, -1, -1, -1, 1, false);
        var work = _work.transform;

        var id = KitParts.Row(work, "Id", 10f);
        _source = KitParts.Label(id, "", 13, GUIHelper.ColPackBlue, false);
        KitParts.Clip(_source);
        _source.raycastTarget = true; // hover for the whole name
        AddLayout(_source.gameObject, 0, -1, -1, -1, 1, -1, false);
        _file = KitParts.Label(id, "", 13, GUIHelper.ColFaint, false);
        _file.raycastTarget = true;

        // the state chip
        var chip = CreateHorizontalGroup(id, "State", 0f, new RectOffset(SI(8), SI(8), SI(2), SI(2)));
        // A sliced fill that RefreshChecks tints to match the chip's text.
        _chipFill = chip.AddComponent<Image>();
        _chipFill.sprite = CreateRoundedSprite(SI(3), SI(8));
        _chipFill.type = Image.Type.Sliced;
        _chipFill.raycastTarget = false;
        _chipText = KitParts.Label(chip.transform, "", 12, GUIHelper.ColText, false);
        _chipText.fontStyle = FontStyle.Bold;

        // shown when the string was sent back for revision
        _strip = CreateHorizontalGroup(work, "SentBack", 8f, new RectOffset(SI(10), SI(10), SI(6), SI(6)));
        // Text centred vertically beside the icon.
        _strip.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleLeft;
        var stripBg = _strip.AddComponent<Image>();
        stripBg.color = new Color(GUIHelper.ColAccent.r, GUIHelper.ColAccent.g, GUIHelper.ColAccent.b, 0.08f);
        stripBg.raycastTarget = false;
        // A two-unit accent edge along the strip's left side.
        var bar = KitParts.Layer(_strip.transform, "Edge", null, GUIHelper.ColAccent, true, true);
        bar.rectTransform.anchorMax = new Vector2(0f, 1f);
        bar.rectTransform.offsetMax = new Vector2(S(2), 0f);
        KitParts.Icon(_strip.transform, "arrow-back-up-16", GUIHelper.ColAccent, 16f);
        _stripText = KitParts.Label(_strip.transform, "", 14, GUIHelper.ColAccentText, true);
        _stripText.supportRichText = false; // the note is someone's words; a tag in it reads as typed
        AddLayout(_stripText.gameObject, 0, -1, -1, -1, 1, -1, false);

        // the reference on the left and the translation on the right
        var body = CreateHorizontalGroup(work, "Body", 14f, null);
        // The two columns stretch to the body's height, so the reference well and the typing area
        // line up.
        var bodyLayout = body.GetComponent<HorizontalLayoutGroup>();
        bodyLayout.childAlignment = TextAnchor.UpperLeft;
        bodyLayout.childForceExpandHeight = true;
        // At least 120 scaled units high, and flexible beyond that.
        AddLayout(body, -1, -1, -1, S(120), -1, 1, false);

        var leftCol = CreateVerticalGroup(body.transform, "ReferenceColumn", 6f, null);
        AddLayout(leftCol, 0, -1, -1, -1, 1, -1, false);
        _leftHeader = KitParts.QuietHeader(leftCol.transform, "");
        var leftWell = KitWell.Create(leftCol.transform, "ReferenceWell", 0f, 8f);
        AddLayout(leftWell, -1, -1, -1, -1, -1, 1, false);
        var leftScroll = CreateScrollView(leftWell.transform, "ReferenceScroll");
        AddLayout(leftScroll, -1, -1, -1, -1, -1, 1, false);
        var leftText = leftScroll.GetComponent<ScrollRect>().content;
        leftText.GetComponent<VerticalLayoutGroup>().padding = new RectOffset(SI(2), SI(2), 0, 0);
        // The reference is drawn with the marks under its tokens, in the wash colour, and with its
        // tags not outlined.
        _englishText = KitTextMarks.Create(leftText, "Reference", 16, GUIHelper.ColText);
        _englishText.MarkColor = MarkWash;
        _englishText.MarkPadX = 2f;
        _englishText.OutlineTags = false;
        _englishText.Target.lineSpacing = 1.2f;

        var transCol = CreateVerticalGroup(body.transform, "TranslationColumn", 6f, null);
        AddLayout(transCol, 0, -1, -1, -1, 1, -1, false);
        _transHeader = KitParts.QuietHeader(transCol.transform, "");
        _area = KitTextArea.Create(transCol.transform, "Translation", "");
        // Called on each change to the typing area.
        _area.Changed += Edited;
        _areaMarks = KitTextMarks.Attach(_area.Field.textComponent, MarkWash, 2f);
        ((KitInputField)_area.Field).Chord = Chord; // Ctrl+Enter / Ctrl+↑ / Ctrl+↓ from inside the typing field

        // the game's own version of this string, shown where the file has a line of yours for it
        _gameRow = CreateVerticalGroup(transCol.transform, "GameLine", 4f, null);
        // A small header row with the label and the Remove override button on the right.
        var gameHead = KitParts.Row(_gameRow.transform, "Head", 8f);
        _gameHeader = KitParts.Label(gameHead, "", 12, GUIHelper.ColFaint, false);
        _gameHeader.fontStyle = FontStyle.Bold;
        var gsp = new GameObject("Spacer", typeof(RectTransform));
        gsp.transform.SetParent(gameHead, false);
        AddLayout(gsp, -1, -1, -1, -1, 1, -1, false);
        _removeOverride = KitButton.Create(gameHead, "RemoveOverride", T("Remove override"), null, KitVariant.Quiet, KitSize.Small, null,
            T("Deletes your line: the game's shows again"));
        // Removes only a line that is in the file; a selection that has gone, or a line the game
        // alone holds, is left alone.
        _removeOverride.Arm(T("Click to remove"), 3f, () =>
        {
            // Reads the selection when the button fires, not when it was built.
            var entry = St.Selected != null ? Find(St.Selected) : null;
            if (entry == null || !entry.InFile) return;
            Apply(entry, () => GameText.RemoveOverride(_target, entry, out var error) ? null : error, T("Saved"), false);
        });
        _gameLine = KitParts.Label(_gameRow.transform, "", 13, GUIHelper.ColMuted, false);
        _gameLine.supportRichText = false; // a tag shown literally, the way the reference and what you wrote are
        _gameLine.raycastTarget = true;
        KitParts.Clip(_gameLine);

        var check = KitParts.Row(work, "Check", 6f);
        AddLayout(check.gameObject, -1, S(24), -1, S(24), -1, -1, false);
        _phLabel = KitParts.Label(check, "", 13, GUIHelper.ColFaint, false);
        _chips = KitParts.Row(check, "Chips", 6f);
        _phHint = KitParts.Label(check, "", 13, GUIHelper.ColFaint, false);
        KitParts.Clip(_phHint);
        AddLayout(_phHint.gameObject, 0, -1, -1, -1, 1, -1, false);

        // only shown for a draft or a row sent back, where a note for the next draft is wanted
        _noteRow = KitParts.Row(work, "Note", 8f).gameObject;
        // Its text is the note saved with a send-back.
        _noteField = KitParts.Field(_noteRow.transform, "NoteField", T("Note for the next draft (optional)"), "");
        AddLayout(_noteField.gameObject, -1, S(28), -1, S(28), -1, -1, false);
        // The note field sends the same chords as the typing area.
        if (_noteField is KitInputField nf) nf.Chord = Chord;
        _noteField.onEndEdit.AddListener(_ =>
        {
            // Enter in the note sends the string back with that note; leaving the field otherwise
            // does not.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) Write(Mark.Revise, false);
        });

        _revise = KitButton.Create(_noteRow.transform, "Revise", T("Needs revision"), () => Write(Mark.Revise, false),
            KitVariant.SendBack, KitSize.Small, "arrow-back-up-16", null);
        KitTip.Set(_revise.gameObject, T("Marks the line for a new draft, with the note."),
            new KitHint(T("The same, from the note"), new[] { KitInput.Key(T("Enter")) }));
        _revise.SetVariant(KitVariant.SendBack, true);

        var actions = KitParts.Row(work, "Actions", 8f);
        _same = KitButton.Create(actions, "Same", T("Same as English"), () => Write(Mark.Same, false), KitVariant.Default, KitSize.Small, null,
            T("The English is right in this language too: mark the string as done"));
        var spR = new GameObject("Spacer", typeof(RectTransform));
        spR.transform.SetParent(actions, false);
        AddLayout(spR, -1, -1, -1, -1, 1, -1, false);
        var keys = KitParts.Row(actions, "Keys", 4f);
        KitKeycap.Create(keys, "Ctrl", true);
        KitKeycap.Create(keys, "Enter", true);
        _keysVerb = KitParts.Label(keys, "", 13, GUIHelper.ColFaint, false);
        KitParts.Label(keys, "·", 13, GUIHelper.ColFaint, false);
        KitKeycap.Create(keys, "Ctrl", true);
        KitKeycap.Create(keys, "↑", true);
        KitKeycap.Create(keys, "↓", true);
        KitParts.Label(keys, T("move"), 13, GUIHelper.ColFaint, false);
        // Both buttons move through the shown strings only, and RefreshChecks disables each one at
        // its end.
        _prev = KitButton.Create(actions, "Previous", "", () => Step(-1, false), KitVariant.Ghost, KitSize.IconSmall, "chevron-up", T("Previous string"));
        _next = KitButton.Create(actions, "Next", "", () => Step(1, false), KitVariant.Ghost, KitSize.IconSmall, "chevron-down", T("Next string"));
        _revert = KitButton.Create(actions, "Revert", T("Revert"), Revert, KitVariant.Default, KitSize.Small, null, null);

        // what this button does changes with the string: Save, Pass a machine draft, or Keep the game's own line
        _primary = KitButton.Create(actions, "Primary", T("Save"), () => Commit(false), KitVariant.Default, KitSize.Normal, null, null);
        // Fixed height, and at least 132 scaled units wide, so its label can change without moving
        // the row.
        _primary.FixedHeight = 32f;
        AddLayout(_primary.gameObject, -1, -1, S(132), -1, -1, -1, false);

        // Shown in the work area's place when no string is selected.
        _pick = KitParts.Label(col, "", 14, GUIHelper.ColFaint, true).gameObject;
        _pick.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
        AddLayout(_pick, -1, -1, -1, -1, -1, 1, false);

        BuildNewLanguage(col);
        BuildDropdown(col);
        // Forces the area and the chips to be filled by the first refresh.
        _areaKey = null;
        _chipSig = null;

        // Fills the new editor from the current source.
        Load();
    }

    /// <summary>
    /// Takes a key pressed with Ctrl in a typing field and queues it for TickChord, returning true
    /// when it was one of the three chords; any other key returns false and is left alone. Ctrl+↓,
    /// for example, queues ChordDown, which later steps to the next string with the caret kept in
    /// the area.
    /// </summary>
    private static bool Chord(KeyCode key)
    {
        int chord = key switch
        {
            KeyCode.Return or KeyCode.KeypadEnter => ChordSave,
            KeyCode.UpArrow => ChordUp,
            KeyCode.DownArrow => ChordDown,
            _ => 0
        };
        // Returning false hands the key back to the field.
        if (chord == 0) return false;
        _pendingChord = chord;
        return true;
    }

    /// <summary>
    /// Runs the queued chord once: Ctrl+Enter commits, and the arrows step by one, with focus kept
    /// in the typing area either way.
    /// </summary>
    internal static void TickChord()
    {
        int chord = _pendingChord;
        if (chord == 0) return;
        // Cleared before acting, so one press acts only once.
        _pendingChord = 0;
        if (chord == ChordSave) { Commit(true); return; }
        Step(chord == ChordUp ? -1 : 1, true);
    }

    /// <summary>
    /// "game:" before the target keeps the game's drafts apart from a file's with the same code.
    /// </summary>
    private static string Lang => Game ? "game:" + _target : _code;
    /// <summary>
    /// For the file "de" and the key "menu.start", the id is "de|menu.start".
    /// </summary>
    private static string DraftId(string key) => Lang + "|" + key;
    /// <summary>
    /// Counts only the current language's drafts, by the prefix of their ids.
    /// </summary>
    private static int DraftCount()
    {
        int n = 0;
        string prefix = Lang + "|";
        foreach (var id in _drafts.Keys)
            if (id.StartsWith(prefix, StringComparison.Ordinal)) n++;
        return n;
    }

    /// <summary>What the editor starts from: the saved line, or the English for a string not yet translated in a file of ours.</summary>
    private static string Saved(Entry e)
    {
        // The game's lines start from the saved value.
        if (Game) return e.Value;
        // A string missing from the file or still to do starts from its English, which the
        // translator writes over.
        return !e.InFile || e.State == State.ToDo ? e.English : e.Value;
    }

    /// <summary>
    /// Chooses what the main button does: Save when an unsaved draft exists, Pass for a machine
    /// draft, and, for the game's text, Keep on an untranslated line. A Stitchwork string that is
    /// not yet in the file can be saved as it stands; otherwise there is nothing to do.
    /// </summary>
    private static Primary PrimaryOf(Entry e)
    {
        // An unsaved edit comes before any state.
        if (_drafts.ContainsKey(DraftId(e.Key))) return Primary.Save;
        if (e.State == State.Draft) return Primary.Pass;
        // A game line that is in the file or already kept has nothing for the button to do until
        // it is edited.
        if (Game) return e.State == State.ToDo ? Primary.Keep : Primary.None;
        // A string missing from the file can be saved unedited, which writes it in.
        return e.InFile ? Primary.None : Primary.Save;
    }

    /// <summary>
    /// Pass is enabled only when the draft keeps the English's tokens; Save and Keep are enabled
    /// whenever they are chosen.
    /// </summary>
    private static bool PrimaryEnabled(Entry e, Primary p) =>
        p == Primary.Save || p == Primary.Keep || p == Primary.Pass && TokensOk(e.English, e.Value);

    /// <summary>
    /// The main button and Ctrl+Enter both come here, and they do nothing unless the button is
    /// enabled.
    /// </summary>
    private static void Commit(bool keepFocus)
    {
        var e = St.Selected != null ? Find(St.Selected) : null;
        if (e == null) return;
        var primary = PrimaryOf(e);
        // The same check that greys out the button stops the chord too.
        if (primary == Primary.None || !PrimaryEnabled(e, primary)) return;
        if (primary == Primary.Keep)
        {
            Apply(e, () => GameText.Keep(_target, e, out var error) ? null : error, T("Kept"), keepFocus);
            return;
        }
        Write(Mark.None, keepFocus);
    }

    /// <summary>
    /// Opens a string in the editor. _areaKey is left alone, so RefreshEditor sees the new key and
    /// refills the area.
    /// </summary>
    private static void Open(string key)
    {
        St.Selected = key;
        _note = null;
        _newOpen = false;
        RefreshEditor();
        // Rebinding moves the highlight to the string just opened.
        _list?.Rebind();
    }

    /// <summary>
    /// Keeps the draft in step with the typing area. Typing the saved text back drops the draft, so
    /// the row's unsaved dot goes away.
    /// </summary>
    private static void Edited(string text)
    {
        var e = St.Selected != null ? Find(St.Selected) : null;
        if (e == null) return;
        // A draft is stored only when the text differs from what the editor started from.
        if (text == Saved(e)) _drafts.Remove(DraftId(e.Key));
        else _drafts[DraftId(e.Key)] = text;
        _note = null;
        _areaMarks.SetMarks(Ranges(text));
        RefreshChecks(e);
        _list?.Rebind();
    }

    /// <summary>Where the placeholders (and for the game's text, the tags) sit in a string, for the marks painted under them.</summary>
    private static List<Vector2Int> Ranges(string s)
    {
        // Start and end character offsets for each token, the end exclusive: "Hi {0}" gives one
        // range from 3 to 6.
        var ranges = new List<Vector2Int>();
        foreach (Match m in (Game ? GameTokenRx : PlaceholderRx).Matches(s ?? ""))
            ranges.Add(new Vector2Int(m.Index, m.Index + m.Length));
        return ranges;
    }

    /// <summary>What the tab says about itself: unsaved drafts first, then drafts to review, then what is left to do.</summary>
    internal static (string text, KitPanel.Tone tone) Readout()
    {
        // Unsaved drafts in the current language come first, in the warning tone.
        int unsaved = DraftCount();
        if (unsaved > 0) return (string.Format(T("{0} unsaved"), unsaved), KitPanel.Tone.Warn);
        int drafts = 0, toDo = 0;
        foreach (var e in _all)
        {
            if (e.State == State.Draft) drafts++;
            if (ToDo(e)) toDo++;
        }
        // With no draft waiting, it reports the number left to do, which can be 0.
        return drafts > 0
            ? (string.Format(T("{0} to review"), drafts), KitPanel.Tone.Muted)
            : (string.Format(T("{0} to do"), toDo), KitPanel.Tone.Muted);
    }

    /// <summary>
    /// Lowercases the game's code before looking up its name, so "EN" is looked up as "en".
    /// </summary>
    private static string NameOf(string gameCode) => Loc.NativeName(gameCode.ToLowerInvariant());

    /// <summary>
    /// Shows the new-language form, the pick prompt or the open string, then fills the editor from
    /// the selected entry and its draft.
    /// </summary>
    internal static void RefreshEditor()
    {
        if (_work == null) return;
        var e = St.Selected != null ? Find(St.Selected) : null;
        // Exactly one of the form, the work area and the prompt shows, by the form's flag and the
        // selection.
        _newForm.SetActive(_newOpen);
        _work.SetActive(!_newOpen && e != null);
        _pick.SetActive(!_newOpen && e == null);
        _pick.GetComponent<Text>().text = Game ? T("Pick a line in the list.") : T("Pick a string in the list.");
        if (_newOpen) { RefreshNewLanguage(); return; }
        if (e == null) return;

        if (Game)
        {
            Fit(_source, e.Sheet + " · " + e.Name, _source.rectTransform.rect.width);
            KitTip.Set(_source.gameObject, e.Sheet + " · " + e.Name);
            _file.text = _target + ".yml";
            KitTip.Set(_file.gameObject, string.Format(T("Save writes Text/{0}/{1} in your working folder"), e.Sheet, _target + ".yml"));
            _leftHeader.text = (T("Reference") + " · " + NameOf(_ref)).ToUpperInvariant();
        }
        else
        {
            Fit(_source, string.IsNullOrEmpty(e.Source) ? e.Key : e.Source, _source.rectTransform.rect.width);
            KitTip.Set(_source.gameObject, T("The source file that draws this string"));
            _file.text = _code + ".yml";
            KitTip.Set(_file.gameObject, Loc.TableFile(_code));
            _leftHeader.text = T("English").ToUpperInvariant();
        }
        // A pilcrow goes before each newline, and the ranges are found in this shown text, so the
        // marks line up with what is drawn.
        string reference = e.English.Replace("\n", " ¶\n");
        _englishText.Set(reference, Ranges(reference));
        // The area is refilled only when the string changes, so a refresh does not overwrite
        // typing in progress.
        if (_areaKey != e.Key)
        {
            _areaKey = e.Key;
            _area.SetText(_drafts.TryGetValue(DraftId(e.Key), out var draft) ? draft : Saved(e));
            // The note field holds the saved note only for a string sent back.
            _noteField.text = e.State == State.Revise ? e.Note ?? "" : "";
        }
        _areaMarks.SetMarks(Ranges(_area.Text));
        bool sentBack = e.State == State.Revise;
        _strip.SetActive(sentBack);
        if (sentBack)
            _stripText.text = string.IsNullOrEmpty(e.Note) ? T("Sent back for revision") : string.Format(T("Sent back: {0}"), e.Note);
        RefreshChecks(e);
    }

    /// <summary>
    /// Redraws what depends on the text being written: the state chip, the headers, the game's
    /// line, the chips, the move buttons, the main button and the row of actions.
    /// </summary>
    private static void RefreshChecks(Entry e)
    {
        bool drafted = _drafts.ContainsKey(DraftId(e.Key));
        bool draft = e.State == State.Draft;
        bool revise = e.State == State.Revise;
        var view = View(e);
        // A message from the last write takes the chip's place; otherwise the chip shows the
        // state's tip.
        string chipText = _note ?? view.tip;
        Color chipColor = _note != null ? _noteColor : view.mark;
        // A string sent back shows its chip in accent text rather than the mark's accent.
        if (view.look == Look.Back && _note == null) chipColor = GUIHelper.ColAccentText;
        _chipText.text = chipText;
        _chipText.color = chipColor;
        _chipFill.color = new Color(chipColor.r, chipColor.g, chipColor.b, 0.14f);

        string header = T("Translation") + " · " + (Game ? NameOf(_target) : Loc.NativeName(_code));
        // The DRAFT tag shows only for a machine draft that has not been edited.
        if (draft && !drafted) header += " · " + T("DRAFT");
        _transHeader.text = header.ToUpperInvariant();

        // The game's own line is shown under the area only when the string is overridden in the
        // file or being written, and the target differs from the reference.
        bool showGame = Game && (e.InFile || drafted) && _target != _ref;
        _gameRow.SetActive(showGame);
        if (showGame)
        {
            _gameHeader.text = string.Format(T("Game's {0}"), _target).ToUpperInvariant();
            Fit(_gameLine, OneLine(e.GameLine), _gameLine.rectTransform.rect.width);
            KitTip.Set(_gameLine.gameObject, e.GameLine);
            _removeOverride.gameObject.SetActive(e.InFile);
        }

        RefreshChips(e.English, _area.Text);

        // Minus one when the open string is filtered out, which disables both move buttons.
        int index = _shown.IndexOf(e);
        bool hasNext = index >= 0 && index < _shown.Count - 1;
        _prev.Interactable = index > 0;
        _next.Interactable = hasNext;

        var primary = PrimaryOf(e);
        bool enabled = primary != Primary.None && PrimaryEnabled(e, primary);
        // The label says "and next" only when a string follows, matching Apply, which opens it.
        _primary.SetLabel(primary switch
        {
            Primary.Keep => hasNext ? T("Keep and next") : T("Keep"),
            Primary.Pass => hasNext ? T("Pass and next") : T("Pass"),
            _ => hasNext ? T("Save and next") : T("Save")
        });
        _primary.SetVariant(enabled ? KitVariant.Primary : KitVariant.Default, false);
        _primary.Interactable = enabled;
        KitTip.Set(_primary.gameObject, primary switch
        {
            Primary.Keep => T("The game's line is right: mark it done without overriding it"),
            Primary.Pass => enabled ? T("Keeps the draft as it is") : T("Fix the placeholders first, or send it back"),
            _ => string.Format(T("Writes the line in {0}, then opens the next string"), Game ? _target + ".yml" : _code + ".yml")
        });
        _keysVerb.text = primary switch
        {
            Primary.Pass => T("passes"),
            Primary.Keep => T("keeps"),
            _ => T("saves")
        };

        // The note and Needs revision appear only for a machine draft or a string sent back.
        _noteRow.SetActive(draft || revise);
        _revise.SetLabel(revise ? T("Change the note") : T("Needs revision"));
        // Revert has something to drop only when an unsaved draft exists.
        _revert.Interactable = drafted;
        _same.gameObject.SetActive(!Game);
        // Same as English is offered only for files, and stays usable on a Same string while it
        // has an unsaved edit.
        _same.Interactable = e.State != State.Same || drafted;
    }

    #endregion

    #region Placeholder chips

    /// <summary>
    /// One chip per placeholder (and for the game's text, per tag) of the reference, saying whether the translation keeps it, and one
    /// for each the translation adds. The game's tokens must appear as many times as in the reference.
    /// </summary>
    private static void RefreshChips(string reference, string text)
    {
        // A file's placeholders each count once, so only their presence matters; the game's tokens
        // carry counts, which must match.
        var expected = Game ? GameText.Tokens(reference) : Once(LocFile.PlaceholderList(reference));
        var found = Game ? GameText.Tokens(text) : Once(LocFile.PlaceholderList(text));
        var shown = new List<(string token, string label, bool ok)>();
        bool all = true;
        foreach (var exp in expected)
        {
            string token = exp.Item1; int count = exp.Item2;
            int got = 0;
            // With duplicates in found, the last count for the token wins.
            foreach (var f in found) if (f.Item1 == token) got = f.Item2;
            // For the game, a reference with {0} twice and a translation with it once fails and
            // reads "{0} 1 of 2".
            bool tokenOk = Game ? got == count : got > 0;
            all &= tokenOk;
            string label = tokenOk
                ? (Game && count > 1 ? string.Format(T("{0} ×{1}"), token, count) : token)
                : (Game && count > 1 && got > 0 ? string.Format(T("{0} {1} of {2}"), token, got, count) : string.Format(T("{0} missing"), token));
            shown.Add((token, label, tokenOk));
        }
        // A token the translation adds that the reference lacks gets its own failed chip.
        foreach (var f in found)
        {
            if (expected.Exists(e => e.Item1 == f.Item1)) continue;
            all = false;
            shown.Add((f.Item1, string.Format(T("{0} not in the English"), f.Item1), false));
        }
        // the chips are rebuilt only when what they say changes
        string sig = (Game ? "g" : "s") + string.Join("|", shown.ConvertAll(r => r.label + r.ok));
        _phLabel.text = Game ? T("Tags and placeholders") : T("Placeholders");
        _phLabel.gameObject.SetActive(shown.Count > 0);
        _phHint.text = shown.Count == 0 ? "" : all
            ? T("Keep each one; the order can change.")
            : Game ? T("Keep every one the reference has, as many times, and add none.") : T("Keep every placeholder the English has, and add none.");
        _phHint.color = all ? GUIHelper.ColFaint : Rose;
        // An unchanged signature keeps the chips already drawn, so typing that changes no token
        // does not rebuild them.
        if (sig == _chipSig) return;
        _chipSig = sig;
        ClearChildren(_chips);
        foreach (var (token, label, ok) in shown)
            Chip(token, label, ok ? GUIHelper.ColConfirmText : Rose, !ok, ok);
    }
    /// <summary>
    /// Pairs each placeholder with a count of one, so the file's checks share the game's shape.
    /// </summary>
    private static List<(string, int)> Once(List<string> tokens) => tokens.ConvertAll(t => (t, 1));

    /// <summary>A chip that inserts its token at the caret when clicked.</summary>
    private static void Chip(string token, string text, Color c, bool dashed, bool check)
    {
        var chip = CreateHorizontalGroup(_chips, "Chip", 4f, new RectOffset(SI(7), SI(7), 0, 0));
        chip.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleCenter;
        AddLayout(chip, -1, S(22), -1, S(22), -1, -1, false);
        var fill = chip.AddComponent<Image>();
        fill.sprite = CreateRoundedSprite(SI(11), SI(24));
        fill.type = Image.Type.Sliced;
        fill.color = new Color(c.r, c.g, c.b, .1f);
        var edge = new Color(c.r, c.g, c.b, .6f);
        // A missing or added token gets a dashed edge when that frame sprite is available, and a
        // solid border otherwise.
        if (dashed && Frame("gap-frame") != null)
        {
            var dashes = KitParts.Layer(chip.transform, "Dashes", Frame("gap-frame"), edge, true, true);
            dashes.type = Image.Type.Tiled;
            dashes.pixelsPerUnitMultiplier = FrameMultiplier;
        }
        else
            AddBorder(chip, edge, 11, 1);

        KitParts.Label(chip.transform, text, 12, c, false).supportRichText = false; // the tag as typed, not as the game renders it
        if (check) KitParts.Icon(chip.transform, "check", c, 14f);
        KitHover.Attach(chip);
        KitTip.Set(chip, string.Format(T("Inserts {0} at the caret"), token));
        // Clicking inserts the token at the caret through DialogueEditor.InsertTag, writes the
        // result to the field and puts the caret where InsertTag returns it.
        chip.AddComponent<KitClickable>().Click = () =>
        {
            var (next, caret) = DialogueEditor.InsertTag(_area.Text, _area.Caret, token);
            _area.Field.text = next;
            _area.Focus(caret);
        };
    }

    #endregion

    #region Navigation and writing

    /// <summary>
    /// Moves the selection through the shown strings and scrolls to it.
    /// </summary>
    private static void Step(int by, bool keepFocus)
    {
        var e = St.Selected != null ? Find(St.Selected) : null;
        // With nothing selected the index starts from minus one, so stepping forward opens the
        // first string, and a step past either end does nothing.
        int index = (e != null ? _shown.IndexOf(e) : -1) + by;
        if (index < 0 || index >= _shown.Count) return;
        Open(_shown[index].Key);
        ScrollTo(_shown[index].Key);
        if (keepFocus) _area.Focus(_area.Text.Length);
    }

    /// <summary>
    /// Scrolls by item index rather than shown index, since headings take rows too.
    /// </summary>
    private static void ScrollTo(string key)
    {
        for (int i = 0; i < _items.Count; i++)
            if (!_items[i].Header && _items[i].Entry.Key == key) { _list.ScrollTo(i); return; }
    }
    /// <summary>
    /// Drops the unsaved draft and clears _areaKey, so the refresh refills the area from the saved
    /// text.
    /// </summary>
    private static void Revert()
    {
        var e = St.Selected != null ? Find(St.Selected) : null;
        if (e == null) return;
        _drafts.Remove(DraftId(e.Key));
        _areaKey = null;
        _note = null;
        RefreshEditor();
        _list.Rebind();
    }

    /// <summary>
    /// Writes the typed text, or the English for Same, with the given mark and, for a send-back,
    /// the note; the game's text goes through GameText.Save and a file through LocFile.Save.
    /// </summary>
    private static void Write(Mark mark, bool keepFocus)
    {
        var e = St.Selected != null ? Find(St.Selected) : null;
        if (e == null) return;
        // A plain save of a machine draft with no edit counts as a pass.
        bool pass = mark == Mark.None && PrimaryOf(e) == Primary.Pass;
        // Same writes the English, whatever the area holds.
        string value = mark == Mark.Same ? e.English : _area.Text;
        string note = mark == Mark.Revise ? _noteField.text : null;
        string doneWord = mark == Mark.Revise ? T("Sent back") : pass ? T("Passed") : T("Saved");
        Apply(e, () =>
        {
            string error;
            if (Game)
                return GameText.Save(_target, e, DialogueEditor.StripSoftWraps(value), mark, note, out error) ? null : error;
            if (!LocFile.Save(_code, e, value, mark, note, _english, out error)) return error;
            _fileTime = FileTime(); // our own write is not an edit from outside
            Loc.Put(_code, e.Key, value);
            return null;
        }, doneWord, keepFocus);
    }

    /// <summary>Runs a write, then opens the next string shown, or says what was done when there is none.</summary>
    private static void Apply(Entry e, Func<string> write, string doneWord, bool keepFocus)
    {
        // The next string is found before writing, since the list built after the write can leave
        // the saved string out, as when a to-do string is saved under the To do filter.
        int index = _shown.IndexOf(e);
        string next = index >= 0 && index + 1 < _shown.Count ? _shown[index + 1].Key : null;
        string error = write();
        // On failure the draft and the selection stay, and the chip shows the error in rose.
        if (error != null)
        {
            _note = string.Format(T("Could not save: {0}"), error);
            _noteColor = Rose;
            RefreshChecks(e);
            return;
        }
        // After a good write the draft is dropped and the list rebuilt with the new state.
        _drafts.Remove(DraftId(e.Key));
        RefreshList();
        _note = null;
        // The next string opens; at the end of the list the chip instead says what was done.
        if (next != null)
        {
            St.Selected = next;
            ScrollTo(next);
        }
        else
        {
            _note = doneWord;
            // The word is compared with the translated "Sent back", which gets the accent colour;
            // anything else gets the confirming green.
            _noteColor = doneWord == T("Sent back") ? GUIHelper.ColAccentText : GUIHelper.ColConfirmText;
        }
        // Forces the area to refill from the string now selected.
        _areaKey = null;
        RefreshEditor();
        _list.Rebind();
        if (keepFocus) _area.Focus(_area.Text.Length);
    }

    #endregion

    /// <summary>
    /// One source's place in the tab: its selected key, its filter index and whether the filter was
    /// picked by hand.
    /// </summary>
    private sealed class SrcState
    {
        public string Selected;
        public int Filter;
        public bool FilterChosen; // whether you have picked a filter here, so opening a file does not move you off it
    }

    /// <summary>
    /// A list item: a heading uses Source and Count, and a string row uses Entry.
    /// </summary>
    private struct Item
    {
        public bool Header;
        public string Source;
        public int Count;
        public Entry Entry;
    }

    /// <summary>
    /// The row marks: Dot for an unsaved draft, Same for "=", and the others each with an icon from
    /// IconOf.
    /// </summary>
    private enum Look { Check, Same, Ring, Dot, Draft, Back, Alert }

    /// <summary>What the main button does for the open string.</summary>
    private enum Primary { None, Keep, Pass, Save }

    /// <summary>
    /// The values match the order of the source control's segments and the indexes of _states.
    /// </summary>
    internal enum Src { Game, Stitchwork }
}
