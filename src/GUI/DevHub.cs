using System;
using System.Collections.Generic;
using BepInEx;
using Stitchwork.GUI.Kit;
using Stitchwork.GUI.Pillars;
using Stitchwork.Handlers;
using Stitchwork.Util;
using UnityEngine;

namespace Stitchwork.GUI
{
    /// <summary>
    /// The Dev Hub's frame: six tabs, and each tab's own panels. A tab's panels are movable,
    /// remember where they were placed, and roll up to their title bars.
    /// </summary>
    public static class DevHub
    {
        // Tab order: 0 Dashboard · 1 Graphics · 2 Text · 3 Video · 4 Audio · 5 Debug (labelled Utilities).
        private static readonly string[] TabNames = {
            Loc.Key("Dashboard"), Loc.Key("Graphics"), Loc.Key("Text"), Loc.Key("Video"), Loc.Key("Audio"), Loc.Key("Utilities"),
        };

        /// <summary>
        /// These values index TabNames, HelpWikiPages and Defs(), so the three must keep the same
        /// order.
        /// </summary>
        public const int TabDashboard = 0;
        public const int TabGraphics = 1;
        public const int TabText = 2;
        public const int TabVideo = 3;
        public const int TabAudio = 4;
        public const int TabDebug = 5;

        // The wiki page each tab's help well and Guide button open, in tab order.
        internal static readonly string[] HelpWikiPages =
        {
            "A1-getting-started#first-launch", // Dashboard: the getting-started guide waits on the first tab
            "B2-finding-any-sprite",           // Graphics
            "C1-text",                         // Text
            "E1-video",                        // Video
            "D1-audio",                        // Audio
            "dumping",                         // Debug ("Dumping & Full Dump")
        };

        // The pack manager's wiki page.
        internal const string PacksWikiPage = "A3-pack-manager";

        /// <summary>One shared help-well text per tab: the panels' helps and the Guide view read it.</summary>
        internal static string HelpText(int tab)
        {
            switch (tab)
            {
                case TabDashboard: return Loc.T("help:Dashboard",
                    "Your setup and the state of your work. Health checks that Stitchwork found the game and its own files. Set your working folder and image editor here, and pick the target pack that Push and Pull move work into. The file lists show everything your working folder replaces. Players only need the Packs tab. Guide: Getting Started.");
                case TabGraphics: return Loc.T("help:Graphics",
                    "Sprites, textures and colors. Pick an object in the game, or find it in the Library, then Edit: the PNG opens in your image editor and reloads in game when you save. Animation extracts a clip's frames to a workspace you can draw on, and Compile writes them back. T2D covers the HUD, effects and menus; Colors recolors scenery and Hornet. Guide: Finding Any Sprite.");
                case TabText: return Loc.T("help:Text",
                    "The game's text. Game text lists every line the game shows this session; open one to override it. Your overrides go to Text/ in the working folder and win over packs, and Push moves them into a pack you choose. Translate is for localizers: the game's text, or Stitchwork's own, in any language. Guide: Text & Dialogue.");
                case TabVideo: return Loc.T("help:Video",
                    "Cinematics. To replace one, put a video file named after it in a pack's Videos/ folder. The list marks each cinematic replaced, played or available, and the log records each one as it plays. Click a name to copy it. Guide: Video.");
                case TabAudio: return Loc.T("help:Audio",
                    "Sounds. Play a sound in the game and it appears in the live log. Select a clip to hear the original and your replacement, open its folder, or dump it as WAV to edit. Replacements go in a pack's Sounds/ folder, named after the clip. Guide: Audio.");
                case TabDebug: return Loc.T("help:Debug",
                    "Vanilla reference and diagnostics. Dumping writes the game's own sprites and text to Dumps/ in the working folder: the sprites of each scene you enter, all text at once, or every scene in one long Full dump. Convert sheets turns whole-sheet packs into one file per sprite. Probes, on the left, shows frame time and memory. Guide: Dumping & Full Dump.");
                default: return null;
            }
        }

        /// <summary>The pack manager's help text.</summary>
        internal static string PacksHelpText()
        {
            return Loc.T("help:Packs",
                "Your packs. Switch a pack on or off, and drag a row to change the order: where two packs replace the same thing, the higher one wins. Nothing changes in the game until you press Apply. Profiles save a set of packs, and conditions use a pack only in some places or states. Guide: The Pack Manager.");
        }

        /// <summary>
        /// A tab's help well in a panel's column. Hidden at first; the panel's help button shows
        /// and hides it.
        /// </summary>
        internal static GameObject PanelHelp(KitPanel panel, Transform col, int tab)
        {
            // A tab outside 0..5 throws here on the array index.
            return PanelHelp(panel, col, HelpText(tab), HelpWikiPages[tab]);
        }

        /// <summary>
        /// The shared help well under an explicit text and wiki page: the Dev Hub tabs and the
        /// Manage Packs windows both mount it; only the text and the page differ.
        /// </summary>
        internal static GameObject PanelHelp(KitPanel panel, Transform col,
            string text, string wikiPage)
        {
            GameObject well = KitWell.Create(col, "Help", 8f, 10f);
            KitParts.Label(well.transform, text, 14, GUIHelper.ColMuted, wrap: true);
            // Every help well ends with the same jump into that tab's page of the help guide. The
            // tooltip warns when the guide is not installed and the button opens the website.
            bool offline = ResolveWikiPage(wikiPage) != null;
            KitButton.Create(KitParts.Row(well.transform, "HelpRow", 8f), "Guide",
                Loc.T("Open full guide"), () => OpenWikiPage(wikiPage), KitVariant.Ghost, KitSize.Small,
                // A page in the installed guide gets the open-in-a-new-window glyph, the generic world
                // otherwise: it opens the website, not the installed pages.
                icon: offline ? "external-link" : "world",
                tooltip: offline ? null : Loc.T("Opens the online guide in your browser"));
            // Hidden before the button is attached, so each well starts closed.
            well.SetActive(false);
            // The state check tests the well for null because a destroyed well compares equal to
            // null in Unity.
            panel.AddClipButton("Help", "i", () => well.SetActive(!well.activeSelf),
                Loc.T("Help for this tab"), () => well != null && well.activeSelf);
            return well;
        }

        // -------------------------------------------------------------- the page's own panels

        // Last frame's open state of the whole-page windows, and whether another overlay held the screen.
        private static bool _hubWasOpen, _packsWasOpen, _settingsWasOpen;
        /// <summary>
        /// Lets the close happen only on the frame the claim starts. While the claim lasts, the
        /// windows are not forced shut again each frame.
        /// </summary>
        private static bool _otherWas;

        // The file that marks a wiki install under the plugins folder.
        private const string WikiMarker = "stitchwork-wiki.json";

        // The website the Guide button falls back to when nothing is installed: a page of this site
        // has an address, "{site}{locale}/{ref}.html".
        private const string WikiSite = "https://bellara.github.io/stitchwork-wiki-pages/";
        private static readonly string[] WikiSiteLanguages = { "en", "zh" };

        // How deep the search may dig below the plugins root, counted in directories.
        private const int WikiMaxDepth = 4;

        /// <summary>
        /// A separate flag because a null root is a valid cached answer (no install). Without it,
        /// every lookup would search the disk again.
        /// </summary>
        private static bool _wikiProbed;
        private static string _wikiRoot;

        /// <summary>
        /// The installed wiki page for a page reference, with no side effect beyond finding and
        /// caching the install. A reference is "page" or "page#anchor"; the search language follows
        /// the in-game language, then English. Null when the guide is not installed.
        /// </summary>
        internal static string ResolveWikiPage(string pageRef)
        {
            if (!_wikiProbed)
            {
                _wikiProbed = true;
                _wikiRoot = FindWiki();
            }
            if (_wikiRoot == null) return null;
            // Only the page part finds the file, for example "A1-getting-started" from
            // "A1-getting-started#first-launch".
            string page = pageRef.Split('#')[0];
            foreach (string lang in WikiLanguages())
            {
                // For example, <root>/zh/C1-text.html, then <root>/en/C1-text.html.
                string path = System.IO.Path.Combine(_wikiRoot, lang, page + ".html");
                if (System.IO.File.Exists(path)) return path;
            }
            return null;
        }

        /// <summary>The in-game language, then English: the order every page lookup falls back in.</summary>
        private static string[] WikiLanguages()
        {
            // When the game is in English, English is checked twice, which costs only a second
            // File.Exists.
            return new[] { Loc.ActiveCode, "en" };
        }

        /// <summary>
        /// Opens a wiki page. An installed page with an anchor is wrapped in a refresh shim that
        /// navigates to the "&lt;page&gt;.html#anchor" reference, so the browser scrolls to the
        /// section; a page without an anchor goes straight to the browser. Without an installed
        /// page, the page's address on the website opens.
        /// </summary>
        internal static void OpenWikiPage(string pageRef)
        {
            string path = ResolveWikiPage(pageRef);
            // The anchor keeps its '#': "A1-getting-started#first-launch" gives page
            // "A1-getting-started" and anchor "#first-launch".
            int hash = pageRef.IndexOf('#');
            string page = hash < 0 ? pageRef : pageRef.Substring(0, hash);
            string anchor = hash < 0 ? "" : pageRef.Substring(hash);
            if (path == null)
            {
                // No installed page: open it on the website, in the game's language with an
                // English fallback.
                string locale = Loc.ActiveCode;
                // Any language the site has no pages for falls back to English.
                if (Array.IndexOf(WikiSiteLanguages, locale) < 0) locale = "en";
                string url = WikiSite + locale + "/" + page + ".html" + anchor;
                Plugin.Logger.LogInfo("[Wiki] No installed page: opening " + url);
                Application.OpenURL(url);
                return;
            }
            if (anchor.Length == 0) { IOUtil.OpenPath(path); return; }
            // A file open cannot carry a fragment, so the anchor rides in the shim's redirect to
            // the page's file URI.
            string target = new Uri(path).AbsoluteUri + anchor;
            // One file, overwritten per click: the shim's only job is to carry the browser to the section.
            string shim = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "stitchwork-wiki-link.html");
            try
            {
                // Only the attribute and link text get the &amp; escape; the script receives the
                // raw target.
                string esc = target.Replace("&", "&amp;");
                // The meta refresh, script and link are three routes to the same target.
                // location.replace keeps the shim out of the browser's history.
                System.IO.File.WriteAllText(shim,
                    "<!doctype html><meta charset=\"utf-8\">" +
                    "<meta http-equiv=\"refresh\" content=\"0; url=" + esc + "\">" +
                    "<script>location.replace(\"" + target + "\");</script>" +
                    "<a href=\"" + esc + "\">" + esc + "</a>");
            }
            catch (System.IO.IOException)
            {
                // If the shim cannot be written, the page still opens, only without the scroll to
                // the section.
                IOUtil.OpenPath(path); // the fallback must always produce a window: plain open at worst
                return;
            }
            catch (System.UnauthorizedAccessException)
            {
                IOUtil.OpenPath(path);
                return;
            }
            IOUtil.OpenPath(shim);
        }

        // ------------------------------------------------------------------- helper members

        #region helper members

        /// <summary>
        /// Finds the wiki under the plugins folder, breadth-first. Any directory with the marker file
        /// is an install. An install of this Stitchwork version wins; otherwise the highest readable
        /// version wins, and equal or unreadable versions keep the first copy found. A marker that
        /// cannot be read is skipped: the search never raises. The choice is logged.
        /// </summary>
        private static string FindWiki()
        {
            string found = null;
            string foundVersion = null;
            Version foundParsed = null;
            int installs = 0;
            // Breadth-first, so shallower installs are met first. With first-wins ties, the copy
            // nearest the plugins root stands.
            var pending = new Queue<(string dir, int depth)>();
            pending.Enqueue((BepInEx.Paths.PluginPath, 0));
            while (pending.Count > 0)
            {
                (string dir, int depth) = pending.Dequeue();
                string marker = System.IO.Path.Combine(dir, WikiMarker);
                if (System.IO.File.Exists(marker))
                {
                    string json;
                    try { json = System.IO.File.ReadAllText(marker); }
                    catch (System.IO.IOException) { continue; }
                    catch (System.UnauthorizedAccessException) { continue; }
                    // A marker with another id is skipped without being counted. Its directory is
                    // not descended into either.
                    if (Packs.PackManager.ParseJsonString(json, "id") != "stitchwork-wiki") continue;
                    installs++;
                    // A missing version becomes "", which fails to parse and leaves it null.
                    string ver = Packs.PackManager.ParseJsonString(json, "version") ?? "";
                    Version.TryParse(ver, out Version it);
                    // An exact match always wins, equal versions keep the first copy found (its
                    // location and manifest stand), and two unreadable versions stay first-wins.
                    bool better = found == null ||
                        (ver == "0.9.1" && foundVersion != "0.9.1") ||
                        (foundVersion != "0.9.1" && it != null &&
                         (foundParsed == null || it > foundParsed));
                    if (better) { found = dir; foundVersion = ver; foundParsed = it; }
                    // A directory holding a marker is never searched further, so an install nested
                    // inside another install is not seen.
                    continue;
                }
                // The root is depth 0, so markers are found up to four levels down. Directories at
                // depth 4 are checked for a marker but never listed.
                if (depth >= WikiMaxDepth) continue;
                string[] subs;
                try { subs = System.IO.Directory.GetDirectories(dir); }
                catch (System.IO.IOException) { continue; }
                catch (System.UnauthorizedAccessException) { continue; }
                foreach (string d in subs) pending.Enqueue((d, depth + 1));
            }
            if (found == null)
            {
                Plugin.Logger.LogInfo("[Wiki] No wiki found (" + WikiMarker + " under BepInEx/plugins): the guide buttons open the website.");
                return null;
            }
            string note = foundVersion == "0.9.1" ? ""
                : " (Stitchwork is 0.9.1: the pages may describe another version)";
            // installs counts the chosen copy too, hence the minus one.
            string extra = installs > 1 ? "; " + string.Format("{0} other wiki install(s) ignored", installs - 1) : "";
            Plugin.Logger.LogInfo("[Wiki] Wiki " + foundVersion + " at " + found + note + extra + ".");
            return found;
        }

        #endregion

        // --------------------------------------------------------------------- the frame

        /// <summary>Frames per second, smoothed while the Dev Hub is open (the Debug tab's probes readout).</summary>
        private static float _fps = 60f;

        // A tab's panel: its title, size, home spot, builder and title-bar readout.
        private sealed class PanelDef
        {
            /// <summary>
            /// The id is the config key for saved places and part of the GameObject name. Changing
            /// it orphans a saved place.
            /// </summary>
            public string Id;
            public string Title;
            public int Tab;
            public Vector2 Size;
            public DockEdge Edge;
            /// <summary>
            /// In unscaled stage units; HomeOf ignores it for bottom edges.
            /// </summary>
            public float HomeY;
            public Action<KitPanel> Build;
            /// <summary>
            /// May be null: panels with no readout leave it unset.
            /// </summary>
            public Func<(string, KitPanel.Tone)> Readout;
        }

        // The panels built so far, by id, and the language generation they were built in.
        private static readonly Dictionary<string, KitPanel> _live = new Dictionary<string, KitPanel>();
        /// <summary>
        /// -1 makes the first Tick record the current language. _live is empty then, so nothing is
        /// destroyed or logged.
        /// </summary>
        private static int _panelsLocGen = -1;

        // Each tab's panels, and the UI scale the built panels were drawn at.
        private static PanelDef[][] _defs;
        private static float _panelsScale;

        /// <summary>
        /// Built lazily and dropped on each rebuild, so titles are taken from Loc.T in the current
        /// language.
        /// </summary>
        private static PanelDef[][] Defs()
        {
            if (_defs != null) return _defs;
            _defs = new[]
            {
                new[] { new PanelDef { Id = "0", Tab = TabDashboard, Title = Loc.T("Overview"),
                    Size = DashboardPanel.Size, Edge = DockEdge.R, HomeY = 160,
                    Build = DashboardPanel.Build } },
                new[]
                {
                    new PanelDef { Id = "1L", Tab = TabGraphics, Title = Loc.T("Preview"),
                        Size = GraphicsPanels.PreviewSize, Edge = DockEdge.L, HomeY = 240,
                        Build = GraphicsPanels.BuildPreview },
                    new PanelDef { Id = "1R", Tab = TabGraphics, Title = Loc.T("Library"),
                        Size = GraphicsPanels.LibrarySize, Edge = DockEdge.R, HomeY = 160,
                        Build = GraphicsPanels.BuildLibrary,
                        Readout = GraphicsPanels.LibraryReadout },
                },
                new[]
                {
                    new PanelDef { Id = "2L", Tab = TabText, Title = Loc.T("Recent"),
                        Size = TextPanels.RecentSize, Edge = DockEdge.L, HomeY = 240,
                        Build = TextPanels.BuildRecent },
                    new PanelDef { Id = "2R", Tab = TabText, Title = Loc.T("Editor"),
                        Size = TextPanels.EditorSize, Edge = DockEdge.BR, HomeY = 600,
                        Build = TextPanels.BuildEditor,
                        Readout = TextPanels.EditorReadout },
                },
                new[] { new PanelDef { Id = "3", Tab = TabVideo, Title = Loc.T("Cinematics"),
                    Size = VideoPanel.Size, Edge = DockEdge.BR, HomeY = 720,
                    Build = VideoPanel.Build } },
                new[]
                {
                    new PanelDef { Id = "4L", Tab = TabAudio, Title = Loc.T("Live log"),
                        Size = AudioPanels.LogSize, Edge = DockEdge.L, HomeY = 240,
                        Build = AudioPanels.BuildLog },
                    new PanelDef { Id = "4R", Tab = TabAudio, Title = Loc.T("Clip browser"),
                        Size = AudioPanels.BrowserSize, Edge = DockEdge.R, HomeY = 160,
                        Build = AudioPanels.BuildBrowser },
                },
                new[]
                {
                    new PanelDef { Id = "5L", Tab = TabDebug, Title = Loc.T("Probes"),
                        Size = DebugPanels.ProbesSize, Edge = DockEdge.L, HomeY = 240,
                        Build = DebugPanels.BuildProbes,
                        Readout = () => (string.Format(Loc.T("{0} fps"), Mathf.RoundToInt(_fps)), KitPanel.Tone.Muted) },
                    new PanelDef { Id = "5R", Tab = TabDebug, Title = Loc.T("Dumping"),
                        Size = DebugPanels.DumpingSize, Edge = DockEdge.R, HomeY = 160,
                        Build = DebugPanels.BuildDumping,
                        Readout = () => SceneTraverser.IsTraversing
                            ? (string.Format(Loc.T("scene {0}/{1}"), SceneTraverser.Processed, SceneTraverser.Total), KitPanel.Tone.Muted)
                            : ("", KitPanel.Tone.Muted) },
                },
            };
            return _defs;
        }

        /// <summary>
        /// Called every frame: gives way to another whole-page overlay, keeps one whole-page window
        /// open at a time, rebuilds the panels on a scale or language change, shows the active
        /// tab's panels and hides the rest, and rolls everything up on a right-click.
        /// </summary>
        internal static void Tick()
        {
            // Another whole-page overlay closes the hub and every Stitchwork window when it takes
            // the screen.
            string claim = GiveWay.To;
            if (claim != null && !_otherWas)
            {
                string who = claim == "FullDump" ? "the full dump" : claim + "'s interface";
                UiDiagnostics.Note(who + " holds the screen: Stitchwork's panels close");
                // The pick is cancelled before the hub closes.
                if (WorldPickMode.Active) WorldPickMode.Cancel(who);
                Plugin.ShowDevHub = false;
                CanvasPackManager.CloseKeepingChanges();
                SettingsWindow.Hide();
            }
            _otherWas = claim != null;
            // One whole-page window at a time: the Dev Hub, Manage Packs and Settings all cover the screen.
            bool packsOpen = CanvasPackManager.IsVisible;
            bool settingsOpen = SettingsWindow.IsVisible;
            bool hubOpen = Plugin.ShowDevHub;
            if ((hubOpen ? 1 : 0) + (packsOpen ? 1 : 0) + (settingsOpen ? 1 : 0) > 1)
            {
                // A fresh opening wins (the page the user just reached for); otherwise the hub
                // stays, else Settings.
                int keep = hubOpen && !_hubWasOpen ? 0 : packsOpen && !_packsWasOpen ? 1
                         : settingsOpen && !_settingsWasOpen ? 2
                         : hubOpen ? 0 : 2;
                if (keep != 0 && hubOpen) Plugin.ShowDevHub = false;
                if (keep != 1 && packsOpen) CanvasPackManager.CloseKeepingChanges();
                if (keep != 2 && settingsOpen) SettingsWindow.Hide();
            }
            // Recorded after the one-window rule, so the survivor is not taken as freshly opened
            // next frame.
            _hubWasOpen = Plugin.ShowDevHub;
            _packsWasOpen = CanvasPackManager.IsVisible;
            _settingsWasOpen = SettingsWindow.IsVisible;

            // A scale or language change rebuilds what stands: padding, glyphs, fonts and labels
            // belong to the scale and language they were drawn in, so the panels are rebuilt
            // (saved positions kept) rather than re-measured.
            if (_panelsScale != GUIHelper.Scale || _panelsLocGen != Loc.Generation)
            {
                // The log names what prompted the rebuild.
                if (_live.Count > 0)
                {
                    // When scale and language change together, only the scale is named.
                    string why = _panelsScale != GUIHelper.Scale
                        ? $"the UI scale is now {GUIHelper.Scale:F2}"
                        : $"the UI language changed (generation {Loc.Generation})";
                    Plugin.Logger.LogInfo($"[Shell] Rebuilding {_live.Count} Dev Hub panel(s): {why}.");
                    UiDiagnostics.Note($"Dev Hub rebuild: {why}");
                }
                foreach (var p in _live.Values)
                {
                    if (p == null) continue;
                    // Destroy is deferred to the end of the frame, so the panel is deactivated
                    // first to hide it at once.
                    p.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(p.gameObject);
                }
                _live.Clear();
                // Built again against the new scale the moment a panel shows.
                _defs = null; // rebuilt against the new scale the moment a panel shows
                _panelsScale = GUIHelper.Scale;
                _panelsLocGen = Loc.Generation;
            }
            // Every tab's panels are walked each frame so that those on other tabs get hidden.
            foreach (PanelDef[] group in Defs())
                foreach (PanelDef def in group)
                {
                    bool show = Plugin.ShowDevHub && Plugin.DevHubTab == def.Tab;
                    _live.TryGetValue(def.Id, out KitPanel p);
                    // Built on first show only; a tab never visited builds nothing.
                    if (show && p == null)
                    {
                        UiDiagnostics.Note($"panel {def.Id} build");
                        _live[def.Id] = p = BuildPanel(def);
                    }
                    // Only a change of shown state goes on to place and toggle.
                    if (p == null || p.gameObject.activeSelf == show) continue;
                    UiDiagnostics.Note($"panel {def.Id} {(show ? "shown" : "hidden")}");
                    // Each show re-reads the saved place; a rolled panel stays where it was
                    // rolled.
                    if (show && !p.Rolled) Place(def, p); // rolled up while it was away: stays where rolled
                    p.gameObject.SetActive(show);
                }

            bool hubShowing = Plugin.ShowDevHub;
            if (hubShowing)
                _fps = Mathf.Lerp(_fps, 1f / Mathf.Max(0.0001f, Time.unscaledDeltaTime), 0.1f);

            // Right-click on any open Stitchwork window or the Dev Hub rolls everything up to its
            // title bars, and back: the hub tabs (when open) and the free-floating windows (Manage
            // Packs, Settings) together, so one gesture rolls up the whole page. Any window still
            // expanded makes the next right-click collapse all; otherwise all expand again.
            if ((hubShowing || AnyOtherShown()) && Input.GetMouseButtonDown(1)
                && !CanvasPanelDragger.AnyDragging
                && !PackRowDrag.Dragging
                && !KitDialog.Open && !KitCancel.Pending
                && !KitRightClick.Taken         // a control took this click (deferred to mouse-up)
                && !WorldPickMode.Active        // mid-pick: the page is not there to roll up
                && !GUIHelper.IsTextFieldFocused)
            {
                RollAll();
            }
        }

        /// <summary>
        /// The active tab's panels that should stand but don't while the Dev Hub is open, as one
        /// line; null when they all stand or the Dev Hub is closed.
        /// </summary>
        internal static string MissingPanels()
        {
            // _defs is null after a rebuild until the next Defs() call, and the tab may be out of
            // range; both give null.
            if (!Plugin.ShowDevHub || _defs == null || Plugin.DevHubTab < 0 || Plugin.DevHubTab >= _defs.Length)
                return null;
            var missing = new List<string>();
            foreach (PanelDef def in _defs[Plugin.DevHubTab])
            {
                _live.TryGetValue(def.Id, out KitPanel p);
                if (p == null) missing.Add(def.Id + " (none)");
                else if (!p.gameObject.activeInHierarchy) missing.Add(def.Id + " (inactive)");
            }
            return missing.Count == 0
                ? null
                : "the Dev Hub is open but panel(s) " + string.Join(", ", missing) + " do not stand";
        }

        /// <summary>
        /// Every panel built so far, with where it is: id=on/off, rolled, position, size.
        /// </summary>
        internal static string DescribePanels()
        {
            if (_live.Count == 0) return "none";
            var parts = new List<string>();
            foreach (var kv in _live)
            {
                KitPanel p = kv.Value;
                // The key stays in _live after Unity destroys the object; Unity's null check
                // catches it.
                if (p == null) { parts.Add(kv.Key + "=destroyed"); continue; }
                Rect r = p.StageRectNow;
                parts.Add(
                    $"{kv.Key}={(p.gameObject.activeSelf ? "on" : "off")}" +
                    $"{(p.Rolled ? ",rolled" : "")}" +
                    $"@{r.x:F0},{r.y:F0} {r.width:F0}x{r.height:F0}");
            }
            return string.Join(" ", parts);
        }

        /// <summary>
        /// The id of the panel under a screen point, or null on empty stage.
        /// </summary>
        internal static string PanelAt(Vector2 screenPoint)
        {
            foreach (var kv in _live)
                if (kv.Value != null && kv.Value.Covers(screenPoint)) return kv.Key;
            return null;
        }

        /// <summary>Whether a whole-page window other than the Dev Hub shows (Manage Packs, its conditions, Settings).</summary>
        private static bool AnyOtherShown()
        {
            return CanvasPackManager.ShownPanel != null || CanvasPackManager.ShownConditionsPanel != null
                || SettingsWindow.ShownPanel != null;
        }

        /// <summary>
        /// Rolls up everything open on the right-click: when any panel still stands its full height,
        /// they all collapse; otherwise they all expand again. One decision across the Dev Hub tabs
        /// and the other whole-page windows, so their states never disagree.
        /// </summary>
        private static void RollAll()
        {
            // The other whole-page windows (Manage Packs, Settings).
            var others = new List<KitPanel>(3);
            if (CanvasPackManager.ShownPanel != null) others.Add(CanvasPackManager.ShownPanel);
            if (CanvasPackManager.ShownConditionsPanel != null) others.Add(CanvasPackManager.ShownConditionsPanel);
            if (SettingsWindow.ShownPanel != null) others.Add(SettingsWindow.ShownPanel);

            // Roll only when something showing is still expanded; expand only when everything is rolled.
            bool roll = false;
            // Panels on hidden tabs are not consulted, and their rolled state is left as it is.
            foreach (KitPanel p in others) if (!p.Rolled) roll = true;
            foreach (KitPanel p in _live.Values)
                if (p != null && p.gameObject.activeSelf && !p.Rolled) roll = true;

            foreach (KitPanel p in _live.Values)
                if (p != null && p.gameObject.activeSelf)
                { if (roll) p.Roll(); else p.Unroll(); }
            foreach (KitPanel p in others) { if (roll) p.Roll(); else p.Unroll(); }
        }

        // ------------------------------------------------------------------- panel wiring

        private static KitPanel BuildPanel(PanelDef def)
        {
            KitPanel p = KitPanel.Create("DevHubPanel" + def.Id, def.Title, def.Tab + 1, def.Size);
            // The close button closes the whole Dev Hub, not just this panel.
            p.AddCloseButton(() => Plugin.ShowDevHub = false, Loc.T("Close the tab"));
            p.Readout = def.Readout;
            p.Dragger.HomeEdge = def.Edge;
            // Computed at call time, so it follows the current stage size and the other panels.
            p.Dragger.Home = () => HomeOf(def, p);
            // Dropping at home saves null, which removes the entry so the panel keeps following
            // its home. Anywhere else is stored in unscaled stage units with y flipped to point
            // down and Grown taken off. At scale 1.5 with Grown 0, an anchored (300, -450) is
            // saved as (200, 300).
            p.Dragger.Placed = (pos, home) =>
            {
                float s = GUIHelper.Scale;
                SavePosition(def.Id, home ? (Vector2?)null
                    : new Vector2(pos.x / s, -(pos.y - p.Grown * s) / s), p.Dragger.Edge);
            };
            def.Build(p);
            return p;
        }

        private static void Place(PanelDef def, KitPanel p)
        {
            RectTransform rt = (RectTransform)p.transform;
            float s = GUIHelper.Scale;
            // Runs before LoadPosition so that places saved for another screen size are dropped
            // before they are read.
            CheckPanelPlaces();
            Vector2 at;
            DockEdge edge;
            if (LoadPosition(def.Id, out at, out edge))
            {
                // At least 60 stage units of the panel stay on the stage on either side. For
                // example, with StageW 1920 and width 400, x is clamped to -340..1860. y stays
                // between 110 and StageH - 40 - height, and never goes above 110 even when the
                // panel is taller than the stage.
                at = new Vector2(Mathf.Clamp(at.x, -def.Size.x + 60, KitDock.StageW - 60),
                                 Mathf.Clamp(at.y, 110f, Mathf.Max(110f, KitDock.StageH - 40 - def.Size.y)));
                p.Dragger.Edge = edge;
            }
            else
            {
                at = HomeOf(def, p);
                p.Dragger.Edge = def.Edge;
            }
            // Stage units to anchored position: scaled, with y negated because anchored y grows
            // upward.
            rt.anchoredPosition = new Vector2(at.x * s, -at.y * s);
        }

        private static Vector2 HomeOf(PanelDef def, KitPanel p)
        {
            bool onL = def.Edge == DockEdge.L || def.Edge == DockEdge.BL;
            bool onBottom = def.Edge == DockEdge.BL || def.Edge == DockEdge.BR;
            float x = onL ? 20 : KitDock.StageW - 20 - def.Size.x;
            // Bottom edges ignore HomeY and sit 40 above the stage bottom. With StageH 1080 and
            // height 300, y is 740.
            float y = onBottom ? KitDock.StageH - 40 - def.Size.y : Mathf.Min(def.HomeY, KitDock.StageH - 40 - def.Size.y);
            // The 110 floor wins over the bottom fit on a short stage.
            y = Mathf.Max(110f, y);
            var rect = new Rect(x, y, def.Size.x, def.Size.y);
            var others = CanvasPanelDragger.OtherPanels(p.Dragger, false);
            // The computed home is used only if it overlaps no other panel; otherwise KitDock.Slot
            // picks the spot.
            foreach (Rect o in others)
                if (o.Overlaps(rect))
                    return KitDock.Slot(def.Edge, rect, others, KitDock.StageW, KitDock.StageH);
            return rect.position;
        }

        // -------------------------------------------------------------------- panel places

        // "id:x,y,edge" entries, ";"-separated in the config, beside bare flags ("id:1") and the
        // screen size the places were saved at ("screen:WxH").
        private static bool LoadPosition(string id, out Vector2 at, out DockEdge edge)
        {
            at = default;
            edge = DockEdge.None;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            foreach (string entry in (Plugin.Config?.DevHubPanels ?? "").Split(';'))
            {
                var kv = entry.Split(':');
                // A bare flag ("id:1") matches the id but has no comma, so the xy check below
                // skips it. Entries with more than one colon never match.
                if (kv.Length != 2 || kv[0] != id) continue;
                var xy = kv[1].Split(',');
                // Invariant culture, so a system decimal comma neither breaks parsing nor
                // mismatches SavePosition's format.
                if (xy.Length >= 2 && float.TryParse(xy[0], System.Globalization.NumberStyles.Float, inv, out float px)
                    && float.TryParse(xy[1], System.Globalization.NumberStyles.Float, inv, out float py))
                {
                    at = new Vector2(px, py);
                    // The edge is optional; when it is missing or unreadable, edge stays None.
                    if (xy.Length > 2 && Enum.TryParse(xy[2], out DockEdge e)) edge = e;
                    return true;
                }
            }
            return false;
        }

        private static void SavePosition(string id, Vector2? at, DockEdge edge)
        {
            // Rounded to whole units, for example (200.4, 300.6, R) is written as "200,301,R".
            SaveEntry(id, at == null ? null : string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0:0},{1:0},{2}", at.Value.x, at.Value.y, edge));
        }

        /// <summary>
        /// A bare flag entry ("id:1") in the panel places, with no position behind it.
        /// </summary>
        internal static bool PanelFlag(string id)
        {
            // Only an exact "id:1" counts.
            foreach (string entry in (Plugin.Config?.DevHubPanels ?? "").Split(';'))
                if (entry == id + ":1") return true;
            return false;
        }

        internal static void SetPanelFlag(string id, bool on) => SaveEntry(id, on ? "1" : null);

        /// <summary>
        /// Watches the screen size against the one the saved places were written for. A place
        /// stored for one size may not fit another, so a size change drops the saved positions
        /// (flags stay), sends every panel home and records the new size.
        /// </summary>
        internal static void CheckPanelPlaces()
        {
            var cfg = Plugin.Config;
            if (cfg == null) return;
            string screen = Screen.width + "x" + Screen.height;
            string recorded = null;
            var keep = new List<string>();
            foreach (string entry in (cfg.DevHubPanels ?? "").Split(';'))
            {
                // If several screen entries exist, the last one wins.
                if (entry.StartsWith("screen:")) { recorded = entry.Substring("screen:".Length); continue; }
                // Positions contain a comma and are dropped; bare flags are kept. Screen entries
                // were handled above.
                if (entry.Length == 0 || entry.IndexOf(',') >= 0) continue; // flags keep
                keep.Add(entry);
            }
            // Same size: nothing is written.
            if (recorded == screen) return;
            keep.Add("screen:" + screen);
            cfg.DevHubPanels = string.Join(";", keep);
            // Zeroed along with the panel places, so they do not outlive the size change either.
            cfg.CanvasPMX = 0;
            cfg.CanvasPMY = 0;
            CanvasPanelDragger.SendAllHome();
            Plugin.Logger.LogInfo($"[Shell] The screen is {screen}; the panel places were saved at {recorded ?? "an unknown size"}: every panel goes home.");
        }

        private static void SaveEntry(string id, string value)
        {
            var cfg = Plugin.Config;
            if (cfg == null) return;
            var keep = new List<string>();
            foreach (string entry in (cfg.DevHubPanels ?? "").Split(';'))
            {
                // One entry per id: a position and a flag under the same id replace each other.
                // Empty entries drop out, and the screen entry is kept.
                if (entry.Length > 0 && !entry.StartsWith(id + ":")) keep.Add(entry);
            }
            // A null value only deletes.
            if (value != null) keep.Add(id + ":" + value);
            cfg.DevHubPanels = string.Join(";", keep);
        }

        /// <summary>Opens the Dev Hub on the given tab.</summary>
        public static void OpenAt(int tab)
        {
            Plugin.ShowDevHub = true;
            Plugin.DevHubTab = tab;
        }

        public static void ToggleAt(int tab)
        {
            if (Plugin.ShowDevHub && Plugin.DevHubTab == tab)
            {
                // Rolled panels unroll first; with none rolled, the Dev Hub closes.
                if (UnrollTab(tab)) return;
                Plugin.ShowDevHub = false;
            }
            else OpenAt(tab);
        }

        /// <summary>Unrolls the tab's rolled panels; true when there was one to unroll.</summary>
        private static bool UnrollTab(int tab)
        {
            bool did = false;
            foreach (PanelDef[] group in Defs())
                foreach (PanelDef def in group)
                    if (def.Tab == tab && _live.TryGetValue(def.Id, out KitPanel p)
                        && p != null && p.gameObject.activeInHierarchy && p.Rolled)
                    { p.Unroll(); did = true; }
            return did;
        }
    }
}
