/*
 * The full dump: with sprite dumping on and a save loaded, it walks every scene of the build
 * through the game's own scene transition, so each scene's sprites are dumped on load, and ends
 * the session at the title screen without saving (DumpSaveGuard blocks every write meanwhile).
 * It starts from the dev hub's button or by holding FullDumpKey, and stops early when
 * FullDumpCancelKey is held. Visited scenes are written to Dumps/fulldump-progress.txt, so a new
 * run goes on where the last one stopped, and a finished run clears the file.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Stitchwork.Handlers
{
    internal static class SceneTraverser
    {
        private const float StartHoldSeconds = 1.5f, CancelHoldSeconds = 1f;
        /// <summary>Frames a scene is given after its load, so its sprites reach the dump.</summary>
        private const int SettleFrames = 30;
        /// <summary>Seconds a scene may take to load before it is skipped.</summary>
        private const float LoadTimeout = 60f;

        internal static bool IsTraversing { get; private set; }
        internal static int Total { get; private set; }
        internal static int Processed { get; private set; }
        internal static string CurrentScene { get; private set; }
        /// <summary>The dump's progress within the current scene, if any; empty between scenes.</summary>
        internal static string SubProgress { get; private set; } = "";
        internal static float StartedAt { get; private set; }
        internal static float StartHoldFraction { get; private set; }
        internal static float CancelHoldFraction { get; private set; }
        internal static string StartKeyName => Plugin.Config.FullDumpKey.ToString();
        internal static string CancelKeyName => Plugin.Config.FullDumpCancelKey.ToString();

        /// <summary>The outcome of the last run, for its end card; null before any.</summary>
        internal static string TerminalTitle { get; private set; }
        internal static string TerminalDetail { get; private set; }
        internal static float TerminalFrac { get; private set; }
        internal static float TerminalAt { get; private set; }
        /// <summary>True when the last run visited every scene.</summary>
        internal static bool TerminalWhole { get; private set; }

        /// <summary>A game is in progress, so scenes can be entered from it.</summary>
        internal static bool InGame => GameBridge.IsInGameScene;

        internal static string ProgressFile => Path.Combine(SpriteDumper.DumpPath, "fulldump-progress.txt");

        private static float _startHeld, _cancelHeld;
        private static bool _cancel;

        /// <summary>Each frame: a held start key starts the walk, a held cancel key stops it.</summary>
        internal static void PollStart()
        {
            if (Plugin.Config == null) return;
            float dt = Time.unscaledDeltaTime;
            if (IsTraversing)
            {
                _cancelHeld = Input.GetKey(Plugin.Config.FullDumpCancelKey) ? _cancelHeld + dt : 0f;
                CancelHoldFraction = Mathf.Clamp01(_cancelHeld / CancelHoldSeconds);
                if (_cancelHeld >= CancelHoldSeconds) _cancel = true;
                return;
            }
            string refusal = StartRefusal;
            bool can = refusal == null;
            // A press that cannot start the walk is told why, as the dev hub's hint tells it.
            if (!can && Input.GetKeyDown(Plugin.Config.FullDumpKey)) GUI.ReloadToast.ShowDumpRefused(refusal);
            _startHeld = can && Input.GetKey(Plugin.Config.FullDumpKey) ? _startHeld + dt : 0f;
            StartHoldFraction = Mathf.Clamp01(_startHeld / StartHoldSeconds);
            if (_startHeld < StartHoldSeconds) return;
            _startHeld = 0f;
            StartHoldFraction = 0f;
            TraverseAllScenes();
        }

        /// <summary>Why the walk cannot start now (sprite dumping off before no save loaded); null when it can.</summary>
        internal static string StartRefusal =>
            !Plugin.Config.DumpSprites ? Loc.T("Turn on sprites on scene load first: the full dump is that dump, driven through every scene.")
            : !InGame ? Loc.T("Load a save first: the full dump walks the world from a game in progress.")
            : null;

        internal static void TraverseAllScenes()
        {
            if (IsTraversing || !Plugin.Config.DumpSprites || !InGame) return;
            List<string> scenes = new List<string>();
            for (int i = 0; i < SceneManager.sceneCountInBuildSettings; i++)
            {
                string name = Path.GetFileNameWithoutExtension(SceneUtility.GetScenePathByBuildIndex(i));
                if (!string.IsNullOrEmpty(name) && !GameBridge.IsMenuSceneName(name)) scenes.Add(name);
            }
            HashSet<string> done = File.Exists(ProgressFile)
                ? new HashSet<string>(File.ReadAllLines(ProgressFile)) : new HashSet<string>();
            Total = scenes.Count;
            Processed = scenes.Count(done.Contains);
            IsTraversing = true;
            _cancel = false;
            CancelHoldFraction = 0f;
            StartedAt = Time.realtimeSinceStartup;
            DumpSaveGuard.Engage();
            Plugin.Logger.LogInfo($"[FullDump] Start: {Total - Processed} of {Total} scene(s) to visit.");
            Plugin.Instance.StartCoroutine(Walk(scenes.Where(s => !done.Contains(s)).ToList()));
        }

        private static IEnumerator Walk(List<string> todo)
        {
            Directory.CreateDirectory(SpriteDumper.DumpPath);
            string failed = null;
            foreach (string scene in todo)
            {
                if (_cancel) break;
                CurrentScene = scene;
                GameManager gm = GameManager.instance;
                if (gm == null) { failed = Loc.T("The game left the session."); break; }
                gm.BeginSceneTransition(new GameManager.SceneLoadInfo { SceneName = scene, EntryGateName = "" });
                float until = Time.realtimeSinceStartup + LoadTimeout;
                while (SceneManager.GetActiveScene().name != scene && Time.realtimeSinceStartup < until && !_cancel) yield return null;
                for (int f = 0; f < SettleFrames && !_cancel; f++) yield return null;
                if (SceneManager.GetActiveScene().name != scene)
                {
                    Plugin.Logger.LogWarning($"[FullDump] {scene} did not load; skipped.");
                    continue;
                }
                File.AppendAllText(ProgressFile, scene + "\n");
                Processed++;
            }
            bool whole = failed == null && !_cancel && Processed >= Total;
            if (whole && File.Exists(ProgressFile)) File.Delete(ProgressFile);
            TerminalWhole = whole;
            TerminalFrac = Total > 0 ? (float)Processed / Total : 1f;
            TerminalTitle = whole ? Loc.T("Full dump finished") : _cancel ? Loc.T("Full dump cancelled") : Loc.T("Full dump stopped");
            TerminalDetail = failed ?? string.Format(Loc.T("{0} of {1} scenes dumped"), Processed, Total);
            TerminalAt = Time.realtimeSinceStartup;
            Plugin.Logger.LogInfo("[FullDump] " + TerminalTitle + ": " + TerminalDetail);
            IsTraversing = false;
            CurrentScene = null;
            GameBridge.ReturnToMainMenuNoSave();
        }
    }
}
