/*
 * The list of packs. ReloadAll scans the packs folder (PackLayout.GlobalPacksRoot), the
 * Customizer folder and the plug-ins folder, where a plug-in carries its pack in a Stitchwork or
 * Patchwork subfolder. A pack folder's content is its Stitchwork
 * subfolder, described by its pack.json; a Custom Knight skin there is kept in CustomKnightSkins
 * for the pack manager to convert, and any other folder without one is logged and counted in
 * SkippedFolders. The
 * player's order, enabled packs and switched-off sets are kept by pack identity (StableId) in
 * packs.json in the working folder, so they survive a renamed folder. AllPacks is highest first;
 * each pack's conditions.json and Sets are read and bound in one rule scope. EvaluateSets decides
 * which sets of the enabled packs are on (their rule holds now and the player has not switched
 * them off); those sets' folders are content ahead of their pack's own, and a set that comes or
 * goes flags the reloads of what it holds. Plugin.PluginPackPaths and the pack watchers follow
 * the content folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stitchwork.Util;

namespace Stitchwork.Packs
{
    internal static class PackManager
    {
        /// <summary>Every pack found, highest first, enabled or not.</summary>
        public static List<PackInfo> AllPacks { get; } = new List<PackInfo>();

        /// <summary>The content folders of the enabled packs, highest first: each pack's sets that are on, then its own.</summary>
        public static IEnumerable<string> ActivePackPaths => AllPacks.Where(p => p.IsEnabled).SelectMany(p => p.ActiveSetRoots.Append(p.Path)).ToList();

        /// <summary>Folders in the packs folder that hold no pack.</summary>
        public static int SkippedFolders { get; private set; }

        /// <summary>Custom Knight skin folders in the packs folder, which the pack manager offers to convert.</summary>
        public static List<string> CustomKnightSkins { get; } = new List<string>();

        /// <summary>Stitchwork's own conditions, which every pack may name.</summary>
        public static RuleRegistry BuiltInRules { get; } =
            RuleRegistry.Parse("{ \"conditions\": { \"" + PackMerger.AlwaysName + "\": { \"always\": true } } }", "built-in");

        /// <summary>A full reload is being applied; ReloadCoordinator ends it.</summary>
        public static bool SwitchPending { get; private set; }
        private static readonly Stopwatch SwitchClock = new Stopwatch();

        private static string StateFile => Path.Combine(Plugin.BasePath, "packs.json");

        public static void ReloadAll(string reason)
        {
            var saved = ReadState();
            var found = new List<PackInfo>();
            SkippedFolders = 0;
            CustomKnightSkins.Clear();

            if (Directory.Exists(Paths.PluginPath))
                foreach (string dir in Directory.GetDirectories(Paths.PluginPath))
                    foreach (string inner in new[] { "Stitchwork", "Patchwork" })
                        if (Directory.Exists(Path.Combine(dir, inner))) { found.Add(Read(Path.Combine(dir, inner), PackSource.Plugin)); break; }

            string root = PackLayout.GlobalPacksRoot;
            if (Directory.Exists(root))
                foreach (string dir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    string content = Path.Combine(dir, "Stitchwork");
                    if (Directory.Exists(content)) found.Add(Read(content, PackSource.Global));
                    else if (PackLayout.LooksLikeCustomizerSkin(dir)) { PackLayout.RegisterMarkerRoot(dir); found.Add(Read(dir, PackSource.Customizer)); }
                    else if (PackLayout.LooksLikeCustomKnightSkin(dir)) CustomKnightSkins.Add(dir);
                    else { SkippedFolders++; Plugin.Logger.LogWarning($"[Packs] Skipped {dir}: no pack in it."); }
                }
            if (Directory.Exists(PackLayout.CustomizerRoot))
                foreach (string dir in Directory.GetDirectories(PackLayout.CustomizerRoot))
                    if (PackLayout.LooksLikeCustomizerSkin(dir)) found.Add(Read(dir, PackSource.Customizer));

            // Saved packs keep their place and state; new ones go on top, off until the player
            // turns them on (as the dashboard and the rescan toast tell).
            AllPacks.Clear();
            AllPacks.AddRange(found.Where(p => !saved.ContainsKey(p.StableId)));
            foreach (var p in AllPacks) p.IsEnabled = false;
            foreach (var (id, state) in saved.OrderBy(kv => kv.Value.Order))
            {
                var p = found.FirstOrDefault(f => f.StableId == id && !AllPacks.Contains(f));
                if (p == null) continue;
                p.IsEnabled = state.Enabled;
                foreach (string set in state.Off) p.SetStates[set] = new SetUserState { Off = true };
                AllPacks.Add(p);
            }
            ReloadRulesFromDisk();
            Plugin.RulesWatcher?.RebuildWatchers();
            RefreshContentFolders();
            SaveState();
            Plugin.Logger.LogInfo($"[Packs] {AllPacks.Count} pack(s), {AllPacks.Count(p => p.IsEnabled)} enabled ({reason}).");
        }

        /// <summary>Reads the packs again and starts a switch that the reload coordinator ends.</summary>
        public static void TriggerFullReload()
        {
            ReloadAll("full reload");
            SwitchPending = true;
            SwitchClock.Restart();
            // Everything the packs bring is read again; the coordinator runs the reloads in order
            // and, once they drain, reloads the room or says the packs are applied.
            Handlers.ReloadCoordinator.NoteNewApply();
            Handlers.ReloadCoordinator.RequestSpriteReload();
            Watchers.AudioFileWatcher.ReloadAudio = true;
            Watchers.TextFileWatcher.ReloadText = true;
            Watchers.FontFileWatcher.ReloadFonts = true;
            Handlers.VideoHandler.ReloadVideos = true;
            Handlers.RecolourHandler.ReloadRequested = true;
            if (GameBridge.IsInGameScene && GameBridge.CanReloadScene) Handlers.ReloadCoordinator.RequestSceneReloadAfterDrain();
            else Handlers.ReloadCoordinator.RequestAppliedToastAfterDrain();
        }

        public static void RestartSwitchClock() => SwitchClock.Restart();

        public static void EndSwitch()
        {
            if (!SwitchPending) return;
            SwitchPending = false;
            Plugin.Logger.LogInfo($"[Packs] Switch applied in {SwitchClock.ElapsedMilliseconds} ms.");
        }

        /// <summary>Whether the player switched the set off in the pack at this path.</summary>
        public static bool SetSwitchedOff(string packPath, string set)
        {
            var p = AllPacks.FirstOrDefault(x => IOUtil.SamePath(x.Path, packPath));
            return p != null && set != null && p.SetStates.TryGetValue(set, out var s) && s.Off;
        }

        /// <summary>The global conditions of the enabled packs, highest first, over the built-in ones.</summary>
        public static RuleScope CurrentRuleScope() =>
            RuleScope.Build(BuiltInRules, AllPacks.Where(p => p.IsEnabled).Select(p => (p.Name, p.Rules?.Registry)));

        public static void ReloadRulesFromDisk()
        {
            foreach (var p in AllPacks)
            {
                p.Rules = p.Source == PackSource.Customizer ? null : PackRules.Load(p.Path);
                foreach (var f in p.Rules?.Findings.Where(f => f.Severity == RuleSeverity.Error) ?? Enumerable.Empty<RuleFinding>())
                    Plugin.Logger.LogWarning($"[Packs] {p.Name}: {f.Where}: {f.Text}");
            }
            var scope = CurrentRuleScope();
            foreach (var p in AllPacks) p.Rules?.Bind(scope, p.Name);
            EvaluateSets();
        }

        /// <summary>The set folders on at the last evaluation.</summary>
        private static List<string> _setRoots = new List<string>();

        /// <summary>
        /// Decides which sets of the enabled packs are on: their rule holds now, on the current
        /// scene and packs, and the player has not switched them off. A set that came or went
        /// flags the reloads of what its folder holds.
        /// </summary>
        public static void EvaluateSets()
        {
            string scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            var state = GameRuleState.Begin(scene, AllPacks);
            var now = new List<string>();
            foreach (var p in AllPacks)
            {
                p.ActiveSetRoots = new List<string>();
                if (!p.IsEnabled || p.Rules == null || !p.EvaluateConditions(scene, AllPacks)) continue;
                bool[] on = p.Rules.Evaluate(state);
                for (int i = 0; i < on.Length; i++)
                    if (on[i] && p.UserAllows(p.Rules.Sets[i].Name, scene, AllPacks)) p.ActiveSetRoots.Add(p.Rules.Sets[i].Root);
                now.AddRange(p.ActiveSetRoots);
            }
            var changed = now.Except(_setRoots).Concat(_setRoots.Except(now)).ToList();
            _setRoots = now;
            if (changed.Count == 0) return;
            Plugin.Logger.LogInfo($"[Packs] Sets on in {scene}: {now.Count} ({string.Join(", ", now.Select(Path.GetFileName))}).");
            foreach (string root in changed)
                foreach (string part in PackLayout.ContentRoots.Where(c => Directory.Exists(Path.Combine(root, c))))
                    switch (part)
                    {
                        case "Sounds": Watchers.AudioFileWatcher.ReloadAudio = true; break;
                        case "Text": Watchers.TextFileWatcher.ReloadText = true; break;
                        case "Fonts": Watchers.FontFileWatcher.ReloadFonts = true; break;
                        case "Videos": Handlers.VideoHandler.ReloadVideos = true; break;
                        case "Recolor": Handlers.RecolourHandler.ReloadRequested = true; break;
                        default: Handlers.ReloadCoordinator.RequestSpriteReload(); break;
                    }
            RefreshContentFolders();
        }

        /// <summary>Evaluates the sets again on the next frame, once a mod's answer has moved.</summary>
        private static bool _evaluateDue;
        public static void EvaluateSetsSoon() => _evaluateDue = true;
        public static void PollEvaluateSets()
        {
            if (!_evaluateDue) return;
            _evaluateDue = false;
            EvaluateSets();
        }

        /// <summary>Plugin.PluginPackPaths takes the content folders, and every pack watcher follows them.</summary>
        private static void RefreshContentFolders()
        {
            Plugin.PluginPackPaths.Clear();
            Plugin.PluginPackPaths.AddRange(ActivePackPaths);
            Plugin.RecolorWatcher?.RebuildPackWatchers();
            Plugin.AudioWatcher?.RebuildPackWatchers();
            Plugin.TextWatcher?.RebuildPackWatchers();
            Plugin.SpriteWatcher?.RebuildPackWatchers();
            Plugin.FontWatcher?.RebuildPackWatchers();
        }

        /// <summary>A top-level string of a JSON object, or null when the text or the key is not there.</summary>
        public static string ParseJsonString(string json, string key)
        {
            try { return JObject.Parse(json)[key] is JValue v && v.Type == JTokenType.String ? (string)v : null; }
            catch (JsonException) { return null; }
        }

        /// <summary>The name of the pack at this path, or the folder's name.</summary>
        public static string GetPackName(string packPath)
        {
            var p = AllPacks.FirstOrDefault(x => IOUtil.SamePath(x.Path, packPath) || x.ActiveSetRoots.Any(r => IOUtil.SamePath(r, packPath)));
            if (p != null) return p.DisplayName;
            string leaf = Path.GetFileName(packPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            return string.Equals(leaf, "Stitchwork", StringComparison.OrdinalIgnoreCase)
                ? Path.GetFileName(Path.GetDirectoryName(packPath.TrimEnd(Path.DirectorySeparatorChar))) : leaf;
        }

        private static PackInfo Read(string content, PackSource source)
        {
            JObject man = null;
            string file = Path.Combine(content, "pack.json");
            if (File.Exists(file))
            {
                try { man = JObject.Parse(File.ReadAllText(file)); }
                catch (Exception e) when (e is JsonException || e is IOException)
                { Plugin.Logger.LogWarning($"[Packs] {file} cannot be read: {e.Message}"); }
            }
            string Field(string k) => man?[k] is JValue v && v.Type == JTokenType.String ? (string)v : null;
            string folder = source == PackSource.Customizer ? Path.GetFileName(content) : Path.GetFileName(Path.GetDirectoryName(content));
            return new PackInfo(content, Field("name") ?? folder, source, Field("author"), Field("version"), Field("description"), Field("cover"))
            {
                Stats = PackStats.Scan(content),
            };
        }

        private sealed class SavedState { public int Order; public bool Enabled; public List<string> Off = new List<string>(); }

        private static Dictionary<string, SavedState> ReadState()
        {
            var r = new Dictionary<string, SavedState>();
            try
            {
                if (!File.Exists(StateFile)) return r;
                int i = 0;
                foreach (JObject o in JArray.Parse(File.ReadAllText(StateFile)).OfType<JObject>())
                {
                    string id = (string)o["id"];
                    if (id == null || r.ContainsKey(id)) continue;
                    r[id] = new SavedState { Order = i++, Enabled = (bool?)o["enabled"] ?? true, Off = o["off"]?.Values<string>().ToList() ?? new List<string>() };
                }
            }
            catch (Exception e) when (e is JsonException || e is IOException || e is InvalidCastException)
            { Plugin.Logger.LogWarning($"[Packs] {StateFile} cannot be read; packs keep their defaults: {e.Message}"); }
            return r;
        }

        /// <summary>Writes the order, enabled packs and switched-off sets.</summary>
        public static void SaveState()
        {
            var a = new JArray(AllPacks.Select(p => new JObject
            {
                ["id"] = p.StableId,
                ["enabled"] = p.IsEnabled,
                ["off"] = new JArray(p.SetStates.Where(kv => kv.Value.Off).Select(kv => kv.Key)),
            }));
            try { File.WriteAllText(StateFile, a.ToString()); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            { Plugin.Logger.LogWarning($"[Packs] {StateFile} cannot be written: {e.Message}"); }
        }
    }
}
