using System;
using System.IO;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Stitchwork.Util;

/// <summary>
/// Stitchwork's texture toolkit: the bundled shaders and rotate material, readable copies of GPU-only
/// textures, the whole-sheet GPU edge cleaner (with its once-per-second timing summary), the CPU edge
/// clean for compressed targets, PNG helpers, and CPU bilinear resampling.
/// </summary>
public static class TexUtil {
    public static Material RotateMaterial = null;

    // Main-thread-only blit material for inline rotated-sprite drawing. Resolved lazily: `Hidden/BlitCopy`
    // is the ideal opaque-copy source but may be stripped from a game build; on a null Find we fall back
    // to `Sprites/Default` (alpha-blended instead of opaque copy — the warning asks the user to report it).
    private static Material _rotateDrawMat;
    private static bool _rotateDrawResolved;

    // The whole-sheet GPU edge cleaner (Config.CleanSpriteEdges). Its work material, the ONE-SHOT skip
    // log, and the session-summary counter/clock the once-per-second timing line drains.
    private static Material _edgeBleed;
    private static bool _edgeSkipLogged;
    private static int _edgeCount;
    private static long _edgeTicks; // Stopwatch ticks, not milliseconds.

    // Reused decode texture and pixel buffer for the CPU clean of compressed targets.
    private static Texture2D _edgeWork;
    private static Color32[] _edgeBuffer;

    /// <summary>True only when the assetbundle loaded AND <c>Rotate.shader</c> is supported on this
    /// platform. When false, rotated-sprite features are degraded.</summary>
    public static bool RotateShaderAvailable => RotateMaterial != null;

    /// <summary>True when <c>Rotate.shader</c> was found in the bundle but NOT supported on the running
    /// GPU/API (the bundle is platform-specific).</summary>
    public static bool RotateShaderUnsupported { get; private set; }

    /// <summary>The ChromaLight shader if the bundle loaded and the shader is supported here, else null.</summary>
    public static Shader ChromaLightShader { get; private set; }
    /// <summary>True when <c>ChromaLight.shader</c> is in the loaded bundle but NOT supported on this GPU/API -
    /// surfaced like <c>RotateShaderUnsupported</c> (the bundle is built once per platform target).</summary>
    public static bool ChromaLightUnsupported { get; private set; }

    /// <summary>The foreground translucent-window shader, non-null only on a GPU that supports it.</summary>
    public static Shader ForegroundWindowShader { get; private set; }

    /// <summary>Per-platform bundle file name.</summary>
    private static string BundleFileName {
        get {
            return Application.platform switch {
                RuntimePlatform.LinuxPlayer or RuntimePlatform.LinuxEditor => "stitchwork_linux.assetbundle",
                RuntimePlatform.OSXPlayer or RuntimePlatform.OSXEditor => "stitchwork_osx.assetbundle",
                _ => "stitchwork.assetbundle",
            };
        }
    }

    /// <summary>
    /// Loads the shipped assetbundle (from the install folder, else from the copy embedded in this
    /// assembly) and resolves the runtime shaders. Failure paths keep Stitchwork functional with
    /// rotated-sprite features degraded (see RotateShaderAvailable).
    /// </summary>
    public static void Initialize() {
        // The embedded copy is read before the install-folder file is checked, so a fallback is
        // ready if LoadFromFile fails.
        string bundleFile = BundleFileName;
        byte[] embedded = null;
        try {
            using Stream es = typeof(TexUtil).Assembly.GetManifestResourceStream("Stitchwork." + bundleFile);
            if (es != null) {
                // The buffer is sized from the stream length. Read may return fewer bytes than
                // asked for, so this loops until the buffer is full or the stream ends (n <= 0).
                embedded = new byte[es.Length];
                int read = 0;
                while (read < embedded.Length) {
                    int n = es.Read(embedded, read, embedded.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                // A short read would leave zeroed tail bytes. Dropping the copy keeps a truncated
                // bundle away from LoadFromMemory.
                if (read != embedded.Length) {
                    Plugin.Logger.LogWarning($"[TexUtil] Embedded assetbundle short read: {read}/{embedded.Length} bytes.");
                    embedded = null;
                }
            }
        } catch (Exception ex) {
            Plugin.Logger.LogWarning("[TexUtil] Embedded assetbundle read failed: " + ex.Message);
        }

        string bundlePath = Path.Combine(Plugin.InstallPath, bundleFile);

        AssetBundle bundle = null;
        if (File.Exists(bundlePath)) {
            bundle = AssetBundle.LoadFromFile(bundlePath);
        }
        // This covers both an absent file and a LoadFromFile that returned null.
        if (bundle == null && embedded != null) {
            // File missing or unreadable: run from the assembly's own copy.
            bundle = AssetBundle.LoadFromMemory(embedded);
        }
        if (bundle == null) {
            // Missing or corrupt bundle and nothing better in hand: Stitchwork stays functional, the
            // rotated-sprite features are simply unavailable.
            Plugin.Logger.LogError($"[TexUtil] {bundleFile} could not be loaded (missing/corrupt file and no embedded copy). Stitchwork stays functional; rotated-sprite features are degraded (upright previews fall back to raw crops, animation-canvas extract unavailable).");
            return;
        }

        Shader prog = bundle.LoadAsset<Shader>("Assets/Stitchwork/ChromaLight.shader");
        if (prog != null && prog.isSupported) {
            ChromaLightShader = prog;
        } else {
            // The flag is set only when the asset exists but is unsupported. A missing asset
            // leaves it false.
            ChromaLightUnsupported = prog != null;
        }
        if (ChromaLightShader == null) {
            // A missing asset and an unsupported one get different messages.
            Plugin.Logger.LogInfo(prog == null
                ? "[TexUtil] ChromaLight.shader is not in the loaded assetbundle: Hornet brightness is off."
                : $"[TexUtil] ChromaLight.shader is not supported on {SystemInfo.graphicsDeviceType}: Hornet brightness is off.");
        }

        Shader fw = bundle.LoadAsset<Shader>("Assets/Stitchwork/ForegroundWindow.shader");
        if (fw != null && fw.isSupported) ForegroundWindowShader = fw;

        // EdgeBleed.shader rides the same per-platform bundle: without it CleanEdges() is off.
        Shader eb = bundle.LoadAsset<Shader>("Assets/Stitchwork/EdgeBleed.shader");
        if (eb != null && eb.isSupported) {
            // Only this static field holds the material. DontUnloadUnusedAsset keeps an
            // unused-asset sweep from freeing it.
            _edgeBleed = new Material(eb) { hideFlags = HideFlags.DontUnloadUnusedAsset };
        } else {
            Plugin.Logger.LogInfo(eb == null
                ? "[TexUtil] EdgeBleed.shader is not in the loaded assetbundle: Clean sprite edges is off."
                : $"[TexUtil] EdgeBleed.shader is not supported on {SystemInfo.graphicsDeviceType}: Clean sprite edges is off.");
        }

        // Rotate is resolved last, so its early returns never skip ChromaLight, ForegroundWindow
        // or EdgeBleed.
        Shader prog2 = bundle.LoadAsset<Shader>("Assets/Patchwork/Rotate.shader");
        if (prog2 == null) {
            Plugin.Logger.LogError("[TexUtil] Rotate.shader missing from the assetbundle — rotated-sprite features degraded.");
            return;
        }
        // Unsupported shader: refuse to build the material, so RotateShaderAvailable stays false.
        if (!prog2.isSupported) {
            RotateShaderUnsupported = true;
            Plugin.Logger.LogError($"[TexUtil] Rotate.shader loaded but is NOT SUPPORTED on this GPU / graphics API " +
                $"(device: {SystemInfo.graphicsDeviceType}). The assetbundle is platform-specific and was " +
                $"built for a different target. Sprite replacement falls back to a plain textured draw: " +
                $"unrotated sprites are pixel-identical, ROTATED atlas sprites are skipped (they need the " +
                $"shader's basis transform). Rotated-sprite dev tools are unavailable this session.");
            return;
        }

        // This is the only assignment, so RotateShaderAvailable becomes true only after both the
        // null check and the support check pass.
        RotateMaterial = new Material(prog2);
    }

    /// <summary>True when the lazy rotate-draw material resolves; when false, rotate draws are unavailable.</summary>
    public static bool RotateDrawAvailable {
        get {
            EnsureRotateDrawMat();
            return _rotateDrawMat != null;
        }
    }

    private static void EnsureRotateDrawMat() {
        if (_rotateDrawResolved) return;
        // The flag is set before the lookups, so a failed resolve is tried and logged once per
        // session. Later calls return with a null material and never retry.
        _rotateDrawResolved = true;
        Shader blit = Shader.Find("Hidden/BlitCopy");
        if (blit == null) {
            blit = Shader.Find("Sprites/Default");
            if (blit != null) {
                Plugin.Logger.LogWarning("[TexUtil] Hidden/BlitCopy not found — rotate draws fall back to Sprites/Default (alpha-blended, not opaque copy). Report this configuration.");
            }
        }
        if (blit == null) {
            Plugin.Logger.LogError("[TexUtil] No blit shader resolvable — rotate draws unavailable.");
            return;
        }
        _rotateDrawMat = new Material(blit) { hideFlags = HideFlags.DontUnloadUnusedAsset };
    }

    /// <summary>
    /// Draw <paramref name="tex"/> as a quad into the <paramref name="dest"/> rect with the UV
    /// basis transform <c>tex.uv = dest.uv·rotB (+ offset)</c>. The caller sets up the GL matrices
    /// (e.g. <see cref="GL.PushMatrix"/> and <c>GL.LoadOrtho()</c>) and the render target.
    /// </summary>
    public static void DrawRotated(Rect dest, Texture tex, Vector2 uB, Vector2 vB) {
        EnsureRotateDrawMat();
        if (_rotateDrawMat == null) return;
        _rotateDrawMat.mainTexture = tex;
        _rotateDrawMat.SetPass(0);

        // A negative basis axis maps into [-1, 0]; shift it back into [0, 1].
        float uOff = uB.x + uB.y < 0 ? 1f : 0f;
        float vOff = vB.x + vB.y < 0 ? 1f : 0f;

        void Corner(float dx, float dy, float u, float v) {
            GL.TexCoord2(uB.x*u + uB.y*v + uOff, vB.x*u + vB.y*v + vOff);
            GL.Vertex3(dx, dy, 0f);
        }
        GL.Begin(GL.QUADS);
        // The corners go around the rect in order. yMin pairs with v = 1, so v runs opposite to y
        // before the basis is applied.
        Corner(dest.xMin, dest.yMin, 0, 1);
        Corner(dest.xMax, dest.yMin, 1, 1);
        Corner(dest.xMax, dest.yMax, 1, 0);
        Corner(dest.xMin, dest.yMax, 0, 0);
        GL.End();
    }

    /// <summary>Set the rotate-draw material's <c>mainTexture</c> and activate its pass, returning false
    /// when the material could not be resolved.</summary>
    public static bool SetPassTextured(Texture tex) {
        EnsureRotateDrawMat();
        if (_rotateDrawMat == null) return false;
        _rotateDrawMat.mainTexture = tex;
        _rotateDrawMat.SetPass(0);
        return true;
    }

    /// <summary>
    /// Blit <paramref name="tex"/> into a temporary ARGB32 linear render texture of the same size.
    /// The caller releases the returned temporary.
    /// </summary>
    public static RenderTexture GetReadable(Texture tex) {
        // The temporary has no depth buffer and is Linear, so no sRGB conversion touches the
        // copied values. It must go back through RenderTexture.ReleaseTemporary.
        RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0,
            RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        Graphics.Blit(tex, rt);
        return rt;
    }

    /// <summary>
    /// Whole-sheet GPU edge cleaner (Config.CleanSpriteEdges): one Blit through the EdgeBleed material
    /// into a temporary of the texture's own format, then every mip level copied back into
    /// <paramref name="tex"/> in place. Skips compressed formats and GPUs that cannot render the format
    /// or copy a render texture into a texture (logged once). Main-thread only; restores
    /// <see cref="RenderTexture.active"/> and the source filter mode.
    /// </summary>
    public static void CleanEdges(Texture2D tex) {
        // Every early return leaves tex untouched and adds nothing to the timing counters.
        if (tex == null || _edgeBleed == null || Plugin.Config == null || !Plugin.Config.CleanSpriteEdges) return;
        UnityEngine.Experimental.Rendering.GraphicsFormat source = tex.graphicsFormat;
        // Compressed sources cannot be a Blit destination.
        if (UnityEngine.Experimental.Rendering.GraphicsFormatUtility.IsCompressedFormat(source))
            return;
        // Two capability bits, checked together: the format must be renderable and the render texture
        // must be copyable back into a texture. ONE-SHOT skip log.
        bool canBlit = (SystemInfo.copyTextureSupport & UnityEngine.Rendering.CopyTextureSupport.RTToTexture) != 0
            && SystemInfo.IsFormatSupported(source, UnityEngine.Experimental.Rendering.GraphicsFormatUsage.Render);
        if (!canBlit) {
            if (!_edgeSkipLogged) {
                Plugin.Logger.LogInfo($"[CleanEdges] Skipped: this GPU cannot render {source} or copy it into a texture " +
                    $"({SystemInfo.graphicsDeviceType}). Sprite edges stay as saved.");
            }
            // The flag is set on every skip, so only the first skip in a session logs.
            _edgeSkipLogged = true;
            return;
        }
        // The clock starts only once a clean will actually run, so skipped textures add no time.
        EdgeClock.Restart();

        int levels = tex.mipmapCount;
        // The temporary matches the source's size, format and mip count, which is what the
        // per-level CopyTexture below relies on. With more than one level, autoGenerateMips
        // rebuilds the lower mips from the blitted level 0.
        var rt = RenderTexture.GetTemporary(new RenderTextureDescriptor(tex.width, tex.height, source, 0, levels) {
            useMipMap = levels > 1,
            autoGenerateMips = levels > 1
        });
        FilterMode sourceFilter = tex.filterMode;
        // Point filtering makes the blit read exact texels instead of blends of neighbours. The
        // source mode is restored right after.
        tex.filterMode = FilterMode.Point;
        // Blit leaves its destination active. The saved target is put back so the caller's
        // rendering is unaffected.
        var savedRt = RenderTexture.active;
        Graphics.Blit(tex, rt, _edgeBleed);
        RenderTexture.active = savedRt;
        tex.filterMode = sourceFilter;
        // Copy back every mip level both textures have.
        int copyLevels = Mathf.Min(levels, rt.mipmapCount);
        for (int m = 0; m < copyLevels; m++) {
            Graphics.CopyTexture(rt, 0, m, tex, 0, m);
        }
        RenderTexture.ReleaseTemporary(rt);
        // These are Stopwatch ticks; TickCleanEdgesLog converts them with Stopwatch.Frequency.
        _edgeTicks += EdgeClock.ElapsedTicks;
        _edgeCount++;
        _edgeLastAt = Time.unscaledTime;
    }

    /// <summary>
    /// CPU edge clean for COMPRESSED targets, which <see cref="CleanEdges"/> skips: decode the PNG,
    /// bleed the edges, and re-encode when anything changed. Returns <paramref name="png"/> unchanged
    /// when the feature is off, the target is not compressed, or the bytes do not decode to RGBA32.
    /// </summary>
    public static byte[] CleanPngForCompressed(Texture2D target, byte[] png) {
        if (target == null || png == null || Plugin.Config == null || !Plugin.Config.CleanSpriteEdges) return png;
        if (!UnityEngine.Experimental.Rendering.GraphicsFormatUtility.IsCompressedFormat(target.graphicsFormat))
            return png;
        EdgeClock.Restart();
        if (_edgeWork == null) {
            // The 2x2 size is a placeholder that LoadImage replaces. The texture is reused across
            // calls.
            _edgeWork = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontUnloadUnusedAsset };
        }
        // Bleed reads the data as Color32 per texel, so anything other than RGBA32 returns the
        // input bytes. On these returns the elapsed time is not added.
        if (!ImageConversion.LoadImage(_edgeWork, png, false) || _edgeWork.format != TextureFormat.RGBA32) return png;
        // This is a view into _edgeWork's own pixel memory. It is read before SetPixelData
        // replaces that data.
        NativeArray<Color32> pixels = _edgeWork.GetPixelData<Color32>(0);
        // The buffer is reallocated only when the pixel count changes.
        if (_edgeBuffer == null || _edgeBuffer.Length != pixels.Length) {
            _edgeBuffer = new Color32[pixels.Length];
        }
        byte[] result = png;
        // A zero count keeps the original bytes and skips the re-encode.
        if (Stitchwork.Packs.EdgeCleaner.Bleed(pixels, _edgeWork.width, _edgeWork.height, _edgeBuffer) > 0) {
            _edgeWork.SetPixelData(_edgeBuffer, 0, 0);
            result = _edgeWork.EncodeToPNG();
        }
        _edgeTicks += EdgeClock.ElapsedTicks;
        _edgeCount++;
        _edgeLastAt = Time.unscaledTime;
        return result;
    }

    /// <summary>Logs the cleaned-texture count and time once at least a second has passed since the last
    /// clean, then resets the counters.</summary>
    internal static void TickCleanEdgesLog() {
        // The line waits for a full second with no clean, so a burst of loads is reported once.
        // Example: 5,000,000 ticks at a Frequency of 10,000,000 print 500.0 ms.
        if (_edgeCount == 0 || Time.unscaledTime - _edgeLastAt < 1.0f) return;
        Plugin.Logger.LogInfo($"[CleanEdges] {_edgeCount} texture(s) cleaned, " +
            $"{_edgeTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency:F1} ms on the CPU");
        _edgeCount = 0;
        _edgeTicks = 0L;
    }

    /// <summary>Drop the cached sheets and queue a sprite reload so a changed CleanSpriteEdges value
    /// takes effect.</summary>
    internal static void CleanEdgesChanged() {
        // The caches are dropped so the queued reload cannot reuse sheets cleaned, or left
        // uncleaned, under the old setting.
        Stitchwork.Handlers.SpriteLoader.ClearSheetCache();
        Stitchwork.Handlers.T2DLoader.ForgetAppliedSheets();
        Stitchwork.Handlers.SpriteFileWatcher.ReloadSprites = true;
        Stitchwork.Handlers.SpriteFileWatcher.ReloadT2DSprites = true;
    }

    /// <summary>
    /// Bilinear-resample a PNG to <paramref name="width"/> x <paramref name="height"/> on the CPU:
    /// decode, alpha-weighted bilinear taps, encode. Returns null when the PNG does not decode.
    /// </summary>
    public static byte[] ResamplePng(byte[] png, int width, int height) {
        var source = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        Texture2D resized = null;
        try {
            if (!ImageConversion.LoadImage(source, png, false)) return null;
            Color32[] src = source.GetPixels32();
            int srcW = source.width, srcH = source.height;
            var dst = new Color32[width * height];
            // Pixel-center sampling mapped center to center, clamped at the edges.
            float scaleX = (float)srcW / width, scaleY = (float)srcH / height;
            for (int y = 0; y < height; y++) {
                float sy = Mathf.Clamp((y + 0.5f) * scaleY - 0.5f, 0f, srcH - 1);
                // At the last row or column y1/x1 clamp to the same texel, so the edge samples
                // itself.
                int y0 = (int)sy, y1 = Mathf.Min(y0 + 1, srcH - 1);
                float ty = sy - y0;
                for (int x = 0; x < width; x++) {
                    float sx = Mathf.Clamp((x + 0.5f) * scaleX - 0.5f, 0f, srcW - 1);
                    int x0 = (int)sx, x1 = Mathf.Min(x0 + 1, srcW - 1);
                    float tx = sx - x0;
                    dst[y * width + x] = MixByAlpha(
                        src[y0 * srcW + x0], src[y0 * srcW + x1],
                        src[y1 * srcW + x0], src[y1 * srcW + x1], tx, ty);
                }
            }
            resized = new Texture2D(width, height, TextureFormat.RGBA32, false);
            resized.SetPixels32(dst);
            return resized.EncodeToPNG();
        } finally {
            // Both textures are destroyed on every exit, including the null return for an
            // undecodable PNG.
            UnityEngine.Object.Destroy(source);
            if (resized != null) UnityEngine.Object.Destroy(resized);
        }
    }

    /// <summary>
    /// Alpha-weighted bilinear mix: each tap's RGB is weighted by its alpha so transparent texels add
    /// no colour; the alpha is the plain bilinear value.
    /// </summary>
    private static Color32 MixByAlpha(Color32 a, Color32 b, Color32 c, Color32 d, float tx, float ty) {
        // The four weights sum to 1 before the alpha factors, so total stays within 0..255.
        float wa = (1 - tx) * (1 - ty) * a.a;
        float wb = tx * (1 - ty) * b.a;
        float wc = (1 - tx) * ty * c.a;
        float wd = tx * ty * d.a;
        float total = wa + wb + wc + wd;
        // With all four taps fully transparent there is no colour to weight, and the result is
        // transparent black.
        if (total <= 0f) return new Color32(0, 0, 0, 0);
        // Example: tx = 0.5, ty = 0, a opaque red, b fully transparent blue. wa = 127.5, wb = 0,
        // so RGB is pure red and alpha is 128.
        return new Color32(
            (byte)((wa * a.r + wb * b.r + wc * c.r + wd * d.r) / total + 0.5f),
            (byte)((wa * a.g + wb * b.g + wc * c.g + wd * d.g) / total + 0.5f),
            (byte)((wa * a.b + wb * b.b + wc * c.b + wd * d.b) / total + 0.5f),
            (byte)(Mathf.Min(255, total + 0.5f)));
    }

    /// <summary>
    /// Load a PNG from disk and convert it to a Texture2D.
    /// Reads through <see cref="FileCache"/>.
    /// </summary>
    public static Texture2D LoadFromPNG(string path, bool markNonReadable = true) {
        var bytes = FileCache.ReadBytes(path);
        // Missing bytes return null without the decode warning.
        if (bytes == null) return null;

        var texture = CreateTextureFromBytes(bytes, markNonReadable);
        if (texture == null)
            Plugin.Logger.LogWarning($"LoadFromPNG: Failed to decode image data from '{path}'");
        return texture;
    }

    /// <summary>
    /// Convert PNG byte data to a Texture2D.
    /// </summary>
    public static Texture2D CreateTextureFromBytes(byte[] pngData, bool markNonReadable = true) {
        var texture = new Texture2D(2, 2); // size will be replaced by LoadImage
        if (!ImageConversion.LoadImage(texture, pngData)) {
            Plugin.Logger.LogWarning("CreateTextureFromBytes: Failed to load image data");
            UnityEngine.Object.Destroy(texture);
            return null;
        }
        const TextureWrapMode wrap = TextureWrapMode.Clamp;
        texture.wrapMode = wrap;
        // No mipmap update. With markNonReadable the CPU copy is released, and the texture can no
        // longer be read back with GetPixels.
        texture.Apply(false, markNonReadable);
        // The unused-asset sweep leaves this texture alone, so destroying it is the caller's job.
        texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return texture;
    }

    private static float _edgeLastAt = -1f;
    // Shared stopwatch for CleanEdges and CleanPngForCompressed.
    private static readonly System.Diagnostics.Stopwatch EdgeClock = new();
}
