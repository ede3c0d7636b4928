namespace Stitchwork.Handlers;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Object = UnityEngine.Object;
using System.Text;
using Stitchwork.Util;
using UnityEngine;

/// <summary>
/// Workspaces for the clip-level sprite-animation path: one composed, logical-orientation canvas
/// per animation clip.
///
/// This solves the real problem the per-frame cel path cannot: within a clip, frames ship at
/// differing canvas geometry AND some are flipped, so per-frame pivots cannot register.
/// Only the composite canvas, spanning every frame's geometry around the sprite-space origin,
/// is invariant across the clip.
/// </summary>
public static class AnimCanvasAuthoring
{
    /// <summary>Canvas workspace folder of a clip. Parks with the other Sprites/*_WIP folders.</summary>
    public static string? WipDirFor(tk2dSpriteAnimationClip? clip)
    {
        // WipDirFor returns null when the clip has no first collection name. Callers treat that as
        // "no workspace": ExtractClip refuses the clip and WithWorkspace skips it.
        var library = AnimClipIdentity.FirstCollectionName(clip);
        if (library == null) return null;

        // WorkspaceStem, not raw name: sanitizing alone can give sibling clips folder names that
        // start with each other's, inviting a prefix-matching loader to serve a sibling's canvas.
        return Path.Combine(SpriteLoader.LoadPath, library,
                            $"{T2DUtil.SanitizeForFilesystem(AnimClipIdentity.WorkspaceStem(clip))}_WIP");
    }

    /// <summary>
    /// Move <paramref name="clipName"/>'s existing canvas + sidecar into a timestamped
    /// <c>_replaced-*</c> folder so they can't masquerade as the current set.
    /// </summary>
    private static void ShelveCanvases(string dir, string clipName)
    {
        var d = IOUtil.LongSafe(dir);
        if (!Directory.Exists(d)) return;

        // GetFiles is not recursive, so only top-level PNGs and this clip's sidecar move. Earlier
        // _replaced-* folders stay in place.
        var moved = new List<string>(Directory.GetFiles(d, "*.png"));
        var sidecar = IOUtil.LongSafe(Path.Combine(dir, T2DUtil.SanitizeForFilesystem(clipName) + "_sidecar.yml"));
        if (File.Exists(sidecar)) moved.Add(sidecar);
        // With nothing to move, no empty timestamped folder is created.
        if (moved.Count == 0) return;

        // The name has one-second resolution, so shelvings within the same second share a folder.
        var sub = Path.Combine(dir,
            "_replaced-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        IOUtil.EnsureDirectoryExists(sub);
        foreach (var f in moved)
            File.Move(f, IOUtil.LongSafe(Path.Combine(sub, Path.GetFileName(f))));

        Plugin.Logger.LogInfo($"[AnimWIP] '{clipName}': {moved.Count} earlier file(s) moved to " +
                              $"{Path.GetFileName(sub)}/ before the re-extract.");
    }

    /// <summary>
    /// Write one clip's composed canvas, one PNG per authored frame (clean alpha, logical orientation),
    /// plus a sidecar holding the canvas + pivot as authored AT extract time.
    ///
    /// <paramref name="fromCurrentRender"/> captures the pixels Unity is drawing RIGHT NOW — vanilla or
    /// animated, whatever the live rig currently shows — instead of the clip's vanilla frame textures.
    /// Geometry (rect / pivot / frame list) still comes from the clip.
    /// </summary>
    public static string? ExtractClip(tk2dSpriteAnimationClip? clip, float marginFraction = 0.5f,
                                      int marginFloorPx = 0, bool fromCurrentRender = false, bool mirror = false)
    {
        // A null clip, null frames or an empty frame list returns null before any filesystem work.
        if (clip?.frames == null || clip.frames.Length == 0) return null;
        if (!TexUtil.RotateDrawAvailable)
        {
            Plugin.Logger.LogError("[AnimWIP] Canvas extract needs the Rotate shader (stitchwork.assetbundle) — unavailable this session.");
            return null;
        }

        // This runs before WipDirFor, whose folder name is read through AnimClipIdentity.
        AnimClipIdentity.Refresh(1f);
        var dir = WipDirFor(clip);
        if (dir == null)
        {
            Plugin.Logger.LogWarning($"[AnimWIP] '{clip?.name}': can't resolve a sprite load path for this clip.");
            return null;
        }

        // --- Collect per-frame geometry, deduping repeated frames. ---
        var frames = new List<FrameGeom>();
        // The dedup key is the sprite definition name. A frame held for several ticks yields one
        // PNG, and PNG order follows each name's first appearance.
        var seen = new HashSet<string>();
        var scatter = 0;
        foreach (var ix in Enumerable.Range(0, clip.frames.Length))
        {
            // Frames may point at collections the clip's own library doesn't hold; skip the ones
            // that can't be resolved instead of aborting the whole batch.
            if (!AnimClipIdentity.VanillaFrame(clip, ix, out var coll, out var id)) continue;
            // This counts before dedup, so repeated redirected frames are counted each time.
            if (coll != clip.frames[ix].spriteCollection) scatter++;
            var def = coll.spriteDefinitions[id];
            // The name is marked seen before the geometry is built. If its first occurrence fails
            // to build, later frames with that name are not retried.
            if (string.IsNullOrEmpty(def.name) || !seen.Add(def.name)) continue;
            if (TryBuildFrameGeom(coll, def, fromCurrentRender, out var fg)) frames.Add(fg);
        }

        if (scatter > 0 & fromCurrentRender)
            Plugin.Logger.LogInfo($"[AnimWIP] '{clip.name}': {scatter} frame(s) show per-clip (Appliqué) art; " +
                                  $"the canvas shows the shared art. The per-clip files stay in Sprites/<collection>/Clips/.");

        // This returns before ShelveCanvases, so a refused extract leaves the existing workspace
        // untouched.
        if (frames.Count == 0)
        {
            Plugin.Logger.LogWarning($"[AnimWIP] '{clip.name}': no usable frames to extract.");
            return null;
        }

        // --- Consistency checks. The engine says nothing about these, but the math needs them. ---
        var flips = frames.Select(f => f.Flipped).Distinct().Count();
        // Mixed flip modes only warn; extraction continues.
        if (flips > 1)
            Plugin.Logger.LogWarning($"[AnimWIP] '{clip.name}': MIXED flip modes across frames — " +
                $"{string.Join(", ", frames.Select(f => $"{f.SpriteName}={f.Flipped}"))}");
        else
            Plugin.Logger.LogInfo($"[AnimWIP] '{clip.name}': flip mode {frames[0].Flipped} (uniform across {frames.Count} frames).");

        // The first frame's texel size sets pixelsPerUnit, and ComputeCanvas uses the same value.
        // Other frames' differences only warn.
        var texel = frames[0].TexelSize;
        if (frames.Any(f => f.CollectionName != frames[0].CollectionName))
            Plugin.Logger.LogWarning($"[AnimWIP] '{clip.name}': frames span multiple collections — canvas assumes one; folder named for '{frames[0].CollectionName}'.");
        if (frames.Any(f => Mathf.Abs(f.TexelSize.x - texel.x) > 1e-6f || Mathf.Abs(f.TexelSize.y - texel.y) > 1e-6f))
            Plugin.Logger.LogWarning($"[AnimWIP] '{clip.name}': frames have mismatched texelSize — cross-atlas scale differs; registration may drift.");

        // ComputeCanvas needs at least one frame because Min/Max throw on empty input; the check
        // above guarantees one.
        var canvas = ComputeCanvas(frames, marginFraction, marginFloorPx);
        var W = canvas.W;
        var H = canvas.H;
        var pivotX = canvas.PivotX;
        var pivotY = canvas.PivotY;

        // Clear the workspace of the same clip's earlier files before extracting instead of
        // leaving stale, mismatched canvases behind.
        ShelveCanvases(dir, clip.name);

        // Shelving happens after every refusal point and before any write, so old and new numbered
        // PNGs never mix.
        IOUtil.EnsureDirectoryExists(dir);
        var sb = new StringBuilder();
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        sb.AppendLine("# Stitchwork animation-canvas WIP sidecar — do not hand-edit pivot/canvas.");
        sb.AppendLine($"animationClip: \"{clip.name}\"");
        sb.AppendLine($"animationLibrary: \"{AnimClipIdentity.LibraryName(clip)}\"");
        sb.AppendLine("schemaVersion: 9");
        sb.AppendLine($"extractedFrom: \"{(fromCurrentRender ? "rendered" : "vanilla")}\"");
        sb.AppendLine($"extractedAt: \"{System.DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", inv)}\"");
        sb.AppendLine($"issuedCanvas: {{ w: {W}, h: {H} }}");
        // x is pivotX mirrored across the canvas width. For example, W = 100 and pivotX = 30 give
        // x: 69.
        sb.AppendLine($"pivotInCanvas: {{ x: {W - 1 - pivotX}, y: {pivotY} }}");
        // This is the reciprocal of the first frame's texel width, so a texel of 0.01 gives 100.
        sb.AppendLine($"pixelsPerUnit: {(1f / texel.x).ToString("0.####", inv)}");
        sb.AppendLine($"marginFraction: {marginFraction.ToString(inv)}");
        sb.AppendLine($"mirrored: {(mirror ? "true" : "false")}");
        sb.AppendLine("frames:");

        var ppuX = canvas.PpuX;
        var ppuY = canvas.PpuY;

        var prevRT = RenderTexture.active;
        // The Linear read/write target keeps the bytes from being sRGB-converted on the way to
        // readback.
        var rt = RenderTexture.GetTemporary(W, H, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        var readback = new Texture2D(W, H, TextureFormat.RGBA32, false);
        // The cache is shared across frames so each atlas is blitted once per extract. Its entries
        // are released in finally.
        var pointCache = new Dictionary<int, RenderTexture>();
        try
        {
            var fi = 0;
            foreach (var f in frames)
            {
                RenderFrameInto(rt, readback, f, canvas, pointCache, mirror);

                // fi counts only written frames and is zero-padded to three digits, so names sort
                // in frame order up to 999.
                var file = $"{fi:D3}_{T2DUtil.SanitizeForFilesystem(f.SpriteName)}.png";
                File.WriteAllBytes(IOUtil.LongSafe(Path.Combine(dir, file)), readback.EncodeToPNG());

                // These use the same mapping as the vertices in RenderFrameInto. For example,
                // pivotX 40, PxMin -0.2 and ppu 100 give 20.
                var pxMin = Mathf.RoundToInt(pivotX + f.PxMin * ppuX);
                var pxMax = Mathf.RoundToInt(pivotX + f.PxMax * ppuX);
                var pyMin = Mathf.RoundToInt(pivotY + f.PyMin * ppuY);
                var pyMax = Mathf.RoundToInt(pivotY + f.PyMax * ppuY);

                sb.AppendLine($"  - spriteName: \"{f.SpriteName}\"");
                sb.AppendLine($"    collection: \"{f.CollectionName}\"");
                sb.AppendLine($"    material: \"{f.MaterialName}\"");
                sb.AppendLine($"    dumpedFile: \"{file}\"");
                // The frame's pixels hashed at extract, for comparing later reads of the PNG.
                sb.AppendLine($"    baselineHash: \"{AnimCanvasCompile.HashPixels(readback.GetPixels32()):x16}\"");
                // Where the trimmed pixels landed, so humans can verify.
                sb.AppendLine($"    canvasRect: {{ x: {W - pxMax}, y: {pyMin}, w: {pxMax - pxMin}, h: {pyMax - pyMin} }}");
                sb.AppendLine($"    flipped: {f.Flipped}");
                fi++;
            }
        }
        finally
        {
            // This restores the caller's render target and frees the temporaries even if a frame
            // throws mid-loop.
            RenderTexture.active = prevRT;
            RenderTexture.ReleaseTemporary(rt);
            Object.Destroy(readback);
            foreach (var p in pointCache.Values) if (p != null) RenderTexture.ReleaseTemporary(p);
        }

        // The sidecar is written last. WithWorkspace counts a clip as done only when this file
        // exists, so an extract that throws midway is picked up again by a bulk run.
        var sidecarPath = Path.Combine(dir, T2DUtil.SanitizeForFilesystem(clip.name) + "_sidecar.yml");
        File.WriteAllText(IOUtil.LongSafe(sidecarPath), sb.ToString());

        Plugin.Logger.LogInfo($"[AnimWIP] '{clip.name}': {frames.Count} frame(s) → {W}×{H}, pivot ({pivotX},{pivotY}) " +
                              $"[source: {(fromCurrentRender ? "current render" : "vanilla")}{(mirror ? ", mirrored" : "")}] → {dir}");
        return dir;
    }

    private static bool TryBuildFrameGeom(tk2dSpriteCollectionData coll, tk2dSpriteDefinition def,
                                          bool fromCurrentRender, out FrameGeom g)
    {
        // Every false return leaves g at default.
        g = default;
        if (string.IsNullOrEmpty(def.name)) return false;
        // Four corners are required because RenderFrameInto indexes 0 through 3.
        if (def.positions is not { Length: >= 4 }) return false;
        if (def.uvs is not { Length: >= 4 }) return false;
        // A zero texel size would divide by zero in ComputeCanvas.
        if (def.texelSize.x <= 0f || def.texelSize.y <= 0f) return false;

        Texture? atlas = null;
        Vector2[]? uvs = null;
        Vector3[]? positions = null;
        // Vanilla atlas, uvs and positions are preferred. The live material texture and the
        // definition's own uvs and positions are used when capturing the current render or when no
        // vanilla copy is found.
        if (fromCurrentRender || !SpriteLoader.TryGetVanilla(coll, def, out atlas, out uvs, out positions))
        {
            var material = (def.materialInst != null) ? def.materialInst : def.material;
            atlas = material != null ? material.mainTexture : null;
            uvs = def.uvs; positions = def.positions;
        }
        if (atlas == null || uvs == null || uvs.Length < 4 || positions == null || positions.Length < 4) return false;

        // An out-of-range materialId or a missing materials array gives an empty MaterialName
        // instead of throwing.
        var matObj = def.materialId >= 0 && coll.materials != null && def.materialId < coll.materials.Length
            ? coll.materials[def.materialId] : null;

        g = new FrameGeom {
            SpriteName = def.name,
            CollectionName = coll.name,
            MaterialName = matObj != null ? matObj.name.Split(' ')[0] : "",
            Atlas = atlas,
            Uvs = uvs,
            Positions = positions,
            TexelSize = def.texelSize,
            PxMin = positions.Min(p => p.x), PxMax = positions.Max(p => p.x),
            PyMin = positions.Min(p => p.y), PyMax = positions.Max(p => p.y),
            Flipped = def.flipped,
        };
        return true;
    }

    /// <summary>
    /// Grid extents, pivot and the canvas size from the span of every frame's geometry — shared
    /// by extraction and the clip sequence renderer, so both land pixel-for-pixel on the same canvas.
    /// </summary>
    private static CanvasGeom ComputeCanvas(List<FrameGeom> frames, float marginFraction, int marginFloorPx)
    {
        float globalPxMin = frames.Min(f => f.PxMin), globalPxMax = frames.Max(f => f.PxMax);
        float globalPyMin = frames.Min(f => f.PyMin), globalPyMax = frames.Max(f => f.PyMax);
        var texel = frames[0].TexelSize;

        // Grid extents at texel spacing, truncated so every frame lands on an integer pixel boundary.
        var gridW = (int)((globalPxMax - globalPxMin) / texel.x) + 1;
        var gridH = (int)((globalPyMax - globalPyMin) / texel.y) + 1;

        // Headroom around the frames so near-edge pixels still survive rasterization.
        var marginX = Mathf.Max(Mathf.CeilToInt(marginFraction * gridW), marginFloorPx);
        var marginY = Mathf.Max(Mathf.CeilToInt(marginFraction * gridH), marginFloorPx);
        return new CanvasGeom {
            W = gridW + 2 * marginX, H = gridH + 2 * marginY,
            PivotX = (int)(-globalPxMin / texel.x) + marginX,
            PivotY = (int)(-globalPyMin / texel.y) + marginY,
            PpuX = 1f / texel.x, PpuY = 1f / texel.y,
        };
    }

    /// <summary>
    /// Draws one frame at its composed position and reads it back, mirrored horizontally unless
    /// <paramref name="mirrored"/> is set. Shared by extraction and the clip sequence renderer.
    /// </summary>
    private static void RenderFrameInto(RenderTexture rt, Texture2D readback, FrameGeom f, CanvasGeom cg,
                                        Dictionary<int, RenderTexture> pointAtlas, bool mirrored = false)
    {
        // This is fetched before rt is made active, because Graphics.Blit changes the active
        // render target.
        var renderAtlas = GetPointAtlasRT(f.Atlas, pointAtlas);
        RenderTexture.active = rt;
        // Clearing to transparent keeps the previous frame from bleeding into this one.
        GL.Clear(true, true, Color.clear);
        GL.PushMatrix();
        // Vertex coordinates map straight to canvas pixels, with the origin at bottom left.
        GL.LoadPixelMatrix(0, cg.W, 0, cg.H);
        TexUtil.SetPassTextured(renderAtlas);
        GL.Begin(GL.QUADS);
        GL.Color(Color.white);
        // The corners are visited as 0, 1, 3, 2 so GL.QUADS receives them in perimeter order.
        foreach (var ci in new[] { 0, 1, 3, 2 })
        {
            GL.TexCoord(f.Uvs[ci]);
            GL.Vertex3(cg.PivotX + f.Positions[ci].x * cg.PpuX, cg.PivotY + f.Positions[ci].y * cg.PpuY, 0f);
        }
        GL.End();
        GL.PopMatrix();

        // This reads from the active target, which is rt.
        readback.ReadPixels(new Rect(0, 0, cg.W, cg.H), 0, 0);
        readback.Apply();
        // The flip is done on the CPU after readback. Passing mirrored = true keeps the rendered
        // orientation.
        if (!mirrored) FlipHorizontal(readback, cg.W, cg.H);
    }

    /// <summary>
    /// Per-frame composed canvases of <paramref name="clip"/> — no PNGs written. The same
    /// geometry and the same draw path as <see cref="ExtractClip"/>, with the canvas size taken
    /// from the span of EVERY frame of the clip.
    /// <para/>
    /// Returns null when there is nothing to render or the Rotate shader is unavailable.
    /// </summary>
    public static List<Color32[]>? RenderClipSequence(tk2dSpriteAnimationClip? clip, bool fromCurrentRender,
                                                      float marginFraction, out int width, out int height)
    {
        width = height = 0;
        // Unlike ExtractClip, this keeps repeats, uses each frame's own collection and sprite id
        // instead of VanillaFrame, and fixes the margin floor at 0.
        if (clip?.frames == null || clip.frames.Length == 0) return null;
        if (!TexUtil.RotateDrawAvailable)
        {
            Plugin.Logger.LogError("[AnimWIP] Clip render needs the Rotate shader (stitchwork.assetbundle) — unavailable this session.");
            return null;
        }

        var seen = new Dictionary<string, FrameGeom>();
        var order = new List<string>();
        foreach (var frame in clip.frames)
        {
            var coll = frame.spriteCollection;
            // The sprite id is bounds-checked here because no resolver does it.
            if (coll == null || frame.spriteId < 0 || frame.spriteId >= coll.spriteDefinitions.Length) continue;
            var def = coll.spriteDefinitions[frame.spriteId];
            if (string.IsNullOrEmpty(def.name)) continue;

            // A name whose build failed is not stored, so a later frame with that name tries
            // again.
            if (!seen.ContainsKey(def.name))
            {
                if (!TryBuildFrameGeom(coll, def, fromCurrentRender, out var fg)) continue;
                seen[def.name] = fg;
            }
            order.Add(def.name);
        }
        if (order.Count == 0) return null;

        var canvas = ComputeCanvas(seen.Values.ToList(), marginFraction, 0);
        width = canvas.W;
        height = canvas.H;
        var frames = new List<Color32[]>(order.Count);

        var prevRT = RenderTexture.active;
        var rt = RenderTexture.GetTemporary(canvas.W, canvas.H, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        var readback = new Texture2D(canvas.W, canvas.H, TextureFormat.RGBA32, false);
        var pointCache = new Dictionary<int, RenderTexture>();
        try
        {
            foreach (var name in order)
            {
                // mirrored defaults to false, so these frames get the same horizontal flip as a
                // default extract.
                RenderFrameInto(rt, readback, seen[name], canvas, pointCache);
                // GetPixels32 returns a new array, so entries never share storage.
                frames.Add(readback.GetPixels32());
            }
        }
        finally
        {
            RenderTexture.active = prevRT;
            RenderTexture.ReleaseTemporary(rt);
            Object.Destroy(readback);
            foreach (var p in pointCache.Values) if (p != null) RenderTexture.ReleaseTemporary(p);
        }
        // There is one entry per clip frame, repeats included. width and height stay 0 whenever
        // null is returned.
        return frames;
    }

    /// <summary>Cached point-filtered view of a source atlas, so rotation samples exact texels.</summary>
    private static RenderTexture GetPointAtlasRT(Texture atlas, Dictionary<int, RenderTexture> cache)
    {
        var key = atlas.GetInstanceID();
        // A cached entry whose texture was destroyed compares equal to null and is recreated.
        if (cache.TryGetValue(key, out var rt) && rt != null) return rt;
        rt = RenderTexture.GetTemporary(atlas.width, atlas.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        rt.filterMode = FilterMode.Point;
        Graphics.Blit(atlas, rt);
        cache[key] = rt;
        return rt;
    }

    private static void FlipHorizontal(Texture2D tex, int w, int h)
    {
        var p = tex.GetPixels32();
        AnimCanvasCompile.MirrorRows(p, w, h);
        tex.SetPixels32(p);
        tex.Apply();
    }

    private struct FrameGeom
    {
        public string SpriteName;
        public string CollectionName;
        public string MaterialName;
        public Texture Atlas;
        public Vector2[] Uvs;
        public Vector3[] Positions;
        public Vector2 TexelSize;
        public float PxMin, PxMax, PyMin, PyMax;
        public tk2dSpriteDefinition.FlipMode Flipped;
    }

    private struct CanvasGeom
    {
        public int W, H, PivotX, PivotY;
        public float PpuX, PpuY;
    }
}
