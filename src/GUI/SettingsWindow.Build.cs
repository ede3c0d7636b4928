/*
 * Builds, shows and keeps up to date a single static settings panel. Build creates a KitPanel, a
 * chip block that stays in view, and a scrolling page of six sections in a fixed order. Each
 * section registers a chip, and each row registers a closure in _refresh that reads its config
 * entry back into the control. Rows write their entries when changed. The config file's
 * SettingChanged sets _dirty, and the next Tick runs Refresh. Tick also rebuilds the whole panel
 * in place when the language generation or the interface scale it was built with has changed. On
 * every other call it relights the chip for the section at the top of the page.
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

namespace Stitchwork.GUI
{
    /// <summary>
    /// The settings panel: six chips you jump between, and every setting
    /// in the page below them. Every row holds its config entry and
    /// writes it at once; the page follows the file.
    /// </summary>
    public static partial class SettingsWindow
    {
        /// <summary>
        /// The panel size in unscaled units. HomeSlot also uses WinW to place the panel one margin
        /// from the stage's right edge.
        /// </summary>
        private const float WinW = 440, WinH = 880;

        /// <summary>
        /// The Loc.Generation the panel was built under. Together with _builtScale it feeds Stale,
        /// which forces a rebuild.
        /// </summary>
        private static int _builtLocGen = -1;
        private static KitPanel _panel;
        private static GameObject _root;
        private static ScrollRect _scroll;
        private static Transform _chipBlock;
        /// <summary>
        /// The closures that Refresh runs. Build clears this list before it builds, so each closure
        /// belongs to the current panel's controls.
        /// </summary>
        private static readonly List<System.Action> _refresh = new List<System.Action>();
        /// <summary>
        /// Page order. A section's index here is also the index of its chip, which JumpTo and
        /// LightChip use.
        /// </summary>
        private static readonly List<Section> _sections = new List<Section>();
        private static float _builtScale;
        /// <summary>
        /// The chip painted as lit, or -1. Build resets it so that the first LightChip after a
        /// build paints every chip.
        /// </summary>
        private static int _litChip = -1;
        /// <summary>
        /// The chip last jumped to, and the content y it left the page at. LightChip keeps that
        /// chip lit only while the page stays within 1 unit of _jumpY.
        /// </summary>
        private static int _jumpChip = -1;
        private static float _jumpY;
        /// <summary>
        /// Set by SettingChanged and by CommitPacksFolder, and cleared by Refresh.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// The config file outlives the panel, so the handler is added only once, however many
        /// rebuilds happen.
        /// </summary>
        private static bool _subscribed;
        /// <summary>
        /// The message under the packs folder. Build does not clear it, so it survives a rebuild.
        /// </summary>
        private static string _folderNote;

        /// <summary>
        /// What LightChip and JumpTo need for one section: its block on the page, and the chip's
        /// root, fill, border and label.
        /// </summary>
        private sealed class Section
        {
            public RectTransform Rect;
            public Transform Chip;
            public Image ChipFill;
            public Image ChipEdge;
            public Text ChipLabel;
        }

        /// <summary>
        /// Scale is a float, so it is compared with Mathf.Approximately instead of ==.
        /// </summary>
        private static bool Stale => _builtLocGen != Loc.Generation
            || !Mathf.Approximately(_builtScale, GUIHelper.Scale);

        public static bool IsVisible => _root != null && _root.activeSelf;

        /// <summary>The panel that has the surface, when this window is the one.</summary>
        internal static KitPanel ShownPanel => IsVisible && _panel != null ? _panel : null;

        /// <summary>
        /// Its dock corner: one margin from the right edge of the stage.
        /// </summary>
        private static UnityEngine.Vector2 HomeSlot() => new UnityEngine.Vector2(KitDock.StageW - 20f - WinW, 160f);

        /// <summary>
        /// A toggle the settings button uses: a rolled window unrolls
        /// instead of hiding, the same way a pulled tab returns.
        /// </summary>
        public static void Toggle()
        {
            // When the panel is rolled up, a toggle unrolls it and does not hide it.
            if (IsVisible && _panel != null && _panel.Rolled) { _panel.Unroll(); return; }
            if (IsVisible) Hide(); else Show();
        }

        public static void Show()
        {
            UiDiagnostics.Note("Settings show");
            // A panel built under an old language or scale is thrown away here. The new one opens
            // at its home slot, because Build sets that position.
            if (_root != null && Stale) Discard();
            if (_root == null) Build();
            _root.SetActive(true);
            // Controls show the config's current values before the first frame.
            Refresh();
        }

        public static void Hide()
        {
            if (!IsVisible) return;
            UiDiagnostics.Note("Settings hide");
            // A capture left listening while hidden could bind a key the user cannot see being
            // captured.
            KitKeyCapture.Cancel();
            _root.SetActive(false);
        }

        // --- Build ---

        /// <summary>
        /// A change of language or interface scale is a different panel.
        /// It is rebuilt where it stands, at the same place in the page,
        /// and shown.
        /// </summary>
        private static void RebuildInPlace()
        {
            // anchoredPosition is in scaled units, so it is multiplied by the new scale over the
            // old one. A panel at x 600 built at scale 1 moves to x 900 at scale 1.5, which keeps
            // the same spot on screen.
            var pos = _root.transform.GetComponent<RectTransform>().anchoredPosition
                      * (GUIHelper.Scale / _builtScale);
            // With no scroll view, the page is taken as being at the top, which is 1 in normalized
            // terms.
            float page = _scroll != null ? _scroll.verticalNormalizedPosition : 1f;
            Discard();
            Build();
            _root.transform.GetComponent<RectTransform>().anchoredPosition = pos;
            _root.SetActive(true);
            // Before the page is set: a group's own rebuild puts it back at
            // the top, so anything read from the fresh layout is stale.
            LayoutRebuilder.ForceRebuildLayoutImmediate(
                (RectTransform)_root.transform);
            _scroll.verticalNormalizedPosition = page;
            Refresh();
        }

        private static void Discard()
        {
            // The captures are about to be destroyed, so any one of them that is listening is
            // stopped first. Destroy only takes effect at the end of the frame, so
            // SetActive(false) hides the old panel at once.
            KitKeyCapture.Cancel();
            _root.SetActive(false);
            UnityEngine.Object.Destroy(_root);
            _root = null;
            _panel = null;
        }

        internal static void Tick()
        {
            // RebuildInPlace ends with its own Refresh, so nothing else runs this frame.
            if (Stale) { RebuildInPlace(); return; }
            if (_dirty) Refresh();
            LightChip();
            KitKeyCapture.Tick();
        }

        private static void Refresh()
        {
            // Cleared before the closures run, so that a config write made during this refresh
            // marks the page for the next one.
            _dirty = false;
            foreach (var fn in _refresh) fn();
        }

        private static void Build()
        {
            if (!_subscribed)
            {
                // Every setting change in the file marks the page dirty, whether it came from this
                // panel, from another part of the plugin or from the file itself.
                Plugin.Config.File.SettingChanged += (_, _) => _dirty = true;
                _subscribed = true;
            }
            // The generation and scale are recorded first, so Stale is false for the panel being
            // built.
            _builtLocGen = Loc.Generation;
            _builtScale = GUIHelper.Scale;
            // Both lists are refilled by the section builders below.
            _refresh.Clear();
            _sections.Clear();
            _litChip = -1;
            _jumpChip = -1;

            // The 7 given here matches the TabIdentity index LightChip reads for its accent
            // colour.
            _panel = KitPanel.Create("SettingsWindow", Loc.T("Settings"), 7, new Vector2(WinW, WinH));
            _panel.AddCloseButton(Hide, Loc.T("Close"));
            _root = _panel.gameObject;
            var win = _root.transform.GetComponent<RectTransform>();
            // HomeSlot's y is measured down from the top edge, so it is negated here and both
            // coordinates are scaled.
            win.anchoredPosition = new Vector2(FabricUI.S(HomeSlot().x), -FabricUI.S(HomeSlot().y));
            var drag = _panel.Dragger;
            // Home is the delegate itself, not a fixed point, so the dragger can read a fresh slot
            // if StageW changes.
            drag.Home = HomeSlot;
            drag.HomeEdge = DockEdge.R;
            drag.Edge = DockEdge.R;
            _root.AddComponent<SettingsDriver>();

            var content = _panel.Content;
            var body = content.gameObject.AddComponent<KitColumnLayout>();
            body.spacing = FabricUI.S(12); body.childControlWidth = body.childControlHeight = true;
            body.childForceExpandWidth = true; body.childForceExpandHeight = false;

            // The chips live outside the scroller, so they stay in view.
            _chipBlock = FabricUI.CreateVerticalGroup(content, "Chips", 4f).transform;

            var page = FabricUI.CreateScrollView(content, "Page");
            FabricUI.AddLayout(page, -1, FabricUI.S(240), -1, FabricUI.S(120), -1, 1);
            _scroll = page.GetComponent<ScrollRect>();
            var pageContent = _scroll.content;
            pageContent.GetComponent<VerticalLayoutGroup>().spacing = FabricUI.S(18);

            // This call order is the order of the page's sections and of the chips. NewSection
            // appends to _sections, so the first section built gets index 0.
            BuildGeneral(pageContent);
            BuildFolders(pageContent);
            BuildKeys(pageContent);
            BuildRendering(pageContent);
            BuildVideo(pageContent);
            BuildAdvanced(pageContent);

            // Runs after every section exists, because wrapping needs every chip's title width.
            WrapChips();
            // The foot is added to the panel content after the page, so it sits below the scroller
            // and stays in view.
            BuildFoot(content);
        }

        private static void BuildGeneral(Transform page)
        {
            var section = NewSection(page, Loc.T("General"), out _);

            // Language, at the top of General. Its whole label is its
            // translation; the fallback rides after, so a Chinese user who
            // cannot read English is not stuck.
            var row = FabricUI.CreateHorizontalGroup(section, "Language", 10f);
            FabricUI.AddLayout(row, -1, -1, -1, FabricUI.S(32), -1, -1);
            var nameLine = KitParts.Row(row.transform, "Name", 6f);
            FabricUI.AddLayout(nameLine.gameObject, 0f, -1, -1, -1, 1f, -1);
            KitParts.Icon(nameLine, "language", GUIHelper.ColMuted, 16f);
            string langLabel = Loc.T("Language");
            // The suffix is added unless the active language code is "zh".
            if (Loc.ActiveCode != "zh") langLabel += " · 语言";
            var nameText = KitParts.Label(nameLine, langLabel, 15, GUIHelper.ColText, false);
            KitParts.Clip(nameText);
            FabricUI.AddLayout(nameText.gameObject, 0f, -1, -1, -1, 1f, -1);
            // Declared first: the lambda that opens the list reads it.
            KitPick langPick = null;
            // The drop list is tied to the "settings-language" id, placed by the pick's rect
            // within the panel content, and filled by FillLanguages when it opens.
            langPick = KitPick.Create(row.transform, "LanguagePick", LanguageLabel(),
                () => KitDropList.Toggle("settings-language", langPick.Rect, _panel.Content,
                    FillLanguages),
                Loc.T("Stitchwork's own interface. Asset names, file paths and log lines stay English."));
            // Shows the current choice again after the config changes, including a change made in
            // the file.
            _refresh.Add(() => { langPick.Label.text = LanguageLabel(); });

            FabricUI.CreateSeparator(section, "Separator");

            // When pull tabs are on, the line function returns null, and SwitchRow then hides the
            // line row. When they are off, the line names the key that opens Settings.
            SwitchRow(section, "GUI", "PullTabs", Loc.T("Pull tabs"),
                Loc.T("Tabs on the top edge: move the cursor to the edge to show them. The keys work either way."),
                () => Plugin.Config.PullTabs ? null : string.Format(Loc.T("The keys still open everything; Settings is {0}."), KitKeys.Name(Plugin.Config.ShowSettingsKey)));
            SwitchRow(section, "GUI", "CreatorTabs", Loc.T("Creator tools"),
                Loc.T("The creator tabs (Overview, Graphics, Text, Video, Audio and Utilities) and their setup choices. Off: Stitchwork is set for playing with packs. Packs and Settings always show; the keys work either way."));
            SwitchRow(section, "GUI", "ReducedMotion", Loc.T("Reduced motion"),
                Loc.T("Tabs and panels move at once, without animation."));
            // The badge row's line text and its icon name both follow StatusBadgeAutoHide, and the
            // refresh recomputes them.
            SwitchRow(section, "GUI", "ShowStatusOverlay", Loc.T("Status badge"),
                Loc.T("The badge in the bottom-left corner: the active packs, and what they cover. Click it to open Packs."),
                () => Plugin.Config.StatusBadgeAutoHide
                    ? Loc.T("Hides until the cursor comes near · its eye sets this")
                    : Loc.T("Always shown · its eye sets this"),
                () => Plugin.Config.StatusBadgeAutoHide ? "eye-off" : "eye");
            // Whether the bridge is installed is checked only when the panel is built.
            if (UnityExplorerBridge.Installed)
                SwitchRow(section, "GUI", "GiveWayToUnityExplorer",
                    string.Format(Loc.T("Step aside for {0}"), UnityExplorerBridge.Name),
                    string.Format(Loc.T("While {0}'s menu shows, Stitchwork's panels close and its keys open nothing. Off: both can be open, but Stitchwork's text fields cannot type while that menu shows."), UnityExplorerBridge.Name));

            FabricUI.CreateSeparator(section, "Separator");

            // The focused lever runs from 0.1, and its reset value is 1. The unfocused lever below
            // also starts at 0.1 but resets to 0.55.
            OpacityLever(section, Loc.T("Focused panel"), Loc.T("Default · 1.00"),
                Loc.T("The frame and page of the panel in use: the cursor is over it, it moves, or a field in it is selected. Text and controls keep theirs."), 0.1f, 1f,
                () => Plugin.Config.PanelOpacityFocused,
                v => KitPanel.FocusedDrag = v, "PanelOpacityFocused");
            OpacityLever(section, Loc.T("Unfocused panel"), Loc.T("Default · 0.55"),
                Loc.T("The frame and page of every other panel. Lower shows more of the game behind them; text and controls keep theirs."), 0.1f, 0.55f,
                () => Plugin.Config.PanelOpacityUnfocused,
                v => KitPanel.UnfocusedDrag = v, "PanelOpacityUnfocused");
            // Glass runs from 0, and its reset value is 0.
            OpacityLever(section, Loc.T("Panel glass"), Loc.T("Default · off"),
                Loc.T("Blurs the game behind see-through panels, so their text reads over a busy room. 0 is off and costs nothing. It shows only where a panel is see-through: lower the two values above."),
                0f, 0f,
                () => Plugin.Config.PanelGlass,
                v => KitGlass.StrengthDrag = v, "PanelGlass");
        }

        /// <summary>
        /// A panel lever: the drag goes to the panels as it moves, the
        /// entry waits for the release so the same config file is not
        /// rewritten a hundred times a drag.
        /// </summary>
        private static void OpacityLever(Transform well, string label, string resetLabel, string tip,
            float min, float neutral, Func<float> saved, Action<float> drag, string key)
        {
            // A missing float entry is logged, and the lever is not built.
            if (!Plugin.Config.File.TryGetEntry<float>("GUI", key, out var entry)) { Missing("GUI", key); return; }
            // Named, so the tip shows on its label too, not only the track.
            var lever = KitLever.Create(well).Inline(label);
            // The lever's name text is made a raycast target so that KitTip can react to the
            // pointer on it.
            lever.Name.raycastTarget = true;
            KitTip.Set(lever.Name.gameObject, tip);
            // The range runs from min to 1, and neutral is the value that resetLabel names.
            lever.Configure(min, 1f, neutral, resetLabel, tip);
            lever.Set(saved(), false);
            lever.Changed = drag;
            // Only the release writes the config entry, and so raises SettingChanged. After that,
            // drag is called with NaN rather than a value.
            lever.Released = () => { entry.Value = lever.Value; drag(float.NaN); };
            // If the entry is changed elsewhere, for example in the file, the next refresh moves
            // the lever to match.
            _refresh.Add(() => lever.Set(saved(), false));
        }

        private static string LanguageLabel()
        {
            // A null setting counts as "auto". The code is lowercased so that "AUTO" matches.
            string code = (Plugin.Config.UILanguage ?? "auto").ToLowerInvariant();
            // "auto" shows "Follow the game" plus the native name of the language Loc is actually
            // using. Any other code shows only its own native name.
            return code == "auto"
                ? Loc.T("Follow the game") + " · " + Loc.NativeName(Loc.ActiveCode)
                : Loc.NativeName(code);
        }

        /// <summary>The installed languages, one entry each.</summary>
        private static void FillLanguages()
        {
            string mine = (Plugin.Config.UILanguage ?? "auto").ToLowerInvariant();
            foreach (string code in Loc.DiscoverLanguages())
            {
                // Each lambda keeps its own copy of the code, and it sets UILanguage to that code
                // when its item is chosen.
                string c = code;
                // The arguments are the item's label, its second text, whether it is the current
                // choice (compared without case), and what choosing it does.
                KitDropList.Item(
                    c == "auto" ? Loc.T("Follow the game") : Loc.NativeName(c),
                    c == "auto" ? Loc.NativeName(Loc.ActiveCode) : c,
                    string.Equals(mine, c, StringComparison.OrdinalIgnoreCase),
                    () => Plugin.Config.UILanguage = c);
            }
        }

        /// <summary>The folders a pack is found in: the global folder.</summary>
        private static void BuildFolders(Transform page)
        {
            var section = NewSection(page, Loc.T("Folders"), out _);
            // Without the GlobalPacksPath entry, the section keeps only its header.
            if (!Plugin.Config.File.TryGetEntry<string>("Packs", "GlobalPacksPath", out var entry))
            { Missing("Packs", "GlobalPacksPath"); return; }

            var head = FabricUI.CreateVerticalGroup(section, "GlobalPacks", 2f);
            KitParts.Label(head.transform, Loc.T("Global packs folder"), 15, GUIHelper.ColText, true);
            KitParts.Label(head.transform, Loc.T("Read beside the mod manager's packs. Every profile shares it."), 13, GUIHelper.ColFaint, true);

            var field = KitParts.Field(section, "GlobalPacksPath", "", "");
            // The field shows ShownPacksPath, which is the default path plus a "(default)" suffix
            // when the entry is empty. Comparing with that text means that leaving the field
            // unchanged never commits the suffixed label as a path.
            field.onEndEdit.AddListener(text =>
            { if (text != ShownPacksPath(entry.Value)) CommitPacksFolder(entry, text); });

            var row = KitParts.Row(section, "Buttons", 8f);
            KitButton.Create(row, "Browse", Loc.T("Browse…"),
                () =>
                {
                    // Only a picked folder commits. Cancelling the dialog changes nothing.
                    if (NativeFileDialog.TryPickFolder(Loc.T("Global packs folder"), out string chosen) == NativeFileDialog.Result.Picked)
                        CommitPacksFolder(entry, chosen);
                }, size: KitSize.Small);
            KitButton.Create(row, "Open", "", () =>
            {
                // Created first where it can be; otherwise the nearest
                // folder that exists opens.
                try { Directory.CreateDirectory(PackLayout.GlobalPacksRoot); }
                catch (Exception e) when (e is UnauthorizedAccessException or IOException)
                { Plugin.Logger.LogWarning("[Settings] Cannot create the global packs folder: " + e.Message); }
                // Opens the deepest part of the path that exists, which is the folder itself when
                // creating it worked.
                IOUtil.OpenDeepestExisting(PackLayout.GlobalPacksRoot);
            }, KitVariant.Ghost, KitSize.Small, "folder", Loc.T("Opens the folder"));
            // An empty path tells CommitPacksFolder to go back to the default.
            var reset = KitButton.Create(row, "UseDefault", Loc.T("Use the default"),
                () => CommitPacksFolder(entry, ""), KitVariant.Ghost, KitSize.Small);

            // Empty until a commit writes _folderNote. The refresh hides it while the note is
            // empty.
            var note = KitParts.Label(section, "", 13, GUIHelper.ColFaint, true);

            var pointer = KitParts.Row(section, "Pointer", 8f);
            var hint = KitParts.Label(pointer, Loc.T("The working folder and the image editor are in Overview."), 13, GUIHelper.ColFaint, true);
            FabricUI.AddLayout(hint.gameObject, 0f, -1, -1, -1, 1f, -1);
            // Opens DevHub at index 0. The refresh shows this button only when CreatorTabs is on.
            var open = KitButton.Create(pointer, "OpenDashboard", Loc.T("Open"),
                () => DevHub.OpenAt(0), KitVariant.Ghost, KitSize.Small);

            _refresh.Add(() =>
            {
                // The text is not overwritten while the user is typing in the field.
                if (!field.isFocused) field.text = ShownPacksPath(entry.Value);
                // The reset is enabled only while a custom folder is stored.
                reset.Interactable = !string.IsNullOrWhiteSpace(entry.Value);
                note.text = _folderNote ?? "";
                note.gameObject.SetActive(!string.IsNullOrEmpty(_folderNote));
                open.gameObject.SetActive(Plugin.Config.CreatorTabs);
            });
        }

        /// <summary>What the field shows: the folder, or the default one.</summary>
        private static string ShownPacksPath(string cfg)
        {
            // A stored path is shown trimmed. An empty or blank one shows the default folder with
            // the "(default)" suffix.
            if (!string.IsNullOrWhiteSpace(cfg)) return cfg.Trim();
            return PackLayout.DefaultGlobalPacksRoot + "  " + Loc.T("(default)");
        }

        /// <summary>
        /// Sets the global packs folder, rescans, and reloads every pack.
        /// An empty <paramref name="path"/> goes back to the default folder.
        /// One that does not exist is not written: the config would point at
        /// nowhere, and the page with it.
        /// </summary>
        private static void CommitPacksFolder(ConfigEntry<string> entry, string path)
        {
            // A null path is treated as empty, and surrounding spaces are removed.
            path = (path ?? "").Trim();
            // A path that resolves to the default folder is stored as empty. "C:\Packs\" against a
            // default of "c:\packs" matches, because both are made full paths, stripped of
            // trailing separators and compared without case.
            if (path.Length > 0 && string.Equals(
                    Path.GetFullPath(path).TrimEnd('\\', '/'),
                    Path.GetFullPath(PackLayout.DefaultGlobalPacksRoot).TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase))
                path = "";

            // A folder that does not exist is only reported in the note. The entry keeps its old
            // value.
            if (path.Length > 0 && !Directory.Exists(path))
            {
                _folderNote = string.Format(Loc.T("Not found: {0}"), path);
                _dirty = true;
                return;
            }
            // Nothing to write, but the page is refreshed, so the field shows the stored value
            // again.
            if (string.Equals(path, (entry.Value ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            { _dirty = true; return; }
            // While a scene traversal runs, the folder is not changed, and the note says why.
            if (SceneTraverser.IsTraversing)
            {
                _folderNote = Loc.T("A full dump is running. Change the folder when it ends.");
                _dirty = true;
                return;
            }

            // The order is: the entry is written first, then the staged packs are rescanned
            // quietly, then every pack is reloaded.
            entry.Value = path;
            CanvasPackManager.RescanStaged(announce: false);
            PackManager.ReloadAll("global packs folder");
            _folderNote = path.Length == 0
                ? Loc.T("Packs reloaded from the default folder. Staged changes are kept.")
                : Loc.T("Packs reloaded from the new folder. Staged changes are kept.");
            // The note names how many folders the reload skipped, and the log names them.
            if (PackManager.SkippedFolders > 0)
                _folderNote += " " + string.Format(
                    Loc.T("{0} folders in it could not be read and were skipped; the log names them."),
                    PackManager.SkippedFolders);
            // Logs the root that PackLayout resolves, which may differ from the typed text.
            Plugin.Logger.LogInfo("[Settings] Global packs folder: " + PackLayout.GlobalPacksRoot);
            _dirty = true;
        }

        private static void BuildRendering(Transform page)
        {
            var section = NewSection(page, Loc.T("Rendering"), out _);

            // These rows have no line and no tag, only a label, a tip and a switch.
            SwitchRow(section, "Rendering", "CleanSpriteEdges", Loc.T("Clean sprite edges (CSP fix)"),
                Loc.T("Transparent pixels take the colour of their visible neighbours, so edges saved as white (as Clip Studio Paint does) show no light specks."));
            SwitchRow(section, "Rendering", "SeeThroughForeground", Loc.T("See-through foreground"),
                Loc.T("Near Hornet, the scene art in front of her fades, so she shows through it. Fog, haze, light and particles stay. Costs some frame rate."));
            SwitchRow(section, "Fonts", "FontFallbackEnabled", Loc.T("Fallback fonts"),
                Loc.T("Adds the fonts in Fonts/_fallback/ for characters the game's fonts lack, so no boxes show. The game's fonts stay."));
            SwitchRow(section, "Fonts", "FontReplaceEnabled", Loc.T("Pack fonts"),
                Loc.T("A pack's Fonts/<language>/ folder replaces the game's font for that language."));
            SwitchRow(section, "Rendering", "EnableApplique", Loc.T("Appliqué"),
                Loc.T("Per-clip sprites from Sprites/<collection>/Clips/<clip>/. Off: every clip shows the shared art."));
        }

        private static void BuildVideo(Transform page)
        {
            var section = NewSection(page, Loc.T("Video"), out _);

            // Three bool entries from the "Video" config section, shown as switches.
            SwitchRow(section, "Video", "VideoSkipFrameOnDrop", Loc.T("Drop frames to stay in sync"),
                Loc.T("When the frame rate dips, a cinematic skips a frame instead of slowing down, so its audio does not chop. Every cinematic, replaced or not."));
            SwitchRow(section, "Video", "VideoSkipColorGrading", Loc.T("Show replaced videos as made"),
                Loc.T("Skips the game's colour grading over your replacement videos. The game's own cinematics keep it."));
            SwitchRow(section, "Video", "VideoAudioDirect", Loc.T("Direct audio output"),
                Loc.T("Replacement videos only. Try it if they still chop; some systems play no audio this way."));
        }

        /// <summary>
        /// LogOutput.log in the BepInEx root folder, used by both log buttons below.
        /// </summary>
        private static string LogPath => Path.Combine(Paths.BepInExRootPath, "LogOutput.log");

        private static void BuildAdvanced(Transform page)
        {
            var section = NewSection(page, Loc.T("Advanced"), out _);

            // The log row: two lines of text on the left, and the Open log and Show in folder
            // buttons on the right.
            var logRow = FabricUI.CreateHorizontalGroup(section, "LogFile", 8f);
            FabricUI.AddLayout(logRow, -1, -1, -1, FabricUI.S(36), -1, -1);
            var logTexts = FabricUI.CreateVerticalGroup(logRow.transform, "Texts", 2f);
            FabricUI.AddLayout(logTexts, 0f, -1, -1, -1, 1f, -1);
            KitParts.Label(logTexts.transform, Loc.T("Log file"), 15, GUIHelper.ColText, false);
            KitParts.Label(logTexts.transform, Loc.T("LogOutput.log, for bug reports"), 13, GUIHelper.ColFaint, true);
            KitTip.Set(logRow, Loc.T("BepInEx's log: LogOutput.log in the BepInEx folder. Send it with a bug report."));
            KitButton.Create(logRow.transform, "OpenLog", Loc.T("Open log"),
                () => IOUtil.OpenPath(LogPath), KitVariant.Ghost, KitSize.Small,
                tip: Loc.T("Opens LogOutput.log in your text editor"));
            KitButton.Create(logRow.transform, "ShowLog", Loc.T("Show in folder"),
                () => IOUtil.RevealPath(LogPath), size: KitSize.Small, icon: "folder",
                tip: Loc.T("Opens the BepInEx folder with LogOutput.log selected, ready to drag into a message"));

            // This line function always returns text, so the line is always shown.
            SwitchRow(section, "Logging", "VerboseLogging", Loc.T("Verbose logging"),
                Loc.T("Routine diagnostics (memory, reloads, sprite detail) go to the log at info level, where BepInEx shows them."),
                () => Loc.T("More detail in the log file"));
            SwitchRow(section, "Packs", "ApplyReloadsScene", Loc.T("Reload the room on Apply"),
                Loc.T("In a game, Apply also reloads the room: a fade, and Hornet returns to its entrance. This is the safer choice. Off: packs change in place, as a pack condition does. If something looks wrong after an Apply, turn it back on."));
            // Both rows below build nothing if their config entry is missing.
            ApplyProgressRow(section);

            // The toll row is built only when GameBridge.IsHK1 is false.
            if (!GameBridge.IsHK1) TollRow(section);
        }

        /// <summary>
        /// A segmented choice with a caption line under its label, the
        /// same weight as a switch row. Returns the segmented, and the
        /// caption, for the refresh to keep up.
        /// </summary>
        private static KitSegmented ChoiceRow(Transform parent, string name, string label, string tag,
            string[] options, int selected, Action<int> pick, string tip, out Text line)
        {
            var row = FabricUI.CreateHorizontalGroup(parent, name, 10f);
            FabricUI.AddLayout(row, -1, -1, -1, FabricUI.S(32), -1, -1);
            // A clear image makes the whole row a raycast target, so its tip shows anywhere on the
            // row.
            row.AddComponent<Image>().color = Color.clear;

            var texts = FabricUI.CreateVerticalGroup(row.transform, "Texts", 2f);
            FabricUI.AddLayout(texts, 0f, -1, -1, -1, 1f, -1);
            var top = KitParts.Row(texts.transform, "Top", 6f);
            KitParts.Clip(KitParts.Label(top, label, 15, GUIHelper.ColText, false));
            if (tag != null) Tag(top, tag);
            // The spacer pushes any later items in the top row to the right.
            KitParts.Spacer(top);
            var lineRow = KitParts.Row(texts.transform, "Line", 4f);
            // Starts empty. The caller's refresh closure sets it through the out parameter.
            line = KitParts.Label(lineRow, "", 13, GUIHelper.ColFaint, true);
            FabricUI.AddLayout(line.gameObject, 0f, -1, -1, -1, 1f, -1);

            var segmented = KitSegmented.Create(row.transform, options, selected, pick);
            // The segmented control keeps its natural width, with a flexible width of 0, and the
            // texts take the rest of the row.
            FabricUI.AddLayout(segmented.Root, segmented.NaturalWidth, -1, segmented.NaturalWidth, -1f, 0f, -1);
            KitTip.Set(row, tip);
            return segmented;
        }

        /// <summary>How a pack apply shows its progress.</summary>
        private static void ApplyProgressRow(Transform parent)
        {
            // The enum value is cast to an int and used as the option index, so the order of the
            // option array must match the enum's values.
            if (!Plugin.Config.File.TryGetEntry<ApplyProgressStyle>(
                    "Experimental", "ApplyProgress", out var entry))
            { Missing("Experimental", "ApplyProgress"); return; }

            var seg = ChoiceRow(parent, "ApplyProgress",
                Loc.T("Apply progress"), null,
                new[] { Loc.T("Plate"), Loc.T("Line") }, (int)entry.Value,
                i => entry.Value = (ApplyProgressStyle)i,
                Loc.T("How a pack apply shows its progress. Plate: a plate with the file count when the apply takes longer than 1 s, then a message. Line: a thin line along the bottom edge of the screen, then APPLY COMPLETE. Other jobs always show their plate."),
                out var line);
            _refresh.Add(() =>
            {
                // The control is moved only when it disagrees with the entry, for example after
                // the file was edited.
                if (seg.Selected != (int)entry.Value) seg.Select((int)entry.Value);
                line.text = entry.Value == ApplyProgressStyle.Line
                    ? Loc.T("A thin line on the bottom edge")
                    : Loc.T("A plate with the file count, after 1 s");
            });
        }

        /// <summary>
        /// The rosary toll on an image's Edit: off, on April 1, or always.
        /// The line names the day as well as the choice, so it tells you
        /// what Edit costs today.
        /// </summary>
        private static void TollRow(Transform parent)
        {
            // Three options, cast straight to RosaryTollMode, so value 0 is Off and the code below
            // treats 0 as free.
            if (!Plugin.Config.File.TryGetEntry<RosaryTollMode>("Fun", "RosaryToll", out var entry))
            { Missing("Fun", "RosaryToll"); return; }

            var seg = ChoiceRow(parent, "RosaryToll",
                Loc.T("Rosary toll"), Loc.T("April Fools"),
                new[] { Loc.T("Off"), Loc.T("April 1"), Loc.T("Always") }, (int)entry.Value,
                i => entry.Value = (RosaryTollMode)i,
                string.Format(Loc.T("An image's Edit costs {0} rosaries: hold it to pay. Without them, or outside a save, Edit is refused. Off: Edit is free."), 25),
                out var line);
            _refresh.Add(() =>
            {
                if (seg.Selected != (int)entry.Value) seg.Select((int)entry.Value);
                // Off reads "Edit is free". Always states the cost. The April 1 choice adds
                // "(today)" only when RosaryToll.IsApril1 is true.
                line.text = (int)entry.Value == 0
                    ? Loc.T("Edit is free")
                    : entry.Value == RosaryTollMode.Always
                        ? string.Format(Loc.T("Edit costs {0} rosaries: hold it to pay"), 25)
                        : string.Format(RosaryToll.IsApril1
                            ? Loc.T("On April 1, Edit costs {0} rosaries (today)")
                            : Loc.T("On April 1, Edit costs {0} rosaries"), 25);
            });
        }

        private static void BuildFoot(Transform col)
        {
            // The foot row shows the fixed name label, a clipped note that stretches, and a button
            // that opens the config file.
            var row = KitParts.Row(col, "Foot", 8f);
            KitParts.Label(row, "Stitchwork 0.9.1", 13, GUIHelper.ColFaint, false);
            var applies = KitParts.Label(row, "· " + Loc.T("Changes apply at once."), 13, GUIHelper.ColFaint, false);
            KitParts.Clip(applies);
            FabricUI.AddLayout(applies.gameObject, 0f, -1, -1, -1, 1f, -1);
            // Opens the config file through IOUtil.OpenPath.
            KitButton.Create(row, "OpenConfig", Loc.T("Open config file"),
                () => IOUtil.OpenPath(Plugin.Config.File.ConfigFilePath),
                KitVariant.Ghost, KitSize.Small, "file-settings",
                Loc.T("Every setting here, and the tuning values. Changes you save in it apply at once."));
        }

        // --- Sections and chips ---

        /// <summary>
        /// A section of the page: its header, its well, and a chip in the
        /// chip block that jumps to it. Returns the well.
        /// </summary>
        private static Transform NewSection(Transform page, string title, out Transform titleRow)
        {
            // Each section is a vertical block with a title row and, under it, a well. The
            // builders put their rows in the well.
            var block = FabricUI.CreateVerticalGroup(page, "Section", 6f);
            titleRow = KitParts.Row(block.transform, "Title", 8f);
            FabricUI.AddLayout(KitParts.QuietHeader(titleRow, title).gameObject, 0f, -1, -1, -1, 1f, -1);
            var well = KitWell.Create(block.transform, "Well", 4f, 10f);
            var section = new Section { Rect = (RectTransform)block.transform };
            // Read before the Add below, so this equals the section's position in _sections, and
            // the chip's click jumps there.
            int index = _sections.Count;

            // Made directly under _chipBlock. WrapChips later moves each chip into a row.
            var chip = FabricUI.CreateHorizontalGroup(_chipBlock, "Chip", 0f,
                new RectOffset(FabricUI.SI(6f), FabricUI.SI(6f), 0, 0));
            section.Chip = chip.transform;
            chip.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleCenter;
            // The height is fixed at 26 scaled units.
            FabricUI.AddLayout(chip, 0f, FabricUI.S(26), -1, FabricUI.S(26), 1f, -1);
            section.ChipFill = chip.AddComponent<Image>();
            section.ChipFill.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(4f), FabricUI.SI(12f));
            section.ChipFill.type = Image.Type.Sliced;
            section.ChipEdge = FabricUI.AddBorder(chip, GUIHelper.ColBorderHi, 4, 1);
            section.ChipLabel = KitParts.Label(chip.transform, title, 13, GUIHelper.ColMuted, false);
            section.ChipLabel.alignment = TextAnchor.MiddleCenter;
            KitParts.Clip(section.ChipLabel);
            FabricUI.AddLayout(section.ChipLabel.gameObject, 0f, -1, -1, -1, 1f, -1);
            // The lambda captures this section's own index, so each chip scrolls to its section.
            chip.AddComponent<KitClickable>().Click = () => JumpTo(index);

            _sections.Add(section);
            return well.transform;
        }

        /// <summary>
        /// Puts the chips in rows as wide as the panel, each chip as wide
        /// as its title.
        /// </summary>
        private static void WrapChips()
        {
            // Rows may be up to 396 scaled units wide, with 4 between chips.
            float maxW = FabricUI.S(396), gap = FabricUI.S(4);
            float used = 0f;
            Transform row = null;
            foreach (var s in _sections)
            {
                // A chip is its label's preferred width plus 1, rounded up, plus 12 for the 6-unit
                // padding on each side. A label of 50.3 gives ceil(51.3) = 52, plus 12, so a width
                // of 64 at scale 1.
                float w = Mathf.Ceil(s.ChipLabel.preferredWidth + 1f) + FabricUI.S(12);
                // A new row starts for the first chip, or when the chip would not fit. With 350
                // used, a gap of 4 and a width of 64, the total is 418, which is more than 396, so
                // the chip opens a row and used becomes 64.
                if (row == null || used + gap + w > maxW)
                {
                    row = KitParts.Row(_chipBlock, "ChipRow", 4f);
                    used = w;
                }
                else used += gap + w;
                // Reparenting keeps local values (false), so the chip takes its place in the row's
                // layout.
                s.Chip.SetParent(row, false);
                FabricUI.AddLayout(s.Chip.gameObject, w, -1, w, -1, -1, -1);
            }
        }

        /// <summary>Scrolls the page so the section's top is at the top.</summary>
        private static void JumpTo(int index)
        {
            // Ignores an index outside _sections.
            if (index < 0 || index >= _sections.Count) return;
            // The layout is forced first, so the content and section rects give current heights.
            LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)_root.transform);
            var content = _scroll.content;
            // How far the content can scroll. Zero or less means it all fits, and only the chip is
            // marked.
            float range = content.rect.height - _scroll.viewport.rect.height;
            if (range > 0f)
            {
                var rect = _sections[index].Rect;
                // The distance from the content top to the section's top edge. A section at y
                // -300, 200 high, with pivot 0.5, gives 300 - 100 = 200. With a range of 800, the
                // page goes to 1 - 0.25 = 0.75.
                float top = -rect.anchoredPosition.y - rect.rect.height * (1f - rect.pivot.y);
                _scroll.StopMovement();
                _scroll.verticalNormalizedPosition = 1f - Mathf.Clamp01(top / range);
            }
            // The chip jumped to stays lit until the page moves.
            _jumpChip = index;
            // The content position after the jump, so LightChip can tell when the user has moved
            // the page.
            _jumpY = content.anchoredPosition.y;
        }

        /// <summary>Lights the chip of the section at the top of the page.</summary>
        private static void LightChip()
        {
            if (_sections.Count == 0 || _scroll == null) return;
            float y = _scroll.content.anchoredPosition.y;
            int lit = 0;
            // Right after a jump, the chosen chip stays lit even if another section's top is
            // nearer the edge, as happens with short sections near the bottom.
            if (_jumpChip >= 0 && Mathf.Abs(y - _jumpY) < 1f)
                lit = _jumpChip;
            else
            {
                _jumpChip = -1;
                // The edge is the scroll offset plus 8 scaled units. Sections are in page order,
                // so the loop ends on the last one whose top is at or above the edge.
                float edge = y + FabricUI.S(8);
                for (int i = 0; i < _sections.Count; i++)
                {
                    var rect = _sections[i].Rect;
                    if (-rect.anchoredPosition.y - rect.rect.height * (1f - rect.pivot.y) <= edge)
                        lit = i;
                }
                // At the bottom of a page that scrolls, the last section is the one shown.
                if (_scroll.content.rect.height > _scroll.viewport.rect.height
                    && _scroll.verticalNormalizedPosition <= 0.001f)
                    lit = _sections.Count - 1;
            }
            // Chips are repainted only when the lit one changes, not every frame.
            if (lit == _litChip) return;
            _litChip = lit;

            Color accent = GUIHelper.TabIdentity[7].Item1;
            for (int i = 0; i < _sections.Count; i++)
            {
                bool on = i == lit;
                var s = _sections[i];
                // The lit chip takes the accent colour at alpha 0.1 for its fill and 0.55 for its
                // border. The others go back to the plain surface and border colours.
                s.ChipFill.color = on ? new Color(accent.r, accent.g, accent.b, 0.1f) : GUIHelper.ColSurface2;
                if (s.ChipEdge != null)
                    s.ChipEdge.color = on ? new Color(accent.r, accent.g, accent.b, 0.55f) : GUIHelper.ColBorderHi;
                s.ChipLabel.color = on ? GUIHelper.ColText : GUIHelper.ColMuted;
            }
        }

        // --- Rows ---

        /// <summary>
        /// A switch row for a bool entry: its label, an optional tag, and an
        /// optional line under it, with an icon, that the refresh keeps up.
        /// The whole row toggles.
        /// </summary>
        private static void SwitchRow(Transform parent, string section, string key, string label, string tip,
            Func<string> line = null, Func<string> lineIcon = null, string tag = null)
        {
            // A missing bool entry is logged, and no row is built.
            if (!Plugin.Config.File.TryGetEntry<bool>(section, key, out var entry)) { Missing(section, key); return; }

            var row = FabricUI.CreateHorizontalGroup(parent, key, 10f);
            FabricUI.AddLayout(row, -1, -1, -1, FabricUI.S(32), -1, -1);
            // A clear image makes the row a raycast target, so the click and the tip cover the
            // whole row.
            row.AddComponent<Image>().color = Color.clear;

            var texts = FabricUI.CreateVerticalGroup(row.transform, "Texts", 2f);
            FabricUI.AddLayout(texts, 0f, -1, -1, -1, 1f, -1);
            var top = KitParts.Row(texts.transform, "Top", 6f);
            KitParts.Clip(KitParts.Label(top, label, 15, GUIHelper.ColText, false));
            if (tag != null) Tag(top, tag);
            // The flexible spacer pushes anything after the label and tag to the right end of the
            // top row.
            var spacer = new GameObject("Spacer", typeof(RectTransform));
            spacer.transform.SetParent(top, false);
            FabricUI.AddLayout(spacer, 0f, -1, -1, -1, 1f, -1);

            Text lineText = null;
            Image icon = null;
            // A line row is built only when a line function is given. The icon additionally needs
            // lineIcon.
            if (line != null)
            {
                var lineRow = KitParts.Row(texts.transform, "Line", 4f);
                if (lineIcon != null) icon = KitParts.Icon(lineRow, lineIcon(), GUIHelper.ColFaint, 14f);
                lineText = KitParts.Label(lineRow, "", 13, GUIHelper.ColFaint, true);
                FabricUI.AddLayout(lineText.gameObject, 0f, -1, -1, -1, 1f, -1);
            }

            // Toggling the switch writes the entry at once.
            var sw = KitSwitch.Create(row.transform, entry.Value, on => entry.Value = on);
            // The row takes the hover and the click for the switch.
            sw.Root.GetComponent<KitClickable>().Hover = null;
            var click = row.AddComponent<KitClickable>();
            click.Click = sw.Toggle;
            click.Hover = sw.Hover;
            if (!string.IsNullOrEmpty(tip)) KitTip.Set(row, tip);

            _refresh.Add(() =>
            {
                // The switch is moved only when it disagrees with the entry.
                if (sw.On != entry.Value) sw.Set(entry.Value, false);
                if (lineText == null) return;
                string text = line();
                lineText.text = text ?? "";
                // Null or empty text hides the whole line row, including its icon.
                lineText.transform.parent.gameObject.SetActive(!string.IsNullOrEmpty(text));
                // The icon name is read again on every refresh, so the icon changes with the
                // setting.
                if (icon != null) icon.sprite = KitAssets.ButtonIcon(lineIcon());
            });
        }

        /// <summary>A small outlined word beside a row's label.</summary>
        private static void Tag(Transform parent, string text)
        {
            // A horizontal group padded by 5 scaled units on each side, 16 units tall, with a
            // faint border.
            var tag = FabricUI.CreateHorizontalGroup(parent, "Tag", 0f,
                new RectOffset(FabricUI.SI(5f), FabricUI.SI(5f), 0, 0));
            FabricUI.AddLayout(tag, -1, FabricUI.S(16), -1, -1, -1, -1);
            FabricUI.AddBorder(tag, GUIHelper.ColFaint, 3, 1);
            KitParts.Label(tag.transform, text, 11, GUIHelper.ColFaint, false);
        }

        private static void Missing(string section, string key)
        {
            // A row whose entry is absent is left out of the page, and this warning names its
            // section and key.
            Plugin.Logger.LogWarning("[Settings] No config entry [" + section + "] " + key + ": its row is left out.");
        }
    }
}
