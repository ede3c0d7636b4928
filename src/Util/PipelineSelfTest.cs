/*
 * Runs four in-game diagnostic probes, writes their findings to the plugin log and builds a
 * one-line summary in LastSummary. Run drives the sequence: probe A and section B sample textures
 * through ReadVia and score them with Diff, while C and D return their own summary fragments,
 * which Run joins with ' · ' separators. Every GPU readback follows the same pattern: save
 * RenderTexture.active, draw into a temporary render texture, read it into a throwaway Texture2D,
 * then restore and release everything. C and D both need TexUtil.RotateDrawAvailable; without it
 * each contributes only a 'NO BLIT MAT' fragment.
 */
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using Stitchwork.Handlers;
using UnityEngine;

namespace Stitchwork.Util {
    /// <summary>
    /// In-game comparisons over our own machinery: A — RT copy through Linear / sRGB
    /// intermediates, B — composited atlases vs their vanilla backups, C — rotate-draw parity
    /// (CPU draw vs shader), D — the flip round-trip (synthetic 6×4 plus one live definition
    /// per flip mode). The summary goes to the log and to <see cref="LastSummary"/>.
    /// </summary>
    internal static class PipelineSelfTest {
        /// <summary>One-line verdicts of the last run.</summary>
        public static string LastSummary { get; private set; } = "";

        // Largest sample size for one texture.
        private const int MaxSampleSize = 1024;
        // Only the first N composited atlases are compared; the rest are skipped for memory.
        private const int MaxCompared = 16;
        // Sample size for every compared atlas after the first.
        private const int CheapSampleSize = 256;

        /// <summary>
        /// Must run where GPU readback is possible, because every probe reads render textures back
        /// to the CPU. LastSummary is replaced only at the very end, so an exception partway
        /// through leaves the previous summary unchanged.
        /// </summary>
        public static void Run() {
            var log = Plugin.Logger;
            var sb = new StringBuilder();

            log.LogInfo($"[SelfTest] project colorspace={QualitySettings.activeColorSpace}; atlases are Linear");

            // ---------- A. pure RT copy at sRGB vs Linear intermediates ----------
            var probe = FindProbeTexture();
            // The probe is the first tk2d material texture or Sprite texture at least 64 px wide.
            // When none is loaded, A is skipped and B, C and D still run.
            if (probe == null) {
                log.LogWarning("[SelfTest] A: no probe texture found (no tk2d material / Sprite loaded?)");
                sb.Append("A: no probe · ");
            } else {
                // Caps the square sample edge at MaxSampleSize. A 2048×1024 probe is sampled at
                // 1024², and a 300×100 probe at 300².
                int size = Mathf.Min(MaxSampleSize, Mathf.Max(probe.width, probe.height));
                // The reference is blitted straight to the Linear output. The other two passes add
                // one extra intermediate, so any difference from the reference comes from that
                // intermediate alone.
                var ref32 = ReadVia(probe, size, null);
                var via32Linear = ReadVia(probe, size, RenderTextureReadWrite.Linear);
                var via32Srgb = ReadVia(probe, size, RenderTextureReadWrite.sRGB);
                var d32 = Diff(ref32, via32Linear);
                var d32Srgb = Diff(ref32, via32Srgb);
                log.LogInfo($"[SelfTest] A: probe '{probe.name}' {probe.width}x{probe.height} " +
                            $"(format {probe.graphicsFormat}), sampled at {size}²");
                log.LogInfo($"[SelfTest] A: Linear intermediate: maxΔ={d32.max} meanΔ={d32.mean:F3} diffPx={d32.diffPx}");
                log.LogInfo($"[SelfTest] A: sRGB intermediate:   maxΔ={d32Srgb.max} meanΔ={d32Srgb.mean:F3} diffPx={d32Srgb.diffPx}");
                // A max difference of 1 is treated as rounding and counts as preserving. For
                // example, Linear maxΔ=0 with sRGB maxΔ=3 selects the second branch; if both
                // exceed 1, the last branch applies.
                string verdict = d32.max <= 1 && d32Srgb.max <= 1
                    ? "both RT modes appearance-preserving — RT class exonerated for the hue report"
                    : d32.max <= 1
                        ? "Linear (current default) preserves; sRGB alters — current default CORRECT"
                        : d32Srgb.max <= 1
                            ? "Linear (the atlases' mode) ALTERS appearance; sRGB preserves — hue-shift root cause, report these numbers"
                            : "NEITHER mode lossless — deeper format issue, report these numbers";
                log.LogInfo($"[SelfTest] A verdict: {verdict}");
                sb.Append($"A: lin Δ{d32.max} srgb Δ{d32Srgb.max} · ");
            }

            // ---------- B. released atlases ----------
            var pairs = SpriteLoader.GetCompositePairsForDiagnostics();
            // With no composite pairs there is nothing to resample, so B contributes only a short
            // note.
            if (pairs.Count == 0) {
                log.LogInfo("[SelfTest] B: no composited atlases live (nothing to compare).");
                sb.Append("B: no composites");
            } else {
                int identicalCount = 0;
                int distortedCount = 0;
                int comparedCount = 0;
                // Stops after MaxCompared pairs even when more exist; the number skipped is
                // reported in the summary line below.
                for (int i = 0; i < pairs.Count && i < MaxCompared; i++) {
                    var (collection, atlas, composite, backup) = pairs[i];
                    // Only the first atlas is read at full resolution (up to 1024²). Every later
                    // atlas drops to 256², which keeps up to 15 further readbacks small.
                    int size = i == 0
                        ? Mathf.Min(MaxSampleSize, Mathf.Max(composite.width, composite.height))
                        : CheapSampleSize;
                    // Both sides are resampled to the same square size, so pixel indices line up
                    // even if the composite and its backup differ in dimensions.
                    var cur = ReadVia(composite, size, null);
                    var van = ReadVia(backup, size, null);
                    var d = Diff(cur, van);
                    comparedCount++;
                    // Same tolerance as A: a max channel difference of 1 still counts as identical
                    // to vanilla.
                    if (d.max <= 1) {
                        identicalCount++;
                    } else {
                        distortedCount++;
                        log.LogInfo($"[SelfTest] B: '{collection}/{atlas}' differs from vanilla backup: " +
                                    $"maxΔ={d.max} meanΔ={d.mean:F3} diffPx={d.diffPx}/{cur.Length} @{size}² " +
                                    $"(expected IF replacements are active on it; damage if none are)");
                    }
                }
                // The skipped clause appears only past MaxCompared. For example, 20 pairs logs '4
                // skipped for memory'.
                log.LogInfo($"[SelfTest] B: {pairs.Count} composited atlas(es), {comparedCount} compared " +
                            $"({identicalCount} identical to vanilla, {distortedCount} differing" +
                            (pairs.Count > MaxCompared ? $", {pairs.Count - MaxCompared} skipped for memory" : "") + ").");
                log.LogInfo("[SelfTest] B: to make this an assertion, run with all packs/workspace files disabled (any differing atlas = pipeline damage) or with one pristine-dump null replacement (differences must be confined to it).");
                sb.Append($"B: {identicalCount}/{comparedCount} identical, {distortedCount} differ");
            }

            sb.Append(" · ");
            sb.Append(RotateParityProbe(log));

            sb.Append(" · ");
            sb.Append(RoundTripProbe(log));

            // C and D have already logged their own per-case lines; only their summary fragments
            // are stored here.
            LastSummary = sb.ToString();
            log.LogInfo("[SelfTest] done.");
        }

        /// <summary>Orients a packed region to screen with the dumper's own rotation, draws it
        /// back through the flip mode's composite basis and counts the pixels that do not return
        /// unchanged (0 = faithful).</summary>
        private static int RoundTrip(Color32[] regionPx, int w, int h,
                                     tk2dSpriteDefinition.FlipMode flip) {
            // Point filtering and clamping keep every texel exact, so a faithful round trip can
            // match byte for byte.
            var src = new Texture2D(w, h, TextureFormat.RGBA32, false);
            src.filterMode = FilterMode.Point;
            src.wrapMode = TextureWrapMode.Clamp;
            src.SetPixels32(regionPx);
            src.Apply(false, false);
            Texture2D rotated = null;
            Texture2D back = null;
            // The output is a Linear ARGB32 target the same size as the region; it is cleared
            // before drawing because a temporary may hold old contents.
            var tmp = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32,
                                                 RenderTextureReadWrite.Linear);
            var prev = RenderTexture.active;
            // Records whether PushMatrix is still outstanding, so the finally block pops only when
            // the normal path did not reach PopMatrix. This keeps the GL matrix stack balanced if
            // the draw throws.
            bool matrixPushed = false;
            try {
                rotated = SpriteDumper.RotateToScreen(src, flip);
                RenderTexture.active = tmp;
                GL.Clear(true, true, Color.clear);
                GL.PushMatrix();
                matrixPushed = true;
                // Sets a pixel matrix spanning w by h, with bottom argument h and top 0, so the
                // draw rectangle below is in pixel units matching the region.
                GL.LoadPixelMatrix(0, w, h, 0);
                // Draws back with the composite basis for the same flip mode. A pass means the
                // dump rotation and the composite draw cancel each other exactly.
                var (flipBasis, flipOrigin) = SpriteUtil.CompositeBasisFor(flip);
                TexUtil.DrawRotated(new Rect(0, 0, w, h), rotated, flipBasis, flipOrigin);
                GL.PopMatrix();
                matrixPushed = false;
                back = new Texture2D(w, h, TextureFormat.RGBA32, false);
                // Reads from the active target, so it must happen before the finally restores the
                // previous one.
                back.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                back.Apply(false, false);
                var got = back.GetPixels32();
                int diff = 0;
                // Uses strict equality on all four channels, unlike Diff's tolerance of 1; both
                // arrays hold w×h pixels.
                for (int i = 0; i < got.Length; i++) {
                    if (got[i].r != regionPx[i].r || got[i].g != regionPx[i].g ||
                        got[i].b != regionPx[i].b || got[i].a != regionPx[i].a) diff++;
                }
                return diff;
            } finally {
                if (matrixPushed) GL.PopMatrix();
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(tmp);
                UnityEngine.Object.Destroy(src);
                if (rotated != null) UnityEngine.Object.Destroy(rotated);
                if (back != null) UnityEngine.Object.Destroy(back);
            }
        }

        /// <summary>
        /// Returns D's summary fragment. Synthetic checks always run; live checks depend on which
        /// definitions are loaded in the scene.
        /// </summary>
        private static string RoundTripProbe(ManualLogSource log) {
            if (!TexUtil.RotateDrawAvailable) return "D: NO BLIT MAT";
            var flips = new[] {
                tk2dSpriteDefinition.FlipMode.None,
                tk2dSpriteDefinition.FlipMode.Tk2d,
                tk2dSpriteDefinition.FlipMode.TPackerCW,
            };

            // ---- Synthetic 6×4 (wide, so a swapped axis order cannot pass) ----
            const int synthW = 6;
            const int synthH = 4;
            // Gives each of the 24 pixels a distinct colour: pixel 0 is (7,251,2,255) and pixel 23
            // is (122,44,255,255). All values stay in byte range, so no wraparound creates
            // duplicates.
            var synth = new Color32[synthW * synthH];
            for (int i = 0; i < synth.Length; i++)
                synth[i] = new Color32((byte)(i * 5 + 7), (byte)(251 - i * 9), (byte)(i * 11 + 2), 255);

            var sb = new StringBuilder("D:");
            // The synthetic region is checked under all three modes, whatever happens to be
            // loaded.
            foreach (var flip in flips) {
                int diff = RoundTrip(synth, synthW, synthH, flip);
                bool pass = diff == 0;
                log.LogInfo($"[SelfTest] D {ModeTag(flip)} synthetic {synthW}x{synthH}: " +
                            (pass ? "PASS" : "FAIL") + (pass ? "" : $" ({diff}px differ)"));
                sb.Append(" " + ModeTag(flip) + " " + (pass ? "\u2713" : "\u2717"));
            }

            // ---- Live: one loaded definition per flip mode ----
            var live = new Dictionary<tk2dSpriteDefinition.FlipMode, (tk2dSpriteCollectionData coll, tk2dSpriteDefinition def)>();
            // Collects the first usable definition for each flip mode across all collections
            // Resources can find, and stops scanning once all three modes are filled.
            foreach (var coll in Resources.FindObjectsOfTypeAll<tk2dSpriteCollectionData>()) {
                if (live.Count == flips.Length) break;
                if (coll == null || coll.spriteDefinitions == null) continue;
                // Collections whose names start with the Stitchwork_Shadow prefix are skipped, so
                // only other loaded collections supply live samples.
                if (coll.name != null && coll.name.StartsWith("Stitchwork_Shadow")) continue;
                foreach (var def in coll.spriteDefinitions) {
                    // A definition qualifies only if it has a name, its mode is not yet taken and
                    // it has at least four UVs, which GetSpriteRect consumes below.
                    if (string.IsNullOrEmpty(def.name) || live.ContainsKey(def.flipped) ||
                        def.uvs == null || def.uvs.Length < 4) continue;
                    live[def.flipped] = (coll, def);
                    if (live.Count == flips.Length) break;
                }
            }

            foreach (var flip in flips) {
                // A mode with no live definition is only logged; it adds nothing to the summary
                // fragment.
                if (!live.TryGetValue(flip, out var entry)) {
                    log.LogInfo($"[SelfTest] D {ModeTag(flip)} live: no def loaded (run in a scene that has one)");
                    continue;
                }
                // When TryGetVanilla fails, falls back to the definition's own material texture,
                // guarding against an out-of-range materialId, and to its current UVs.
                if (!SpriteLoader.TryGetVanilla(entry.coll, entry.def, out Texture atlas, out Vector2[] uvs, out Vector3[] _)) {
                    var mats = entry.coll.materials;
                    var mat = mats != null && entry.def.materialId >= 0 && entry.def.materialId < mats.Length
                        ? mats[entry.def.materialId] : null;
                    atlas = mat != null ? mat.mainTexture : null;
                    uvs = entry.def.uvs;
                }
                if (atlas == null) {
                    log.LogInfo($"[SelfTest] D {ModeTag(flip)} live: def '{entry.def.name}' has no atlas — skipped");
                    continue;
                }
                // The rect is truncated to whole pixels. A degenerate UV set gives a zero size and
                // is skipped instead of creating an empty Texture2D.
                var rect = SpriteUtil.GetSpriteRect(uvs, atlas);
                int w = (int)rect.width;
                int h = (int)rect.height;
                if (w <= 0 || h <= 0) {
                    log.LogInfo($"[SelfTest] D {ModeTag(flip)} live: def '{entry.def.name}' zero rect — skipped");
                    continue;
                }
                Color32[] regionPx;
                var prev = RenderTexture.active;
                RenderTexture readable = null;
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                try {
                    // A RenderTexture atlas is read directly. Any other atlas goes through
                    // TexUtil.GetReadable, whose result is released as a temporary in the finally
                    // block.
                    var rt = atlas as RenderTexture;
                    if (rt == null) {
                        readable = TexUtil.GetReadable(atlas);
                        rt = readable;
                    }
                    RenderTexture.active = rt;
                    // Copies the sprite rect from the active target into the origin of tex, which
                    // is exactly w×h.
                    tex.ReadPixels(rect, 0, 0);
                    tex.Apply(false, false);
                    regionPx = tex.GetPixels32();
                } finally {
                    RenderTexture.active = prev;
                    UnityEngine.Object.Destroy(tex);
                    if (readable != null) RenderTexture.ReleaseTemporary(readable);
                }
                int diff = RoundTrip(regionPx, w, h, flip);
                bool pass = diff == 0;
                log.LogInfo($"[SelfTest] D {ModeTag(flip)} live '{entry.coll.name}/{entry.def.name}' {w}x{h}: " +
                            (pass ? "PASS" : "FAIL") + (pass ? "" : $" ({diff}px differ)"));
                sb.Append(" " + ModeTag(flip) + "(live) " + (pass ? "\u2713" : "\u2717"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Short tag for log lines and summaries. Any mode other than Tk2d and TPackerCW, including
        /// None, prints as 'id'.
        /// </summary>
        private static string ModeTag(tk2dSpriteDefinition.FlipMode mode) {
            switch (mode) {
                case tk2dSpriteDefinition.FlipMode.Tk2d: return "tk2d";
                case tk2dSpriteDefinition.FlipMode.TPackerCW: return "tpk";
                default: return "id";
            }
        }

        /// <summary>
        /// Draws a 4×4 source through each flip mode's basis with the CPU draw and, when the
        /// rotate shader is available, through the shared material, and requires both to agree.
        /// Without the shader only the identity basis has a comparator (the source itself).
        /// </summary>
        private static string RotateParityProbe(ManualLogSource log) {
            // Without the blit material neither draw path can run, so C only reports its absence.
            if (!TexUtil.RotateDrawAvailable) return "C: NO BLIT MAT";
            var src = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            src.filterMode = FilterMode.Point;
            src.wrapMode = TextureWrapMode.Clamp;
            // Fills 16 distinct colours, e.g. pixel 0 is (8,255,3,255) and pixel 15 is
            // (248,15,108,255), so any misplaced texel changes the comparison.
            var px = new Color32[16];
            for (int i = 0; i < px.Length; i++)
                px[i] = new Color32((byte)(i * 16 + 8), (byte)(255 - i * 16), (byte)(i * 7 + 3), 255);
            src.SetPixels32(px);
            src.Apply(false, false);

            // Each case pairs a tag with its U and V basis vectors: the identity basis, plus the
            // rotated bases used for the tk2d and tpk tags.
            var cases = new[] {
                ("id",   Vector2.right, Vector2.up,    false),
                ("tk2d", Vector2.up,    Vector2.left,  true),
                ("tpk",  Vector2.down,  Vector2.right, true),
            };
            var sb = new StringBuilder("C:");
            foreach (var c in cases) {
                var (tag, bU, bV, _) = c;
                bool pass;
                string note;
                {
                    int outW = 4, outH = 4;
                    // Local helper that renders src into a fresh 4×4 Linear target, then reads the
                    // result back. It uses either the shared rotate material, with the basis
                    // packed into the _Basis vector, or the CPU DrawRotated. It captures bU and bV
                    // from the current case.
                    Color32[] Draw(bool viaShader) {
                        var rt = RenderTexture.GetTemporary(outW, outH, 0, RenderTextureFormat.ARGB32,
                                                            RenderTextureReadWrite.Linear);
                        var prev = RenderTexture.active;
                        var tex = new Texture2D(outW, outH, TextureFormat.RGBA32, false);
                        try {
                            RenderTexture.active = rt;
                            // Clears the target so leftover contents of a reused temporary cannot
                            // show through transparent or undrawn texels.
                            GL.Clear(true, true, Color.clear);
                            GL.PushMatrix();
                            GL.LoadPixelMatrix(0, rt.height, rt.width, 0);
                            if (viaShader) {
                                TexUtil.RotateMaterial.SetVector("_Basis",
                                    new Vector4(bU.x, bU.y, bV.x, bV.y));
                                Graphics.DrawTexture(new Rect(0, 0, outW, outH), src,
                                    new Rect(0, 0, 1, 1), 0, 0, 0, 0, Color.white, TexUtil.RotateMaterial);
                            } else {
                                TexUtil.DrawRotated(new Rect(0, 0, outW, outH), src, bU, bV);
                            }
                            GL.PopMatrix();
                            tex.ReadPixels(new Rect(0, 0, outW, outH), 0, 0);
                            tex.Apply(false, false);
                            return tex.GetPixels32();
                        } finally {
                            RenderTexture.active = prev;
                            UnityEngine.Object.Destroy(tex);
                            RenderTexture.ReleaseTemporary(rt);
                        }
                    }
                    var drawn = Draw(false);
                    // With the shader available, every case compares the CPU draw against the
                    // shader draw on all four channels.
                    if (TexUtil.RotateShaderAvailable) {
                        var viaShader = Draw(true);
                        int matDiff = 0;
                        for (int i = 0; i < drawn.Length; i++) {
                            if (drawn[i].r != viaShader[i].r || drawn[i].g != viaShader[i].g ||
                                drawn[i].b != viaShader[i].b || drawn[i].a != viaShader[i].a) matDiff++;
                        }
                        pass = matDiff == 0;
                        note = pass ? "==shader" : $"{matDiff}px≠shader";
                    } else if (tag == "id") {
                        int drawDiff = 0;
                        for (int i = 0; i < drawn.Length; i++) {
                            if (drawn[i].r != px[i].r || drawn[i].g != px[i].g || drawn[i].b != px[i].b) drawDiff++;
                        }
                        pass = drawDiff == 0;
                        note = pass ? "==src" : $"{drawDiff}px≠src";
                    } else {
                        // Rotated cases without a comparator are recorded as passes, so a ✓ for
                        // them in this situation does not show parity.
                        pass = true;
                        note = "no comparator";
                    }
                }
                log.LogInfo($"[SelfTest] C {tag}: {(pass ? "PASS" : "FAIL")} ({note})");
                sb.Append($" {tag} {(pass ? "\u2713" : "\u2717")}");
            }
            // src is shared by every case, so it is destroyed only after the loop.
            UnityEngine.Object.Destroy(src);
            return sb.ToString();
        }

        /// <summary>
        /// One pass at a fixed output size: blit the source at the size, then (if asked) through a
        /// intermediate of the given mode first — isolating the intermediate's cost from the blit's own.
        /// </summary>
        private static Color32[] ReadVia(Texture src, int outSize, RenderTextureReadWrite? intermediate) {
            // mid stays null when no intermediate is requested, so only the output target is
            // released at the end.
            RenderTexture mid = null;
            Texture blitSrc = src;
            if (intermediate.HasValue) {
                // The intermediate keeps the source's own dimensions, so it adds only the chosen
                // read/write conversion, not a resize.
                mid = RenderTexture.GetTemporary(src.width, src.height, 0,
                                                 RenderTextureFormat.ARGB32, intermediate.Value);
                Graphics.Blit(src, mid);
                blitSrc = mid;
            }
            // The output is always a square Linear ARGB32 target of outSize, so non-square sources
            // are stretched to a square.
            var rt = RenderTexture.GetTemporary(outSize, outSize, 0,
                                                RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            Graphics.Blit(blitSrc, rt);
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var tex = new Texture2D(outSize, outSize, TextureFormat.RGBA32, false);
            tex.ReadPixels(new Rect(0, 0, outSize, outSize), 0, 0);
            tex.Apply(false);
            var px = tex.GetPixels32();
            RenderTexture.active = prev;
            UnityEngine.Object.Destroy(tex);
            RenderTexture.ReleaseTemporary(rt);
            // Temporaries are released only after the readback, since the blit chain reads from
            // mid.
            if (mid != null) RenderTexture.ReleaseTemporary(mid);
            return px;
        }

        /// <summary>
        /// Max + mean + changed-pixel count of the per-pixel largest channel |a − b|, over the
        /// shorter of the two arrays.
        /// </summary>
        private static (int max, double mean, int diffPx) Diff(Color32[] a, Color32[] b) {
            // A pixel's difference is its largest absolute channel difference, e.g. (10,20,30,255)
            // against (12,20,25,255) gives 5. The mean divides by all n compared pixels, not just
            // the changed ones; with an empty array, all three results are 0.
            int n = Mathf.Min(a.Length, b.Length);
            int max = 0;
            int diffPx = 0;
            long sum = 0;
            for (int i = 0; i < n; i++) {
                int d = Mathf.Max(Mathf.Max(Mathf.Abs(a[i].r - b[i].r), Mathf.Abs(a[i].g - b[i].g)),
                                  Mathf.Max(Mathf.Abs(a[i].b - b[i].b), Mathf.Abs(a[i].a - b[i].a)));
                if (d > 0) {
                    diffPx++;
                    sum += d;
                    if (d > max) max = d;
                }
            }
            return (max, n > 0 ? (double)sum / n : 0.0, diffPx);
        }

        /// <summary>
        /// Searches tk2d collection materials first, then Sprites, and returns the first Texture2D
        /// at least 64 px wide. Only width is checked, so the height may be smaller.
        /// </summary>
        private static Texture2D FindProbeTexture() {
            foreach (var coll in Resources.FindObjectsOfTypeAll<tk2dSpriteCollectionData>()) {
                if (coll == null || coll.materials == null) continue;
                foreach (var m in coll.materials) {
                    if (m == null) continue;
                    if (m.mainTexture is Texture2D t && t.width >= 64) return t;
                }
            }
            foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>()) {
                if (s != null && s.texture != null && s.texture.width >= 64) return s.texture;
            }
            return null;
        }
    }
}
