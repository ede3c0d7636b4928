/*
 * Builds and refreshes two audio panels: a log of recent clip plays and a browser of every known
 * clip, grouped and sortable, with a detail well for the selected clip. All state is static and
 * shared between them. Each Refresh method returns early until its Build method has created its
 * list. Log entries are filtered into parallel row lists, and the browser flattens
 * AudioList.Entries into gap, header and clip items. Both lists receive per-item kinds and
 * heights, and their make and bind callbacks create and fill the row objects. Clicking a log row
 * calls Focus, which selects that clip in the browser and scrolls to it.
 */
using System;
using System.Collections.Generic;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Pillars;

internal static class AudioPanels
{
    public static readonly Vector2 LogSize = new(250, 600);
    public static readonly Vector2 BrowserSize = new(440, 880);

    // ── Audio log ───────────────────────────────────────────────────

    private const float LogRowH = 48f;
    /// <summary>
    /// The clip picked in the browser, shared by both panels: log rows highlight it and the well
    /// shows it. Null hides the well.
    /// </summary>
    private static AudioClipEntry _selected;
    /// <summary>
    /// _logRows and _logAlpha are parallel: index i of each is the item index that BindLogRow
    /// receives.
    /// </summary>
    private static readonly List<AudioLog.AudioPlayEntry> _logRows = new();
    private static readonly List<float> _logAlpha = new();
    /// <summary>
    /// Reused buffers for SetItems; every log row is kind 0.
    /// </summary>
    private static readonly List<int> _logKinds = new();
    private static readonly List<float> _logHeights = new();
    private static InputField _logSearch;
    private static Text _logCount, _logEmpty;
    private static KitList _log;
    /// <summary>
    /// Key of the contents last handed to SetItems; null forces a full SetItems on the next
    /// refresh.
    /// </summary>
    private static string _logSig;

    /// <summary>
    /// Case-insensitive, so two names differing only in case count as the same clip; false when
    /// nothing is selected.
    /// </summary>
    private static bool IsSelected(string clip) =>
        _selected != null &&
        string.Equals(_selected.ClipName, clip, StringComparison.OrdinalIgnoreCase);

    public static void BuildLog(KitPanel panel)
    {
        var col = Column(panel.Content);

        // A freshly created list holds no items, so the first refresh after a rebuild must not be
        // skipped as unchanged.
        _logSig = null;
        _logSearch = KitParts.Field(col, "LogSearch", Loc.T("Search log"), "");
        _logSearch.onValueChanged.AddListener(_ => RefreshLog());
        _logCount = KitParts.Label(col, "", 13, GUIHelper.ColFaint, false);
        _log = KitList.Create(col, "Log", MakeLogRow, BindLogRow);
        _logEmpty = KitParts.Label(col, "", 14, GUIHelper.ColWarn, true);
        KitButton.Create(col, "ClearLog", Loc.T("Clear log"),
            () => { AudioLog.ClearLog(); RefreshLog(); }, KitVariant.Ghost, KitSize.Small);

        panel.gameObject.AddComponent<AudioLogDriver>();
        RefreshLog();
    }

    internal static void RefreshLog()
    {
        if (_log == null || Plugin.Config == null)
            return;

        var query = _logSearch.text ?? "";
        // Entries below this index stay fully opaque. The config value is clamped, so 100 becomes
        // 50 and 2 becomes 5.
        var visible = Mathf.Clamp(Plugin.Config.AudioLogMaxVisible, 5, 50);
        var seconds = Plugin.Config.LogAudioDuration;

        // Fading is deliberate: blanket it during a search or
        // history darkens under the same query.
        if (query.Length == 0)
            AudioLog.UpdateEntryLifecycle(visible, seconds);

        _logRows.Clear();
        _logAlpha.Clear();
        var total = 0;
        // Walks the log in its own order, which the count label describes as newest first.
        for (var i = 0; i < AudioLog.Count; i++)
        {
            var e = AudioLog.Entry(i);
            // Hidden modded clips are left out of the total too, so "N of M" counts only entries
            // that could appear.
            if (Plugin.Config.HideModdedAudioInLog &&
                AudioHandler.HasReplacementFor(e.ClipName))
                continue;
            total++;

            // A query matches the clip name or the source path, ignoring case; a null path is
            // treated as empty and cannot match.
            if (query.Length > 0 && e.ClipName.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0
                && (e.SourcePath ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0)
                continue;

            _logRows.Add(e);
            // i is the index in AudioLog, not in _logRows, so skipped entries still count toward
            // the cutoff. With visible 5, entries 0 to 4 are opaque and entry 5 takes its fade
            // opacity; during a search every row is opaque.
            _logAlpha.Add(query.Length > 0 || i < visible ? 1f : e.GetFadeOpacity(seconds));
        }

        _logCount.text = query.Length > 0
            ? string.Format(Loc.T("{0} of {1} match"), _logRows.Count, total)
            : string.Format(Loc.T("{0} plays · newest first"), total);

        // The empty label's text and colour tell a search with no hits apart from an empty log.
        _logEmpty.gameObject.SetActive(_logRows.Count == 0);
        _logEmpty.text = query.Length > 0
            ? Loc.T("No matches in the log.")
            : Loc.T("No audio played recently.");
        _logEmpty.color = query.Length > 0 ? GUIHelper.ColFaint : GUIHelper.ColWarn;

        _log.gameObject.SetActive(_logRows.Count > 0);

        // Cheap key for "what is in the list": most refreshes only
        // touch alpha or a selection, so don't rebuild the items then.
        var sig = _logRows.Count == 0 ? "" :
            _logRows.Count + _logRows[0].ClipName +
            _logRows[0].StartTime.Ticks + query;
        // Only the count, the first row's name and start time, and the query enter the key. With
        // 12 rows headed by clip "a", a new play changes the count or the head and so rebuilds the
        // items.
        if (sig != _logSig)
        {
            _logSig = sig;
            _logKinds.Clear();
            _logHeights.Clear();
            for (var i = 0; i < _logRows.Count; i++)
            {
                _logKinds.Add(0);
                _logHeights.Add(FabricUI.S(LogRowH));
            }
            _log.SetItems(_logKinds, _logHeights);
        }
        else
            _log.Rebind();
    }

    /// <summary>
    /// Template for pooled log rows; kind is ignored because the log uses only kind 0. BindLogRow
    /// finds the children named Name and Source.
    /// </summary>
    private static RectTransform MakeLogRow(int kind, Transform parent)
    {
        var row = FabricUI.CreateVerticalGroup(parent, "Play", 2f,
            new RectOffset(FabricUI.SI(8), FabricUI.SI(8), FabricUI.SI(7), FabricUI.SI(7)));
        KitParts.SelectableRow(row);
        // The CanvasGroup carries the fade alpha that BindLogRow sets per row.
        row.AddComponent<CanvasGroup>().blocksRaycasts = true;

        var name = KitParts.Label(row.transform, "", 13, GUIHelper.ColPackBlue, false);
        name.name = "Name";
        KitParts.Clip(name);

        var source = KitParts.Label(row.transform, "", 14, GUIHelper.ColMuted, false);
        source.name = "Source";
        KitParts.Clip(source);

        KitTip.Set(row, null, new KitHint(Loc.T("Copy the name"), KitInput.Click));

        return (RectTransform)row.transform;
    }

    private static void BindLogRow(RectTransform row, int i)
    {
        var entry = _logRows[i];
        // Subtracts the 8 + 8 horizontal padding given in MakeLogRow.
        var width = row.rect.width - FabricUI.S(16);
        Fit(row.Find("Name").GetComponent<Text>(), entry.ClipName, width);

        var source = row.Find("Source").GetComponent<Text>();
        // Rows without a source path show only the name line.
        source.gameObject.SetActive(!string.IsNullOrEmpty(entry.SourcePath));
        if (source.gameObject.activeSelf)
            Fit(source, "← " + entry.SourcePath, width);

        row.GetComponent<CanvasGroup>().alpha = _logAlpha[i];
        KitParts.MarkSelected(row, IsSelected(entry.ClipName));

        // Rows are reused, so the click handler is replaced on every bind, capturing this row's
        // clip name.
        var clip = entry.ClipName;
        row.GetComponent<KitClickable>().Click = () =>
        {
            GUIUtility.systemCopyBuffer = clip;
            Focus(clip);
        };
    }

    // ── Browser ─────────────────────────────────────────────────────

    private const float ClipRowH = 30f;
    private const float GroupRowH = 30f;
    private const float GroupGapH = 10f;

    /// <summary>
    /// Values match the segmented control's label order: 0 Name, 1 Length, 2 Recent.
    /// </summary>
    private enum ClipSort { Name, Length, Recent }

    /// <summary>
    /// One entry of the flattened browser list: a gap, a group header carrying Shown (matches) and
    /// Total (all entries), or a clip row with Entry set.
    /// </summary>
    private struct ClipItem
    {
        public bool Header;
        public bool Gap;
        public AudioGroups.Group Group;
        public AudioClipEntry Entry;
        public int Shown;
        public int Total;
    }

    /// <summary>
    /// The filter, list version and layout counter that _items was last built from; any mismatch
    /// forces BuildItems.
    /// </summary>
    private static string _appliedFilter;
    private static int _appliedVersion = -1;
    private static int _appliedLayout = -1;
    /// <summary>
    /// Bumped whenever the sort or a fold changes, so a rebuild happens even when filter and
    /// version are unchanged.
    /// </summary>
    private static int _layout;
    private static ClipSort _sort = ClipSort.Name;
    /// <summary>
    /// Groups listed here show their header but no clip rows.
    /// </summary>
    private static readonly HashSet<AudioGroups.Group> _folded = new();
    private static readonly List<ClipItem> _items = new();
    /// <summary>
    /// Buckets indexed by the group's integer value, so every group value must lie in 0..3.
    /// </summary>
    private static readonly List<AudioClipEntry>[] _byGroup =
    {
        new(), new(), new(), new()
    };
    /// <summary>
    /// Per-group counts before filtering.
    /// </summary>
    private static readonly int[] _groupTotals = new int[4];
    private static readonly List<int> _clipKinds = new();
    private static readonly List<float> _clipHeights = new();
    /// <summary>
    /// Maps a header row's root to its fold, so BindClipRow can reach the fold from the
    /// RectTransform it is given.
    /// </summary>
    private static readonly Dictionary<GameObject, KitFold> _folds = new();
    /// <summary>
    /// Scratch buffer for the selected clip's source lines.
    /// </summary>
    private static readonly List<(string Text, Color Color)> _lines = new();
    private static Text _summary, _browserEmpty, _selName, _selInfo;
    private static InputField _search;
    private static GameObject _searchClear;
    private static GameObject _well;
    private static KitList _clips;
    private static KitLines _selSources;
    private static KitButton _original, _modded, _dump, _mute;
    private static Text _status;

    public static void BuildBrowser(KitPanel panel)
    {
        var col = Column(panel.Content);

        // A rebuilt pillar must repopulate even when the filter and the
        // list version match what this class remembers.
        _appliedFilter = null;
        _appliedVersion = -1;

        DevHub.PanelHelp(panel, col, 4);
        _summary = KitParts.Label(col, "", 14, GUIHelper.ColMuted, false);

        // Search expands to fill the space before the re-sweep button.
        var bar = KitParts.Row(col, "Search");
        _search = KitParts.Field(bar, "ClipSearch", Loc.T("Search sounds"), "");
        _search.onValueChanged.AddListener(_ => RefreshBrowser());
        // The clear button is parented to the search field itself and only shown while there is
        // text.
        _searchClear = KitButton.Create(_search.transform, "Clear", "",
            () => _search.text = "", KitVariant.Ghost, KitSize.IconSmall,
            "x", Loc.T("Clear")).gameObject;
        FabricUI.AddLayout(_searchClear, -1f, -1f, -1f, -1f, -1f, -1f, true);
        // Pivot and anchors at (1, 0.5) pin the button's right edge to the field's right edge,
        // centred vertically.
        var clearRect = (RectTransform)_searchClear.transform;
        clearRect.pivot = new Vector2(1f, 0.5f);
        clearRect.anchorMin = clearRect.anchorMax = new Vector2(1f, 0.5f);
        clearRect.anchoredPosition = Vector2.zero;
        clearRect.sizeDelta = new Vector2(FabricUI.S(28), FabricUI.S(28));
        // Re-sweep rides this row: it re-reads what a save loads.
        KitButton.Create(bar, "Resweep", "", AudioList.RequestRefresh,
            KitVariant.Default, KitSize.IconSmall, "refresh", Loc.T("Re-sweep"));

        // A sort choice bumps _layout so the list rebuilds in the new order, then scrolls to the
        // top.
        KitSegmented.Create(col,
            new[] { Loc.T("Name"), Loc.T("Length"), Loc.T("Recent") },
            (int)_sort, i => { _sort = (ClipSort)i; _layout++; RefreshBrowser(); _clips.ScrollTo(0); },
            hints: new[] { Loc.T("A to Z"), Loc.T("Longest first"),
                Loc.T("Played most recently first, this session") });

        // Emptied before the new list creates header rows, so it holds only folds built for this
        // list.
        _folds.Clear();
        _clips = KitList.Create(col, "Clips", MakeClipRow, BindClipRow);
        _clips.PositionLabel = PositionOf;
        _browserEmpty = KitParts.Label(col, "", 14, GUIHelper.ColFaint, true);

        // Hidden until a clip is selected; RefreshSelection toggles it.
        _well = KitWell.Create(col, "Selected", 6f, GroupGapH);
        var head = KitParts.Row(_well.transform, "Head");
        _selName = KitParts.Label(head, "", 16, GUIHelper.ColPackBlue);
        KitParts.Clip(_selName);
        FabricUI.AddLayout(_selName.gameObject, flexibleWidth: 1f);
        _selInfo = KitParts.Label(head, "", 14, GUIHelper.ColFaint, false);
        _selSources = KitLines.Create(_well.transform, "Sources", 14, 2f);
        _status = KitParts.Label(_well.transform, "", 14, GUIHelper.ColFaint, true);

        // Two plays sit side by side; the utility row below shares
        // its width between three.
        var buttons = KitParts.Row(_well.transform, "Preview");
        _original = KitButton.Create(buttons, "Original", Loc.T("Original"),
            () => Preview(false), icon: "player-play");
        _modded = KitButton.Create(buttons, "Modded", Loc.T("Modded"),
            () => Preview(true), icon: "player-play");
        KitParts.Share(_original);
        KitParts.Share(_modded);

        var tools = KitParts.Row(_well.transform, "Utilities");
        var folder = KitButton.Create(tools, "Folder", Loc.T("Folder"),
            () => Act(AudioPillar.OpenSoundFolder), icon: "folder");
        _dump = KitButton.Create(tools, "Dump", Loc.T("Dump WAV"),
            () => Act(AudioPillar.DumpClip));
        // Toggles only the root mute. A mute from elsewhere is not lifted here, and
        // RefreshSelection disables this button then.
        _mute = KitButton.Create(tools, "Mute", Loc.T("Mute"),
            () =>
            {
                if (_selected == null)
                    return;
                AudioHandler.SetRootMute(
                    _selected.ClipName, !AudioHandler.IsMuted(_selected.ClipName));
                RefreshBrowser();
            });
        KitParts.Share(folder);
        KitParts.Share(_dump);
        KitParts.Share(_mute);
        _well.SetActive(false);

        // The selection is dropped with the list so the well does not show an entry that is no
        // longer listed.
        KitButton.Create(col, "ClearList", Loc.T("Clear list"),
            () => { AudioList.ClearList(); _selected = null; RefreshBrowser(); },
            KitVariant.Ghost, KitSize.Small);

        panel.gameObject.AddComponent<AudioBrowserDriver>();
        RefreshBrowser();
    }

    /// <summary>
    /// Pressing the side already previewing for this clip stops it; otherwise it starts that side.
    /// The refresh updates the play/stop labels.
    /// </summary>
    private static void Preview(bool modded)
    {
        if (_selected == null)
            return;
        if (AudioPillar.Previewing(_selected.ClipName, modded))
            AudioPillar.StopPreview();
        else if (modded)
            AudioPillar.PreviewModded(_selected);
        else
            AudioPillar.PreviewVanilla(_selected);
        RefreshBrowser();
    }

    // One label, one glyph between them: the button reads what it does.
    private static void PlayOrStop(KitButton button, bool playing, string label)
    {
        button.SetLabel(playing ? Loc.T("Stop") : label);
        button.SetIcon(playing ? "player-stop" : "player-play");
    }

    /// <summary>
    /// Runs a tool on the selected clip and refreshes; does nothing without a selection.
    /// </summary>
    private static void Act(Action<AudioClipEntry> action)
    {
        if (_selected == null)
            return;
        action(_selected);
        RefreshBrowser();
    }

    /// <summary>
    /// Rebuilds items only when the query, the list version or the layout counter changed;
    /// otherwise it rebinds the existing rows. The selection well is refreshed either way.
    /// </summary>
    internal static void RefreshBrowser()
    {
        if (_clips == null)
            return;

        AudioPillar.EnsureScanned();
        if (AudioList.NeedsRefresh)
            AudioList.Refresh();

        _summary.text = string.Format(Loc.T("{0} replacements on disk · {1} clips in memory · {2} cached"),
            AudioPillar.DiskFileCount, AudioList.Entries.Count, AudioHandler.CachedClipCount);

        var query = _search.text ?? "";
        _searchClear.SetActive(query.Length > 0);
        if (query != _appliedFilter || AudioList.Version != _appliedVersion || _layout != _appliedLayout)
        {
            // Only a new query scrolls to the top; version or fold changes keep the scroll
            // position.
            var wasFiltered = query != _appliedFilter;
            _appliedFilter = query;
            _appliedVersion = AudioList.Version;
            _appliedLayout = _layout;
            BuildItems(query);
            _clipKinds.Clear();
            _clipHeights.Clear();
            foreach (var item in _items)
            {
                // Kinds 2, 1 and 0 pick the gap, header or clip template in MakeClipRow.
                _clipKinds.Add(item.Gap ? 2 : item.Header ? 1 : 0);
                _clipHeights.Add(FabricUI.S(item.Gap ? GroupGapH: item.Header ? GroupRowH : ClipRowH));
            }
            _clips.SetItems(_clipKinds, _clipHeights);
            if (wasFiltered)
                _clips.ScrollTo(0);

            // Replace the selection with the live entry: its counts,
            // flags and piece list all change after a swap or a load.
            if (_selected != null)
                foreach (var e in AudioList.Entries)
                    if (string.Equals(e.ClipName, _selected.ClipName,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        _selected = e;
                        break;
                    }
        }
        else
            _clips.Rebind();

        _clips.gameObject.SetActive(_items.Count > 0);
        _browserEmpty.gameObject.SetActive(_items.Count == 0);
        _browserEmpty.text = query.Length > 0
            ? Loc.T("No matches.")
            : Loc.T("No clips in memory. Load a save to populate.");

        RefreshSelection();
    }

    /// <summary>
    /// Buckets entries by group and keeps those whose name contains the query, then flattens the
    /// buckets in group order. With matches in groups 0 and 2 the result is header 0, its clips, a
    /// gap, header 2, its clips. A group with no matches gets no header, and a folded group keeps
    /// its header with the Shown count.
    /// </summary>
    private static void BuildItems(string q)
    {
        foreach (var list in _byGroup)
            list.Clear();
        for (var g = 0; g < _groupTotals.Length; g++)
            _groupTotals[g] = 0;
        foreach (var e in AudioList.Entries)
        {
            // Counted before the query test, so Total covers every entry in the group.
            var g = (int)AudioGroups.Of(e.ClipName);
            _groupTotals[g]++;
            if (q.Length == 0 || e.ClipName.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                _byGroup[g].Add(e);
        }

        _items.Clear();
        for (var g = 0; g < _byGroup.Length; g++)
        {
            var rows = _byGroup[g];
            if (rows.Count == 0)
                continue;
            rows.Sort(Compare);
            var group = (AudioGroups.Group)g;
            if (_items.Count > 0)
                _items.Add(new ClipItem { Gap = true, Group = group });
            _items.Add(new ClipItem
                { Header = true, Group = group, Shown = rows.Count, Total = _groupTotals[g] });
            if (_folded.Contains(group))
                continue;
            foreach (var e in rows)
                _items.Add(new ClipItem { Group = group, Entry = e });
        }
    }

    /// <summary>
    /// Length puts loaded clips first, then longer ones first, then names: loaded 3.2 s, loaded 1.0
    /// s, then unloaded. Recent puts played clips newest first and ties by name.
    /// </summary>
    private static int Compare(AudioClipEntry a, AudioClipEntry b)
    {
        var byName = string.Compare(a.ClipName, b.ClipName, StringComparison.OrdinalIgnoreCase);
        switch (_sort)
        {
            case ClipSort.Length:
                if (a.CurrentlyLoaded != b.CurrentlyLoaded)
                    return a.CurrentlyLoaded ? -1 : 1;
                var byTime = b.LengthSeconds.CompareTo(a.LengthSeconds);
                return byTime != 0 ? byTime : byName;

            case ClipSort.Recent:
                var aPlayed = AudioCatalog.TryLastPlayedAt(a.ClipName, out var aAt);
                var bPlayed = AudioCatalog.TryLastPlayedAt(b.ClipName, out var bAt);
                if (aPlayed != bPlayed)
                    return aPlayed ? -1 : 1;
                // Clips without a play time fall to the bottom, by name.
                return aPlayed && aAt != bAt
                    ? bAt.CompareTo(aAt) : byName;
        }
        return byName;
    }

    /// <summary>
    /// Every group value not named here, including any future one, is titled as sound effects.
    /// </summary>
    private static string GroupTitle(AudioGroups.Group g) => g switch
    {
        AudioGroups.Group.Music => Loc.T("Music"),
        AudioGroups.Group.Atmos => Loc.T("Atmos"),
        AudioGroups.Group.Voice => Loc.T("Hornet's voice"),
        _ => Loc.T("Sound effects"),
    };

    /// <summary>
    /// Returns "" outside the list and the group title for gaps and headers. Clip rows add the
    /// sort's detail: 3.6 s shows as "4 s", and ago 75 gives "1 min ago" while 42.9 gives "42 s
    /// ago".
    /// </summary>
    private static string PositionOf(int i)
    {
        if (i < 0 || i >= _items.Count)
            return "";
        var item = _items[i];
        var group = GroupTitle(item.Group);
        if (item.Header || item.Gap)
            return group;
        var e = item.Entry;
        switch (_sort)
        {
            case ClipSort.Length:
                // Unloaded clips sort last and have no length to show.
                return e.CurrentlyLoaded
                    ? $"{group} · {e.LengthSeconds:0} s" : group + " · —";
            case ClipSort.Recent:
                return !AudioCatalog.TrySecondsSincePlayed(e.ClipName, out var ago)
                    ? group + " · " + Loc.T("not played")
                    : group + " · " + (ago < 60 ? string.Format(Loc.T("{0} s ago"), (int)ago)
                        : string.Format(Loc.T("{0} min ago"), (int)(ago / 60)));
            default:
                return group + " · " + KitList.Prefix(e.ClipName);
        }
    }

    private static void RefreshSelection()
    {
        // Stops a preview that AudioPillar still holds while AudioDumper reports nothing playing.
        if (AudioPillar.PreviewClip != null && !AudioDumper.PreviewPlaying)
            AudioPillar.StopPreview();

        _well.SetActive(_selected != null);
        if (_selected == null)
            return;

        var e = _selected;
        var nameWidth = _selName.rectTransform.rect.width;
        // A width of 1 or less means layout has not sized the label yet, so the raw name is used.
        if (nameWidth > 1f)
            KitText.Fit(_selName, e.ClipName, nameWidth);
        else
            _selName.text = e.ClipName;
        _selInfo.text = string.Format(Loc.T("{0}s · ch {1} · {2} Hz"),
            e.LengthSeconds.ToString("0.00"), e.Channels, e.Frequency);

        _lines.Clear();
        foreach (var src in e.SourcePaths)
            _lines.Add(("← " + src, GUIHelper.ColFaint));
        _selSources.Set(_lines);

        var orig = AudioPillar.Previewing(e.ClipName, false);
        var mod = AudioPillar.Previewing(e.ClipName, true);
        PlayOrStop(_original, orig, Loc.T("Original"));
        PlayOrStop(_modded, mod, Loc.T("Modded"));

        // A button stays clickable while its own preview plays, so playback can be stopped even
        // for an unloaded clip.
        _original.Interactable = e.CurrentlyLoaded || orig;
        _modded.Interactable = (e.CurrentlyLoaded && e.HasReplacement) || mod;
        _dump.Interactable = e.CurrentlyLoaded;

        var muted = AudioHandler.IsMuted(e.ClipName);
        // Muted without a root mute means the mute comes from elsewhere; the button is disabled
        // because its toggle could not lift it.
        var byPack = muted && !AudioHandler.IsRootMuted(e.ClipName);
        _mute.SetLabel(byPack ? Loc.T("Muted by pack")
            : muted ? Loc.T("Unmute") : Loc.T("Mute"));
        _mute.Interactable = !byPack;

        _status.text = AudioPillar.Status ?? "";
        _status.gameObject.SetActive(!string.IsNullOrEmpty(AudioPillar.Status));
    }

    /// <summary>
    /// Kind 2 is an empty spacer. Kind 1 is a fold header registered in _folds. Kind 0 is a clip
    /// row whose children Name, Duration, R and M are found by name in BindClipRow.
    /// </summary>
    private static RectTransform MakeClipRow(int kind, Transform parent)
    {
        if (kind == 2)
        {
            var g = new GameObject("Gap", typeof(RectTransform));
            g.transform.SetParent(parent, false);
            return (RectTransform)g.transform;
        }

        if (kind == 1)
        {
            var fold = KitFold.Create(parent, "Group").BandStyle();
            fold.Root.GetComponent<HorizontalLayoutGroup>().padding =
                new RectOffset(FabricUI.SI(8), FabricUI.SI(8), 0, 0);
            _folds[fold.Root] = fold;
            return (RectTransform)fold.Root.transform;
        }

        var row = FabricUI.CreateHorizontalGroup(parent, "Clip", spacing: 8f,
            padding: new RectOffset(FabricUI.SI(8), FabricUI.SI(8), FabricUI.SI(5), FabricUI.SI(5)));
        KitParts.SelectableRow(row);

        var name = KitParts.Label(row.transform, "", 16, GUIHelper.ColText, false);
        name.name = "Name";
        KitParts.Clip(name);
        FabricUI.AddLayout(name.gameObject, flexibleWidth: 1f);

        var duration = KitParts.Label(row.transform, "", 14, GUIHelper.ColFaint, false);
        duration.name = "Duration";
        duration.alignment = TextAnchor.MiddleRight;
        FabricUI.AddLayout(duration.gameObject, FabricUI.S(44));

        var replaced = KitChip.Create(row.transform, "R", KitChipTone.Ok);
        replaced.name = "R";
        var muted = KitChip.Create(row.transform, "M", KitChipTone.Warn);
        muted.name = "M";

        KitTip.Set(row, "", new KitHint(Loc.T("Copy the name"), KitInput.Click));

        return (RectTransform)row.transform;
    }

    private static void BindClipRow(RectTransform row, int i)
    {
        var it = _items[i];
        if (it.Gap)
            return;

        if (it.Header)
        {
            // Header items always land on rows made as kind 1, so the lookup finds the fold
            // registered in MakeClipRow.
            var fold = _folds[row.gameObject];
            var group = it.Group;
            // Shows "12" when nothing is filtered out, or "3 of 12" under a search; N0 adds digit
            // grouping.
            var count = it.Shown == it.Total
                ? it.Total.ToString("N0")
                : string.Format(Loc.T("{0} of {1}"), it.Shown.ToString("N0"), it.Total.ToString("N0"));
            fold.Set(GroupTitle(group), count, GUIHelper.ColMuted,
                null, !_folded.Contains(group));
            fold.OnToggle = () =>
            {
                // Remove fails when the group was open, so it is added, folding it. Bumping
                // _layout forces the rebuild.
                if (!_folded.Remove(group))
                    _folded.Add(group);
                _layout++;
                RefreshBrowser();
            };
            return;
        }

        var e = it.Entry;

        var muted = AudioHandler.IsMuted(e.ClipName);
        row.Find("R").gameObject.SetActive(e.HasReplacement);
        row.Find("M").gameObject.SetActive(muted);

        // Measure-fit clips the name against what the chips leave of
        // the row, so the marks are never painted over.
        var fixedWidth = FabricUI.S(68)  // durations
            + (e.HasReplacement ? FabricUI.S(30) : 0)
            + (muted ? FabricUI.S(30) : 0);
        var nameText = row.Find("Name").GetComponent<Text>();
        Fit(nameText, e.ClipName, row.rect.width - fixedWidth);
        nameText.color = e.CurrentlyLoaded ? GUIHelper.ColText : GUIHelper.ColFaint;
        row.Find("Duration").GetComponent<Text>().text =
            e.CurrentlyLoaded ? e.LengthSeconds.ToString("0.0") + "s" : "—";

        // Only unloaded clips get this tooltip; loaded ones clear it.
        row.GetComponent<KitTip>().Text = e.CurrentlyLoaded ? null
            : Loc.T("Not loaded this session: catalogued from a prior sweep.");

        KitParts.MarkSelected(row, IsSelected(e.ClipName));
        // Picking a different clip stops any preview and clears the status so they do not carry
        // over. The log is rebound to move its highlight.
        row.GetComponent<KitClickable>().Click = () =>
        {
            GUIUtility.systemCopyBuffer = e.ClipName;
            if (!IsSelected(e.ClipName))
            {
                AudioPillar.StopPreview();
                AudioPillar.Status = null;
            }
            _selected = e;
            RefreshBrowser();
            if (_log != null)
                _log.Rebind();
        };
    }

    /// <summary>
    /// Jumps the browser to a clip named in the log. It clears the search and unfolds the clip's
    /// group so the clip is in _items, then selects it and scrolls to it. If the clip is absent, it
    /// requests a list refresh and selects nothing.
    /// </summary>
    private static void Focus(string clip)
    {
        if (_search == null)
            return;
        // Setting the text fires onValueChanged, which refreshes the browser once more.
        if (!string.IsNullOrEmpty(_search.text))
            _search.text = "";
        // A folded group would leave the jump looking for a clip the
        // rebuilt list cannot hold.
        if (_folded.Remove(AudioGroups.Of(clip)))
            _layout++;
        RefreshBrowser();

        for (var i = 0; i < _items.Count; i++)
        {
            var e = _items[i].Entry;
            if (e == null || !string.Equals(e.ClipName, clip, StringComparison.OrdinalIgnoreCase))
                continue;
            if (!IsSelected(clip))
            {
                AudioPillar.StopPreview();
                AudioPillar.Status = null;
            }
            _selected = e;
            _clips.ScrollTo(i);
            RefreshBrowser();
            _log.Rebind();
            return;
        }

        // Not in the list yet: ask for a refresh.
        AudioList.RequestRefresh();
    }

    /// <summary>
    /// Fits text to a measured width; while the width is 1 or less, layout has not run and the text
    /// is set unclipped.
    /// </summary>
    private static void Fit(Text t, string s, float w)
    {
        if (w > 1f)
            KitText.Fit(t, s, w);
        else
            t.text = s;
    }

    /// <summary>
    /// Lays out the panel content vertically with 12 scaled units of spacing. Children stretch to
    /// full width but keep their own heights, and the content is returned as the parent for
    /// controls.
    /// </summary>
    private static Transform Column(RectTransform content)
    {
        var v = content.gameObject.AddComponent<KitColumnLayout>();
        v.spacing = FabricUI.S(12);
        v.childControlWidth = v.childControlHeight = true;
        v.childForceExpandWidth = true;
        v.childForceExpandHeight = false;
        return content;
    }
}
