// Stand-in for the Unity engine (host program, not rebuilt): rendering commands, native arrays,
// web requests, text glyphs, events, audio, particles and the IMGUI event. Only the members that
// src/ calls; nothing is drawn or played, but font glyphs are rasterised by stb_truetype (StbTrueTypeSharp).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Rendering
{
    public enum CameraEvent { BeforeDepthTexture, AfterDepthTexture, BeforeForwardOpaque = 6, AfterForwardOpaque = 7, BeforeImageEffects = 12, AfterImageEffects = 13, AfterEverything = 14, BeforeForwardAlpha = 16, AfterForwardAlpha = 17 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Metal = 16, Vulkan = 21 }
    public enum BuiltinRenderTextureType { None = 0, CurrentActive = 1, CameraTarget = 2 }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public struct RenderTargetIdentifier
    {
        public object Target;
        public RenderTargetIdentifier(int id) { Target = id; }
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType t) => new RenderTargetIdentifier { Target = t };
        public static implicit operator RenderTargetIdentifier(int id) => new RenderTargetIdentifier(id);
        public static implicit operator RenderTargetIdentifier(Texture t) => new RenderTargetIdentifier { Target = t };
    }
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; }
        /// <summary>
        /// The size is always 0 here, unlike Unity, which reports how many bytes the recorded
        /// commands take.
        /// </summary>
        public int sizeInBytes => 0;
        /// <summary>
        /// Every command on this buffer is discarded, so running it on a camera does nothing,
        /// unlike Unity, which records the commands and replays them on the GPU.
        /// </summary>
        public void Clear() { }
        public void Release() { }
        public void Dispose() { }
        public void Blit(RenderTargetIdentifier src, RenderTargetIdentifier dest) { }
        public void Blit(RenderTargetIdentifier src, RenderTargetIdentifier dest, Material mat) { }
        public void Blit(RenderTargetIdentifier src, RenderTargetIdentifier dest, Material mat, int pass) { }
        public void Blit(Texture src, RenderTargetIdentifier dest, Material mat) { }
        public void Blit(RenderTargetIdentifier src, RenderTargetIdentifier dest, Vector2 scale, Vector2 offset) { }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer = 0, FilterMode filter = FilterMode.Point, RenderTextureFormat format = RenderTextureFormat.Default) { }
        public void ReleaseTemporaryRT(int nameID) { }
        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null) { }
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) { }
        public void SetGlobalTexture(string name, RenderTargetIdentifier value) { }
        public void SetGlobalFloat(int nameID, float value) { }
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }
    }
    public struct AsyncGPUReadbackRequest
    {
        internal byte[] Data;
        /// <summary>
        /// The request is always done, unlike Unity, where a readback finishes some frames after it
        /// is issued.
        /// </summary>
        public bool done => true;
        public bool hasError => Data == null;
        public int width { get; internal set; }
        public int height { get; internal set; }
        public void WaitForCompletion() { }
        public Unity.Collections.NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (typeof(T) == typeof(byte)) return new Unity.Collections.NativeArray<T>((T[])(object)Data);
            var n = Data.Length / System.Runtime.InteropServices.Marshal.SizeOf<T>();
            var r = new T[n];
            System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(Data).CopyTo(r);
            return new Unity.Collections.NativeArray<T>(r);
        }
    }
    public static class AsyncGPUReadback
    {
        /// <summary>
        /// The pixels are read at once and the callback runs before this returns, unlike Unity,
        /// which calls back on a later frame.
        /// </summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex = 0, Action<AsyncGPUReadbackRequest> callback = null)
        {
            Color32[] px = Texture.PixelsOf(src);
            var req = new AsyncGPUReadbackRequest { width = src.width, height = src.height };
            if (px != null) { req.Data = new byte[px.Length * 4]; for (int i = 0; i < px.Length; i++) { req.Data[i * 4] = px[i].r; req.Data[i * 4 + 1] = px[i].g; req.Data[i * 4 + 2] = px[i].b; req.Data[i * 4 + 3] = px[i].a; } }
            callback?.Invoke(req);
            return req;
        }
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, Experimental.Rendering.GraphicsFormat format, Action<AsyncGPUReadbackRequest> callback) => Request(src, mipIndex, callback);
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat format, Action<AsyncGPUReadbackRequest> callback) => Request(src, mipIndex, callback);
    }
    public static class GraphicsSettings { public static object renderPipelineAsset => null; }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_UNorm = 8, R8G8B8A8_SRGB = 12, B8G8R8A8_UNorm = 56, B8G8R8A8_SRGB = 60, R16G16B16A16_SFloat = 48 }
    [Flags] public enum TextureCreationFlags { None = 0, MipChain = 1 }
    public enum FormatUsage { Sample, Linear, Render, Blend, ReadPixels, GetPixels }
    [Flags] public enum GraphicsFormatUsage { None = 0, Sample = 1, Linear = 2, Render = 16, Blend = 32, ReadPixels = 512, GetPixels = 1024 }
    public static class GraphicsFormatUtility
    {
        public static bool IsCompressedFormat(GraphicsFormat format) => false;
        public static bool HasAlphaChannel(GraphicsFormat format) => format != GraphicsFormat.None;
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        private readonly T[] _a;
        /// <summary>
        /// Unity has no constructor that takes only an array; this one keeps the array passed in
        /// rather than a copy, so writes show through both.
        /// </summary>
        public NativeArray(T[] array) { _a = array; }
        public NativeArray(int length, Allocator allocator) { _a = new T[length]; }
        public NativeArray(T[] array, Allocator allocator) { _a = (T[])array.Clone(); }
        public int Length => _a?.Length ?? 0;
        public bool IsCreated => _a != null;
        public T this[int i] { get => _a[i]; set => _a[i] = value; }
        public T[] ToArray() => (T[])_a.Clone();
        public void CopyTo(T[] dst) => Array.Copy(_a, dst, _a.Length);
        public void CopyFrom(T[] src) => Array.Copy(src, _a, Math.Min(src.Length, _a.Length));
        /// <summary>
        /// Disposing frees nothing and IsCreated stays true, unlike Unity, where the memory is
        /// released and later use of the array throws.
        /// </summary>
        public void Dispose() { }
        public static void Copy(NativeArray<T> src, int srcIndex, NativeArray<T> dst, int dstIndex, int length) => Array.Copy(src._a, srcIndex, dst._a, dstIndex, length);
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_a).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _a.GetEnumerator();
    }
}

namespace UnityEngine.Networking
{
    /// <summary>Reads file:// addresses from disk; other addresses fail, as there is no network here.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public string url { get; set; }
        public string method { get; set; } = "GET";
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone { get; private set; }
        public long responseCode { get; private set; }
        public int timeout { get; set; }
        public UnityWebRequest(string url) { this.url = url; }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerBuffer() };
        /// <summary>
        /// The request finishes within this call, unlike Unity, where it completes asynchronously
        /// over later frames.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                var path = url.StartsWith("file://") ? new Uri(url).LocalPath : url;
                if (!File.Exists(path)) throw new FileNotFoundException(url);
                downloadHandler?.Receive(File.ReadAllBytes(path));
                result = Result.Success; responseCode = 200;
            }
            catch (Exception e) { result = Result.ConnectionError; error = e.Message; }
            isDone = true;
            return new UnityWebRequestAsyncOperation(this);
        }
        public void Abort() { }
        public void Dispose() { }
    }
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; }
        internal UnityWebRequestAsyncOperation(UnityWebRequest r) { webRequest = r; Complete(); }
    }
    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);
        public bool isDone => data != null;
        internal virtual void Receive(byte[] d) { data = d; }
        public void Dispose() { }
    }
    public sealed class DownloadHandlerBuffer : DownloadHandler { }
    /// <summary>Decodes the downloaded bytes into a texture (PNG), as the engine's texture download does.</summary>
    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        private Texture2D _tex;
        internal override void Receive(byte[] d)
        {
            base.Receive(d);
            var t = new Texture2D(2, 2);
            _tex = t.LoadImage(d) ? t : null;
        }
        public static Texture2D GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerTexture)?._tex;
    }
    public static class UnityWebRequestTexture
    {
        /// <summary>
        /// The parameters are ignored, unlike Unity, which applies the readable and mipmap settings
        /// to the downloaded texture.
        /// </summary>
        public static UnityWebRequest GetTexture(string uri, DownloadedTextureParams parameters) => new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerTexture() };
    }
}
namespace UnityEngine
{
    public struct DownloadedTextureParams
    {
        public bool readable, mipmapChain, linearColorSpace;
        public static DownloadedTextureParams Default => new DownloadedTextureParams { readable = false, mipmapChain = true };
    }
    /// <summary>The engine's asset bundle format is not read here: loading a bundle gives none.</summary>
    public sealed class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path) => null;
        public static AssetBundle LoadFromMemory(byte[] binary) => null;
        public T LoadAsset<T>(string name) where T : Object => null;
        public void Unload(bool unloadAllLoadedObjects) { }
    }
    public static class QualitySettings { public static int antiAliasing { get; set; } = 0; public static int vSyncCount { get; set; } = 1; public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear; }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    /// <summary>
    /// The ID comes back unchanged, unlike Unity, which returns the layer's place in the sorting
    /// order.
    /// </summary>
    public static class SortingLayer { public static int GetLayerValueFromID(int id) => id; }
    public struct LayerMask
    {
        /// <summary>
        /// Only layers 0 and 5 have names here. Other built-in layers such as 1, 2 and 4 give an
        /// empty string, unlike Unity, which names them.
        /// </summary>
        public static string LayerToName(int layer) => layer == 0 ? "Default" : layer == 5 ? "UI" : "";
        public static int NameToLayer(string name) => name == "Default" ? 0 : name == "UI" ? 5 : -1;
    }
    /// <summary>
    /// The text is kept in memory, unlike Unity, which reads and writes the system clipboard.
    /// </summary>
    public static class GUIUtility { public static string systemCopyBuffer { get; set; } = ""; }
    /// <summary>Immediate-mode GUI: draws nothing here; the colour is kept.</summary>
    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawTexture(Rect position, Texture image) { }
    }
    /// <summary>
    /// The bounds have zero size at the object's position, unlike Unity, where they enclose the
    /// collider's shape.
    /// </summary>
    public class Collider2D : Behaviour { public Bounds bounds => new Bounds(transform.position, Vector3.zero); }
    public sealed class Rigidbody2D : Component
    {
        public bool simulated { get; set; } = true;
        public Vector2 position { get => transform.position; set => transform.position = new Vector3(value.x, value.y, transform.position.z); }
        /// <summary>
        /// The velocity is only stored and never moves the body, unlike Unity, where physics
        /// advances the position by it.
        /// </summary>
        public Vector2 linearVelocity { get; set; }
    }
}

namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        public enum Mode { Disabled, Enabled, Manual }
        public static Mode GCMode { get; set; } = Mode.Enabled;
        public static bool isIncremental { get; set; } = true;   // the player's mode at launch
        public static ulong incrementalTimeSliceNanoseconds { get; set; } = 3000000;
        public static bool CollectIncremental(ulong nanoseconds = 0) => true;
        /// <summary>
        /// The event is never raised, even when GCMode is set, unlike Unity, which raises it when
        /// the mode changes.
        /// </summary>
        public static event Action<Mode> GCModeChanged;
    }
    [AttributeUsage(AttributeTargets.All)] public sealed class PreserveAttribute : Attribute { }
}

namespace UnityEngine.TextCore
{
    public struct GlyphRect { public int x, y, width, height; public GlyphRect(int x, int y, int w, int h) { this.x = x; this.y = y; width = w; height = h; } }
    public struct GlyphMetrics { public float width, height, horizontalBearingX, horizontalBearingY, horizontalAdvance; public GlyphMetrics(float w, float h, float bx, float by, float adv) { width = w; height = h; horizontalBearingX = bx; horizontalBearingY = by; horizontalAdvance = adv; } }
    public class Glyph
    {
        public uint index { get; set; }
        public GlyphMetrics metrics { get; set; }
        public GlyphRect glyphRect { get; set; }
        public float scale { get; set; } = 1f;
        public int atlasIndex { get; set; }
    }
    public struct FaceInfo { public string familyName, styleName; public int pointSize; public float scale, lineHeight, ascentLine, descentLine, baseline, capLine, tabWidth, underlineOffset, underlineThickness; }
}
namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SMOOTH_HINTED = 4121, SMOOTH = 4117, RASTER_HINTED = 4105, RASTER = 4101, SDF = 4118, SDFAA = 4169 }
    public enum GlyphLoadFlags { LOAD_DEFAULT = 0, LOAD_NO_SCALE = 1, LOAD_RENDER = 4, LOAD_NO_HINTING = 2 }
    public enum FontEngineError { Success = 0, Invalid_File_Path = 1, Invalid_File = 3 }
    public enum GlyphPackingMode { BestShortSideFit = 0, BestLongSideFit = 1, BestAreaFit = 2, BottomLeftRule = 3, ContactPointRule = 4 }
    /// <summary>The engine's native font rasteriser is not rebuilt: stb_truetype (the StbTrueTypeSharp
    /// package) reads the face and draws its glyphs. A face loads at a point size taken as pixels per em;
    /// the internal glyph baker draws one glyph (coverage, or a distance field in the SDF modes) into
    /// the first free rectangle that holds it with its padding, upright, and moves that space to the used list.</summary>
    public static class FontEngine
    {
        private static FaceInfo _face;
        private static StbTrueTypeSharp.StbTrueType.stbtt_fontinfo _font;
        private static float _scale;
        public static FontEngineError InitializeFontEngine() => FontEngineError.Success;
        public static unsafe FontEngineError LoadFontFace(byte[] sourceFontFile, int pointSize)
        {
            if (sourceFontFile == null || sourceFontFile.Length == 0) return FontEngineError.Invalid_File;
            StbTrueTypeSharp.StbTrueType.stbtt_fontinfo font;
            try { font = StbTrueTypeSharp.StbTrueType.CreateFont(sourceFontFile, 0); }
            catch (Exception) { font = null; }   // bytes too short for the tables they name
            if (font == null) return FontEngineError.Invalid_File;
            _font = font;
            _scale = StbTrueTypeSharp.StbTrueType.stbtt_ScaleForMappingEmToPixels(font, pointSize);
            int ascent, descent, gap, advance, bearing;
            StbTrueTypeSharp.StbTrueType.stbtt_GetFontVMetrics(font, &ascent, &descent, &gap);
            StbTrueTypeSharp.StbTrueType.stbtt_GetGlyphHMetrics(font, StbTrueTypeSharp.StbTrueType.stbtt_FindGlyphIndex(font, ' '), &advance, &bearing);
            _face = new FaceInfo
            {
                pointSize = pointSize, scale = 1f, ascentLine = ascent * _scale, descentLine = descent * _scale,
                lineHeight = (ascent - descent + gap) * _scale, capLine = ascent * _scale, tabWidth = advance * _scale,
                underlineOffset = descent * _scale / 2f, underlineThickness = Math.Max(1f, pointSize / 16f),
            };
            return FontEngineError.Success;
        }
        public static FaceInfo GetFaceInfo() => _face;
        public static bool TryGetGlyphIndex(uint unicode, out uint glyphIndex)
        {
            glyphIndex = _font == null ? 0u : (uint)StbTrueTypeSharp.StbTrueType.stbtt_FindGlyphIndex(_font, (int)unicode);
            return glyphIndex != 0;
        }
        public static void UnloadAllFontFaces() { _face = default; _font = null; }

        internal static unsafe bool TryAddGlyphToTexture(uint glyphIndex, int padding, GlyphPackingMode packingMode,
            List<GlyphRect> freeGlyphRects, List<GlyphRect> usedGlyphRects, GlyphRenderMode renderMode, Texture2D texture, out Glyph glyph)
        {
            glyph = null;
            if (_font == null || texture == null) return false;
            int g = (int)glyphIndex, x0, y0, x1, y1, advance, bearing, w = 0, h = 0, xoff, yoff;
            StbTrueTypeSharp.StbTrueType.stbtt_GetGlyphBitmapBox(_font, g, _scale, _scale, &x0, &y0, &x1, &y1);
            StbTrueTypeSharp.StbTrueType.stbtt_GetGlyphHMetrics(_font, g, &advance, &bearing);
            int gw = x1 - x0, gh = y1 - y0, cw = gw + padding * 2, ch = gh + padding * 2;
            int slot = freeGlyphRects.FindIndex(r => r.width >= cw && r.height >= ch);
            if (slot < 0) return false;
            var free = freeGlyphRects[slot];
            freeGlyphRects.RemoveAt(slot);
            if (free.width > cw) freeGlyphRects.Add(new GlyphRect(free.x + cw, free.y, free.width - cw, ch));
            if (free.height > ch) freeGlyphRects.Add(new GlyphRect(free.x, free.y + ch, free.width, free.height - ch));
            usedGlyphRects.Add(new GlyphRect(free.x, free.y, cw, ch));

            bool sdf = renderMode == GlyphRenderMode.SDF || renderMode == GlyphRenderMode.SDFAA;
            // The distance field spans the padding on each side; coverage is drawn inside it.
            byte* bits = gw <= 0 || gh <= 0 ? null : sdf
                ? StbTrueTypeSharp.StbTrueType.stbtt_GetGlyphSDF(_font, _scale, g, padding, 128, 128f / Math.Max(1, padding), &w, &h, &xoff, &yoff)
                : StbTrueTypeSharp.StbTrueType.stbtt_GetGlyphBitmap(_font, _scale, _scale, g, &w, &h, &xoff, &yoff);
            if (bits != null)
            {
                var raw = texture.GetRawTextureData<byte>();
                int left = free.x + (sdf ? 0 : padding), top = free.y + (sdf ? 0 : padding);
                for (int row = 0; row < Math.Min(h, ch); row++)
                    for (int col = 0; col < Math.Min(w, cw); col++)
                    {
                        int tx = left + col, ty = top + (Math.Min(h, ch) - 1 - row);
                        if (tx < texture.width && ty < texture.height) raw[ty * texture.width + tx] = bits[row * w + col];
                    }
                if (sdf) StbTrueTypeSharp.StbTrueType.stbtt_FreeSDF(bits, null);
                else StbTrueTypeSharp.StbTrueType.stbtt_FreeBitmap(bits, null);
            }
            glyph = new Glyph
            {
                index = glyphIndex,
                glyphRect = new GlyphRect(free.x + padding, free.y + padding, Math.Max(0, gw), Math.Max(0, gh)),
                metrics = new GlyphMetrics(Math.Max(0, gw), Math.Max(0, gh), x0, -y0, advance * _scale),
            };
            return true;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public abstract class UnityEventBase { }
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void RemoveListener(UnityAction call) => _calls.Remove(call);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke() { foreach (var c in _calls.ToArray()) c(); }
        /// <summary>
        /// Always 0 here: listeners set in the inspector are not kept, unlike Unity, which counts
        /// them.
        /// </summary>
        public int GetPersistentEventCount() => 0;
    }
    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _calls.Remove(call);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke(T0 a) { foreach (var c in _calls.ToArray()) c(a); }
    }
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        private readonly List<UnityAction<T0, T1>> _calls = new List<UnityAction<T0, T1>>();
        public void AddListener(UnityAction<T0, T1> call) => _calls.Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => _calls.Remove(call);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke(T0 a, T1 b) { foreach (var c in _calls.ToArray()) c(a, b); }
    }
}

namespace UnityEngine
{
    public class TextAsset : Object
    {
        public TextAsset() { }
        public TextAsset(string text) { this.text = text; }
        public string text { get; } = "";
        /// <summary>
        /// The bytes are the text encoded again as UTF-8, unlike Unity, which returns the asset
        /// file's raw bytes.
        /// </summary>
        public byte[] bytes => System.Text.Encoding.UTF8.GetBytes(text);
    }

    public sealed class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0 : (float)samples / frequency;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;
        public bool preloadAudioData => true;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        public bool GetData(float[] data, int offsetSamples) { Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels)); return true; }
        public bool SetData(float[] data, int offsetSamples) { Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels)); return true; }
        public bool LoadAudioData() => true;
        public bool UnloadAudioData() => true;
    }
    public static class AudioSettings { public static int outputSampleRate { get; set; } = 48000; }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }
    public enum AudioType { UNKNOWN = 0, OGGVORBIS = 14, WAV = 20, MPEG = 13 }
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool ignoreListenerPause { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        /// <summary>
        /// Setting the time does not seek and playback does not advance it, unlike Unity, where it
        /// tracks and moves the playhead.
        /// </summary>
        public float time { get; set; }
        public bool isPlaying { get; private set; }
        public bool playOnAwake { get; set; }
        public float spatialBlend { get; set; }
        public void Play() { isPlaying = true; LastPlayed = clip; _position = 0; }
        private double _position;
        /// <summary>
        /// The stand-in mixer: one frame of the playing clip at the output rate, in stereo,
        /// nearest-sample, handed to the filters that come after this source on its object.
        /// </summary>
        internal void MixFrame(float seconds)
        {
            if (!isPlaying || clip == null || clip.samples == 0 || !isActiveAndEnabled) return;
            int rate = AudioSettings.outputSampleRate, frames = Math.Max(1, (int)(seconds * rate));
            var data = new float[frames * 2];
            var one = new float[clip.channels];
            for (int i = 0; i < frames; i++)
            {
                int at = (int)_position;
                if (at >= clip.samples) { if (!loop) { isPlaying = false; break; } _position = at = 0; }
                clip.GetData(one, at);
                data[2 * i] = one[0] * volume;
                data[2 * i + 1] = one[Math.Min(1, one.Length - 1)] * volume;
                _position += (double)clip.frequency / rate;
            }
            var comps = gameObject.components;
            for (int i = comps.IndexOf(this) + 1; i < comps.Count; i++)
                if (comps[i] is MonoBehaviour b && b.enabled) StandInEngine.Call(b, "OnAudioFilterRead", null, data, 2);
        }
        /// <summary>
        /// The delay is ignored and the clip starts at once, unlike Unity, which waits the given
        /// number of samples.
        /// </summary>
        public void Play(ulong delay) => Play();
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        /// <summary>
        /// The one-shot clip is only recorded and never mixed, unlike Unity, which plays it over
        /// the current clip.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { LastPlayed = clip; }
        public void Stop() { isPlaying = false; }
        public void Pause() { isPlaying = false; }
        public void UnPause() { isPlaying = true; }
        /// <summary>Stand-in only: the clip last started on this source, so a run can see what would sound.</summary>
        public AudioClip LastPlayed { get; private set; }
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxGradient
        {
            public Color color; public Color colorMin, colorMax; public Gradient gradient, gradientMin, gradientMax; public ParticleSystemGradientMode mode;
            public MinMaxGradient(Color c) : this() { color = c; colorMin = c; colorMax = c; mode = ParticleSystemGradientMode.Color; }
            public MinMaxGradient(Color a, Color b) : this() { color = a; colorMin = a; colorMax = b; mode = ParticleSystemGradientMode.TwoColors; }
            public MinMaxGradient(Gradient g) : this() { color = Color.white; colorMin = color; colorMax = color; gradient = g; mode = ParticleSystemGradientMode.Gradient; }
            public MinMaxGradient(Gradient a, Gradient b) : this() { color = Color.white; colorMin = color; colorMax = color; gradientMin = a; gradientMax = b; mode = ParticleSystemGradientMode.TwoGradients; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
        }
        public class MainModule { public MinMaxGradient startColor { get; set; } = new MinMaxGradient(Color.white); public float duration { get; set; } = 1; public bool loop { get; set; } }
        public class ColorOverLifetimeModule { public bool enabled { get; set; } public MinMaxGradient color { get; set; } = new MinMaxGradient(Color.white); }
        public class TrailModule { public bool enabled { get; set; } public MinMaxGradient colorOverLifetime { get; set; } = new MinMaxGradient(Color.white); public MinMaxGradient colorOverTrail { get; set; } = new MinMaxGradient(Color.white); }
        public class ColorBySpeedModule { public bool enabled { get; set; } public MinMaxGradient color { get; set; } = new MinMaxGradient(Color.white); }
        private readonly ColorBySpeedModule _speed = new ColorBySpeedModule();
        public ColorBySpeedModule colorBySpeed => _speed;
        private readonly MainModule _main = new MainModule();
        private readonly ColorOverLifetimeModule _col = new ColorOverLifetimeModule();
        private readonly TrailModule _trails = new TrailModule();
        public MainModule main => _main;
        public ColorOverLifetimeModule colorOverLifetime => _col;
        public TrailModule trails => _trails;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Always 0, and Play emits nothing, unlike Unity, where a playing system spawns particles.
        /// </summary>
        public int particleCount => 0;
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
        public void Clear() { }
    }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public sealed class ParticleSystemRenderer : Renderer { public Material trailMaterial { get; set; } }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color c, float t) { color = c; time = t; } }
    public struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float a, float t) { alpha = a; time = t; } }
    public enum GradientMode { Blend, Fixed }
    public class Gradient
    {
        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colorKeys = c; alphaKeys = a; }
        /// <summary>
        /// The Fixed mode is ignored and keys are always blended, unlike Unity, where Fixed mode
        /// holds each key's colour until the next key.
        /// </summary>
        public Color Evaluate(float t)
        {
            Color c = Lerp(colorKeys, t, k => k.color, k => k.time);
            float a = alphaKeys.Length == 0 ? 1 : Lerp(alphaKeys, t, k => new Color(k.alpha, 0, 0), k => k.time).r;
            return new Color(c.r, c.g, c.b, a);
        }
        static Color Lerp<K>(K[] keys, float t, Func<K, Color> col, Func<K, float> time)
        {
            if (keys.Length == 0) return Color.white;
            if (t <= time(keys[0])) return col(keys[0]);
            for (int i = 1; i < keys.Length; i++)
                if (t <= time(keys[i])) return Color.Lerp(col(keys[i - 1]), col(keys[i]), (t - time(keys[i - 1])) / Math.Max(1e-6f, time(keys[i]) - time(keys[i - 1])));
            return col(keys[keys.Length - 1]);
        }
    }
    /// <summary>Stand-in for the engine's scene lighting settings: plain values.</summary>
    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f);
        public static Color ambientSkyColor { get; set; } = new Color(0.2f, 0.2f, 0.2f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.2f, 0.2f, 0.2f);
        public static Color ambientGroundColor { get; set; } = new Color(0.2f, 0.2f, 0.2f);
    }
    public class AnimationCurve
    {
        public Keyframe[] keys { get; set; } = new Keyframe[0];
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public int length => keys.Length;
        /// <summary>
        /// Values are blended in a straight line and the key tangents are ignored, unlike Unity,
        /// which follows the curve those tangents shape.
        /// </summary>
        public float Evaluate(float t)
        {
            if (keys.Length == 0) return 0;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].time) return Mathf.Lerp(keys[i - 1].value, keys[i].value, (t - keys[i - 1].time) / Math.Max(1e-6f, keys[i].time - keys[i - 1].time));
            return keys[keys.Length - 1].value;
        }
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
        /// <summary>
        /// No easing is applied here, unlike Unity, which flattens the curve at both ends.
        /// </summary>
        public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1) => Linear(t0, v0, t1, v1);
    }
    public struct Keyframe { public float time, value, inTangent, outTangent; public Keyframe(float t, float v) { time = t; value = v; inTangent = outTangent = 0; } }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12, Ignore = 11 }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }
    /// <summary>The immediate-mode GUI event; a run sets <see cref="current"/> when it types into a field.</summary>
    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public EventType rawType => type;
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool command => (modifiers & EventModifiers.Command) != 0;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type <= EventType.MouseDrag;
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public void Use() { type = EventType.Used; }
        /// <summary>
        /// Only a plain key name is parsed, and anything else gives KeyCode.None, unlike Unity,
        /// which also reads modifier prefix characters.
        /// </summary>
        public static Event KeyboardEvent(string key) => new Event { type = EventType.KeyDown, keyCode = Enum.TryParse<KeyCode>(key, true, out var k) ? k : KeyCode.None };
        /// <summary>
        /// Always false, as there is no event queue, unlike Unity, which hands over queued events.
        /// </summary>
        public static bool PopEvent(Event outEvent) => false;
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color c) { Color32 x = c; return $"{x.r:X2}{x.g:X2}{x.b:X2}"; }
        public static string ToHtmlStringRGBA(Color c) { Color32 x = c; return $"{x.r:X2}{x.g:X2}{x.b:X2}{x.a:X2}"; }
        public static bool TryParseHtmlString(string s, out Color color)
        {
            color = Color.black;
            // Only strings that start with '#' are parsed, unlike Unity, which also accepts colour
            // names such as "red".
            if (string.IsNullOrEmpty(s) || s[0] != '#') return false;
            var h = s.Substring(1);
            if (h.Length == 3 || h.Length == 4) { var e = ""; foreach (var ch in h) e += new string(ch, 2); h = e; }
            if ((h.Length != 6 && h.Length != 8) || !uint.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out var v)) return false;
            if (h.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }
}

namespace UnityEngine.Audio { public class AudioMixerGroup : Object { } }
