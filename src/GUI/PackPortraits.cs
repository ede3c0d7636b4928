/*
 * Builds one strip texture per sprite pack, holding the loaded hero's Idle clip frames redrawn
 * with that pack's art, and hands finished strips to cards through Get. Want queues a pack, and
 * Tick runs at most once per frame. With no Job running, Tick reads the hero's clip into a Layout
 * and plans a Job that lists the replacement PNGs and sheets covering each sprite. Each later Tick
 * runs Step, which requests those files from a decode stash a few at a time; once none is in
 * flight, Build draws each material's atlas and then every frame into one RenderTexture. Finished
 * strips are kept in _done and packs given up on in _none, and Version rises on each finished
 * strip and on Clear so that views know to re-read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Stitchwork.Handlers;
using Stitchwork.Packs;
using Stitchwork.Util;
using UnityEngine;

namespace Stitchwork.GUI;

// A pack card's picture is the pack's own sprites strung together as the
// hero's Idle loop, transparent where the art leaves the frame.
//
// Each pack's frames are the Idle clip frames that are that hero's own
// vanilla sprites, drawn with the pack's replacement PNGs or its
// whole-sheet replacement. The pictures are rendered off-screen, one pack
// at a time and a step per frame, into one strip texture per pack. The
// blit is pinned to clamp and bilinear, so a repeat cannot fold another
// sprite's art into a frame.

internal static class PackPortraits
{
    /// <summary>One pack's strip: every clip frame side by side, sprite
    /// cells and transparency, for a card's picture to be scrolled across.
    /// </summary>
    internal sealed class Strip
    {
        /// <summary>
        /// The strip itself: Frames cells of equal width in one row, so a card shows one cell by
        /// setting its uvRect to 1/Frames of the width.
        /// </summary>
        internal RenderTexture Tex;
        /// <summary>
        /// Count of clip frames that were kept, repeats included, so a sprite played twice takes
        /// two cells.
        /// </summary>
        internal int Frames;
        /// <summary>
        /// The clip's rate, or 12 when the clip's fps is not above zero.
        /// </summary>
        internal float Fps;
        /// <summary>
        /// Width over height of one cell, not of the whole strip; a view multiplies its fixed
        /// height by this.
        /// </summary>
        internal float Aspect;
    }

    // A strip is its pack's whole loop, so it is drawn into a GPU
    // texture once, not per frame.
    private static readonly Dictionary<string, Strip> _done =
        new(StringComparer.OrdinalIgnoreCase);

    // Packs this session could not portray: each is tried once.
    private static readonly HashSet<string> _none =
        new(StringComparer.OrdinalIgnoreCase);

    // Cards enter this view when a pack finishes loading, which on a
    // whole re-scan is every card at once: they wait their turn, and
    // only one build runs at a time.
    private static readonly Queue<string> _queue = new();
    /// <summary>
    /// Mirrors the contents of _queue so a pack is enqueued at most once; an entry is removed when
    /// its pack is dequeued.
    /// </summary>
    private static readonly HashSet<string> _queued =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Raised on every finished strip and on Clear; views compare it with the value they last saw
    /// and call Get only when it has changed.
    /// </summary>
    internal static int Version { get; private set; }

    private const string ClipName = "Idle";

    // A guard that keeps a stray clip from building a wide strip.
    private const int MaxFrames = 24;

    // The largest side of one cell, in pixels.
    private const int MaxCell = 256;

    // Every drawn quad is bilinear-filtered, and a neighbouring
    // sprite's edge texel needs something to blend with.
    private const int Pad = 2;

    /// <summary>
    /// 2^28, passed as the limit with every stash request in Step, where a Full answer makes the
    /// step wait for a later tick.
    /// </summary>
    private const long StashCap = 268435456L;

    /// <summary>
    /// How long, in unscaled seconds, Tick waits before reading the hero's clip again after
    /// ReadLayout found nothing usable.
    /// </summary>
    private const float HeroRetrySeconds = 0.5f;

    // The quad's corners in the order GL draws them.
    private static readonly int[] Corners = { 0, 1, 3, 2 };

    /// <summary>
    /// The frame count of the last Tick that ran, so a second call within the same frame returns at
    /// once.
    /// </summary>
    private static int _lastTickFrame = -1;

    /// <summary>
    /// Returns the built strip, or null. A null answer for a pack that was never built does not
    /// queue it; only a strip whose texture is no longer created is destroyed, removed and handed
    /// back to Want to be built anew.
    /// </summary>
    internal static Strip Get(string packPath)
    {
        if (packPath == null || !_done.TryGetValue(packPath, out Strip strip))
        {
            return null;
        }
        if (strip.Tex != null && strip.Tex.IsCreated())
        {
            return strip;
        }
        // A strip whose texture was lost is dropped and built again.
        if (strip.Tex != null)
        {
            UnityEngine.Object.Destroy(strip.Tex);
        }
        _done.Remove(packPath);
        Want(packPath);
        return null;
    }

    /// <summary>
    /// Queues a pack unless it already has a strip, was given up on this session, is the running
    /// Job, or is already queued, so asking for it again adds nothing.
    /// </summary>
    internal static void Want(string packPath)
    {
        if (packPath == null || _done.ContainsKey(packPath)
                             || _none.Contains(packPath))
        {
            return;
        }
        // Already the pack being built: the card reads it each frame
        // and fills once the strip is there.
        if (_job != null && string.Equals(_job.Pack, packPath,
                                          StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        if (_queued.Add(packPath))
        {
            _queue.Enqueue(packPath);
        }
    }

    /// <summary>
    /// Drops every strip, the given-up list, the queue, the stash and the running Job, then bumps
    /// Version. A view whose pack was cleared gets null from Get and shows nothing until Want is
    /// called for that pack again. The Summary tallies are not reset here.
    /// </summary>
    internal static void Clear()
    {
        foreach (Strip strip in _done.Values)
        {
            if (strip.Tex != null)
            {
                strip.Tex.Release();
                UnityEngine.Object.Destroy(strip.Tex);
            }
        }
        _done.Clear();
        _none.Clear();
        _queue.Clear();
        _queued.Clear();
        _stash.Clear();
        _job = null;
        Version++;
    }

    // ===================================================== the tick =====

    // A strip is a handful of sprites, copied and drawn once apiece;
    // it is built in a step per frame, and its pack's file decodes
    // are pulled one at a tick. Two ticks that arrive in one frame
    // would begin two passes at once and draw over each other, so the
    // second is dropped.

    private static Job _job;

    /// <summary>
    /// The unscaled time before which Tick will not read the hero's layout again while no Job runs.
    /// </summary>
    private static float _nextHeroCheck;

    /// <summary>
    /// Advances the builder by one step. With no Job it reads the layout and plans the next queued
    /// pack; with a Job whose collection is gone it requeues that pack; otherwise it runs one Step.
    /// Its cost is added to the Job's total and the session's total.
    /// </summary>
    internal static void Tick()
    {
        if (_lastTickFrame == Time.frameCount)
        {
            return;
        }
        _lastTickFrame = Time.frameCount;
        if (_job == null && _queue.Count == 0)
        {
            return;
        }
        // The store's live sprites are yielded for the few frames
        // a swap takes: a pass drawing now would draw into a sprite that
        // held another art a moment ago.
        if (ReloadCoordinator.InSceneTransition || SpriteLoader.IsReloadingSliced)
        {
            return;
        }
        // Timing starts here, and the returns that wait for the hero skip the tally too, so only
        // planning, requeueing and steps are counted.
        long t = Stopwatch.GetTimestamp();
        if (_job == null)
        {
            if (Time.unscaledTime < _nextHeroCheck)
            {
                return;
            }
            // The layout is read fresh for each pack and before dequeuing, so a pack stays queued
            // for as long as no usable hero is loaded.
            Layout layout = ReadLayout();
            if (layout == null)
            {
                // A hero not loaded yet, the title screen, or one whose
                // clip is not what this builder reads: retried, since the
                // hero may settle later.
                _nextHeroCheck = Time.unscaledTime + HeroRetrySeconds;
                return;
            }
            string pack = _queue.Dequeue();
            _queued.Remove(pack);
            // Plan returns null when some Idle sprite has no art in the pack, or when its folders
            // cannot be read. Such a pack is counted as incomplete and is not retried this
            // session.
            _job = Plan(pack, layout);
            if (_job == null)
            {
                _none.Add(pack);
                _incomplete++;
            }
        }
        else if (_job.Layout.Coll == null)
        {
            // The stash is emptied for the abandoned Job; the new Job starts with Asked at zero
            // and requests its files again.
            _stash.Clear();
            // The collection the strip was planned from is gone: the pack
            // goes back, to be built again against what is live now.
            if (_queued.Add(_job.Pack))
            {
                _queue.Enqueue(_job.Pack);
            }
            _job = null;
        }
        else
        {
            Step(_job);
        }
        // Converts timestamp ticks to milliseconds: for example, 30,000 ticks at a Frequency of
        // 10,000,000 is 30,000 × 1000 / 10,000,000 = 3 ms.
        double elapsed = (Stopwatch.GetTimestamp() - t) * 1000.0
                         / Stopwatch.Frequency;
        if (_job != null)
        {
            _job.WorkMs += elapsed;
        }
        _workMs += elapsed;
        // Tick returns early once nothing is left, so this runs only at the end of a tick that did
        // work and emptied the queue.
        if (_job == null && _queue.Count == 0)
        {
            Summary();
        }
    }

    // One line once the queue has nothing left, so a player's log says
    // what was made and at what cost.
    private static void Summary()
    {
        // No line is written when no pack was built, left incomplete or failed since the last one.
        if (_built + _incomplete + _failed == 0)
        {
            return;
        }
        Plugin.Logger.LogInfo($"[PackPortraits] {_built} portrait(s) built, "
                 + $"{_incomplete} pack(s) without the complete "
                 + $"'{ClipName}' clip, {_failed} failed; "
                 + $"{_workMs:F0} ms of work."
                 + (_firstProblem != null ? " First problem: "
                    + _firstProblem : ""));
        // Reset so that the next batch, for instance after a re-scan, is reported on its own.
        _built = _incomplete = _failed = 0;
        _workMs = 0;
        _firstProblem = null;
    }

    // ================================================== reading the clip ====

    // The Idle clip's vanilla frames in play order: the collection, its
    // distinct sprites, which of them each frame plays, and the clip's rate.
    private sealed class Layout
    {
        /// <summary>
        /// The single collection that every kept frame's sprite belongs to.
        /// </summary>
        internal tk2dSpriteCollectionData Coll;
        /// <summary>
        /// Distinct sprite ids in order of first appearance, each an index into
        /// Coll.spriteDefinitions.
        /// </summary>
        internal int[] Defs;
        /// <summary>
        /// An index into Defs for each kept clip frame, not a sprite id; skipped frames have no
        /// entry. For example, frames playing sprites 7, 9, 7 give Defs {7, 9} and FrameDef {0, 1,
        /// 0}.
        /// </summary>
        internal int[] FrameDef;
        internal float Fps;
    }

    // A hero that is loaded answers this: its own sprite animator's Idle
    // clip, whose frames are the hero's own vanilla sprites, or null when
    // no pack can be portrayed yet.
    private static Layout ReadLayout()
    {
        HeroController hc = GameBridge.Hero;
        if (hc == null)
        {
            return null;
        }
        tk2dSpriteAnimator animator = hc.GetComponent<tk2dSpriteAnimator>();
        if (animator == null || animator.Library == null)
        {
            return null;
        }
        tk2dSpriteAnimationClip clip = animator.Library.GetClipByName(ClipName);
        // A clip longer than MaxFrames (24) is refused outright rather than cut short.
        if (clip == null || clip.frames == null || clip.frames.Length == 0
            || clip.frames.Length > MaxFrames)
        {
            return null;
        }
        tk2dSpriteCollectionData coll = null;
        List<int> defs = new();
        List<int> frameDef = new();
        for (int f = 0; f < clip.frames.Length; f++)
        {
            // A clip frame is used only when it plays one of the hero's
            // own vanilla sprites: a collection and an index inside it.
            if (!AnimClipIdentity.VanillaFrame(clip, f, out tk2dSpriteCollectionData c, out int spriteId))
            {
                continue;
            }
            if (coll == null)
            {
                coll = c;
            }
            else if (!ReferenceEquals(coll, c))
            {
                // The whole clip is one collection's vanilla art or no
                // picture at all.
                return null;
            }
            tk2dSpriteDefinition d = coll.spriteDefinitions[spriteId];
            // Plan matches a replacement file to a sprite by its definition's name, so a null or
            // unnamed definition drops only that frame and the loop goes on.
            if (d == null || string.IsNullOrEmpty(d.name))
            {
                continue;
            }
            // Build draws each sprite as one four-corner quad, so a sprite of any other shape
            // gives up on the whole clip.
            if (d.positions == null || d.positions.Length != 4
                || d.uvs == null || d.uvs.Length != 4)
            {
                return null;
            }
            // texelSize is the size of one texel in sprite units; a
            // non-positive one divides the strip to nothing.
            if (d.texelSize.x <= 0f || d.texelSize.y <= 0f)
            {
                return null;
            }
            // Plan and BuildMaterial index coll.materials by materialId, so an id outside that
            // array refuses the layout here.
            if (d.materialId < 0 || coll.materials == null
                || d.materialId >= coll.materials.Length)
            {
                return null;
            }
            // A linear search is enough here, since there are at most MaxFrames entries.
            int di = defs.IndexOf(spriteId);
            if (di < 0)
            {
                di = defs.Count;
                defs.Add(spriteId);
            }
            frameDef.Add(di);
        }
        // Null when no frame survived the checks above.
        return coll == null || frameDef.Count == 0
            ? null
            : new Layout
            {
                Coll = coll,
                Defs = defs.ToArray(),
                FrameDef = frameDef.ToArray(),
                Fps = clip.fps > 0f ? clip.fps : 12f,
            };
    }

    // ================================================== planning the strip ====

    // Everything the blit will read for one pack, named before anything
    // is drawn.
    private sealed class Job
    {
        internal string Pack;
        internal Layout Layout;
        // Per material of the clip: the replacement sheet, when the
        // pack ships one that fits it.
        internal readonly Dictionary<int, string> Sheets =
            new();
        // Per distinct sprite of the clip: the replacement that draws it,
        // or null for the sheet's art, and its anchor tag.
        internal string[] Files;
        internal string[] Anchors;
        // Every file to decode, the one list the requests and the drops
        // share.
        internal readonly List<string> Paths = new();
        internal int Asked;
        internal double WorkMs;
    }

    // Null when some sprite of the clip has neither a replacement of its
    // own nor a replacement sheet for its material.
    private static Job Plan(string pack, Layout layout)
    {
        tk2dSpriteCollectionData coll = layout.Coll;
        tk2dSpriteDefinition[] defs = coll.spriteDefinitions;
        // Per-sprite replacements are looked up under the pack's Sprites folder, then the
        // collection's name, then a folder named after the material. Whole-sheet replacements are
        // looked up under the pack's sheets root and the collection's name.
        string spritesRoot = Path.Combine(pack, "Sprites", coll.name);
        string sheetsRoot = Path.Combine(PackLayout.SheetsRoot(pack), coll.name);
        // Files and Anchors are indexed like Layout.Defs, one slot per distinct sprite.
        Job job = new()
        {
            Pack = pack,
            Layout = layout,
            Files = new string[layout.Defs.Length],
            Anchors = new string[layout.Defs.Length],
        };
        try
        {
            // One scan per material, so the folders are read once
            // apiece, not once per sprite.
            Dictionary<int, (Dictionary<string, (string File, string Anchor)> Loose,
                             Dictionary<string, (string File, string Anchor)> Sheet)> byMat = new();
            for (int d = 0; d < layout.Defs.Length; d++)
            {
                tk2dSpriteDefinition def = defs[layout.Defs[d]];
                int m = def.materialId;
                UnityEngine.Material mat = coll.materials[m];
                if (mat == null)
                {
                    // A null material slot cannot be drawn, so the pack is left incomplete.
                    return null;
                }
                if (!byMat.TryGetValue(m, out var per))
                {
                    string vanillaName =
                        SpriteLoader.VanillaTextureName(coll, m);
                    // A pack may also keep a material's sprites under the
                    // material's own name.
                    string alternate = mat.name.Split(' ')[0];
                    per = (SpriteFiles(spritesRoot, vanillaName),
                           SpriteFiles(spritesRoot, alternate));
                    byMat[m] = per;
                    // One replacement sheet serves the whole
                    // material, whichever folder name it is behind.
                    string sheet = FitSheet(sheetsRoot, vanillaName, coll, m);
                    if (sheet == null)
                    {
                        sheet = FitSheet(sheetsRoot, alternate, coll, m);
                    }
                    if (sheet != null)
                    {
                        job.Sheets[m] = sheet;
                        // Sheets join Paths while the loop runs, so they come before every
                        // per-sprite file and are requested first.
                        job.Paths.Add(sheet);
                    }
                }
                // A file in the vanilla-named folder wins over one in the material-named folder; a
                // sprite found in neither falls back to its material's sheet.
                if ((per.Loose != null
                     && per.Loose.TryGetValue(def.name, out var rec))
                    || (per.Sheet != null
                        && per.Sheet.TryGetValue(def.name, out rec)))
                {
                    job.Files[d] = rec.File;
                    job.Anchors[d] = rec.Anchor;
                }
                else if (!job.Sheets.ContainsKey(m))
                {
                    // A sprite with no replacement of its own needs its
                    // material's whole sheet; without either the pack
                    // cannot be portrayed.
                    return null;
                }
            }
        }
        catch (Exception ex) when (ex is IOException
                                   || ex is UnauthorizedAccessException)
        {
            // The unreadable folder is kept as the first problem for Summary; Tick then counts the
            // pack as incomplete and gives it up.
            Problem($"'{Path.GetFileName(pack)}': {ex.Message}");
            return null;
        }
        // Then every sprite replacement.
        foreach (string f in job.Files)
        {
            if (f != null)
            {
                job.Paths.Add(f);
            }
        }
        return job;
    }

    // The replacement candidates of one folder keyed by sprite
    // name, anchor tag stripped like the loader's, first file
    // of each name kept. Null when the folder is absent.
    private static Dictionary<string, (string File, string Anchor)>
        SpriteFiles(string root, string folder)
    {
        // An empty folder name yields no map, just as an absent folder does.
        if (string.IsNullOrEmpty(folder))
        {
            return null;
        }
        string dir = Path.Combine(root, folder);
        if (!Directory.Exists(dir))
        {
            return null;
        }
        string[] files = Directory.GetFiles(dir, "*.png");
        // Sorted so that, when two files strip to the same name, the alphabetically first is kept
        // whatever order the file system lists them in.
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);
        Dictionary<string, (string, string)> map =
            new(StringComparer.OrdinalIgnoreCase);
        foreach (string file in files)
        {
            string stem = Path.GetFileNameWithoutExtension(file);
            if (string.IsNullOrEmpty(stem))
            {
                continue;
            }
            (string name, string anchor) = IOUtil.ParseAnchorTag(stem);
            if (!map.ContainsKey(name))
            {
                map[name] = (file, anchor);
            }
        }
        return map;
    }

    // A whole-sheet replacement for one material, when the atlas
    // would take it as a drop-in. A sheet that does not fit is
    // declined.
    private static string FitSheet(string root, string name,
        tk2dSpriteCollectionData coll, int m)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }
        // The sheet is expected at the sheets folder under this name with a .png extension.
        string path = Path.Combine(root, name + ".png");
        if (!File.Exists(path))
        {
            return null;
        }
        UnityEngine.Texture vanilla =
            SpriteLoader.VanillaAtlas(coll, m);
        // Only the size is read here, without going through the stash; BuildMaterial checks the
        // fit again on the decoded image.
        if (vanilla == null
            || !IOUtil.ReadSpriteSize(path, out int w, out int h,
                                      out SpritePad.Border _)
            || !SpriteLoader.SheetFits(w, h, vanilla.width, vanilla.height))
        {
            return null;
        }
        return path;
    }

    // ================================================== one build step ====

    // Decoded replacement files, requested a few at a time.
    private static readonly PngStash _stash = new(true);

    private static void Step(Job job)
    {
        // The stash is polled before this step makes any request or checks what is still in
        // flight.
        _stash.Poll();
        // Asked is the index of the next path to request; it lives in the Job, so a path that got
        // Full is asked again on a later tick.
        while (job.Asked < job.Paths.Count)
        {
            PngStash.Ask ask =
                _stash.Request(job.Paths[job.Asked], StashCap);
            if (ask == PngStash.Ask.Full)
            {
                return;
            }
            // One file that is not a PNG fails the whole pack, and the pack is not retried.
            if (ask == PngStash.Ask.Bad)
            {
                Fail(job, Path.GetFileName(job.Paths[job.Asked])
                           + " is not a PNG image");
                return;
            }
            job.Asked++;
            if (ask == PngStash.Ask.Decoded)
            {
                // At most one decode a tick.
                return;
            }
        }
        // Build waits until none of the Job's paths is still decoding, so every Load in
        // BuildMaterial comes after its request has settled.
        if (_stash.InFlight(job.Paths))
        {
            return;
        }
        // Build runs whole within this one tick; the Job's stash entries are dropped whether it
        // succeeded or not.
        string problem = Build(job, out Strip strip);
        _stash.Drop(job.Paths);
        if (strip == null)
        {
            Fail(job, problem);
            return;
        }
        // The Version bump makes every view call Get on its next Update.
        _done[job.Pack] = strip;
        _built++;
        Version++;
        Plugin.Logger.LogDebug($"[PackPortraits] '{Path.GetFileName(job.Pack)}': "
                   + $"{strip.Frames} frame(s), "
                   + $"{strip.Tex.width}x{strip.Tex.height}, "
                   + $"{job.Paths.Count} file(s).");
        _job = null;
    }

    // A pack's pictures are tallied by outcome rather than logged per pack:
    // a rescan polls every pack, and the count, the cost and a first problem
    // are what an error report needs.
    private static int _built;
    private static int _incomplete;
    private static int _failed;
    private static double _workMs;
    private static string _firstProblem;

    // A failed pack is not tried again this session.
    private static void Fail(Job job, string problem)
    {
        _stash.Drop(job.Paths);
        _none.Add(job.Pack);
        _failed++;
        Problem($"'{Path.GetFileName(job.Pack)}': {problem}");
        _job = null;
    }

    private static void Problem(string text)
    {
        // Only the first problem is kept, until Summary reports it and clears it.
        _firstProblem ??= text;
    }

    // =================================================== the strip blit ====

    // One frame after another in one row with one transform: each frame is
    // its sprite's quad, read from its material's atlas with the pack's art
    // drawn in. The whole strip is one render texture, drawn once and read
    // by a card per frame.
    private static string Build(Job job, out Strip strip)
    {
        strip = null;
        Layout layout = job.Layout;
        tk2dSpriteDefinition[] defs = layout.Coll.spriteDefinitions;
        // One cell of uvs and corners per distinct sprite, not per frame.
        int cells = layout.Defs.Length;

        // One temporary atlas per material the clip's sprites live on,
        // with each sprite's uvs and corners in it.
        var atlases = new Dictionary<int, RenderTexture>();
        var layouts = new Vector2[cells][];
        var corners = new Vector3[cells][];
        // Restored in finally, so the active render target is the caller's again on every return.
        RenderTexture prevRt = RenderTexture.active;

        try
        {
            // Every atlas is made first, before the strip is drawn.
            foreach (int m in MaterialsOf(layout))
            {
                string problem = BuildMaterial(job, m, atlases, layouts, corners);
                if (problem != null)
                {
                    return problem;
                }
            }

            // All frames share one cell and one scale, the clip's bounding
            // box in texels, so the pose keeps its size and place while
            // the clip runs.
            float minX = float.MaxValue, maxX = float.MinValue;
            float minY = float.MaxValue, maxY = float.MinValue;
            foreach (Vector3[] frame in corners)
            {
                foreach (Vector3 p in frame)
                {
                    if (p.x < minX) { minX = p.x; }
                    if (p.x > maxX) { maxX = p.x; }
                    if (p.y < minY) { minY = p.y; }
                    if (p.y > maxY) { maxY = p.y; }
                }
            }
            // The first sprite's texel size is used for all of them. A box 1 unit wide with a
            // texelSize.x of 1/64 is 64 texels.
            Vector2 texel = defs[layout.Defs[0]].texelSize;
            float w = (maxX - minX) / texel.x;
            float h = (maxY - minY) / texel.y;
            if (w < 1f || h < 1f)
            {
                return "the clip has no area";
            }
            // One texel a pixel at most, and smaller still if a side
            // would pass MaxCell.
            float scale = Mathf.Min(1f,
                                    MaxCell / Mathf.Max(w, h));
            // Multipliers from sprite units to strip pixels.
            float sx = scale / texel.x;
            float sy = scale / texel.y;
            // The scaled box rounded up, plus Pad on both sides: 100 by 200 texels at scale 1
            // gives a cell of 104 by 204.
            int cellW = Mathf.CeilToInt(w * scale) + 2 * Pad;
            int cellH = Mathf.CeilToInt(h * scale) + 2 * Pad;
            // Moves the box's minimum corner to Pad inside the cell, rounded to whole pixels. With
            // minX at -0.5 and sx at 64, dx is 2 + 32 = 34.
            float dx = Pad + Mathf.Round(-minX * sx);
            float dy = Pad + Mathf.Round(-minY * sy);

            int n = layout.FrameDef.Length;
            // Computed in long, so a product past the range of int still compares correctly.
            if ((long)cellW * n > SystemInfo.maxTextureSize)
            {
                return "the strip is wider than this GPU's limit";
            }
            // This texture outlives the method; Clear, or Get once it finds the texture lost, is
            // what releases it.
            RenderTexture tex = new(cellW * n, cellH, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
            {
                name = "StitchworkPackPortrait",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
            tex.Create();
            RenderTexture.active = tex;
            // Cleared to transparent, so everything outside each pose stays empty.
            GL.Clear(true, true, Color.clear);
            GL.PushMatrix();
            // A pixel matrix with y rising from the bottom, matching sprite positions;
            // BuildMaterial's matrix runs top-down.
            GL.LoadPixelMatrix(0f, tex.width, 0f, tex.height);
            bool drew = true;
            for (int i = 0; i < n && drew; i++)
            {
                int dIdx = layout.FrameDef[i];
                // Each frame reads the atlas of its own sprite's material.
                RenderTexture rt = atlases[defs[layout.Defs[dIdx]].materialId];
                // A material whose shader refuses the pass draws nothing,
                // so the strip is abandoned for this pack rather than
                // shipped half-empty.
                if (!TexUtil.SetPassTextured(rt))
                {
                    drew = false;
                    break;
                }
                GL.Begin(GL.QUADS);
                GL.Color(Color.white);
                foreach (int v in Corners)
                {
                    GL.TexCoord(layouts[dIdx][v]);
                    // Frame i's cell starts at i × cellW, so with a cellW of 104 the third frame's
                    // quad begins at x = 208 + dx.
                    GL.Vertex3(i * cellW + dx + corners[dIdx][v].x * sx,
                               dy + corners[dIdx][v].y * sy, 0f);
                }
                GL.End();
            }
            GL.PopMatrix();
            if (!drew)
            {
                RenderTexture.active = prevRt;
                tex.Release();
                UnityEngine.Object.Destroy(tex);
                return "no blit shader";
            }

            strip = new Strip
            {
                Tex = tex,
                Frames = n,
                Fps = layout.Fps,
                Aspect = (float)cellW / cellH,
            };
            return null;
        }
        finally
        {
            RenderTexture.active = prevRt;
            // The atlases are temporaries; the strip is kept.
            foreach (RenderTexture rt in atlases.Values)
            {
                RenderTexture.ReleaseTemporary(rt);
            }
        }
    }

    // The materials of the clip's sprites, first occurrence only, so one
    // material is built once.
    private static List<int> MaterialsOf(Layout layout)
    {
        List<int> seen = new();
        foreach (int def in layout.Defs)
        {
            int m = layout.Coll.spriteDefinitions[def].materialId;
            if (!seen.Contains(m))
            {
                seen.Add(m);
            }
        }
        return seen;
    }

    // One material's atlas as the apply would make it: the vanilla art or
    // the pack's sheet, expanded where the apply would expand it, with the
    // pack's sprites drawn over it, so the strip shows what the hero is set
    // to be.
    private static string BuildMaterial(
        Job job, int m, Dictionary<int, RenderTexture> atlases,
        Vector2[][] uvs, Vector3[][] positions)
    {
        Layout layout = job.Layout;
        tk2dSpriteCollectionData coll = layout.Coll;
        tk2dSpriteDefinition[] defs = coll.spriteDefinitions;
        UnityEngine.Material mat = coll.materials[m];
        UnityEngine.Texture vanilla =
            mat != null ? SpriteLoader.VanillaAtlas(coll, m) : null;
        if (vanilla == null)
        {
            return "a material of the clip has no texture";
        }
        // Keyed by sprite id, which is the key PlanExpansion's callbacks pass in.
        var files = new Dictionary<int, Texture2D>();
        var anchors = new Dictionary<int, string>();
        Texture2D sheet = null;
        RenderTexture vanillaCopy = null;

        try
        {
            // One file per sprite name, the first one kept.
            var named = new HashSet<string>(StringComparer.Ordinal);
            for (int d = 0; d < layout.Defs.Length; d++)
            {
                int di = layout.Defs[d];
                if (defs[di].materialId != m || job.Files[d] == null
                    || !named.Add(defs[di].name))
                {
                    continue;
                }
                Texture2D tex = _stash.Load(job.Files[d], false);
                if (tex == null)
                {
                    return $"{Path.GetFileName(job.Files[d])} does not decode";
                }
                files[di] = tex;
                anchors[di] = job.Anchors[d];
            }
            if (job.Sheets.TryGetValue(m, out string sheetPath))
            {
                sheet = _stash.Load(sheetPath, false);
                if (sheet == null)
                {
                    return $"{Path.GetFileName(sheetPath)} does not decode";
                }
                // Checked again on the decoded image, since FitSheet only read the file's size.
                if (!SpriteLoader.SheetFits(sheet, vanilla))
                {
                    return $"{Path.GetFileName(sheetPath)} does not fit its atlas";
                }
            }

            // A vanilla atlas that is not a render texture is copied into
            // one first.
            if (vanilla is not RenderTexture)
            {
                vanillaCopy = RenderTexture.GetTemporary(vanilla.width,
                    vanilla.height, 0, RenderTextureFormat.ARGB32,
                    RenderTextureReadWrite.Linear);
                Graphics.Blit(vanilla, vanillaCopy);
                vanilla = vanillaCopy;
            }
            // The apply's own expansion plan, dropped when it cannot be
            // used for this atlas.
            SpriteLoader.AtlasExpansionPlan expansion =
                SpriteLoader.PlanExpansion(defs, m, vanilla,
                    sprite => SpriteLoader.VanillaUvs(mat, defs[sprite]),
                    (int sprite, out int width, out int height) =>
                    {
                        width = height = 0;
                        if (!files.TryGetValue(sprite, out Texture2D t))
                        {
                            return false;
                        }
                        width = t.width;
                        height = t.height;
                        return true;
                    },
                    sprite => anchors.TryGetValue(sprite, out string anchor) ? anchor : null,
                    "portrait " + coll.name);
            if (expansion != null)
            {
                // With no sheet, 0 by 0 is passed as the sheet size.
                int ex = sheet != null ? sheet.width : 0;
                int ey = sheet != null ? sheet.height : 0;
                if (!SpriteLoader.PlanUsable(expansion, ex, ey,
                        vanilla.width, vanilla.height, out _))
                {
                    expansion = null;
                }
            }
            // The atlas takes the plan's size when expanding, and otherwise the size of the sheet
            // or the vanilla atlas.
            UnityEngine.Texture source = sheet != null ? sheet : vanilla;
            int w = expansion != null ? expansion.Width : source.width;
            int h = expansion != null ? expansion.Height : source.height;
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            rt.filterMode = FilterMode.Bilinear;
            rt.wrapMode = TextureWrapMode.Clamp;
            // Stored before it is filled, so Build's finally releases it even when a later step
            // here returns a problem.
            atlases[m] = rt;
            SpriteLoader.FillAtlas(rt, source, expansion != null);
            for (int d = 0; d < layout.Defs.Length; d++)
            {
                tk2dSpriteDefinition def = defs[layout.Defs[d]];
                if (def.materialId != m)
                {
                    continue;
                }
                // Read for every sprite of the material, replacement or not, and cloned so the
                // Expanded calls write into the copies while reading the vanilla arrays.
                Vector2[] our = SpriteLoader.VanillaUvs(mat, def);
                Vector3[] gear = SpriteLoader.VanillaPositions(mat, def);
                if (our == null || our.Length != 4
                    || gear == null || gear.Length != 4)
                {
                    return "a sprite of the clip is not one quad";
                }
                uvs[d] = (Vector2[])our.Clone();
                positions[d] = (Vector3[])gear.Clone();
                if (expansion != null)
                {
                    SpriteLoader.ExpandedUvs(
                        our, uvs[d], expansion, def.name, w, h);
                    // Corners move only for sprites the plan allocated a rect to; the rest keep
                    // their vanilla positions.
                    if (expansion.AllocatedRects.ContainsKey(def.name))
                    {
                        SpriteLoader.ExpandedPositions(
                            gear, positions[d], expansion, def.name,
                            def.flipped != tk2dSpriteDefinition.FlipMode.None);
                    }
                }
            }
            RenderTexture.active = rt;
            GL.PushMatrix();
            // A top-down pixel matrix for the replacement draws.
            GL.LoadPixelMatrix(0f, rt.width, rt.height, 0f);
            for (int d = 0; d < layout.Defs.Length; d++)
            {
                int di = layout.Defs[d];
                // Only sprites that got a file are drawn; the others keep the sheet's or vanilla
                // art filled in above.
                if (files.TryGetValue(di, out Texture2D tex))
                {
                    SpriteLoader.DrawReplacement(rt, uvs[d],
                        defs[di].flipped, tex);
                }
            }
            GL.PopMatrix();
            return null;
        }
        finally
        {
            // The decoded PNGs are destroyed on every path out; only the render textures outlive
            // this call, and Build releases those.
            foreach (Texture2D tex in files.Values)
            {
                if (tex != null)
                {
                    UnityEngine.Object.Destroy(tex);
                }
            }
            if (sheet != null)
            {
                UnityEngine.Object.Destroy(sheet);
            }
            if (vanillaCopy != null)
            {
                RenderTexture.ReleaseTemporary(vanillaCopy);
            }
        }
    }
}
