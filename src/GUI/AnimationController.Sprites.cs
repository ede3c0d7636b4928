/*
 * Sprite-side helpers for the animation controller. They count how many of a clip's frames have
 * replacement sprites, pick which clip and frame to draw, and draw sprites upright from their
 * atlas UVs into RenderTextures. They also copy sprites into the workspace for editing and export
 * a clip as a GIF. The coverage cache, the single shared preview texture and the thumbnail cache
 * all compare against SpriteLoader.FileIndexVersion, so a version bump invalidates each of them.
 * Methods that may create a loose workspace copy null _anchorCacheKey, so the next
 * RefreshAnchorCache call looks again for a pack or loose source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Stitchwork.Util;
using Stitchwork.Handlers;
using Stitchwork.GUI;
using Stitchwork.GUI.Kit;

namespace Stitchwork.Handlers;

public static partial class AnimationController
{
    /// <summary>The clip's first frame's collection name.</summary>
    static string PrimaryCollectionName(tk2dSpriteAnimationClip clip) =>
        AnimClipIdentity.FirstCollectionName(clip);

    /// <summary>
    /// Coverage is memoised per library instance, clip name and first-frame collection name, and
    /// the dictionary is emptied whenever the loader's file index version moves. A miss walks the
    /// clip's frames and tallies replacement sources into a fresh ClipCoverage.
    /// </summary>
    static ClipCoverage GetCoverage(tk2dSpriteAnimation lib, tk2dSpriteAnimationClip clip)
    {
        // A version change means files were re-indexed, so every cached tally may be stale and the
        // whole dictionary is dropped rather than checked entry by entry.
        if (_coverageIndexVersion != SpriteLoader.FileIndexVersion)
        {
            _coverage.Clear();
            _coverageIndexVersion = SpriteLoader.FileIndexVersion;
        }

        (int, string, string) key = (lib.GetInstanceID(), clip.name,
            PrimaryCollectionName(clip));
        if (_coverage.TryGetValue(key, out var cov))
            return cov;
        cov = new ClipCoverage();
        if (clip.frames != null)
            foreach (tk2dSpriteAnimationFrame f in clip.frames)
            {
                tk2dSpriteCollectionData coll = f.spriteCollection;
                // Frames with no collection, an out-of-range sprite id or an unnamed definition
                // add to no counter, so Frames can be smaller than clip.frames.Length.
                if (coll == null || coll.spriteDefinitions == null || f.spriteId < 0 ||
                    f.spriteId >= coll.spriteDefinitions.Length)
                    continue;
                tk2dSpriteDefinition d = coll.spriteDefinitions[f.spriteId];
                if (string.IsNullOrEmpty(d.name))
                    continue;
                cov.Frames++;
                SpriteLoader.ReplacementSource src = SpriteLoader.GetSpriteProvenance(coll, d);
                // Only the first four unreplaced sprites are kept as labels, in the form name
                // (collection/material), where the material is cut at its first space and shown as
                // "?" when absent. A clip with ten unreplaced frames still lists four.
                if (src != SpriteLoader.ReplacementSource.None)
                    cov.Shared++;
                else if (cov.MissingShared.Count < 4)
                    cov.MissingShared.Add(d.name + " (" + coll.name + "/" +
                        (d.material != null ? d.material.name.Split(' ')[0] : "?") + ")");

                // Pack sources were already counted in Shared above, so SharedFromPack never
                // exceeds Shared.
                if (src == SpriteLoader.ReplacementSource.Pack)
                    cov.SharedFromPack++;
                // Per-clip overrides are counted separately from Shared, so one frame can add to
                // both counters.
                if (AppliqueLoader.HasClipOverride(coll, d, clip.name))
                    cov.PerClip++;
            }

        // Clips with null frames are cached too, with all counts at zero.
        _coverage[key] = cov;
        return cov;
    }

    /// <summary>What to draw for <paramref name="e"/>: the stock clip / frame index, or —
    /// while the Showcase preview player is running — that clip's current frame. Inert
    /// until the player starts. False when there's nothing to show.</summary>
    static bool TryResolveDisplay(
        AnimEntry e,
        out tk2dSpriteAnimationClip clip,
        out tk2dSpriteCollectionData coll,
        out int spriteId,
        out int frame,
        out int frameCount)
    {
        // The outs are reset first so a false return leaves no values from a previous call.
        clip = null;
        coll = null;
        spriteId = -1;
        frame = 0;
        frameCount = 0;
        if (e == null || e.ClipName == null)
            return false;

        // A running preview takes priority over the entry and is used without checking that it
        // belongs to e.
        if (_previewPlaying && _previewClip != null && _previewClip.frames != null &&
            _previewClip.frames.Length > 0)
        {
            int n = _previewClip.frames.Length;
            // The double modulo wraps negative counters as well. With 5 frames, _previewFrame 7
            // gives 2 and -1 gives 4.
            int i = ((_previewFrame % n) + n) % n;
            tk2dSpriteAnimationFrame f = _previewClip.frames[i];
            clip = _previewClip;
            coll = f.spriteCollection;
            spriteId = f.spriteId;
            frame = i;
            frameCount = n;
            return true;
        }

        // A browsed (non-live) clip shows its OWN still at the viewed frame,
        // not the playing clip's frame (which may differ from this clip's size).
        bool liveClip = !e.Stale && e.Live != null;
        if (!liveClip && e.ViewClip != null && e.ViewClip.frames != null && e.ViewClip.frames.Length > 0)
        {
            // An out-of-range view frame is clamped rather than wrapped, so ViewFrame 9 on a
            // 6-frame clip shows frame 5.
            int i = Mathf.Clamp(e.ViewFrame, 0, e.ViewClip.frames.Length - 1);
            tk2dSpriteAnimationFrame f = e.ViewClip.frames[i];
            clip = e.ViewClip;
            coll = f.spriteCollection;
            spriteId = f.spriteId;
            frame = i;
            frameCount = e.ViewClip.frames.Length;
        }
        else
        {
            // Otherwise the entry's stored clip, collection, sprite id and frame are passed
            // through unchanged.
            clip = e.Clip;
            coll = e.FrameColl;
            spriteId = e.SpriteId;
            frame = e.Frame;
            frameCount = e.FrameCount;
        }

        // True is returned here even when the entry's stored clip or collection is null. Callers
        // must still check those outs.
        return true;
    }

    /// <summary>Make one named sprite of a collection editable: ensure its PNG sits under
    /// the workspace <c>Sprites/&lt;Collection&gt;/&lt;Material&gt;/</c> (from a cached or
    /// fresh dump), then open it and register it as a hot file so a reload picks it up.</summary>
    internal static bool OpenSpriteForEdit(tk2dSpriteCollectionData coll, tk2dSpriteDefinition def)
    {
        if (coll == null || def == null || string.IsNullOrEmpty(def.name))
            return false;

        // The instanced material is preferred, falling back to the shared one, and its name up to
        // the first space becomes the workspace folder.
        Material m = def.materialInst != null ? def.materialInst : def.material;
        if (m == null)
            return false;

        string matName = m.name.Split(' ')[0];
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // An existing workspace file for the sprite wins, tagged or plain. Only when none is found
        // is the default untagged path built.
        string file = SpriteLoader.FindWorkspaceSpriteFile(coll, def)
            ?? Path.Combine(SpriteLoader.LoadPath, coll.name, matName, $"{def.name}.png");
        long tResolved = sw.ElapsedMilliseconds;
        string path = "existing";
        // A dump is needed only when no workspace file exists yet, and the source is recorded in
        // path for the debug timing line.
        if (!File.Exists(file))
        {
            // Reuse a cached dump instead of paying for a fresh one.
            string cached = SpriteDumper.FindSpriteDump(coll.name, matName, def.name);
            path = cached != null ? "cached-dump" : "fresh-dump";
            if (cached == null)
            {
                // A fresh dump is followed by a second lookup, because the dumper is expected to
                // leave its output where FindSpriteDump finds it.
                SpriteDumper.DumpSingleSprite(def, coll);
                cached = SpriteDumper.FindSpriteDump(coll.name, matName, def.name);
            }

            if (cached == null)
            {
                Plugin.Logger.LogError($"Failed to dump sprite for editing: {coll.name}/{matName}/{def.name}");
                return false;
            }

            IOUtil.EnsureDirectoryExists(Path.Combine(SpriteLoader.LoadPath, coll.name, matName));
            // The copy overwrites, and the reload toast records the anchor tag's first component
            // parsed from the new file name.
            File.Copy(cached, file, true);
            ReloadToast.Record(ReloadToast.Kind.Sprite, file, IOUtil.ParseAnchorTag(Path.GetFileNameWithoutExtension(file)).Item1);
            SpriteFileWatcher.ReloadSprites = true; // seed the baseline
        }

        long tReady = sw.ElapsedMilliseconds;
        // Registration happens for existing files too, so reopening a sprite already in the
        // workspace still makes it hot-reload.
        SpriteFileWatcher.RegisterHotFile(file, false);
        IOUtil.OpenForEdit(file);
        Plugin.Logger.LogDebug(
            $"[AnimEdit] '{def.name}': resolve {tResolved} ms, file ready at {tReady} ms ({path}).");

        _anchorCacheKey = null; // a fresh copy may have just stopped shadowing a pack anchor
        return true;
    }

    /// <summary>The sprite upright at its quad rotation, cached on the RT. Shared: every caller must treat it read-only.</summary>
    internal static Texture GetUprightSpriteTexShared(tk2dSpriteCollectionData coll, int spriteId)
    {
        // An out-of-range id or a collection without definitions yields null rather than throwing.
        if (coll == null || coll.spriteDefinitions == null ||
            spriteId < 0 || spriteId >= coll.spriteDefinitions.Length)
            return null;
        tk2dSpriteDefinition def = coll.spriteDefinitions[spriteId];
        Material mat = def.materialInst != null ? def.materialInst : def.material;
        Texture atlas = mat != null ? mat.mainTexture : null;
        // A sprite whose material has no main texture yields null.
        return atlas != null ? GetUprightSpriteTex(coll, spriteId, def, atlas) : null;
    }

    static Texture GetUprightSpriteTex(tk2dSpriteCollectionData coll, int spriteId, tk2dSpriteDefinition def,
        Texture atlas)
    {
        // Only one preview texture exists, holding the last sprite requested. A request for a
        // different sprite redraws it in place, so a texture returned earlier now shows the new
        // sprite.
        int collId = coll.GetInstanceID();
        int ver = SpriteLoader.FileIndexVersion; // Save & reload mints new texture objects in place — bump retires the cache

        // A hit needs the same collection instance, sprite id and file version, and the texture
        // must still be created, since an external release clears it.
        if (_spritePreviewRt != null && _spritePreviewRt.IsCreated() && _spvCollId == collId &&
            _spvSpriteId == spriteId && _spvFileVer == ver)
        {
            return _spritePreviewRt;
        }

        // The preview size is capped at 2048 on its longer side.
        if (!UprightSize(def, atlas, 2048, out int W, out int H))
            return null;

        if (_spritePreviewRt == null)
        {
            _spritePreviewRt = new RenderTexture(W, H, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
                { hideFlags = HideFlags.DontUnloadUnusedAsset };
        }
        else if (_spritePreviewRt.width != W || _spritePreviewRt.height != H)
        {
            // Unity does not allow width and height changes on a created RenderTexture, so it is
            // released before resizing and recreated below.
            _spritePreviewRt.Release();
            _spritePreviewRt.width = W;
            _spritePreviewRt.height = H;
        }

        if (!_spritePreviewRt.IsCreated())
            _spritePreviewRt.Create();

        DrawUpright(def, atlas, _spritePreviewRt);

        // The identity is stored only after drawing, so a null return above never leaves the cache
        // claiming a sprite it lacks.
        _spvCollId = collId;
        _spvSpriteId = spriteId;
        _spvFileVer = ver;
        return _spritePreviewRt;
    }

    /// <summary>The sprite's upright size (source-pixel rule), clamped to <paramref name="maxSize"/>.
    /// False when the sprite can't render upright (no GL rotation, missing UVs, or
    /// degenerate positions).</summary>
    static bool UprightSize(tk2dSpriteDefinition def, Texture atlas, int maxSize, out int outW, out int outH)
    {
        outW = outH = 0;
        // Upright drawing relies on the textured GL pass, so without it no size is reported and
        // callers get null.
        if (!TexUtil.RotateDrawAvailable)
            return false;
        if (atlas == null)
            return false;

        Vector2[] uvss = def.uvs;
        Vector3[] posss = def.positions;
        if (uvss == null || uvss.Length < 4 || posss == null || posss.Length < 4)
            return false;

        // The UV bounding box of the first four vertices gives the sprite's rectangle in atlas
        // space.
        float uMin = uvss[0].x, uMax = uvss[0].x, vMin = uvss[0].y, vMax = uvss[0].y;
        for (int i = 1; i < 4; i++)
        {
            uMin = Mathf.Min(uMin, uvss[i].x);
            uMax = Mathf.Max(uMax, uvss[i].x);
            vMin = Mathf.Min(vMin, uvss[i].y);
            vMax = Mathf.Max(vMax, uvss[i].y);
        }

        int rectW = Mathf.RoundToInt((uMax - uMin) * atlas.width);
        int rectH = Mathf.RoundToInt((vMax - vMin) * atlas.height);
        // A flipped sprite sits rotated in the atlas, so width and height swap. On a 1024-square
        // atlas, a UV span of 0.1 by 0.05 gives 102×51, and 51×102 when flipped.
        bool fx = def.flipped != tk2dSpriteDefinition.FlipMode.None;
        outW = Mathf.Clamp(fx ? rectH : rectW, 1, 2048);
        outH = Mathf.Clamp(fx ? rectW : rectH, 1, 2048);
        // Scaling keeps the aspect ratio. A 300×150 sprite with maxSize 96 uses s = 0.32 and
        // becomes 96×48.
        if (Mathf.Max(outW, outH) > maxSize)
        {
            float s = maxSize / (float)Mathf.Max(outW, outH);
            outW = Mathf.Max(1, Mathf.RoundToInt(outW * s));
            outH = Mathf.Max(1, Mathf.RoundToInt(outH * s));
        }

        // The sizes are already written out, but a false return for near-zero position extents
        // still stops callers from dividing by them in DrawUpright.
        PositionBounds(posss, out float pxMin, out float pxMax, out float pyMin, out float pyMax);
        return pxMax - pxMin >= 1e-6f && pyMax - pyMin >= 1e-6f;
    }

    /// <summary>
    /// Only the first four positions are read. Callers must guarantee at least four, as UprightSize
    /// does.
    /// </summary>
    static void PositionBounds(Vector3[] pos, out float pxMin, out float pxMax, out float pyMin, out float pyMax)
    {
        pxMin = pos[0].x; pxMax = pxMin;
        pyMin = pos[0].y; pyMax = pyMin;
        for (int i = 1; i < 4; i++)
        {
            pxMin = Mathf.Min(pxMin, pos[i].x); pxMax = Mathf.Max(pxMax, pos[i].x);
            pyMin = Mathf.Min(pyMin, pos[i].y); pyMax = Mathf.Max(pyMax, pos[i].y);
        }
    }

    static void DrawUpright(tk2dSpriteDefinition def, Texture atlas, RenderTexture rt)
    {
        Vector2[] uvss = def.uvs;
        Vector3[] posss = def.positions;
        PositionBounds(posss, out float pxMin, out float pxMax, out float pyMin, out float pyMax);
        int outW = rt.width;
        int outH = rt.height;
        // Each axis is scaled on its own, so the quad fills the render texture exactly whatever
        // the position aspect.
        float scale = outW / (pxMax - pxMin);
        float vscale = outH / (pyMax - pyMin);
        // The active render target is saved and restored in finally, so an exception while drawing
        // does not leave GL rendering into this texture.
        RenderTexture prev = RenderTexture.active;
        try
        {
            RenderTexture.active = rt;
            // Clearing to transparent black first stops a reused texture from keeping pixels of
            // the previous sprite outside the new quad.
            GL.Clear(true, true, Color.clear);
            GL.PushMatrix();
            GL.LoadPixelMatrix(0f, outW, 0f, outH);
            TexUtil.SetPassTextured(atlas);
            {
                GL.Begin(GL.QUADS);
                GL.Color(Color.white);
                foreach (int corner in QuadCorners)
                {
                    GL.TexCoord(uvss[corner]);
                    // The horizontal axis is mirrored: the vertex at pxMin lands at outW and the
                    // one at pxMax at 0. Vertical runs bottom-up in the pixel matrix.
                    GL.Vertex3(outW - (posss[corner].x - pxMin) * scale,
                        (posss[corner].y - pyMin) * vscale, 0f);
                }

                GL.End();
            }
            GL.PopMatrix();
        }
        finally
        {
            RenderTexture.active = prev;
        }
    }

    /// <summary>A fresh upright render, clamped to <paramref name="maxSize"/>.</summary>
    static RenderTexture RenderUprightNew(tk2dSpriteDefinition def, Texture atlas, int maxSize)
    {
        // Unlike the shared preview, each call allocates a new texture, and the caller owns it.
        if (!UprightSize(def, atlas, maxSize, out int outW, out int outH))
            return null;
        var result = new RenderTexture(outW, outH, 0,
            RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear) { hideFlags = HideFlags.DontUnloadUnusedAsset };
        result.Create();
        DrawUpright(def, atlas, result);
        _thumbsDrawn++;
        return result;
    }

    /// <summary>Release and drop every GPU thumb (quit, reload — a reload mints fresh atlas textures so the cache would never hit again).</summary>
    internal static void ClearThumbCache()
    {
        // Textures are destroyed, not just dropped, because the cache holds the only references to
        // these GPU allocations.
        foreach (var kv in _thumbCache)
            if (kv.Value != null)
                UnityEngine.Object.Destroy(kv.Value);

        _thumbCache.Clear();
    }

    static Texture GetUprightThumb(tk2dSpriteCollectionData coll, int spriteId, tk2dSpriteDefinition def,
        Texture atlas)
    {
        int ver = SpriteLoader.FileIndexVersion;
        // A version bump empties the whole thumbnail cache, because the atlases behind the old
        // thumbs were re-created.
        if (ver != _thumbFileVer)
        {
            ClearThumbCache(); // atlas textures were re-created
            _thumbFileVer = ver;
        }

        var key = (coll.GetInstanceID(), spriteId);
        // A cached texture that is no longer created has lost its contents. It is destroyed and
        // removed here, and a new one is rendered below.
        if (_thumbCache.TryGetValue(key, out RenderTexture cached) && cached != null)
        {
            if (cached.IsCreated())
                return cached;
            UnityEngine.Object.Destroy(cached); // external release killed it — don't park a dead entry
            _thumbCache.Remove(key);
        }

        // At 96 entries the entire cache is flushed, not just the oldest entry, so the next calls
        // re-render from scratch.
        if (_thumbCache.Count >= 96)
            ClearThumbCache();

        RenderTexture rt = RenderUprightNew(def, atlas, 96);
        // Failed renders are not cached, so an unrenderable sprite is retried on every call.
        if (rt != null)
            _thumbCache[key] = rt;
        return rt;
    }

    static string KeyName(KeyCode k) => KitKeys.Name(k);

    /// <summary>
    /// The reuse totals are cleared before any check, so a missing library or collection leaves
    /// zeros rather than the previous sprite's numbers.
    /// </summary>
    static void RecomputeReuse(AnimEntry e, tk2dSpriteCollectionData coll, int spriteId)
    {
        _reuseFrameCount = 0;
        _reuseClipCount = 0;
        _reuseSources.Clear();
        tk2dSpriteAnimation lib = e?.Library;
        if (lib == null || lib.clips == null || coll == null)
            return;

        foreach (tk2dSpriteAnimationClip c in lib.clips)
        {
            if (c == null || c.frames == null)
                continue;
            List<int> where = null;
            for (int i = 0; i < c.frames.Length; i++)
            {
                tk2dSpriteAnimationFrame f = c.frames[i];
                // A match requires the same collection instance and sprite id. If a sprite is at
                // frames 0 and 1 of clip A and frame 3 of clip B, the result is 3 frames in 2
                // clips.
                if (f.spriteCollection == coll && f.spriteId == spriteId)
                    (where ?? (where = new List<int>())).Add(i);
            }

            if (where != null)
            {
                _reuseFrameCount += where.Count;
                _reuseClipCount++;
                _reuseSources.Add((c, where));
            }
        }
    }

    /// <summary>Anchor state for the selected sprite, cached on the exact sprite. A pack that
    /// ships the sprite is recorded as its source; otherwise the loose workspace file (the one
    /// <see cref="SetAnchorByRename"/> renames) supplies the path and current anchor.</summary>
    static void RefreshAnchorCache(tk2dSpriteCollectionData coll, string matName, tk2dSpriteDefinition def)
    {
        string key = coll.name + "/" + matName + "/" + def.name;
        // A repeat call for the same sprite is a no-op until something nulls _anchorCacheKey.
        if (_anchorCacheKey == key)
            return;
        // The key is set before the lookups, so a sprite with no pack or loose file is not
        // searched again on every call.
        _anchorCacheKey = key;
        _anchorReplExists = false;
        _anchorCurrent = null;
        _anchorFilePath = null;
        _anchorPackSource = null;

        // A multi-pack install shadows: the first pack that ships the sprite is its source.
        foreach (string pack in Plugin.PluginPackPaths)
        {
            if (FindTaggedOrPlain(Path.Combine(pack, "Sprites", coll.name, matName), def.name) != null)
            {
                // Trailing separators are trimmed so GetFileName returns the last folder name
                // rather than an empty string.
                string root = pack.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string src = Path.GetFileName(root);
                // When that folder is the plugin's own Stitchwork or Patchwork folder, the pack is
                // named after its parent folder instead.
                if (string.Equals(src, "Stitchwork", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(src, "Patchwork", StringComparison.OrdinalIgnoreCase))
                    src = Path.GetFileName(Path.GetDirectoryName(root)); // …/Patchwork/<pack>/Stitchwork → pack
                _anchorPackSource = src;
                return;
            }
        }

        string repl = FindTaggedOrPlain(Path.Combine(SpriteLoader.LoadPath, coll.name, matName), def.name);
        if (repl == null)
            return;
        _anchorReplExists = true;
        _anchorFilePath = repl;
        // The file's current anchor is the second component of its parsed anchor tag.
        _anchorCurrent = IOUtil.ParseAnchorTag(Path.GetFileNameWithoutExtension(repl)).Item2;
    }

    /// <summary>Give <paramref name="def"/> its own editable copy under
    /// <c>Sprites/&lt;Collection&gt;/Clips/&lt;clip&gt;/</c> and open it.
    /// Null on success, else a message saying why.</summary>
    internal static string DetachForClip(
        tk2dSpriteCollectionData coll,
        tk2dSpriteDefinition def,
        string matName,
        tk2dSpriteAnimationClip clip)
    {
        // The clip name becomes a folder name, so a name with invalid file-name characters is
        // refused before any path is built.
        if (clip.name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            Plugin.Logger.LogWarning($"[AnimCtrl] Detach: clip name '{clip.name}' isn't filesystem-safe.");
            return Loc.T("This clip's name can't be a folder name.");
        }

        string folder = Path.Combine(SpriteLoader.LoadPath, coll.name, "Clips", clip.name);
        string file = Path.Combine(folder, $"{def.name}.png");
        // An existing per-clip copy is kept as it is and only reopened.
        if (!File.Exists(file))
        {
            // the existing loose file, then a cached dump, then a fresh dump.
            string loose = FindTaggedOrPlain(Path.Combine(SpriteLoader.LoadPath, coll.name, matName), def.name);
            // File.Exists(null) is false, so a missing loose file falls through to a cached dump,
            // then to a fresh dump.
            string src = File.Exists(loose)
                ? loose
                : SpriteDumper.FindSpriteDump(coll.name, matName, def.name);
            if (src == null)
            {
                SpriteDumper.DumpSingleSprite(def, coll);
                src = SpriteDumper.FindSpriteDump(coll.name, matName, def.name);
            }

            if (src == null)
            {
                Plugin.Logger.LogError(
                    $"[AnimCtrl] Detach: no source for {coll.name}/{matName}/{def.name}");
                return string.Format(Loc.T("No vanilla sprite for {0}: nothing to detach."), def.name);
            }

            IOUtil.EnsureDirectoryExists(folder);
            File.Copy(src, file, true);
            Plugin.Logger.LogInfo($"[AnimCtrl] Detached '{def.name}' for clip '{clip.name}' → {file}");
        }

        IOUtil.OpenForEdit(file);
        return null;
    }

    /// <summary>Copy every frame sprite of <paramref name="clip"/> into its workspace material
    /// folder and reveal the folders. Existing files are kept as they are.</summary>
    internal static ReadyResult ReadyAllForEdit(tk2dSpriteAnimationClip clip)
    {
        var res = new ReadyResult { Folders = new List<string>() };
        var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // material folders to reveal
        // Results accumulate in ReadyResult. Frames counts every named frame, Sprites counts
        // unique files present afterwards, and Existed counts those already there.
        for (int i = 0; i < clip.frames.Length; i++)
        {
            tk2dSpriteAnimationFrame f = clip.frames[i];
            tk2dSpriteCollectionData coll = f.spriteCollection;
            if (coll == null || f.spriteId < 0 || f.spriteId >= coll.spriteDefinitions.Length)
                continue;
            tk2dSpriteDefinition def = coll.spriteDefinitions[f.spriteId];
            if (string.IsNullOrEmpty(def.name))
                continue;

            res.Frames++;
            Material m = def.materialInst != null ? def.materialInst : def.material;
            if (m == null)
                continue;

            string matName = m.name.Split(' ')[0];
            string folder = Path.Combine(SpriteLoader.LoadPath, coll.name, matName);
            string file = FindTaggedOrPlain(folder, def.name) ?? Path.Combine(folder, $"{def.name}.png");
            // Deduplication is by resolved file path, ignoring case. Frames 0 to 3 sharing one
            // sprite produce one copy and Sprites 1, while Frames is 4.
            if (!seenFiles.Add(file)) // consecutive frames often reuse one sprite
                continue;

            // An existing file is never overwritten, but it still counts and its folder is still
            // revealed.
            if (File.Exists(file))
            {
                res.Sprites++;
                res.Existed++;
                targets.Add(folder);
                continue;
            }

            string dumpPath = SpriteDumper.FindSpriteDump(coll.name, matName, def.name);
            if (dumpPath == null)
            {
                SpriteDumper.DumpSingleSprite(def, coll);
                dumpPath = SpriteDumper.FindSpriteDump(coll.name, matName, def.name);
            }

            // A sprite that cannot be dumped is logged and skipped. It adds nothing to Sprites,
            // and its folder is not revealed unless another sprite fills it.
            if (dumpPath == null)
            {
                Plugin.Logger.LogError($"Failed to dump: {coll.name}/{matName}/{def.name}");
                continue;
            }

            IOUtil.EnsureDirectoryExists(folder);
            File.Copy(dumpPath, file, true);
            res.Sprites++;
            targets.Add(folder);
        }

        Plugin.Logger.LogInfo($"[AnimCtrl] Copied {res.Sprites} sprites from '{clip.name}' ({clip.frames.Length} frames) to {SpriteLoader.LoadPath}");
        // Each material folder is opened once, however many sprites landed in it.
        foreach (string folder in targets)
        {
            IOUtil.OpenPath(folder);
            res.Folders.Add(folder);
        }

        _anchorCacheKey = null; // fresh copies may have just stopped shadowing a pack anchor
        return res;
    }

    /// <summary>Write the showcase GIF (<c>Stitchwork/Showcase/</c>) and open it with desktop
    /// defaults. Null ⇒ nothing renderable or the write failed (<paramref name="error"/> says why).</summary>
    internal static string ExportGif(tk2dSpriteAnimationClip clip, out string error)
    {
        error = null;
        List<Color32[]> frames = AnimCanvasAuthoring.RenderClipSequence(clip, true, 0.1f, out int cw, out int ch);
        if (frames == null)
        {
            Plugin.Logger.LogWarning($"[Showcase] '{clip.name}': no renderable frames — GIF not written.");
            error = Loc.T("No renderable frames: GIF not written.");
            return null;
        }

        string dir = Path.Combine(Plugin.BasePath, "Showcase");
        IOUtil.EnsureDirectoryExists(dir);
        string gifPath = Path.Combine(dir, $"{T2DUtil.SanitizeForFilesystem(clip.name)}.gif");
        // GIF delays are in hundredths of a second. At 12 fps, 100/12 rounds to 8, and 60 fps
        // rounds to 2. The floor of 2 holds for anything faster, and a rate at or below 1 gives
        // 100.
        int delay = Mathf.Max(2, Mathf.RoundToInt(100f / Mathf.Max(1f, _previewFps)));
        try
        {
            GifEncoder.Write(gifPath, cw, ch, frames, delay, Plugin.Config.GifMatteColor);
            Plugin.Logger.LogInfo(
                $"[Showcase] GIF: {frames.Count} frame(s) {cw}×{ch} @ {delay} cs/frame → {gifPath}");
            IOUtil.OpenPath(gifPath);
            return gifPath;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Plugin.Logger.LogError($"[Showcase] GIF write failed: {ex.Message}");
            error = string.Format(Loc.T("GIF write failed: {0}"), ex.Message);
            return null;
        }
    }

    /// <summary>The loose file behind a sprite under <paramref name="dir"/>, plain or
    /// anchor-tagged. Null when none exists.</summary>
    static string FindTaggedOrPlain(string dir, string spriteName) =>
        SpriteLoader.WorkspaceFileIn(dir, spriteName);
}
