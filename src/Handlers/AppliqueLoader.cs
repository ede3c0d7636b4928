/*
 * Gives single tk2d animation clips their own sprite art from PNG files by pointing matching
 * frames at separately built sprite definitions, and can put every such frame back. IndexFile
 * fills a case-insensitive index keyed coll/clip/sprite, and the first file registered for a key
 * wins. Apply restores all earlier diversions, scans every loaded tk2dSpriteAnimation, and for
 * each indexed entry builds one shadow definition through BuildShadowDef, backing up each frame
 * before pointing it there. Shadow collections, textures and materials persist across applies and
 * are reused or reloaded in place, while frame backups last only until the next RestoreAll. The
 * hook methods let other code ask whether a frame or collection is overridden and recover the
 * vanilla sprite behind a diverted frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stitchwork.Util;
using UnityEngine;

namespace Stitchwork.Handlers
{
    /// <summary>
    /// Per-clip sprite replacement: one animation clip gets its own art without touching the
    /// shared atlas.
    ///
    /// A clip-scoped PNG replaces the sprite frames of ONE animation clip. The sheet-wide handler
    /// works per atlas, so every clip using a sprite would change with it; this loader lets a
    /// single clip diverge.
    ///
    /// Mechanism: tk2dSpriteAnimationFrame.spriteId resolves through the frame's OWN
    /// spriteCollection. So retargeting a frame means three things:
    ///   1. a shadow tk2dSpriteCollectionData holding the replacement definition,
    ///   2. a shadow texture + material carrying our PNG,
    ///   3. re-pointing the clip's frame at the shadow.
    /// Because the replacement def lives in a DISTINCT collection, vanilla's shared def is never
    /// mutated — every other clip using the sprite is untouched. Restoration is re-pointing the
    /// same fields back, which <see cref="Apply"/> always does first.
    ///
    /// Robustness: any file or decode failure logs a warning and leaves the affected frames on
    /// their vanilla art.
    ///
    /// Scope v1 (deliberate): quad-geometry sprites only. complexGeometry skips with a warning;
    /// rotated-target defs render the replacement upright and are the one unverified orientation.
    /// </summary>
    internal static class AppliqueLoader
    {
        private const string LogPrefix = "[Applique]";
        internal const string ShadowNamePrefix = "Stitchwork_Shadow";

        /// <summary>
        /// Set once the rotated-definition note has been logged, so the note appears at most once
        /// per process however many rotated sprites are met.
        /// </summary>
        private static bool _rotatedNoteShown;

        // ---- index ------------------------------------------------------

        /// <summary>Entry for clips/&lt;coll&gt;/&lt;clip&gt;/&lt;Sprite&gt;.png.</summary>
        private sealed class Entry
        {
            public string CollName;    // source atlas name
            public string ClipName;    // animation clip name
            public string SpriteName;  // the VANILLA sprite this art replaces
            public string Anchor;      // anchor tag or null (→ bottom-center)
            public string FullPath;
            public string SourcePack;  // winning pack folder name, for the conflict tracker
        }

        /// <summary>"coll/clip/SpriteName" → file (case-insensitive).</summary>
        private static readonly Dictionary<string, Entry> _index =
            new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only empties the file index; shadows, textures and frame backups stay, so frames already
        /// diverted remain diverted until the next Apply restores them.
        /// </summary>
        internal static void ClearIndex() => _index.Clear();

        // ---- shadow bookkeeping -----------------------------------------

        /// <summary>Per source collection, one shadow collection accumulates every replacement def.
        /// Indices assigned here can never collide with a vanilla index because the shadow is a
        /// separate asset. Shadows are recognised by instance id.</summary>
        private static readonly Dictionary<string, tk2dSpriteCollectionData> _shadows =
            new Dictionary<string, tk2dSpriteCollectionData>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Per replacement sprite: the texture AND its material, created once and reloaded
        /// in place on later applies.</summary>
        private sealed class ShadowSprite { public Texture2D Tex; public Material Mat; }
        /// <summary>
        /// Keyed by the same coll/clip/sprite string as the index, so rebuilding an entry reloads
        /// its existing texture and material instead of creating new ones.
        /// </summary>
        private static readonly Dictionary<string, ShadowSprite> _shadowSprites =
            new Dictionary<string, ShadowSprite>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Matches by instance id against _shadowCollIds, which only EnsureShadow fills, so a
        /// collection merely named like a shadow does not count.
        /// </summary>
        internal static bool IsShadowCollection(tk2dSpriteCollectionData coll)
            => coll != null && _shadowCollIds.Contains(coll.GetInstanceID());
        private static readonly HashSet<int> _shadowCollIds = new HashSet<int>();

        /// <summary>Backup of every frame we diverted: (clip, frameIndex) → (collection, spriteId).</summary>
        private static readonly Dictionary<tk2dSpriteAnimationClip, List<(int Frame, tk2dSpriteCollectionData Coll, int SprId)>>
            _backups = new Dictionary<tk2dSpriteAnimationClip, List<(int, tk2dSpriteCollectionData, int)>>();

        internal static int IndexCount => _index.Count;
        /// <summary>
        /// Counts only entries with a non-null SourcePack, so files registered without a pack
        /// appear in IndexCount but not here.
        /// </summary>
        internal static int IndexPackCount
        { get { int n = 0; foreach (var e in _index.Values) if (e.SourcePack != null) n++; return n; } }

        // ---- hooks ------------------------------------------------------

        /// <summary>True when a per-clip replacement exists for this (collection, definition,
        /// clip) and the sprite's sheet override does not hide it
        /// (<see cref="SpriteLoader.SheetHides"/>).</summary>
        internal static bool HasClipOverride(tk2dSpriteCollectionData coll, tk2dSpriteDefinition def, string clipName)
            => coll != null && def != null && clipName != null
               && _index.TryGetValue(coll.name + "/" + clipName + "/" + def.name, out var e)
               && !SpriteLoader.SheetHides(coll, def, e.SourcePack, out _);

        /// <summary>If this clip frame currently shows a shadow def, returns the vanilla
        /// collection and spriteId it replaced.</summary>
        internal static bool TryGetReplacedFrame(tk2dSpriteAnimationClip clip, int frameIndex, out tk2dSpriteCollectionData coll, out int spriteId)
        {
            // Outputs are reset first, so every false return leaves coll null and spriteId -1.
            coll = null;
            spriteId = -1;
            if (clip?.frames == null || frameIndex < 0 || frameIndex >= clip.frames.Length)
                return false;
            var frame = clip.frames[frameIndex];
            // A frame not on a shadow collection is not currently diverted, so its own collection
            // and spriteId are already the vanilla ones and nothing is reported.
            if (frame == null || !IsShadowCollection(frame.spriteCollection))
                return false;
            if (!_backups.TryGetValue(clip, out var frameList))
                return false;
            // The first backup recorded for this frame index decides the answer; if that backup
            // holds a null collection the result is false even though spriteId is set.
            foreach (var (frameIdx, srcColl, srcId) in frameList)
            {
                if (frameIdx == frameIndex)
                {
                    coll = srcColl;
                    spriteId = srcId;
                    return srcColl != null;
                }
            }
            return false;
        }

        /// <summary>True when any indexed clip override targets this collection.</summary>
        internal static bool HasAnyClipOverridesFor(string collName)
        {
            if (string.IsNullOrEmpty(collName)) return false;
            foreach (var e in _index.Values)
                if (string.Equals(e.CollName, collName, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>Register one CLIPS-kind file. Layout: <c>rel</c> =
        /// &lt;coll&gt;/Clips/&lt;clip&gt;/&lt;Sprite[__anchor]&gt;.png, exactly four segments.</summary>
        internal static void IndexFile(string rel, string fullPath, string sourcePack)
        {
            var parts = rel.Split('/');
            // Needs exactly four segments and a file name longer than ".png" itself; for example
            // "Hero/Clips/Run/Hero_Run_01.png" passes, while "Hero/Run/Hero_Run_01.png" or
            // "Hero/Clips/Run/.png" only logs a warning.
            if (parts.Length != 4 || parts[3].Length <= 4 || !parts[3].EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                Plugin.Logger.LogWarning($"{LogPrefix} Ignoring '{rel}' — expected Sprites/<coll>/Clips/<clip>/<sprite>.png.");
                return;
            }
            // The ".png" suffix is cut off and the rest goes to ParseAnchorTag, which yields the
            // sprite name and an optional anchor tag.
            var (spriteName, anchor) = IOUtil.ParseAnchorTag(parts[3].Substring(0, parts[3].Length - 4));
            // The key drops the second segment, e.g. "Hero/Run/Hero_Run_01", the same
            // coll/clip/sprite shape that HasClipOverride builds from coll.name, clipName and
            // def.name.
            var key = parts[0] + "/" + parts[2] + "/" + spriteName;
            // The first file for a key wins and later ones are never indexed, only reported to
            // ConflictTracker unless BenignDuplicate accepts the pair, so the order of IndexFile
            // calls decides whose art is used.
            if (_index.TryGetValue(key, out var prev))
            {
                if (!IOUtil.BenignDuplicate(prev.FullPath, fullPath))
                    ConflictTracker.Record("clip", key, prev.SourcePack, sourcePack,
                        Path.GetFileName(prev.FullPath) + " › " + Path.GetFileName(fullPath), prev.FullPath, fullPath);
                return;
            }
            _index[key] = new Entry { CollName = parts[0], ClipName = parts[2], SpriteName = spriteName,
                Anchor = anchor, FullPath = fullPath, SourcePack = sourcePack };
        }

        internal static void Apply()
        {
            // Restore-first, every time, regardless of index state; the desired state is then
            // re-read from _index.
            int reverted = RestoreAll();
            // With the feature off or the index empty, the restore above is the whole effect and
            // every frame is back on vanilla art.
            if (!Plugin.Config.EnableApplique || _index.Count == 0)
            {
                if (reverted > 0)
                    Plugin.Logger.LogInfo($"{LogPrefix} Reverted {reverted} frame entr(ies); no active clip overrides.");
                return;
            }

            // Index live clips by name — several animations can carry the same clip name, and every
            // instance gets the same per-name replacement.
            var byClip = new Dictionary<string, List<tk2dSpriteAnimationClip>>(StringComparer.OrdinalIgnoreCase);
            foreach (var anim in Resources.FindObjectsOfTypeAll<tk2dSpriteAnimation>())
            {
                if (anim == null || anim.clips == null) continue;
                foreach (var c in anim.clips)
                {
                    if (c == null || string.IsNullOrEmpty(c.name) || c.frames == null)
                        continue;
                    // Several animations can hold clips with the same name, so each name maps to a
                    // list of clip instances.
                    if (!byClip.TryGetValue(c.name, out var list)) byClip[c.name] = list = new List<tk2dSpriteAnimationClip>();
                    list.Add(c);
                }
            }
            int changed = 0, defsBuilt = 0, hiddenN = 0;
            var unknownClips = new List<string>();
            foreach (var entry in _index.Values)
            {
                if (!byClip.TryGetValue(entry.ClipName, out List<tk2dSpriteAnimationClip> clips))
                {
                    // Collected only for the summary log; duplicates are removed when the message
                    // is built.
                    unknownClips.Add(entry.ClipName);
                    continue; // clip not loaded — next Apply retries
                }

                // Every live occurrence of the clip gets the SAME shadow def: build once per
                // (entry, apply), and give up on the entry if that build fails.
                int builtId = -1; bool attempted = false, aborted = false;
                // builtId stays -1 until the first matching frame triggers BuildShadowDef;
                // attempted and aborted make a failed build end the whole entry, so no later
                // occurrence retries it within this Apply.
                tk2dSpriteCollectionData builtColl = null;
                foreach (var clip in clips)
                {
                    var frames = clip.frames;
                    for (int i = 0; i < frames.Length; i++)
                    {
                        var frame = frames[i];
                        var coll = frame.spriteCollection;
                        if (coll == null) continue;
                        // Frames are matched by atlas name and vanilla sprite name, both ignoring
                        // case; frames from other atlases or sprites are left alone.
                        if (!string.Equals(coll.name, entry.CollName, StringComparison.OrdinalIgnoreCase)) continue;
                        var defs = coll.spriteDefinitions;
                        // Out-of-range spriteIds are skipped before indexing, so a frame with a
                        // bad id cannot throw here.
                        if (defs == null || frame.spriteId < 0 || frame.spriteId >= defs.Length) continue;
                        var vanillaDef = defs[frame.spriteId];
                        if (vanillaDef == null || !string.Equals(vanillaDef.name, entry.SpriteName, StringComparison.OrdinalIgnoreCase))
                            continue;
                        // When SheetHides reports that a sheet override wins for this sprite, the
                        // frame stays undiverted so the sheet art shows, and the clash is reported
                        // once through RecordHidden.
                        if (SpriteLoader.SheetHides(coll, vanillaDef, entry.SourcePack, out var sheet))
                        { hiddenN++; RecordHidden(entry, sheet); continue; }
                        if (builtId < 0)
                        {
                            // A build that was already tried and left builtId negative means the
                            // entry is given up.
                            if (attempted) { aborted = true; break; }
                            attempted = true;
                            // Built lazily, so an entry whose sprite never shows up in a loaded
                            // frame costs no file read or texture.
                            var built = BuildShadowDef(entry, coll, vanillaDef);
                            builtColl = built.Coll;
                            builtId = built.SpriteId;
                            if (builtId < 0) { aborted = true; break; }
                            defsBuilt++;
                        }

                        // Record-before-retarget, so a mid-loop throw still leaves the frame restorable.
                        if (!_backups.TryGetValue(clip, out var frameList))
                            _backups[clip] = frameList = new List<(int, tk2dSpriteCollectionData, int)>();
                        frameList.Add((i, coll, frame.spriteId));
                        // The shadow collection's name starts with ShadowNamePrefix rather than
                        // the atlas name, so a later entry in this same Apply does not match this
                        // frame again.
                        frames[i].spriteCollection = builtColl;
                        frames[i].spriteId = builtId;
                        changed++;
                    }
                    // A failed build stops every remaining clip for this entry; the outer loop
                    // moves on to the next entry.
                    if (aborted) break;
                }
            }

            // Stay silent when nothing relevant happened.
            if (changed > 0 || reverted > 0 || unknownClips.Count > 0 || hiddenN > 0)
            {
                // At most four missing clip names are listed; with six distinct names, four are
                // printed followed by ", …".
                var present = unknownClips.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                string miss = present.Count > 0
                    ? $"; {present.Count} clip name(s) not loaded yet ({string.Join(", ", present.Take(4))}{(present.Count > 4 ? ", …" : "")})"
                    : "";
                string masked = hiddenN > 0
                    ? $"; {hiddenN} frame(s) left on a higher pack's sheet" : "";
                Plugin.Logger.LogInfo($"{LogPrefix} {changed} frame entr(ies) diverted across {defsBuilt} clip-sprite(s) " +
                    $"({_index.Count} indexed; {reverted} restored first){miss}{masked}");
            }
        }

        /// <summary>Hidden (clip, sprite) rows already reported for the current file index, so each
        /// is recorded only once.</summary>
        private static int _hiddenRowsVersion = -1;
        private static readonly HashSet<string> _hiddenRows = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static void RecordHidden(Entry entry, (string Tag, string Pack) sheet)
        {
            // A changed FileIndexVersion means the files were indexed again, so the reported set
            // is cleared and each hidden row is reported afresh.
            if (_hiddenRowsVersion != SpriteLoader.FileIndexVersion)
            { _hiddenRowsVersion = SpriteLoader.FileIndexVersion; _hiddenRows.Clear(); }
            string row = entry.CollName + "/" + entry.ClipName + "/" + entry.SpriteName;
            if (!_hiddenRows.Add(row)) return;
            // The sheet's pack takes the first pack slot, where IndexFile passes the winning pack,
            // and this clip file's pack takes the second.
            ConflictTracker.Record("clip", row, sheet.Pack, entry.SourcePack, null, sheet.Tag, entry.FullPath);
        }

        /// <summary>Put every frame we diverted back to its backup and forget the backups.
        /// Only frames still pointing at a shadow are touched. Returns the count reverted.</summary>
        private static int RestoreAll()
        {
            int reverted = 0;
            foreach (var kv in _backups)
            {
                var clip = kv.Key;
                if (clip == null || clip.frames == null) continue;
                foreach (var pair in kv.Value)
                {
                    if (pair.Frame < 0 || pair.Frame >= clip.frames.Length) continue;
                    var cur = clip.frames[pair.Frame].spriteCollection;
                    // A frame no longer on a shadow has been changed by other code since it was
                    // diverted, so it is left as it is and not counted.
                    if (cur == null || !_shadowCollIds.Contains(cur.GetInstanceID())) continue;
                    clip.frames[pair.Frame].spriteCollection = pair.Coll;
                    clip.frames[pair.Frame].spriteId = pair.SprId;
                    reverted++;
                }
            }
            // Backups are dropped even for frames skipped above, so every Apply starts from an
            // empty backup table.
            _backups.Clear();
            return reverted;
        }

        /// <summary>Builds (or rebuilds) the replacement def for one entry inside the shadow
        /// collection of its atlas. Returns (null, -1) on failure.</summary>
        private static (tk2dSpriteCollectionData Coll, int SpriteId) BuildShadowDef(Entry entry, tk2dSpriteCollectionData vanillaColl, tk2dSpriteDefinition vanillaDef)
        {
            byte[] bytes;
            try
            {
                // Only I/O and access failures become a warning and a failed build; any other
                // exception propagates to Apply.
                bytes = File.ReadAllBytes(IOUtil.LongSafe(entry.FullPath));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Plugin.Logger.LogWarning($"{LogPrefix} Read failed for '{entry.FullPath}': {ex.Message}");
                return (null, -1);
            }
            // The rebuild below maps each vanilla vertex to a corner of the PNG, which only fits
            // quad-shaped definitions.
            if (vanillaDef.complexGeometry)
            {
                Plugin.Logger.LogWarning($"{LogPrefix} '{entry.SpriteName}' has complex geometry — per-clip override skipped (unsupported in v1).");
                return (null, -1);
            }

            string key = entry.CollName + "/" + entry.ClipName + "/" + entry.SpriteName;
            if (!_shadowSprites.TryGetValue(key, out var shadow))
                _shadowSprites[key] = shadow = new ShadowSprite();
            // The 2x2 size is only a starting size, because LoadImage resizes the texture to the
            // PNG's dimensions; DontUnloadUnusedAsset keeps it through unused-asset unloads.
            if (shadow.Tex == null)
            {
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontUnloadUnusedAsset };
                tex.wrapMode = TextureWrapMode.Clamp;
                shadow.Tex = tex;
            }
            // On a rebuild the existing texture is reloaded in place, so the material and the
            // definitions that already hold it pick up the new pixels.
            if (!ImageConversion.LoadImage(shadow.Tex, bytes))
            {
                Plugin.Logger.LogWarning($"{LogPrefix} PNG decode failed for '{entry.FullPath}'");
                return (null, -1);
            }
            TexUtil.CleanEdges(shadow.Tex);

            // The material is cloned from the vanilla one only once, preferring materialInst, so
            // shader and settings come from vanilla and only mainTexture is replaced.
            var srcMat = vanillaDef.materialInst != null ? vanillaDef.materialInst : vanillaDef.material;
            if (shadow.Mat == null)
                shadow.Mat = new Material(srcMat) { hideFlags = HideFlags.DontUnloadUnusedAsset };
            shadow.Mat.mainTexture = shadow.Tex;

            // Vanilla quad extents in local units.
            var pos = vanillaDef.positions;
            // Bounding box of the vanilla vertex positions; corners (-0.5, 0) and (0.5, 1) give
            // quadW 1 and quadH 1.
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            foreach (var p in pos)
            {
                if (p.x < minX) minX = p.x;
                if (p.x > maxX) maxX = p.x;
                if (p.y < minY) minY = p.y;
                if (p.y > maxY) maxY = p.y;
            }
            float quadW = maxX - minX, quadH = maxY - minY;
            // A zero-width or zero-height quad would divide by zero when fx and fy are computed
            // below.
            if (quadW < 1e-6f || quadH < 1e-6f)
            {
                Plugin.Logger.LogWarning($"{LogPrefix} Degenerate vanilla quad for '{entry.SpriteName}' — skipped.");
                return (null, -1);
            }

            // The atlas is needed only for its pixel size, which turns the vanilla UV span into
            // pixels.
            Texture atlas = srcMat != null ? srcMat.mainTexture : null;
            if (atlas == null)
            {
                Plugin.Logger.LogWarning($"{LogPrefix} No vanilla atlas texture for '{entry.SpriteName}' — skipped.");
                return (null, -1);
            }

            // Vanilla sprite size in atlas pixels, from its UV rectangle.
            bool rotated = vanillaDef.flipped != tk2dSpriteDefinition.FlipMode.None;
            // UV span times atlas size gives the vanilla pixel size, e.g. u from 0.25 to 0.5 on a
            // 256-wide atlas is 64 px; for a flipped definition, width and height swap.
            float uMin = float.MaxValue, uMax = float.MinValue, vMin = float.MaxValue, vMax = float.MinValue;
            foreach (var uv in vanillaDef.uvs)
            {
                if (uv.x < uMin) uMin = uv.x;
                if (uv.x > uMax) uMax = uv.x;
                if (uv.y < vMin) vMin = uv.y;
                if (uv.y > vMax) vMax = uv.y;
            }
            float atlasW = (uMax - uMin) * atlas.width;
            float atlasH = (vMax - vMin) * atlas.height;
            int vanillaPxW = Mathf.Max(1, Mathf.RoundToInt(rotated ? atlasH : atlasW));
            int vanillaPxH = Mathf.Max(1, Mathf.RoundToInt(rotated ? atlasW : atlasH));
            // Local units per vanilla pixel, e.g. quadW 1 over 64 px gives 1/64; PNG pixels use
            // the same unit, so a larger PNG draws larger rather than squeezed into the vanilla
            // quad.
            float unitX = quadW / vanillaPxW;
            float unitY = quadH / vanillaPxH;
            int pngW = shadow.Tex.width;
            int pngH = shadow.Tex.height;
            // Negative when the PNG is smaller than the vanilla sprite, in which case the quad
            // shrinks toward the anchor instead of growing.
            int extraX = pngW - vanillaPxW;
            int extraY = pngH - vanillaPxH;

            // Place the replacement quad according to its anchor; extra pixels grow away from it.
            float left, right, bottom, top;
            string anchor = entry.Anchor ?? "bottom-center";
            // A pivot anchor puts that PNG pixel at the local origin, regardless of where the
            // vanilla quad sat; pivot (48, 0) on a 96x80 PNG at 1/64 gives left -0.75, right 0.75,
            // bottom 0, top 1.25.
            if (IOUtil.TryParsePivotAnchor(anchor, out int pivotX, out int pivotY))
            {
                left = -pivotX * unitX;
                right = (pngW - pivotX) * unitX;
                bottom = -pivotY * unitY;
                top = (pngH - pivotY) * unitY;
            }
            else
            {
                switch (anchor)
                {
                    case "top-center":
                        left = minX - extraX * 0.5f * unitX;
                        right = maxX + extraX * 0.5f * unitX;
                        top = maxY;
                        bottom = minY - extraY * unitY;
                        break;
                    case "left-center":
                        left = minX;
                        right = maxX + extraX * unitX;
                        bottom = minY - extraY * 0.5f * unitY;
                        top = maxY + extraY * 0.5f * unitY;
                        break;
                    case "right-center":
                        right = maxX;
                        left = minX - extraX * unitX;
                        bottom = minY - extraY * 0.5f * unitY;
                        top = maxY + extraY * 0.5f * unitY;
                        break;
                    case "center":
                        left = minX - extraX * 0.5f * unitX;
                        right = maxX + extraX * 0.5f * unitX;
                        bottom = minY - extraY * 0.5f * unitY;
                        top = maxY + extraY * 0.5f * unitY;
                        break;
                    // Also reached by any unrecognised anchor; for a vanilla quad of -0.5..0.5 by
                    // 0..1 at 64x64 px and a 96x80 PNG, extraX 32 and extraY 16 give left -0.75,
                    // right 0.75, bottom 0, top 1.25.
                    default: // bottom-center
                        left = minX - extraX * 0.5f * unitX;
                        right = maxX + extraX * 0.5f * unitX;
                        bottom = minY;
                        top = maxY + extraY * unitY;
                        break;
                }
            }

            if (rotated && !_rotatedNoteShown)
            {
                _rotatedNoteShown = true;
                Plugin.Logger.LogInfo($"{LogPrefix} NOTE: '{entry.SpriteName}' has a rotated vanilla def ({vanillaDef.flipped}). " +
                    "Appliqué renders replacements upright by design; if this clip's art appears mirrored, report it — rotated-target parity is the one unverified orientation case.");
            }

            // Each vanilla vertex keeps its relative place (fx, fy from 0 to 1) in the new
            // rectangle, and its UV snaps to the nearest PNG corner inset by half a texel, e.g.
            // 0.5/96 ≈ 0.0052, so sampling stays inside the image.
            var positions = new Vector3[pos.Length];
            var uvs = new Vector2[pos.Length];
            float halfTexelU = 0.5f / pngW;
            float halfTexelV = 0.5f / pngH;
            for (int i = 0; i < pos.Length; i++)
            {
                float fx = (pos[i].x - minX) / quadW;
                float fy = (pos[i].y - minY) / quadH;
                positions[i] = new Vector3(left + fx * (right - left), bottom + fy * (top - bottom), pos[i].z);
                uvs[i] = new Vector2(fx > 0.5f ? 1f - halfTexelU : halfTexelU, fy > 0.5f ? 1f - halfTexelV : halfTexelV);
            }
            // Bounds follow the new rectangle, with a fixed depth extent of 0.1.
            var center = new Vector3((left + right) * 0.5f, (bottom + top) * 0.5f, 0f);
            var extents = new Vector3((right - left) * 0.5f, (top - bottom) * 0.5f, 0.1f);

            // The name Sprite#Clip is unique per clip inside one shadow and is what the lookup
            // below uses to reuse a slot; FlipMode.None is what renders the art upright.
            var def = new tk2dSpriteDefinition
            {
                name = entry.SpriteName + "#" + entry.ClipName,
                material = shadow.Mat,
                materialInst = shadow.Mat,
                positions = positions,
                uvs = uvs,
                normals = vanillaDef.normals != null ? (Vector3[])vanillaDef.normals.Clone() : null,
                tangents = vanillaDef.tangents != null ? (Vector4[])vanillaDef.tangents.Clone() : null,
                indices = vanillaDef.indices != null ? (int[])vanillaDef.indices.Clone() : null,
                complexGeometry = false,
                flipped = tk2dSpriteDefinition.FlipMode.None,
                texelSize = new Vector2((right - left) / pngW, (top - bottom) / pngH),
                boundsData = new[] { center, extents },
                untrimmedBoundsData = new[] { center, extents },
            };

            var shadowColl = EnsureShadow(entry.CollName);
            // Copied on every build so the shadow blends the same way as the vanilla atlas.
            shadowColl.premultipliedAlpha = vanillaColl.premultipliedAlpha;
            var defs = shadowColl.spriteDefinitions ?? new tk2dSpriteDefinition[0];
            // A rebuild replaces the definition in its existing slot so the id stays the same; a
            // new name is appended at the end.
            int id = Array.FindIndex(defs, d => d != null && d.name == def.name);
            if (id < 0)
            {
                var grown = new tk2dSpriteDefinition[defs.Length + 1];
                defs.CopyTo(grown, 0);
                id = defs.Length;
                defs = grown;
            }
            defs[id] = def;
            // materialId equals the definition's slot, and the materials array below is grown in
            // step, so each definition finds its own material at the same index.
            def.materialId = id;
            shadowColl.spriteDefinitions = defs;

            var mats = shadowColl.materials ?? new Material[0];
            if (mats.Length < defs.Length)
            {
                var grownMats = new Material[defs.Length];
                mats.CopyTo(grownMats, 0);
                mats = grownMats;
            }
            mats[id] = shadow.Mat;
            shadowColl.materials = mats;
            return (shadowColl, id);
        }

        /// <summary>Returns the shadow collection for a source atlas, creating it on first use.</summary>
        private static tk2dSpriteCollectionData EnsureShadow(string collName)
        {
            // Unity's null check also treats a destroyed collection as missing, in which case a
            // new shadow is created.
            if (_shadows.TryGetValue(collName, out var existing) && existing != null)
                return existing;
            var go = new GameObject(ShadowNamePrefix + "_" + collName);
            // Keeps the shadow across scene loads, so diverted frames do not end up referring to a
            // destroyed collection.
            UnityEngine.Object.DontDestroyOnLoad(go);
            var shadowColl = go.AddComponent<tk2dSpriteCollectionData>();
            shadowColl.spriteDefinitions = new tk2dSpriteDefinition[0];
            shadowColl.materials = new Material[0];
            _shadows[collName] = shadowColl;
            // Registering the instance id is what lets IsShadowCollection and RestoreAll recognise
            // this collection.
            _shadowCollIds.Add(shadowColl.GetInstanceID());
            return shadowColl;
        }
    }
}
