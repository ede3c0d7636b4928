/*
 * Builds and keeps current the Video panel: a catalog of cinematic names with their replacement
 * status, and a newest-first log of cinematics triggered this session. VideoPillar owns the log, a
 * throttled rescan through VideoHandler and the merged catalog. VideoPanel.Build creates the
 * widgets once, and VideoPanelDriver calls Refresh every half second while the panel's content
 * shows. Refresh rebinds each list only when a signature string built from its data changes, and a
 * click on any row copies its full name.
 */
using System;
using System.Collections.Generic;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Pillars
{
    /// <summary>
    /// Uses unscaled time, so refreshing continues while the game's time scale is zero.
    /// </summary>
    internal sealed class VideoPanelDriver : KitPanelDriver
    {
        private float _next;

        /// <summary>
        /// Zeroing the deadline makes the first Update after enabling refresh at once.
        /// </summary>
        private void OnEnable() => _next = 0f;

        private void Update()
        {
            // While hidden the deadline is not pushed, so the first visible frame refreshes
            // straight away if half a second has passed.
            if (ContentHidden) return;
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.5f;
            VideoPanel.Refresh();
        }
    }

    // Video: the cinematics this game has, and which ones have a replacement on disk - the
    // catalog plus a live log of what just played. HK1 has no baked catalog, so its panel fills
    // as cinematics trigger.
    internal static class VideoPanel
    {
        public static readonly Vector2 Size = new Vector2(420, 840);

        /// <summary>
        /// Row height before FabricUI.S scaling; the catalog's preferred height is three rows and
        /// the log's six.
        /// </summary>
        private const float RowH = 26;

        private static Text _summary;
        private static GameObject _hk1;
        private static GameObject _logEmpty;
        private static KitList _catalog;
        private static KitList _log;

        /// <summary>
        /// The catalog names in the order their rows are bound.
        /// </summary>
        private static readonly List<string> _names = new();
        /// <summary>
        /// Names seen in the log, matched case-insensitively.
        /// </summary>
        private static readonly HashSet<string> _played = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// _kinds and _heights are scratch buffers that Fill rewrites for whichever list is rebound
        /// next.
        /// </summary>
        private static readonly List<int> _kinds = new();
        private static readonly List<float> _heights = new();

        /// <summary>
        /// Signatures each list was last bound with; null forces a rebind.
        /// </summary>
        private static string _catalogSig, _logSig;

        public static void Build(KitPanel panel)
        {
            RectTransform root = panel.Content;
            HorizontalOrVerticalLayoutGroup column = root.gameObject.AddComponent<KitColumnLayout>();
            column.spacing = FabricUI.S(8);
            column.childControlWidth = column.childControlHeight = true;
            column.childForceExpandWidth = true;
            column.childForceExpandHeight = false;
            // The static signatures outlive a panel, so they are cleared here; otherwise a rebuilt
            // panel's new lists would get no items while the data stayed unchanged.
            _logSig = _catalogSig = null;

            DevHub.PanelHelp(panel, root, 3);

            // Summary + the folder button.
            Transform counts = KitParts.Row(root, "CountRow", 8);
            _summary = KitParts.Label(counts, "", 14, GUIHelper.ColMuted);
            KitParts.Clip(_summary);
            FabricUI.AddLayout(_summary.gameObject, 0, flexibleWidth: 1);
            KitButton.Create(counts, "Folder", Loc.T("Folder"), () =>
            {
                // The folder is created before OpenPath so the path exists when it is opened.
                IOUtil.EnsureDirectoryExists(VideoHandler.VideoLoadPath);
                IOUtil.OpenPath(VideoHandler.VideoLoadPath);
            }, KitVariant.Default, KitSize.Small, "folder", Loc.T("Opens Videos/ in your working folder"));

            // Refresh shows this note only when GameBridge.IsHK1.
            _hk1 = KitParts.Label(root, Loc.T("No baked catalog for this game — cinematics appear here as they play."),
                14, GUIHelper.ColMuted, true).gameObject;

            // The game's cinematics.
            _catalog = KitList.Create(root, "Catalog", MakeCatalogRow, BindCatalogRow);
            // An index past the names gets an empty label.
            _catalog.PositionLabel = i => i < _names.Count ? KitList.Prefix(_names[i]) : "";
            FabricUI.AddLayout(_catalog.gameObject, preferredHeight: FabricUI.S(3 * RowH));

            // The live log.
            FabricUI.CreateSeparator(root);
            Transform logHeader = KitParts.Row(root, "LogHeader", 8);
            FabricUI.AddLayout(KitParts.Label(logHeader, Loc.T("Live cinematic log"), 14, GUIHelper.ColText).gameObject,
                flexibleWidth: 1);
            KitButton.Create(logHeader, "Clear", Loc.T("Clear"), () => { VideoPillar.ClearLog(); Refresh(); },
                KitVariant.Ghost, KitSize.Small);

            _log = KitList.Create(root, "Log", MakeLogRow, BindLogRow);
            // Minimum equal to preferred with no flexible height keeps the log at six rows in a
            // short column.
            FabricUI.AddLayout(_log.gameObject, preferredHeight: FabricUI.S(6 * RowH),
                minHeight: FabricUI.S(6 * RowH), flexibleHeight: 0);

            // Refresh shows either this label or the log list, never both.
            _logEmpty = KitParts.Label(root, Loc.T("No cinematics triggered this session."), 14, GUIHelper.ColFaint,
                true).gameObject;

            panel.gameObject.AddComponent<VideoPanelDriver>();
            // Fills the panel at once; the driver's later calls keep it current.
            Refresh();
        }

        internal static void Refresh()
        {
            // Build has not run, so there are no widgets to fill.
            if (_summary == null) return;
            // At most one VideoHandler.Reload per two seconds, though Refresh itself runs every
            // half second.
            VideoPillar.RescanIfDue();

            SortedSet<string> catalog = VideoPillar.Catalog();
            // Rebuilt from the log each time, so clearing the log also resets the played states.
            _played.Clear();
            for (int i = 0; i < VideoPillar.LogCount; i++) _played.Add(VideoPillar.LogEntry(i).Name);

            int replaceable = 0;
            var sigNames = new System.Text.StringBuilder();
            foreach (string name in catalog)
            {
                bool has = VideoPillar.HasReplacement(name);
                if (has) replaceable++;
                // The + marks a name with a file on disk, so adding or removing a replacement
                // changes the signature.
                sigNames.Append(name).Append(has ? "+|" : "|");
            }
            _summary.text = string.Format(Loc.T("{0} cinematics  ·  {1} replaceable on disk"), catalog.Count, replaceable);
            _hk1.SetActive(GameBridge.IsHK1);

            // Rows are rebound only when this changes. Names a and b, with a replaceable and nothing
            // played, give "a+|b|#1#0".
            string catalogSig = sigNames + "#" + replaceable + "#" + _played.Count;
            // The played count is part of the signature because playing a catalog name changes
            // that row's status without changing any name.
            if (catalogSig != _catalogSig)
            {
                _catalogSig = catalogSig;
                _names.Clear();
                _names.AddRange(catalog);
                // Fill must run right before each SetItems, since both lists share _kinds and
                // _heights.
                Fill(_names.Count);
                _catalog.SetItems(_kinds, _heights);
            }

            int n = VideoPillar.LogCount;
            // A new trigger, even of a name already logged, puts a fresh time at the front and
            // changes this; three entries with "intro" newest give "3intro" followed by its ticks.
            // Because _logSig starts null, the first Refresh with an empty log still binds zero
            // rows.
            string logSig = n == 0 ? "" : n + VideoPillar.LogEntry(0).Name + VideoPillar.LogEntry(0).Time.Ticks;
            _log.gameObject.SetActive(n > 0);
            _logEmpty.SetActive(n == 0);
            if (logSig != _logSig)
            {
                _logSig = logSig;
                Fill(n);
                _log.SetItems(_kinds, _heights);
            }
        }

        /// <summary>
        /// One kind, 0, and one scaled row height per item; both row factories ignore the kind.
        /// </summary>
        private static void Fill(int count)
        {
            _kinds.Clear();
            _heights.Clear();
            for (int i = 0; i < count; i++) { _kinds.Add(0); _heights.Add(FabricUI.S(RowH)); }
        }

        // ---- Rows ----------------------------------------------------------

        // Shared row part: the whole row copies the cinematic name on click.
        private static RectTransform Base(Transform parent, string name, out Text label)
        {
            GameObject go = FabricUI.CreateHorizontalGroup(parent, name, 6,
                new RectOffset(FabricUI.SI(8), FabricUI.SI(8), 0, 0));
            // A fully transparent Image still receives raycasts, so the whole row, not just its
            // text, takes hover and clicks.
            go.AddComponent<Image>().color = Color.clear;
            KitHover.Attach(go);
            go.AddComponent<KitClickable>();
            KitTip.Set(go, null, new KitHint(Loc.T("Copy the name"), KitInput.Click));
            label = KitParts.Label(go.transform, "", 14, GUIHelper.ColText);
            label.gameObject.name = "Name";
            KitParts.Clip(label);
            FabricUI.AddLayout(label.gameObject, 0, flexibleWidth: 1);
            return go.transform as RectTransform;
        }

        private static RectTransform MakeCatalogRow(int kind, Transform parent)
        {
            // After Name come the dot and then Word, which BindCatalogRow finds by their object
            // names.
            RectTransform row = Base(parent, "Cinematic", out Text name);
            KitDot.Create(row);
            Text word = KitParts.Label(row, "", 13, GUIHelper.ColMuted);
            word.gameObject.name = "Word";
            // Under the longest status, so the names' left edges line up.
            FabricUI.AddLayout(word.gameObject, FabricUI.S(70));
            return row;
        }

        private static void BindCatalogRow(RectTransform row, int i)
        {
            string name = _names[i];
            // 108 scaled pixels of the row are kept back from the name for the parts beside it.
            SetName(row, name, FabricUI.S(108));

            var dot = row.Find("Dot").GetComponent<KitDot>();
            var word = row.Find("Word").GetComponent<Text>();
            // A file on disk wins over having played, so a played cinematic with a replacement
            // reads "replaced".
            if (VideoPillar.HasReplacement(name))
            {
                dot.Set(KitDotState.Full, GUIHelper.ColConfirm);
                word.text = Loc.T("replaced");
                word.color = GUIHelper.ColConfirm;
            }
            else if (_played.Contains(name))
            {
                dot.Set(KitDotState.Part, GUIHelper.ColMuted);
                word.text = Loc.T("played");
                word.color = GUIHelper.ColMuted;
            }
            else
            {
                dot.Set(KitDotState.None, GUIHelper.ColFaint);
                word.text = Loc.T("available");
                word.color = GUIHelper.ColFaint;
            }
        }

        private static RectTransform MakeLogRow(int kind, Transform parent)
        {
            RectTransform row = Base(parent, "Trigger", out Text name);
            // BindLogRow finds this as "Chip" and shows it only for entries that played with a
            // replacement.
            KitChip.Create(row, "R", KitChipTone.Ok);
            Text time = KitParts.Label(row, "", 13, GUIHelper.ColFaint);
            time.gameObject.name = "Time";
            FabricUI.AddLayout(time.gameObject, FabricUI.S(60)); // the longest value, a clock time
            return row;
        }

        private static void BindLogRow(RectTransform row, int i)
        {
            var entry = VideoPillar.LogEntry(i);
            SetName(row, entry.Name, FabricUI.S(112));
            row.Find("Chip").gameObject.SetActive(entry.Replaced);
            // Local 24-hour clock time of the trigger, from DateTime.Now.
            row.Find("Time").GetComponent<Text>().text = entry.Time.ToString("HH:mm:ss");
        }

        // The name is truncated and the tap copies the full one.
        private static void SetName(RectTransform row, string name, float taken)
        {
            var label = row.Find("Name").GetComponent<Text>();
            // A catalog row 400 wide leaves 400 − 108 = 292 for the name.
            float width = row.rect.width - taken;
            // At width 1 or less, as before the row has been laid out, the text is set untrimmed.
            if (width > 1) KitText.Fit(label, name, width);
            else label.text = name;
            // Assigned rather than added on each bind, so a click copies the name last bound to
            // this row.
            row.GetComponent<KitClickable>().Click = () => GUIUtility.systemCopyBuffer = name;
        }
    }

    // Cinematic log and catalog for the Video panel.
    public static class VideoPillar
    {
        /// <summary>
        /// Seconds between VideoHandler reloads.
        /// </summary>
        private const float ScanCooldown = 2f;

        // Newest first, so the log can be read as it updates.
        private sealed class CinematicEntry
        {
            public string Name;
            public bool Replaced;
            public DateTime Time;
        }

        /// <summary>
        /// Starts far in the past so the first RescanIfDue always reloads.
        /// </summary>
        private static float _lastScanTime = -999f;
        private static readonly List<CinematicEntry> _log = new();

        /// <summary>
        /// Records a cinematic trigger for the log, newest first. A second trigger of one already
        /// logged moves the entry to the front rather than stacking duplicates.
        /// </summary>
        public static void LogCinematic(string name, bool replaced)
        {
            // The match ignores case, so "Intro" logged after "intro" replaces it, and the new
            // entry takes the latest casing and replaced flag.
            CinematicEntry existing =
                _log.Find(entry => string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing != null) _log.Remove(existing);
            _log.Insert(0, new CinematicEntry { Name = name, Replaced = replaced, Time = DateTime.Now });
        }

        // Panel access, so the catalog, log, and scan cooldown all stay here and the UI never
        // reaches into the class.
        internal static int LogCount => _log.Count;

        /// <summary>
        /// Returns a tuple of the fields, so the panel never holds a CinematicEntry.
        /// </summary>
        internal static (string Name, bool Replaced, DateTime Time) LogEntry(int i) =>
            (_log[i].Name, _log[i].Replaced, _log[i].Time);

        internal static void ClearLog() => _log.Clear();

        internal static void RescanIfDue()
        {
            // Real time since startup, unaffected by the time scale.
            if (Time.realtimeSinceStartup - _lastScanTime < ScanCooldown) return;
            _lastScanTime = Time.realtimeSinceStartup;
            VideoHandler.Reload();
        }

        // The per-game catalog plus every triggered cinematic and every name mapped to a file,
        // sorted case-insensitively so nothing the game played escapes the eye.
        internal static SortedSet<string> Catalog()
        {
            // HK1 has no baked catalog — its panel fills from the cinematics that trigger in your
            // session
            SortedSet<string> catalog = GameBridge.IsHK1
                ? new SortedSet<string>(StringComparer.OrdinalIgnoreCase)
                : new SortedSet<string>(VideoHandler.KnownCinematics, StringComparer.OrdinalIgnoreCase);
            // The set's comparer drops names differing only in case, keeping the first one added,
            // so for non-HK1 games the KnownCinematics spelling stays.
            foreach (CinematicEntry entry in _log) catalog.Add(entry.Name);
            // A mapping whose value is null adds no name.
            foreach (KeyValuePair<string, string> mapping in VideoHandler.VideoFileMap)
                if (mapping.Value != null)
                    catalog.Add(mapping.Key);
            return catalog;
        }

        internal static bool HasReplacement(string name) => VideoHandler.HasReplacement(name);
    }
}
