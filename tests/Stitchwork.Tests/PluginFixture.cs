using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Stitchwork.Tests
{
    /// <summary>
    /// Starts the plug-in once for every test, as the example host does: the loader's folders in a
    /// fresh game folder, the log captured, the plug-in added by the loader, a scene loaded.
    /// </summary>
    public sealed class PluginFixture : IDisposable
    {
        public string GameRoot { get; }
        public List<string> Log { get; } = new List<string>();

        public PluginFixture()
        {
            GameRoot = Path.Combine(Path.GetTempPath(), "stitchwork-tests-" + Guid.NewGuid().ToString("N"));
            Paths.SetRoot(GameRoot);
            // A working folder kept from before the recolour folder's rename.
            Directory.CreateDirectory(Path.Combine(GameRoot, "Stitchwork", "Recolour"));
            File.WriteAllText(Path.Combine(GameRoot, "Stitchwork", "Recolour", "Old_Town.txt"), "");
            // The player asked for incremental GC; the game's boot.config lacks its line, and the
            // player was launched without it.
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "Stitchwork.cfg"), "[Performance]\nAutoEnableIncrementalGC = true\n");
            Application.dataPath = Path.Combine(GameRoot, "Game_Data");
            Directory.CreateDirectory(Application.dataPath);
            File.WriteAllText(Path.Combine(Application.dataPath, "boot.config"), "gfx-enable-gfx-jobs=1\n");
            UnityEngine.Scripting.GarbageCollector.isIncremental = false;
            BepInEx.Logging.Logger.LogEvent += (_, e) => { lock (Log) Log.Add(e.ToString()); };
            Chainloader.Start(typeof(Plugin));
            SceneManager.LoadScene("Menu_Title");
            StandInEngine.Tick(3);
        }

        public bool Logged(string part) { lock (Log) return Log.Exists(l => l.Contains(part)); }

        public void Dispose()
        {
            try { Directory.Delete(GameRoot, true); } catch (IOException) { }
        }
    }

    /// <summary>The pointer, as the tests use it.</summary>
    internal static class Pointer
    {
        /// <summary>A click on the object, as a mouse button's press and release over it.</summary>
        public static void Click(GameObject go, UnityEngine.EventSystems.PointerEventData.InputButton button = UnityEngine.EventSystems.PointerEventData.InputButton.Left) =>
            UnityEngine.EventSystems.ExecuteEvents.Execute(go, new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { button = button },
                UnityEngine.EventSystems.ExecuteEvents.pointerClickHandler);
    }

    [CollectionDefinition("Plugin")]
    public sealed class PluginCollection : ICollectionFixture<PluginFixture> { }
}
