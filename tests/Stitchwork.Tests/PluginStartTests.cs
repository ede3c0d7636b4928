using System.IO;
using BepInEx;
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
            Assert.NotNull(Plugin.SwitchWorkingRoot(file));
            Assert.Equal(before, Plugin.Config.WorkingRootPath);

            string folder = Path.Combine(_f.GameRoot, "Elsewhere");
            Assert.Null(Plugin.SwitchWorkingRoot(folder));
            Assert.Equal(folder, Plugin.ConfiguredRoot(Plugin.Config.WorkingRootPath));
            Plugin.Config.WorkingRootPath = before;
        }
    }
}
