/*
 * Turns each canvas PNG in a clip's WIP workspace back into sprite PNGs under the sprite loader's
 * folders, steered by the YAML sidecar written at extract time. CompileClip finds the workspace
 * and sidecar, refuses a sidecar from another clip, and takes in a numbered export from a painting
 * program. It then hands off to CompileParsed, which runs CompileFrame on each listed frame and
 * logs totals and warnings. CompileFrame skips a canvas whose pixel hash still matches its
 * baseline, moves older outputs into a timestamped backup folder through DisplaceSpriteFiles, and
 * writes either an in-bounds crop or a spill crop with a shifted pivot. ReadWorkspace reports the
 * same workspace without writing anything, using the same sidecar parser, hash and numbered-export
 * finder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Stitchwork.Util;
using UnityEngine;

namespace Stitchwork.Handlers;

/// <summary>
/// Compile edited canvas PNGs back into sprite files for the sprite loader.
///
/// <para>
/// Each canvas is cropped back to its origin rect; in-bounds content becomes
/// a plain <c>{sprite}.png</c> at native resolution. Out-of-bounds content
/// becomes a spill file <c>{sprite}@p{pvx}_{pvy}.png</c> covering the content's
/// bounding box together with the origin rect, with the pivot moved by the
/// same amount.</para>
///
/// <para><b>Canvas mirrors</b> (sidecar <c>mirrored: true</c>): the canvas was
/// a horizontal mirror of the frame, so every row is flipped back before
/// anything else.</para>
///
/// <para>Frames whose sidecar says <c>flipped: None</c>, and every frame of a
/// per-clip compile, are written flipped left-right.</para>
/// </summary>
internal static class AnimCanvasCompile
{
    // Pixels outside the origin rect that are still treated as in-bounds.
    private const int StrayTolerance = 2;

    // Per-clip tally of faint pixels the alpha threshold treated as empty.
    private static int _faintThisClip;

    /// <summary>One frame in, one thing decided on it. Kinds: <c>inbounds</c>
    /// (wrote <c>{sprite}.png</c>), <c>spill</c> (wrote
    /// <c>{sprite}@p{px}_{py}.png</c>), <c>unchanged</c> (canvas still matches
    /// its extract baseline — nothing written), <c>skip-error</c> (nothing
    /// written).</summary>
    public struct FrameOutcome
    {
        public string Sprite;
        /// <summary>
        /// One of "inbounds", "spill", "unchanged" or "skip-error" per frame, or Refused when the
        /// whole clip was turned down.
        /// </summary>
        public string Kind;
        public string Detail;
        public string Collection;

        /// <summary><c>inbounds</c> only: other files share this frame's spot on
        /// the atlas and draw later, so on screen this frame shows as those.</summary>
        public string CoveredBy;

        /// <summary><c>spill</c> only: content touched the canvas edge, so art
        /// past the edge is lost.</summary>
        public bool AtEdge;
    }

    /// <summary>
    /// Kind of the single outcome returned when the sidecar belongs to another clip; IsRefused
    /// checks for it.
    /// </summary>
    public const string Refused = "refused";

    /// <summary>
    /// Falls back to 16 when there is no config, and is clamped to 1..255, so alpha 0 always counts
    /// as empty and alpha 255 never does.
    /// </summary>
    private static byte AlphaThreshold =>
        (byte)Mathf.Clamp(Plugin.Config?.AnimCompileAlphaThreshold ?? 16, 1, 255);

    public static List<FrameOutcome> CompileClip(tk2dSpriteAnimationClip clip, bool forClipOnly = false)
    {
        List<FrameOutcome> outcomes = new();
        // Cleared first so every early return below leaves no intake result from an earlier clip.
        LastIntake = default;
        AnimClipIdentity.Refresh(1f);
        var dir = AnimCanvasAuthoring.WipDirFor(clip);
        // A null or empty dir means no workspace could be named; only when one was named are other
        // folders searched for a same-named clip.
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
        {
            string elsewhere = string.IsNullOrEmpty(dir) ? null : SameNameWipsElsewhere(dir, clip.name);
            Plugin.Logger.LogWarning($"[AnimCompile] '{clip?.name}': no WIP folder — extract first."
                + (elsewhere != null
                    ? " NOTE: a workspace for a same-named clip exists at " + elsewhere
                      + ". It belongs to another rig (regular and cloakless Hornet both have 'idle') or another library (a crest's override). Select that clip to compile it, or extract this one."
                    : ""));
            return outcomes;
        }

        string clipDest = null;
        if (forClipOnly)
        {
            // The per-clip name goes unsanitised into the Clips/{name} output folder, so a name
            // with invalid file-name characters is turned down instead of being altered.
            if (clip.name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                Plugin.Logger.LogWarning(
                    $"[AnimCompile] '{clip.name}': clip name isn't filesystem-safe — per-clip compile unavailable for it.");
                return outcomes;
            }
            clipDest = clip.name;
        }

        // The sidecar file name uses the sanitised clip name, matching the name ReadWorkspace
        // looks for.
        string sidecarPath = Path.Combine(dir, Util.T2DUtil.SanitizeForFilesystem(clip.name) + "_sidecar.yml");
        if (!File.Exists(sidecarPath))
        {
            string elsewhere = SameNameWipsElsewhere(dir, clip.name);
            Plugin.Logger.LogWarning($"[AnimCompile] '{clip.name}': sidecar missing — re-extract."
                + (elsewhere != null
                    ? " NOTE: a workspace for a same-named clip exists at " + elsewhere + "; select that clip to compile it."
                    : ""));
            return outcomes;
        }

        Sidecar sc = ParseSidecar(File.ReadAllLines(sidecarPath));

        // Checked before the numbered-export intake, so nothing in a foreign workspace is moved or
        // written.
        string foreign = ForeignSidecar(clip, sc);
        if (foreign != null)
        {
            Plugin.Logger.LogWarning(
                $"[AnimCompile] '{clip.name}': {foreign} Nothing was written.");
            outcomes.Add(new FrameOutcome
            {
                Sprite = clip.name,
                Kind = Refused,
                Detail = Loc.T("this workspace belongs to another clip of this name: extract again, then paste your drawing in")
            });
            return outcomes;
        }

        // A null sidecar skips the intake; CompileParsed then logs it as unparseable and returns
        // no outcomes.
        if (sc != null)
        {
            LastIntake = TakeNumberedExport(dir, sc, clip.name);
        }

        return CompileParsed(clip, dir, sc, clipDest, outcomes);
    }

    // ============================================================
    // Numbered export intake
    // ============================================================

    /// <summary>What the last compile did with numbered files exported from
    /// outside the tool.</summary>
    public static Intake LastIntake { get; private set; }

    /// <summary>
    /// Builds the target list from the sidecar's canvas file names in frame order, dropping repeats
    /// case-insensitively, and asks NumberedFrames.Find for exactly that many new files.
    /// </summary>
    private static NumberedFrames.Found FindNumberedExport(
        string dir, Sidecar sc, out List<string> targets)
    {
        // The outputs — and only those: the canvas files the sidecar names.
        targets = new List<string>();
        var ours = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (FrameEntry f in sc.Frames)
        {
            if (!string.IsNullOrEmpty(f.DumpedFile) && ours.Add(f.DumpedFile))
                targets.Add(f.DumpedFile);
        }
        return NumberedFrames.Find(IOUtil.LongSafe(dir), ours, targets.Count);
    }

    /// <summary>
    /// Renames a numbered export over the canvases before compiling, so the compile reads the new
    /// art. Every candidate file is checked for PNG format and canvas size before anything moves,
    /// so a bad file leaves the workspace as it was.
    /// </summary>
    private static Intake TakeNumberedExport(string dir, Sidecar sc, string clipName)
    {
        Stitchwork.Util.NumberedFrames.Found found = FindNumberedExport(dir, sc, out List<string> targets);

        // Tied lists the folders that each hold a candidate set; an empty entry stands for the
        // workspace folder itself.
        if (found.Tied != null)
        {
            // Candidates from every folder that tied, labelled.
            for (int i = 0; i < found.Tied.Count; i++)
                if (found.Tied[i].Length == 0) found.Tied[i] = Loc.T("the workspace folder");
            string where = string.Join(", ", found.Tied);
            Plugin.Logger.LogWarning($"[AnimCompile] '{clipName}': new frames in more than one place ({where}); none taken.");
            return new Intake
            {
                Note = string.Format(Loc.T("New frames are in more than one place ({0}): keep one set, then compile again."), where)
            };
        }

        // No set of files was taken as a numbered export; Others counts the new PNGs that were
        // found anyway.
        if (found.Files == null)
        {
            // Below the count there are new files but nothing to call numbering;
            // say so. A single new file is not reported.
            if (found.Others < 2) return default;
            Plugin.Logger.LogInfo($"[AnimCompile] '{clipName}': {found.Others} new PNG file(s) in the workspace, " +
                $"{targets.Count} canvas(es); a numbered export needs one for each canvas. Not taken.");
            return new Intake
            {
                Note = string.Format(Loc.T("{0} new PNG files are in the workspace, and it has {1} canvases: an export needs one file for each canvas. They were not used."), found.Others, targets.Count)
            };
        }

        foreach (string f in found.Files)
        {
            // TryPngSize reports the stored width and height, so a 512x512 export onto a 600x600
            // canvas fails here before any move.
            if (!NumberedFrames.TryPngSize(f, out int fw, out int fh))
            {
                Plugin.Logger.LogWarning($"[AnimCompile] '{clipName}': '{Path.GetFileName(f)}' is not a PNG file; no new frame taken.");
                return new Intake
                {
                    Note = string.Format(Loc.T("{0} is not a PNG file. The new frames were not used."), Path.GetFileName(f))
                };
            }
            if (fw != sc.CanvasW || fh != sc.CanvasH)
            {
                Plugin.Logger.LogWarning($"[AnimCompile] '{clipName}': new frame '{Path.GetFileName(f)}' is {fw}x{fh}, " +
                    $"the canvas is {sc.CanvasW}x{sc.CanvasH}; no new frame taken.");
                return new Intake
                {
                    Note = string.Format(Loc.T("The new frames are {0}x{1}, and this workspace expects {2}x{3}: export at the size of the canvas. They were not used."), fw, fh, sc.CanvasW, sc.CanvasH)
                };
            }
        }

        // Shelf first: the old canvases are moved out of the way before the
        // new ones take their names.
        string shelf = Path.Combine(dir, "_replaced-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        // Timestamped to the second, so repeated intakes get separate shelves and their names sort
        // by time, which ReadWorkspace relies on.
        int moved = 0;
        foreach (string t in targets)
        {
            string cur = IOUtil.LongSafe(Path.Combine(dir, t));
            // A canvas already gone from disk has nothing to shelve; its new file still takes the
            // name below.
            if (!File.Exists(cur)) continue;
            // Created only once a file needs it, so an intake that replaces nothing leaves no
            // empty shelf folder.
            IOUtil.EnsureDirectoryExists(shelf);
            File.Move(cur, IOUtil.LongSafe(Path.Combine(shelf, t)));
            moved++;
        }
        // Order k in, index k out.
        for (int k = 0; k < targets.Count; k++)
            File.Move(found.Files[k], IOUtil.LongSafe(Path.Combine(dir, targets[k])));

        // An empty Where means the files came straight from the workspace folder rather than a
        // subfolder.
        string from = found.Where.Length == 0 ? "the workspace folder" : found.Where + "/";
        Plugin.Logger.LogInfo($"[AnimCompile] '{clipName}': took {targets.Count} new frame(s) from {from} in the order of " +
            $"their numbers ('{Path.GetFileName(found.Files[0])}' is '{targets[0]}'); " +
            $"{moved} earlier canvas(es) moved to {Path.GetFileName(shelf)}/.");
        // Shelf only when something actually went there.
        return new Intake
        {
            Taken = targets.Count, Where = found.Where,
            Shelf = moved > 0 ? Path.GetFileName(shelf) : null
        };
    }

    /// <summary>True when the outcomes are a single refusal for the whole clip.</summary>
    public static bool IsRefused(List<FrameOutcome> outcomes) =>
        outcomes != null && outcomes.Count == 1 && outcomes[0].Kind == Refused;

    /// <summary>Why the sidecar belongs to another clip, or null when it fits
    /// this one (or couldn't be parsed).</summary>
    private static string ForeignSidecar(tk2dSpriteAnimationClip clip, Sidecar sc)
    {
        // A null sidecar is not called foreign here; CompileParsed reports it as unparseable.
        if (sc == null) return null;            // unparseable: file-level reasons elsewhere

        // Every sprite name in the sidecar must be one the live clip draws; a single unknown name
        // marks the whole workspace as foreign.
        HashSet<string> live = AnimClipIdentity.SpriteNames(clip);
        var strange = new List<string>();
        foreach (FrameEntry f in sc.Frames)
            if (!string.IsNullOrEmpty(f.Sprite) && !live.Contains(f.Sprite)) strange.Add(f.Sprite);
        if (strange.Count > 0)
            return "the workspace was extracted from another clip: its sidecar lists "
                + string.Join(", ", strange) + ", which this clip does not draw " + $"({string.Join(", ", live)}).";

        string lib = AnimClipIdentity.LibraryName(clip);
        // The library is compared only when both the sidecar and the live clip name one, so a
        // sidecar without a library line still passes.
        if (!string.IsNullOrEmpty(sc.Library) && lib != null && !string.Equals(sc.Library, lib, StringComparison.Ordinal))
            return $"the workspace was extracted from library '{sc.Library}'; this clip is in '{lib}'.";

        return null;
    }

    /// <summary>Names the other WIP folders of a clip with the same name
    /// (<c>{name}_WIP</c> or <c>{name} (…)_WIP</c> under any loader folder),
    /// or returns null when there are none.</summary>
    private static string SameNameWipsElsewhere(string expectedDir, string clipName)
    {
        // Only IO and access errors are swallowed, returning null so the caller's warning simply
        // carries no note.
        try
        {
            if (!Directory.Exists(SpriteLoader.LoadPath)) return null;
            string safeName = Util.T2DUtil.SanitizeForFilesystem(clipName);
            List<string> found = null;
            // The glob "{name}*_WIP" also matches longer names, for example "idle2_WIP" for clip
            // "idle", so each match is narrowed below to the exact name or "name (…)_WIP".
            foreach (string anim in Directory.GetDirectories(SpriteLoader.LoadPath))
            foreach (string wip in Directory.GetDirectories(anim, safeName + "*_WIP"))
            {
                // The expected folder itself is left out, compared case-insensitively.
                if (string.Equals(wip, expectedDir, StringComparison.OrdinalIgnoreCase)) continue;
                string f = Path.GetFileName(wip);
                if (string.Equals(f, safeName + "_WIP", StringComparison.OrdinalIgnoreCase)
                    || (f.StartsWith(safeName + " (", StringComparison.OrdinalIgnoreCase)
                        && f.EndsWith(")_WIP", StringComparison.OrdinalIgnoreCase)))
                    (found ??= new List<string>()).Add(Path.GetFileName(anim) + "/" + f);
            }
            return found == null ? null : string.Join(", ", found);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    private static List<FrameOutcome> CompileParsed(
        tk2dSpriteAnimationClip clip, string dir, Sidecar sc, string clipDest,
        List<FrameOutcome> outcomes)
    {
        // A canvas size of zero or less means issuedCanvas was missing or unreadable, since
        // IntAfter returns 0 in that case.
        if (sc == null || sc.CanvasW <= 0 || sc.CanvasH <= 0)
        {
            Plugin.Logger.LogWarning($"[AnimCompile] '{clip.name}': sidecar unparseable or missing canvas dims.");
            return outcomes;
        }

        Plugin.Logger.LogInfo($"[AnimCompile] '{clip.name}': compiling {sc.Frames.Count} frame(s) from {dir}"
            + (sc.Mirrored ? " (mirrored canvas)" : "")
            + (clipDest != null ? " → per-clip (Clips/" + clipDest + "/)" : ""));

        // These statics are per compile and read afterwards by the summary line and
        // LastDisplacedFolder, so they are reset before any frame runs.
        _faintThisClip = 0;
        _displacedCount = 0;
        // One backup folder per compile; DisplaceSpriteFiles creates it only when it first backs
        // up a file.
        _displacedDir = Path.Combine(dir, "_displaced-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));

        // Per-name frame count + one canonical source spot for the notices
        // below.
        var countByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first spot seen for a name, so a sprite used by several frames is
        // checked against a single atlas spot.
        var spotByName = new Dictionary<string,
            (tk2dSpriteCollectionData c, int i)>(StringComparer.OrdinalIgnoreCase);
        if (clip != null && clip.frames != null)
        {
            for (int i = 0; i < clip.frames.Length; i++)
            {
                // Only frames for which VanillaFrame reports a collection and index are counted;
                // others add nothing to either table.
                if (AnimClipIdentity.VanillaFrame(clip, i, out tk2dSpriteCollectionData c, out int vi))
                {
                    tk2dSpriteDefinition d = c.spriteDefinitions[vi];
                    if (d is not null && !string.IsNullOrEmpty(d.name))
                    {
                        // For example, a clip whose frames draw a, b, a gives a count of 2 for a,
                        // which triggers the shared-art warning below.
                        countByName[d.name] = countByName.TryGetValue(d.name, out int n) ? n + 1 : 1;
                        spotByName.TryAdd(d.name, (c, vi));
                    }
                }
            }
        }

        bool editedBeforeDirtyDetect = false;
        foreach (FrameEntry fe in sc.Frames)
        {
            // A frame with no baseline hash is always written, since CompileFrame can't tell
            // whether it changed.
            if (string.IsNullOrEmpty(fe.BaselineHash)) editedBeforeDirtyDetect = true;
            FrameOutcome r = CompileFrame(dir, sc, fe, clipDest);
            Plugin.Logger.LogInfo($"[AnimCompile]   {r.Sprite}: {r.Kind} — {r.Detail}");
            // Two files SHARING a spot on the same atlas: the loader serves the
            // one that draws later, so this frame doesn't show.
            if (r.Kind == "inbounds" && clipDest == null
                && spotByName.TryGetValue(r.Sprite, out var spot)
                && string.Equals(spot.c.name, fe.Collection, StringComparison.OrdinalIgnoreCase))
            {
                foreach ((string other, string otherSpot) in SpriteLoader.LaterFilesOnSpot(spot.c, spot.i))
                {
                    // Several later files are joined with ", " into one CoveredBy string.
                    r.CoveredBy = r.CoveredBy == null ? other : r.CoveredBy + ", " + other;
                    Plugin.Logger.LogWarning($"[AnimCompile]   '{r.Sprite}' does not show: '{other}' shares its spot on "
                        + $"the atlas and draws later, from {otherSpot}");
                }
            }
            outcomes.Add(r);
            // Per-clip divergence is the right tool when one clip's edit must
            // not bleed into another's usage of the same sprite name.
            if (r.Kind == "inbounds" || r.Kind == "spill")
            {
                // Skipped for per-clip compiles, whose output goes to the clip's own folder.
                if (clipDest == null
                    && countByName.TryGetValue(r.Sprite, out int nLocal)
                    && nLocal > 1)
                {
                    Plugin.Logger.LogWarning($"[AnimCompile]   '{r.Sprite}' is used ×{nLocal} in this clip (and possibly "
                        + "by other clips) — shared art changes everywhere it appears. For "
                        + "per-clip divergence use the per-clip compile (Appliqué Clips/ output), "
                        + "which is collision-free by construction.");
                }
            }
        }

        if (editedBeforeDirtyDetect)
        {
            Plugin.Logger.LogInfo($"[AnimCompile] '{clip.name}': sidecar predates dirty-frame detection "
                + "(schema 5) — every readable frame was written. Re-extract to enable unchanged-frame skipping.");
        }

        int inbounds = 0, spill = 0, unchanged = 0, erroring = 0;
        foreach (FrameOutcome o in outcomes)
        {
            // Every kind other than the three written or unchanged kinds, in practice
            // "skip-error", is counted as skipped.
            if (o.Kind == "inbounds") inbounds++;
            else if (o.Kind == "spill") spill++;
            else if (o.Kind == "unchanged") unchanged++;
            else erroring++;
        }
        Plugin.Logger.LogInfo($"[AnimCompile] '{clip.name}': done — {inbounds} in-bounds, {spill} spill, {unchanged} unchanged (not written), {erroring} skipped"
            + (_displacedCount > 0 ? $"; {_displacedCount} prior file(s) backed up to {Path.GetFileName(_displacedDir)}/" : "")
            + ".");

        // One line, not per pixel: any glow/bloom/blur/feather in the art is
        // semi-transparent by nature and can sit below this threshold.
        if (_faintThisClip > 0 && AlphaThreshold > 1)
            Plugin.Logger.LogInfo($"[AnimCompile] '{clip.name}': {_faintThisClip} faint pixel(s) below alpha {AlphaThreshold} were "
                + "treated as empty. Painting soft glow/bloom/haze? Lower AnimCompileAlphaThreshold in the "
                + "config so the fringe survives the cut (keep the canvas free of stray faint pixels at low values).");

        return outcomes;
    }

    // ============================================================
    // Per-frame compile
    // ============================================================

    private static FrameOutcome CompileFrame(string dir, Sidecar sc, FrameEntry fe, string clipDest = null)
    {
        // DumpedFile is the canvas name relative to the workspace folder.
        string edited = Path.Combine(dir, fe.DumpedFile);
        if (!File.Exists(IOUtil.LongSafe(edited)))
            return CompileError(fe.Sprite, "edited PNG missing: " + fe.DumpedFile);

        // LoadImage replaces the 2x2 placeholder's size and contents with the decoded PNG.
        Texture2D tex = new(2, 2, TextureFormat.RGBA32, false);
        if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(IOUtil.LongSafe(edited))))
        {
            // The texture is destroyed here because this return comes before the try whose finally
            // destroys it on every later path.
            UnityEngine.Object.Destroy(tex);
            return CompileError(fe.Sprite, "PNG decode failed");
        }
        try
        {
            int cw = tex.width, ch = tex.height;
            // A canvas resized in a painting program would break the rect and pivot coordinates
            // the sidecar gives, so it is skipped.
            if (cw != sc.CanvasW || ch != sc.CanvasH)
                return CompileError(fe.Sprite, string.Format(
                    Loc.T("canvas is {0}x{1}, this workspace expects {2}x{3}: extract again, then paste your drawing in"),
                    cw, ch, sc.CanvasW, sc.CanvasH));

            // Origin rect in canvas-local coords.
            int x0 = fe.RectX, y0 = fe.RectY;
            // x1 and y1 are exclusive: RectX 50 with RectW 50 covers columns 50..99.
            int x1 = fe.RectX + fe.RectW, y1 = fe.RectY + fe.RectH;

            Color32[] px = tex.GetPixels32();
            // The hash is taken on the pixels as decoded, before any mirroring, which matches how
            // ReadWorkspace hashes them; lowercase 16-digit hex compared case-insensitively.
            if (!string.IsNullOrEmpty(fe.BaselineHash) && string.Equals(
                    $"{HashPixels(px):x16}", fe.BaselineHash, StringComparison.OrdinalIgnoreCase))
                return new FrameOutcome { Sprite = fe.Sprite, Kind = "unchanged",
                    Detail = "canvas matches the extract baseline — not written" };

            // Mirror BEFORE the bounds scan, so the scan and the crop both see
            // the restored canvas.
            if (sc.Mirrored) MirrorRows(px, cw, ch);

            // Bounding box of non-transparent content AND stray count in one
            // pass. Alpha below AlphaThreshold counts as empty.
            int strayOutside = 0;
            byte threshold = AlphaThreshold;
            // If no pixel reaches the threshold these stay at their extremes and strayOutside
            // stays 0, so an empty canvas takes the in-bounds path and the spill math below never
            // sees them.
            int cMinX = int.MaxValue, cMinY = int.MaxValue, cMaxX = int.MinValue, cMaxY = int.MinValue;
            for (int y = 0; y < ch; y++)
            {
                for (int x = 0; x < cw; x++)
                {
                    byte a = px[y * cw + x].a;
                    if (a < threshold)
                    {
                        // Alpha 0 is plain background; only partly transparent pixels below the
                        // threshold are counted as faint.
                        if (a > 0) _faintThisClip++;
                        continue;
                    }
                    if (x < cMinX) cMinX = x;
                    if (x > cMaxX) cMaxX = x;
                    if (y < cMinY) cMinY = y;
                    if (y > cMaxY) cMaxY = y;
                    // Pixels are counted against the origin rect with its exclusive right and
                    // bottom edges.
                    if (x < x0 || x >= x1 || y < y0 || y >= y1)
                        strayOutside++;
                }
            }

            // Shared output goes to {collection}/{material}; per-clip output goes to
            // {collection}/Clips/{clip}.
            string outDir = clipDest == null
                ? Path.Combine(SpriteLoader.LoadPath, fe.Collection, fe.Material)
                : Path.Combine(SpriteLoader.LoadPath, fe.Collection, "Clips", clipDest);
            IOUtil.EnsureDirectoryExists(outDir);

            // Frames marked "flipped: None", and every per-clip compile, are
            // written flipped left-right.
            bool tk2dOut = clipDest != null
                || string.Equals(fe.Flipped, "None", StringComparison.OrdinalIgnoreCase);

            // Up to StrayTolerance (2) pixels outside the rect still give an in-bounds crop, and
            // those pixels are dropped from it.
            if (strayOutside <= StrayTolerance)
            {
                // The crop is always the origin rect at its native size, whatever content lay
                // outside it.
                byte[] pngIn = CropPng(px, cw, ch, x0, y0, fe.RectW, fe.RectH, flipX: tk2dOut);
                // Backs up and removes both the plain file and any earlier spill file for this
                // sprite, so only the file written next remains.
                DisplaceSpriteFiles(outDir, fe.Sprite);
                File.WriteAllBytes(IOUtil.LongSafe(Path.Combine(outDir, fe.Sprite + ".png")), pngIn);
                string noteExtra = strayOutside > 0 ? $"; {strayOutside} stray px outside ignored" : "";
                return new FrameOutcome
                {
                    Sprite = fe.Sprite,
                    Collection = fe.Collection,
                    Kind = "inbounds",
                    Detail = $"{fe.RectW}x{fe.RectH} → {fe.Sprite}.png{noteExtra} [{fe.Flipped}]"
                };
            }

            // Spill path: the crop covers the content's bounding box together
            // with the origin rect.
            int outW = Mathf.Min(cMinX, x0);
            // Here outW is the crop's left column and outH its top row, each the smaller of
            // content and rect edge.
            int outH = Mathf.Min(cMinY, y0);
            // The largest pixel index of content or rect; x1 - 1 turns the exclusive edge into an
            // index.
            int outRight = Mathf.Max(cMaxX, x1 - 1);
            int outBot = Mathf.Max(cMaxY, y1 - 1);
            // Example: rect columns 50..99 with content at 30..110 gives left 30, right 110 and
            // width 81; rows 60..139 with content at 55..140 give top 55 and height 86.
            int outW2 = outRight - outW + 1;
            int outH2 = outBot - outH + 1;

            // True when the crop touches any canvas edge, where art may have been cut off by the
            // canvas itself.
            bool mayClip = outW <= 0 || outH <= 0 || outRight >= cw - 1 || outBot >= ch - 1;
            // The pivot is moved into crop coordinates: a canvas pivot of (75, 100) with the crop
            // above gives (45, 45).
            int pvx = sc.PivotX - outW;
            int pvy = sc.PivotY - outH;

            // A flipped crop mirrors the pivot's x as well.
            if (tk2dOut) pvx = outW2 - 1 - pvx;

            byte[] pngOut = CropPng(px, cw, ch, outW, outH, outW2, outH2, flipX: tk2dOut);
            // The file name carries the pivot in the same row order as the pixel array.
            string outName = $"{fe.Sprite}@p{pvx}_{pvy}.png";
            DisplaceSpriteFiles(outDir, fe.Sprite);
            File.WriteAllBytes(IOUtil.LongSafe(Path.Combine(outDir, outName)), pngOut);

            string clipNote = mayClip
                ? "; WARNING content at canvas edge — art past the edge is lost (start over with more Canvas room)"
                : "";
            return new FrameOutcome
            {
                Sprite = fe.Sprite,
                Collection = fe.Collection,
                Kind = "spill",
                Detail = $"{outW2}x{outH2} @p{pvx}_{pvy} ({strayOutside} px outside) → {outName}{clipNote}",
                AtEdge = mayClip
            };
        }
        finally
        {
            // Runs on every return after decoding, including the size-mismatch and unchanged
            // results.
            UnityEngine.Object.Destroy(tex);
        }
    }

    /// <summary>
    /// Kind "skip-error": nothing was written for this sprite and its earlier outputs are left in
    /// place.
    /// </summary>
    private static FrameOutcome CompileError(string sprite, string why) =>
        new() { Sprite = sprite, Kind = "skip-error", Detail = why };

    // ============================================================
    // Compile-time mirror — canvas rows in, crop out
    // ============================================================

    /// <summary>Reverse the pixels in each row of a canvas.</summary>
    internal static void MirrorRows(Color32[] px, int w, int h)
    {
        for (int y = 0; y < h; y++)
        {
            // a and b walk inward from both ends of row y; with an odd width the middle pixel
            // stays where it is.
            int a = y * w, b = a + w - 1;
            while (a < b) { (px[a], px[b]) = (px[b], px[a]); a++; b--; }
        }
    }

    /// <summary>FNV-1a over the R,G,B,A bytes in row-major order.</summary>
    internal static ulong HashPixels(Color32[] px)
    {
        // The standard 64-bit FNV-1a offset basis and prime.
        const ulong FnvOffset = 14695981039346656037UL, FnvPrime = 1099511628211UL;
        ulong h = FnvOffset;
        for (int i = 0; i < px.Length; i++)
        {
            // Each channel is mixed in as its own byte in R, G, B, A order, so any single channel
            // change in any pixel changes the hash in all but rare collisions.
            h = (h ^ px[i].r) * FnvPrime;
            h = (h ^ px[i].g) * FnvPrime;
            h = (h ^ px[i].b) * FnvPrime;
            h = (h ^ px[i].a) * FnvPrime;
        }
        return h;
    }

    // ============================================================
    // Replace semantics — the latest edit is the truth
    // ============================================================

    private static string _displacedDir;
    /// <summary>
    /// Counts files moved to the backup folder in the current compile; reset by CompileParsed.
    /// </summary>
    private static int _displacedCount;

    /// <summary>The backup folder from the last <see cref="CompileClip"/>, or
    /// null when that compile displaced nothing.</summary>
    public static string LastDisplacedFolder => _displacedCount > 0 ? Path.GetFileName(_displacedDir) : null;

    /// <summary>
    /// The result of TakeNumberedExport: default when nothing was found, a Note alone when files
    /// were found but not taken, or Taken and Where when they were.
    /// </summary>
    public struct Intake
    {
        /// <summary>
        /// Count of canvases replaced by new files.
        /// </summary>
        public int Taken;
        /// <summary>
        /// The subfolder the files came from; empty means the workspace folder itself.
        /// </summary>
        public string Where;
        /// <summary>Null when nothing was displaced — the compile didn't shelve
        /// anything and doesn't say it did.</summary>
        public string Shelf;
        /// <summary>
        /// Shown text when new files were present but not taken; null after a successful take.
        /// </summary>
        public string Note;
    }

    /// <summary>What a clip's workspace holds on disk: where it was extracted
    /// from and when, its canvases and how many were edited, the latest shelf
    /// of replaced canvases, and how many numbered new frames wait to be taken.</summary>
    public sealed class WorkspaceFacts
    {
        /// <summary>
        /// True once the sidecar file exists, even if it then fails to parse.
        /// </summary>
        public bool OnDisk;
        public string From;
        public DateTime When;
        /// <summary>
        /// Canvases counts only frames with both a baseline hash and a canvas file; Edited counts
        /// those whose PNG hash differs from the baseline.
        /// </summary>
        public int Canvases, Edited;
        public string Shelf;
        public int CanvasW, CanvasH;
        public bool Mirrored;
        /// <summary>Count of numbered new frames found in the workspace.</summary>
        public int NewFrames;
        /// <summary>Fraction per side the canvas was issued at; negative = not
        /// read.</summary>
        public float Room = -1f;
    }

    /// <summary>
    /// Reads the workspace without moving or writing anything, so it can be shown before a compile;
    /// every field keeps its default when no sidecar is found.
    /// </summary>
    public static WorkspaceFacts ReadWorkspace(tk2dSpriteAnimationClip clip)
    {
        var f = new WorkspaceFacts();
        string dir = AnimCanvasAuthoring.WipDirFor(clip);
        if (dir == null) return f;
        string path = Path.Combine(dir, Util.T2DUtil.SanitizeForFilesystem(clip.name) + "_sidecar.yml");
        if (!File.Exists(IOUtil.LongSafe(path))) return f;
        f.OnDisk = true;

        Sidecar sc = ParseSidecar(File.ReadAllLines(IOUtil.LongSafe(path)));
        if (sc == null) return f;
        f.From = string.IsNullOrEmpty(sc.ExtractedFrom) ? null : sc.ExtractedFrom;
        f.CanvasW = sc.CanvasW; f.CanvasH = sc.CanvasH; f.Room = sc.Room;
        f.Mirrored = sc.Mirrored;
        // extractedAt is parsed with the invariant culture; if it is absent or unreadable the
        // sidecar's last write time is used instead.
        f.When = DateTime.TryParse(sc.ExtractedAt, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out DateTime w) ? w : File.GetLastWriteTime(IOUtil.LongSafe(path));

        foreach (FrameEntry fe in sc.Frames)
        {
            // Frames without a baseline can't be judged edited, so they are left out of both
            // counts.
            if (string.IsNullOrEmpty(fe.BaselineHash) || string.IsNullOrEmpty(fe.DumpedFile)) continue;
            f.Canvases++;
            string png = IOUtil.LongSafe(Path.Combine(dir, fe.DumpedFile));
            if (!File.Exists(png)) continue;
            var when = File.GetLastWriteTimeUtc(png);
            // A cached verdict is reused until the PNG's UTC write time changes, so an unchanged
            // workspace is decoded only once.
            if (!_editCache.TryGetValue(png, out var hit) || hit.Item1 != when)
            {
                Texture2D t = new(2, 2, TextureFormat.RGBA32, false);
                // A PNG that fails to decode is counted as not edited.
                bool edited = ImageConversion.LoadImage(t, File.ReadAllBytes(png))
                    && !string.Equals($"{HashPixels(t.GetPixels32()):x16}", fe.BaselineHash,
                        StringComparison.OrdinalIgnoreCase);
                UnityEngine.Object.Destroy(t);
                _editCache[png] = hit = (when, edited);
            }
            if (hit.Item2) f.Edited++;
        }

        string shelf = null;
        // The names end in yyyyMMdd-HHmmss, so the ordinally largest is the newest shelf.
        foreach (string d in Directory.GetDirectories(IOUtil.LongSafe(dir), "_replaced-*"))
        {
            string n = Path.GetFileName(d);
            if (shelf == null || string.CompareOrdinal(n, shelf) > 0) shelf = n;
        }
        f.Shelf = shelf;
        // Same finder the compile takes from.
        List<string> targets;
        // Uses the same finder as TakeNumberedExport, so NewFrames counts only a set the compile
        // would take; ties or a bad count give 0.
        Stitchwork.Util.NumberedFrames.Found found = FindNumberedExport(dir, sc, out targets);
        if (found.Files != null) f.NewFrames = found.Files.Count;
        return f;
    }

    /// <summary>
    /// Keyed by the long-safe canvas path, case-insensitively; holds the write time the verdict was
    /// made for and whether the canvas differed from its baseline.
    /// </summary>
    private static readonly Dictionary<string, (DateTime, bool)> _editCache
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Moves every earlier output for a sprite into the compile's backup folder: the plain
    /// "{sprite}.png" and any "{sprite}@*.png" spill file.
    /// </summary>
    private static void DisplaceSpriteFiles(string outDir, string sprite)
    {
        if (!Directory.Exists(outDir)) return;
        foreach (string pattern in new[] { sprite + ".png", sprite + "@*.png" })
        {
            foreach (string f in Directory.GetFiles(outDir, pattern, SearchOption.TopDirectoryOnly))
            {
                IOUtil.EnsureDirectoryExists(_displacedDir);
                // overwrite: true lets a second compile in the same second replace a backup with
                // the same name instead of throwing.
                File.Copy(IOUtil.LongSafe(f), IOUtil.LongSafe(Path.Combine(_displacedDir, Path.GetFileName(f))), overwrite: true);
                File.Delete(IOUtil.LongSafe(f));
                _displacedCount++;
            }
        }
    }

    // ============================================================
    // PNG crop with left-right flip
    // ============================================================

    /// <summary>
    /// Extract a (w, h) crop from a row-major source pixel array, optionally
    /// flipping left-right. An empty size yields a 1x1 PNG.
    /// </summary>
    private static byte[] CropPng(Color32[] src, int srcW, int srcH, int x0, int y0, int w, int h, bool flipX = false)
    {
        // Zero or negative sizes give a 1x1 PNG rather than an exception from a zero-size texture.
        if (w <= 0 || h <= 0)
        {
            Texture2D e = new(1, 1, TextureFormat.RGBA32, false);
            byte[] ep = e.EncodeToPNG();
            UnityEngine.Object.Destroy(e);
            return ep;
        }
        Color32[] out32 = new Color32[w * h];
        for (int oy = 0; oy < h; oy++)
        {
            int sy = y0 + oy;
            for (int ox = 0; ox < w; ox++)
            {
                // With flipX, output column ox reads source column x0 + w - 1 - ox, so the crop is
                // mirrored within its own bounds, not within the canvas.
                int sx = x0 + (flipX ? w - 1 - ox : ox);
                // Source pixels outside the canvas stay as the default Color32, all zero and so
                // fully transparent.
                if (sx >= 0 && sx < srcW && sy >= 0 && sy < srcH)
                    out32[oy * w + ox] = src[sy * srcW + sx];
                // else: leave transparent
            }
        }
        Texture2D dst = new(w, h, TextureFormat.RGBA32, false);
        dst.SetPixels32(out32);
        dst.Apply();
        byte[] png = dst.EncodeToPNG();
        UnityEngine.Object.Destroy(dst);
        return png;
    }

    // ============================================================
    // Sidecar parsing
    // ============================================================

    private sealed class Sidecar
    {
        /// <summary>
        /// Read from issuedCanvas; 0 when missing, which CompileParsed treats as unparseable.
        /// </summary>
        public int CanvasW, CanvasH;
        /// <summary>
        /// The pivot in canvas pixels, shared by every frame of the clip.
        /// </summary>
        public int PivotX, PivotY;
        public string Library;
        public string ExtractedFrom, ExtractedAt;
        public bool Mirrored;
        /// <summary>
        /// -1 until a marginFraction line parses as a float.
        /// </summary>
        public float Room = -1f;
        public readonly List<FrameEntry> Frames = new();
    }

    private sealed class FrameEntry
    {
        /// <summary>
        /// DumpedFile is the canvas PNG name relative to the workspace; Collection and Material
        /// name the output folders.
        /// </summary>
        public string Sprite, Collection, Material, DumpedFile;
        /// <summary>
        /// The sprite's origin rect in canvas pixels, from canvasRect.
        /// </summary>
        public int RectX, RectY, RectW, RectH;
        /// <summary>
        /// 16-digit hex FNV-1a hash of the canvas as extracted; null in sidecars older than schema
        /// 5.
        /// </summary>
        public string BaselineHash;
        /// <summary>
        /// Kept as written in the sidecar; only "None" (any case) changes what CompileFrame writes.
        /// </summary>
        public string Flipped = "Tk2d";
    }

    /// <summary>Line-based read of the sidecar: top-level fields, then one
    /// entry per <c>- spriteName:</c>. Null when it lists no frames.</summary>
    private static Sidecar ParseSidecar(string[] lines)
    {
        // Lines are matched by prefix after trimming, so indentation is ignored; per-frame keys
        // apply only once a "- spriteName:" line has started an entry.
        var s = new Sidecar();
        FrameEntry cur = null;
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;

            if (line.StartsWith("animationLibrary:"))
                s.Library = ParseStr(line);
            if (line.StartsWith("extractedFrom:"))
                s.ExtractedFrom = ParseStr(line);
            if (line.StartsWith("extractedAt:"))
                s.ExtractedAt = ParseStr(line);

            // Top-level fields vs per-frame (after a "- spriteName:" entry).
            else if (line.StartsWith("issuedCanvas:"))
            {
                s.CanvasW = IntAfter(line, "w:");
                s.CanvasH = IntAfter(line, "h:");
            }
            else if (line.StartsWith("pivotInCanvas:"))
            {
                s.PivotX = IntAfter(line, "x:");
                s.PivotY = IntAfter(line, "y:");
            }
            else if (line.StartsWith("marginFraction:") && float.TryParse(
                         line.Substring(line.IndexOf(':') + 1).Trim(),
                         NumberStyles.Float, CultureInfo.InvariantCulture, out float room))
            {
                s.Room = room;
            }
            else if (line.StartsWith("mirrored:"))
                s.Mirrored = line.Substring(line.IndexOf(':') + 1).Trim() == "true";
            else if (line.StartsWith("- spriteName:"))
            {
                // Each "- spriteName:" line starts a new entry, and later frame keys fill the most
                // recent one.
                cur = new FrameEntry { Sprite = ParseStr(line) };
                s.Frames.Add(cur);
            }
            else if (cur != null && line.StartsWith("collection:"))
                cur.Collection = ParseStr(line);
            else if (cur != null && line.StartsWith("material:"))
                cur.Material = ParseStr(line);
            else if (cur != null && line.StartsWith("dumpedFile:"))
                cur.DumpedFile = ParseStr(line);
            else if (cur != null && line.StartsWith("canvasRect:"))
            {
                cur.RectX = IntAfter(line, "x:");
                cur.RectY = IntAfter(line, "y:");
                cur.RectW = IntAfter(line, "w:");
                cur.RectH = IntAfter(line, "h:");
            }
            else if (cur != null && line.StartsWith("flipped:"))
                cur.Flipped = line.Substring(line.IndexOf(':') + 1).Trim();
            else if (cur != null && line.StartsWith("baselineHash:"))
                cur.BaselineHash = ParseStr(line);
        }
        // A sidecar that lists no frames returns null and is reported as unparseable.
        return s.Frames.Count > 0 ? s : null;
    }

    /// <summary>
    /// Returns the text between the first two double quotes, with no escape handling; an unquoted
    /// value gives "".
    /// </summary>
    private static string ParseStr(string line)
    {
        int a = line.IndexOf('"'); if (a < 0) return "";
        int b = line.IndexOf('"', a + 1); if (b < 0) return "";
        return line.Substring(a + 1, b - a - 1);
    }

    /// <summary>
    /// Reads an optional sign and digits after the first occurrence of key, skipping spaces; a
    /// missing key or no digits gives 0.
    /// </summary>
    private static int IntAfter(string line, string key)
    {
        int k = line.IndexOf(key, StringComparison.Ordinal);
        if (k < 0) return 0;
        int i = k + key.Length;
        while (i < line.Length && line[i] == ' ') i++;
        int start = i;
        if (i < line.Length && (line[i] == '-' || line[i] == '+')) i++;
        while (i < line.Length && char.IsDigit(line[i])) i++;
        return int.TryParse(line.Substring(start, i - start), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;
    }
}
