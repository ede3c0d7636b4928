using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stitchwork.Util;
using UnityEngine;

namespace Stitchwork.Packs
{
	// Pack merger: creates a new, standalone pack from a chosen base pack plus extra
	// packs used as Sets.
	//
	// The new pack contains every game-relative file of its parts (Sprites /
	// Spritesheets / Sounds / Videos / Fonts / Recolor text); _WIP files are left out.
	// When there are sets, conditions.json is written beside the manifest.
	//
	// The plan, manifest and registry text are made on the main thread before the
	// copy starts; the copy touches only .NET file APIs on a background thread.
	internal static class PackMerger
	{
		// The implicit always-on rule: a set with no conditions is enabled under this name.
		internal const string AlwaysName = "Always";
		private const string OldRecolourFolder = "Recolour";

		internal sealed class Part
		{
			public PackInfo Pack;
			public string SetName;
			/// <summary>
			/// A set with no rule is enabled by the always-on rule.
			/// </summary>
			public RuleNode When;  // null for a part that is always on
		}

		internal sealed class Plan
		{
			public string Name;         // the pack's folder name, under Packs/
			public string Folder;       // <packs root>/<Name>
			public string Root;         // <Folder>/Stitchwork, where the game reads it
			public string Cover;        // file name written into Root

			public Part Base;
			public readonly List<Part> Sets = new List<Part>();
			/// <summary>
			/// The path within Root uses '/', and the copy turns it into the platform separator.
			/// </summary>
			public readonly List<ValueTuple<string, string>> Files = new List<ValueTuple<string, string>>();  // source → path within Root
			public int LeftOut;         // _WIP files left out
		}

		// What the background thread did: the main thread reads this only once the
		// copy has finished.
		internal sealed class Result
		{
			public string Name;
			public string Root;            // where the new pack is
			public string Error;           // could not create the pack at all
			public int Copied;
			public int Sets;               // Sets written
			public int LeftOut;
			public readonly List<string> Failed = new List<string>();
		}

		private static readonly Dictionary<string, List<ValueTuple<string, string>>> _content = new Dictionary<string, List<ValueTuple<string, string>>>(StringComparer.OrdinalIgnoreCase);

		private static volatile bool _running;
		private static volatile bool _finished;
		private static volatile int _total;
		private static volatile int _processed;
		private static volatile string _current;
		private static Plan _plan;
		private static string _manifest;
		private static string _registry;
		private static Result _result;
		private static Action<Result> _done;

		internal static bool Running => _running;
		internal static int Total => _total;
		internal static int Processed => _processed;
		internal static string Current => _current;
		// For timing the copy: realtimeSinceStartup, set when the copy begins.
		internal static float StartedAt { get; private set; }

		// Where a pack with this name is written. The name is a folder under Packs/,
		// so it is cleaned of invalid characters.
		internal static string FolderFor(string name) =>
			Path.Combine(PackLayout.GlobalPacksRoot, IOUtil.SafeFolderName(name));

		// The name the set from this pack is registered under. Conditions.json keys
		// sets by name, so two sets with the same name would override each other.
		internal static string SetName(string packName, int place, ICollection<string> taken)
		{
			// Built-in condition names count as taken too, so a set never shares a name with one.
			// Matching is case-insensitive.
			bool IsTaken(string s) => PackManager.BuiltInRules.Conditions.ContainsKey(s) ||
				taken.Any(t => string.Equals(t, s, StringComparison.OrdinalIgnoreCase));

			var cleaned = new StringBuilder();
			foreach (var c in packName ?? "")
			{
				if (c == ' ' || c == '-') cleaned.Append('_');
				else if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_')
					cleaned.Append(c);
			}
			// Spaces and hyphens become underscores and other characters are dropped, then runs of
			// underscores collapse. "Cool -- Pack!" becomes "Cool____Pack", then "Cool_Pack".
			var s0 = Regex.Replace(cleaned.ToString(), "_+", "_").Trim('_');
			// A name with nothing usable left falls back to its place, e.g. place 3 gives "Pack3".
			if (s0.Length == 0) s0 = "Pack" + place;
			// The name never starts with a digit: "3D Art" becomes "P3D_Art".
			if (char.IsDigit(s0[0])) s0 = "P" + s0;
			var name = s0;
			// Suffixes start at 2: if "My_Pack" is taken, the next tries are "My_Pack_2", then
			// "My_Pack_3".
			for (var i = 2; IsTaken(name); i++) name = s0 + "_" + i;
			return name;
		}

		// Forgets the cached game-relative file list of every pack.
		internal static void ForgetContent() => _content.Clear();

		// How many of rootB's game-relative files are also in rootA's. Comparison is
		// the path within the root, case-insensitively.
		internal static int Shared(string rootA, string rootB)
		{
			// _WIP excluded from both sides.
			var a = new HashSet<string>(Content(rootA).Where(f => !IsWip(f.Item2)).Select(f => f.Item2), StringComparer.OrdinalIgnoreCase);
			// Each of rootB's paths is counted once per entry, so the result is at most rootB's
			// non-_WIP file count.
			return Content(rootB).Count(f => !IsWip(f.Item2) && a.Contains(f.Item2));
		}

		// The merged pack's content, where it will be: the base's files at the top,
		// each set's under Sets/<its name>/. _WIP files are left out.
		internal static Plan MakePlan(string name, Part basePart, IEnumerable<Part> sets, string baseCover)
		{
			var plan = new Plan { Name = name.Trim(), Base = basePart };
			plan.Folder = FolderFor(plan.Name);
			plan.Root = Path.Combine(plan.Folder, "Stitchwork");

			Add(plan, basePart.Pack.Path, "");
			foreach (var s in sets) { plan.Sets.Add(s); Add(plan, s.Pack.Path, "Sets/" + s.SetName + "/"); }

			if (!string.IsNullOrEmpty(baseCover) && File.Exists(baseCover))
			{
				plan.Cover = Path.GetFileName(baseCover);
				plan.Files.Add((baseCover, plan.Cover));
			}

			// Where two entries hold the same path, the first wins, and the path may
			// appear only once: the copy cannot overwrite its own write.
			var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			// The base's files go in first, so a duplicate path keeps the base's copy over any
			// later entry. Duplicates can come from a pack with both Recolor and the old Recolour
			// folder, since both map to Recolor/. The copy uses File.Copy without overwrite, so a
			// second entry for the same path would fail.
			plan.Files.RemoveAll(f => !seen.Add(f.Item2));
			return plan;
		}

		private static void Add(Plan plan, string root, string prefix)
		{
			foreach (var (source, rel) in Content(root))
			{
				if (IsWip(rel)) { plan.LeftOut++; continue; }
				plan.Files.Add((source, prefix + rel));
			}
		}

		// The game-relative files of a pack's top folders: source path and path
		// within the pack, cached per root.
		internal static List<ValueTuple<string, string>> Content(string root)
		{
			// The cache is keyed by root, case-insensitively, and goes stale until ForgetContent.
			// Callers get the cached list itself and must not change it.
			if (_content.TryGetValue(root, out var cached)) return cached;

			var list = new List<ValueTuple<string, string>>();
			// The old folder comes last, so a file in both Recolor and Recolour keeps the Recolor
			// copy once duplicates are removed.
			foreach (var top in PackLayout.ContentRoots.Append(OldRecolourFolder))  // a pack still using the old name
			{
				var dir = Path.Combine(root, top);
				if (!Directory.Exists(dir)) continue;
				var renamed = top == OldRecolourFolder ? "Recolor" : top;
				foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
				{
					if (IsJunk(file)) continue;
					// For dir "X/Sprites" and file "X/Sprites/a/b.png", this adds
					// "Sprites/a/b.png".
					list.Add((file, renamed + "/" + Rel(dir, file)));
				}
			}
			_content[root] = list;
			return list;
		}

		// The conditions.json text: a rule for each set that has conditions, and every
		// set enabled by its own rule or, without one, by the always-on rule.
		internal static string RegistryText(Plan plan) =>
			RuleRegistry.Write(
				plan.Sets.Where(s => s.When != null)
					.Select(s => new RuleDef { Name = s.SetName, Node = s.When }),
				plan.Sets.Select(s => new RuleSetDef { Name = s.SetName, When = s.When != null ? s.SetName : AlwaysName }));

		// Starts the copy; done is called on the main thread once it has finished.
		// Nothing written so far is removed if it fails.
		internal static void Start(Plan plan, Action<Result> done)
		{
			// A second Start while a copy runs is ignored, and its done action is never called.
			if (_running) return;
			// The folder must not exist yet, so the copy never writes into an existing pack.
			if (Directory.Exists(plan.Folder))
			{
				done?.Invoke(new Result { Name = plan.Name, Error = string.Format(Loc.T("A folder named {0} is already in Packs/."), Path.GetFileName(plan.Folder)) });
				return;
			}

			_plan = plan;
			_done = done;
			// The manifest and registry as text, for the copy to write.
			_manifest = Manifest(plan);
			_registry = RegistryText(plan);
			_result = new Result { Name = plan.Name, Root = plan.Root, Sets = plan.Sets.Count, LeftOut = plan.LeftOut };
			_total = plan.Files.Count;
			_processed = 0;
			_current = null;
			_finished = false;
			// Set before the thread starts, so Running is already true when Start returns.
			_running = true;
			StartedAt = Time.realtimeSinceStartup;
			Plugin.Logger.LogInfo($"[PackMerger] '{plan.Name}' → '{plan.Root}': base '{plan.Base.Pack.Name}', sets {string.Join(", ", plan.Sets.Select(s => $"{s.SetName} ('{s.Pack.Name}')"))}; {plan.Files.Count} file(s), {plan.LeftOut} in _WIP left out.");
			var thread = new Thread(Copy) { IsBackground = true, Name = "Stitchwork pack merge" };
			thread.Start();
		}

		// Main thread, each frame: hands the result to the done action once the copy
		// has finished.
		internal static void Poll()
		{
			// _finished is set only after the whole result is written, so the result is complete
			// here.
			if (!_finished) return;
			_finished = false;
			// State is reset before done runs, so done may call Start again.
			_running = false;
			var result = _result;
			var done = _done;
			_plan = null;
			_result = null;
			_done = null;
			// Caches are dropped so the next plan reads the packs and the new pack from disk.
			ForgetContent();
			Plugin.Logger.LogInfo(result.Error != null
				? $"[PackMerger] Failed: {result.Error}"
				: $"[PackMerger] Done: '{result.Name}', {result.Sets} set(s), {result.Copied} copied, {result.Failed.Count} not copied.");
			done?.Invoke(result);
		}

		// Background thread: .NET file APIs only.
		private static void Copy()
		{
			var plan = _plan;
			var result = _result;
			try
			{
				Directory.CreateDirectory(IOUtil.LongSafe(plan.Root));
				// The manifest is written before any file copies, so a pack whose copies partly
				// fail still has one.
				File.WriteAllText(IOUtil.LongSafe(Path.Combine(plan.Root, "pack.json")), _manifest);
				if (plan.Sets.Count > 0)
					File.WriteAllText(IOUtil.LongSafe(Path.Combine(plan.Root, "conditions.json")), _registry);
				foreach (var (source, rel) in plan.Files)
				{
					_current = Path.GetFileName(rel);
					var dest = Path.Combine(plan.Root, rel.Replace('/', Path.DirectorySeparatorChar));
					try
					{
						Directory.CreateDirectory(IOUtil.LongSafe(Path.GetDirectoryName(dest)));
						File.Copy(IOUtil.LongSafe(source), IOUtil.LongSafe(dest), false);
						result.Copied++;
					}
					catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
					{
						result.Failed.Add($"{Path.GetFileName(source)}: {e.Message}");
					}
					// Failed files count too, so Processed reaches Total.
					_processed++;
				}
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
			{
				result.Error = e.Message;
			}
			finally
			{
				_current = null;
				// Last, so that Poll sees the completed result.
				_finished = true;
			}
		}

		// The new pack's manifest: its name, the base pack's author, a description
		// naming every merged pack, and the cover if it is not the default 'cover.png'.
		private static string Manifest(Plan plan)
		{
			var names = new[] { plan.Base }.Concat(plan.Sets).Select(p => p.Pack.Name).ToList();
			// ["A", "B", "C"] gives "A, B and C"; a single name stands alone.
			var from = names.Count == 1 ? names[0] : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1];

			var obj = new JObject { ["name"] = plan.Name };
			if (!string.IsNullOrEmpty(plan.Base.Pack.Author)) obj["author"] = plan.Base.Pack.Author;
			obj["description"] = "Merged from " + from + ".";
			if (plan.Cover != null && !plan.Cover.Equals("cover.png", StringComparison.OrdinalIgnoreCase))
				obj["cover"] = plan.Cover;
			// The JSON text ends with a newline.
			return obj.ToString(Formatting.Indented) + "\n";
		}

		private static string Rel(string root, string file) =>
			file.Substring(root.Length).TrimStart('/', '\\').Replace('\\', '/');

		// Work in progress: any path part ending in _WIP. Such files are left out of a merge.
		internal static bool IsWip(string rel) => rel.Split('/').Any(p => p.EndsWith("_WIP", StringComparison.OrdinalIgnoreCase));

		private static bool IsJunk(string file)
		{
			var name = Path.GetFileName(file);
			// .DS_Store is matched case-sensitively; the other two are not.
			return name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)
				|| name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)
				|| name.Equals(".DS_Store", StringComparison.Ordinal);
		}
	}

	// Push / Pull between a pack and the mod's working folders.
	//
	// The pack's Sprites/Spritesheets/Sounds/Videos/Fonts/Recolor are mapped to the matching mod
	// folders by these names alone.
	//
	// _WIP work stays where it is in both directions. Text is not part of the exchange.
	//
	// A merge copies only what is new or changed and keeps any destination copy that is newer.
	// A replace pull first moves the working folders' game files into a Backups/ folder.
	public static class PushPull
	{
		// The folders, and what belongs in each one: lowercased extensions, and named files.
		private static readonly string[] Png = { ".png" };

		private static readonly (string dir, string[] exts, string[] files)[] Moved =
		{
			("Sprites", Png, null),
			("Spritesheets", Png, null),
			("Sounds", Handlers.AudioHandler.SupportedExtensions, new[] { "mute.txt" }),
			("Videos", Handlers.VideoHandler.SupportedExtensions, null),
			("Fonts", new[] { ".ttf", ".otf" }, null),
			("Recolor", new[] { ".txt" }, null),
		};

		/// <summary>
		/// Named files are matched against the whole relative path, so "mute.txt" counts only at
		/// the top of Sounds, not in a subfolder.
		/// </summary>
		private static bool GameFile(string rel, string[] exts, string[] files) =>
			Array.IndexOf(exts, Path.GetExtension(rel).ToLowerInvariant()) >= 0
			|| (files != null && files.Any(f => string.Equals(rel, f, StringComparison.OrdinalIgnoreCase)));

		// The pack Push and Pull act on: null until one is picked.
		public static PackInfo Target { get; private set; }

		// What the last Push or Pull did, shown under the buttons.
		public static string LastSummary { get; private set; }

		// Picks the target and records it in the settings file, so the pick survives a
		// restart. Passing null goes back to "no pack".
		public static void SetTarget(PackInfo pack)
		{
			Target = pack;
			// The pick is a decision, so resolving must not quietly replace it.
			_targetResolved = true;
			if (Plugin.Config?.TargetPackPathEntry != null)
				Plugin.Config.TargetPackPathEntry.Value = pack?.Path ?? "";
			if (pack != null && Plugin.Config != null)
				Plugin.Config.TargetPackSkipped = false;
		}

		// Whether the saved pick has been looked up.
		private static bool _targetResolved;

		// The pack the saved pick names, if it is still loaded. Looked up again when the
		// current target is no longer among the packs.
		public static PackInfo ResolveTarget()
		{
			// A target that is no longer among the loaded packs is looked up again from the saved
			// path.
			if (Target != null && !PackManager.AllPacks.Contains(Target)) _targetResolved = false;
			if (_targetResolved) return Target;
			_targetResolved = true;
			var saved = Plugin.Config?.TargetPackPath;
			Target = string.IsNullOrEmpty(saved)
				? null
				: PackManager.AllPacks.FirstOrDefault(p => string.Equals(p.Path, saved, StringComparison.OrdinalIgnoreCase));
			return Target;
		}

		// Customizer packs cannot be pushed to.
		public static bool TargetIsReadOnly =>
			Target != null && PackLayout.IsCustomizerPack(Target.Path);

		// Copies the working folders' game files into the pack.
		public static void Push()
		{
			if (Target == null || TargetIsReadOnly || TargetGone()) return;

			var t = new Tally();
			// Everything to copy is collected first, then copied.
			var copies = new List<ValueTuple<string, string, string>>();
			foreach (var (dir, exts, files) in Moved)
				Collect(Path.Combine(Plugin.BasePath, dir), Path.Combine(Target.Path, dir), exts, files, t, copies);
			foreach (var (src, dst, rel) in copies)
				CopyIfChanged(src, dst, rel, t);

			LastSummary = Summary(
				string.Format(Loc.T("Pushed to {0}: {1} new · {2} updated · {3} unchanged"), Target.DisplayName, t.New, t.Updated, t.Unchanged),
				t,
				Loc.T("{0} kept: the pack's copy is newer"));
			Plugin.Logger.LogInfo($"[PushPull] {LastSummary}");
		}

		// The counts, then what was kept, what was left out, and a note on text.
		private static string Summary(string counts, Tally t, string keptLine)
		{
			var parts = new List<string> { counts };
			if (t.Kept > 0 && keptLine != null) parts.Add(string.Format(keptLine, t.Kept));
			if (t.LeftOut > 0) parts.Add(string.Format(Loc.T("{0} work files left out"), t.LeftOut));
			parts.Add(Loc.T("text moves in the Text tab"));
			return string.Join(" · ", parts);
		}

		// Copies the pack's game files into the working folders. A customizer pack's
		// T2D sheets go to Spritesheets/T2D and its other PNGs to Spritesheets,
		// leaving its Texture2D folder out.
		public static void Pull(bool replace)
		{
			if (Target == null || TargetGone()) return;

			var t = new Tally();
			var copies = new List<ValueTuple<string, string, string>>();
			if (PackLayout.IsCustomizerPack(Target.Path))
			{
				Collect(PackLayout.T2DSheetsRoot(Target.Path), Path.Combine(Plugin.BasePath, "Spritesheets", "T2D"), Png, null, t, copies);
				// The pack root is scanned here with its Texture2D top folder skipped.
				Collect(Target.Path, Path.Combine(Plugin.BasePath, "Spritesheets"), Png, null, t, copies, "Texture2D");
				// Nothing in a customizer pack counts as left out.
				t.LeftOut = 0;
			}
			else
				foreach (var (dir, exts, files) in Moved)
					Collect(Path.Combine(Target.Path, dir), Path.Combine(Plugin.BasePath, dir), exts, files, t, copies);

			// Where the replace option moved the working files, relative to the mod folder.
			string tucked = null;
			var removed = 0;
			if (replace)
			{
				// Cleared only once the pack is known to hold something.
				if (copies.Count == 0)
				{
					LastSummary = string.Format(Loc.T("Nothing to pull from {0}: the working folder stays as it is. Pull reads the pack's top folders, not Sets/ or Text/."), Target.DisplayName);
					Plugin.Logger.LogInfo($"[PushPull] {LastSummary}");
					return;
				}
				(removed, tucked) = ClearWorkspaceContent();
			}

			foreach (var (src, dst, rel) in copies)
				CopyIfChanged(src, dst, rel, t);

			LastSummary = replace
				? Summary(string.Format(Loc.T("Pulled (replace) from {0}: {1} removed · {2} copied"), Target.DisplayName, removed, t.New + t.Updated + t.Unchanged), t, null)
					+ (tucked != null ? " · " + string.Format(Loc.T("the removed files are in {0}"), tucked) : "")
				: Summary(
					string.Format(Loc.T("Pulled (merge) from {0}: {1} new · {2} updated · {3} unchanged"), Target.DisplayName, t.New, t.Updated, t.Unchanged),
					t,
					Loc.T("{0} kept: the working folder's copy is newer"));
			Plugin.Logger.LogInfo($"[PushPull] {LastSummary}");
		}

		private sealed class Tally
		{
			/// <summary>
			/// The buffers are shared by every comparison of one Push or Pull.
			/// </summary>
			public int New, Updated, Unchanged, Kept, LeftOut;

			// The CopyIfChanged comparison buffers, one pair per tally.
			public readonly byte[] BufA = new byte[64 * 1024];
			public readonly byte[] BufB = new byte[64 * 1024];
		}

		// Adds every game file under srcRoot to copies, with its destination under
		// dstRoot. _WIP files and, if given, a top folder are skipped; other files
		// are counted as left out.
		private static void Collect(string srcRoot, string dstRoot, string[] exts, string[] files, Tally t,
			List<ValueTuple<string, string, string>> copies, string skipTopDir = null)
		{
			if (!Directory.Exists(srcRoot)) return;
			foreach (var src in Directory.EnumerateFiles(srcRoot, "*", SearchOption.AllDirectories))
			{
				// This assumes srcRoot has no trailing separator. rel keeps the platform
				// separators, e.g. "a\b.png" on Windows.
				var rel = src.Substring(srcRoot.Length + 1);
				if (IsWipPath(rel)) continue;                     // _WIP work stays where it is
				// The separator is part of the match, so a folder like "Texture2DExtra" is not
				// skipped.
				if (skipTopDir != null && rel.StartsWith(skipTopDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
				// Only non-game files count as left out; _WIP files do not.
				if (!GameFile(rel, exts, files)) { t.LeftOut++; continue; }  // not a game file
				// A file named only by its extension, such as ".png", is skipped without being
				// counted.
				if (string.IsNullOrEmpty(Path.GetFileNameWithoutExtension(src))) continue; // a dotfile
				copies.Add((src, Path.Combine(dstRoot, rel), rel));
			}
		}

		private static void CopyIfChanged(string src, string dst, string rel, Tally t)
		{
			src = IOUtil.LongSafe(src);
			dst = IOUtil.LongSafe(dst);
			var srcInfo = new FileInfo(src);
			var dstInfo = new FileInfo(dst);
			if (dstInfo.Exists)
			{
				// The length check comes first, so files of different sizes are never read.
				if (dstInfo.Length == srcInfo.Length && IOUtil.SameFileBytes(src, dst, t.BufA, t.BufB))
				{
					t.Unchanged++;
					return;
				}
				// The destination wins only if it is strictly newer. Differing bytes with equal
				// times are overwritten.
				if (dstInfo.LastWriteTimeUtc > srcInfo.LastWriteTimeUtc)
				{
					t.Kept++;
					Plugin.Logger.LogInfo($"[PushPull] Kept {rel}: the destination's copy is newer than the source's.");
					return;
				}
				File.Copy(src, dst, true);
				t.Updated++;
			}
			else
			{
				IOUtil.EnsureDirectoryExists(Path.GetDirectoryName(dst));
				File.Copy(src, dst);
				t.New++;
			}
			// The copy takes the source's time, so later newer-wins checks compare edit times, not
			// copy times.
			File.SetLastWriteTimeUtc(dst, srcInfo.LastWriteTimeUtc);
		}

		// Moves every game file out of the working folders into a dated
		// Backups/pull-replace/ folder, leaving _WIP work where it is.
		//
		// Returns how many files it moved, and the backup folder's path relative to
		// the mod folder, or null if nothing was moved.
		private static (int count, string tucked) ClearWorkspaceContent()
		{
			var count = 0;
			var label = Path.Combine("Backups", "pull-replace", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
			var label2 = Path.Combine(Plugin.BasePath, label);

			foreach (var (dir, exts, files) in Moved)
			{
				var root = Path.Combine(Plugin.BasePath, dir);
				if (!Directory.Exists(root)) continue;
				// The list is taken first because files are moved out of the tree being
				// enumerated.
				foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).ToList())
				{
				var rel = file.Substring(root.Length + 1);  // folders below the scanned root keep their relative paths
				if (IsWipPath(rel)) continue;               // _WIP work stays
				if (!GameFile(rel, exts, files)) continue;

				// The backup keeps the folder layout, e.g.
				// Backups/pull-replace/<yyyyMMdd-HHmmss>/Sprites/a/b.png.
				var dest = IOUtil.LongSafe(Path.Combine(label2, dir, rel));
				IOUtil.EnsureDirectoryExists(Path.GetDirectoryName(dest));
				File.Move(IOUtil.LongSafe(file), dest);
				count++;
				}
			}

			if (count > 0) Plugin.Logger.LogInfo($"[PushPull] Pull (replace) moved {count} file(s) to {label2}");
			// The relative label is returned for the summary; the log shows the full path.
			return (count, count > 0 ? label : null);
		}

		/// <summary>
		/// Unlike IsWip, this splits on both separators, since these paths come from the file
		/// system.
		/// </summary>
		private static bool IsWipPath(string rel) =>
			rel.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
				.Any(p => p.EndsWith("_WIP", StringComparison.OrdinalIgnoreCase));

		private static bool TargetGone()
		{
			// When the folder is gone, the summary says so and the caller does nothing.
			if (Directory.Exists(Target.Path)) return false;
			LastSummary = string.Format(Loc.T("{0}'s folder is not there now. Press Rescan in Packs, then pick the target again."), Target.DisplayName);
			Plugin.Logger.LogWarning($"[PushPull] The target's folder is gone: {Target.Path}");
			return true;
		}
	}
}
