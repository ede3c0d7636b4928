using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Stitchwork.Handlers;
using Stitchwork.Util;

namespace Stitchwork.Packs
{
    // Imports a skin from a mod Stitchwork can't read.
    //
    // A Customizer skin keeps its spritesheets and videos under folder names a pack can hold as
    // they are. A Custom Knight skin carries its own file names, which are translated through
    // `PackLayout.CustomKnightMap`.
    //
    // The pack is written to a new folder under `PackLayout.GlobalPacksRoot`; the copy runs on a
    // background thread and `Poll()` hands the result back.
    internal static class PackConverter
    {
        internal enum Source
        {
            Customizer,
            CustomKnight,
        }

        internal sealed class Result
        {
            public Source Kind;
            public string Name;
            public string Target;
            public string Error;

            public int Copied;
            public readonly List<string> LeftOut = new List<string>();
            public readonly List<string> Failed = new List<string>();
        }

        private sealed class Plan
        {
            public Source Kind;
            public string Name;
            public string SourceName;
            public string Folder;
            public string Cover;
            // From absolute path to the path inside the pack's `Stitchwork` folder.
            public readonly List<(string Abs, string Rel)> Files
                = new List<(string, string)>();

            public readonly List<string> LeftOut = new List<string>();
        }

        /// <summary>
        /// These flags are shared with the copy thread. That thread sets `_finished` last, and
        /// `Poll` checks only `_finished` before it reads `_result`.
        /// </summary>
        private static volatile bool _running;
        private static volatile bool _finished;
        private static volatile int _total;
        private static volatile int _processed;
        private static volatile string _current;

        private static Plan _plan;
        private static Result _result;
        private static Action<Result> _done;

        internal static bool Running => _running;
        internal static int Total => _total;
        internal static int Processed => _processed;
        internal static string Current => _current;
        /// <summary>
        /// This is read from UnityEngine.Time, so it is set in `Start` on the calling thread and
        /// never on the copy thread.
        /// </summary>
        internal static float StartedAt { get; private set; }

        // Whether the KnightInSilksong plugin is loaded, matched case-insensitively.
        internal static bool KnightInSilksongPresent =>
            BepInEx.Bootstrap.Chainloader.PluginInfos.Keys.Any(k =>
                k.IndexOf("knightinsilksong", StringComparison.OrdinalIgnoreCase) >= 0);

        // Where a skin is written: a folder that does not exist yet, numbered if the name is taken.
        internal static string TargetFor(string name, Source kind)
        {
            string folder = IOUtil.SafeFolderName(name)
                          + (kind == Source.CustomKnight ? " (Knight)" : " (Stitchwork)");
            string root = PackLayout.GlobalPacksRoot;
            string target = Path.Combine(root, folder);
            // Numbering starts at 2, giving "Name (Stitchwork)", then "Name (Stitchwork) 2", "Name
            // (Stitchwork) 3".
            for (int n = 2; Directory.Exists(target); n++)
                target = Path.Combine(root, string.Format("{0} {1}", folder, n));
            return target;
        }

        internal static void Start(string path, string name, Source kind, Action<Result> done)
        {
            // A second import while one runs is ignored, and its `done` is never called.
            if (_running) return;
            Plan plan = kind == Source.CustomKnight ? PlanKnight(path, name) : PlanCustomizer(path, name);
            // If nothing can be used, `done` runs at once on this thread, and no folder or thread
            // is created.
            if (plan.Files.Count == 0)
            {
                var none = new Result { Kind = kind, Name = plan.Name, Error = Loc.T("The skin has no file that Stitchwork can use.") };
                none.LeftOut.AddRange(plan.LeftOut);
                done?.Invoke(none);
                return;
            }

            _plan = plan;
            _done = done;
            _result = new Result { Kind = kind, Name = plan.Name, Target = plan.Folder };
            _result.LeftOut.AddRange(plan.LeftOut);
            _total = plan.Files.Count;
            _processed = 0;
            _current = null;
            _finished = false;
            // This is set before the thread starts, so a repeated `Start` returns early.
            _running = true;
            StartedAt = UnityEngine.Time.realtimeSinceStartup;
            Plugin.Logger.LogInfo($"[PackConverter] {kind} skin '{name}' → '{plan.Folder}': {plan.Files.Count} file(s), {plan.LeftOut.Count} left out.");
            // `_plan` and `_result` are assigned before the thread starts. The thread owns
            // `_result` until it sets `_finished`.
            new Thread(Copy) { IsBackground = true, Name = "Stitchwork pack conversion" }.Start();
        }

        /// <summary>
        /// This does nothing until the copy has finished. It then calls `done` once, on the thread
        /// that polls.
        /// </summary>
        internal static void Poll()
        {
            if (!_finished) return;
            // Everything is cleared before `done` runs, so `done` may start another import.
            _finished = false; _running = false;
            var result = _result; var done = _done;
            _plan = null; _result = null; _done = null;
            Plugin.Logger.LogInfo(result.Error != null
                ? "[PackConverter] Failed: " + result.Error
                : $"[PackConverter] Done: '{result.Name}', {result.Copied} copied, {result.Failed.Count} not copied, {result.LeftOut.Count} left out.");
            done?.Invoke(result);
        }

        // ---- Plans ---------------------------------------------------------

        // Everything a Customizer skin can ship as-is: the images of its T2D sheet tree, its
        // images below the top folder, its `sactx-` images, an `icon.png` cover, and its videos.
        //
        // Folders ending in `_WIP` are skipped.
        private static Plan PlanCustomizer(string path, string name)
        {
            var plan = new Plan { Kind = Source.Customizer, SourceName = name, Name = name + " (Stitchwork)" };
            plan.Folder = TargetFor(name, Source.Customizer);

            // The sheet tree, wherever the skin keeps it, copied under `Spritesheets/T2D`.
            string sheets = PackLayout.T2DSheetsRoot(path);
            if (Directory.Exists(sheets))
                foreach (string f in Directory.EnumerateFiles(sheets, "*.png", SearchOption.AllDirectories))
                {
                    string rel = Rel(sheets, f);
                    // The sheet tree is planned first, so its files win any duplicate target in
                    // `DropDuplicateTargets`.
                    if (!IsWip(rel)) plan.Files.Add((f, "Spritesheets/T2D/" + rel));
                }

            foreach (string f in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                string rel = Rel(path, f);
                // A top `Texture2D` folder is skipped in this pass. Its images reach the pack only
                // if they lie inside the sheet tree.
                if (IsWip(rel) || rel.StartsWith("Texture2D/", StringComparison.OrdinalIgnoreCase)) continue;

                string ext = Path.GetExtension(f).ToLowerInvariant();
                // This relies on `Rel` having turned every separator into '/'.
                bool atTop = rel.IndexOf('/') < 0;
                if (ext == ".png")
                {
                    // An image keeps its folders. For example, "Hornet/a.png" becomes
                    // "Spritesheets/Hornet/a.png".
                    if (!atTop) plan.Files.Add((f, "Spritesheets/" + rel));
                    else if (PackLayout.IsPackagingAsset(f))
                    {
                        // Only the first "icon" image becomes the cover.
                        if (plan.Cover == null && Path.GetFileNameWithoutExtension(f).Equals("icon", StringComparison.OrdinalIgnoreCase))
                        {
                            plan.Cover = "icon.png";
                            plan.Files.Add((f, "icon.png"));
                        }
                    }
                    else if (rel.StartsWith("sactx-", StringComparison.OrdinalIgnoreCase))
                        plan.Files.Add((f, "Spritesheets/T2D/" + rel));
                    else
                        plan.LeftOut.Add(rel);
                }
                else if (Array.IndexOf(VideoHandler.SupportedExtensions, ext) >= 0)
                {
                    // Videos at the top of the skin or in a cinematic folder go to `Videos`; any
                    // other video is left out.
                    if (atTop || IsCinematicFolder(rel)) plan.Files.Add((f, "Videos/" + Path.GetFileName(f)));
                    else plan.LeftOut.Add(rel);
                }
            }

            DropDuplicateTargets(plan);
            return plan;
        }

        // Two of a skin's files aimed at one file of the pack, compared case-insensitively: the
        // first is kept and the later one is left out, listed with its folder.
        private static void DropDuplicateTargets(Plan plan)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int n = 0; n < plan.Files.Count; n++)
                if (!seen.Add(plan.Files[n].Rel))
                {
                    string from = plan.Files[n].Abs;
                    // For example, "…/skin/Video/intro.mp4" is listed as "Video/intro.mp4".
                    plan.LeftOut.Add(Path.GetFileName(Path.GetDirectoryName(from)) + "/" + Path.GetFileName(from));
                    // The index steps back so the item that shifted into this slot is still
                    // checked.
                    plan.Files.RemoveAt(n--);
                }
        }

        // The two top-level folder names a skin's cinematics are taken from.
        private static bool IsCinematicFolder(string rel)
        {
            // This throws if `rel` has no '/'.
            string first = rel.Substring(0, rel.IndexOf('/'));
            return first.Equals("VideoClip", StringComparison.OrdinalIgnoreCase)
                || first.Equals("Video", StringComparison.OrdinalIgnoreCase);
        }

        // The files at the top of a Custom Knight skin that `PackLayout.CustomKnightMap` knows,
        // under their mapped names. Other images and every subfolder are listed as left out.
        private static Plan PlanKnight(string path, string name)
        {
            var plan = new Plan { Kind = Source.CustomKnight, SourceName = name, Name = name + " (Knight)" };
            plan.Folder = TargetFor(name, Source.CustomKnight);

            var map = PackLayout.CustomKnightMap;
            // Only top-level files are scanned. A file that is not in the map and not a .png is
            // ignored without being listed.
            foreach (string p in Directory.EnumerateFiles(path))
            {
                string file = Path.GetFileName(p);
                // The first map entry whose name matches wins.
                int i = Array.FindIndex(map, m => m.Item1.Equals(file, StringComparison.OrdinalIgnoreCase));
                if (i >= 0) plan.Files.Add((p, map[i].Item2));
                else if (Path.GetExtension(p).Equals(".png", StringComparison.OrdinalIgnoreCase))
                    plan.LeftOut.Add(file);
            }
            foreach (string p in Directory.EnumerateDirectories(path))
                plan.LeftOut.Add(Path.GetFileName(p) + "/");
            return plan;
        }

        // ---- Copy (background thread) ---------------------------------------

        private static void Copy()
        {
            var plan = _plan; var result = _result;
            try
            {
                string folder = Path.Combine(plan.Folder, "Stitchwork");
                Directory.CreateDirectory(IOUtil.LongSafe(folder));
                // The manifest goes first. If it cannot be written, `Error` is set and no file is
                // copied.
                File.WriteAllText(IOUtil.LongSafe(Path.Combine(folder, "pack.json")), Manifest(plan));

                foreach (var (abs, rel) in plan.Files)
                {
                    _current = Path.GetFileName(rel);
                    string target = Path.Combine(folder, rel.Replace('/', Path.DirectorySeparatorChar));
                    try
                    {
                        Directory.CreateDirectory(IOUtil.LongSafe(Path.GetDirectoryName(target)));
                        // The target folder was new when planned, so an existing file fails here
                        // rather than being replaced. Each failure is recorded and the copy goes
                        // on.
                        File.Copy(IOUtil.LongSafe(abs), IOUtil.LongSafe(target), overwrite: false);
                        result.Copied++;
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    { result.Failed.Add(Path.GetFileName(abs) + ": " + e.Message); }
                    // Failed files count too, so `Processed` reaches `Total`.
                    _processed++;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            { result.Error = e.Message; }
            finally { _current = null; _finished = true; }
        }

        // The pack's manifest: its name, a description naming the source skin, and the cover if
        // there is one.
        private static string Manifest(Plan plan)
        {
            string description = plan.Kind == Source.CustomKnight
                ? "Converted from the Custom Knight skin '" + plan.SourceName + "' for KnightInSilksong. Ask the skin's creator before you share it."
                : "Converted from the Customizer skin '" + plan.SourceName + "'.";
            var s = new System.Text.StringBuilder();
            s.Append("{\n  \"name\": ").Append(Json(plan.Name)).Append(",\n  \"description\": ").Append(Json(description));
            if (plan.Cover != null) s.Append(",\n  \"cover\": ").Append(Json(plan.Cover));
            return s.Append("\n}\n").ToString();
        }

        private static string Json(string s)
        {
            // Quotes and backslashes are escaped, and control characters become spaces. For
            // example, a"b becomes "a\"b".
            var esc = new System.Text.StringBuilder("\"");
            foreach (char c in s)
                if (c == '"' || c == '\\') esc.Append('\\').Append(c);
                else if (c < ' ') esc.Append(' ');
                else esc.Append(c);
            return esc.Append('"').ToString();
        }

        /// <summary>
        /// `file` must begin with `root`. For example, "C:\skin" and "C:\skin\A\b.png" give
        /// "A/b.png".
        /// </summary>
        private static string Rel(string root, string file) =>
            file.Substring(root.Length).TrimStart('/', '\\').Replace('\\', '/');

        /// <summary>
        /// Any path segment counts, so a whole `_WIP` folder and everything below it is skipped.
        /// </summary>
        private static bool IsWip(string rel) =>
            rel.Split('/').Any(part => part.EndsWith("_WIP", StringComparison.OrdinalIgnoreCase));
    }
}
