/*
 * Rebuilds a tk2d sprite collection's atlas textures from in-memory PNG files, a little on each
 * call to Tick. Resolve maps file keys to materials and sprite definitions. Measure estimates from
 * PNG headers alone the bytes a rebuild would allocate. Enqueue stores a collection, its files and
 * resolved sources under a random handle. Tick, run each frame, starts queued builds one at a time
 * and advances the current build's step enumerator until SliceClock reports the budget spent. A
 * finished build waits in the shared build table until its owner takes or releases it, and a
 * failed one waits until released.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Stitchwork.Util;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Stitchwork.Handlers;

// Builds a sprite collection's atlases on the main thread, spread over frames. The output
// is one render texture per material plus remapped UVs (and positions where a sprite has
// been enlarged).
//
// Builds are queued with Enqueue and run one at a time, in queue order, within the frame
// budget of SliceClock. A finished build is handed over with TryTake; Release and
// ReleaseAll drop builds and destroy what they allocated.
internal static class CollectionCompiler
{
    /// <summary>
    /// Build states held in Build.State. None is what StateOf returns for a handle not in the
    /// table, including one already taken or released.
    /// </summary>
    internal const int None = 0;
    internal const int Queued = 1;
    internal const int Building = 2;
    internal const int Done = 3;
    internal const int Failed = 4;

    internal const string LogTag = "[Compiler]";

    // Every known build by handle, and the order they run in.
    private static readonly Dictionary<long, Build> _builds = new Dictionary<long, Build>();
    private static readonly Queue<long> _queue = new Queue<long>();
    /// <summary>
    /// Source of handle values; _handleBytes is a reused eight-byte buffer it fills on each draw.
    /// </summary>
    private static readonly RandomNumberGenerator _rng = RandomNumberGenerator.Create();
    private static readonly byte[] _handleBytes = new byte[8];

    /// <summary>
    /// The build whose step enumerator Tick is advancing, or null when Tick must dequeue the next
    /// one.
    /// </summary>
    private static Build _current;

    // The build's sources, in one place: for every material the file its sheet comes
    // from (or null), for every sprite definition the file its replacement comes from (or
    // null), and the anchor tag in that file's name. Resolved once; the steps read it.
    internal static Sources Resolve(tk2dSpriteCollectionData collection, IReadOnlyDictionary<string, byte[]> files)
    {
        var mats = collection.materials;
        var defs = collection.spriteDefinitions;
        var src = new Sources { Sheets = new string[mats.Length], Sprites = new string[defs.Length], Anchors = new string[defs.Length] };

        var sheetKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var spriteKeys = new Dictionary<string, (string File, string Anchor)>(StringComparer.OrdinalIgnoreCase);
        // Keys are walked in case-insensitive sorted order, so when two keys collide the first in
        // that order wins and the rest count as unused.
        foreach (string key in files.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
        {
            // Accepted shapes are Sprites/<collection>/<folder>/<name>.png and
            // Spritesheets/<collection>/<name>.png. Backslashes count as separators and leading
            // slashes are ignored. Every other key counts as ignored.
            string[] segs = key.Replace('\\', '/').TrimStart('/').Split('/');
            if (segs.Length == 4
                && Is(segs[0], "Sprites")
                && Is(segs[1], collection.name) && IsPng(segs[3]))
            {
                (string name, string anchor) = IOUtil.ParseAnchorTag(segs[3][..^4]);
                // Folder and sprite name form one lookup key joined by a newline. Two files that
                // resolve to the same folder and name, for instance differing only in case or
                // anchor tag, keep the first and count the rest as unused.
                if (!spriteKeys.TryAdd($"{segs[2]}\n{name}", (key, anchor)))
                {
                    src.Unused++;
                }
                continue;
            }

            if (segs.Length == 3
                && Is(segs[0], "Spritesheets")
                && Is(segs[1], collection.name) && IsPng(segs[2]))
            {
                if (!sheetKeys.TryAdd(segs[2][..^4], key))
                {
                    src.Unused++;
                }
                continue;
            }

            src.Ignored++;
        }

        // Each material gets two folder names to match against: its own name up to the first space
        // (for example "atlas0 material" gives "atlas0"), and the vanilla texture's name, which is
        // set only when a vanilla atlas exists. Null materials leave both null.
        var matKeys = new (string Gos, string Vanilla)[mats.Length];
        for (int m = 0; m < mats.Length; m++)
        {
            Material mat = mats[m];
            if (mat == null)
            {
                continue;
            }
            Texture vanilla = SpriteLoader.VanillaAtlas(collection, m);
            // The material's name, and the vanilla texture's name when there is a texture.
            matKeys[m] = (mat.name.Split(' ')[0],
                vanilla != null ? SpriteLoader.VanillaTextureName(collection, m) : null);
        }

        var used = new HashSet<string>(StringComparer.Ordinal);
        for (int m = 0; m < mats.Length; m++)
        {
            // The vanilla texture's name is tried before the material's name, so a sheet folder
            // named after the texture wins over one named after the material.
            src.Sheets[m] = Lookup(sheetKeys, matKeys[m].Vanilla) ?? Lookup(sheetKeys, matKeys[m].Gos);
            if (src.Sheets[m] != null)
            {
                used.Add(src.Sheets[m]);
            }
        }

        for (int d = 0; d < defs.Length; d++)
        {
            tk2dSpriteDefinition def = defs[d];
            // Definitions that are null, unnamed or point outside the materials array get no
            // replacement. Touched relies on this, because it reads defs[d] only where Sprites[d]
            // is set.
            if (def == null || string.IsNullOrEmpty(def.name)
                || def.materialId < 0 || def.materialId >= mats.Length)
            {
                continue;
            }
            (string gos, string vanilla) = matKeys[def.materialId];
            // As with sheets, a file under the vanilla texture's folder wins over one under the
            // material-name folder. The same file may serve several definitions.
            if ((vanilla != null && spriteKeys.TryGetValue($"{vanilla}\n{def.name}", out var hit))
                    || (gos != null && spriteKeys.TryGetValue($"{gos}\n{def.name}", out hit)))
            {
                src.Sprites[d] = hit.File;
                src.Anchors[d] = hit.Anchor;
                used.Add(hit.File);
            }
        }

        // used is a set of file keys, so a file drawn by many definitions counts once. For
        // example, 3 sheet files and 10 sprite files with 2 sheets and 7 distinct sprite files in
        // use add 4 to Unused, on top of the duplicates counted above.
        src.Unused += sheetKeys.Count + spriteKeys.Count - used.Count;
        return src;
    }

    private static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    private static bool IsPng(string s) => s.Length > 4 && s.EndsWith(".png", StringComparison.OrdinalIgnoreCase);

    private static string Lookup(Dictionary<string, string> map, string folder) =>
        folder != null && map.TryGetValue(folder, out string key) ? key : null;

    // Whether material m has a sheet or any sprite replacement.
    private static bool Touched(Sources src, tk2dSpriteDefinition[] defs, int m)
    {
        if (src.Sheets[m] != null)
        {
            return true;
        }
        for (int d = 0; d < defs.Length; d++)
        {
            if (src.Sprites[d] != null && defs[d].materialId == m)
            {
                return true;
            }
        }
        return false;
    }

    // The size a replacement decodes to, read from its header in RAM.
    private static bool HeaderSize(IReadOnlyDictionary<string, byte[]> files, string key, out int width, out int height)
    {
        // The outputs are zeroed first so that a null key or missing file, which never reaches
        // TryReadSpriteSize, still returns 0x0 alongside false.
        width = height = 0;
        return key != null && files.TryGetValue(key, out byte[] png)
            && IOUtil.TryReadSpriteSize(png, out width, out height, out _, key);
    }

    // The expansion the build would make for material m, planned from the replacements'
    // headers alone.
    private static SpriteLoader.AtlasExpansionPlan Plan(tk2dSpriteCollectionData coll, int m,
        Texture vanilla, Sources src, IReadOnlyDictionary<string, byte[]> files)
    {
        Material mat = coll.materials[m];
        tk2dSpriteDefinition[] defs = coll.spriteDefinitions;
        // The plan is built from callbacks: per definition, its vanilla UVs, the header size of
        // its replacement (false where it has none) and its anchor tag. No image is decoded.
        return SpriteLoader.PlanExpansion(defs, m, vanilla,
            d => SpriteLoader.VanillaUvs(mat, defs[d]),
            (int d, out int w, out int h) => HeaderSize(files, src.Sprites[d], out w, out h),
            d => src.Anchors[d],
            $"{coll.name}/{mat.name.Split(' ')[0]}");
    }

    // ---- the measurement ----------------------------------------------------------

    // What building this collection would need. Result: the bytes of the atlases the
    // build allocates. Peak: that plus the largest vanilla copy (for a sheet that is not
    // a render texture) plus the largest single decode. Only headers are read.
    internal static bool Measure(Sources src, tk2dSpriteCollectionData coll,
        IReadOnlyDictionary<string, byte[]> files, out long resultBytes, out long peakBytes)
    {
        resultBytes = peakBytes = 0;

        long extra = 0;
        long copy = 0;
        Material[] mats = coll.materials;
        tk2dSpriteDefinition[] defs = coll.spriteDefinitions;
        // Only materials that are non-null, have a replacement and have a vanilla atlas add to the
        // result, matching the materials the build draws an atlas for.
        for (int m = 0; m < mats.Length; m++)
        {
            if (mats[m] == null || !Touched(src, defs, m))
            {
                continue;
            }
            Texture vanilla = SpriteLoader.VanillaAtlas(coll, m);
            if (vanilla == null)
            {
                continue;
            }

            int bw = vanilla.width, bh = vanilla.height;
            int fitW = 0, fitH = 0;
            // A vanilla texture that is not a render texture is blitted into a same-sized ARGB32
            // copy during the build. Only the largest such copy counts, since the steps destroy
            // each copy before moving to the next material.
            if (vanilla is not RenderTexture)
            {
                copy = Math.Max(copy, (long)bw * bh * 4);
            }
            if (HeaderSize(files, src.Sheets[m], out int sw, out int sh))
            {
                extra = Math.Max(extra, Decoded(sw, sh));
                if (SpriteLoader.SheetFits(sw, sh, bw, bh))
                {
                    fitW = sw;
                    fitH = sh;
                }
            }

            SpriteLoader.AtlasExpansionPlan plan = Plan(coll, m, vanilla, src, files);
            // The atlas size is chosen in the same order as in Steps: the planned expansion if
            // usable, otherwise the sheet's size if it fits, otherwise the vanilla size. For
            // example, an unusable plan and a non-fitting sheet on a 1024x1024 vanilla atlas add
            // 1024*1024*4 = 4,194,304 bytes.
            if (plan != null && SpriteLoader.PlanUsable(plan, fitW, fitH, bw, bh, out _))
            {
                bw = plan.Width;
                bh = plan.Height;
            }
            else if (fitW > 0)
            {
                bw = fitW;
                bh = fitH;
            }

            resultBytes += (long)bw * bh * 4;
        }

        // Each sprite replacement is decoded and destroyed within one step, so only the largest
        // decode, sheets included, adds to the peak.
        for (int d = 0; d < defs.Length; d++)
        {
            if (HeaderSize(files, src.Sprites[d], out int sw, out int sh))
            {
                extra = Math.Max(extra, Decoded(sw, sh));
            }
        }

        peakBytes = resultBytes + copy + extra;
        // Every path through the method returns true; a missing or unreadable header simply
        // contributes nothing.
        return true;
    }

    // RGBA32 with a third on top.
    private static long Decoded(int width, int height) =>
        (long)width * height * 4L * 4L / 3L;

    // ---- the scheduler ------------------------------------------------------------

    // Queue a build. Returns the handle's value: 0 is never issued.
    internal static long Enqueue(string owner, tk2dSpriteCollectionData collection,
        IReadOnlyDictionary<string, byte[]> files, Sources sources)
    {
        tk2dSpriteDefinition[] defs = collection.spriteDefinitions;
        int total = 0;
        // Total counts one step per touched material plus one per distinct sprite name on it, the
        // same units Steps adds to Done. Math.Max keeps it at least 1, so ProgressOf never divides
        // by zero.
        for (int m = 0; m < collection.materials.Length; m++)
        {
            if (Touched(sources, defs, m))
            {
                total += 1 + SpriteFiles(sources, defs, m).Count();
            }
        }

        var build = new Build
        {
            Handle = NewHandle(),
            Owner = owner,
            Collection = collection,
            Files = files,
            Sources = sources,
            State = Queued,
            Total = Math.Max(1, total),
        };
        _builds[build.Handle] = build;
        _queue.Enqueue(build.Handle);
        return build.Handle;
    }

    private static long NewHandle()
    {
        long h;
        do
        {
            _rng.GetBytes(_handleBytes);
            // Masking off the sign bit makes every handle positive, and the loop redraws until the
            // value is non-zero and not already in the table.
            h = BitConverter.ToInt64(_handleBytes, 0) & long.MaxValue;
        } while (h == 0 || _builds.ContainsKey(h));
        return h;
    }

    // ---- read API -----------------------------------------------------------------

    internal static int StateOf(long handle)
    {
        return _builds.TryGetValue(handle, out Build b) ? b.State : None;
    }

    // 0..1 while running: the share of steps completed. 1 once the build is Done.
    internal static float ProgressOf(long handle)
    {
        return _builds.TryGetValue(handle, out Build b)
            ? (b.State == Done ? 1f : (float)b.Done / b.Total)
            : 0f;
    }

    // The one-line summary. Null if unknown.
    internal static string ReportOf(long handle)
    {
        return _builds.TryGetValue(handle, out Build b) ? b.Report : null;
    }

    // ---- final state --------------------------------------------------------------

    // Hand over a finished build's atlases, one per material (null where the collection
    // drew none), with the remapped UVs and positions (null elsewhere). Only the build's
    // owner may take, and only a Done build. The atlases then belong to the caller, and
    // the build is forgotten.
    internal static bool TryTake(string owner, long handle,
        out RenderTexture[] atlases, out Vector2[][] uvs, out Vector3[][] positions)
    {
        atlases = null;
        uvs = null;
        positions = null;
        // A Failed or still-running build cannot be taken. Only Release or ReleaseAll removes it.
        if (!_builds.TryGetValue(handle, out Build b) || b.Owner != owner || b.State != Done)
        {
            return false;
        }

        atlases = b.Atlases;
        uvs = b.Uvs;
        positions = b.Positions;
        // The fields are cleared before End, so DestroyAtlases inside End leaves the handed-over
        // textures alone.
        b.Atlases = null;
        b.Uvs = null;
        b.Positions = null;
        End(b);
        return true;
    }

    // Drop a build: destroys what it allocated and forgets it. Returns whether the
    // handle was known.
    internal static bool Release(string owner, long handle)
    {
        // Any state can be released, including the running build. End clears _current, and the
        // handle's stale queue entry is skipped later by Next.
        if (!_builds.TryGetValue(handle, out Build b) || b.Owner != owner)
        {
            return false;
        }
        End(b);
        return true;
    }

    internal static int ReleaseAll(string owner)
    {
        // The list is copied before ending builds, because End removes entries from the dictionary
        // being enumerated.
        List<Build> mine = _builds.Values.Where(b => b.Owner == owner).ToList();
        foreach (Build b in mine)
        {
            End(b);
        }
        return mine.Count;
    }

    private static void End(Build b)
    {
        // Ending the running build drops its enumerator, so the next Tick moves to the next queued
        // build.
        if (ReferenceEquals(_current, b))
        {
            _current = null;
        }
        DestroyAtlases(b);
        b.Uvs = null;
        b.Positions = null;
        b.Steps = null;
        b.Files = null;
        b.Sources = null;
        b.Collection = null;
        _builds.Remove(b.Handle);
    }

    private static void DestroyAtlases(Build b)
    {
        if (b.Atlases == null)
        {
            return;
        }
        foreach (RenderTexture rt in b.Atlases)
        {
            if (rt == null)
            {
                continue;
            }
            // Release frees the render texture's GPU memory before the object itself is destroyed.
            rt.Release();
            UnityEngine.Object.Destroy(rt);
        }
        b.Atlases = null;
    }

    // ---- the scheduler's clock ----------------------------------------------------

    internal static void Tick()
    {
        // With nothing running and nothing queued, the method returns before checking the scene
        // state or the clock.
        if (_current == null && _queue.Count == 0)
        {
            return;
        }

        // No work while a scene transition is in flight; otherwise steps run until the
        // frame's budget is spent.
        if (ReloadCoordinator.InSceneTransition)
        {
            return;
        }

        while (!SliceClock.Spent)
        {
            // The next queued build, if nothing is running one.
            if (_current == null && !Next())
            {
                break;
            }

            Build b = _current;
            long before = Stopwatch.GetTimestamp();

            bool more;
            try
            {
                // One MoveNext is one step: an atlas creation or one sprite draw. Any exception
                // fails the build instead of escaping into the frame.
                more = b.Steps.MoveNext();
            }
            catch (Exception e)
            {
                Fail(b, $"{e.GetType().Name}: {e.Message}");
                more = false;
            }

            // Stopwatch ticks are converted to milliseconds and charged both to the shared frame
            // budget and to the build's own total.
            double spentMs = (Stopwatch.GetTimestamp() - before) * 1000d / Stopwatch.Frequency;
            SliceClock.AddWork(spentMs);
            b.WorkMs += spentMs;
            // LastFrame starts at -1, so the first frame a build runs in is counted. Later steps
            // in the same frame do not add to Frames.
            if (b.LastFrame != Time.frameCount)
            {
                b.LastFrame = Time.frameCount;
                b.Frames++;
            }

            if (!more)
            {
                // A build that just failed keeps its state.
                if (b.State == Building)
                {
                    Finish(b);
                }
                // The current slot is cleared only if it still holds this build, so the loop goes
                // on to dequeue the next one within the same budget.
                if (ReferenceEquals(_current, b))
                {
                    _current = null;
                }
            }
        }
    }

    // The next queued build that still exists, made current. Forgotten builds leave
    // stale queue entries behind, skipped here.
    private static bool Next()
    {
        while (_queue.Count > 0)
        {
            long handle = _queue.Dequeue();
            if (!_builds.TryGetValue(handle, out Build b))
            {
                continue;
            }
            // The step enumerator is created only when a build starts, so nothing runs before the
            // build's turn in the queue.
            b.State = Building;
            b.Steps = Steps(b);
            _current = b;
            return true;
        }
        return false;
    }

    // ---- the build steps ----------------------------------------------------------

    // Every sprite replacement of material m, one per distinct definition name: the
    // sequence both the total and the step walk agree on.
    private static IEnumerable<int> SpriteFiles(Sources src, tk2dSpriteDefinition[] defs, int m)
    {
        // Definitions sharing a name draw only once, from the lowest index. Enqueue's total and
        // the draw loop both use this method, so their counts agree.
        var names = new HashSet<string>(StringComparer.Ordinal);
        for (int d = 0; d < defs.Length; d++)
        {
            tk2dSpriteDefinition def = defs[d];
            if (src.Sprites[d] != null && def.materialId == m
                && !string.IsNullOrEmpty(def.name) && names.Add(def.name))
            {
                yield return d;
            }
        }
    }

    // The build, one unit of main-thread work per step (Done advances by one): make the
    // material's atlas from its sheet replacement or the vanilla texture, yield, then
    // draw its sprite replacements one per step.
    private static IEnumerator Steps(Build b)
    {
        tk2dSpriteCollectionData coll = b.Collection;
        Material[] mats = coll.materials;
        tk2dSpriteDefinition[] defs = coll.spriteDefinitions;
        Sources src = b.Sources;

        // Slots stay null for untouched materials and for definitions whose UVs or positions are
        // not remapped; TryTake hands these arrays over as they are.
        b.Atlases = new RenderTexture[mats.Length];
        b.Uvs = new Vector2[defs.Length][];
        b.Positions = new Vector3[defs.Length][];

        for (int m = 0; m < mats.Length; m++)
        {
            if (!Touched(src, defs, m))
            {
                continue;
            }

            // coll is a Unity object, so this comparison also catches a collection destroyed
            // between frames while the build was waiting.
            if (coll == null)
            {
                Fail(b, "the collection was destroyed during the build");
                yield break;
            }

            Material mat = mats[m];
            Texture vanilla = mat == null ? null : SpriteLoader.VanillaAtlas(coll, m);
            if (vanilla == null)
            {
                // A material without a texture skips its atlas step and every sprite step, all
                // counted as skipped instead of done.
                b.Skipped += 1 + SpriteFiles(src, defs, m).Count();
                Note(b, $"material {m} has no texture");
                continue;
            }

            // The vanilla UVs of this material's definitions, read before anything changes.
            var vanillaUvs = new Vector2[defs.Length][];
            for (int d = 0; d < defs.Length; d++)
            {
                if (defs[d] != null && defs[d].materialId == m)
                {
                    vanillaUvs[d] = SpriteLoader.VanillaUvs(mat, defs[d]);
                }
            }

            SpriteLoader.AtlasExpansionPlan plan = Plan(coll, m, vanilla, src, b.Files);

            // A vanilla texture that is not a render texture is first drawn into one.
            RenderTexture copy = null;
            if (vanilla is not RenderTexture)
            {
                copy = new RenderTexture(vanilla.width, vanilla.height, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
                {
                    name = $"{coll.name} {mat.name.Split(' ')[0]} (vanilla copy)",
                };
                // Blit changes the active render texture, so the previous one is put back.
                RenderTexture prev = RenderTexture.active;
                Graphics.Blit(vanilla, copy);
                RenderTexture.active = prev;
                vanilla = copy;
            }

            Texture2D sheet = src.Sheets[m] != null ? Decode(b, src.Sheets[m]) : null;
            // A sheet that does not fit is destroyed and the vanilla texture is used instead, with
            // the sheet counted as skipped.
            if (sheet != null && !SpriteLoader.SheetFits(sheet, vanilla))
            {
                Note(b, $"{src.Sheets[m]} ({sheet.width}x{sheet.height}) does not fit the atlas " +
                    $"({vanilla.width}x{vanilla.height})");
                Object.Destroy(sheet);
                sheet = null;
                b.Skipped++;
            }
            if (sheet != null)
            {
                b.Sheets++;
            }

            // An expansion that is not usable is dropped; the enlarged sprites then draw
            // in their own slots.
            if (plan != null && !SpriteLoader.PlanUsable(plan,
                    sheet != null ? sheet.width : 0, sheet != null ? sheet.height : 0,
                    vanilla.width, vanilla.height, out string denial))
            {
                Note(b, $"material {m}: {denial} The enlarged sprites draw in their own slots.");
                plan = null;
            }

            Texture texture = sheet != null ? sheet : vanilla;
            // The atlas takes the expansion's size when one is in use, otherwise the size of the
            // texture it is filled from.
            int pw = plan?.Width ?? texture.width, ph = plan?.Height ?? texture.height;
            var rt = new RenderTexture(pw, ph, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
            {
                hideFlags = HideFlags.DontUnloadUnusedAsset,
                name = $"{coll.name} {mat.name.Split(' ')[0]} (compiled)",
            };
            rt.Create();
            // The atlas is stored before it is filled, so a later Fail or End destroys it along
            // with the others.
            b.Atlases[m] = rt;

            // Code outside must never see an edited RenderTexture.active, so save/restore.
            RenderTexture savedActive = RenderTexture.active;
            SpriteLoader.FillAtlas(rt, texture, plan != null);
            RenderTexture.active = savedActive;
            // Once the atlas holds their pixels, the decoded sheet and the vanilla copy are no
            // longer needed and are destroyed within this step.
            if (sheet != null)
            {
                Object.Destroy(sheet);
            }
            if (copy != null)
            {
                copy.Release();
                Object.Destroy(copy);
            }

            // Each sprite's UVs, and each enlarged sprite's position, into the expanded
            // atlas. Without an expansion the UVs stay null: the vanilla UVs stand.
            if (plan != null)
            {
                for (int d = 0; d < defs.Length; d++)
                {
                    tk2dSpriteDefinition def = defs[d];
                    if (def == null || def.materialId != m || string.IsNullOrEmpty(def.name)
                        || vanillaUvs[d] == null)
                    {
                        continue;
                    }
                    var uvs = new Vector2[vanillaUvs[d].Length];
                    SpriteLoader.ExpandedUvs(vanillaUvs[d], uvs, plan, def.name, pw, ph);
                    b.Uvs[d] = uvs;

                    // Only sprites the plan gave their own rectangle get new positions. A position
                    // array is kept only when ExpandedPositions reports success and the vanilla
                    // positions have at least four vertices.
                    if (plan.AllocatedRects.ContainsKey(def.name))
                    {
                        Vector3[] vp = SpriteLoader.VanillaPositions(mat, def);
                        if (vp != null && vp.Length >= 4)
                        {
                            var pos = (Vector3[])vp.Clone();
                            if (SpriteLoader.ExpandedPositions(vp, pos, plan, def.name, def.flipped != tk2dSpriteDefinition.FlipMode.None))
                            {
                                b.Positions[d] = pos;
                            }
                        }
                    }
                }
            }

            // This is the atlas step's unit of progress; the yield ends the step so the frame
            // budget is checked before any sprite is drawn.
            b.Done++;
            yield return null;

            // The sprite replacements of this atlas, one file per step.
            foreach (int d in SpriteFiles(src, defs, m))
            {
                if (coll == null)
                {
                    Fail(b, "the collection was destroyed during the build");
                    yield break;
                }
                // A file that is empty or does not decode is counted as skipped but still advances
                // Done, so progress keeps moving.
                Texture2D art = Decode(b, src.Sprites[d]);
                if (art != null)
                {
                    RenderTexture prevActive = RenderTexture.active;
                    RenderTexture.active = rt;
                    // The matrix is pushed and popped around a pixel-space projection sized to rt,
                    // so the caller's GL matrices and active render texture come back unchanged.
                    GL.PushMatrix();
                    GL.LoadPixelMatrix(0f, rt.width, rt.height, 0f);
                    // Drawing uses the remapped UVs when the atlas was expanded, otherwise the
                    // definition's vanilla UVs, so each replacement lands in its sprite's slot
                    // either way.
                    SpriteLoader.DrawReplacement(rt, b.Uvs[d] ?? vanillaUvs[d], defs[d].flipped, art);
                    GL.PopMatrix();
                    RenderTexture.active = prevActive;
                    Object.Destroy(art);
                    b.Drawn++;
                }
                b.Done++;
                yield return null;
            }
        }
    }

    // One replacement, decoded and cleaned, or null if this key was skipped.
    private static Texture2D Decode(Build b, string key)
    {
        // Files is null once a build has ended, and a missing, null or zero-length entry is
        // treated the same way: counted as skipped, noted, and returned as null.
        if (b.Files == null || !b.Files.TryGetValue(key, out byte[] png) || png == null || png.Length == 0)
        {
            b.Skipped++;
            Note(b, $"{key} is empty");
            return null;
        }
        Texture2D t = TexUtil.CreateTextureFromBytes(png, true, true);
        if (t == null)
        {
            b.Skipped++;
            Note(b, $"{key} does not decode");
            return null;
        }
        TexUtil.CleanEdges(t);
        return t;
    }

    private static void Note(Build b, string problem)
    {
        // Only the first problem is kept; later ones are dropped so the report stays one line.
        if (b.Report.Length == 0)
        {
            b.Report = "first problem: " + problem;
        }
    }

    private static string Summary(Build b)
    {
        long atlasBytes = 0;
        int atlasCount = 0;
        if (b.Atlases != null)
        {
            foreach (RenderTexture rt in b.Atlases)
            {
                if (rt != null)
                {
                    atlasCount++;
                    // Atlas memory is estimated at four bytes per pixel and shown in whole MiB
                    // with the fraction cut off; for example 6.5 MiB shows as 6.
                    atlasBytes += (long)rt.width * rt.height * 4;
                }
            }
        }
        return $"{b.Drawn} sprite(s) drawn, {b.Sheets} sheet(s), {b.Skipped} file(s) skipped, " +
               $"{b.Sources?.Ignored ?? 0} key(s) ignored, {b.Sources?.Unused ?? 0} unused; " +
               $"{atlasCount} atlas(es), {atlasBytes >> 20} MB; " +
               $"{b.WorkMs:F0} ms over {b.Frames} frame(s)";
    }

    private static void Finish(Build b)
    {
        string name = b.Collection != null ? b.Collection.name : "?";
        // The summary goes first, and any first problem recorded by Note is appended after it.
        b.Report = $"'{name}': {Summary(b)}" +
                   (b.Report.Length > 0 ? $"; {b.Report}" : "");
        b.State = Done;
        // Dropping the step enumerator and the inputs releases the file bytes and collection; only
        // the outputs and the report remain until TryTake or Release.
        b.Steps = null;
        b.Files = null;
        b.Sources = null;
        b.Collection = null;
        Plugin.Logger.LogInfo($"{LogTag} {b.Owner}: {b.Report}");
    }

    private static void Fail(Build b, string reason)
    {
        string name = b.Collection != null ? b.Collection.name : "?";
        // Any earlier note is replaced by the failure reason. The summary is taken before the
        // atlases are destroyed, so it still counts the atlases built so far.
        b.Report = $"'{name}' failed: {reason}; {Summary(b)}";
        b.State = Failed;
        // A failed build keeps no outputs; its record stays in the table with state Failed until
        // the owner releases it.
        DestroyAtlases(b);
        b.Uvs = null;
        b.Positions = null;
        b.Steps = null;
        b.Files = null;
        b.Sources = null;
        b.Collection = null;
        Plugin.Logger.LogWarning($"{LogTag} {b.Owner}: {b.Report}");
    }

    // Resolve()'s output: the file every material's sheet comes from and the file every
    // replacement comes from (each null where none applies), and the anchor tag of each
    // replacement's name. Unused counts files nothing draws from; Ignored counts keys
    // outside both layouts.
    internal sealed class Sources
    {
        public string[] Sheets;
        public string[] Sprites;
        public string[] Anchors;
        public int Ignored;
        public int Unused;
    }

    // One build: inputs captured at queue time, outputs filled by the steps; Atlases,
    // Uvs and Positions are handed over whole by TryTake.
    private sealed class Build
    {
        public long Handle;
        public string Owner;
        public tk2dSpriteCollectionData Collection;
        public IReadOnlyDictionary<string, byte[]> Files;
        public Sources Sources;
        public int State;
        public IEnumerator Steps;
        /// <summary>
        /// Total and Done drive ProgressOf. Drawn, Sheets and Skipped only feed the summary.
        /// </summary>
        public int Total, Done, Drawn, Sheets, Skipped;
        public int Frames;
        public double WorkMs;
        /// <summary>
        /// An empty report means no problem has been noted yet; Note and Finish both test for that.
        /// </summary>
        public string Report = "";
        public int LastFrame = -1;
        public RenderTexture[] Atlases;
        public Vector2[][] Uvs;
        public Vector3[][] Positions;
    }
}
