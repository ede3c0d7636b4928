using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.SceneManagement;
using static tk2dSpriteAnimationClip;
using static Stitchwork.Util.IOUtil;
using Object = UnityEngine.Object;

namespace Stitchwork.Handlers;

/// <summary>
/// Compiles the edited frame dumps in a clip's WIP folder back into sprite
/// files. Each frame is written either as <c>&lt;sprite&gt;.png</c> (every
/// opaque pixel still inside the frame's rect, cropped to that rect) or as
/// <c>&lt;sprite&gt;@p&lt;X&gt;_&lt;Y&gt;.png</c> (the drawing spilled outside
/// the rect; the crop grows to hold it and the pivot goes into the name).
/// Files a new version replaces are moved to a timestamped
/// <c>_displaced-</c> folder inside the WIP folder.
/// </summary>
public static class AnimCanvasCompile
{
	/// <summary>
	/// A frame with up to two opaque pixels outside its rect still compiles in bounds and those
	/// pixels are dropped; three or more makes it a spill.
	/// </summary>
	const int StrayTolerance = 2;

	// Faint pixels below the alpha threshold seen in the current clip pass
	// (reset in CompileParsed); they are treated as empty and reported once
	// per clip.
	static int _faintThisClip;

	/// <summary>
	/// Sentinel outcome kind: the workspace was refused (wrong
	/// <c>_sidecar.yml</c> for the clip) and <b>nothing</b> was written.
	/// </summary>
	public const string Refused = "refused";

	/// <summary>The threshold actually used live (config, clamped 1..255; 16 if the config is unbound).</summary>
	static byte AlphaThreshold
		=> (byte)Mathf.Clamp(Plugin.Config?.AnimCompileAlphaThreshold ?? 16, 1, 255);

	/// <summary>
	/// Compile every edited frame of one clip's WIP folder. Returns one
	/// outcome per frame in sidecar order.
	/// </summary>
	public static List<FrameOutcome> CompileClip(tk2dSpriteAnimationClip clip,
		bool forClipOnly = false)
	{
		var outcomes = new List<FrameOutcome>();
		AnimClipIdentity.Refresh();
		var dir = AnimCanvasAuthoring.WipDirFor(clip);
		if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) {
			var elsewhere = string.IsNullOrEmpty(dir)
				? null : SameNameWipsElsewhere(dir, clip.name);
			Plugin.Logger.LogWarning($"[AnimCompile] '{clip?.name}': no WIP folder — extract first." +
			                         (elsewhere != null
				                         ? $" NOTE: a workspace for a same-named clip exists at {elsewhere}. " +
				                           "It belongs to another rig (regular and cloakless Hornet both have 'idle') " +
				                           "or another library (a crest's override). Select that clip to compile it, or extract this one."
				                         : ""));
			return outcomes;
		}

		string selected = null;
		if (forClipOnly) {
			// A name that is not filesystem-safe would address a different
			// folder once sanitized; refuse rather than guess.
			if (clip.name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) {
				Plugin.Logger.LogWarning($"[AnimCompile] '{clip.name}': clip name isn't filesystem-safe — per-clip compile unavailable for it.");
				return outcomes;
			}
			selected = clip.name;
		}

		var sidecarPath =
			Path.Combine(dir, $"{clip.name.SanitizeForFilesystem()}_sidecar.yml");
		if (!File.Exists(sidecarPath)) {
			var elsewhere = SameNameWipsElsewhere(dir, clip.name);
			Plugin.Logger.LogWarning($"[AnimCompile] '{clip.name}': sidecar missing — re-extract." +
			                         (elsewhere != null ? $" NOTE: a workspace for a same-named clip exists at {elsewhere}; select that clip to compile it." : ""));
			return outcomes;
		}

		// ParseSidecar returns null when no frame entries parse; ForeignSidecar lets that through,
		// and CompileParsed then reports it as unparseable.
		var sc = ParseSidecar(File.ReadAllLines(sidecarPath));
		// A workspace extracted from another clip would write that clip's
		// frames; refuse before anything is written.
		var foreign = ForeignSidecar(clip, sc);
		if (foreign != null) {
			Plugin.Logger.LogWarning($"[AnimCompile] '{clip.name}': {foreign} Nothing was written.");
			outcomes.Add(new FrameOutcome {
				Sprite = clip.name,
				Kind = Refused,
				Detail = Loc.T("this workspace belongs to another clip of this name: extract again, then paste your drawing in"),
			});
			return outcomes;
		}
		return CompileParsed(clip, dir, sc, selected, outcomes);
	}

	/// <summary>
	/// True when <see cref="CompileClip"/> refused to act because the
	/// workspace belongs to another clip.
	/// </summary>
	public static bool IsRefused(List<FrameOutcome> outcomes)
		=> outcomes is [{ Kind: Refused }];

	/// <summary>
	/// Read-only check that a sidecar was produced by extracting
	/// <paramref name="clip"/>. Returns a human reason when it was NOT
	/// (compiling it would write files for a different clip), or <c>null</c>
	/// when it matches or proves nothing.
	///
	/// The test is the set of sprites the clip draws; the animation library
	/// is compared too when both sides name one.
	/// </summary>
	static string ForeignSidecar(tk2dSpriteAnimationClip clip, Sidecar sc)
	{
		if (sc == null) {
			return null;
		}
		var drawn = AnimClipIdentity.SpriteNames(clip);
		var foreign = new List<string>();
		foreach (var f in sc.Frames) {
			// Entries without a sprite name take no part in the ownership test.
			if (string.IsNullOrEmpty(f.Sprite)) {
				continue;
			}
			if (!drawn.Contains(f.Sprite)) {
				foreign.Add(f.Sprite);
			}
		}
		if (foreign.Count > 0) {
			return "the workspace was extracted from another clip: its sidecar lists " +
			       string.Join(", ", foreign) + ", which this clip does not draw (" +
			       string.Join(", ", drawn) + ").";
		}

		var library = AnimClipIdentity.LibraryName(clip);
		// The library is compared only when both the sidecar and the clip name one.
		if (!string.IsNullOrEmpty(sc.Library) && library != null &&
		    !string.Equals(sc.Library, library, StringComparison.Ordinal)) {
			return $"the workspace was extracted from library '{sc.Library}'; this clip is in '{library}'.";
		}
		return null;
	}

	/// <summary>
	/// WIP folders of same-named clips in other collections
	/// (<c>&lt;name&gt;_WIP</c> or <c>&lt;name&gt; (…)_WIP</c>), for the hint
	/// shown when this clip has none. Returns the folders separated by ", ",
	/// or null.
	/// </summary>
	static string SameNameWipsElsewhere(string expectedDir, string clipName)
	{
		try {
			if (!Directory.Exists(SpriteLoader.LoadPath)) {
				return null;
			}
			var safe = clipName.SanitizeForFilesystem();
			List<string> hits = null;
			foreach (var collDir in Directory.GetDirectories(SpriteLoader.LoadPath)) {
				// The glob also matches longer names, such as "idle2_WIP" for clip "idle". The
				// leaf check below keeps only "idle_WIP" and "idle (x)_WIP".
				foreach (var d in Directory.GetDirectories(collDir, safe + "*_WIP")) {
					if (string.Equals(d, expectedDir, StringComparison.OrdinalIgnoreCase)) {
						continue;
					}
					var leaf = Path.GetFileName(d);
					if (!string.Equals(leaf, safe + "_WIP", StringComparison.OrdinalIgnoreCase) &&
					    !(leaf.StartsWith(safe + " (", StringComparison.OrdinalIgnoreCase) &&
					      leaf.EndsWith(")_WIP", StringComparison.OrdinalIgnoreCase))) {
						continue;
					}
					(hits ??= []).Add(Path.GetFileName(collDir) + "/" + leaf);
				}
			}
			return hits == null ? null : string.Join(", ", hits);
		} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
			return null;
		}
	}

	static List<FrameOutcome> CompileParsed(tk2dSpriteAnimationClip clip, string dir, Sidecar sc,
		string clipDest, List<FrameOutcome> outcomes)
	{
		// This also catches a null sidecar, since the property pattern fails on null.
		if (sc is not { CanvasW: > 0, CanvasH: > 0 }) {
			Plugin.Logger.LogWarning($"[AnimCompile] '{clip.name}': sidecar unparseable or missing canvas dims.");
			return outcomes;
		}

		Plugin.Logger.LogInfo($"[AnimCompile] '{clip.name}': compiling {sc.Frames.Count} frame(s) from {dir}"
		                      + (sc.Mirrored ? " (mirrored canvas)" : "")
		                      + (clipDest != null ? $" → per-clip (Clips/{clipDest}/)" : ""));

		// These statics are per pass. The displaced folder name is fixed once here, so every frame
		// of one compile backs up into the same folder. DisplaceSpriteFiles creates it only when a
		// file is actually moved.
		_faintThisClip = 0;
		_displacedCount = 0;
		_displacedDir = Path.Combine(dir, "_displaced-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));

		// How often each sprite name appears in the clip, to warn about
		// shared art on compiles that are not per-clip.
		var nameCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		// Only vanilla frames as resolved by AnimClipIdentity are counted.
		if (clip?.frames != null) {
			for (var fi = 0; fi < clip.frames.Length; fi++) {
				if (!AnimClipIdentity.VanillaFrame(clip, fi, out var c, out var vi)) {
					continue;
				}
				var cDef = c.spriteDefinitions[vi];
				if (cDef != null && !string.IsNullOrEmpty(cDef.name)) {
					// Names are counted case-insensitively, once per frame that uses them.
					nameCount[cDef.name] = nameCount.TryGetValue(cDef.name, out var n) ? n + 1 : 1;
				}
			}
		}

		var anyWithoutBaseline = false;
		foreach (var fe in sc.Frames) {
			if (string.IsNullOrEmpty(fe.BaselineHash)) anyWithoutBaseline = true;
			var outcome = CompileFrame(dir, sc, fe, clipDest);
			outcomes.Add(outcome);
			Plugin.Logger.LogInfo($"[AnimCompile]   {outcome.Sprite}: {outcome.Kind} — {outcome.Detail}");

			// Only frames that were actually written, on shared-output compiles, can affect other
			// uses of the same art.
			if ((outcome.Kind == "inbounds" || outcome.Kind == "spill") &&
			    clipDest == null &&
			    nameCount.TryGetValue(outcome.Sprite, out var occurrences)
			    && occurrences > 1) {
				Plugin.Logger.LogWarning(
					$"[AnimCompile]   '{outcome.Sprite}' is used ×{occurrences} in this clip (and possibly by other clips) — " +
					"shared art changes everywhere it appears. For per-clip divergence use the per-clip compile (Appliqué Clips/ output), which is collision-free by construction.");
			}
		}
		if (anyWithoutBaseline) {
			Plugin.Logger.LogInfo($"[AnimCompile] '{clip.name}': sidecar predates dirty-frame detection (schema 5) — every readable frame was written. Re-extract to enable unchanged-frame skipping.");
		}
		var inbc = 0;
		var spill = 0;
		var unch = 0;
		var skip = 0;
		foreach (var o in outcomes) {
			if (o.Kind == "inbounds") {
				inbc++;
			} else if (o.Kind == "spill") {
				spill++;
			} else if (o.Kind == "unchanged") {
				unch++;
			} else {
				// Every other kind, including skip-error, counts as skipped.
				skip++;
			}
		}
		Plugin.Logger.LogInfo($"[AnimCompile] '{clip.name}': done — {inbc} in-bounds, {spill} spill, {unch} unchanged (not written), " +
		                      $"{skip} skipped" + (_displacedCount > 0 ? $"; {_displacedCount} prior file(s) backed up to {Path.GetFileName(_displacedDir)}/" : "") + ".");
		// At threshold 1 only alpha 0 is below the cut, so no pixel is ever counted as faint.
		if (_faintThisClip > 0 && AlphaThreshold > 1) {
			Plugin.Logger.LogInfo(
				$"[AnimCompile] '{clip.name}': {_faintThisClip} faint pixel(s) below alpha {AlphaThreshold} were " +
				"treated as empty. Painting soft glow/bloom/haze? Lower AnimCompileAlphaThreshold in the config so the fringe survives the cut (keep the canvas free of stray faint pixels at low values).");
		}
		return outcomes;
	}

	// "Unchanged" frames are frames whose canvas pixels hash to the extract
	// baseline recorded in the sidecar. They write NO per-frame files.
	static FrameOutcome CompileFrame(string dir, Sidecar sc, FrameEntry fe, string clipDest = null)
	{
		var path = Path.Combine(dir, fe.DumpedFile);
		if (!File.Exists(path.LongSafe())) {
			return Skip(fe.Sprite, $"edited PNG missing: {fe.DumpedFile}");
		}

		// The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG. The texture is
		// destroyed on the failure path here and by the finally below.
		var full = new Texture2D(2, 2, TextureFormat.RGBA32, false);
		if (!full.LoadImage(File.ReadAllBytes(path.LongSafe()))) {
			Object.Destroy(full);
			return Skip(fe.Sprite, "PNG decode failed");
		}
		try {
			var w = full.width;
			var h = full.height;
			// The rect and pivot are canvas coordinates, so the size must match exactly.
			if (w != sc.CanvasW || h != sc.CanvasH) {
				return Skip(fe.Sprite, string.Format(
					Loc.T("canvas is {0}x{1}, this workspace expects {2}x{3}: extract again, then paste your drawing in"),
					w, h, sc.CanvasW, sc.CanvasH));
			}

			var rx = fe.RectX;
			var ry = fe.RectY;
			var rx1 = fe.RectX + fe.RectW; // exclusive
			var ry1 = fe.RectY + fe.RectH;

			var px = full.GetPixels32();

			// Unchanged canvas → no per-frame files. An absent baseline hash is
			// an older sidecar: unknown changedness, so the frame is compiled.
			if (!string.IsNullOrEmpty(fe.BaselineHash) &&
				string.Equals($"{HashPixels(px):x16}", fe.BaselineHash, StringComparison.OrdinalIgnoreCase)) {
				return new FrameOutcome {
					Sprite = fe.Sprite,
					Kind = "unchanged",
					Detail = "canvas matches the extract baseline — not written",
				};
			}

			// From here on, the rect coordinates apply to the flipped-back buffer.
			if (sc.Mirrored) {
				// A mirrored canvas is flipped back horizontally before analysis.
				MirrorRows(px, w, h);
			}

			// --- Stray / edge analysis over the whole canvas ---
			var stray = 0;
			var threshold = AlphaThreshold;
			// If no pixel reaches the threshold, these keep their sentinel values and stray stays
			// 0. The frame then takes the in-bounds path and writes a fully transparent rect-sized
			// PNG. The spill path is reached only with at least one counted pixel, so the bounds
			// are set there.
			int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
			for (var y = 0; y < h; y++) {
				for (var x = 0; x < w; x++) {
					// GetPixels32 returns rows bottom-up, so y here and in the rect counts from
					// the bottom.
					var a = px[y * w + x].a;
					// With threshold 16, alpha 15 is faint and counted, while alpha 0 is empty and
					// not counted.
					if (a < threshold) {
						if (a > 0) {
							// Faint but non-zero: counted for the per-clip summary.
							_faintThisClip++;
						}
						continue; // treated as empty
					}
					if (x < minX) minX = x;
					if (x > maxX) maxX = x;
					if (y < minY) minY = y;
					if (y > maxY) maxY = y;
					if (x < rx || x >= rx1 || y < ry || y >= ry1) {
						stray++;
					}
				}
			}

			var outDir = clipDest == null
				? Path.Combine(SpriteLoader.LoadPath, fe.Collection, fe.Material)
				// Per-clip output goes under the collection's Clips/ folder
				: Path.Combine(SpriteLoader.LoadPath, fe.Collection, "Clips", clipDest);
			outDir.EnsureDirectoryExists();

			// Per-clip output, and frames whose flip is recorded as None, are
			// written horizontally flipped.
			var restore = clipDest != null ||
			              string.Equals(fe.Flipped, "None", StringComparison.OrdinalIgnoreCase);

			if (stray <= StrayTolerance) {
				// In bounds: one PNG cropped to the frame's rect; up to
				// StrayTolerance stray pixels outside it are dropped.
				var bytes = CropPng(px, w, h, rx, ry, fe.RectW, fe.RectH, restore);
				// Displacing before writing keeps the new file from being moved. It also clears
				// older @p variants, so one version of the sprite remains.
				DisplaceSpriteFiles(outDir, fe.Sprite);
				File.WriteAllBytes(Path.Combine(outDir, fe.Sprite + ".png").LongSafe(), bytes);

				var strayMsg = stray > 0 ? $"; {stray} stray px outside ignored" : "";
				return new FrameOutcome {
					Sprite = fe.Sprite,
					Collection = fe.Collection,
					Kind = "inbounds",
					Detail = $"{fe.RectW}x{fe.RectH} → {fe.Sprite}.png{strayMsg} [{fe.Flipped}]",
				};
			}

			// Spill: the crop grows to cover both the rect and the drawn
			// pixels, and the pivot offset goes into the filename.
			var cropX0 = Mathf.Min(minX, rx);
			var cropY0 = Mathf.Min(minY, ry);
			var cropX1 = Mathf.Max(maxX, rx1 - 1);
			var cropY1 = Mathf.Max(maxY, ry1 - 1);
			var cropW = cropX1 - cropX0 + 1;
			var cropH = cropY1 - cropY0 + 1;

			// Pivot moves with the crop origin; the input pivot itself is in
			// sidecar space (canvas coords).
			var pivotRelX = sc.PivotX - cropX0;
			var pivotRelY = sc.PivotY - cropY0;
			// A flipped crop mirrors the pivot too.
			if (restore) {
				pivotRelX = cropW - 1 - pivotRelX;
			}

			var croppedBytes = CropPng(px, w, h, cropX0, cropY0, cropW, cropH, restore);
			var spillName = $"{fe.Sprite}@p{pivotRelX}_{pivotRelY}.png";
			DisplaceSpriteFiles(outDir, fe.Sprite);
			File.WriteAllBytes(Path.Combine(outDir, spillName).LongSafe(), croppedBytes);

			// Edge-touching spill: the crop reaches the canvas border, so the
			// drawing may have been clipped there. Warn only.
			var atEdge = cropX0 <= 0 || cropY0 <= 0 || cropX1 >= w - 1 || cropY1 >= h - 1;
			var edgeMsg = atEdge ? "; WARNING content at canvas edge — art past the edge is lost (start over with more Canvas room)" : "";
			return new FrameOutcome {
				Sprite = fe.Sprite,
				Collection = fe.Collection,
				Kind = "spill",
				Detail = $"{cropW}x{cropH} @p{pivotRelX}_{pivotRelY} ({stray} px outside) → {spillName}{edgeMsg}",
				AtEdge = atEdge,
			};
		} finally {
			Object.Destroy(full);
		}
	}

	static FrameOutcome Skip(string sprite, string why)
		=> new() { Sprite = sprite, Kind = "skip-error", Detail = why };

	/// <summary>
	/// Mirror a pixel buffer left-to-right in place, row by row.
	/// </summary>
	internal static void MirrorRows(Color32[] px, int w, int h)
	{
		for (var y = 0; y < h; y++) {
			var row = y * w;
			// Stopping at a < b leaves the middle pixel of an odd width in place. For w 5, columns
			// 0↔4 and 1↔3 swap.
			for (int a = row, b = row + w - 1; a < b; a++, b--) {
				(px[a], px[b]) = (px[b], px[a]);
			}
		}
	}

	/// <summary>
	/// FNV-1a over the canvas bytes (r, g, b, a per pixel); a frame that still
	/// matches the sidecar's baseline hash is an untouched frame.
	/// </summary>
	internal static ulong HashPixels(Color32[] px)
	{
		// These are the 64-bit FNV offset basis and prime, and the multiplication relies on
		// wrapping. The result is compared as 16 hex digits, ignoring case.
		ulong h = 14695981039346656037;
		for (var i = 0; i < px.Length; i++) {
			h = (h ^ px[i].r) * 1099511628211;
			h = (h ^ px[i].g) * 1099511628211;
			h = (h ^ px[i].b) * 1099511628211;
			h = (h ^ px[i].a) * 1099511628211;
		}
		return h;
	}

	static string _displacedDir;
	static int _displacedCount;

	/// <summary>
	/// The folder name the last compile pass moved superseded sprite files to
	/// (<c>_displaced-yyyyMMdd-HHmmss/</c> inside the WIP), or null when the
	/// pass displaced nothing.
	/// </summary>
	public static string LastDisplacedFolder
		=> _displacedCount > 0 ? Path.GetFileName(_displacedDir) : null;

	// Read cache for ReadWorkspace: key = dump path, validated by write time;
	// holds whether the dump differs from its baseline.
	static readonly Dictionary<string, (DateTime Written, bool Edited)> _editCache = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// What a clip's WIP folder currently holds.
	/// </summary>
	public sealed class WorkspaceFacts
	{
		public bool OnDisk;            // a WIP folder with a sidecar
		public string From;            // where the pixels were extracted from
		public DateTime When;          // when they were extracted (sidecar)
		public int Canvases;           // frames carrying an extract baseline
		public int Edited;             // baselined frames whose PNG differs now
		public string Shelf;           // newest _replaced-*/ folder, if any
		public int CanvasW;            // issued canvas width (canvas px)
		public int CanvasH;            // issued canvas height
		public bool Mirrored;          // canvas was extracted mirrored
		public float Room = -1f;       // marginFraction the canvas was sized with
	}

	public static WorkspaceFacts ReadWorkspace(tk2dSpriteAnimationClip clip)
	{
		var f = new WorkspaceFacts();
		var dir = AnimCanvasAuthoring.WipDirFor(clip);
		if (dir == null) return f;
		var sidecarPath = Path.Combine(dir, $"{clip.name.SanitizeForFilesystem()}_sidecar.yml");
		if (!File.Exists(sidecarPath.LongSafe())) return f;
		f.OnDisk = true;

		var sc = ParseSidecar(File.ReadAllLines(sidecarPath.LongSafe()));
		if (sc == null) return f;
		f.From = string.IsNullOrEmpty(sc.ExtractedFrom) ? null : sc.ExtractedFrom;
		f.CanvasW = sc.CanvasW;
		f.CanvasH = sc.CanvasH;
		f.Room = sc.Room;
		f.Mirrored = sc.Mirrored;
		// If the recorded time does not parse, the sidecar file's write time stands in.
		f.When = DateTime.TryParse(sc.ExtractedAt, CultureInfo.InvariantCulture,
			DateTimeStyles.None, out var when) ? when : File.GetLastWriteTime(sidecarPath.LongSafe());

		foreach (var fe in sc.Frames) {
			if (string.IsNullOrEmpty(fe.BaselineHash) || string.IsNullOrEmpty(fe.DumpedFile)) continue;
			f.Canvases++;
			var dump = Path.Combine(dir, fe.DumpedFile).LongSafe();
			if (!File.Exists(dump)) continue;
			var written = File.GetLastWriteTimeUtc(dump);
			// The cache is keyed by dump path and rehashed when the file's UTC write time changes.
			// A PNG that fails to decode is recorded as not edited.
			if (!_editCache.TryGetValue(dump, out var c) || c.Written != written) {
				var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
				var hash = tex.LoadImage(File.ReadAllBytes(dump)) &&
				           !string.Equals($"{HashPixels(tex.GetPixels32()):x16}", fe.BaselineHash, StringComparison.OrdinalIgnoreCase);
				Object.Destroy(tex);
				_editCache[dump] = c = (written, hash);
			}
			if (c.Edited) {
				f.Edited++;
			}
		}

		// Newest shelf by ordinal name comparison.
		foreach (var d in Directory.GetDirectories(dir.LongSafe(), "_replaced-*")) {
			var name = Path.GetFileName(d);
			if (f.Shelf == null || string.CompareOrdinal(name, f.Shelf) > 0) f.Shelf = name;
		}
		return f;
	}

	/// <summary>
	/// Move any existing files for this sprite in <paramref name="outDir"/>
	/// into the displaced folder before a new version replaces them.
	/// Covers both the bare PNG and any @-suffixed variants of the same sprite.
	/// </summary>
	static void DisplaceSpriteFiles(string outDir, string sprite)
	{
		if (!Directory.Exists(outDir)) return;
		foreach (var pattern in new[] { sprite + ".png", sprite + "@*.png" }) {
			foreach (var f in Directory.GetFiles(outDir, pattern, SearchOption.TopDirectoryOnly)) {
				_displacedDir.EnsureDirectoryExists();
				// Copy then delete, with overwrite, so a same-named file already in this pass's
				// folder is replaced.
				File.Copy(f.LongSafe(), Path.Combine(_displacedDir, Path.GetFileName(f)).LongSafe(), true);
				File.Delete(f.LongSafe());
				_displacedCount++;
			}
		}
	}

	static byte[] CropPng(Color32[] src, int srcW, int srcH, int x0, int y0, int w, int h, bool flipX = false)
	{
		// A non-positive size still yields a valid PNG, at 1x1.
		if (w <= 0 || h <= 0) {
			var empty = new Texture2D(1, 1, TextureFormat.RGBA32, false);
			var bytes = empty.EncodeToPNG();
			Object.Destroy(empty);
			return bytes;
		}
		// Positions that fall outside the canvas stay default Color32, which is fully transparent.
		var out_ = new Color32[w * h];
		for (var y = 0; y < h; y++) {
			var sy = y0 + y;
			for (var x = 0; x < w; x++)
			{
				// flipX mirrors the crop horizontally.
				var sx = x0 + (flipX ? w - 1 - x : x);
				if (sx < 0 || sx >= srcW || sy < 0 || sy >= srcH) continue;
				out_[y * w + x] = src[sy * srcW + sx];
			}
		}
		var outTex = new Texture2D(w, h, TextureFormat.RGBA32, false);
		outTex.SetPixels32(out_);
		outTex.Apply();
		var png = outTex.EncodeToPNG();
		Object.Destroy(outTex);
		return png;
	}

	sealed class Sidecar
	{
		public int CanvasW, CanvasH, PivotX, PivotY;
		public string Library, ExtractedFrom, ExtractedAt;
		public bool Mirrored;
		public float Room = -1f;
		public readonly List<FrameEntry> Frames = new();
	}

	sealed class FrameEntry
	{
		public string Sprite, Collection, Material, DumpedFile;
		public int RectX, RectY, RectW, RectH;
		/// <summary>
		/// When the flipped line is absent, the value stays Tk2d, so the frame is not restored
		/// unless the compile is per-clip.
		/// </summary>
		public string Flipped = "Tk2d";
		// 16-hex FNV-1a of the extracted canvas; null on older sidecars,
		// which have no baseline to compare against.
		public string BaselineHash;
	}

	public struct FrameOutcome
	{
		public string Sprite, Kind, Detail, Collection;
		public bool AtEdge;
	}

	/// <summary>Tolerant line parser for the tool-written sidecar (not a YAML library).</summary>
	static Sidecar ParseSidecar(string[] lines)
	{
		var sc = new Sidecar();
		FrameEntry cur = null;
		foreach (var raw in lines) {
			var t = raw.Trim();
			// Lines are trimmed first, so indentation carries no meaning; blank lines and #
			// comments are skipped.
			if (t.Length == 0 || t[0] == '#') continue;
			if (t.StartsWith("animationLibrary:")) sc.Library = ParseStr(t);
			else if (t.StartsWith("extractedFrom:")) sc.ExtractedFrom = ParseStr(t);
			else if (t.StartsWith("extractedAt:")) sc.ExtractedAt = ParseStr(t);
			else if (t.StartsWith("issuedCanvas:")) { sc.CanvasW = IntAfter(t, "w:"); sc.CanvasH = IntAfter(t, "h:"); }
			else if (t.StartsWith("pivotInCanvas:")) { sc.PivotX = IntAfter(t, "x:"); sc.PivotY = IntAfter(t, "y:"); }
			else if (t.StartsWith("marginFraction:") &&
			         float.TryParse(t[(t.IndexOf(':') + 1)..].Trim(),
				         NumberStyles.Float,
				         CultureInfo.InvariantCulture,
				         out var room)) sc.Room = room;
			else if (t.StartsWith("mirrored:")) sc.Mirrored = t[(t.IndexOf(':') + 1)..].Trim() == "true";
			else if (t.StartsWith("- spriteName:")) { cur = new FrameEntry { Sprite = ParseStr(t) }; sc.Frames.Add(cur); }
			else if (cur != null && t.StartsWith("collection:")) cur.Collection = ParseStr(t);
			else if (cur != null && t.StartsWith("material:")) cur.Material = ParseStr(t);
			else if (cur != null && t.StartsWith("dumpedFile:")) cur.DumpedFile = ParseStr(t);
			else if (cur != null && t.StartsWith("canvasRect:")) { cur.RectX = IntAfter(t, "x:"); cur.RectY = IntAfter(t, "y:"); cur.RectW = IntAfter(t, "w:"); cur.RectH = IntAfter(t, "h:"); }
			else if (cur != null && t.StartsWith("flipped:")) cur.Flipped = t[(t.IndexOf(':') + 1)..].Trim();
			else if (cur != null && t.StartsWith("baselineHash:")) cur.BaselineHash = ParseStr(t);
		}
		// A sidecar without frame entries counts as unparseable.
		return sc.Frames.Count > 0 ? sc : null;
	}

	/// <summary>Pulls the quoted string value off a <c>key: "value"</c> line.</summary>
	static string ParseStr(string line)
	{
		var q1 = line.IndexOf('"');
		// A missing or unterminated quote yields an empty string, not null.
		if (q1 < 0) return "";
		var q2 = line.IndexOf('"', q1 + 1);
		return q2 < 0 ? "" : line.Substring(q1 + 1, q2 - q1 - 1);
	}

	static int IntAfter(string line, string key)
	{
		var i = line.IndexOf(key, StringComparison.Ordinal);
		// A missing key or unreadable number yields 0. For example, "w: 128" gives 128 and "x:-3"
		// gives -3.
		if (i < 0) return 0;
		var j = i + key.Length;
		while (j < line.Length && line[j] == ' ') j++;
		var start = j;
		if (j < line.Length && (line[j] == '-' || line[j] == '+')) j++;
		while (j < line.Length && char.IsDigit(line[j])) j++;
		return int.TryParse(line.Substring(start, j - start), NumberStyles.Integer,
			CultureInfo.InvariantCulture, out var n) ? n : 0;
	}
}
