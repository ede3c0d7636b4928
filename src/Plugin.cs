using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Stitchwork
{
    /// <summary>
    /// The plug-in that the loader starts: it binds Stitchwork.cfg, settles the working folder,
    /// applies the Harmony patches and starts the parts that run beside the game.
    /// </summary>
    [BepInPlugin(Guid, "Stitchwork", Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "Stitchwork";
        public const string Version = "0.9.1";

        public static Plugin Instance { get; private set; }
        /// <summary>The log; before Awake hands over the loader's source, one of the same name stands in.</summary>
        public new static ManualLogSource Logger { get; private set; } = BepInEx.Logging.Logger.CreateLogSource(Guid);
        public new static StitchworkConfig Config { get; private set; }
        public static Harmony HarmonyInstance { get; private set; }

        /// <summary>The plug-in's own folder, where the loader found its assembly.</summary>
        public static string InstallPath { get; private set; }
        /// <summary>The working folder: packs, dumps and reports live under it.</summary>
        public static string BasePath { get; private set; }

        /// <summary>The enabled packs' folders, in the order they apply.</summary>
        public static List<string> PluginPackPaths { get; } = new List<string>();

        public static bool ShowDevHub { get; set; }
        public static int DevHubTab { get; set; }
        public static bool ShowStatusOverlay => Config != null && Config.ShowStatusOverlay;

        /// <summary>One of Stitchwork's own windows is open.</summary>
        public static bool StitchworkUiOpen => ShowDevHub;
        /// <summary>Stitchwork wants the pointer shown, whatever the game asks for.</summary>
        public static bool CursorWanted => StitchworkUiOpen;

        private void Awake()
        {
            Instance = this;
            Logger = base.Logger;
            Config = new StitchworkConfig(base.Config);
            ConfigFileWatcher = new Watchers.ConfigFileWatcher(base.Config);

            InstallPath = Path.GetDirectoryName(Info.Location);
            BasePath = ResolveWorkingRoot();
            Logger.LogInfo("[Stitchwork] " + Version + " working folder: " + BasePath);

            Util.GameBridge.InitBridge();
            if (Util.BootConfigGC.Sync(Config.AutoEnableIncrementalGC) == Util.BootConfigGC.Result.KeyWritten)
                GUI.MenuNotice.Queue(Util.Loc.T("Restart the game"), Util.Loc.T("Stitchwork turned on incremental garbage collection in boot.config, for smoother frames."),
                    Util.Loc.T("It takes effect the next time the game starts."));
            Util.GCUtil.InitBridge();
            HarmonyInstance = new Harmony(Guid);
            HarmonyInstance.PatchAll(typeof(Plugin).Assembly);
            Handlers.SceneLoadGuard.ApplyPatches(HarmonyInstance);
            Util.DumpSaveGuard.ApplyPatches(HarmonyInstance);
            Handlers.DialogueFlagTracker.ApplyPatches(HarmonyInstance);
            Handlers.AudioClipSites.ApplyPatches(HarmonyInstance);
            Handlers.PoisonTintHandler.ApplyPatches(HarmonyInstance);
            Handlers.SlashColourHandler.ApplyPatches(HarmonyInstance);
            Handlers.ObjectSkinBinding.ApplyPatches(HarmonyInstance);
            Handlers.SceneEntryGate.ApplyPatches(HarmonyInstance);
            Handlers.DialogueTags.ApplyPatches(HarmonyInstance);
            Handlers.AnimationController.ApplyPatches(HarmonyInstance);
            Util.GCUtil.ApplyPatches(HarmonyInstance);
            GUI.Kit.KitInputField.ApplyPatches(HarmonyInstance);
            if (!Util.GameBridge.IsHK1)
            {
                Handlers.VideoGradeSkip.Patch(HarmonyInstance);
                Handlers.VideoTwins.Patch(HarmonyInstance);
                Handlers.VideoHandler.PatchPlayback(HarmonyInstance);
            }
            // A unit whose hook cannot go in stands aside for the session instead of stopping the start.
            try { GUI.CameraDepth.ApplyPatches(HarmonyInstance); }
            catch (Exception e) { Util.PatchGuard.TurnOff(GUI.CameraDepth.Unit, e.Message); }
            Util.TexUtil.Initialize();
            StitchworkApi.BindMainThread();
            StitchworkApi.Conditions.ReadyInternal = StitchworkApi.Fonts.ReadyInternal = StitchworkApi.ObjectSkins.ReadyInternal = true;
            // The packs' sets are decided first, so the loaders below read the room's sets.
            SceneManager.sceneLoaded += (_, _) => Packs.PackManager.EvaluateSets();
            Packs.RuleMods.Changed += (_, _) => Packs.PackManager.EvaluateSetsSoon();
            SceneManager.sceneLoaded += (scene, _) =>
            {
                Util.FrameWatch.OnSceneLoaded(scene.name);
                Util.VisitWatch.OnSceneLoaded(scene.name);
                Util.SceneEntryWatch.OnSceneLoaded(scene.name);
                Handlers.FontHandler.OnSceneLoaded();
            };
            SceneManager.sceneLoaded += (scene, _) => Util.DumpSaveGuard.OnSceneLoaded(scene.name);
            SceneManager.sceneLoaded += (_, _) => Handlers.RecolourHandler.ApplyToScene();
            SceneManager.sceneLoaded += (_, _) => Handlers.SlashColourHandler.ApplyToConfigs();
            Application.quitting += Handlers.AudioCatalog.Flush;
            SceneManager.sceneUnloaded += _ => Handlers.RecolourHandler.OnSceneUnloaded();
            SceneManager.sceneLoaded += (_, _) => Handlers.SpriteLoader.Reload();
            SceneManager.sceneLoaded += (scene, _) => Handlers.SpriteDumper.DumpScene(scene.name);
            SceneManager.sceneLoaded += (_, _) => { Handlers.T2DLoader.ReloadSpritesInScene(); Handlers.T2DLoader.OnSceneLoaded(); };
            Packs.PackManager.ReloadAll("start");
            Util.WorkingRootMigration.Detect();
            Handlers.RecolourHandler.AdoptOldFolder();
            RulesWatcher = new Watchers.RulesFileWatcher();
            RecolorWatcher = new Watchers.RecolorFileWatcher();
            AudioWatcher = new Watchers.AudioFileWatcher();
            TextWatcher = new Watchers.TextFileWatcher();
            SpriteWatcher = new Handlers.SpriteFileWatcher();
            FontWatcher = new Watchers.FontFileWatcher();
            Handlers.SpriteLoader.Reload();
            Util.TextLog.Start();
            Util.MenuReturnWatch.Start();
            GUI.UiDiagnostics.Init();
            Util.HealthCheck.LogBootSummaryOnce();
            Logger.LogInfo("[Stitchwork] " + Version + " loaded.");
        }

        /// <summary>Watches the enabled packs' conditions.json and Sets folders.</summary>
        internal static Watchers.RulesFileWatcher RulesWatcher { get; private set; }
        /// <summary>Watches the Recolor folders of the working root and the enabled packs.</summary>
        internal static Watchers.RecolorFileWatcher RecolorWatcher { get; private set; }
        internal static Watchers.AudioFileWatcher AudioWatcher { get; private set; }
        internal static Watchers.TextFileWatcher TextWatcher { get; private set; }
        internal static Handlers.SpriteFileWatcher SpriteWatcher { get; private set; }
        internal static Watchers.FontFileWatcher FontWatcher { get; private set; }
        /// <summary>Watches Stitchwork.cfg, so an edit made while the game runs takes effect.</summary>
        internal static Watchers.ConfigFileWatcher ConfigFileWatcher { get; private set; }

        /// <summary>After a full sprite reload, runs the scene passes again a little later, for the
        /// objects the room spawns after it has loaded.</summary>
        internal static void ScheduleDeferredApplyPasses()
        {
            if (Instance == null) return;
            if (_deferredPasses != null) Instance.StopCoroutine(_deferredPasses);
            _deferredPasses = Instance.StartCoroutine(DeferredApplyPasses());
        }

        private static Coroutine _deferredPasses;

        private static System.Collections.IEnumerator DeferredApplyPasses()
        {
            foreach (float wait in new[] { 0.5f, 2f })
            {
                yield return new WaitForSecondsRealtime(wait);
                Handlers.T2DLoader.ReloadSpritesInScene();
                Handlers.RecolourHandler.ApplyToScene();
            }
            _deferredPasses = null;
        }

        private void Update()
        {
            GUI.DevProfiler.FrameStart();
            Util.T2DLog.Scan();
            Util.WorkingRootMigration.PollReloadRequest();
            Packs.PackManager.PollEvaluateSets();
            // The watchers' flags and the reloads they ask for, in order.
            Handlers.ReloadCoordinator.Poll();
            GUI.HotkeyController.Poll();
            GUI.DevHub.Tick();
            GUI.EdgeTabShell.Tick();
            // Both compare with the language they saw last, so a change is taken the frame it lands.
            GUI.UiDiagnostics.GameLanguageChanged();
            Handlers.FontHandler.OnGameLanguageChanged();
            GUI.UiDiagnostics.Tick();
            Handlers.AnimationController.Update();
            Handlers.ForegroundWindow.Tick();
            Handlers.HeroColourHandler.Tick();
            Handlers.SceneGrade.Tick();
            Packs.PackConverter.Poll();
            Packs.PackMerger.Poll();
            Handlers.RecolourHandler.TickGlobal();
            Handlers.CollectionCompiler.Tick();
            Util.FrameWatch.Tick();
            Util.VisitWatch.Tick();
            Util.SceneEntryWatch.Tick();
            GUI.ScreenSizeWatch.Tick();
            GUI.EventSystemWatch.Tick();
            GUI.StatusBadge.Ensure();
            GUI.ApplyLine.Ensure();
            GUI.MenuNotice.Ensure();
            GUI.JobProgress.Ensure();
            GUI.TrackingPlate.Ensure();
            GUI.DevProfiler.UpdateDone();
        }

        private void LateUpdate()
        {
            // The recolours are checked once a frame, after the game's own updates may have moved them.
            var enforce = System.Diagnostics.Stopwatch.StartNew();
            Handlers.RecolourHandler.EnforceGlobal();
            Handlers.RecolourHandler.EnforceAmbient();
            GUI.DevProfiler.NoteEnforce((float)enforce.Elapsed.TotalMilliseconds);
            GUI.CameraTracker.LateUpdate();
        }

        /// <summary>
        /// The folder a WorkingRootPath names: empty means the default beside the game, a relative
        /// path is taken from the game's folder.
        /// </summary>
        public static string ConfiguredRoot(string raw)
        {
            raw = (raw ?? "").Trim();
            if (raw.Length == 0) return Path.Combine(Paths.GameRootPath, "Stitchwork");
            return Path.IsPathRooted(raw) ? raw : Path.Combine(Paths.GameRootPath, raw);
        }

        /// <summary>The configured root when it can be made and written; else the install folder.</summary>
        private static string ResolveWorkingRoot()
        {
            string root = ConfiguredRoot(Config.WorkingRootPath);
            string why = Usable(root);
            if (why == null) return root;
            Logger.LogWarning("[Stitchwork] The working folder " + root + " is not usable (" + why + "); the install folder stands in.");
            return InstallPath;
        }

        /// <summary>Null when the folder exists or can be made and takes a file; else the reason.</summary>
        private static string Usable(string root)
        {
            try
            {
                Directory.CreateDirectory(root);
                string probe = Path.Combine(root, ".stitchwork-write-test");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return null;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Saves a new working folder for the next launch. Null when it was taken; otherwise the
        /// reason it was refused, and the setting is left as it was.
        /// </summary>
        public static string SwitchWorkingRoot(string path)
        {
            string why = Usable(ConfiguredRoot(path));
            if (why != null) return why;
            Config.WorkingRootPath = (path ?? "").Trim();
            Logger.LogInfo("[Stitchwork] Working folder set to " + ConfiguredRoot(path) + "; it takes effect on the next launch.");
            return null;
        }
    }
}
