/*
 * Gathers a hero's animation clips and their sprite data for the animation inspector, then acts on
 * them. It resolves which libraries and collections the clips come from, measures how much of each
 * clip is already replaced, picks the frame an entry shows, renders sprites upright into render
 * textures, and copies sprites into the workspace or per-clip folders before opening them for
 * editing. The dominant-collection, coverage and thumbnail caches are emptied, and the shared
 * preview texture redrawn, when SpriteLoader.FileIndexVersion changes. OpenSpriteForEdit and
 * ReadyAllForEdit clear _anchorCacheKey so the next RefreshAnchorCache call reads the disk again.
 * ExportGif passes a rendered frame sequence to the GIF encoder, timed from the preview frame
 * rate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Stitchwork.GUI;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Util;
using TMProOld;
using UnityEngine;
using UnityEngine.UI;
using static Stitchwork.GUI.Kit.UIbits;

namespace Stitchwork.GUI
{
    internal static partial class AnimationController
    {
        #region Library resolution

        /// <summary>Clips from the alternate libraries a hero's animator can swap to at play time (the
        /// Steel Soul proxy library, the windy knockback library and the config swap libraries), excluding
        /// the main library and any clip it already holds, deduped. Null when there are none.</summary>
        private static IEnumerable<tk2dSpriteAnimationClip> SecondaryLibClips(AnimEntry e, tk2dSpriteAnimation mainLib)
        {
            // Whenever there is nothing to add, the result is null rather than an empty sequence,
            // so callers must null-check.
            if (e == null) return null;
            var live = e.Live;
            if (live == null) return null;
            var alts = new List<tk2dSpriteAnimation>();
            // _steelProxyLib is read with GetValue on the proxy component; when that handle is
            // null, this source is skipped entirely.
            if (_steelProxyLib != null)
            { // Steel Soul proxy component's library
                var proxy = live.GetComponent(_steelProxyType);
                // A library is accepted only if it differs from the main library and has a clips
                // array.
                if (proxy != null && _steelProxyLib.GetValue(proxy) is tk2dSpriteAnimation sbpLib
                                  && sbpLib != null && sbpLib != mainLib && sbpLib.clips != null)
                    alts.Add(sbpLib);
            }
            var ctrl = live.GetComponent<HeroAnimationController>();
            if (ctrl != null)
            {
                if (_windyLibField != null
                    && _windyLibField.GetValue(ctrl) is tk2dSpriteAnimation windyLib
                    && windyLib != null && windyLib != mainLib && windyLib.clips != null)
                    alts.Add(windyLib);
                // The config libraries are consulted only when the object carries a
                // HeroAnimationController, and only after RefreshConfigOverrideLibs has run; the
                // Contains check keeps a library that is already listed from being added twice.
                RefreshConfigOverrideLibs();
                foreach (var cfgLib in _configOverrideLibs)
                    if (cfgLib != null && cfgLib != mainLib && !alts.Contains(cfgLib)) alts.Add(cfgLib);
            }
            if (alts.Count == 0) return null;
            // Clips are compared by reference, so a clip object already in the main library is
            // dropped; a main library with no clips array excludes nothing.
            var mainSet = new HashSet<tk2dSpriteAnimationClip>(mainLib.clips ?? Array.Empty<tk2dSpriteAnimationClip>());
            var seen = new HashSet<tk2dSpriteAnimationClip>();
            // seen.Add both tests and records, so a clip shared by two alternate libraries is
            // yielded once, from the first library listed. The query is deferred, so this
            // filtering happens while the caller enumerates.
            return from l in alts from c in l.clips
                   where c != null && !string.IsNullOrEmpty(c.name) && !mainSet.Contains(c) && seen.Add(c)
                   select c;
        }

        /// <summary>The one collection that dominates a library (most frames across its clips).
        /// Cached per library until the file index changes.</summary>
        private static string GetDominantCollection(tk2dSpriteAnimation lib)
        {
            // A FileIndexVersion change drops the cached result of every library, not just the one
            // asked about.
            if (_dominantCollVersion != SpriteLoader.FileIndexVersion) { _libDominantColl.Clear(); _dominantCollVersion = SpriteLoader.FileIndexVersion; }
            int key = lib.GetInstanceID();
            if (_libDominantColl.TryGetValue(key, out string cached)) return cached;
            var tally = new Dictionary<string, int>();
            if (lib.clips != null)
                foreach (var c in lib.clips)
                    if (c != null && c.frames != null)
                        foreach (var f in c.frames)
                        {
                            var cd = f.spriteCollection;
                            if (cd == null) continue;
                            // Counts frames, not distinct sprites: a collection used by 3 frames
                            // of one clip and 2 of another scores 5.
                            tally[cd.name] = tally.TryGetValue(cd.name, out int n) ? n + 1 : 1;
                        }
            // Strict greater-than keeps the first collection met at the top count when there is a
            // tie; with no collection on any frame, best stays null and that null is cached too.
            string best = null; int bestN = 0;
            foreach (var kv in tally)
                if (kv.Value > bestN) { best = kv.Key; bestN = kv.Value; }
            _libDominantColl[key] = best;
            return best;
        }

        /// <summary>First frame's collection name. Delegates to AnimClipIdentity so the analysis
        /// precompute keys match.</summary>
        private static string PrimaryCollectionName(tk2dSpriteAnimationClip clip)
            => AnimClipIdentity.FirstCollectionName(clip);

        /// <summary>
        /// Frames counts named frames, Shared those with any replacement, SharedFromPack the part
        /// of Shared that comes from a pack, and PerClip those with a per-clip override;
        /// MissingShared holds labels for up to four unreplaced frames.
        /// </summary>
        internal sealed class ClipCoverage { public int Frames, Shared, PerClip, SharedFromPack; public List<string> MissingShared = new(); }
        #endregion Library resolution

        #region UI widgets

        // Per clip: how many named frames it has, how many of those already have a replacement (and how
        // many of those come from a pack), and how many carry a per-clip override. Cached until the file
        // index changes.
        private static ClipCoverage GetCoverage(tk2dSpriteAnimation lib, tk2dSpriteAnimationClip clip)
        {
            if (_coverageIndexVersion != SpriteLoader.FileIndexVersion)
            { _coverage.Clear(); _coverageIndexVersion = SpriteLoader.FileIndexVersion; }
            // The key includes the first frame's collection name, so two clips with the same
            // library and name but different first collections get separate entries.
            var key = (lib.GetInstanceID(), clip.name, PrimaryCollectionName(clip));
            if (_coverage.TryGetValue(key, out var cov)) return cov;
            cov = new ClipCoverage();
            if (clip.frames != null)
                foreach (var f in clip.frames)
                {
                    var cd = f.spriteCollection;
                    // Frames with no collection, or whose sprite id falls outside the definitions
                    // array, are skipped and not counted.
                    if (cd == null || cd.spriteDefinitions == null || f.spriteId < 0 || f.spriteId >= cd.spriteDefinitions.Length) continue;
                    var def = cd.spriteDefinitions[f.spriteId];
                    // Unnamed definitions are skipped too, so Frames can be lower than
                    // clip.frames.Length.
                    if (string.IsNullOrEmpty(def.name)) continue;
                    // Tallies are per frame: a sprite held over three frames adds three to Frames
                    // and to each count it qualifies for.
                    cov.Frames++;
                    var prov = SpriteLoader.GetSpriteProvenance(cd, def);
                    // Only the first four unreplaced frames get labels, formatted as name
                    // (collection/material), with the material name cut at its first space and "?"
                    // when there is no material.
                    if (prov != SpriteLoader.ReplacementSource.None) cov.Shared++;
                    else if (cov.MissingShared.Count < 4)
                        cov.MissingShared.Add(def.name + " (" + cd.name + "/" + (def.material != null ? def.material.name.Split(' ')[0] : "?") + ")");
                    // Pack is not None, so SharedFromPack never exceeds Shared.
                    if (prov == SpriteLoader.ReplacementSource.Pack) cov.SharedFromPack++;
                    // PerClip is counted separately from Shared, so one frame can add to both.
                    if (AppliqueLoader.HasClipOverride(cd, def, clip.name)) cov.PerClip++;
                }
            _coverage[key] = cov;
            return cov;
        }

        /// <summary>The frame an entry currently displays: the previewed clip while the preview plays,
        /// the entry's own paused clip when it isn't driven by a live renderer, otherwise the live
        /// renderer's current frame. False when the entry has no clip.</summary>
        private static bool TryResolveDisplay(AnimEntry e, out tk2dSpriteAnimationClip clip,
            out tk2dSpriteCollectionData coll, out int spriteId, out int frame, out int frameCount)
        {
            // Every output is set before any return, so a false result leaves spriteId at -1 and
            // the counts at zero.
            clip = null; coll = null; spriteId = -1; frame = 0; frameCount = 0;
            if (e == null || e.ClipName == null) return false;
            // Preview playback: the previewed clip itself.
            if (_previewPlaying && _previewClip != null && _previewClip.frames is { Length: > 0 } pf)
            {
                // The double modulo keeps the index within range even for a negative frame: with n
                // = 4 and _previewFrame = -1, (-1 % 4) is -1, plus 4 is 3, and 3 % 4 is 3.
                int n = pf.Length, idx = ((_previewFrame % n) + n) % n;
                var f = pf[idx];
                clip = _previewClip; coll = f.spriteCollection; spriteId = f.spriteId; frame = idx; frameCount = n;
                return true;
            }
            // The entry's OWN paused clip whenever it isn't driven by its renderer right now
            // (stale entry or no live animator).
            if ((e.Stale || e.Live == null) && e.ViewClip is { frames: { Length: > 0 } })
            {
                // ViewFrame is clamped to the clip: with 6 frames, 9 becomes 5 and -2 becomes 0.
                int idx = Mathf.Clamp(e.ViewFrame, 0, e.ViewClip.frames.Length - 1);
                var f = e.ViewClip.frames[idx];
                clip = e.ViewClip; coll = f.spriteCollection; spriteId = f.spriteId;
                frame = idx; frameCount = e.ViewClip.frames.Length;
            }
            else
            {
                // Only ClipName was checked above, so this branch returns true even when e.Clip is
                // null.
                clip = e.Clip; coll = e.FrameColl; spriteId = e.SpriteId;
                frame = e.Frame; frameCount = e.FrameCount;
            }
            return true;
        }

        /// <summary>Opens the sprite's workspace file for editing; when none exists yet, a copy is dumped
        /// from the original atlas into the workspace first and a sprite reload is requested.</summary>
        internal static bool OpenSpriteForEdit(tk2dSpriteCollectionData coll, tk2dSpriteDefinition def)
        {
            // A sprite with no name cannot map to a file name, so it is rejected before any disk
            // work.
            if (coll == null || def == null || string.IsNullOrEmpty(def.name)) return false;
            // The instance material wins over the shared one; the material name, cut at its first
            // space, becomes the folder name.
            var mat = def.materialInst != null ? def.materialInst : def.material;
            if (mat == null) return false;
            string matName = mat.name.Split(' ')[0];
            // Resolution chain: workspace file shown → workspace file found → cached dump → fresh dump.
            var _sw = System.Diagnostics.Stopwatch.StartNew();
            // The third fallback is where a new file would go and need not exist yet.
            // Array.IndexOf yields -1 when def is not in this collection's array.
            string path = SpriteLoader.WorkspaceFileShown(coll, Array.IndexOf(coll.spriteDefinitions, def))
                          ?? SpriteLoader.FindWorkspaceSpriteFile(coll, def)
                          ?? Path.Combine(SpriteLoader.LoadPath, coll.name, matName, def.name + ".png");
            long tPath = _sw.ElapsedMilliseconds;
            string origin = "existing";
            long tReady;
            // A dump is copied in only when no file exists at the resolved path, whichever step of
            // the chain produced it.
            if (!File.Exists(path))
            {
                string dumped = SpriteDumper.FindSpriteDump(coll.name, matName, def.name);
                origin = dumped != null ? "cached-dump" : "fresh-dump";
                if (dumped == null)
                {
                    // When there is no cached dump, one is written and then looked up again; if it
                    // is still missing, the method logs and gives up.
                    SpriteDumper.DumpSingleSprite(def, coll);
                    dumped = SpriteDumper.FindSpriteDump(coll.name, matName, def.name);
                }
                if (dumped == null) { Plugin.Logger.LogError($"Failed to dump sprite for editing: {coll.name}/{matName}/{def.name}"); return false; }
                IOUtil.EnsureDirectoryExists(Path.Combine(SpriteLoader.LoadPath, coll.name, matName));
                // The copy overwrites any existing file, and the toast records the first part of
                // the anchor tag parsed from the new file's name.
                File.Copy(dumped, path, true);
                ReloadToast.Record(ReloadToast.Kind.Sprite, path, IOUtil.ParseAnchorTag(Path.GetFileNameWithoutExtension(path)).Item1);
                // Setting ReloadSprites asks for a reload so the newly created workspace file
                // takes effect.
                SpriteFileWatcher.ReloadSprites = true;
            }
            tReady = _sw.ElapsedMilliseconds;
            // Hot reload: mark this path so saved edits are picked up.
            SpriteFileWatcher.RegisterHotFile(path);
            IOUtil.OpenForEdit(path);
            // Timings: path resolved / file ready, and where the file came from.
            Plugin.Logger.LogDebug($"[AnimEdit] '{def.name}': resolve {tPath} ms, file ready at {tReady} ms ({origin}).");
            // Clearing the key makes RefreshAnchorCache rescan the disk on its next call.
            _anchorCacheKey = null; // the anchor display may have changed
            return true;
        }

        /// <summary>The sprite rendered upright into the shared preview texture; null when it can't be
        /// drawn.</summary>
        internal static Texture GetUprightSpriteTexShared(tk2dSpriteCollectionData coll, int spriteId)
        {
            // Out-of-range ids and collections without definitions yield null before any material
            // lookup.
            if (coll == null || coll.spriteDefinitions == null || spriteId < 0 || spriteId >= coll.spriteDefinitions.Length) return null;
            var def = coll.spriteDefinitions[spriteId];
            var mat = def.materialInst != null ? def.materialInst : def.material;
            var atlas = mat != null ? mat.mainTexture : null;
            if (atlas == null) return null;
            return GetUprightSpriteTex(coll, spriteId, def, atlas);
        }

        private static Texture GetUprightSpriteTex(tk2dSpriteCollectionData coll, int spriteId,
            tk2dSpriteDefinition def, Texture atlas)
        {
            // The shared texture is reused only while it is still created and was drawn for this
            // collection, sprite id and file index version.
            int collId = coll.GetInstanceID(), fileVer = SpriteLoader.FileIndexVersion;
            if (_spritePreviewRt != null && _spritePreviewRt.IsCreated()
                && _spvCollId == collId && _spvSpriteId == spriteId && _spvFileVer == fileVer)
                return _spritePreviewRt;
            // A sprite that cannot be drawn returns null and leaves the shared texture and its key
            // as they were.
            if (!UprightSize(def, atlas, 2048, out int w, out int h)) return null;
            // One render texture is shared by all previews; when the size changes it is released
            // and resized in place rather than replaced.
            if (_spritePreviewRt == null)
                _spritePreviewRt = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
                    { hideFlags = HideFlags.DontUnloadUnusedAsset };
            else if (_spritePreviewRt.width != w || _spritePreviewRt.height != h)
            { _spritePreviewRt.Release(); _spritePreviewRt.width = w; _spritePreviewRt.height = h; }
            // Create runs after a resize, or when the texture lost its contents.
            if (!_spritePreviewRt.IsCreated()) _spritePreviewRt.Create();
            DrawUpright(def, atlas, _spritePreviewRt);
            // The key is recorded only after drawing, so an earlier return leaves the previous key
            // in place.
            _spvCollId = collId; _spvSpriteId = spriteId; _spvFileVer = fileVer;
            return _spritePreviewRt;
        }

        /// <summary>
        /// Size comes from the UV bounding box in atlas pixels, swapped when the definition is
        /// flipped. For example, a UV span of 0.25 by 0.125 on a 1024-square atlas gives 256×128,
        /// which becomes 128×256 if flipped; with maxSize 96, s is 0.375 and the result is 48×96.
        /// </summary>
        private static bool UprightSize(tk2dSpriteDefinition def, Texture atlas, int maxSize, out int outW, out int outH)
        {
            outW = outH = 0;
            // Fails when rotated drawing is not available, so callers get null rather than a blank
            // texture.
            if (!TexUtil.RotateDrawAvailable) return false;
            if (atlas == null) return false;
            var uv = def.uvs; var pos = def.positions;
            // Four UVs and four positions are needed, since only indices 0 to 3 are read.
            if (uv == null || uv.Length < 4 || pos == null || pos.Length < 4) return false;
            float uMin = uv[0].x, uMax = uMin, vMin = uv[0].y, vMax = vMin;
            for (int i = 1; i < 4; i++)
            {
                uMin = Mathf.Min(uMin, uv[i].x); uMax = Mathf.Max(uMax, uv[i].x);
                vMin = Mathf.Min(vMin, uv[i].y); vMax = Mathf.Max(vMax, uv[i].y);
            }
            int w0 = Mathf.RoundToInt((uMax - uMin) * atlas.width);
            int h0 = Mathf.RoundToInt((vMax - vMin) * atlas.height);
            bool flipped = def.flipped != tk2dSpriteDefinition.FlipMode.None;
            // Each side is clamped to 1 through 2048 before the maxSize scaling, whatever maxSize
            // is.
            outW = Mathf.Clamp(flipped ? h0 : w0, 1, 2048);
            outH = Mathf.Clamp(flipped ? w0 : h0, 1, 2048);
            if (Mathf.Max(outW, outH) > maxSize)
            {
                float s = maxSize / (float)Mathf.Max(outW, outH);
                outW = Mathf.Max(1, Mathf.RoundToInt(outW * s));
                outH = Mathf.Max(1, Mathf.RoundToInt(outH * s));
            }
            // Success also requires the position quad to have width and height, because
            // DrawUpright divides by these extents.
            PositionBounds(pos, out float pxMin, out float pxMax, out float pyMin, out float pyMax);
            return pxMax - pxMin >= 1e-6f && pyMax - pyMin >= 1e-6f;
        }

        /// <summary>
        /// Reads only the first four entries, so callers must have checked that there are at least
        /// four.
        /// </summary>
        private static void PositionBounds(Vector3[] pos, out float pxMin, out float pxMax, out float pyMin, out float pyMax)
        {
            pxMin = pxMax = pos[0].x; pyMin = pyMax = pos[0].y;
            for (int i = 1; i < 4; i++)
            {
                pxMin = Mathf.Min(pxMin, pos[i].x); pxMax = Mathf.Max(pxMax, pos[i].x);
                pyMin = Mathf.Min(pyMin, pos[i].y); pyMax = Mathf.Max(pyMax, pos[i].y);
            }
        }

        /// <summary>Draws the sprite's atlas region into rt, scaled to fill it and mirrored
        /// horizontally.</summary>
        private static void DrawUpright(tk2dSpriteDefinition def, Texture atlas, RenderTexture rt)
        {
            var uv = def.uvs; var pos = def.positions;
            PositionBounds(pos, out var pxMin, out var pxMax, out var pyMin, out var pyMax);
            int texW = rt.width, texH = rt.height;
            // Pixels per local unit: positions spanning x from -1 to 1 on a 100-pixel texture give
            // ppx = 50.
            float ppx = texW / (pxMax - pxMin), ppy = texH / (pyMax - pyMin);
            // The previously active render texture is restored in the finally block, even if
            // drawing throws.
            var prev = RenderTexture.active;
            try
            {
                RenderTexture.active = rt;
                // Colour and depth are cleared to transparent so no earlier sprite shows through.
                GL.Clear(true, true, Color.clear);
                GL.PushMatrix();
                // A pixel matrix makes the vertex coordinates below plain texture pixels.
                GL.LoadPixelMatrix(0, texW, 0, texH);
                TexUtil.SetPassTextured(atlas);
                GL.Begin(GL.QUADS);
                GL.Color(Color.white);
                foreach (int c in QuadCorners)
                {
                    GL.TexCoord(uv[c]);
                    // x is measured back from the right edge, which mirrors the sprite: with ppx =
                    // 50 on 100 pixels, local x = -1 lands at 100 and x = 1 at 0; y is measured up
                    // from the bottom.
                    GL.Vertex3(texW - (pos[c].x - pxMin) * ppx, (pos[c].y - pyMin) * ppy, 0);
                }
                GL.End();
                GL.PopMatrix();
            }
            finally { RenderTexture.active = prev; }
        }

        /// <summary>A new upright render capped at maxSize; null when the sprite can't be drawn.</summary>
        private static RenderTexture RenderUprightNew(tk2dSpriteDefinition def, Texture atlas, int maxSize)
        {
            // Each call makes a new render texture that the caller then owns; _thumbsDrawn counts
            // these renders.
            if (!UprightSize(def, atlas, maxSize, out int w, out int h)) return null;
            var rt = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
                { hideFlags = HideFlags.DontUnloadUnusedAsset };
            rt.Create();
            DrawUpright(def, atlas, rt);
            _thumbsDrawn++;
            return rt;
        }

        internal static void ClearThumbCache()
        {
            // Textures are destroyed before the dictionary is emptied, so removed entries release
            // their GPU memory.
            foreach (var tex in _thumbCache.Values) if (tex != null) UnityEngine.Object.Destroy(tex);
            _thumbCache.Clear();
        }

        /// <summary>Cached 96px upright render of a sprite, dropped when the file index changes. Null when
        /// the sprite can't be drawn.</summary>
        private static Texture GetUprightThumb(tk2dSpriteCollectionData coll, int spriteId,
            tk2dSpriteDefinition def, Texture atlas)
        {
            int fileVer = SpriteLoader.FileIndexVersion;
            // A file index change empties the whole cache, so every thumbnail is redrawn from
            // current files.
            if (fileVer != _thumbFileVer) { ClearThumbCache(); _thumbFileVer = fileVer; }
            var key = (coll.GetInstanceID(), spriteId);
            if (_thumbCache.TryGetValue(key, out var tex) && tex != null)
            {
                // A cached texture that is no longer created is destroyed and drawn again.
                if (tex.IsCreated()) return tex;
                UnityEngine.Object.Destroy(tex);           // lost render target: redraw
                _thumbCache.Remove(key);
            }
            // At 96 entries the entire cache is discarded before the new entry is added, not just
            // the oldest one.
            if (_thumbCache.Count >= 96) ClearThumbCache(); // bound memory on big clips (discard all, rebuild)
            // Thumbnails are capped at 96 pixels on their longer side.
            var fresh = RenderUprightNew(def, atlas, 96);
            // Failed renders are not cached, so they are tried again on the next call.
            if (fresh != null) _thumbCache[key] = fresh;
            return fresh;
        }

        private static string KeyName(KeyCode k) => KitKeys.Name(k);

        /// <summary>Every frame (anywhere in the library) that references this sprite's atlas cell.</summary>
        private static void RecomputeReuse(AnimEntry e, tk2dSpriteCollectionData coll, int spriteId)
        {
            // Counters are reset first, so an early return leaves an empty result rather than the
            // previous sprite's counts.
            _reuseFrameCount = 0; _reuseClipCount = 0; _reuseSources.Clear();
            var lib = e != null ? e.Library : null;
            // Only the entry's own library is searched, matching frames by collection reference
            // and sprite id.
            if (lib == null || lib.clips == null || coll == null) return;
            foreach (var c in lib.clips)
            {
                if (c == null || c.frames == null) continue;
                List<int> idx = null;
                for (int i = 0; i < c.frames.Length; i++)
                {
                    var f = c.frames[i];
                    // The index list is created only for clips that match, so clips with no hits
                    // add nothing to _reuseSources.
                    if (f.spriteCollection == coll && f.spriteId == spriteId) (idx ?? (idx = new List<int>())).Add(i);
                }
                // A clip matching at frames 2 and 5 adds 2 to _reuseFrameCount and 1 to
                // _reuseClipCount.
                if (idx != null) { _reuseFrameCount += idx.Count; _reuseClipCount++; _reuseSources.Add((c, idx)); }
            }
        }

        /// <summary>Caches, per sprite, whether a plugin pack supplies its replacement (and which one) or
        /// else the workspace file and the anchor tag in its name. Cheap to re-run when already cached.</summary>
        private static void RefreshAnchorCache(tk2dSpriteCollectionData coll, string matName, tk2dSpriteDefinition def)
        {
            string key = coll.name + "/" + matName + "/" + def.name;
            // An unchanged collection/material/sprite key returns at once, which keeps repeated
            // calls cheap.
            if (_anchorCacheKey == key) return;
            _anchorCacheKey = key;
            // All results are reset before searching, so a miss leaves them null or false.
            _anchorReplExists = false; _anchorCurrent = null; _anchorFilePath = null; _anchorPackSource = null;
            // Plugin packs come first: record the pack's folder name and stop.
            foreach (var pack in Plugin.PluginPackPaths)
                if (FindTaggedOrPlain(Path.Combine(pack, "Sprites", coll.name, matName), def.name) != null)
                {
                    // Trailing separators are trimmed so GetFileName returns the last folder name
                    // instead of an empty string.
                    var raw = pack.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    var leaf = Path.GetFileName(raw);
                    // When that folder has one of the two fixed names, the parent folder's name is
                    // used as the pack name.
                    if (string.Equals(leaf, "Stitchwork", StringComparison.OrdinalIgnoreCase) || string.Equals(leaf, "Patchwork", StringComparison.OrdinalIgnoreCase))
                        leaf = Path.GetFileName(Path.GetDirectoryName(raw));
                    _anchorPackSource = leaf; // pack name (a nested "Stitchwork"/"Patchwork" dir → one level up)
                    // A pack hit returns with _anchorReplExists still false and no file path or
                    // anchor recorded.
                    return;
                }
            string path = FindTaggedOrPlain(Path.Combine(SpriteLoader.LoadPath, coll.name, matName), def.name);
            if (path == null) return;
            _anchorReplExists = true;
            _anchorFilePath = path;
            // The second part of the parsed anchor tag becomes the current anchor shown for the
            // workspace file.
            _anchorCurrent = IOUtil.ParseAnchorTag(Path.GetFileNameWithoutExtension(path)).Item2;
        }

        /// <summary>Copies the sprite's source image (the shared workspace file, else a dump) into
        /// Clips/{Clip}/ as a per-clip copy and opens it for editing. Returns an error string, or null on
        /// success.</summary>
        internal static string DetachForClip(tk2dSpriteCollectionData coll, tk2dSpriteDefinition def, string matName, tk2dSpriteAnimationClip clip)
        {
            // Clip names with characters a file name cannot hold are refused with a localized
            // message, since the name becomes a folder.
            if (clip.name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            { Plugin.Logger.LogWarning($"[AnimCtrl] Detach: clip name '{clip.name}' isn't filesystem-safe."); return Loc.T("This clip's name can't be a folder name.", null); }
            // Per-clip copies live under the collection's Clips folder, one folder per clip name,
            // with no material level.
            string cd = Path.Combine(SpriteLoader.LoadPath, coll.name, "Clips", clip.name);
            var dst = Path.Combine(cd, def.name + ".png");
            // An existing per-clip copy is opened as it is and never overwritten.
            if (File.Exists(dst))
            {
                // Already detached: just open it.
                IOUtil.OpenForEdit(dst);
                return null;
            }
            // Source: the shared workspace file, else a cached dump, else a fresh dump.
            string sharedSrc = Path.Combine(SpriteLoader.LoadPath, coll.name, matName, def.name + ".png");
            // The shared workspace file is preferred, so edits already made to it carry over into
            // the per-clip copy.
            string src = File.Exists(sharedSrc) ? sharedSrc
                         : SpriteDumper.FindSpriteDump(coll.name, matName, def.name);
            if (src == null)
            {
                SpriteDumper.DumpSingleSprite(def, coll);
                src = SpriteDumper.FindSpriteDump(coll.name, matName, def.name);
            }
            if (src == null) { Plugin.Logger.LogError($"[AnimCtrl] Detach: no source for {coll.name}/{matName}/{def.name}"); return string.Format(Loc.T("No vanilla sprite for {0}: nothing to detach.", null), def.name); }
            IOUtil.EnsureDirectoryExists(cd);
            // Overwrite is set, although the earlier check means the destination did not exist at
            // that point.
            File.Copy(src, dst, true);
            Plugin.Logger.LogInfo($"[AnimCtrl] Detached '{def.name}' for clip '{clip.name}' → {dst}");
            IOUtil.OpenForEdit(dst);
            return null;
        }
        #endregion UI widgets

        #region Ready All

        /// <summary>Copies every sprite the clip uses into the workspace (dumping it from the original atlas
        /// where no workspace file exists yet), then reveals each folder involved.</summary>
        internal static ReadyResult ReadyAllForEdit(tk2dSpriteAnimationClip clip)
        {
            // Frames counts named frames, Sprites counts distinct files ready in the workspace,
            // and Existed counts the part of Sprites that was already there.
            var result = new ReadyResult { Folders = new List<string>() };
            var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in clip.frames)
            {
                var coll = f.spriteCollection;
                // Frames without a collection, or with an out-of-range sprite id, are skipped
                // before being counted.
                if (coll == null || f.spriteId < 0 || f.spriteId >= coll.spriteDefinitions.Length) continue;
                var def = coll.spriteDefinitions[f.spriteId];
                if (string.IsNullOrEmpty(def.name)) continue;
                result.Frames++;
                var mat = def.materialInst != null ? def.materialInst : def.material;
                // A frame with no material is counted in Frames but produces no file.
                if (mat == null) continue;
                string matName = mat.name.Split(' ')[0];
                string folder = Path.Combine(SpriteLoader.LoadPath, coll.name, matName);
                string target = Path.Combine(folder, def.name + ".png");
                // The same cell is often held across several frames: handle each file once.
                if (!seenFiles.Add(target)) continue;
                // Existing workspace files are counted and their folder revealed, but they are
                // never overwritten.
                if (File.Exists(target))
                {
                    result.Sprites++;
                    result.Existed++;
                    folders.Add(folder);
                    continue;
                }
                string dumped = SpriteDumper.FindSpriteDump(coll.name, matName, def.name);
                if (dumped == null)
                {
                    SpriteDumper.DumpSingleSprite(def, coll);
                    dumped = SpriteDumper.FindSpriteDump(coll.name, matName, def.name);
                }
                // A sprite that cannot be dumped is logged and skipped, so Sprites can end lower
                // than the number of distinct cells.
                if (dumped == null) { Plugin.Logger.LogError($"Failed to dump: {coll.name}/{matName}/{def.name}"); continue; }
                IOUtil.EnsureDirectoryExists(folder);
                File.Copy(dumped, target, true);
                result.Sprites++;
                folders.Add(folder);
            }
            Plugin.Logger.LogInfo($"[AnimCtrl] Copied {result.Sprites} sprites from '{clip.name}' ({clip.frames.Length} frames) to {SpriteLoader.LoadPath}");
            // The folder set holds each folder once, so each is opened only once and added to the
            // result.
            foreach (var folder in folders)
            {
                IOUtil.OpenPath(folder);
                result.Folders.Add(folder);
            }
            // New files may have appeared, so the anchor cache is cleared to force a rescan.
            _anchorCacheKey = null;
            return result;
        }

        /// <summary>Writes the clip as Showcase/{Clip}.gif under the plugin folder, timed by the preview
        /// frame rate, and reveals it. Returns the path on success; null + sets `error` (toast-ready
        /// text) on failure.</summary>
        internal static string ExportGif(tk2dSpriteAnimationClip clip, out string error)
        {
            error = null;
            var frames = AnimCanvasAuthoring.RenderClipSequence(clip, true, 0.1f, out int gifW, out int gifH);
            // A null sequence means no frame could be rendered; the method returns null and sets a
            // localized error.
            if (frames == null)
            {
                Plugin.Logger.LogWarning($"[Showcase] '{clip.name}': no renderable frames — GIF not written.");
                error = Loc.T("No renderable frames: GIF not written.", null);
                return null;
            }
            var dir = Path.Combine(Plugin.BasePath, "Showcase");
            IOUtil.EnsureDirectoryExists(dir);
            // The clip name is sanitized before use as a file name.
            var gifPath = Path.Combine(dir, Util.T2DUtil.SanitizeForFilesystem(clip.name) + ".gif");

            // Hz → centiseconds/frame (GCE delay field; min 2cs ≈ browser floor).
            int delayCs = Mathf.Max(2, Mathf.RoundToInt(100f / Mathf.Max(1f, _previewFps)));
            try
            {
                GifEncoder.Write(gifPath, gifW, gifH, frames, delayCs, Plugin.Config.GifMatteColor);
                Plugin.Logger.LogInfo($"[Showcase] GIF: {frames.Count} frame(s) {gifW}×{gifH} @ {delayCs} cs/frame → {gifPath}");
                IOUtil.OpenPath(gifPath);
                return gifPath;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Plugin.Logger.LogError($"[Showcase] GIF write failed: {ex.Message}");
                error = string.Format(Loc.T("GIF write failed: {0}", null), ex.Message);
                return null;
            }
        }

        #endregion Ready All

        /// <summary>The sprite's workspace file in dir, tagged or plain; null when there is none.</summary>
        private static string FindTaggedOrPlain(string dir, string spriteName)
            => SpriteLoader.WorkspaceFileIn(dir, spriteName);
    }
}
