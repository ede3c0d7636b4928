using System.IO;

namespace Stitchwork.Handlers
{
    /// <summary>
    /// Where dumps of the game's own assets are written: everything under the working folder's
    /// Dumps, sprites in Dumps/Sprites/&lt;collection&gt;/&lt;material&gt;. Older dumps kept their
    /// collections directly under Dumps, which is still read as a fallback.
    /// </summary>
    public static class SpriteDumper
    {
        public static string DumpPath => Path.Combine(Plugin.BasePath, "Dumps");

        public static string SpriteDumpPath => Path.Combine(DumpPath, "Sprites");

        /// <summary>Where sheet replacements are cut into loose files by the dev hub's conversion.</summary>
        public static string ConvertPath => Path.Combine(DumpPath, "Converted");
    }
}
