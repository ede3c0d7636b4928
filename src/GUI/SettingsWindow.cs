/*
 * Builds and runs the mod's settings panel: a draggable panel with a block of section chips at the
 * top, a scrolling page of sections in the middle and a foot at the bottom. Build creates every
 * row and ties each control straight to a BepInEx config entry. It also registers a closure in
 * _refresh that reads the entry back into its control. A SettingChanged handler sets _dirty, and
 * the next Tick replays those closures. Tick rebuilds the window in place when the language
 * generation or the UI scale changed since the build, then lights the chip of the section in view.
 * Section chips are made with each section, wrapped into rows once every section exists, and
 * scroll the page to their section when clicked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Packs;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.UI;
using UiColor = UnityEngine.Color;

namespace Stitchwork.GUI;

/// <summary>
/// All state is static, so there is one settings window at a time. Build, Discard and
/// RebuildInPlace keep the fields below consistent with the widgets that exist.
/// </summary>
internal static class SettingsWindow
{
    /// <summary>
    /// The Loc generation the current widgets were built with. Build records it, and Stale compares
    /// it with the live value.
    /// </summary>
    private static int _builtLocGen = -1;
    /// <summary>
    /// The window counts as stale once the localization generation moves or the GUI scale differs
    /// from the scale at build time. Approximately keeps a tiny float difference from forcing a
    /// rebuild.
    /// </summary>
    private static bool Stale => _builtLocGen != Loc.Generation
        || !Mathf.Approximately(_builtScale, GUIHelper.Scale);

    // Design pixels, multiplied by the fabric scale.
    private const float WinW = 440f, WinH = 880f;
    // Settings sits at the right edge.
    private static Vector2 HomeSlot() => new(KitDock.StageW - 20f - WinW, 160f);

    /// <summary>
    /// _root is _panel's GameObject. Discard sets both to null, so a null _root means nothing is
    /// built.
    /// </summary>
    private static KitPanel _panel;
    private static GameObject _root;
    /// <summary>
    /// The page's ScrollRect. JumpTo sets it, LightChip reads it, and RebuildInPlace saves and
    /// restores its position.
    /// </summary>
    private static ScrollRect _scroll;
    // Every section's shortcut chip, wrapped into rows.
    private static Transform _chipBlock;
    /// <summary>
    /// One entry per page section. Rect is measured to find the section's top edge, and the chip's
    /// fill, edge and label are recoloured by LightChip.
    /// </summary>
    private sealed class Section { public RectTransform Rect; public Transform Chip; public Image ChipFill; public Image ChipEdge; public Text ChipLabel; }
    /// <summary>
    /// Filled in build order, so an entry's index is also its chip's jump index.
    /// </summary>
    private static readonly List<Section> _sections = new();
    /// <summary>
    /// The chip painted as lit; -1 means none, which makes the first LightChip after a build paint
    /// every chip.
    /// </summary>
    private static int _litChip = -1;

    // A chip jump keeps its chip lit until the page scrolls away from where the jump put it.
    private static int _jumpChip = -1;
    /// <summary>
    /// The content's anchored y recorded right after a jump; LightChip compares the live y with it.
    /// </summary>
    private static float _jumpY;

    /// <summary>
    /// The scale the widgets were built at. RebuildInPlace also uses it to carry the dragged
    /// position over to the new scale.
    /// </summary>
    private static float _builtScale;
    /// <summary>
    /// One closure per bound control, each re-reading its config entry. Build clears the list
    /// first, so closures that point at destroyed widgets are dropped.
    /// </summary>
    private static readonly List<Action> _refresh = new();
    /// <summary>
    /// Set by any config change and by CommitPacksFolder; Tick consumes it by running Refresh.
    /// </summary>
    private static bool _dirty;
    /// <summary>
    /// Build runs again on every rebuild, but the SettingChanged handler must be attached once.
    /// This flag is static and outlives Discard.
    /// </summary>
    private static bool _subscribed;

    /// <summary>
    /// Reports activeSelf, the window's own flag, not whether a parent hides it.
    /// </summary>
    public static bool IsVisible => _root != null && _root.activeSelf;

    // The panel, while it is shown.
    internal static KitPanel ShownPanel => IsVisible && _panel != null ? _panel : null;

    /// <summary>
    /// The message under the folder field. It is static and Build does not clear it, so it survives
    /// a rebuild.
    /// </summary>
    private static string _folderNote;

    // A language or scale change rebuilds the window; it keeps the position it was dragged to.
    internal static void Tick()
    {
        // A stale window is rebuilt and returns at once: RebuildInPlace runs Refresh itself, and
        // the old widgets' closures are already gone.
        if (Stale) { RebuildInPlace(); return; }
        // Picks up config changes from anywhere, for example a key capture or a pick in the
        // language list, in one pass per frame.
        if (_dirty) Refresh();
        // LightChip runs every tick but repaints only when the lit chip changes.
        LightChip();
        KitKeyCapture.Tick();
    }

    public static void Toggle()
    {
        // A rolled-up panel is unrolled instead of hidden, so the key first reveals a panel that
        // is open but collapsed.
        if (IsVisible && _panel != null && _panel.Rolled) { _panel.Unroll(); return; }
        if (IsVisible) Hide();
        else Show();
    }

    public static void Show()
    {
        UiDiagnostics.Note("Settings show");
        // A hidden window that went stale is destroyed and built fresh. Unlike RebuildInPlace,
        // this puts it back at its home slot.
        if (_root != null && Stale) Discard();
        if (_root == null) Build();
        _root.SetActive(true);
        // Runs every refresh closure, so the controls show the config as it is now, even if it
        // changed while the window was hidden.
        Refresh();
    }

    public static void Hide()
    {
        // Hiding an already hidden or never built window does nothing, which keeps the null _root
        // out of reach.
        if (!IsVisible) return;
        UiDiagnostics.Note("Settings hide");
        // A capture must not outlive the window that owns it.
        KitKeyCapture.Cancel();
        // Deactivated, not destroyed: the widgets and the scroll position wait for the next Show.
        _root.SetActive(false);
    }

    // Language or scale changed while the window was open: the window is rebuilt where it is,
    // with its scroll position.
    private static void RebuildInPlace()
    {
        // The position is in scaled pixels, so it is multiplied by the new scale over the old one.
        // Example: built at 1.0 and dragged to (-500, -160), then a change to 1.5 gives (-750,
        // -240), the same place in design units.
        var pos = ((RectTransform)_root.transform).anchoredPosition * (GUIHelper.Scale / _builtScale);
        // Normalized 1 is the top; with no ScrollRect the page starts at the top.
        float scroll = _scroll != null ? _scroll.verticalNormalizedPosition : 1f;
        // Discard clears _root and _panel, so the position and scroll are read before it runs.
        Discard();
        Build();
        ((RectTransform)_root.transform).anchoredPosition = pos;
        _root.SetActive(true);
        // Forces layout at once so the new content has its real height. Without it, the normalized
        // scroll below would be applied to content that has not been sized yet.
        LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)_root.transform);
        // Restores the normalized position. In a longer or shorter translation the same fraction
        // lands near the same section.
        _scroll.verticalNormalizedPosition = scroll;
        Refresh();
    }

    /// <summary>
    /// Cancels key capture first, because a capture belongs to widgets that are about to go.
    /// SetActive(false) hides the window right away, since Destroy only takes effect at the end of
    /// the frame.
    /// </summary>
    private static void Discard()
    {
        KitKeyCapture.Cancel();
        _root.SetActive(false);
        UnityEngine.Object.Destroy(_root);
        // The nulls tell Show and IsVisible that no window exists.
        _root = null;
        _panel = null;
    }

    private static void Refresh()
    {
        // Cleared before the closures run, so a config change raised while they run marks the
        // window again instead of being lost.
        _dirty = false;
        foreach (var f in _refresh)
            f();
    }

    /// <summary>
    /// Loc.Key registers the text without translating it. KeyCell translates it at build time and
    /// fills {0} with the row's label.
    /// </summary>
    private static readonly string TabTip = Loc.Key("Opens the {0} tab, or closes it");

    // The camera group is left out in the first game.
    private static readonly string CameraGroup = Loc.Key("Camera");

    /// <summary>
    /// A null language setting counts as "auto". Auto reads "Follow the game · " plus the native
    /// name of the language now in use; any other code shows its own native name.
    /// </summary>
    private static string LanguageLabel()
    {
        var code = (Plugin.Config.UILanguage ?? "auto").ToLowerInvariant();
        return code == "auto"
            ? Loc.T("Follow the game") + " · " + Loc.NativeName(Loc.ActiveCode)
            : Loc.NativeName(code);
    }

    /// <summary>
    /// Called by the drop list to fill its items. Each item is marked as current when its code
    /// matches the config value, ignoring case.
    /// </summary>
    private static void FillLanguages()
    {
        var cfg = (Plugin.Config.UILanguage ?? "auto").ToLowerInvariant();
        foreach (var code in Loc.DiscoverLanguages())
        {
            var c = code;
            var name = c == "auto" ? Loc.T("Follow the game") : Loc.NativeName(c);
            // The item's second text is the active language's native name for "auto" and the code
            // itself for the others. Picking an item only writes the config entry; the refresh
            // that follows updates the pick's label.
            KitDropList.Item(name, c == "auto" ? Loc.NativeName(Loc.ActiveCode) : c,
                string.Equals(cfg, c, StringComparison.OrdinalIgnoreCase),
                () => Plugin.Config.UILanguage = c);
        }
    }

    // ---- Sections ----

    private static void Build()
    {
        // The handler only sets _dirty; the actual repaint waits for Tick.
        if (!_subscribed)
        {
            Plugin.Config.File.SettingChanged += (_, _) => _dirty = true;
            _subscribed = true;
        }

        // Recording the generation and the scale that the build uses is what makes Stale false
        // until either one moves.
        _builtLocGen = Loc.Generation;
        _builtScale = GUIHelper.Scale;
        _refresh.Clear();
        _sections.Clear();
        // Both chip markers are reset because the old indices point into the section list that was
        // just cleared.
        _litChip = _jumpChip = -1;

        _panel = KitPanel.Create("SettingsWindow", Loc.T("Settings"), 7, new Vector2(WinW, WinH));
        _panel.AddCloseButton(() => Hide(), Loc.T("Close"));
        _root = _panel.gameObject;
        // Design coordinates go through FabricUI.S to the current scale, and the y is negated so
        // the slot lies below the top. Example at scale 1.5: x = (StageW − 460) × 1.5 and y =
        // −240.
        _root.GetComponent<RectTransform>().anchoredPosition = new(FabricUI.S(HomeSlot().x), -FabricUI.S(HomeSlot().y));
        var dragger = _panel.Dragger;
        // Home is given as a delegate, not a fixed point, so the dragger can work it out again
        // later.
        dragger.Home = HomeSlot;
        dragger.HomeEdge = dragger.Edge = DockEdge.R;
        _root.AddComponent<SettingsDriver>();

        // The chip rows above the scrolling page, the foot below it.
        var content = _panel.Content;
        // Stretches the chip block, the page and the foot to the full width. Heights are not
        // forced, so the page's flexible height takes what the other two leave.
        var two = content.gameObject.AddComponent<KitColumnLayout>();
        two.spacing = FabricUI.S(12f);
        two.childControlWidth = two.childControlHeight = true;
        two.childForceExpandWidth = true;
        two.childForceExpandHeight = false;

        // This block starts empty. Each NewSection adds its chip here, and WrapChips then moves
        // the chips into rows.
        _chipBlock = FabricUI.CreateVerticalGroup(content, "Chips", 4f).transform;
        var page = FabricUI.CreateScrollView(content, "Page");
        // flexH 1 lets the page fill the remaining height. minH 240 design pixels keeps it usable
        // when the chip block grows.
        FabricUI.AddLayout(page, minHeight: FabricUI.S(240f), preferredHeight: FabricUI.S(120f), flexibleHeight: 1f);
        _scroll = page.GetComponent<ScrollRect>();
        var pageContent = _scroll.content;
        var pageLayout = (HorizontalOrVerticalLayoutGroup)pageContent.GetComponent<VerticalLayoutGroup>();
        pageLayout.spacing = FabricUI.S(18f);

        // This call order fixes the order of the sections on the page, the order of their chips
        // and each chip's jump index.
        BuildGeneral(pageContent);
        BuildFolders(pageContent);
        BuildKeys(pageContent);
        BuildRendering(pageContent);
        BuildVideo(pageContent);
        BuildAdvanced(pageContent);
        // Runs after every section exists, since wrapping needs the preferred width of every chip
        // label.
        WrapChips();

        // Added after the page, so the column puts it below.
        BuildFoot(content);
    }

    private static void BuildGeneral(Transform page)
    {
        // The title row goes unused here. BuildKeys uses its own title row for the Defaults
        // button.
        var body = NewSection(page, Loc.T("General"), out var title);
        var languageRow = FabricUI.CreateHorizontalGroup(body, "Language", spacing: 10f);
        FabricUI.AddLayout(languageRow, preferredHeight: FabricUI.S(32f));
        var languageName = KitParts.Row(languageRow.transform, "Name", spacing: 6f);
        FabricUI.AddLayout(languageName.gameObject, minWidth: 0f, flexibleWidth: 1f);
        KitParts.Icon(languageName, "language", GUIHelper.ColMuted, 16f);
        var languageText = Loc.T("Language");
        if (Loc.ActiveCode != "zh") languageText += " · 语言";   // a Chinese reader finds the menu in any other language
        var languageLabel = KitParts.Label(languageName, languageText, 15, GUIHelper.ColText, false);
        KitParts.Clip(languageLabel);
        FabricUI.AddLayout(languageLabel.gameObject, minWidth: 0f, flexibleWidth: 1f);
        // Declared before it is assigned so the click lambda can refer to the pick it is attached
        // to, for the drop list's anchor rect.
        KitPick language = null;
        // A click toggles the drop list under the id "settings-language", anchored to the pick.
        // FillLanguages fills it with items.
        language = KitPick.Create(languageRow.transform, "LanguagePick", LanguageLabel(),
            () => KitDropList.Toggle("settings-language", language.Rect,
                _panel.Content, FillLanguages, null, 220f),
            Loc.T("Stitchwork's own interface. Asset names, file paths and log lines stay English."));
        // Picking a language only writes the config, and this closure is what then updates the
        // shown name.
        _refresh.Add(() => language.Label.text = LanguageLabel());
        FabricUI.CreateSeparator(body, "Separator");
        // The line shows only while pull tabs are off. When they are on it returns null, and
        // SwitchRow hides an empty line.
        SwitchRow(body, "GUI", "PullTabs",
            Loc.T("Pull tabs"),
            Loc.T("Tabs on the top edge: move the cursor to the edge to show them. The keys work either way."),
            () => Plugin.Config.PullTabs
                ? null
                : string.Format(Loc.T("The keys still open everything; Settings is {0}."), KitKeys.Name(Plugin.Config.ShowSettingsKey)));
        SwitchRow(body, "GUI", "CreatorTabs",
            Loc.T("Creator tools"),
            Loc.T("The creator tabs (Overview, Graphics, Text, Video, Audio and Utilities) and their setup choices. Off: Stitchwork is set for playing with packs. Packs and Settings always show; the keys work either way."));
        SwitchRow(body, "GUI", "ReducedMotion",
            Loc.T("Reduced motion"),
            Loc.T("Tabs and panels move at once, without animation."));
        // The line and its icon follow StatusBadgeAutoHide, a setting this row does not own. The
        // refresh updates both when it changes anywhere.
        SwitchRow(body, "GUI", "ShowStatusOverlay",
            Loc.T("Status badge"),
            Loc.T("The badge in the bottom-left corner: the active packs, and what they cover. Click it to open Packs."),
            () => Plugin.Config.StatusBadgeAutoHide
                ? Loc.T("Hides until the cursor comes near · its eye sets this")
                : Loc.T("Always shown · its eye sets this"),
            () => Plugin.Config.StatusBadgeAutoHide ? "eye-off" : "eye");
        // The row exists only while the explorer bridge reports it is installed. Without it no
        // control or closure is made for this entry.
        if (UnityExplorerBridge.Installed)
            SwitchRow(body, "GUI", "GiveWayToUnityExplorer",
                string.Format(Loc.T("Step aside for {0}"), UnityExplorerBridge.Name),
                string.Format(Loc.T("While {0}'s menu shows, Stitchwork's panels close and its keys open nothing. " +
                    "Off: both can be open, but Stitchwork's text fields cannot type while that menu shows."),
                    UnityExplorerBridge.Name));
        FabricUI.CreateSeparator(body, "Separator");
        // Focused panels range from 0.10 to 1 and reset to 1, which matches the "Default · 1.00"
        // label.
        OpacityLever(body, Loc.T("Focused panel"), Loc.T("Default · 1.00"),
            Loc.T("The frame and page of the panel in use: the cursor is over it, it moves, or a field in it is selected. Text and controls keep theirs."),
            0.10f, 1f,
            () => Plugin.Config.PanelOpacityFocused,
            v => KitPanel.FocusedDrag = v, "PanelOpacityFocused");
        OpacityLever(body, Loc.T("Unfocused panel"), Loc.T("Default · 0.55"),
            Loc.T("The frame and page of every other panel. Lower shows more of the game behind them; text and controls keep theirs."),
            0.10f, 0.55f,
            () => Plugin.Config.PanelOpacityUnfocused,
            v => KitPanel.UnfocusedDrag = v, "PanelOpacityUnfocused");
        // Glass has a floor of 0 and resets to 0, which is its off state.
        OpacityLever(body, Loc.T("Panel glass"), Loc.T("Default · off"),
            Loc.T("Blurs the game behind see-through panels, so their text reads over a busy room. "
                + "0 is off and costs nothing. It shows only where a panel is see-through: lower the two values above."),
            0f, 0f,
            () => Plugin.Config.PanelGlass,
            v => KitGlass.StrengthDrag = v, "PanelGlass");
    }

    // A panel-opacity lever: the saved value while nothing is held, and a re-paint of the open
    // panels while it is dragged. Three of them, so the wiring lives once.
    private static void OpacityLever(Transform well, string label, string resetLabel, string tip,
        float min, float neutral, Func<float> saved, Action<float> drag, string key)
    {
        // An absent entry is logged and its row is left out, so the window still builds without
        // it.
        if (!Plugin.Config.File.TryGetEntry<float>("GUI", key, out var entry)) { Missing("GUI", key); return; }
        var lever = KitLever.Create(well).Inline(label, 128f);
        lever.Name.raycastTarget = true;            // the name carries the tip
        KitTip.Set(lever.Name.gameObject, tip);
        // min and 1 bound the lever, and neutral is the value its reset label names.
        lever.Configure(min, 1f, neutral, resetLabel, tip, false);
        lever.Set(saved(), false);
        // While dragging, only the drag hook runs, so the panels repaint live and the config is
        // not written on every step.
        lever.Changed = drag;
        // Release writes the value once, which raises SettingChanged a single time. The NaN then
        // tells the drag hook that nothing is held any more.
        lever.Released = () => { entry.Value = lever.Value; drag(float.NaN); };
        // Set with false while a change elsewhere is picked up, matching the initial Set above.
        _refresh.Add(() => lever.Set(saved(), false));
    }

    private static void BuildFolders(Transform page)
    {
        var body = NewSection(page, Loc.T("Folders"), out _);
        // Without this entry the whole folder section stays an empty well; only its title and chip
        // remain.
        if (!Plugin.Config.File.TryGetEntry<string>("Packs", "GlobalPacksPath", out var globalEntry))
        {
            Missing("Packs", "GlobalPacksPath");
            return;
        }
        // Two lines: the label and its hint.
        var global = FabricUI.CreateVerticalGroup(body, "GlobalPacks", spacing: 2f);
        KitParts.Label(global.transform, Loc.T("Global packs folder"), 15, GUIHelper.ColText, true);
        KitParts.Label(global.transform,
            Loc.T("Read beside the mod manager's packs. Every profile shares it."),
            13, GUIHelper.ColFaint, true);
        // Commits on Enter or on focus leaving, only when the text has changed.
        var global_path = KitParts.Field(body, "GlobalPacksPath", "", "");
        // Compared with the shown text, not the stored value, so leaving the field with the
        // default text and its "(default)" suffix untouched commits nothing. Any edit goes through
        // CommitPacksFolder.
        global_path.onEndEdit.AddListener(text =>
        {
            if (text != ShownPacksPath(globalEntry.Value)) CommitPacksFolder(globalEntry, text);
        });
        var folderButtons = KitParts.Row(body, "Buttons");
        // Only a Picked result commits; a cancelled dialog changes nothing.
        KitButton.Create(folderButtons, "Browse", Loc.T("Browse…"),
            () => { if (NativeFileDialog.TryPickFolder(Loc.T("Global packs folder"), out var f) == NativeFileDialog.PickResult.Chosen) CommitPacksFolder(globalEntry, f); },
            size: KitSize.Small);
        // Tries to create the folder first so the open can land in it. If creating it fails, a
        // warning is logged and the deepest folder that does exist is opened instead.
        KitButton.Create(folderButtons, "Open", "",
            () => { try { Directory.CreateDirectory(PackLayout.GlobalPacksRoot); } catch (Exception e) when (e is UnauthorizedAccessException or IOException) { Plugin.Logger.LogWarning($"[Settings] Cannot create the global packs folder: {e.Message}"); } IOUtil.OpenDeepestExisting(PackLayout.GlobalPacksRoot); },
            variant: KitVariant.Ghost, size: KitSize.Small, icon: "folder", tooltip: Loc.T("Opens the folder"));
        // Commits an empty string, which CommitPacksFolder treats as the default folder.
        var useDefault = KitButton.Create(folderButtons, "UseDefault", Loc.T("Use the default"),
            () => CommitPacksFolder(globalEntry, ""), variant: KitVariant.Ghost, size: KitSize.Small);
        var note = KitParts.Label(body, "", 13, GUIHelper.ColFaint, true);
        var link = KitParts.Row(body, "Pointer");
        FabricUI.AddLayout(KitParts.Label(link, Loc.T("The working folder and the image editor are in Overview."),
            13, GUIHelper.ColFaint, true).gameObject, minWidth: 0f, flexibleWidth: 1f);
        var dashboard = KitButton.Create(link, "OpenDashboard", Loc.T("Open"), () => DevHub.OpenAt(0),
            variant: KitVariant.Ghost, size: KitSize.Small);
        _refresh.Add(() =>
        {
            // A focused field is left alone so a refresh does not overwrite what is being typed.
            if (!global_path.isFocused) global_path.text = ShownPacksPath(globalEntry.Value);
            // Disabled while the entry is blank, because the default is already in use.
            useDefault.Interactable = !string.IsNullOrWhiteSpace(globalEntry.Value);
            note.text = _folderNote ?? "";
            // The note row appears only when there is a message to show.
            note.gameObject.SetActive(!string.IsNullOrEmpty(_folderNote));
            // Overview is a creator tab.
            dashboard.gameObject.SetActive(Plugin.Config.CreatorTabs);
        });
    }

    // What the path is for: the configured folder, or the default one beside the mod manager.
    private static string ShownPacksPath(string cfg)
        => !string.IsNullOrWhiteSpace(cfg) ? cfg.Trim() : PackLayout.DefaultGlobalPacksRoot + "  " + Loc.T("(default)");

    // A picked, typed or cleared path; an empty string means the default. Refused while a full
    // dump runs.
    private static void CommitPacksFolder(ConfigEntry<string> entry, string path)
    {
        // A null path becomes empty, and surrounding spaces never reach the config.
        path = (path ?? "").Trim();
        // Compares full paths with trailing separators removed and case ignored. Example: "Packs\"
        // typed while the default is "…\Packs" resolves equal, so an empty string is stored and
        // the entry keeps following the default.
        if (path.Length > 0 && string.Equals(Path.GetFullPath(path).TrimEnd('\\', '/'),
                Path.GetFullPath(PackLayout.DefaultGlobalPacksRoot).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase))
            path = "";   // the default itself, not a folder with the same value
        // A folder that does not exist is refused with a note and is not saved. The refresh puts
        // the stored path back in the field.
        if (path.Length > 0 && !Directory.Exists(path))
        {
            _folderNote = string.Format(Loc.T("Not found: {0}"), path);
            _dirty = true;
            return;
        }
        // An unchanged path triggers no reload. The refresh still restores the field's own display
        // text, for example the trimmed path or the default label.
        if (string.Equals(path, (entry.Value ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
        {
            _dirty = true;   // just the field's own text back in its place
            return;
        }
        // While a scene traversal runs, the change is refused and the entry is left as it was.
        if (SceneTraverser.IsTraversing)
        {
            _folderNote = Loc.T("A full dump is running. Change the folder when it ends.");
            _dirty = true;
            return;
        }
        // Writing the entry raises SettingChanged, which also marks the window dirty.
        entry.Value = path;
        // The staged rows carry their pack's folder; rescan them.
        CanvasPackManager.RescanStaged(false);
        // The reload happens after the staged rows are rescanned. Its string only names the reason
        // for the reload.
        PackManager.ReloadAll("global packs folder");
        _folderNote = path.Length == 0
            ? Loc.T("Packs reloaded from the default folder. Staged changes are kept.")
            : Loc.T("Packs reloaded from the new folder. Staged changes are kept.");
        // SkippedFolders is read after ReloadAll, so the count comes from this reload.
        if (PackManager.SkippedFolders > 0)
            _folderNote += " " + string.Format(Loc.T("{0} folders in it could not be read and were skipped; the log names them."),
                PackManager.SkippedFolders);
        Plugin.Logger.LogInfo("[Settings] Global packs folder: " + PackLayout.GlobalPacksRoot);
        // Makes the next Tick show the note and the field's new text.
        _dirty = true;
    }

    private static void BuildRendering(Transform page)
    {
        var body = NewSection(page, Loc.T("Rendering"), out _);
        // Every row in this section binds a bool entry, from either the Rendering or the Fonts
        // config section. Toggling writes at once.
        SwitchRow(body, "Rendering", "CleanSpriteEdges",
            Loc.T("Clean sprite edges (CSP fix)"),
            Loc.T("Transparent pixels take the colour of their visible neighbours, so edges saved as white (as Clip Studio Paint does) show no light specks."));
        SwitchRow(body, "Rendering", "SeeThroughForeground",
            Loc.T("See-through foreground"),
            Loc.T("Near Hornet, the scene art in front of her fades, so she shows through it. "
                + "Fog, haze, light and particles stay. Costs some frame rate."));
        SwitchRow(body, "Fonts", "FontFallbackEnabled",
            Loc.T("Fallback fonts"),
            Loc.T("Adds the fonts in Fonts/_fallback/ for characters the game's fonts lack, so no boxes show. The game's fonts stay."));
        SwitchRow(body, "Fonts", "FontReplaceEnabled",
            Loc.T("Pack fonts"),
            Loc.T("A pack's Fonts/<language>/ folder replaces the game's font for that language."));
        SwitchRow(body, "Rendering", "EnableApplique",
            Loc.T("Appliqué"), Loc.T("Per-clip sprites from Sprites/<collection>/Clips/<clip>/. Off: every clip shows the shared art."));
    }

    private static void BuildVideo(Transform page)
    {
        var body = NewSection(page, Loc.T("Video"), out _);
        // Three bool entries from the Video config section, with no value line.
        SwitchRow(body, "Video", "VideoSkipFrameOnDrop",
            Loc.T("Drop frames to stay in sync"),
            Loc.T("When the frame rate dips, a cinematic skips a frame instead of slowing down, so its audio does not chop. Every cinematic, replaced or not."));
        SwitchRow(body, "Video", "VideoSkipColorGrading",
            Loc.T("Show replaced videos as made"),
            Loc.T("Skips the game's colour grading over your replacement videos. The game's own cinematics keep it."));
        SwitchRow(body, "Video", "VideoAudioDirect",
            Loc.T("Direct audio output"),
            Loc.T("Replacement videos only. Try it if they still chop; some systems play no audio this way."));
    }

    /// <summary>
    /// BepInEx's root path combined with the log file's name; both buttons open this path.
    /// </summary>
    private static string LogPath => Path.Combine(BepInEx.Paths.BepInExRootPath, "LogOutput.log");

    private static void BuildAdvanced(Transform page)
    {
        var body = NewSection(page, Loc.T("Advanced"), out _);
        // BepInEx's log file, for bug reports.
        var log = FabricUI.CreateHorizontalGroup(body, "LogFile", spacing: 8f);
        FabricUI.AddLayout(log, preferredHeight: FabricUI.S(36f));
        var logTexts = FabricUI.CreateVerticalGroup(log.transform, "Texts", spacing: 2f);
        FabricUI.AddLayout(logTexts, minWidth: 0f, flexibleWidth: 1f);
        KitParts.Label(logTexts.transform, Loc.T("Log file"), 15, GUIHelper.ColText, false);
        KitParts.Label(logTexts.transform, Loc.T("LogOutput.log, for bug reports"), 13, GUIHelper.ColFaint, true);
        // The tip sits on the whole row, so hovering the texts or the free space shows it.
        KitTip.Set(log, Loc.T("BepInEx's log: LogOutput.log in the BepInEx folder. Send it with a bug report."));
        KitButton.Create(log.transform, "OpenLog", Loc.T("Open log"),
            () => IOUtil.OpenPath(LogPath),
            variant: KitVariant.Ghost, size: KitSize.Small, tooltip: Loc.T("Opens LogOutput.log in your text editor"));
        KitButton.Create(log.transform, "ShowLog", Loc.T("Show in folder"),
            () => IOUtil.RevealPath(LogPath),
            size: KitSize.Small, icon: "folder",
            tooltip: Loc.T("Opens the BepInEx folder with LogOutput.log selected, ready to drag into a message"));
        // The line always returns text, so it is always shown.
        SwitchRow(body, "Logging", "VerboseLogging",
            Loc.T("Verbose logging"),
            Loc.T("Routine diagnostics (memory, reloads, sprite detail) go to the log at info level, where BepInEx shows them."),
            () => Loc.T("More detail in the log file"));
        SwitchRow(body, "Packs", "ApplyReloadsScene",
            Loc.T("Reload the room on Apply"),
            Loc.T("In a game, Apply also reloads the room: a fade, and Hornet returns to its "
                + "entrance. This is the safer choice. Off: packs change in place, as a pack "
                + "condition does. If something looks wrong after an Apply, turn it back on."));
        // Builds a two-choice row for the experimental apply progress entry.
        ApplyProgressRow(body);
        // The toll row and the teleport row are built only when GameBridge.IsHK1 is false.
        if (!GameBridge.IsHK1) TollRow(body);
        if (!GameBridge.IsHK1)
            SwitchRow(body, "Experimental", "TeleportToCursor",
                Loc.T("Teleport to the cursor"),
                Loc.T("In a game scene, hold Alt and click to move your character to the cursor. It works with the camera on. Your character can land inside a wall, and a move can go past a trigger of the room: use it for tests, not in a save that you care about."),
                () => Loc.T("Alt + left click, in a game scene"));
    }

    // A choice with its line: the switch row's shape, a segmented switch on the right.
    private static KitSegmented ChoiceRow(Transform parent, string name, string label, string tag,
        string[] options, int selected, Action<int> pick, string tip, out Text line)
    {
        // The same row shape as SwitchRow, with a segmented control in place of the switch.
        var row = FabricUI.CreateHorizontalGroup(parent, name, spacing: 10f);
        FabricUI.AddLayout(row, preferredHeight: FabricUI.S(32f));
        // A clear Image gives the row a surface that catches the pointer, so its tip can show.
        row.AddComponent<Image>().color = UnityEngine.Color.clear;
        var texts = FabricUI.CreateVerticalGroup(row.transform, "Texts", spacing: 2f);
        FabricUI.AddLayout(texts, minWidth: 0f, flexibleWidth: 1f);
        var labelRow = KitParts.Row(texts.transform, "Top", spacing: 6f);
        KitParts.Clip(KitParts.Label(labelRow, label, 15, GUIHelper.ColText, false));
        if (tag != null) Tag(labelRow, tag);
        KitParts.Spacer(labelRow);
        var lineRow = KitParts.Row(texts.transform, "Line", spacing: 4f);
        line = KitParts.Label(lineRow, "", 13, GUIHelper.ColFaint, true);
        FabricUI.AddLayout(line.gameObject, minWidth: 0f, flexibleWidth: 1f);
        // A pick passes the chosen segment's index to pick, which writes the config.
        var sw = KitSegmented.Create(row.transform, options, selected, pick);
        // Its natural width, without stretching.
        FabricUI.AddLayout(sw.Root, minWidth: sw.NaturalWidth, preferredWidth: sw.NaturalWidth, flexibleWidth: 0f);
        KitTip.Set(row, tip);
        // Returned so the caller's refresh can move the selection when the entry changes
        // elsewhere.
        return sw;
    }

    private static void ApplyProgressRow(Transform parent)
    {
        // The entry is read as its enum type. Without it the row is logged and left out.
        if (!Plugin.Config.File.TryGetEntry<ApplyProgressStyle>("Experimental",
            "ApplyProgress", out var entry))
        {
            Missing("Experimental", "ApplyProgress"); return;
        }
        // The segment index is cast straight to and from the enum, so the order of the options
        // must follow the enum's values: here 0 is Plate and 1 is Line.
        var seg = ChoiceRow(parent, "ApplyProgress", Loc.T("Apply progress"), null,
            [Loc.T("Plate"), Loc.T("Line")],
            (int)entry.Value, i => entry.Value = (ApplyProgressStyle)i,
            Loc.T("How a pack apply shows its progress. Plate: a plate with the file count when the apply takes longer than 1 s, then a message. Line: a thin line along the bottom edge of the screen, then APPLY COMPLETE. Other jobs always show their plate."),
            out var line);
        _refresh.Add(() =>
        {
            // Selects again only on a mismatch, so a refresh leaves the control alone when nothing
            // changed.
            if (seg.Selected != (int)entry.Value) seg.Select((int)entry.Value);
            line.text = entry.Value == ApplyProgressStyle.Line
                ? Loc.T("A thin line on the bottom edge")
                : Loc.T("A plate with the file count, after 1 s");
        });
    }

    private static void TollRow(Transform parent)
    {
        // Same pattern as ApplyProgressRow, with a three-option enum entry.
        if (!Plugin.Config.File.TryGetEntry<RosaryTollMode>("Fun", "RosaryToll", out var entry))
        { Missing("Fun", "RosaryToll"); return; }
        // Options are in enum order: index 0 is off, the last is Always, and the middle one is the
        // remaining mode.
        var seg = ChoiceRow(parent, "RosaryToll", Loc.T("Rosary toll"), Loc.T("April Fools"),
            [Loc.T("Off"), Loc.T("April 1"), Loc.T("Always")],
            (int)entry.Value, i => entry.Value = (RosaryTollMode)i,
            string.Format(Loc.T("An image's Edit costs {0} rosaries: hold it to pay. Without them, or outside a save, Edit is refused. Off: Edit is free."), 25),
            out var line);
        _refresh.Add(() =>
        {
            if (seg.Selected != (int)entry.Value) seg.Select((int)entry.Value);
            // Value 0 means free. The remaining mode's wording changes depending on what
            // RosaryToll.IsApril1 returns.
            line.text = (int)entry.Value == 0
                ? Loc.T("Edit is free")
                : entry.Value == RosaryTollMode.Always
                    ? string.Format(Loc.T("Edit costs {0} rosaries: hold it to pay"), 25)
                    : string.Format(RosaryToll.IsApril1 ? Loc.T("On April 1, Edit costs {0} rosaries (today)") : Loc.T("On April 1, Edit costs {0} rosaries"), 25);
        });
    }

    /// <summary>
    /// The foot is a child of the column, not of the page, so it stays in view while the page
    /// scrolls.
    /// </summary>
    private static void BuildFoot(Transform col)
    {
        var foot = KitParts.Row(col, "Foot");
        KitParts.Label(foot, "Stitchwork 0.9.2", 13, GUIHelper.ColFaint, false);
        var note = KitParts.Label(foot, "· " + Loc.T("Changes apply at once."), 13, GUIHelper.ColFaint, false);
        KitParts.Clip(note);
        FabricUI.AddLayout(note.gameObject, minWidth: 0f, flexibleWidth: 1f);
        // Opens the config file that every row here writes to.
        KitButton.Create(foot, "OpenConfig", Loc.T("Open config file"),
            () => IOUtil.OpenPath(Plugin.Config.File.ConfigFilePath),
            variant: KitVariant.Ghost, size: KitSize.Small, icon: "file-settings",
            tooltip: Loc.T("Every setting here, and the tuning values. Changes you save in it apply at once."));
    }

    // ---- section chips: each one is a shortcut, never a second record of where the scroll is ----

    // A section: its title row, its well, and its chip above the page.
    private static Transform NewSection(Transform page, string title, out Transform titleRow)
    {
        // Each section is a vertical group holding its title row and its well. Callers add their
        // rows to the returned well.
        var section = FabricUI.CreateVerticalGroup(page, "Section", spacing: 6f);
        titleRow = KitParts.Row(section.transform, "Title");
        FabricUI.AddLayout(KitParts.QuietHeader(titleRow, title).gameObject, minWidth: 0f, flexibleWidth: 1f);
        var body = KitWell.Create(section.transform, "Well", 4f, 10f);

        var sec = new Section { Rect = (RectTransform)section.transform };
        // Taken before the Add below, so it equals this section's position in _sections and is
        // captured by the chip's click.
        int index = _sections.Count;
        // The chip goes straight into the chip block. WrapChips later moves it into a row, keeping
        // its local layout.
        var chip = FabricUI.CreateHorizontalGroup(_chipBlock, "Chip", spacing: 0f,
            padding: new RectOffset(FabricUI.SI(6f), FabricUI.SI(6f), 0, 0));
        sec.Chip = chip.transform;
        chip.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleCenter;
        FabricUI.AddLayout(chip, minWidth: 0f, minHeight: FabricUI.S(26f), preferredHeight: FabricUI.S(26f), flexibleWidth: 1f);
        sec.ChipFill = chip.AddComponent<Image>();
        // A rounded sprite drawn sliced, so the corners keep their size at any chip width.
        sec.ChipFill.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(4f), FabricUI.SI(12f));
        sec.ChipFill.type = Image.Type.Sliced;
        sec.ChipEdge = FabricUI.AddBorder(chip, GUIHelper.ColBorderHi, 4, 1);
        sec.ChipLabel = KitParts.Label(chip.transform, title, 13, GUIHelper.ColMuted, false);
        sec.ChipLabel.alignment = TextAnchor.MiddleCenter;
        KitParts.Clip(sec.ChipLabel);
        FabricUI.AddLayout(sec.ChipLabel.gameObject, minWidth: 0f, flexibleWidth: 1f);
        // The click only scrolls the page; the chip is lit by LightChip.
        chip.AddComponent<KitClickable>().Click = () => JumpTo(index);
        _sections.Add(sec);
        return body.transform;
    }

    // Greedy: chips go on a row until the next one no longer fits, then a new row starts.
    private static void WrapChips()
    {
        // Chips fill a 396-design-pixel line with 4-pixel gaps. Example at scale 1: widths 80, 90,
        // 100, 110 use 80+94+104+114 = 392, which fits; a fifth chip of 60 would need 456 and
        // starts a new row.
        float wrap = FabricUI.S(396f);
        float gap = FabricUI.S(4f);
        float used = 0f;
        Transform row = null;
        foreach (var sec in _sections)
        {
            // The label's preferred width plus one, rounded up, plus the chip's 6-pixel padding on
            // each side. Example: 57.3 gives ceil(58.3) = 59, and 59 + 12 = 71.
            float w = Mathf.Ceil(sec.ChipLabel.preferredWidth + 1f) + FabricUI.S(12f);
            // The first chip always opens a row, however wide it is.
            if (row == null || used + gap + w > wrap)
            {
                row = KitParts.Row(_chipBlock, "ChipRow", spacing: 4f);
                used = w;
            }
            else used += gap + w;
            sec.Chip.SetParent(row, false);
            // min and preferred are both set to w, so each chip keeps the width that the wrapping
            // counted.
            FabricUI.AddLayout(sec.Chip.gameObject, minWidth: w, preferredWidth: w, flexibleWidth: -1f);
        }
    }

    private static void JumpTo(int index)
    {
        // An index outside the list does nothing.
        if (index < 0 || index >= _sections.Count) return;
        // Rebuilds layout first so the section and content rects are current, including after a
        // rebuild or a row that changed size.
        LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)_root.transform);
        var content = _scroll.content;
        // How far the content can scroll. If it is zero or less the content fits, nothing moves,
        // but the chip is still marked as the jump target.
        float range = content.rect.height - _scroll.viewport.rect.height;
        if (range > 0f)
        {
            // The section's top edge, measured down from the top of the content.
            float far = -_sections[index].Rect.anchoredPosition.y
                - _sections[index].Rect.rect.height * (1f - _sections[index].Rect.pivot.y);
            // Stops inertia so the page does not drift away from the section it was sent to.
            _scroll.StopMovement();
            // The distance becomes a normalized position, where 1 is the top. Example: a section
            // top at 300 with a range of 1200 gives 1 − 0.25 = 0.75. Clamp sends sections that
            // cannot reach the top to the bottom.
            _scroll.verticalNormalizedPosition = 1f - Mathf.Clamp01(far / range);
        }
        _jumpChip = index;
        _jumpY = content.anchoredPosition.y;   // the scroll settles over a few frames; keep the jump until then
    }

    private static void LightChip()
    {
        // Before a build, or after Build cleared the sections, there is nothing to light.
        if (_sections.Count == 0 || _scroll == null) return;
        float scroll = _scroll.content.anchoredPosition.y;     // 0 at the top, grows as it goes down
        int lit = 0;
        // The jumped-to chip stays lit while the content is within 1 pixel of where the jump left
        // it. Any further scrolling falls back to measuring.
        if (_jumpChip >= 0 && Mathf.Abs(scroll - _jumpY) < 1f)
            lit = _jumpChip;
        else
        {
            // The jump is forgotten once the page has moved, so scrolling back to that spot later
            // lights chips by position.
            _jumpChip = -1;
            float line = scroll + FabricUI.S(8f);              // headers a few px short still count as arrived
            // Sections are in page order, so the last one whose top is at or above the line wins.
            // Example: scroll 400 gives a line of 408; with tops at 0, 250 and 600, section 1 is
            // lit.
            for (int i = 0; i < _sections.Count; i++)
            {
                var rt = _sections[i].Rect;
                float far = -rt.anchoredPosition.y - rt.rect.height * (1f - rt.pivot.y);
                if (far <= line) lit = i;
            }
            // The last sections stop short of the top: lit at the bottom, not the last one passed.
            if (_scroll.content.rect.height > _scroll.viewport.rect.height && _scroll.verticalNormalizedPosition <= 0.001f)
                lit = _sections.Count - 1;
        }
        // Repaints only when the lit chip changes, which keeps the per-frame cost to the
        // measuring.
        if (lit == _litChip) return;
        _litChip = lit;
        var color = GUIHelper.TabIdentity[7].Item1;
        for (int i = 0; i < _sections.Count; i++)
        {
            bool on = i == lit;
            var s = _sections[i];
            // The lit chip takes the tab tint's RGB at 10% alpha for its fill and 55% for its
            // edge; the others go back to the plain surface and border colours.
            s.ChipFill.color = on ? new UiColor(color.r, color.g, color.b, 0.10f) : GUIHelper.ColSurface2;
            // An edge that AddBorder did not return is skipped.
            if (s.ChipEdge != null)
                s.ChipEdge.color = on ? new UiColor(color.r, color.g, color.b, 0.55f) : GUIHelper.ColBorderHi;
            s.ChipLabel.color = on ? GUIHelper.ColText : GUIHelper.ColMuted;
        }
    }

    // ---- one control per row ----

    private static void SwitchRow(Transform parent, string section, string key,
        string label, string tip, Func<string> line = null, Func<string> lineIcon = null, string tag = null)
    {
        // Binds one bool entry. Without the entry the row is logged and skipped, so callers need
        // no check of their own.
        if (!Plugin.Config.File.TryGetEntry<bool>(section, key, out var entry)) { Missing(section, key); return; }
        var row = FabricUI.CreateHorizontalGroup(parent, key, spacing: 10f);
        FabricUI.AddLayout(row, preferredHeight: FabricUI.S(32f));
        row.AddComponent<Image>().color = UnityEngine.Color.clear;   // the click target's own surface

        var texts = FabricUI.CreateVerticalGroup(row.transform, "Texts", spacing: 2f);
        FabricUI.AddLayout(texts, minWidth: 0f, flexibleWidth: 1f);         // the texts take the free width
        var labelRow = KitParts.Row(texts.transform, "Top", spacing: 6f);
        KitParts.Clip(KitParts.Label(labelRow, label, 15, GUIHelper.ColText, false));
        if (tag != null) Tag(labelRow, tag);
        // A spacer takes the free width after the label.
        new GameObject("Spacer", typeof(RectTransform)).transform.SetParent(labelRow, false);
        // Found by its name under the label row. A tag is named "Tag", so this finds the spacer
        // just created.
        FabricUI.AddLayout(labelRow.Find("Spacer").gameObject, minWidth: 0f, flexibleWidth: 1f);

        // The value line, for rows that have one.
        Text lineText = null;
        Image icon = null;
        // Rows without a line callback get no line row, and their refresh stops after the switch.
        if (line != null)
        {
            var lineRow = KitParts.Row(texts.transform, "Line", spacing: 4f);
            // The icon starts from lineIcon's current name; the refresh swaps its sprite
            // afterwards.
            if (lineIcon != null) icon = KitParts.Icon(lineRow, lineIcon(), GUIHelper.ColFaint, 14f);
            lineText = KitParts.Label(lineRow, "", 13, GUIHelper.ColFaint, true);
            FabricUI.AddLayout(lineText.gameObject, minWidth: 0f, flexibleWidth: 1f);
        }

        // The whole row is the click target; the switch shows the row's hover.
        var sw = KitSwitch.Create(row.transform, entry.Value, on => entry.Value = on);
        // The switch's own hover is removed and the row passes its hover on, so the switch lights
        // once, wherever the pointer is in the row.
        sw.Root.GetComponent<KitClickable>().Hover = null;
        var click = row.AddComponent<KitClickable>();
        // A click anywhere on the row toggles the switch the same way a click on the switch does.
        click.Click = sw.Toggle;
        click.Hover = sw.Hover;

        if (!string.IsNullOrEmpty(tip)) KitTip.Set(row, tip);
        _refresh.Add(() =>
        {
            // Sets the switch only on a mismatch, with false, the same form as the other refresh
            // closures.
            if (sw.On != entry.Value) sw.Set(entry.Value, false);
            if (lineText == null) return;
            var text = line();
            lineText.text = text ?? "";
            // An empty or null line hides its whole line row, icon included. Example: with pull
            // tabs on, that row's line disappears.
            lineText.transform.parent.gameObject.SetActive(!string.IsNullOrEmpty(text));
            // The icon is looked up again on every refresh, so it follows its setting, for example
            // eye and eye-off.
            if (icon != null) icon.sprite = KitAssets.ButtonIcon(lineIcon());
        });
    }

    // A quiet badge beside a row's label.
    private static void Tag(Transform parent, string text)
    {
        // A bordered box with 5-pixel side padding and 11-point faint text, sitting beside the
        // label.
        var tag = FabricUI.CreateHorizontalGroup(parent, "Tag", spacing: 0f,
            padding: new RectOffset(FabricUI.SI(5f), FabricUI.SI(5f), 0, 0));
        FabricUI.AddLayout(tag, minHeight: FabricUI.S(16f));
        FabricUI.AddBorder(tag, GUIHelper.ColFaint, 3, 1);
        KitParts.Label(tag.transform, text, 11, GUIHelper.ColFaint, false);
    }

    private static void Missing(string section, string key)
    {
        // Only logs. Each caller returns afterwards, so the row is left out.
        Plugin.Logger.LogWarning($"[Settings] No config entry [{section}] {key}: its row is left out.");
    }

    // ---- keys ----

    private readonly struct KeyRow
    {
        /// <summary>
        /// Key and Section name the config entry; Label, Note and Tip are Loc keys, translated when
        /// the row is built.
        /// </summary>
        public readonly string Key, Label, Note, Tip, Section;
        /// <summary>
        /// true reads the entry as a KeyChord instead of a single KeyCode, and builds the matching
        /// capture.
        /// </summary>
        public readonly bool Chord;
        public KeyRow(string key, string label, string note = null, string tip = null, string section = "Keybinds", bool chord = false)
        { Key = key; Label = label; Note = note; Tip = tip; Section = section; Chord = chord; }
    }

    /// <summary>
    /// Every string here is a Loc key, translated at build time, so a language change only needs a
    /// rebuild. Each group's rows are laid out two to a line.
    /// </summary>
    private static readonly (string Title, string Note, KeyRow[] Rows)[] KeyGroups =
    [
        (Loc.Key("Tabs"), null, [
            new("ShowPackManager", Loc.Key("Packs"), null, TabTip),
            new("DevHubDashboard", Loc.Key("Dashboard"), null, TabTip),
            new("DevHubGraphics", Loc.Key("Graphics"), null, TabTip),
            new("DevHubText", Loc.Key("Text"), null, TabTip),
            new("DevHubVideo", Loc.Key("Video"), null, TabTip),
            new("DevHubAudio", Loc.Key("Audio"), null, TabTip),
            new("DevHubPerformance", Loc.Key("Utilities"), null, TabTip),
            new("ShowSettings", Loc.Key("Settings"), null, TabTip),
        ]),
        (Loc.Key("In the world"), null, [
            new("WorldPick", Loc.Key("World pick"),
                null, Loc.Key("Click an object in the world to open it in the Graphics tab. Press again, or right-click, to cancel")),
        ]),
        (CameraGroup, Loc.Key("in a game scene"), [
            new("CameraControlKey", Loc.Key("Camera on or off"), null,
                Loc.Key("The camera on or off. On: your movement keys move the camera, and the keyboard does not reach the game. Off: the camera is the game's again"), "Experimental", chord: true),
            new("CameraReleaseKey",
                Loc.Key("Camera control"), Loc.Key("while the camera is on"),
                Loc.Key("On: your movement keys move the camera. Off: the keyboard is the game's again, and the camera stays where it is"), "Experimental"),
            new("CameraHideKey",
                Loc.Key("Hide interface"), Loc.Key("while the camera is on"),
                Loc.Key("Takes Stitchwork's interface out of the picture, for a clean view of the game. A right click shows it again"), "Experimental", chord: true),
            new("CameraFastKey",
                Loc.Key("Faster camera"), Loc.Key("hold"),
                Loc.Key("Under camera control: hold it to move the camera faster"), "Experimental"),
            new("CameraResetKey",
                Loc.Key("Reset zoom"), Loc.Key("under camera control"),
                Loc.Key("Under camera control: the view goes back to its normal size. Left Ctrl with your up or down key zooms"), "Experimental"),
            new("CameraDepthLessKey",
                Loc.Key("Less depth"), Loc.Key("hold, while the camera is on"),
                Loc.Key("During a camera use: hold it for less depth. The far layers of the room come together"), "Experimental"),
            new("CameraDepthMoreKey",
                Loc.Key("More depth"), Loc.Key("hold, while the camera is on"),
                Loc.Key("During a camera use: hold it for more depth, up to the game's picture"), "Experimental"),
        ]),
        (Loc.Key("Animation"), Loc.Key("with an animator selected"), [
            new("AnimationControllerPauseKey", Loc.Key("Pause"),
                null, Loc.Key("Pauses the selected animation, or plays it again")),
            new("AnimationControllerFreezeKey", Loc.Key("Freeze"),
                null, Loc.Key("Holds the selected animation's object in place, or lets it go")),
            new("AnimationControllerPrevFrameKey", Loc.Key("Previous frame"),
                null, Loc.Key("One frame back in the selected animation. A playing animation pauses first")),
            new("AnimationControllerNextFrameKey", Loc.Key("Next frame"),
                null, Loc.Key("One frame on in the selected animation. A playing animation pauses first")),
            new("AnimationControllerLoopKey", Loc.Key("Loop"),
                null, Loc.Key("Loops the selected clip at 12 fps, or stops the loop. No key by default")),
        ]),
        (Loc.Key("Dumping"), null, [
            new("FullDumpKey", Loc.Key("Full dump"), Loc.Key("hold"),
                Loc.Key("Hold it for 1.5 seconds to start the full dump. It works only with sprite dumping on, from a game in progress")),
            new("FullDumpCancelKey", Loc.Key("Cancel a dump"), Loc.Key("hold"),
                Loc.Key("Hold it for about a second to stop a running full dump. The progress is kept")),
        ]),
    ];

    private static void BuildKeys(Transform page)
    {
        // The title row returned here holds the Defaults button beside the section header.
        var body = NewSection(page, Loc.T("Keys"), out var titleRow);
        // A local list shared by the Defaults closure and the refresh closure, so both reach
        // exactly this build's captures.
        var captures = new List<KitKeyCapture>();

        // Created with no action: the reset runs through the armed action below.
        var defaults = KitButton.Create(titleRow, "Defaults", Loc.T("Defaults"), null,
            variant: KitVariant.Ghost, size: KitSize.Small);
        // Armed with a prompt label and 3f, so a click first asks for a second click before the
        // reset runs.
        defaults.Arm(Loc.T("Click again to reset"), 3f,
            () =>
            {
                KitKeyCapture.Cancel();      // a capture in progress must not survive its own reset
                foreach (var capture in captures) capture.ResetToDefault();
            });

        foreach (var (title, note, rows) in KeyGroups)
        {
            // The camera group is matched by its key string and left out when GameBridge.IsHK1 is
            // true.
            if (title == CameraGroup && GameBridge.IsHK1) continue;   // no camera control in Hollow Knight
            var heading = KitParts.Row(body, "Group", spacing: 6f);
            KitParts.Label(heading, Loc.T(title), 13, GUIHelper.ColMuted, false).fontStyle = FontStyle.Bold;
            if (note != null) KitParts.Label(heading, Loc.T(note), 12, GUIHelper.ColFaint, false);
            // Rows go two to a line. Example: five animation rows make pairs (0,1), (2,3) and (4,
            // empty).
            for (int i = 0; i < rows.Length; i += 2)
            {
                // Two shortcuts on a pair; the gutter between them is the space, and it is part
                // of every row: a lone action keeps the space its partner would have had.
                var pair = FabricUI.CreateHorizontalGroup(body, "Pair", spacing: 16f);
                pair.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = true;
                // Each pair is a fixed-height line, so the two cells line up across the whole
                // group.
                FabricUI.AddLayout(pair, preferredHeight: FabricUI.S(34f));
                for (int j = i; j < i + 2; j++)
                {
                    var cell = FabricUI.CreateHorizontalGroup(pair.transform, "Cell", spacing: 8f);
                    // Both cells have a preferred width of 0 and flex 1, so they split the pair
                    // evenly whatever they hold.
                    FabricUI.AddLayout(cell, minWidth: 0f, preferredWidth: 0f, flexibleWidth: 1f);
                    // The empty cell is still created, which keeps a lone shortcut at half width.
                    if (j >= rows.Length) continue;
                    var capture = KeyCell(cell.transform, pair.transform, body, rows[j]);
                    // A row whose entry is absent returns null and is kept out of the reset and
                    // the repaint.
                    if (capture != null) captures.Add(capture);
                }
            }
        }
        // The captures repaint on every refresh, so a changed config shows.
        _refresh.Add(() => { foreach (var c in captures) if (c != null) c.Repaint(); });
    }

    // The row's text, then the capture; null when the entry is not where it was expected.
    private static KitKeyCapture KeyCell(Transform cell, Transform pair, Transform well, KeyRow row)
    {
        // Only one of the two is filled, as row.Chord chooses; the other stays null.
        ConfigEntry<KeyCode> single = null;
        ConfigEntry<KeyChord> chord = null;
        // Looks up the entry under its own section, for example "Experimental" for the camera
        // keys. If it is absent the cell keeps only its empty layout.
        if (!(row.Chord
            ? Plugin.Config.File.TryGetEntry(row.Section, row.Key, out chord)
            : Plugin.Config.File.TryGetEntry(row.Section, row.Key, out single)))
        { Missing(row.Section, row.Key); return null; }
        var texts = FabricUI.CreateVerticalGroup(cell, "Texts", spacing: 0f);
        FabricUI.AddLayout(texts, minWidth: 0f, flexibleWidth: 1f);
        if (row.Tip != null)
        {
            // The texts are the hit target for the tip.
            texts.AddComponent<Image>().color = UnityEngine.Color.clear;
            // The tip's {0} is filled with the translated label, which is how TabTip names its
            // tab.
            KitTip.Set(texts,
                string.Format(Loc.T(row.Tip), Loc.T(row.Label)));
        }
        // The label is clipped so a long translation does not push the capture out of the cell.
        KitParts.Clip(KitParts.Label(texts.transform, Loc.T(row.Label), 14, GUIHelper.ColText, false));
        if (row.Note != null) KitParts.Label(texts.transform, Loc.T(row.Note), 12, GUIHelper.ColFaint, false);
        // The capture gets the cell, the pair and the well alongside the entry and the label.
        // GameKeys.Describe is passed to it for either kind of entry.
        return row.Chord
            ? KitKeyCapture.Create(cell, pair, well, chord, Loc.T(row.Label), GameKeys.Describe)
            : KitKeyCapture.Create(cell, pair, well, single, Loc.T(row.Label), GameKeys.Describe);
    }
}
