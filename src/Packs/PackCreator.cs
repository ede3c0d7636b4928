using System.IO;
using Newtonsoft.Json.Linq;
using Stitchwork.Util;

namespace Stitchwork.Packs
{
    // Makes an empty pack: the folder and the one file a reader checks.
    internal static class PackCreator
    {
        internal static string Create(string name, string author, out string error)
        {
            error = null;
            // A null name is treated as empty.
            name = (name ?? "").Trim();
            string folder = IOUtil.SafeFolderName(name);
            // A name with nothing left after sanitizing is refused.
            if (folder.Length == 0) { error = Loc.T("Give the pack a name."); return null; }

            // A new pack goes to the root, where every reader looks (PackLayout.GlobalPacksRoot).
            string root = PackLayout.GlobalPacksRoot;
            string target = Path.Combine(root, folder);
            // Unlike a converted skin, an existing folder is an error here and is not numbered.
            if (Directory.Exists(target))
            {
                error = string.Format(Loc.T("The Packs folder already has a folder named {0}."), folder);
                return null;
            }

            // The manifest: name, optional author, a starting version and an empty description.
            string modfolder = Path.Combine(target, "Stitchwork");
            // The manifest keeps the trimmed name as typed, not the sanitized folder name.
            var manifest = new JObject { ["name"] = name };
            if (!string.IsNullOrWhiteSpace(author)) manifest["author"] = author.Trim();
            manifest["version"] = "0.1.0";
            manifest["description"] = "";

            try
            {
                Directory.CreateDirectory(modfolder);
                File.WriteAllText(Path.Combine(modfolder, "pack.json"), manifest.ToString());
                PackGitIgnore.WriteBeside(modfolder);
            }
            catch (System.Exception e) when (e is IOException || e is System.UnauthorizedAccessException)
            { error = e.Message; return null; }

            Plugin.Logger.LogInfo($"[PackCreator] New pack '{name}' at {modfolder}");
            // This returns the `Stitchwork` subfolder, not the pack folder. Every failure returns
            // null with `error` set.
            return modfolder;
        }
    }
}
