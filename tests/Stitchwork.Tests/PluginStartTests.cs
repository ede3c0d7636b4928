/*
 * Checks what the plug-in's start left in the shared fixture: the instances and log line from
 * Awake, the renamed working folder and the config file, the refusal of a file as working root,
 * the boot.config line and its restart notice, and the not-ready answer to an API call made before
 * Awake.
 */
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Stitchwork.Tests
{
    [Collection("Plugin")]
    public class PluginStartTests
    {
        private readonly PluginFixture _f;
        public PluginStartTests(PluginFixture f) { _f = f; }

        [Fact]
        public void AwakeCompletes()
        {
            Assert.NotNull(Plugin.Instance);
            Assert.NotNull(Plugin.HarmonyInstance);
            // On failure the whole captured log is shown as the message.
            Assert.True(_f.Logged("loaded."), string.Join("\n", _f.Log));
            Assert.Equal(Path.Combine(Paths.GameRootPath, "Stitchwork"), Plugin.BasePath);
            Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, "Stitchwork.cfg")));
            // The old Recolour/ folder is taken over under its new name.
            Assert.True(File.Exists(Path.Combine(Plugin.BasePath, "Recolor", "Old_Town.txt")));
            Assert.False(Directory.Exists(Path.Combine(Plugin.BasePath, "Recolour")));
        }

        [Fact]
        public void SwitchWorkingRootRefusesAFileAndKeepsTheSetting()
        {
            string file = Path.Combine(_f.GameRoot, "not-a-folder");
            File.WriteAllText(file, "x");
            string before = Plugin.Config.WorkingRootPath;
            // A non-null return is the refusal message, and the setting must stay as it was.
            Assert.NotNull(Plugin.SwitchWorkingRoot(file));
            Assert.Equal(before, Plugin.Config.WorkingRootPath);

            string folder = Path.Combine(_f.GameRoot, "Elsewhere");
            Assert.Null(Plugin.SwitchWorkingRoot(folder));
            // ConfiguredRoot turns the stored setting back into the folder; the earlier setting is
            // put back afterwards.
            Assert.Equal(folder, Plugin.ConfiguredRoot(Plugin.Config.WorkingRootPath));
            Plugin.Config.WorkingRootPath = before;
        }

        [Fact]
        public void AWrittenBootConfigShowsTheRestartNoticeOnTheTitleScreen()
        {
            // The fixture's config asked for incremental GC and its boot.config lacked the line,
            // so start wrote the key.
            Assert.Equal(Util.BootConfigGC.Result.KeyWritten, Util.BootConfigGC.LastResult);
            Assert.Contains("gc-max-time-slice=3", File.ReadAllLines(Path.Combine(Application.dataPath, "boot.config")));
            UnityEngine.SceneManagement.SceneManager.LoadScene("Menu_Title");
            StandInEngine.Tick(2);
            Assert.Contains(Object.FindObjectsOfType<Text>(), t => t.text == "Restart the game" && t.gameObject.activeInHierarchy);
            var gotIt = Object.FindObjectsOfType<GUI.Kit.KitButton>().First(b => b.name == "GotIt");
            // One click on GotIt and a tick dismiss the notice.
            Pointer.Click(gotIt.gameObject);
            StandInEngine.Tick();
            Assert.DoesNotContain(Object.FindObjectsOfType<Text>(), t => t.text == "Restart the game" && t.gameObject.activeInHierarchy);
        }

        [Fact]
        public void AnApiCallBeforeThePluginStartsIsAnsweredNotReady()
        {
            // A fresh copy of the plug-in's assembly, as another plug-in sees it before Awake has run.
            var early = new System.Runtime.Loader.AssemblyLoadContext("early", true);
            try
            {
                // Reflection is needed because this copy's types are distinct from the ones the
                // test was compiled against.
                var api = early.LoadFromAssemblyPath(typeof(Plugin).Assembly.Location).GetType("Stitchwork.StitchworkApi");
                object registered = api.GetNestedType("Fonts").GetMethod("Register").Invoke(null, new object[] { "early.mod", "Serif", "/no/serif.ttf" });
                Assert.Equal(false, registered);
                // The result is recorded per caller id and read back here as not-ready.
                Assert.Equal("not-ready", api.GetMethod("LastResult").Invoke(null, new object[] { "early.mod" }));
                Assert.True(_f.Logged("Fonts.Register was called by early.mod, but it is not ready"));
            }
            finally { early.Unload(); }
        }
    }
}
