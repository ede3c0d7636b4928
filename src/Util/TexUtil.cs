/*
 * Loads the platform's asset bundle once in Initialize and keeps its shaders and materials in
 * static members. Each member stays null when its shader is absent or unsupported, so callers test
 * it before use. Rotated draws use a separate blit material, which is looked up on first use and
 * only once. Transparent sprite edges are bled on the GPU for uncompressed textures, and on the
 * CPU by re-encoding the PNG for compressed ones. Both paths, and border removal, add to counters
 * that TickDecodeLog turns into one summary line after a second of quiet. The PNG helpers decode,
 * resample with alpha-weighted bilinear filtering, and crop a padding border read from the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace Stitchwork.Util
{
    internal static class TexUtil
    {
        /// <summary>
        /// Set by Initialize only when Rotate.shader is in the bundle and supported;
        /// RotateShaderAvailable reports exactly this non-null state.
        /// </summary>
        public static Material RotateMaterial = null;
        private static Material _rotateDrawMat;
        /// <summary>
        /// Marks the blit lookup as done even when it failed, so a missing shader is searched for
        /// and logged only once.
        /// </summary>
        private static bool _rotateDrawResolved;
        /// <summary>
        /// Null when EdgeBleed.shader is absent or unsupported, which turns CleanEdges into a
        /// no-op.
        /// </summary>
        private static Material _edgeBleed;
        /// <summary>
        /// Shared by CleanEdges and CleanPngForCompressed, and summed until TickDecodeLog logs them
        /// and sets them back to zero.
        /// </summary>
        private static int _edgeCount;
        private static long _edgeTicks;
        /// <summary>
        /// Formats already reported as skipped; HashSet.Add returns false for a repeat, which keeps
        /// each format to a single log line.
        /// </summary>
        private static readonly HashSet<GraphicsFormat> _edgeSkipLogged = new();
        /// <summary>
        /// Unscaled time of the last clean; TickDecodeLog waits until one second has passed since
        /// it.
        /// </summary>
        private static float _edgeLastAt = -1f;
        /// <summary>
        /// Restarted at the start of each clean, so only that call's ticks are added to _edgeTicks.
        /// </summary>
        private static readonly System.Diagnostics.Stopwatch EdgeClock = new();
        /// <summary>
        /// Scratch texture and pixel buffer kept between CleanPngForCompressed calls; the buffer is
        /// reallocated only when the pixel count changes.
        /// </summary>
        private static Texture2D _edgeWork;
        private static Color32[] _edgeBuffer;

        public static bool RotateShaderAvailable => RotateMaterial != null;

        /// <summary>
        /// True only when Rotate.shader exists in the bundle but the GPU rejects it; an absent
        /// shader leaves this false.
        /// </summary>
        public static bool RotateShaderUnsupported { get; private set; }

        public static UnityEngine.Shader ChromaLightShader { get; private set; }

        /// <summary>
        /// Same rule as RotateShaderUnsupported, applied to ChromaLight.shader.
        /// </summary>
        public static bool ChromaLightUnsupported { get; private set; }

        /// <summary>
        /// Null when the shader is absent or unsupported; unlike the other shaders, this case is
        /// not logged.
        /// </summary>
        public static UnityEngine.Shader ForegroundWindowShader { get; private set; }

        /// <summary>
        /// The colour shift of the API. Null when the loaded bundle carries no ColourShift.shader
        /// or the GPU does not support it.
        /// </summary>
        public static Material ColourShiftMaterial { get; private set; }
        /// <summary>
        /// Border removals counted by RemoveBorder and reported by TickDecodeLog after one quiet
        /// second.
        /// </summary>
        private static float _borderLastAt = -1f;
        private static int _borderCount;

        /// <summary>
        /// The platform's assetbundle: stitchwork.assetbundle on Windows, the Mac and the Linux
        /// each keep their own file.
        /// </summary>
        private static string BundleFileName =>
            Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor ? "stitchwork_osx.assetbundle" :
            Application.platform == RuntimePlatform.LinuxPlayer || Application.platform == RuntimePlatform.LinuxEditor ? "stitchwork_linux.assetbundle" :
            "stitchwork.assetbundle";

        /// <summary>
        /// Must run before any of the shader members are read. Each shader is looked up on its own,
        /// so one missing asset leaves the rest in place. Rotate.shader is handled last because its
        /// checks end the method early.
        /// </summary>
        public static void Initialize()
        {
            // the platform's assetbundle: a loose file in the install folder first, else the copy
            // embedded in the DLL. ChromaLight serves the Hornet brightness; Rotate.shader (same
            // bundle) serves the pipeline self-test
            string bundleFile = BundleFileName;
            // Stays null when the resource is missing, the read throws, or fewer bytes arrive than
            // the stream length.
            byte[] embedded = null;

            try
            {
                using var s = typeof(TexUtil).Assembly.GetManifestResourceStream("Stitchwork." + bundleFile);

                if (s != null)
                {
                    // Stream.Read may return fewer bytes than asked for, so the loop keeps reading
                    // until the buffer is full or the stream reports no more.
                    embedded = new byte[s.Length];
                    int len = 0;

                    while (len < embedded.Length)
                    {
                        int read = s.Read(embedded, len, embedded.Length - len);

                        if (read <= 0)
                        {
                            break;
                        }

                        len += read;
                    }

                    if (len != embedded.Length)                   // short read: don't upload a truncated bundle
                    {
                        Plugin.Logger.LogWarning($"[TexUtil] Embedded assetbundle short read: {len}/{embedded.Length} bytes.");
                        embedded = null;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("[TexUtil] Embedded assetbundle read failed: " + e.Message);
            }

            string bundlePath = Path.Combine(Plugin.InstallPath, bundleFile);
            AssetBundle bundle = null;

            // The loose file is tried first; the embedded bytes are used only when that file is
            // missing or AssetBundle.LoadFromFile returns null.
            if (File.Exists(bundlePath))
            {
                bundle = AssetBundle.LoadFromFile(bundlePath);
            }

            if (bundle == null && embedded != null)
            {
                bundle = AssetBundle.LoadFromMemory(embedded);
            }

            if (bundle == null)
            {
                Plugin.Logger.LogError("[TexUtil] " + bundleFile +
                    " could not be loaded (missing/corrupt file and no embedded copy). Stitchwork stays functional; " +
                    "Hornet brightness, Clean sprite edges and the see-through foreground are off.");
                // Every shader member stays null, so each dependent feature sees its shader as
                // missing.
                return;
            }

            var cl = bundle.LoadAsset<Shader>("Assets/Stitchwork/ChromaLight.shader");

            // Only a supported shader is kept; ChromaLightUnsupported tells "present but rejected
            // by the GPU" apart from "not in the bundle".
            if (cl != null && cl.isSupported)
            {
                ChromaLightShader = cl;
            }
            else
            {
                ChromaLightUnsupported = cl != null;
            }

            if (ChromaLightShader == null)
            {
                Plugin.Logger.LogInfo(cl == null
                    ? "[TexUtil] ChromaLight.shader is not in the loaded assetbundle: Hornet brightness is off."
                    : "[TexUtil] ChromaLight.shader is not supported on " + SystemInfo.graphicsDeviceType + ": Hornet brightness is off.");
            }

            var fg = bundle.LoadAsset<Shader>("Assets/Stitchwork/ForegroundWindow.shader");

            if (fg != null && fg.isSupported)
            {
                ForegroundWindowShader = fg;
            }

            var cs = bundle.LoadAsset<Shader>("Assets/Stitchwork/ColourShift.shader");

            if (cs != null && cs.isSupported)
            {
                // DontUnloadUnusedAsset keeps the material alive through unused-asset sweeps,
                // since only this static property refers to it.
                ColourShiftMaterial = new Material(cs) { hideFlags = HideFlags.DontUnloadUnusedAsset };
            }
            else
            {
                Plugin.Logger.LogInfo(cs == null
                    ? "[TexUtil] ColourShift.shader is not in the loaded assetbundle: the colour shift of the API is off."
                    : "[TexUtil] ColourShift.shader is not supported on " + SystemInfo.graphicsDeviceType + ": the colour shift of the API is off.");
            }

            var eb = bundle.LoadAsset<Shader>("Assets/Stitchwork/EdgeBleed.shader");

            if (eb != null && eb.isSupported)
            {
                _edgeBleed = new Material(eb) { hideFlags = HideFlags.DontUnloadUnusedAsset };
            }
            else
            {
                Plugin.Logger.LogInfo(eb == null
                    ? "[TexUtil] EdgeBleed.shader is not in the loaded assetbundle: Clean sprite edges is off."
                    : "[TexUtil] EdgeBleed.shader is not supported on " + SystemInfo.graphicsDeviceType + ": Clean sprite edges is off.");
            }

            var rotate = bundle.LoadAsset<Shader>("Assets/Patchwork/Rotate.shader");

            if (rotate == null)
            {
                Plugin.Logger.LogInfo("[TexUtil] Rotate.shader is not in the loaded assetbundle: the pipeline self-test runs without its shader comparison. Rotated sprites do not need it.");
                return;
            }

            if (!rotate.isSupported)
            {
                RotateShaderUnsupported = true;
                Plugin.Logger.LogInfo("[TexUtil] Rotate.shader is not supported on " + SystemInfo.graphicsDeviceType + ": the pipeline self-test runs without its shader comparison. Rotated sprites do not need it.");
                return;
            }

            RotateMaterial = new Material(rotate);
        }

        public static bool RotateDrawAvailable
        {
            get
            {
                EnsureRotateDrawMat();
                return _rotateDrawMat != null;
            }
        }

        /// <summary>
        /// Resolves the blit material once: Hidden/BlitCopy first, then Sprites/Default as a
        /// fallback. When neither is found, _rotateDrawMat stays null, and DrawRotated,
        /// SetPassTextured and RotateDrawAvailable all report it unavailable without searching
        /// again.
        /// </summary>
        private static void EnsureRotateDrawMat()
        {
            if (_rotateDrawResolved)
            {
                return;
            }
            // Set before the lookup, so a failed lookup is not repeated on the next call.
            _rotateDrawResolved = true;

            var shader = Shader.Find("Hidden/BlitCopy");

            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");

                if (shader != null)
                {
                    Plugin.Logger.LogWarning("[TexUtil] Hidden/BlitCopy not found — rotate draws fall back to Sprites/Default (alpha-blended, not opaque copy). Report this configuration.");
                }
            }

            if (shader == null)
            {
                Plugin.Logger.LogError("[TexUtil] No blit shader resolvable — rotate draws unavailable.");
                return;
            }

            _rotateDrawMat = new Material(shader) { hideFlags = HideFlags.DontUnloadUnusedAsset };
        }

        /// <summary>
        /// Draws one quad over dest with immediate-mode GL, sampling tex through a 2×2 mapping.
        /// Texture u = uB.x·u + uB.y·v and texture v = vB.x·u + vB.y·v, where (u, v) run from 0 to
        /// 1 across the quad. Does nothing when no blit material could be resolved.
        /// </summary>
        public static void DrawRotated(Rect dest, Texture tex, Vector2 uB, Vector2 vB)
        {
            EnsureRotateDrawMat();

            if (_rotateDrawMat == null)
            {
                return;
            }

            _rotateDrawMat.mainTexture = tex;
            _rotateDrawMat.SetPass(0);

            // A row whose coefficients sum below zero maps the quad onto -1..0, so 1 is added to
            // bring it back into 0..1. Example, a horizontal flip with uB = (-1, 0): left corners
            // give -1·0 + 1 = 1 and right corners give -1·1 + 1 = 0. For a 90° turn with uB = (0,
            // 1) and vB = (-1, 0), only vOff becomes 1.
            float uOff = uB.x + uB.y < 0f ? 1f : 0f;
            float vOff = vB.x + vB.y < 0f ? 1f : 0f;

            void Corner(float dx, float dy, float u, float v)
            {
                GL.TexCoord2(uB.x * u + uB.y * v + uOff, vB.x * u + vB.y * v + vOff);
                GL.Vertex3(dx, dy, 0f);
            }

            GL.Begin(GL.QUADS);
            // The yMin edge takes v = 1 and the yMax edge takes v = 0, so the texture's top row is
            // drawn along the rect's yMin side.
            Corner(dest.xMin, dest.yMin, 0f, 1f);
            Corner(dest.xMax, dest.yMin, 1f, 1f);
            Corner(dest.xMax, dest.yMax, 1f, 0f);
            Corner(dest.xMin, dest.yMax, 0f, 0f);
            GL.End();
        }

        /// <summary>
        /// For callers that issue their own GL geometry: binds tex to the blit material's pass.
        /// False means no pass was set and nothing should be drawn.
        /// </summary>
        public static bool SetPassTextured(Texture tex)
        {
            EnsureRotateDrawMat();

            if (_rotateDrawMat == null)
            {
                return false;
            }

            _rotateDrawMat.mainTexture = tex;
            _rotateDrawMat.SetPass(0);
            return true;
        }

        /// <summary>
        /// Returns a temporary ARGB32 copy with Linear read-write, so the blit applies no sRGB
        /// conversion. The caller owns it and is expected to hand it back with
        /// RenderTexture.ReleaseTemporary.
        /// </summary>
        public static RenderTexture GetReadable(Texture tex)
        {
            var copy = RenderTexture.GetTemporary(tex.width, tex.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);

            Graphics.Blit(tex, copy);
            return copy;
        }

        /// <summary>
        /// Bleeds the colour of the surviving pixels behind the transparent area of a texture, at
        /// every mip level. Only textures with alpha on a renderable, copyable format are changed.
        /// </summary>
        public static void CleanEdges(Texture2D tex)
        {
            // Returns without change when the texture, the bleed material or the config is
            // missing, or when the setting is off.
            if (tex == null || _edgeBleed == null || Plugin.Config == null || !Plugin.Config.CleanSpriteEdges)
            {
                return;
            }

            var format = tex.graphicsFormat;

            if (GraphicsFormatUtility.IsCompressedFormat(format))
            {
                return; // handled on the PNG side (CleanPngForCompressed)
            }

            if (!GraphicsFormatUtility.HasAlphaChannel(format))
            {
                return;
            }

            // the bleed renders the texture into a target and copies the target back, so the format
            // must be renderable and the GPU must copy render textures into textures
            if ((SystemInfo.copyTextureSupport & CopyTextureSupport.RTToTexture) == 0 ||
                !SystemInfo.IsFormatSupported(format, GraphicsFormatUsage.Render))
            {
                // Logs each unsupported format only once per session, then skips it.
                if (_edgeSkipLogged.Add(format))
                {
                    Plugin.Logger.LogInfo($"[CleanEdges] Skipped: this GPU cannot render {format} or copy it into a texture " +
                        $"({SystemInfo.graphicsDeviceType}). Sprite edges stay as saved.");
                }
                return;
            }

            EdgeClock.Restart();

            int mips = tex.mipmapCount;
            // The target matches the texture's size, format and mip count. With more than one
            // level, autoGenerateMips rebuilds the lower levels from the bled top level, so every
            // level can be copied back.
            var temp = RenderTexture.GetTemporary(new RenderTextureDescriptor(
                tex.width, tex.height, format, 0, mips) { useMipMap = mips > 1, autoGenerateMips = mips > 1 });

            var prevFilter = tex.filterMode;
            tex.filterMode = FilterMode.Point; // the blit lerping between the mips it writes would mix colours in

            // Blit leaves its target active; the previous target is restored so that later drawing
            // is not redirected.
            var prevRT = RenderTexture.active;
            Graphics.Blit(tex, temp, _edgeBleed);
            RenderTexture.active = prevRT;
            tex.filterMode = prevFilter;

            // Min guards against the temporary having fewer levels than the texture; each copied
            // level replaces the texture's own level.
            for (int mip = 0, n = Mathf.Min(mips, temp.mipmapCount); mip < n; mip++)
            {
                Graphics.CopyTexture(temp, 0, mip, tex, 0, mip);
            }

            RenderTexture.ReleaseTemporary(temp);

            _edgeTicks += EdgeClock.ElapsedTicks;
            _edgeCount++;
            _edgeLastAt = Time.unscaledTime;
        }

        /// <summary>
        /// Bleeds a PNG in memory when its texture cannot be written in place (compressed formats).
        /// Returns the bytes unchanged when nothing applies (no target, setting off, not compressed,
        /// or nothing was bled).
        /// </summary>
        public static byte[] CleanPngForCompressed(Texture2D target, byte[] png)
        {
            // Returns png unchanged.
            if (target == null || png == null || Plugin.Config == null || !Plugin.Config.CleanSpriteEdges)
            {
                return png;
            }

            if (!GraphicsFormatUtility.IsCompressedFormat(target.graphicsFormat))
            {
                return png;
            }

            EdgeClock.Restart();

            // Created once and kept across scene loads by its hide flag; LoadImage resizes it to
            // each PNG.
            if (_edgeWork == null)
            {
                _edgeWork = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    hideFlags = HideFlags.DontUnloadUnusedAsset
                };
            }

            // LoadImage resizes to the width/height of the bytes themselves (re-check before bleed)
            if (!ImageConversion.LoadImage(_edgeWork, png, false) || _edgeWork.format != TextureFormat.RGBA32)
            {
                // A decode failure, or a decoded format other than RGBA32 that the Color32 bleed
                // cannot read, leaves the PNG as it was.
                return png;
            }

            // A view onto the scratch texture's level 0; Bleed reads it and writes into
            // _edgeBuffer, so the source pixels stay unchanged while bleeding.
            var pixels = _edgeWork.GetPixelData<Color32>(0);

            if (_edgeBuffer == null || _edgeBuffer.Length != pixels.Length)
            {
                _edgeBuffer = new Color32[pixels.Length];
            }

            var result = png;

            // Only a positive result re-encodes; otherwise the original bytes are returned and no
            // PNG encode is spent. The time is counted either way.
            if (Packs.EdgeCleaner.Bleed(pixels, _edgeWork.width, _edgeWork.height, _edgeBuffer) > 0)
            {
                _edgeWork.SetPixelData(_edgeBuffer, 0, 0);
                result = ImageConversion.EncodeToPNG(_edgeWork);
            }

            _edgeTicks += EdgeClock.ElapsedTicks;
            _edgeCount++;
            _edgeLastAt = Time.unscaledTime;
            return result;
        }

        /// <summary>
        /// Logs the border counter and the edge counter separately, each only once a full second
        /// has passed since its last event, so a burst of loads becomes one line. Example: 40
        /// textures cleaned within 0.3 s give a single line about a second after the last one.
        /// Ticks convert to milliseconds as ticks × 1000 / Stopwatch.Frequency.
        /// </summary>
        internal static void TickDecodeLog()
        {
            if (_borderCount > 0 && Time.unscaledTime - _borderLastAt >= 1f)
            {
                Plugin.Logger.LogInfo($"[SpritePad] {_borderCount} release file(s) decoded without their border");
                _borderCount = 0;
            }

            if (_edgeCount == 0 || Time.unscaledTime - _edgeLastAt < 1f)
            {
                return;
            }

            Plugin.Logger.LogInfo($"[CleanEdges] {_edgeCount} texture(s) cleaned, " +
                $"{_edgeTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency:F1} ms on the CPU");
            _edgeCount = 0;
            _edgeTicks = 0;
        }

        /// <summary>
        /// Called by the Clean sprite edges setting: sheets already applied bled their textures at
        /// load only, so the caches are cleared and the sprites are reloaded with the setting's
        /// current effect.
        /// </summary>
        internal static void CleanEdgesChanged()
        {
            // The caches are cleared before the reload is requested, so the reload decodes the
            // sheets again instead of reusing earlier results.
            Handlers.SpriteLoader.ClearSheetCache();
            Handlers.T2DLoader.ForgetAppliedSheets();
            Handlers.ReloadCoordinator.RequestSpriteReload();
        }

        /// <summary>
        /// Bilinear Color32 resample of one PNG to the given size. null when the PNG cannot be
        /// decoded.
        /// </summary>
        public static byte[] ResamplePng(byte[] png, int width, int height)
        {
            // The 2×2 size is a placeholder that LoadImage replaces with the PNG's own size.
            var src = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            Texture2D dst = null;

            try
            {
                if (!ImageConversion.LoadImage(src, png, false))
                {
                    return null;
                }

                var sp = src.GetPixels32();
                int sw = src.width, sh = src.height;
                var dp = new Color32[width * height];
                // Source pixels per destination pixel, sampled at pixel centres. Halving 100 to 50
                // gives sx = 2, so x = 0 samples fx = 0.5·2 − 0.5 = 0.5, mixing source pixels 0
                // and 1 equally.
                float sx = (float)sw / width, sy = (float)sh / height;

                for (int y = 0; y < height; y++)
                {
                    // Clamping to 0..sh−1 and capping y1 keep samples at the edges inside the
                    // image; when upscaling, the first half pixel clamps to row 0.
                    float fy = Mathf.Clamp((y + 0.5f) * sy - 0.5f, 0, sh - 1);
                    int y0 = (int)fy, y1 = Mathf.Min(y0 + 1, sh - 1);
                    float ty = fy - y0;

                    for (int x = 0; x < width; x++)
                    {
                        float fx = Mathf.Clamp((x + 0.5f) * sx - 0.5f, 0, sw - 1);
                        int x0 = (int)fx, x1 = Mathf.Min(x0 + 1, sw - 1);
                        dp[y * width + x] = MixByAlpha(sp[y0 * sw + x0], sp[y0 * sw + x1],
                            sp[y1 * sw + x0], sp[y1 * sw + x1], fx - x0, ty);
                    }
                }

                dst = new Texture2D(width, height, TextureFormat.RGBA32, false);
                dst.SetPixels32(dp);
                return ImageConversion.EncodeToPNG(dst);
            }
            finally
            {
                // The finally block destroys both textures on every path, including the early null
                // return.
                UnityEngine.Object.Destroy(src);
                if (dst != null)
                {
                    UnityEngine.Object.Destroy(dst);
                }
            }
        }

        /// <summary>
        /// Alpha-weighted bilinear mix: fully transparent texels keep their RGB out of the result,
        /// so the edges do not fringe.
        /// </summary>
        private static Color32 MixByAlpha(Color32 c00, Color32 c10, Color32 c01, Color32 c11, float tx, float ty)
        {
            // Each bilinear weight is multiplied by that texel's alpha. Because the plain weights
            // sum to 1, wsum is the bilinear alpha (0..255), and dividing by it averages RGB over
            // the opaque texels only. Example: opaque red beside transparent black at tx = 0.5
            // gives RGB (255, 0, 0) with alpha 128, where a plain mix would darken the red to 128.
            float w00 = (1f - tx) * (1f - ty) * c00.a;
            float w10 = tx * (1f - ty) * c10.a;
            float w01 = (1f - tx) * ty * c01.a;
            float w11 = tx * ty * c11.a;
            float wsum = w00 + w10 + w01 + w11;

            // All four texels are transparent, so there is no colour to average and the result is
            // transparent black.
            if (wsum <= 0f)
            {
                return new Color32(0, 0, 0, 0);
            }

            // Adding 0.5 before the byte cast rounds to the nearest value.
            return new Color32(
                (byte)((w00 * c00.r + w10 * c10.r + w01 * c01.r + w11 * c11.r) / wsum + 0.5f),
                (byte)((w00 * c00.g + w10 * c10.g + w01 * c01.g + w11 * c11.g) / wsum + 0.5f),
                (byte)((w00 * c00.b + w10 * c10.b + w01 * c01.b + w11 * c11.b) / wsum + 0.5f),
                (byte)(wsum + 0.5f));
        }

        /// <summary>
        /// Returns null both when the file cannot be read and when decoding fails; only the decode
        /// failure is logged, with the path.
        /// </summary>
        internal static Texture2D LoadFromPNG(string path, bool markNonReadable = true, bool unpad = false)
        {
            var bytes = FileCache.ReadBytes(path);

            if (bytes == null)
            {
                return null; // missing and zero-length files are the same miss
            }

            var tex = CreateTextureFromBytes(bytes, markNonReadable, unpad);

            if (tex == null)
            {
                Plugin.Logger.LogWarning($"LoadFromPNG: Failed to decode image data from '{path}'");
            }

            return tex;
        }

        internal static Texture2D CreateTextureFromBytes(byte[] pngData, bool markNonReadable = true, bool unpad = false)
        {
            // LoadImage resizes this placeholder and picks the format from the data. The texture
            // stays readable until Apply, which RemoveBorder needs in order to read its pixels.
            var tex = new Texture2D(2, 2);

            if (!ImageConversion.LoadImage(tex, pngData))
            {
                Plugin.Logger.LogWarning("CreateTextureFromBytes: Failed to load image data");
                UnityEngine.Object.Destroy(tex);
                return null;
            }

            // Padding is removed only when asked for and when the PNG's size data reads and holds
            // a non-empty border. RemoveBorder then returns a new texture and destroys this one.
            if (unpad && IOUtil.TryReadSpriteSize(pngData, out _, out _, out var border, null) && border.Any)
            {
                return RemoveBorder(tex, border, markNonReadable);
            }

            tex.wrapMode = TextureWrapMode.Clamp;
            // Uploads without updating mips and, when markNonReadable is true, frees the CPU copy.
            tex.Apply(false, markNonReadable);

            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;

            return tex;
        }

        // copies the texture minus its border into a new texture, row by row
        internal static Texture2D RemoveBorder(Texture2D tex, SpritePad.Border border, bool markNonReadable = true)
        {
            // Example: a 68×70 texture with 2 px on the left and right and 3 px on the top and
            // bottom becomes 64×64.
            int newWidth = tex.width - border.Left - border.Right;
            int newHeight = tex.height - border.Bottom - border.Top;

            // A source with mips gets a new mip chain, rebuilt by the Apply below.
            var flags = tex.mipmapCount > 1
                ? TextureCreationFlags.MipChain
                : TextureCreationFlags.None;

            var unpadded = new Texture2D(newWidth, newHeight, tex.graphicsFormat, flags);

            var oldData = tex.GetPixelData<byte>(0);
            var newData = unpadded.GetPixelData<byte>(0);

            // graphicsformats may have pixels sizes larger than a byte, but the image is raw and
            // can be treated as byte-offsettable
            int bytesPerPixel = oldData.Length / (tex.width * tex.height);

            int oldRowBytes = tex.width * bytesPerPixel;
            int newRowBytes = newWidth * bytesPerPixel;

            // Rows are copied one at a time because each source row is wider than the destination
            // row. Unity stores row 0 at the bottom, so destination row y comes from source row y
            // + Bottom, starting Left pixels in. Example: width 70, 4 bytes, Bottom 2, Left 3: row
            // 0 starts at byte 2·280 + 12 = 572.
            for (int y = 0; y < newHeight; y++)
            {
                NativeArray<byte>.Copy(oldData, (y + border.Bottom) * oldRowBytes + border.Left * bytesPerPixel, newData, y * newRowBytes, newRowBytes);
            }

            // The source is destroyed here; callers must use only the returned texture.
            UnityEngine.Object.Destroy(tex);

            unpadded.wrapMode = TextureWrapMode.Clamp;
            unpadded.Apply(updateMipmaps: true, makeNoLongerReadable: markNonReadable);
            unpadded.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // Counted for the summary line in TickDecodeLog.
            _borderCount++;
            _borderLastAt = Time.unscaledTime;

            return unpadded;
        }
    }
}
